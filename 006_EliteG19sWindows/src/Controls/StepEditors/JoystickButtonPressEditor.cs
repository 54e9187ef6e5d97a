using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EliteG19s.Input;

namespace EliteG19s.Windows.Controls.StepEditors;

/// <summary>
/// Captures a combination of buttons held together on any number of devices; the capture ends when
/// the last held button is released, and the combination is shown joined with " + ".
/// </summary>
public class JoystickButtonPressEditor : UserControl
{
    /// <summary>
    /// Event fired when buttons are captured
    /// </summary>
    public event EventHandler<ButtonsCapturedEventArgs>? ButtonsCaptured;

    /// <summary>
    /// Event args for button capture
    /// </summary>
    public class ButtonsCapturedEventArgs : EventArgs
    {
        public DeviceButtonBinding[] Bindings { get; }
        public ButtonsCapturedEventArgs(DeviceButtonBinding[] bindings)
        {
            // A null array becomes an empty one, so handlers can read Bindings without a null
            // check.
            Bindings = bindings ?? System.Array.Empty<DeviceButtonBinding>();
        }
    }
    private Button btnCapture = null!;
    private Label lblCaptured = null!;
    private IDevicePickerService? devicePicker;
    // selectedDeviceInstancePath is the currently selected device path (primary device)
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedDeviceInstancePath { get => selectedDeviceInstancePath; set => selectedDeviceInstancePath = value; }

    // For backwards compatibility this returns the display string (joined bindings)
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedButtonName => capturedButtonName;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedButtonId => capturedButtonId;
    // Full list of captured bindings across devices
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<DeviceButtonBinding> CapturedBindings => capturedBindings.AsReadOnly();
    private string? selectedDeviceInstancePath;
    private string? capturedButtonName;
    private int capturedButtonId = -1;
    private bool captureActive;
    private List<DeviceButtonBinding> capturedBindings = new();
    private Dictionary<string, bool> pressedState = new();
    private Dictionary<string, DateTime> lastEventTimes = new();

    /// <summary>
    /// Also raises ButtonsCaptured with the current bindings, so calling it with a name alone still
    /// reports whatever capturedBindings holds.
    /// </summary>
    public void SetCapturedButton(string? name, int id)
    {
        capturedButtonName = name;
        capturedButtonId = id;
        try
        {
            // Capture callbacks can arrive off the UI thread, so the label is updated through
            // BeginInvoke there.
            if (InvokeRequired)
                BeginInvoke(new System.Action(() => lblCaptured.Text = string.IsNullOrEmpty(name) ? "(none)" : name));
            else
                lblCaptured.Text = string.IsNullOrEmpty(name) ? "(none)" : name;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }

        // Fire event for captured buttons
        try
        {
            // Handler exceptions are logged and swallowed so a faulty subscriber cannot break the
            // capture flow.
            ButtonsCaptured?.Invoke(this, new ButtonsCapturedEventArgs(capturedBindings.ToArray()));
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    /// <summary>
    /// Programmatically set captured bindings (list-of-lists support). This copies the provided bindings and
    /// updates the UI/selection state so profile and macro configuration can show multi-device lists.
    /// </summary>
    public void SetCapturedBindings(IEnumerable<DeviceButtonBinding>? bindings)
    {
        try
        {
            capturedBindings.Clear();
            if (bindings is not null)
            {
                foreach (var b in bindings)
                {
                    // Each binding is copied into a new object, so later edits to the caller's
                    // items do not change what this editor holds.
                    capturedBindings.Add(new DeviceButtonBinding
                    {
                        DeviceInstancePath = b.DeviceInstancePath,
                        DeviceName = b.DeviceName,
                        DeviceType = b.DeviceType,
                        ButtonId = b.ButtonId,
                        ButtonName = b.ButtonName,
                        AxisAsButton = b.AxisAsButton,
                        AxisThreshold = b.AxisThreshold
                    });
                }
            }

            // Update UI label and captured values, and fire event (same as capture complete)
            capturedButtonName = string.Join(" + ", capturedBindings.Select(b => b.ToString()));
            // Multi-binding captures have no single button id, so -1 is stored.
            capturedButtonId = -1;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new System.Action(() => lblCaptured.Text = string.IsNullOrEmpty(capturedButtonName) ? "(none)" : capturedButtonName));
                else
                    lblCaptured.Text = string.IsNullOrEmpty(capturedButtonName) ? "(none)" : capturedButtonName;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }

            try
            {
                ButtonsCaptured?.Invoke(this, new ButtonsCapturedEventArgs(capturedBindings.ToArray()));
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }

    /// <summary>
    /// Show a suggestion in the UI if no capture has occurred yet. Non-destructive: does not change captured bindings.
    /// </summary>
    public void SetSuggestion(string suggestion)
    {
        // An existing capture wins; a suggestion only fills an empty label.
        if (!string.IsNullOrEmpty(capturedButtonName)) return;
        try
        {
            if (InvokeRequired)
                BeginInvoke(new System.Action(() => lblCaptured.Text = string.IsNullOrEmpty(suggestion) ? "(none)" : suggestion));
            else
                lblCaptured.Text = string.IsNullOrEmpty(suggestion) ? "(none)" : suggestion;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }
    public JoystickButtonPressEditor()
    {
        InitializeComponent();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes from the device managers so they do not keep this control alive or call
            // into it after disposal.
            StopCapture();
            btnCapture?.Dispose();
            lblCaptured?.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
        btnCapture = new Button();
        lblCaptured = new Label();
        SuspendLayout();
        // 
        // btnCapture
        // 
        btnCapture.FlatStyle = FlatStyle.Flat;
        btnCapture.Font = new Font("Microsoft Sans Serif", 10F);
        btnCapture.Location = new Point(241, 0);
        btnCapture.Name = "btnCapture";
        btnCapture.Size = new Size(75, 30);
        btnCapture.TabIndex = 1;
        btnCapture.Text = "Capture";
        btnCapture.Click += BtnCapture_Click;
        // 
        // lblCaptured
        // 
        lblCaptured.Location = new Point(0, 0);
        lblCaptured.Name = "lblCaptured";
        lblCaptured.Size = new Size(235, 30);
        lblCaptured.TabIndex = 0;
        lblCaptured.Text = "(none)";
        lblCaptured.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // JoystickButtonPressEditor
        // 
        BackColor = Color.FromArgb(10, 8, 9);
        Controls.Add(btnCapture);
        Controls.Add(lblCaptured);
        Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
        ForeColor = System.Drawing.Color.FromArgb(255, 127, 0);
        Name = "JoystickButtonPressEditor";
        Size = new Size(319, 30);
        ResumeLayout(false);
    }
    /// <summary>
    /// Set the device picker service for device management
    /// </summary>
    public void SetDevicePickerService(IDevicePickerService service)
    {
        // Detaches from the previous picker first, so swapping services never leaves a duplicate
        // handler.
        if (devicePicker != null)
        {
            devicePicker.DevicesChanged -= DevicePicker_DevicesChanged;
        }

        devicePicker = service;

        if (devicePicker != null)
        {
            devicePicker.DevicesChanged += DevicePicker_DevicesChanged;
            UpdateDeviceSelectionFromPicker();
        }
    }

    /// <summary>
    /// Handle device changes - update selection if the selected device is no longer available
    /// </summary>
    private void DevicePicker_DevicesChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            // Re-enters itself on the UI thread, because the update below writes to the label
            // directly.
            BeginInvoke(new System.Action(() => DevicePicker_DevicesChanged(sender, e)));
            return;
        }

        UpdateDeviceSelectionFromPicker();
    }

    /// <summary>
    /// Update our device selection based on what's currently selected in the picker
    /// </summary>
    private void UpdateDeviceSelectionFromPicker()
    {
        if (devicePicker == null) return;

        // Ensure selected device still exists; otherwise clear our selection
        var devices = devicePicker.GetAvailableDevices();
        // A null device list keeps the current selection rather than clearing it.
        if (devices == null) return;

        var exists = false;
        foreach (var d in devices)
        {
            // A null selected path matches a device whose path is also null; otherwise a null
            // selection means no single device is selected and clears nothing.
            if (d.DeviceInstancePath == selectedDeviceInstancePath)
            {
                exists = true;
                break;
            }
        }

        // Only the name, id and label are reset here; capturedBindings keeps its entries.
        if (!exists && selectedDeviceInstancePath != null)
        {
            selectedDeviceInstancePath = null;
            capturedButtonName = null;
            capturedButtonId = -1;
            lblCaptured.Text = "(none)";
        }
    }

    private void BtnCapture_Click(object? sender, EventArgs e)
    {
        StartCapture();
    }

    private void StartCapture()
    {
        // Clear any existing captures when starting a new multi-device capture
        capturedBindings.Clear();
        pressedState.Clear();
        lastEventTimes.Clear();
        // captureActive stays false until the first press, so a release arriving before any press
        // cannot end the capture.
        captureActive = false;
        capturedButtonName = null;
        capturedButtonId = -1;
        lblCaptured.Text = "(listening...)";

        // Use all available device managers from the device picker
        selectedDeviceInstancePath = null;
        if (devicePicker != null)
        {
            try
            {
                var managers = devicePicker.GetDeviceManagers();
                if (managers != null)
                {
                    foreach (var m in managers)
                    {
                        try
                        {
                            // Earlier handlers are removed before adding, so repeated clicks
                            // before a capture ends attach them only once.
                            m.ButtonDown -= Manager_ButtonDown;
                            m.ButtonUp -= Manager_ButtonUp;
                            m.ButtonDown += Manager_ButtonDown;
                            m.ButtonUp += Manager_ButtonUp;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("JoystickCapture: GetDeviceManagers error: " + ex.Message);
            }
        }
    }

    private void StopCapture()
    {
        if (devicePicker != null)
        {
            try
            {
                // Unsubscribes from whatever managers the picker returns now; managers that were
                // added earlier but are no longer listed keep their handlers.
                var managers = devicePicker.GetDeviceManagers();
                if (managers != null)
                {
                    foreach (var m in managers)
                    {
                        try
                        {
                            m.ButtonDown -= Manager_ButtonDown;
                            m.ButtonUp -= Manager_ButtonUp;
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceInformation(ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }
    }

    private void Manager_ButtonUp(object? sender, DeviceButtonEventArgs e)
    {
        try
        {
            if (!captureActive) return;
            // Debounce duplicate events per device/button - also apply to up events
            var key = $"{e.DeviceInstancePath}|{e.ButtonId}";
            var now = DateTime.UtcNow;
            if (lastEventTimes.TryGetValue(key, out var last))
            {
                // Events for the same key within 50 ms of the previous one are dropped; this also
                // drops a release that follows its press within 50 ms.
                if ((now - last).TotalMilliseconds < 50)
                {
                    return;
                }
            }
            lastEventTimes[key] = now;

            // Clear pressed state for this device/button
            pressedState[key] = false;

            // If all pressed keys are released, finalize capture
            var anyPressed = false;
            foreach (var kv in pressedState.Values)
            {
                if (kv) { anyPressed = true; break; }
            }

            // Capture ends only when no tracked button is still held and at least one binding was
            // recorded.
            if (!anyPressed && capturedBindings.Count > 0)
            {
                // finalize capture only when captureActive was started by a press
                capturedButtonName = string.Join(" + ", capturedBindings.Select(b => b.ToString()));
                capturedButtonId = -1;
                try
                {
                    if (InvokeRequired)
                        BeginInvoke(new Action(() => SetCapturedButton(capturedButtonName, capturedButtonId)));
                    else
                        SetCapturedButton(capturedButtonName, capturedButtonId);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }

                // Reset capture state
                captureActive = false;
                StopCapture();
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }
    private void Manager_ButtonDown(object? sender, DeviceButtonEventArgs e)
    {
        try
        {
            // Debounce duplicate events per device/button
            var key = $"{e.DeviceInstancePath}|{e.ButtonId}";
            var now = DateTime.UtcNow;
            if (lastEventTimes.TryGetValue(key, out var last))
            {
                if ((now - last).TotalMilliseconds < 50) // ignore duplicates within 50 ms
                {
                    return;
                }
            }
            lastEventTimes[key] = now;

            // Resolve friendly name of the device. Prefer the device picker info, fallback to iterating managers.
            string? deviceFriendly = null;
            try
            {
                // The friendly name is looked up in the picker's device list first and then
                // through each manager; if both fail the binding is stored with a null DeviceName.
                var info = devicePicker?.GetAvailableDevices()?.FirstOrDefault(d => d.DeviceInstancePath == e.DeviceInstancePath);
                if (info is not null) deviceFriendly = info.FriendlyName?.Trim();
                else
                {
                    var managers = devicePicker?.GetDeviceManagers();
                    if (managers is not null)
                    {
                        foreach (var m in managers)
                        {
                            try
                            {
                                var d = m.GetDevice(e.DeviceInstancePath);
                                if (d is not null) { deviceFriendly = d.FriendlyName?.Trim(); break; }
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceInformation(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }

            // AxisAsButton is set when the event carries an axis value whose magnitude is above
            // 0.0001, meaning an axis movement that is treated as a button press.
            var binding = new DeviceButtonBinding
            {
                DeviceInstancePath = e.DeviceInstancePath,
                DeviceName = deviceFriendly,
                DeviceType = e.DeviceType,
                ButtonId = e.ButtonId,
                ButtonName = e.ButtonName,
                AxisAsButton = System.Math.Abs(e.AxisValue) > 0.0001f
            };

            // Add if not already present (same device + button)
            if (!capturedBindings.Any(b =>
                string.Equals(b.DeviceInstancePath, binding.DeviceInstancePath, System.StringComparison.Ordinal) && b.ButtonId == binding.ButtonId))
            {
                // Repeated presses of the same device and button keep one binding, compared by
                // exact path and button id, and the first press sets the order shown.
                capturedBindings.Add(binding);
            }

            // mark combined pressed state for this device/button
            pressedState[key] = true;

            // Update the UI with all pressed buttons
            capturedButtonName = string.Join(" + ", capturedBindings.Select(b => b.ToString()));
            capturedButtonId = -1;

            if (InvokeRequired)
                BeginInvoke(new Action(() => lblCaptured.Text = capturedButtonName));
            else
                lblCaptured.Text = capturedButtonName;
            // Mark that capture is active so we can finalize on last key-up
            captureActive = true;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
    }
}
