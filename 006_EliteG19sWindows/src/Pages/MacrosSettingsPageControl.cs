/*
 * Shows the configured macros in a reorderable list, writes them back to the options on apply, and
 * opens a macro editor dialog when the list raises an edit or create request. LoadFromOptions
 * fills the list and attaches both handlers, and ApplyToOptions reads the macro from each item in
 * its current order. Each handler starts XInput, DirectInput and OpenXR device managers, hands
 * them to a device picker for the editor, and disposes them all once the dialog closes. Exceptions
 * during load or apply are traced and not rethrown.
 */
using System.Diagnostics;
using EliteG19s.Windows.PageBinders;

namespace EliteG19s.Windows.Pages;

internal partial class MacrosSettingsPageControl : UserControl, ISettingsWizardPageBinder
{
    /// <summary>
    /// Constructs a new settings page with controls to configure macros.
    /// </summary>
    public MacrosSettingsPageControl()
    {
        InitializeComponent();
    }

    public Controls.InfoControl HelpControl => infoMacrosHelp;

    public Controls.ReorderableListControl<Controls.MacroListItem, Macros.Macro> MacrosList => lstMacros;

    /// <summary>
    /// Initializes the macros settings page controls to values from the given settings.
    /// </summary>
    public void LoadFromOptions(EliteG19sOptions options, Dictionary<Memories.MemoryKey, Memories.Memory> memories)
    {
        try
        {
            // Each macro from the options is wrapped in its own MacroListItem.
            lstMacros.SetItems(options.Macros, macro => new Controls.MacroListItem(macro));
            lstMacros.EditingItem += lstMacros_EditingItem;
            lstMacros.CreatingItem += lstMacros_CreatingItem;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    /// <summary>
    /// Saves the macros settings page control values to the settings.
    /// </summary>
    public void ApplyToOptions(EliteG19sOptions options, Dictionary<Memories.MemoryKey, Memories.Memory> memories)
    {
        try
        {
            // The list's current order, including any reordering, becomes the macro order in the
            // options.
            options.Macros = lstMacros.Items.Select(item => item.Macro).ToList();
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    private async void lstMacros_EditingItem(object s, Controls.EditItemEventArgs<Controls.MacroListItem> ea)
    {
        if (ea.Item is Controls.MacroListItem item)
        {
            var xInput = new Input.XInputGamepadManager();
            var direct = new Input.DirectInputDeviceManager();
            var openXr = new Input.OpenXRDeviceManager();
            Input.DevicePickerService? picker = null;

            try
            {
                // Each manager is started separately so a failing input source does not stop the
                // others, and it is still passed to the picker.
                try { xInput.Start(); } catch { }
                try { direct.Start(); } catch { }
                try { openXr.Start(); } catch { }
                picker = new Input.DevicePickerService(new Input.IDeviceManager[] { xInput, direct, openXr });

                using var form = new Controls.MacroEditorForm(item.Macro);
                try { form.SetDevicePickerService(picker); } catch { }
                // ConfigureAwait(true) resumes on the UI thread, which the modal ShowDialog call
                // below needs.
                try { await picker.RefreshAsync().ConfigureAwait(true); } catch { }

                // The editor changes item.Macro in place, so on OK the list only needs its
                // bindings reset to redraw; Handled is set whether or not the user confirms.
                if (form.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    // Item reference stays the same — just refresh the list display
                    lstMacros.Items.ResetBindings();
                    ea.Handled = true;
                }
                else
                {
                    ea.Handled = true;
                }
            }
            finally
            {
                // The picker is disposed before the managers it wraps, and each call is guarded so
                // one failure does not skip the rest.
                try { picker?.Dispose(); } catch { }
                try { openXr.Dispose(); } catch { }
                try { xInput.Dispose(); } catch { }
                try { direct.Dispose(); } catch { }
            }
        }
    }

    private async void lstMacros_CreatingItem(object s, Controls.CreateItemEventArgs<Controls.MacroListItem> ea)
    {
        // The new macro is added to the list only if the dialog returns OK, so cancelling discards
        // it.
        var newMacro = new Macros.Macro { Name = "New Macro", IsEnabled = true };

        var xInput = new Input.XInputGamepadManager();
        var direct = new Input.DirectInputDeviceManager();
        var openXr = new Input.OpenXRDeviceManager();
        Input.DevicePickerService? picker = null;

        try
        {
            try { xInput.Start(); } catch { }
            try { direct.Start(); } catch { }
            try { openXr.Start(); } catch { }
            picker = new Input.DevicePickerService(new Input.IDeviceManager[] { xInput, direct, openXr });

            using var form = new Controls.MacroEditorForm(newMacro);
            try { form.SetDevicePickerService(picker); } catch { }
            try { await picker.RefreshAsync().ConfigureAwait(true); } catch { }

            if (form.ShowDialog(FindForm()) == DialogResult.OK)
            {
                // The raiser has already returned by now, so add the item to the list directly
                lstMacros.Items.Add(new Controls.MacroListItem(newMacro));
            }
        }
        finally
        {
            try { picker?.Dispose(); } catch { }
            try { openXr.Dispose(); } catch { }
            try { xInput.Dispose(); } catch { }
            try { direct.Dispose(); } catch { }
        }
    }
}
