/*
 * Disposable service that lists devices and their managers, refreshes them asynchronously and
 * raises an event when the device set changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EliteG19s.Utilities;

namespace EliteG19s.Input
{
    public interface IDevicePickerService : IDisposable
    {
        IEnumerable<DeviceInfo> GetAvailableDevices();
        Task RefreshAsync();
        IEnumerable<IDeviceManager> GetDeviceManagers();
        event EventHandler DevicesChanged;
    }
}
