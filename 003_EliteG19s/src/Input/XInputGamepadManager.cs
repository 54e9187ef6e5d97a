/*
 * Polls up to four XInput controllers every 10 ms on a background task. Changes in their button
 * bitmasks, and triggers crossing a threshold, become ButtonDown and ButtonUp events. Each event
 * carries an instance path built from DeviceInstancePrefix and the controller index. The previous
 * button mask and trigger state are kept per controller, so each transition raises one event
 * instead of one per poll. Each poll also rebuilds the list of connected controllers that
 * AvailableDevices and GetDevice read under the lock. TryParseBindingKey maps binding key names
 * onto the same button ids the poller emits, so parsed bindings match incoming events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SharpDX.XInput;

namespace EliteG19s.Input
{
    public class XInputGamepadManager : IDeviceManager, IDisposable
    {
        /// <summary>
        /// This value is reported as BindingDeviceId in every DeviceInfo this manager lists.
        /// </summary>
        internal const string BindingDeviceId = "GamePad";
        private const int MaxControllers = 4;

        // Xbox Button Masks
        private const ushort XINPUT_GAMEPAD_DPAD_UP = 0x0001;
        private const ushort XINPUT_GAMEPAD_DPAD_DOWN = 0x0002;
        private const ushort XINPUT_GAMEPAD_DPAD_LEFT = 0x0004;
        private const ushort XINPUT_GAMEPAD_DPAD_RIGHT = 0x0008;
        private const ushort XINPUT_GAMEPAD_START = 0x0010;
        private const ushort XINPUT_GAMEPAD_BACK = 0x0020;
        private const ushort XINPUT_GAMEPAD_LEFT_THUMB = 0x0040;
        private const ushort XINPUT_GAMEPAD_RIGHT_THUMB = 0x0080;
        private const ushort XINPUT_GAMEPAD_LEFT_SHOULDER = 0x0100;
        private const ushort XINPUT_GAMEPAD_RIGHT_SHOULDER = 0x0200;
        private const ushort XINPUT_GAMEPAD_A = 0x1000;
        private const ushort XINPUT_GAMEPAD_B = 0x2000;
        private const ushort XINPUT_GAMEPAD_X = 0x4000;
        private const ushort XINPUT_GAMEPAD_Y = 0x8000;

        // Trigger Button Ids
        internal const int ButtonId_LeftTrigger = 1000;
        /// <summary>
        /// Both trigger ids sit well above the digital ids 1 to 14, so trigger and button events
        /// never share an id.
        /// </summary>
        internal const int ButtonId_RightTrigger = 1001;
        
        /// <summary>
        /// Maps each single-bit button mask to the id and name used in events. UpdateStates walks
        /// this map to find the changed bits; a bit with no entry raises no event.
        /// </summary>
        private readonly Dictionary<ushort, (int ButtonId, string ButtonName)> buttonMap;

        /// <summary>
        /// The value is clamped to 0 to 1 and scaled to a byte on each poll. For example, 0.5 × 255
        /// = 127.5 truncates to 127, so a raw trigger value of 127 or more counts as pressed. A
        /// threshold of 0 makes both triggers read as pressed from the first poll.
        /// </summary>
        public float TriggerThreshold { get; set; } = 0.5f; // 0.0 - 1.0

        public string DeviceInstancePrefix { get; set; } = "XInput\\Controller"; 

        private CancellationTokenSource cts;
        private Task pollingTask;
        /// <summary>
        /// These arrays are indexed by controller number and start at zero or false. A button or
        /// trigger already held at the first poll therefore raises a down event.
        /// </summary>
        private readonly ushort[] previousButtons = new ushort[MaxControllers];
        private readonly bool[] previousLeftTrigger = new bool[MaxControllers];
        private readonly bool[] previousRightTrigger = new bool[MaxControllers];
        private readonly object stateLock = new object();
        private List<DeviceInfo> availableDevicesCache = new List<DeviceInfo>();

        public XInputGamepadManager()
        {
            buttonMap = new Dictionary<ushort, (int, string)>
            {
                { XINPUT_GAMEPAD_DPAD_UP, (1, "DPadUp") },
                { XINPUT_GAMEPAD_DPAD_DOWN, (2, "DPadDown") },
                { XINPUT_GAMEPAD_DPAD_LEFT, (3, "DPadLeft") },
                { XINPUT_GAMEPAD_DPAD_RIGHT, (4, "DPadRight") },
                { XINPUT_GAMEPAD_START, (5, "Start") },
                { XINPUT_GAMEPAD_BACK, (6, "Back") },
                { XINPUT_GAMEPAD_LEFT_THUMB, (7, "LeftThumb") },
                { XINPUT_GAMEPAD_RIGHT_THUMB, (8, "RightThumb") },
                { XINPUT_GAMEPAD_LEFT_SHOULDER, (9, "LB") },
                { XINPUT_GAMEPAD_RIGHT_SHOULDER, (10, "RB") },
                { XINPUT_GAMEPAD_A, (11, "A") },
                { XINPUT_GAMEPAD_B, (12, "B") },
                { XINPUT_GAMEPAD_X, (13, "X") },
                { XINPUT_GAMEPAD_Y, (14, "Y") },
            };
        }

        public IEnumerable<DeviceInfo> AvailableDevices
        {
            get
            {
                lock (stateLock)
                {
                    // A copy is returned, so callers can enumerate it while the poller swaps in a
                    // new list.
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

                cts = new CancellationTokenSource();
                // A second Start while running returns early, so only one polling task exists at a
                // time.
                pollingTask = Task.Run(() => PollLoopAsync(cts.Token));
            }
        }

        public void Stop()
        {
            lock (stateLock)
            {
                if (cts == null) return;

                // Cancelling ends the loop's delay. The wait is capped at 500 ms, and any
                // exception from it is ignored. Nulling the fields lets Start run again.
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

        public void RequestRefresh()
        {
            // Polling is continuous, so no specific refresh is needed.
        }

        public DeviceInfo GetDevice(string deviceInstancePath)
        {
            lock (stateLock)
            {
                // The path is matched ordinally. The result is null when that controller was not
                // connected at the last completed poll.
                return availableDevicesCache.Find(d => string.Equals(d.DeviceInstancePath, deviceInstancePath, StringComparison.Ordinal));
            }
        }

        internal static bool TryParseBindingKey(string rawKey, out int buttonId, out string buttonName)
        {
            // Keys must match exactly, including case. "GamePad_Select" and "GamePad_Back" both
            // map to id 6. The ids and names match buttonMap and the trigger constants, so a
            // parsed binding equals the events UpdateStates raises.
            switch (rawKey)
            {
                case "GamePad_DPadUp":
                    buttonId = 1;
                    buttonName = "DPadUp";
                    return true;
                case "GamePad_DPadDown":
                    buttonId = 2;
                    buttonName = "DPadDown";
                    return true;
                case "GamePad_DPadLeft":
                    buttonId = 3;
                    buttonName = "DPadLeft";
                    return true;
                case "GamePad_DPadRight":
                    buttonId = 4;
                    buttonName = "DPadRight";
                    return true;
                case "GamePad_Start":
                    buttonId = 5;
                    buttonName = "Start";
                    return true;
                case "GamePad_Select":
                case "GamePad_Back":
                    buttonId = 6;
                    buttonName = "Back";
                    return true;
                case "GamePad_LThumb":
                    buttonId = 7;
                    buttonName = "LeftThumb";
                    return true;
                case "GamePad_RThumb":
                    buttonId = 8;
                    buttonName = "RightThumb";
                    return true;
                case "GamePad_LBumper":
                    buttonId = 9;
                    buttonName = "LB";
                    return true;
                case "GamePad_RBumper":
                    buttonId = 10;
                    buttonName = "RB";
                    return true;
                case "GamePad_FaceDown":
                    buttonId = 11;
                    buttonName = "A";
                    return true;
                case "GamePad_FaceRight":
                    buttonId = 12;
                    buttonName = "B";
                    return true;
                case "GamePad_FaceLeft":
                    buttonId = 13;
                    buttonName = "X";
                    return true;
                case "GamePad_FaceUp":
                    buttonId = 14;
                    buttonName = "Y";
                    return true;
                case "Pos_GamePad_LTrigger":
                    buttonId = ButtonId_LeftTrigger;
                    buttonName = "LT";
                    return true;
                case "Pos_GamePad_RTrigger":
                    buttonId = ButtonId_RightTrigger;
                    buttonName = "RT";
                    return true;
                default:
                    // An unknown key gives id -1 and a null name.
                    buttonId = -1;
                    buttonName = null;
                    return false;
            }
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            Trace.TraceInformation("XInputGamepadManager starting.");

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // An exception in one poll is traced, and polling continues on the next tick.
                    UpdateStates();
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }

                try
                {
                    // Cancellation during the delay breaks out of the loop instead of letting the
                    // exception end the task.
                    await Task.Delay(10, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void UpdateStates()
        {
            // Persist devices as they are polled
            List<DeviceInfo> currentDevices = new List<DeviceInfo>();
            
            for (uint i = 0; i < MaxControllers; i++)
            {
                // A controller that is not connected is skipped. It is left out of this poll's
                // device list and raises no events.
                if (!TryGetState(i, out State state))
                    continue;

                // It's connected
                string instancePath = $"{DeviceInstancePrefix}{i}";
                string friendlyName = $"XInput Controller {i}";
                
                // Add/Update technical info
                DeviceInfo info = new DeviceInfo
                {
                    DeviceInstancePath = instancePath,
                    FriendlyName = friendlyName,
                    DeviceType = DeviceType.XInput,
                    BindingDeviceId = BindingDeviceId,
                    ButtonCount = 16, // Standard for 360
                    AxisCount = 6     // 2 sticks (XY) + 2 triggers (Z)
                };
                currentDevices.Add(info);

                // Process Digital Buttons
                ushort currentButtons = (ushort)state.Gamepad.Buttons;
                ushort previousButtons = this.previousButtons[i];
                // XOR keeps only the bits that changed. For example, previous 0x1000 (A) and
                // current 0x1010 (A+Start) give 0x0010, so only Start raises ButtonDown.
                ushort diff = (ushort)(currentButtons ^ previousButtons);

                if (diff != 0)
                {
                    foreach (var kvp in buttonMap)
                    {
                        if ((diff & kvp.Key) != 0)
                        {
                            bool isPressed = (currentButtons & kvp.Key) != 0;
                            var (buttonId, buttonName) = kvp.Value;
                            
                            var args = new DeviceButtonEventArgs(
                                instancePath,
                                DeviceType.XInput,
                                buttonId,
                                buttonName,
                                isPressed,
                                0f
                            );

                            if (isPressed)
                                ButtonDown?.Invoke(this, args);
                            else
                                ButtonUp?.Invoke(this, args);
                        }
                    }
                    
                    // The stored mask is updated only when something changed; otherwise it already
                    // equals the current mask.
                    this.previousButtons[i] = currentButtons;
                }

                // Process Triggers (Analog)
                byte leftTrigger = state.Gamepad.LeftTrigger;
                byte rightTrigger = state.Gamepad.RightTrigger;
                // The threshold is recomputed on every poll, so a change to TriggerThreshold takes
                // effect on the next poll.
                byte thresholdByte = (byte)(Math.Clamp(TriggerThreshold, 0f, 1f) * 255);

                // Left Trigger
                bool isLeftPressed = leftTrigger >= thresholdByte;
                // An event fires only when the trigger crosses the threshold. The pressure passed
                // along is the raw value over 255, so a raw 204 reports 0.8.
                if (isLeftPressed != previousLeftTrigger[i])
                {
                    var args = new DeviceButtonEventArgs(
                        instancePath,
                        DeviceType.XInput,
                        ButtonId_LeftTrigger,
                        "LT",
                        isLeftPressed,
                        leftTrigger / 255f
                    );
                    
                    if (isLeftPressed)
                        ButtonDown?.Invoke(this, args);
                    else
                        ButtonUp?.Invoke(this, args);

                    previousLeftTrigger[i] = isLeftPressed;
                }

                // Right Trigger
                bool isRightPressed = rightTrigger >= thresholdByte;
                if (isRightPressed != previousRightTrigger[i])
                {
                    var args = new DeviceButtonEventArgs(
                        instancePath,
                        DeviceType.XInput,
                        ButtonId_RightTrigger,
                        "RT",
                        isRightPressed,
                        rightTrigger / 255f
                    );

                    if (isRightPressed)
                        ButtonDown?.Invoke(this, args);
                    else
                        ButtonUp?.Invoke(this, args);

                    previousRightTrigger[i] = isRightPressed;
                }
            }

            // The whole list is replaced under the lock after the loop, so readers see either the
            // last poll's controllers or this poll's, never a partial list.
            lock (stateLock)
            {
                availableDevicesCache = currentDevices;
            }
        }

        /// <summary>
        /// A fresh Controller is made for each index on every poll. Any exception is treated as not
        /// connected.
        /// </summary>
        private bool TryGetState(uint index, out State state)
        {
            state = default;
            try
            {
                var controller = new Controller((UserIndex)index);
                if (!controller.IsConnected)
                    return false;
                
                state = controller.GetState();
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// The flag makes repeated Dispose calls no-ops. Exceptions from Stop are ignored, and
        /// clearing the events drops all subscribers.
        /// </summary>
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
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
