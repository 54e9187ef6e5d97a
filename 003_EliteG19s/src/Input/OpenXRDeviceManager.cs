/*
 * Adapts OpenXRControllerInputSurface to IDeviceManager. Start subscribes to the surface's events
 * and re-raises them with this manager as sender, and Stop unsubscribes. The isStarted flag
 * prevents double subscription, which would deliver each event twice. Device listing and lookup
 * are forwarded straight to the surface.
 */
namespace EliteG19s.Input;

public sealed class OpenXRDeviceManager : IDeviceManager
{
    private readonly OpenXRControllerInputSurface inputSurface;
    private bool isStarted;

    public OpenXRDeviceManager() : this(OpenXRControllerInputSurface.Shared)
    {
    }

    /// <summary>
    /// Lets a surface other than Shared be supplied. A null surface is rejected at construction.
    /// </summary>
    internal OpenXRDeviceManager(OpenXRControllerInputSurface inputSurface)
    {
        this.inputSurface = inputSurface ?? throw new ArgumentNullException(nameof(inputSurface));
    }

    public System.Collections.Generic.IEnumerable<DeviceInfo> AvailableDevices => inputSurface.AvailableDevices;

    public event EventHandler<DeviceButtonEventArgs>? ButtonDown;
    public event EventHandler<DeviceButtonEventArgs>? ButtonUp;

    public DeviceInfo GetDevice(string deviceInstancePath)
    {
        return inputSurface.GetDevice(deviceInstancePath);
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    public void Start()
    {
        if (isStarted)
        {
            return;
        }

        inputSurface.ButtonDown += InputSurface_ButtonDown;
        inputSurface.ButtonUp += InputSurface_ButtonUp;
        isStarted = true;
    }

    public void RequestRefresh()
    {
    }

    public void Stop()
    {
        if (!isStarted)
        {
            return;
        }

        inputSurface.ButtonDown -= InputSurface_ButtonDown;
        inputSurface.ButtonUp -= InputSurface_ButtonUp;
        isStarted = false;
    }

    private void InputSurface_ButtonDown(object? sender, DeviceButtonEventArgs e)
    {
        // The sender is replaced with this manager, so subscribers see the manager rather than the
        // surface.
        ButtonDown?.Invoke(this, e);
    }

    private void InputSurface_ButtonUp(object? sender, DeviceButtonEventArgs e)
    {
        ButtonUp?.Invoke(this, e);
    }
}
