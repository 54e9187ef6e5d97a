namespace EliteG19s.Input;

/// <summary>
/// Test source driven by hand. It keeps no pressed state, so every Raise call fires an event, even
/// for a button already in that state.
/// </summary>
public class SimulatedDeviceManager : IDeviceManager
{
    private readonly System.Collections.Generic.List<DeviceInfo> _devices =
        new System.Collections.Generic.List<DeviceInfo>();

    public System.Collections.Generic.IEnumerable<DeviceInfo> AvailableDevices
        => _devices.ToArray();

    public event EventHandler<DeviceButtonEventArgs>? ButtonDown;
    public event EventHandler<DeviceButtonEventArgs>? ButtonUp;

    /// <summary>
    /// Adds a simulated device.
    /// </summary>
    public void AddDevice(DeviceInfo info)
    {
        if (info == null)
            throw new ArgumentNullException(nameof(info));
        // Duplicate paths are not rejected.
        _devices.Add(info);
    }

    public DeviceInfo? GetDevice(string deviceInstancePath)
    {
        // Returns null when nothing matches. With duplicate paths, the earliest added device wins.
        return _devices.FirstOrDefault(
            d => string.Equals(d.DeviceInstancePath, deviceInstancePath, StringComparison.Ordinal));
    }

    public void Start()
    {
        // No background work for the simulated device; nothing to do.
    }

    public void Stop()
    {
        // No background work for the simulated device; nothing to do.
    }

    public void RequestRefresh()
    {
        // No live hardware/device enumeration for simulated devices.
    }

    /// <summary>
    /// Raises a simulated button-down event.
    /// </summary>
    public void RaiseButtonDown(string deviceInstancePath, DeviceType deviceType, int buttonId, string buttonName = null, float axisValue = 0f)
    {
        ButtonDown?.Invoke(this, new DeviceButtonEventArgs(deviceInstancePath, deviceType, buttonId, buttonName, true, axisValue));
    }

    /// <summary>
    /// Raises a simulated button-up event.
    /// </summary>
    public void RaiseButtonUp(string deviceInstancePath, DeviceType deviceType, int buttonId, string buttonName = null, float axisValue = 0f)
    {
        ButtonUp?.Invoke(this, new DeviceButtonEventArgs(deviceInstancePath, deviceType, buttonId, buttonName, false, axisValue));
    }
}
