using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpDX.DirectInput;

namespace EliteG19s.Input
{
    /// <summary>
    /// DirectInput joysticks and HOTAS devices. The attached game controllers are enumerated when polling starts and
    /// on RequestRefresh; each is polled every 10 ms and button changes become ButtonDown/ButtonUp events, which fire
    /// on the poll thread, not the caller's.
    /// </summary>
    public class DirectInputDeviceManager : IDeviceManager, IDisposable
    {
        private const string DeviceInstancePrefix = "DirectInput\\";

        private CancellationTokenSource cts;
        private Task pollingTask;
        private volatile bool refreshRequested;
        private readonly object stateLock = new object();
        private List<DeviceInfo> availableDevicesCache = new List<DeviceInfo>();
        // Opened devices by instance path with their last button states; only the poll thread touches them.
        private readonly Dictionary<string, (Joystick Joystick, DeviceInfo Info, bool[] PreviousButtons)> joysticks =
            new Dictionary<string, (Joystick, DeviceInfo, bool[])>();

        public IEnumerable<DeviceInfo> AvailableDevices
        {
            get
            {
                lock (stateLock)
                {
                    return availableDevicesCache.ToArray();
                }
            }
        }

        public event EventHandler<DeviceButtonEventArgs> ButtonDown;
        public event EventHandler<DeviceButtonEventArgs> ButtonUp;

        public void Start()
        {
            lock (stateLock)
            {
                if (cts != null) return;

                refreshRequested = true;
                cts = new CancellationTokenSource();
                pollingTask = Task.Run(() => PollLoopAsync(cts.Token));
            }
        }

        public void Stop()
        {
            lock (stateLock)
            {
                if (cts == null) return;

                cts.Cancel();
                try
                {
                    pollingTask?.Wait(500);
                }
                catch { }
                cts.Dispose();
                cts = null;
                pollingTask = null;
            }
        }

        /// <summary>
        /// The devices are enumerated again on the next poll, so controllers plugged in since then join the list.
        /// </summary>
        public void RequestRefresh()
        {
            refreshRequested = true;
        }

        public DeviceInfo GetDevice(string deviceInstancePath)
        {
            lock (stateLock)
            {
                return availableDevicesCache.Find(d => string.Equals(d.DeviceInstancePath, deviceInstancePath, StringComparison.Ordinal));
            }
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            Trace.TraceInformation("DirectInputDeviceManager starting.");

            DirectInput directInput = null;
            try
            {
                directInput = new DirectInput();
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (refreshRequested)
                        {
                            refreshRequested = false;
                            EnumerateDevices(directInput);
                        }
                        UpdateStates();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }

                    try
                    {
                        await Task.Delay(10, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
            finally
            {
                foreach (var instancePath in joysticks.Keys.ToList())
                    Close(instancePath);
                directInput?.Dispose();
            }
        }

        private void EnumerateDevices(DirectInput directInput)
        {
            var attached = new HashSet<string>(StringComparer.Ordinal);
            foreach (var instance in directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
            {
                string instancePath = DeviceInstancePrefix + instance.InstanceGuid.ToString("B");
                attached.Add(instancePath);
                if (joysticks.ContainsKey(instancePath))
                    continue;

                try
                {
                    var joystick = new Joystick(directInput, instance.InstanceGuid);
                    joystick.Acquire();
                    // The game's bindings name a device by its vendor and product ids, which DirectInput keeps in the
                    // first four bytes of the product guid: product 0x0402 of vendor 0x044F becomes "044F0402".
                    byte[] product = instance.ProductGuid.ToByteArray();
                    var info = new DeviceInfo
                    {
                        DeviceInstancePath = instancePath,
                        FriendlyName = instance.InstanceName?.Trim(),
                        DeviceType = DeviceType.DirectInput,
                        BindingDeviceId = $"{BitConverter.ToUInt16(product, 0):X4}{BitConverter.ToUInt16(product, 2):X4}",
                        ButtonCount = joystick.Capabilities.ButtonCount,
                        AxisCount = joystick.Capabilities.AxeCount
                    };
                    joysticks[instancePath] = (joystick, info, new bool[info.ButtonCount]);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            }

            foreach (var instancePath in joysticks.Keys.Where(p => !attached.Contains(p)).ToList())
                Close(instancePath);
            PublishDevices();
        }

        private void UpdateStates()
        {
            foreach (var kvp in joysticks.ToList())
            {
                string instancePath = kvp.Key;
                bool[] previousButtons = kvp.Value.PreviousButtons;
                bool[] buttons;
                try
                {
                    kvp.Value.Joystick.Poll();
                    buttons = kvp.Value.Joystick.GetCurrentState().Buttons;
                }
                catch
                {
                    // A device that cannot be read was unplugged: it leaves the device list until it is enumerated
                    // again, and a button held then gets no up event.
                    Close(instancePath);
                    PublishDevices();
                    continue;
                }

                // Button ids are 0-based, one below the number in the game's "Joy_N" binding names.
                for (int i = 0; i < previousButtons.Length && i < buttons.Length; i++)
                {
                    if (buttons[i] == previousButtons[i])
                        continue;

                    previousButtons[i] = buttons[i];
                    var args = new DeviceButtonEventArgs(
                        instancePath,
                        DeviceType.DirectInput,
                        i,
                        $"Joy_{i + 1}",
                        buttons[i],
                        0f
                    );

                    if (buttons[i])
                        ButtonDown?.Invoke(this, args);
                    else
                        ButtonUp?.Invoke(this, args);
                }
            }
        }

        private void Close(string instancePath)
        {
            var joystick = joysticks[instancePath].Joystick;
            joysticks.Remove(instancePath);
            try
            {
                joystick.Unacquire();
                joystick.Dispose();
            }
            catch { }
        }

        private void PublishDevices()
        {
            lock (stateLock)
            {
                availableDevicesCache = joysticks.Values.Select(j => j.Info).ToList();
            }
        }

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try { Stop(); } catch { }
                    ButtonDown = null;
                    ButtonUp = null;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
