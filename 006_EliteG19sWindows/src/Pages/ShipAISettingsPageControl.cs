/*
 * Copies ship AI settings between the options object and this page's controls. LoadFromOptions
 * fills the voice list and sets each control from SpaceTrafficControlOptions, and ApplyToOptions
 * writes the controls back. The layout puts each label and its control in one row of a two-column
 * table, and the rate and pitch boxes accept -2 to 2 in steps of 0.01. Both methods catch every
 * exception and log it with Trace, so a failure partway through can leave only some controls or
 * options updated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Memories;
using EliteG19s.Windows.PageBinders;
using SpaceTrafficControl;

namespace EliteG19s.Windows.Pages {
    internal partial class ShipAiSettingsPageControl : UserControl, ISettingsWizardPageBinder {
        public ShipAiSettingsPageControl() {
            // The accessor properties below return fields that are created here, so they are null
            // until this call has run.
            this.InitializeComponent();
        }

        public EliteG19s.Windows.Controls.InfoControl HelpControl {
            get { return this.infoShipAIHelp; }
        }

        public EliteCheckBox ShipAIEnabledCheckBox {
            get { return this.chkShipAIEnabled; }
        }

        public ComboBox ShipAIVoiceComboBox {
            get { return this.cmbShipAIVoice; }
        }

        public NumericUpDown ShipAIRateControl {
            get { return this.numShipAIRate; }
        }

        public NumericUpDown ShipAIPitchControl {
            get { return this.numShipAIPitch; }
        }

        public EliteCheckBox ProvideMarketInfoCheckBox {
            get { return this.chkProvideMarketInfo; }
        }

        public EliteCheckBox ProvideNavRouteAnalysisCheckBox {
            get { return this.chkProvideNavRouteAnalysis; }
        }

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories) {
            try {
                var stc = options.SpaceTrafficControlOptions;
                // Without these options the method returns early, and the controls keep whatever
                // values they already had.
                if (stc is null) {
                    return;
                }

                this.ShipAIEnabledCheckBox.Checked = stc.ShipAI.Enabled;
                // The keys of VoiceOptions are the only choices the combo offers; a null
                // dictionary gives an empty list.
                var voices = (stc.VoiceOptions?.Keys.ToArray() ?? Array.Empty<string>());
                this.ShipAIVoiceComboBox.Items.Clear();
                this.ShipAIVoiceComboBox.Items.AddRange(voices);
                // An empty saved voice leaves the combo with no selection, because Items was just
                // cleared.
                if (!string.IsNullOrEmpty(stc.ShipAI.VoiceName)) {
                    // The comparison is ordinal and case-sensitive: a saved "voice1" does not
                    // match a key "Voice1", so the first voice is chosen instead.
                    var match = voices.FirstOrDefault(v => v.Equals(stc.ShipAI.VoiceName, StringComparison.Ordinal))
                                ?? voices.FirstOrDefault();
                    if (match != null) {
                        this.ShipAIVoiceComboBox.SelectedItem = match;
                    }
                }

                decimal rate = Convert.ToDecimal(stc.ShipAI.SpeechRate);
                // Setting Value outside Minimum..Maximum throws, so the saved value is clamped
                // first: 3.5 becomes 2 and -5 becomes -2.
                this.ShipAIRateControl.Value = Math.Max(this.ShipAIRateControl.Minimum, Math.Min(this.ShipAIRateControl.Maximum, rate));
                decimal pitch = Convert.ToDecimal(stc.ShipAI.SpeechPitch);
                this.ShipAIPitchControl.Value = Math.Max(this.ShipAIPitchControl.Minimum, Math.Min(this.ShipAIPitchControl.Maximum, pitch));
                this.ProvideMarketInfoCheckBox.Checked = stc.ShipAI.ProvideMarketInfo;
                this.ProvideNavRouteAnalysisCheckBox.Checked = stc.ShipAI.ProvideNavRouteAdvice;
            } catch (Exception e) {
                Trace.TraceInformation(e.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories) {
            try {
                // A missing options object is created so that the assignments below have a target.
                options.SpaceTrafficControlOptions ??= new SpaceTrafficControlOptions();
                options.SpaceTrafficControlOptions.ShipAI.Enabled = this.ShipAIEnabledCheckBox.Checked;
                // If no voice is selected, the VoiceName already stored is kept.
                if (this.ShipAIVoiceComboBox.SelectedItem != null) {
                    options.SpaceTrafficControlOptions.ShipAI.VoiceName = this.ShipAIVoiceComboBox.SelectedItem.ToString();
                }

                options.SpaceTrafficControlOptions.ShipAI.SpeechRate = Convert.ToSingle(this.ShipAIRateControl.Value);
                options.SpaceTrafficControlOptions.ShipAI.SpeechPitch = Convert.ToSingle(this.ShipAIPitchControl.Value);
                options.SpaceTrafficControlOptions.ShipAI.ProvideMarketInfo = this.ProvideMarketInfoCheckBox.Checked;
                options.SpaceTrafficControlOptions.ShipAI.ProvideNavRouteAdvice = this.ProvideNavRouteAnalysisCheckBox.Checked;
            } catch (Exception e) {
                Trace.TraceInformation(e.ToString());
            }
        }
    }
}
