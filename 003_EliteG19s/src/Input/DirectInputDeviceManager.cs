using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EliteG19s.Input
{
    /// <summary>
    /// DirectInput joysticks and HOTAS devices. DirectInput is a Windows API with no library in this
    /// build, so the manager finds no devices and raises no button events; callers see an empty
    /// device list, as on a machine with no joystick attached.
    /// </summary>
    public class DirectInputDeviceManager : IDeviceManager, IDisposable
    {
        private bool isRunning;

        public IEnumerable<DeviceInfo> AvailableDevices => Array.Empty<DeviceInfo>();

        public DeviceInfo GetDevice(string deviceInstancePath) => null;

        public event EventHandler<DeviceButtonEventArgs> ButtonDown { add { } remove { } }
        public event EventHandler<DeviceButtonEventArgs> ButtonUp { add { } remove { } }

        public void Start()
        {
            if (isRunning) return;
            isRunning = true;
            Trace.TraceInformation("DirectInput is not available on this system; no joystick devices.");
        }

        public void Stop() => isRunning = false;

        public void RequestRefresh()
        {
        }

        public void Dispose() => Stop();
    }
}
