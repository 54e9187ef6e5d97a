/*
 * Binds the Calbelia settings page to the options object. LoadFromOptions copies stored values
 * into the checkboxes and the window combo box, and ApplyToOptions writes the control states back.
 * The combo box round trip depends on its items being Auto, Always, Never in that order, because
 * loading picks an index and saving stores the lowercased item text. Both methods catch and only
 * trace exceptions, so a failure can leave things partly updated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using EliteG19s.Options;
using EliteG19s.Windows.Controls;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages;

internal partial class CalbeliaSettingsPageControl : UserControl, ISettingsWizardPageBinder
{
    public CalbeliaSettingsPageControl()
    {
        // This must run before any binder property is read, since those properties return the
        // fields it creates.
        InitializeComponent();
    }

    #region ISettingsWizardPageBinder Member

    public InfoControl HelpControl => this.infoCalbeliaHelp;

    public ComboBox CalbeliaSeparateWindowComboBox => this.cmbLogiSeparateWindow;

    public EliteCheckBox CalbeliaPlayEffectsCheckBox => this.chkCalbeliaPlayEffects;

    public EliteCheckBox CalbeliaUseDirectUsbCheckBox => this.chkCalbeliaUseDirectUSB;

    public EliteCheckBox CalbeliaAmbilightCheckBox => this.chkCalbeliaAmbilight;

    public void LoadFromOptions(EliteG19sOptions options, Dictionary<Memories.MemoryKey, Memories.Memory> memories)
    {
        try
        {
            // load calbelia settings
            this.CalbeliaAmbilightCheckBox.Checked = options.CalbeliaSettings?.Ambilight ?? false;
            // Play effects defaults to on when the settings section is missing, unlike the other
            // two checkboxes.
            this.CalbeliaPlayEffectsCheckBox.Checked = options.CalbeliaSettings?.PlayEffects ?? true;
            this.CalbeliaUseDirectUsbCheckBox.Checked = options.CalbeliaSettings?.UseDirectUSBConnection ?? false;
            // The match is case-sensitive, so a null value or one like "Always" falls to index 0,
            // which is Auto.
            this.CalbeliaSeparateWindowComboBox.SelectedIndex = options.DisplayOptions?.UseWindow switch
            {
                "auto" => 0,
                "always" => 1,
                "never" => 2,
                _ => 0
            };
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    public void ApplyToOptions(EliteG19sOptions options, Dictionary<Memories.MemoryKey, Memories.Memory> memories)
    {
        try
        {
            // calbelia settings
            options.CalbeliaSettings ??= new();
            options.CalbeliaSettings.Ambilight = this.CalbeliaAmbilightCheckBox.Checked;
            options.CalbeliaSettings.PlayEffects = this.CalbeliaPlayEffectsCheckBox.Checked;
            options.CalbeliaSettings.UseDirectUSBConnection = this.CalbeliaUseDirectUsbCheckBox.Checked;
            options.DisplayOptions ??= new DisplayStartupOptions();
            // With no selection, "auto" is stored; selecting "Never" stores "never".
            options.DisplayOptions.UseWindow = CalbeliaSeparateWindowComboBox.SelectedItem?.ToString()?.ToLowerInvariant() ?? "auto";
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    #endregion
}
