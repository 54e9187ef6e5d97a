/*
 * Contract for a device source: it lists devices, looks one up by instance path, raises button
 * events and can be started, stopped and refreshed.
 */
using System;
using System.Collections.Generic;

namespace EliteG19s.Input
{
    public interface IDeviceManager
    {
        IEnumerable<DeviceInfo> AvailableDevices { get; }
        DeviceInfo GetDevice(string deviceInstancePath);

        // Shared device button events
        event EventHandler<DeviceButtonEventArgs> ButtonDown;
        event EventHandler<DeviceButtonEventArgs> ButtonUp;

        void Start();
        void Stop();
        void RequestRefresh();
    }
}
