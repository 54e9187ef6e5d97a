/*
 * A settings-wizard page that edits per-commander voice locale overrides as a reorderable list.
 * LoadFromOptions turns the options' name-to-locale dictionary into list items and records
 * commander names taken from the memory keys. ApplyToOptions writes the list back into that
 * dictionary. Editing an item opens a modal editor that is given those names, so until
 * LoadFromOptions has run the editor receives null.
 */
using System.Collections.Generic;
using System.Linq;
using EliteG19s;
using EliteG19s.Memories;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using SpaceTrafficControl;

namespace EliteG19s.Windows.Pages
{
    internal class CmdrVoiceOverridesSettingsPageControl : System.Windows.Forms.UserControl, ISettingsWizardPageBinder
    {
        private System.ComponentModel.IContainer components;
        private EliteG19s.Windows.Controls.InfoControl infoCmdrVoiceOverridesHelp;
        private EliteG19s.Windows.Controls.ReorderableListControl<CmdrVoiceOverrideListItem, CmdrVoiceOverride> lstCmdrVoiceOverrides;
        private System.Windows.Forms.Label lblCmdrVoiceOverridesPageTitle;

        private IEnumerable<string> knownCommanders;

        public CmdrVoiceOverridesSettingsPageControl()
        {
            this.InitializeComponent();
            // The handler marks the event handled and passes the dialog's delete request back, so
            // the list decides whether to remove the item from that flag.
            this.lstCmdrVoiceOverrides.EditingItem += (s, ea) =>
            {
                using var dlg = new CmdrVoiceOverridesEditorForm(ea.Item.Item, knownCommanders);
                dlg.ShowDialog(FindForm());
                ea.DeleteRequested = dlg.DeleteRequested;
                ea.Handled = true;
            };
        }

        public EliteG19s.Windows.Controls.InfoControl HelpControl => this.infoCmdrVoiceOverridesHelp;
        public EliteG19s.Windows.Controls.ReorderableListControl<CmdrVoiceOverrideListItem, CmdrVoiceOverride> CmdrVoiceOverridesList => this.lstCmdrVoiceOverrides;

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            // Creates a missing options object so the dictionary access below cannot hit null.
            if (options.SpaceTrafficControlOptions == null) options.SpaceTrafficControlOptions = new SpaceTrafficControlOptions();

            Dictionary<string, string> overrides = options.SpaceTrafficControlOptions.CMDRVoiceOverrides ?? new Dictionary<string, string>();
            // The existing dictionary is cleared in place, so entries no longer in the list are
            // dropped. Items with empty names are skipped, and a repeated name keeps the last
            // item's locale: rows "A" en-GB then "A" fr-FR store fr-FR.
            overrides.Clear();
            foreach (var item in this.CmdrVoiceOverridesList.Items)
            {
                if (item?.Item != null && !string.IsNullOrEmpty(item.Item.CmdrName))
                {
                    overrides[item.Item.CmdrName] = item.Item.Locale;
                }
            }
            options.SpaceTrafficControlOptions.CMDRVoiceOverrides = overrides;
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            if (options.SpaceTrafficControlOptions == null) options.SpaceTrafficControlOptions = new SpaceTrafficControlOptions();

            Dictionary<string, string> overrides = options.SpaceTrafficControlOptions.CMDRVoiceOverrides ?? new Dictionary<string, string>();

            // Null when no memories map is given; a commander with several memory keys appears
            // once per key.
            knownCommanders = memories?.Keys.Select(k => k.CommanderName).ToList();
            List<CmdrVoiceOverrideListItem> items = new List<CmdrVoiceOverrideListItem>();
            foreach (var kvp in overrides)
            {
                items.Add(new CmdrVoiceOverrideListItem(new CmdrVoiceOverride { CmdrName = kvp.Key, Locale = kvp.Value }));
            }

            // Items serve as their own values, so the selector returns each item unchanged.
            this.CmdrVoiceOverridesList.SetItems(items, item => item);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.infoCmdrVoiceOverridesHelp = new EliteG19s.Windows.Controls.InfoControl();
            this.lstCmdrVoiceOverrides = new EliteG19s.Windows.Controls.ReorderableListControl<CmdrVoiceOverrideListItem, CmdrVoiceOverride>();
            this.lblCmdrVoiceOverridesPageTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // infoCmdrVoiceOverridesHelp
            // 
            this.infoCmdrVoiceOverridesHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.infoCmdrVoiceOverridesHelp.BackColor = System.Drawing.Color.Transparent;
            this.infoCmdrVoiceOverridesHelp.Location = new System.Drawing.Point(568, 12);
            this.infoCmdrVoiceOverridesHelp.Name = "infoCmdrVoiceOverridesHelp";
            this.infoCmdrVoiceOverridesHelp.Size = new System.Drawing.Size(24, 24);
            this.infoCmdrVoiceOverridesHelp.TabIndex = 1;
            this.infoCmdrVoiceOverridesHelp.Text = "Override the voice locale for specific CMDRs here. This is useful if you have multiple CMDRs with different voice preferences.";
            // 
            // lstCmdrVoiceOverrides
            // 
            this.lstCmdrVoiceOverrides.BackColor = System.Drawing.Color.Transparent;
            this.lstCmdrVoiceOverrides.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lstCmdrVoiceOverrides.Location = new System.Drawing.Point(0, 62);
            this.lstCmdrVoiceOverrides.Name = "lstCmdrVoiceOverrides";
            this.lstCmdrVoiceOverrides.Size = new System.Drawing.Size(593, 319);
            this.lstCmdrVoiceOverrides.TabIndex = 2;
            // 
            // lblCmdrVoiceOverridesPageTitle
            // 
            this.lblCmdrVoiceOverridesPageTitle.AutoSize = true;
            this.lblCmdrVoiceOverridesPageTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblCmdrVoiceOverridesPageTitle.ForeColor = System.Drawing.Color.FromArgb(255, 176, 0);
            this.lblCmdrVoiceOverridesPageTitle.Location = new System.Drawing.Point(12, 12);
            this.lblCmdrVoiceOverridesPageTitle.Name = "lblCmdrVoiceOverridesPageTitle";
            this.lblCmdrVoiceOverridesPageTitle.Size = new System.Drawing.Size(226, 24);
            this.lblCmdrVoiceOverridesPageTitle.TabIndex = 0;
            this.lblCmdrVoiceOverridesPageTitle.Text = "CMDR Voice Overrides";
            // 
            // CmdrVoiceOverridesSettingsPageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.infoCmdrVoiceOverridesHelp);
            this.Controls.Add(this.lstCmdrVoiceOverrides);
            this.Controls.Add(this.lblCmdrVoiceOverridesPageTitle);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.Name = "CmdrVoiceOverridesSettingsPageControl";
            this.Size = new System.Drawing.Size(593, 381);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
