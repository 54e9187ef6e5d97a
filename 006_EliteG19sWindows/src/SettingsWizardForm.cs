using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Windows.Pages;

namespace EliteG19s.Windows
{
    /// <summary>
    /// The settings wizard: one page at a time, Welcome to Finish. A page is created and loaded
    /// from the options when first entered, and applied back on Next and Finish; Finish saves the
    /// options file.
    /// </summary>
    internal sealed class SettingsWizardForm : Form
    {
        private static readonly Func<UserControl>[] PageFactories =
        {
            () => new WelcomeSettingsPageControl(), () => new GeneralSettingsPageControl(), () => new DisplaySettingsPageControl(),
            () => new CalbeliaSettingsPageControl(), () => new AudioFoldersSettingsPageControl(), () => new MusicOptionsSettingsPageControl(),
            () => new RadioStationsSettingsPageControl(), () => new PodcastsSettingsPageControl(), () => new RacingMusicSettingsPageControl(),
            () => new SpotifySettingsPageControl(), () => new SpotifyPlaylistsSettingsPageControl(), () => new VoicesSettingsPageControl(),
            () => new CmdrVoiceOverridesSettingsPageControl(), () => new StationVoiceAssignmentsSettingsPageControl(), () => new ShipAiSettingsPageControl(),
            () => new VolumeDefaultsSettingsPageControl(), () => new ApiKeysSettingsPageControl(), () => new MacrosSettingsPageControl(),
            () => new GpsSettingsPageControl(), () => new BassShakerSettingsPageControl(), () => new CameraSettingsPageControl(),
            () => new PhilipsHueSettingsPageControl(), () => new MqttSettingsPageControl(), () => new WebhooksSettingsPageControl(),
            () => new UdpJournalSettingsPageControl(), () => new SteamVrSettingsPageControl(), () => new FinishSettingsPageControl(),
        };

        private readonly EliteG19sOptions options;
        private readonly Dictionary<MemoryKey, Memory> memories;
        private readonly UserControl[] pages = new UserControl[PageFactories.Length];
        private readonly Panel host = new() { Location = new Point(12, 12), Size = new Size(593, 429), BackColor = Color.FromArgb(10, 8, 9) };
        private readonly Label lblStep = new() { Location = new Point(12, 458), AutoSize = true };
        private readonly EliteButton btnBack = new() { Text = "< Back", Location = new Point(305, 450), Size = new Size(96, 34) };
        private readonly EliteButton btnNext = new() { Text = "Next >", Location = new Point(407, 450), Size = new Size(96, 34) };
        private readonly EliteButton btnCancel = new() { Text = "Cancel", Location = new Point(509, 450), Size = new Size(96, 34), DialogResult = DialogResult.Cancel };
        private int index = -1;

        public SettingsWizardForm(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            this.options = options;
            this.memories = memories;
            Text = EliteG19sOptions.AppName + " Settings";
            BackColor = Color.FromArgb(10, 8, 9);
            ForeColor = Color.FromArgb(255, 127, 0);
            Font = new Font("Microsoft Sans Serif", 12F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(617, 496);
            Controls.AddRange(new Control[] { host, lblStep, btnBack, btnNext, btnCancel });
            CancelButton = btnCancel;
            btnBack.Click += (_, _) => ShowPage(index - 1);
            btnNext.Click += (_, _) => Next();
            ShowPage(0);
        }

        private ISettingsWizardPageBinder CurrentPage => (ISettingsWizardPageBinder)pages[index];

        private void ShowPage(int newIndex)
        {
            if (newIndex < 0 || newIndex >= pages.Length) return;
            host.Controls.Clear();
            index = newIndex;
            bool firstEntry = pages[index] == null;
            if (firstEntry) pages[index] = PageFactories[index]();
            pages[index].Dock = DockStyle.Fill;
            host.Controls.Add(pages[index]);
            // Loaded once: the list pages attach their add/edit handlers on load.
            if (firstEntry) CurrentPage.LoadFromOptions(options, memories);
            lblStep.Text = $"Step {index + 1} of {pages.Length}";
            btnBack.Enabled = index > 0;
            btnNext.Text = index == pages.Length - 1 ? "Finish" : "Next >";
        }

        private void Next()
        {
            CurrentPage.ApplyToOptions(options, memories);
            if (index < pages.Length - 1)
            {
                ShowPage(index + 1);
                return;
            }
            options.Save();
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (UserControl page in pages) page?.Dispose();
            base.Dispose(disposing);
        }
    }
}
