/*
 * Moves settings between an EliteG19sOptions object and the checkboxes and temperature combo box
 * built in the designer partial. LoadFromOptions copies option values into the controls, and
 * ApplyToOptions writes the controls' current state back into the same fields. The temperature
 * unit goes through the combo box's item text. Each method catches and traces any exception, so
 * the caller never sees a failure.
 */
using EliteG19s.Memories;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace EliteG19s.Windows.Pages
{
    internal partial class GeneralSettingsPageControl : UserControl, ISettingsWizardPageBinder
    {
        public GeneralSettingsPageControl()
        {
            InitializeComponent();
        }

        public InfoControl HelpControl => infoGeneralHelp;

        public EliteCheckBox QuitOnExitCheckBox => chkQuitOnExit;

        public EliteCheckBox UseDiscordRichPresenceCheckBox => chkUseDiscordRichPresence;

        public EliteCheckBox ParticipateInBetasCheckBox => chkParticipateInBetas;

        public ComboBox TemperatureUnitComboBox => cmbTemperatureUnit;

        public EliteCheckBox EnableLoggingCheckBox => chkEnableLogging;

        public EliteCheckBox VerboseLoggingCheckBox => chkVerboseLogging;

        public EliteCheckBox FocusOnGameStartCheckBox => chkFocusOnGameStart;

        public void LoadFromOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                QuitOnExitCheckBox.Checked = options.QuitWhenEliteExits;
                UseDiscordRichPresenceCheckBox.Checked = options.IsUseDiscordRichPresence;
                ParticipateInBetasCheckBox.Checked = options.CheckBetaUpdates;
                // The string must match the designer's item text exactly; any unit other than
                // Fahrenheit shows as "Celsius".
                TemperatureUnitComboBox.SelectedItem = options.TemperatureUnit == TemperatureUnit.Fahrenheit ? "Fahrenheit" : "Celsius";

                // With no Logging section, both logging checkboxes keep whatever state they
                // already had.
                if (options.Logging != null)
                {
                    EnableLoggingCheckBox.Checked = options.Logging.IsEnabled;
                    VerboseLoggingCheckBox.Checked = options.Logging.IsVerbose;
                }

                FocusOnGameStartCheckBox.Checked = options.FocusOnGameStart;
            }
            catch (Exception e)
            {
                // Once traced, the exception is dropped, so controls set before the fault keep
                // their new values and later ones are left unchanged.
                Trace.TraceInformation(e.ToString());
            }
        }

        public void ApplyToOptions(EliteG19sOptions options, Dictionary<MemoryKey, Memory> memories)
        {
            try
            {
                options.QuitWhenEliteExits = QuitOnExitCheckBox.Checked;
                options.IsUseDiscordRichPresence = UseDiscordRichPresenceCheckBox.Checked;
                options.CheckBetaUpdates = ParticipateInBetasCheckBox.Checked;
                // With nothing selected, SelectedItem is null, the comparison fails, and Celsius
                // is stored.
                options.TemperatureUnit = TemperatureUnitComboBox.SelectedItem?.ToString() == "Fahrenheit" ? TemperatureUnit.Fahrenheit : TemperatureUnit.Celsius;
                // A LogOptions is created when missing so the next two assignments always have a
                // target.
                options.Logging ??= new EliteG19s.Options.LogOptions();
                options.Logging.IsEnabled = EnableLoggingCheckBox.Checked;
                options.Logging.IsVerbose = VerboseLoggingCheckBox.Checked;
                options.FocusOnGameStart = FocusOnGameStartCheckBox.Checked;
            }
            catch (Exception e)
            {
                Trace.TraceInformation(e.ToString());
            }

        }
    }
}
