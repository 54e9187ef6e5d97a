/*
 * Settings-wizard page that edits the Space Traffic Control voices, a string-keyed dictionary of
 * VoiceOptions, through a reorderable list. LoadFromOptions turns each dictionary entry into a
 * list item and hooks the list's create and edit events. ApplyToOptions rebuilds the dictionary
 * from the list items in list order. The memories argument is not used by either method. Loading
 * does nothing when SpaceTrafficControlOptions is null, while applying creates that section.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using EliteG19s.Options;
using SpaceTrafficControl;

namespace EliteG19s.Windows.Pages
{
    internal class VoicesSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public VoicesSettingsPageControl()
        {
            InitializeComponent();
        }

        private IContainer components;
        private InfoControl infoVoicesHelp;
        private ReorderableListControl<VoiceOptionsListItem, VoiceOptions> lstVoices;
        private Label lblVoicesPageTitle;
        
        public InfoControl HelpControl => infoVoicesHelp;

        public ReorderableListControl<VoiceOptionsListItem, VoiceOptions> VoicesList => lstVoices;

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // VOICES
                if (VoicesList != null && options.SpaceTrafficControlOptions != null)
                {
                    // Each key/value pair becomes one item holding that key and its VoiceOptions.
                    VoicesList.SetItems(options.SpaceTrafficControlOptions.VoiceOptions,
                        kv => new VoiceOptionsListItem(kv.Key, kv.Value));
                    VoicesList.CreatingItem += (s, ea) =>
                    {
                        var v = new VoiceOptions();
                        // Each new voice starts with a key not yet used in the list. On apply, duplicate keys
                        // collapse to the last one in the list.
                        var name = "NewVoice";
                        // The counter starts at 2, so the names run NewVoice, NewVoice2,
                        // NewVoice3. With NewVoice and NewVoice2 already in the list, the loop
                        // tests NewVoice (taken), then NewVoice2 (taken), then NewVoice3, which is
                        // free, and stops there.
                        for (var n = 2; VoicesList.Items.Any(i => i?.Key == name); n++) name = "NewVoice" + n;
                        ea.CreatedItem = new VoiceOptionsListItem(name, v);
                    };
                    VoicesList.EditingItem += (s, ea) =>
                    {
                        var item = ea.Item;
                        if (item == null) return;
                        // The dialog is given the item's own VoiceOptions object, and the using
                        // declaration disposes the dialog when the handler returns.
                        using var dlg = new VoiceOptionsEditorForm(item.Options);
                        // Handled is set both on OK and on cancel, so the list treats the edit as
                        // dealt with either way.
                        if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                        {
                            // nothing to propagate back except our list item, but trigger a refresh
                            VoicesList.Items.ResetBindings();
                            ea.Handled = true;
                        }
                        else
                        {
                            ea.Handled = true;
                        }
                    };
                }
            }
            catch (Exception exception)
            {
                Trace.TraceInformation(exception.ToString());
            }
        }

        /// <summary>
        /// Unlike LoadFromOptions, this method has no try/catch, so any exception reaches the
        /// caller.
        /// </summary>
        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            // reconstruct the Dictionary<string, VoiceOptions>
            options.SpaceTrafficControlOptions ??= new SpaceTrafficControlOptions();
            // When a dictionary already exists, that same instance is reused and emptied, so every
            // earlier entry is replaced by what the list holds now.
            var dict = options.SpaceTrafficControlOptions.VoiceOptions ?? new Dictionary<string, VoiceOptions>();
            dict.Clear();
            foreach (var item in VoicesList.Items)
            {
                // Items with no key or no options are dropped and not stored.
                if (item?.Value == null || string.IsNullOrEmpty(item.Key)) continue;
                dict[item.Key] = item.Value;
            }
            options.SpaceTrafficControlOptions.VoiceOptions = dict;
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            infoVoicesHelp = new InfoControl();
            lstVoices = new ReorderableListControl<VoiceOptionsListItem, VoiceOptions>();
            lblVoicesPageTitle = new Label();

            SuspendLayout();

            // infoVoicesHelp
            infoVoicesHelp.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            infoVoicesHelp.BackColor = Color.Transparent;
            infoVoicesHelp.Location = new Point(568, 12);
            infoVoicesHelp.Name = "infoVoicesHelp";
            infoVoicesHelp.Size = new Size(24, 24);
            infoVoicesHelp.TabIndex = 1;
            infoVoicesHelp.Text = "Manage voice options for Space Traffic Control here. Add or remove voices, then select a voice from the app when you want to hear traffic control messages.";

            // lstVoices
            lstVoices.BackColor = Color.Transparent;
            lstVoices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstVoices.Location = new Point(0, 62);
            lstVoices.Name = "lstVoices";
            lstVoices.Size = new Size(593, 319);
            lstVoices.TabIndex = 2;

            // lblVoicesPageTitle
            lblVoicesPageTitle.AutoSize = true;
            lblVoicesPageTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
            lblVoicesPageTitle.ForeColor = Color.FromArgb(255, 176, 0);
            lblVoicesPageTitle.Location = new Point(12, 12);
            lblVoicesPageTitle.Name = "lblVoicesPageTitle";
            lblVoicesPageTitle.Size = new Size(144, 24);
            lblVoicesPageTitle.TabIndex = 0;
            lblVoicesPageTitle.Text = "Voice Settings";

            // UserControl
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Controls.Add(infoVoicesHelp);
            Controls.Add(lstVoices);
            Controls.Add(lblVoicesPageTitle);
            Font = new Font("Microsoft Sans Serif", 12F);
            Name = "VoicesSettingsPageControl";
            Size = new Size(593, 381);

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
