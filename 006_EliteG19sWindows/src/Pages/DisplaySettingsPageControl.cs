/*
 * Copies display and audio-visualization settings between an options object and the controls built
 * in the designer part. LoadFromOptions fills the controls from stored values, and ApplyToOptions
 * writes the controls back into the options. Neither method uses the memories dictionary. Each
 * method catches any exception and writes it to the trace, so a failure partway through stops the
 * remaining steps without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EliteG19s.Memories;
using System.Windows.Forms;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages
{
    internal partial class DisplaySettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public DisplaySettingsPageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These properties give the designer fields names by role, and both binder methods reach
        /// the controls only through them.
        /// </summary>
        public EliteG19s.Windows.Controls.InfoControl HelpControl => infoDisplayHelp;
        public ComboBox InitialScreenComboBox => cmbInitialScreen;
        public EliteCheckBox SaveWindowsOnExitCheckBox => chkSaveWindowsOnExit;
        public ComboBox DisplayMessagesComboBox => cmbDisplayMessages;
        public NumericUpDown DisplayEveryFrameControl => numDisplayEveryFrame;
        public EliteCheckBox UseUniqueWindowTitleCheckBox => chkUseUniqueWindowTitle;
        public EliteCheckBox StartWithMenuOpenCheckBox => chkStartWithMenuOpen;
        public EliteCheckBox ShowMediaControlsCheckBox => chkShowMediaControls;

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // With no DisplayOptions, the five display controls keep their designer defaults,
                // such as 1 for the frame interval.
                if (options.DisplayOptions != null)
                {
                    var initial = options.DisplayOptions.InitialScreen ?? "Status";
                    var idx = InitialScreenComboBox.Items.IndexOf(initial);
                    // A missing name falls back to "Status". A name not in the list, say "Galaxy",
                    // gets IndexOf -1 and selects index 0, which is also "Status".
                    InitialScreenComboBox.SelectedIndex = idx >= 0 ? idx : 0;

                    SaveWindowsOnExitCheckBox.Checked = options.DisplayOptions.SaveWindowsOnExit;
                    // A null value maps to "all". A value not in the list gives IndexOf -1, which
                    // clears the selection. ApplyToOptions then sees a null SelectedItem and keeps
                    // the stored value.
                    DisplayMessagesComboBox.SelectedIndex = DisplayMessagesComboBox.Items.IndexOf(options.DisplayOptions.DisplayMessages ?? "all");
                    // NumericUpDown throws if the value falls outside its range, so the stored
                    // value is clamped to the control's limits first.
                    DisplayEveryFrameControl.Value = Math.Max(DisplayEveryFrameControl.Minimum, Math.Min(DisplayEveryFrameControl.Maximum, Convert.ToDecimal(options.DisplayOptions.DisplayEveryFrame)));
                    UseUniqueWindowTitleCheckBox.Checked = options.DisplayOptions.UseUniqueWindowTitle;
                    StartWithMenuOpenCheckBox.Checked = options.DisplayOptions.StartWithMenuOpen;
                }

                // This runs even when DisplayOptions is missing, and a missing
                // AudioVisualizationOptions leaves the box checked.
                ShowMediaControlsCheckBox.Checked = options.AudioVisualizationOptions?.ShowMediaControls ?? true;
            }
            catch (Exception ex)
            {
                // The exception is only traced, so a throw partway through leaves the later
                // controls unset.
                Trace.TraceInformation(ex.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                // The missing sections are created first so that every assignment below has a
                // target.
                options.DisplayOptions ??= new EliteG19s.Options.DisplayStartupOptions();
                options.AudioVisualizationOptions ??= new EliteG19s.Options.AudioVisualizationOptions();

                // With no selection, the previous InitialScreen is kept rather than replaced by
                // null.
                options.DisplayOptions.InitialScreen = InitialScreenComboBox.SelectedItem?.ToString() ?? options.DisplayOptions.InitialScreen;
                // The control holds values from 1 to 1000, so the Int32 conversion stays in range.
                options.DisplayOptions.DisplayEveryFrame = Convert.ToInt32(DisplayEveryFrameControl.Value);
                options.DisplayOptions.DisplayMessages = DisplayMessagesComboBox.SelectedItem?.ToString() ?? options.DisplayOptions.DisplayMessages;

                var displayOpts = options.DisplayOptions;
                if (displayOpts != null)
                {
                    displayOpts.SaveWindowsOnExit = SaveWindowsOnExitCheckBox.Checked;
                    displayOpts.UseUniqueWindowTitle = UseUniqueWindowTitleCheckBox.Checked;
                    displayOpts.StartWithMenuOpen = StartWithMenuOpenCheckBox.Checked;
                }

                options.AudioVisualizationOptions.ShowMediaControls = ShowMediaControlsCheckBox.Checked;
            }
            catch (Exception ex)
            {
                // As in loading, a failure is traced and swallowed, which can leave the options
                // partly updated.
                Trace.TraceInformation(ex.ToString());
            }
        }
    }
}
