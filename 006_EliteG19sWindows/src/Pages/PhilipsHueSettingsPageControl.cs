/*
 * Binds the lighting settings page to the options object. LoadFromOptions copies the stored values
 * into the controls, and ApplyToOptions writes them back. The connect button builds a manager from
 * the options kept by LoadFromOptions plus the dialog adapters and gives it 60 seconds to start.
 * On success it fills the group dropdown and shows it in place of the button, and the chosen group
 * is saved only once that dropdown is visible.
 */
using EliteG19s.Animations;
using EliteG19s.Memories;
using EliteG19s.Options;
using EliteG19s.Utilities;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EliteG19s.Windows.Pages
{
    internal partial class PhilipsHueSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        /// <summary>
        /// Set by LoadFromOptions and read by the connect handler. If it is still null, the adapter
        /// constructor throws and the handler reports that error.
        /// </summary>
        private EliteG19sOptions options;

        private IContainer components;
        private Label lblPageTitle;
        private InfoControl infoPhilipsHelp;
        private TableLayoutPanel tblPhilipsHue;
        private Label lblEntertainmentGroup;
        private Label lblHuePlayEffects;
        private EliteCheckBox chkHuePlayEffects;
        private EliteCheckBox chkHueAmbilight;
        private Label lblHueAmbilight;
        private Label lblPhilipsEnabled;
        private EliteCheckBox chkPhilipsEnabled;
        private Label lblPhilipsIntensity;
        private NumericUpDown numPhilipsIntensity;
        private Panel pnlHueConnect;
        private ComboBox cmbHueEntertainmentGroup;
        private EliteButton btnHueConnect;

        public PhilipsHueSettingsPageControl()
        {
            InitializeComponent();
        }

        public InfoControl HelpControl => infoPhilipsHelp;
        public EliteCheckBox PhilipsEnabledCheckBox => chkPhilipsEnabled;
        public EliteCheckBox HuePlayEffectsCheckBox => chkHuePlayEffects;
        public EliteCheckBox HueAmbilightCheckBox => chkHueAmbilight;
        public NumericUpDown PhilipsIntensityControl => numPhilipsIntensity;
        public ComboBox HueEntertainmentGroupComboBox => cmbHueEntertainmentGroup;
        public EliteButton HueConnectButton => btnHueConnect;

        /// <summary>
        /// Null settings fall back to disabled, effects on, ambilight off and intensity 0.25. A
        /// stored intensity outside the box's 0 to 1 range throws here and is only traced. The
        /// three checkboxes have already been set by then.
        /// </summary>
        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            this.options = options;

            try
            {
                PhilipsEnabledCheckBox.Checked = options.PhilipsHue?.IsEnabled ?? false;
                HuePlayEffectsCheckBox.Checked = options.PhilipsHue?.PlayEffects ?? true;
                HueAmbilightCheckBox.Checked = options.PhilipsHue?.Ambilight ?? false;
                PhilipsIntensityControl.Value = Convert.ToDecimal(options.PhilipsHue?.Intensity ?? 0.25);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Writes into the options passed in, not the stored field. A null section is created
        /// first. Without a successful connect the dropdown stays hidden, and any saved group is
        /// left unchanged.
        /// </summary>
        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                options.PhilipsHue ??= new PhilipsHueOptions();

                options.PhilipsHue.IsEnabled = PhilipsEnabledCheckBox.Checked;
                options.PhilipsHue.Intensity = Convert.ToDouble(PhilipsIntensityControl.Value);
                options.PhilipsHue.PlayEffects = HuePlayEffectsCheckBox.Checked;
                options.PhilipsHue.Ambilight = HueAmbilightCheckBox.Checked;

                if (HueEntertainmentGroupComboBox.Visible && HueEntertainmentGroupComboBox.SelectedItem != null)
                {
                    options.PhilipsHue.PreferredEntertainmentGroup = HueEntertainmentGroupComboBox.SelectedItem.ToString();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// The button stays disabled for the whole attempt, so a second click cannot start a
        /// parallel connection; finally re-enables it on every path.
        /// </summary>
        private async void btnHueConnect_Click(object sender, EventArgs e)
        {
            HueConnectButton.Enabled = false;

            if (HueEntertainmentGroupComboBox != null)
            {
                // Hides the dropdown from any earlier attempt, so a failed retry leaves no stale
                // group names selectable or saved.
                HueEntertainmentGroupComboBox.Visible = false;
                HueEntertainmentGroupComboBox.Size = new Size(HueEntertainmentGroupComboBox.Width, 0);
            }

            try
            {
                var optionsProvider = new OptionsProviderAdapter(options);
                // With the page as owner, prompts shown during pairing centre over it and use its
                // font.
                var ui = new UserInteractionAdapter(this);
                var configuration = new PhilipsHueConfiguration(optionsProvider, ui);
                var manager = new PhilipsHueManager(configuration, null);

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                if (!await manager.Start(cts.Token, true))
                {
                    MessageBox.Show(this, "Could not find or connect to a Philips Hue Bridge.", "Philips Hue", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A null name list gives a single "Default" entry. Items from an earlier attempt
                // are cleared first.
                var groupNames = manager.EntertainmentGroupNames?.ToArray() ?? new[] { "Default" };
                HueEntertainmentGroupComboBox.Items.Clear();
                HueEntertainmentGroupComboBox.Items.AddRange(groupNames);

                int selectedIndex = -1;
                var preferred = options?.PhilipsHue?.PreferredEntertainmentGroup;

                // Example: a saved "living room" with groups ["Living Room", "Desk"] fails the
                // exact match, then matches index 0 ignoring case. With no match or no saved name,
                // the first item is selected.
                if (!string.IsNullOrEmpty(preferred))
                {
                    // Exact match first
                    selectedIndex = Array.FindIndex(groupNames, n => string.Equals(n, preferred, StringComparison.Ordinal));

                    // Fallback: case-insensitive
                    if (selectedIndex < 0)
                    {
                        selectedIndex = Array.FindIndex(groupNames, n => string.Equals(n, preferred, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (selectedIndex >= 0)
                {
                    HueEntertainmentGroupComboBox.SelectedIndex = selectedIndex;
                }
                else if (HueEntertainmentGroupComboBox.Items.Count > 0)
                {
                    HueEntertainmentGroupComboBox.SelectedIndex = 0;
                }

                // The button stays hidden afterwards, even though finally re-enables it.
                if (HueEntertainmentGroupComboBox != null)
                {
                    HueEntertainmentGroupComboBox.Visible = true;
                    HueConnectButton.Visible = false;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Error connecting to Hue Bridge: {ex.Message}");
                MessageBox.Show(this, $"An error occurred while connecting to the Hue Bridge: {ex.Message}", "Philips Hue", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HueConnectButton.Enabled = true;
            }
        }

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places labels in a 60 percent column and inputs in a 40 percent column, in rows 1 to 5,
        /// and lets the last row take the remaining height. The intensity box runs from 0 to 1 in
        /// steps of 0.01 and starts at 0.25. The hidden dropdown and the connect button share one
        /// cell, so the click handler can swap them.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPageTitle = new Label();
            this.infoPhilipsHelp = new InfoControl();
            this.tblPhilipsHue = new TableLayoutPanel();
            this.lblEntertainmentGroup = new Label();
            this.lblHuePlayEffects = new Label();
            this.chkHuePlayEffects = new EliteCheckBox();
            this.chkHueAmbilight = new EliteCheckBox();
            this.lblHueAmbilight = new Label();
            this.lblPhilipsEnabled = new Label();
            this.chkPhilipsEnabled = new EliteCheckBox();
            this.lblPhilipsIntensity = new Label();
            this.numPhilipsIntensity = new NumericUpDown();
            this.pnlHueConnect = new Panel();
            this.cmbHueEntertainmentGroup = new ComboBox();
            this.btnHueConnect = new EliteButton();
            this.tblPhilipsHue.SuspendLayout();
            this.numPhilipsIntensity.BeginInit();
            this.pnlHueConnect.SuspendLayout();
            this.SuspendLayout();

            // Page title
            this.lblPageTitle.AutoSize = true;
            this.lblPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
            this.lblPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
            this.lblPageTitle.Location = new Point(12, 12);
            this.lblPageTitle.Margin = new Padding(3, 0, 3, 8);
            this.lblPageTitle.Name = "lblPageTitle";
            this.lblPageTitle.Size = new Size(197, 24);
            this.lblPageTitle.TabIndex = 0;
            this.lblPageTitle.Text = "Philips Hue Settings";

            // Info (right-aligned next to page title)
            this.infoPhilipsHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.infoPhilipsHelp.BackColor = Color.Transparent;
            this.infoPhilipsHelp.HelpUrl = "https://docs.example/EliteG19s-Manual.html#Hue";
            this.infoPhilipsHelp.Location = new Point(568, 12);
            this.infoPhilipsHelp.Name = "infoPhilipsHelp";
            this.infoPhilipsHelp.Size = new Size(24, 24);
            this.infoPhilipsHelp.TabIndex = 1;
            this.infoPhilipsHelp.Text = "Configure your Philips Hue integration here. You can enable or disable the integration, adjust settings, and connect to your Hue Bridge.";

            // TableLayoutPanel (grid)
            this.tblPhilipsHue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tblPhilipsHue.ColumnCount = 2;
            this.tblPhilipsHue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            this.tblPhilipsHue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            this.tblPhilipsHue.Controls.Add(this.lblEntertainmentGroup, 0, 5);
            this.tblPhilipsHue.Controls.Add(this.lblHuePlayEffects, 0, 2);
            this.tblPhilipsHue.Controls.Add(this.chkHuePlayEffects, 1, 2);
            this.tblPhilipsHue.Controls.Add(this.chkHueAmbilight, 1, 3);
            this.tblPhilipsHue.Controls.Add(this.lblHueAmbilight, 0, 3);
            this.tblPhilipsHue.Controls.Add(this.lblPhilipsEnabled, 0, 1);
            this.tblPhilipsHue.Controls.Add(this.chkPhilipsEnabled, 1, 1);
            this.tblPhilipsHue.Controls.Add(this.lblPhilipsIntensity, 0, 4);
            this.tblPhilipsHue.Controls.Add(this.numPhilipsIntensity, 1, 4);
            this.tblPhilipsHue.Controls.Add(this.pnlHueConnect, 1, 5);
            this.tblPhilipsHue.Location = new Point(12, 48);
            this.tblPhilipsHue.Name = "tblPhilipsHue";
            this.tblPhilipsHue.RowCount = 7;
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle());
            this.tblPhilipsHue.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblPhilipsHue.Size = new Size(570, 300);
            this.tblPhilipsHue.TabIndex = 2;

            // lblEntertainmentGroup
            this.lblEntertainmentGroup.AutoSize = true;
            this.lblEntertainmentGroup.Location = new Point(3, 152);
            this.lblEntertainmentGroup.Margin = new Padding(3, 8, 3, 8);
            this.lblEntertainmentGroup.Name = "lblEntertainmentGroup";
            this.lblEntertainmentGroup.Size = new Size(159, 20);
            this.lblEntertainmentGroup.TabIndex = 8;
            this.lblEntertainmentGroup.Text = "Entertainment Group";
            this.lblEntertainmentGroup.ForeColor = Color.FromArgb(255, 127, 0);

            // lblHuePlayEffects
            this.lblHuePlayEffects.AutoSize = true;
            this.lblHuePlayEffects.Location = new Point(3, 44);
            this.lblHuePlayEffects.Margin = new Padding(3, 8, 3, 8);
            this.lblHuePlayEffects.Name = "lblHuePlayEffects";
            this.lblHuePlayEffects.Size = new Size(91, 20);
            this.lblHuePlayEffects.TabIndex = 2;
            this.lblHuePlayEffects.Text = "Play effects";
            this.lblHuePlayEffects.ForeColor = Color.FromArgb(255, 127, 0);

            // chkHuePlayEffects
            this.chkHuePlayEffects.Anchor = AnchorStyles.Left;
            this.chkHuePlayEffects.AutoSize = true;
            this.chkHuePlayEffects.BackColor = Color.Transparent;
            this.chkHuePlayEffects.Font = new Font("Microsoft Sans Serif", 12F);
            this.chkHuePlayEffects.ForeColor = Color.FromArgb(255, 127, 0);
            this.chkHuePlayEffects.Location = new Point(345, 44);
            this.chkHuePlayEffects.Name = "chkHuePlayEffects";
            this.chkHuePlayEffects.Size = new Size(19, 19);
            this.chkHuePlayEffects.TabIndex = 3;

            // chkHueAmbilight
            this.chkHueAmbilight.Anchor = AnchorStyles.Left;
            this.chkHueAmbilight.AutoSize = true;
            this.chkHueAmbilight.BackColor = Color.Transparent;
            this.chkHueAmbilight.Font = new Font("Microsoft Sans Serif", 12F);
            this.chkHueAmbilight.ForeColor = Color.FromArgb(255, 127, 0);
            this.chkHueAmbilight.Location = new Point(345, 80);
            this.chkHueAmbilight.Name = "chkHueAmbilight";
            this.chkHueAmbilight.Size = new Size(19, 19);
            this.chkHueAmbilight.TabIndex = 5;

            // lblHueAmbilight
            this.lblHueAmbilight.AutoSize = true;
            this.lblHueAmbilight.Location = new Point(3, 80);
            this.lblHueAmbilight.Margin = new Padding(3, 8, 3, 8);
            this.lblHueAmbilight.Name = "lblHueAmbilight";
            this.lblHueAmbilight.Size = new Size(137, 20);
            this.lblHueAmbilight.TabIndex = 4;
            this.lblHueAmbilight.Text = "Emulate Ambilight";
            this.lblHueAmbilight.ForeColor = Color.FromArgb(255, 127, 0);

            // lblPhilipsEnabled
            this.lblPhilipsEnabled.AutoSize = true;
            this.lblPhilipsEnabled.Location = new Point(3, 8);
            this.lblPhilipsEnabled.Margin = new Padding(3, 8, 3, 8);
            this.lblPhilipsEnabled.Name = "lblPhilipsEnabled";
            this.lblPhilipsEnabled.Size = new Size(189, 20);
            this.lblPhilipsEnabled.TabIndex = 0;
            this.lblPhilipsEnabled.Text = "Integrate with Philips Hue";
            this.lblPhilipsEnabled.ForeColor = Color.FromArgb(255, 127, 0);

            // chkPhilipsEnabled
            this.chkPhilipsEnabled.Anchor = AnchorStyles.Left;
            this.chkPhilipsEnabled.AutoSize = true;
            this.chkPhilipsEnabled.BackColor = Color.Transparent;
            this.chkPhilipsEnabled.Font = new Font("Microsoft Sans Serif", 12F);
            this.chkPhilipsEnabled.ForeColor = Color.FromArgb(255, 127, 0);
            this.chkPhilipsEnabled.Location = new Point(345, 8);
            this.chkPhilipsEnabled.Name = "chkPhilipsEnabled";
            this.chkPhilipsEnabled.Size = new Size(19, 19);
            this.chkPhilipsEnabled.TabIndex = 1;

            // lblPhilipsIntensity
            this.lblPhilipsIntensity.AutoSize = true;
            this.lblPhilipsIntensity.Location = new Point(3, 116);
            this.lblPhilipsIntensity.Margin = new Padding(3, 8, 3, 8);
            this.lblPhilipsIntensity.Name = "lblPhilipsIntensity";
            this.lblPhilipsIntensity.Size = new Size(69, 20);
            this.lblPhilipsIntensity.TabIndex = 6;
            this.lblPhilipsIntensity.Text = "Intensity";
            this.lblPhilipsIntensity.ForeColor = Color.FromArgb(255, 127, 0);

            // numPhilipsIntensity
            this.numPhilipsIntensity.BackColor = Color.FromArgb(29, 16, 14);
            this.numPhilipsIntensity.DecimalPlaces = 2;
            this.numPhilipsIntensity.ForeColor = Color.FromArgb(255, 127, 0);
            this.numPhilipsIntensity.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.numPhilipsIntensity.Location = new Point(345, 111);
            this.numPhilipsIntensity.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numPhilipsIntensity.Name = "numPhilipsIntensity";
            this.numPhilipsIntensity.Size = new Size(120, 26);
            this.numPhilipsIntensity.TabIndex = 7;
            this.numPhilipsIntensity.Value = new decimal(new int[] { 25, 0, 0, 131072 });

            // pnlHueConnect
            this.pnlHueConnect.Controls.Add(this.cmbHueEntertainmentGroup);
            this.pnlHueConnect.Controls.Add(this.btnHueConnect);
            this.pnlHueConnect.Dock = DockStyle.Fill;
            this.pnlHueConnect.Location = new Point(345, 147);
            this.pnlHueConnect.Name = "pnlHueConnect";
            this.pnlHueConnect.Size = new Size(222, 100);
            this.pnlHueConnect.TabIndex = 9;

            // cmbHueEntertainmentGroup
            this.cmbHueEntertainmentGroup.BackColor = Color.FromArgb(29, 16, 14);
            this.cmbHueEntertainmentGroup.Dock = DockStyle.Fill;
            this.cmbHueEntertainmentGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbHueEntertainmentGroup.FlatStyle = FlatStyle.Flat;
            this.cmbHueEntertainmentGroup.ForeColor = Color.FromArgb(255, 127, 0);
            this.cmbHueEntertainmentGroup.FormattingEnabled = true;
            this.cmbHueEntertainmentGroup.Location = new Point(0, 0);
            this.cmbHueEntertainmentGroup.Name = "cmbHueEntertainmentGroup";
            this.cmbHueEntertainmentGroup.Size = new Size(222, 28);
            this.cmbHueEntertainmentGroup.TabIndex = 0;
            this.cmbHueEntertainmentGroup.Visible = false;

            // btnHueConnect
            this.btnHueConnect.AutoSize = true;
            this.btnHueConnect.BackColor = Color.FromArgb(29, 16, 14);
            this.btnHueConnect.FlatStyle = FlatStyle.Flat;
            this.btnHueConnect.ForeColor = Color.FromArgb(255, 127, 0);
            this.btnHueConnect.Location = new Point(3, 36);
            this.btnHueConnect.Name = "btnHueConnect";
            this.btnHueConnect.Size = new Size(195, 36);
            this.btnHueConnect.TabIndex = 1;
            this.btnHueConnect.Text = "Connect to Hue Bridge...";
            this.btnHueConnect.UseVisualStyleBackColor = false;
            this.btnHueConnect.Click += new EventHandler(this.btnHueConnect_Click);

            // PhilipsHueSettingsPageControl
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.lblPageTitle);
            this.Controls.Add(this.infoPhilipsHelp);
            this.Controls.Add(this.tblPhilipsHue);
            this.Font = new Font("Microsoft Sans Serif", 12F);
            this.Name = "PhilipsHueSettingsPageControl";
            this.Size = new Size(593, 381);
            this.tblPhilipsHue.ResumeLayout(false);
            this.tblPhilipsHue.PerformLayout();
            this.numPhilipsIntensity.EndInit();
            this.pnlHueConnect.ResumeLayout(false);
            this.pnlHueConnect.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
