/*
 * Routes button presses to displays, builds the macro handler over three input device managers,
 * and keeps the DirectInput and XInput managers running only while something needs them. Need is
 * tracked under one lock as two flags read from the macro handler in RegisterHotKeys plus two
 * lease counters that AcquireDeviceManagerLease raises and disposing the returned lease lowers.
 * Every change recomputes start or stop in RefreshDeviceManagerUsageLocked. The OpenXR manager is
 * started in the constructor and stopped only in Stop. A separate long-running task polls modifier
 * keys and reports changes through a callback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DiscordRPC;
using EliteFinder;
using CalbeliaSDK;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using EliteG19s.Macros;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace EliteG19s
{
    /// <summary>
    /// Handles all parts that specify input from any device (Calbelia GamePad, XBOX Controller ...) like
    /// hotkeys, mouse, keyboard, scripts, buttons....
    /// </summary>
    class InputController
    {
        // Explicit display registry
        private readonly DisplayManager _displayManager;

        // xInput controller
        private readonly EliteG19s.Input.XInputGamepadManager _xinputManager;

        // DirectInput controller manager
        private readonly EliteG19s.Input.DirectInputDeviceManager _directInputManager;

        // OpenXR device manager
        private readonly EliteG19s.Input.OpenXRDeviceManager _openXRDeviceManager;

        // Task and cancellation token for periodic status updates
        public Task? KeyMonitorTask { get; set; }
        /// <summary>
        /// The monitoring loop and its delays observe this source's token, so cancelling it ends
        /// the loop within one wait.
        /// </summary>
        public CancellationTokenSource? KeyMonitorCancellation { get; set; }

        // Current pressed key modifiers
        private BindingModifiers bindingModifiers;

        // Macro handler
        private MacroHandler? _macroHandler;

        /// <summary>
        /// Get the Macrohandler to execute actions defined by WebSocket calls
        /// </summary>
        public MacroHandler? MacroHandler => _macroHandler;

        /// <summary>
        /// Guards the two flags and two counters below and every Start or Stop call this class
        /// makes on the device managers.
        /// </summary>
        private readonly object _deviceManagerLock = new();
        /// <summary>
        /// Number of outstanding leases per backend; a backend stays started while its count is
        /// above zero or its macro flag is set.
        /// </summary>
        private int _xinputLeaseCount;
        private int _directInputLeaseCount;
        /// <summary>
        /// Set from the macro handler in RegisterHotKeys and cleared in Stop; keeps a backend
        /// running with no leases held.
        /// </summary>
        private bool _macroUsesXInput;
        private bool _macroUsesDirectInput;

        /// <summary>
        /// Initializes a new instance of the <see cref="InputController"/> class.
        /// </summary>
        /// <param name="displayManager">Display manager.</param>
        public InputController(DisplayManager displayManager)
        {
            _displayManager = displayManager ?? throw new ArgumentNullException(nameof(displayManager));

            // Initialize and start the xInput manager
            _xinputManager = new EliteG19s.Input.XInputGamepadManager();

            // Initialize DirectInput manager
            _directInputManager = new EliteG19s.Input.DirectInputDeviceManager();

            // Initialize OpenXR device manager
            _openXRDeviceManager = new EliteG19s.Input.OpenXRDeviceManager();
            // Only OpenXR starts here; DirectInput and XInput wait until RegisterHotKeys or a
            // lease asks for them.
            _openXRDeviceManager.Start(); // Start the device enumeration
        }

        /// <summary>
        /// Simulates a button press on the G19S LCD display
        /// </summary>
        /// <param name="button">The button to simulate</param>
        /// <param name="displayType">The type of display to interact with</param>
        /// <param name="displayIndex">The index of the display to interact with (0-based)</param>
        /// <param name="calbeliaManager">Calbelia manager instance</param>
        public void SimulateButton(Calbelia.CalbeliaButtons button, string displayType, int displayIndex, Calbelia.CalbeliaManager calbeliaManager)
        {
            if (displayType == null)
            {
                // A null display type sends the button through the Calbelia manager as a simulated
                // device event instead of to one display.
                calbeliaManager.SimulateEvent(null, default(Calbelia.CalbeliaEvents), button);
            }
            else
            {
                // If no display matches the type and index, the press is dropped without any
                // message.
                Display? matchedDisplay = _displayManager.FindDisplay(displayType, displayIndex);
                if (matchedDisplay != null)
                {
                    var args = new Calbelia.CalbeliaButtonEventArgs(button);
                    // The result is ignored, but OnButtonDown still applies its Config-menu
                    // fallback when the display does not handle the press.
                    OnButtonDown(matchedDisplay, args);
                }
            }
        }

        /// <summary>
        /// Returns true only when a display consumes the button. A sender that is not a Display
        /// makes the press go to each CalbeliaDisplay in turn.
        /// </summary>
        internal bool OnButtonDown(object sender, Calbelia.CalbeliaButtonEventArgs e)
        {
            Display? targetDisplay = sender as Display;
            bool wasHandled = false;

            // Only the button is copied into the argument type that Display.OnButton takes;
            // nothing else from the incoming args is carried over.
            CalbeliaButtonEventArgs buttonEventArgs = new CalbeliaButtonEventArgs
            {
                Button = e.Button
            };

            try
            {
                if (targetDisplay != null)
                {
                    wasHandled = targetDisplay.OnButton(buttonEventArgs);
                }
                else
                {
                    // Legacy/global behavior: deliver to all displays
                    foreach (var display in _displayManager.FindDisplaysOfType<CalbeliaDisplay>())
                    {
                        if (display.OnButton(buttonEventArgs))
                        {
                            wasHandled = true;
                            // The first display that handles the press wins; later displays never
                            // see it.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception wasHandled is still false, so the Config fallback below runs;
                // in the broadcast case the remaining displays are skipped.
                Trace.TraceError("Error while handling Button event: " + ex.Message);
            }

            if (wasHandled)
            {
                // If any display handled the event, we're done
                return true;
            }

            switch (e.Button)
            {
                // Toggle ShowMenu only if nothing else handled the event
                case Calbelia.CalbeliaButtons.Config:
                    // An unhandled Config press flips the menu on the target display, or on every
                    // CalbeliaDisplay when there is no target. The method returns false even after
                    // toggling.
                    if (targetDisplay != null)
                    {
                        targetDisplay.IsShowMenu = !targetDisplay.IsShowMenu;
                    }
                    else
                    {
                        foreach (var display in _displayManager.FindDisplaysOfType<CalbeliaDisplay>())
                        {
                            display.IsShowMenu = !display.IsShowMenu;
                        }
                    }

                    return false;
            }

            return false;
        }

        /// <summary>
        /// Initializes macro handlers for the input controller 
        /// </summary>
        /// <param name="hotkeyMgr">An active HotkeyManager instance</param>
        /// <param name="calbeliaManager">A CalbeliaManager instance</param>
        /// <param name="options">Global options</param>
        public void RegisterHotKeys(
            IHotkeyManager hotkeyMgr,
            Calbelia.CalbeliaManager calbeliaManager,
            EliteG19s.Service.RemoteControl remoteControl,
            GameActionExecutor gameActionExecutor,
            JournalWatcherManager journalWatcherManager,
            StatusManager statusManager,
            EliteG19sOptions options
            )
        {
            System.Diagnostics.Trace.TraceInformation("Registering macros");

            // The same three managers, in the same order, that GetDeviceManagers returns.
            IEnumerable<EliteG19s.Input.IDeviceManager> deviceManagers = new EliteG19s.Input.IDeviceManager[]
            {
                _xinputManager,
                _directInputManager,
                _openXRDeviceManager
            };

            _macroHandler = new MacroHandler(
                hotkeyMgr,
                calbeliaManager,
                deviceManagers,
                remoteControl,
                gameActionExecutor,
                journalWatcherManager,
                statusManager,
                options);

            // Without a macro list Initialize is skipped, and the usage flags below come from
            // whatever state the new handler has.
            if (options.Macros != null)
            {
                _macroHandler.Initialize(options.Macros);
            }

            // The flags are read and applied under the lock, so a concurrent lease acquire or
            // release cannot recompute usage from half-updated values.
            lock (_deviceManagerLock)
            {
                _macroUsesXInput = _macroHandler.UsesXInput();
                _macroUsesDirectInput = _macroHandler.UsesDirectInput();
                RefreshDeviceManagerUsageLocked();
            }
        }

        /// <summary>
        /// If RegisterHotKeys has not run, or Stop has cleared the handler, this logs an error and
        /// completes without throwing.
        /// </summary>
        public async Task ExecuteDefaultMacroAsync(string macroName)
        {
            if (_macroHandler != null)
            {
                await _macroHandler.ExecuteDefaultMacroAsync(macroName);
            }
            else
            {
                System.Diagnostics.Trace.TraceError($"Cannot execute default macro '{macroName}' because MacroHandler is not initialized.");
            }
        }

        /// <summary>
        /// Builds a new array on each call; callers cannot replace the managers through it.
        /// </summary>
        internal IEnumerable<EliteG19s.Input.IDeviceManager> GetDeviceManagers()
        {
            return new EliteG19s.Input.IDeviceManager[]
            {
                _xinputManager,
                _directInputManager,
                _openXRDeviceManager
            };
        }

        /// <summary>
        /// Asks all three managers, OpenXR included, whether or not DirectInput and XInput are
        /// currently started.
        /// </summary>
        internal void RequestRefreshDevices()
        {
            _xinputManager.RequestRefresh();
            _directInputManager.RequestRefresh();
            _openXRDeviceManager.RequestRefresh();
        }

        /// <summary>
        /// Example: two leases for DirectInput only bring its count to 2. Disposing one leaves 1
        /// and the manager keeps running. Disposing the second brings the count to 0 and stops it
        /// unless macros use DirectInput. With neither flag the shared no-op lease is returned
        /// without touching the lock.
        /// </summary>
        internal IDisposable AcquireDeviceManagerLease(bool useDirectInput, bool useXInput)
        {
            if (!useDirectInput && !useXInput)
            {
                return EmptyDisposable.Instance;
            }

            lock (_deviceManagerLock)
            {
                if (useDirectInput)
                {
                    _directInputLeaseCount++;
                }

                if (useXInput)
                {
                    _xinputLeaseCount++;
                }

                RefreshDeviceManagerUsageLocked();
            }

            // The lease records the same flags, so its release decrements exactly the counters
            // this call incremented.
            return new DeviceManagerLease(this, useDirectInput, useXInput);
        }

        /// <summary>
        /// Leases still outstanding after Stop find zero counts, so releasing them leaves the
        /// counters at zero and only re-runs the refresh, which keeps both managers stopped.
        /// </summary>
        internal void Stop()
        {
            _macroHandler?.Dispose();
            _macroHandler = null;

            lock (_deviceManagerLock)
            {
                _macroUsesDirectInput = false;
                _macroUsesXInput = false;
                _directInputLeaseCount = 0;
                _xinputLeaseCount = 0;
                _directInputManager.Stop();
                _xinputManager.Stop();
                _openXRDeviceManager.Stop();
            }
        }

        /// <summary>
        /// isRunning is copied into the closure, so a true value cannot end the loop later; only
        /// cancellation does. A false value ends the task at once.
        /// </summary>
        public void StartKeyMonitoring(
            bool isRunning,
            EliteG19sOptions options,
            Action<BindingModifiers>? onModifiersChanged)
        {
            // Use CancellationTokenSource for better task control
            KeyMonitorCancellation = new CancellationTokenSource();
            var token = KeyMonitorCancellation.Token;

            KeyMonitorTask = Task.Factory.StartNew(
                () =>
                {
                    // Keep task alive while 'isRunning' is true
                    while (isRunning && !token.IsCancellationRequested)
                    {
                        // The setting is reread on every pass, so turning it on or off takes
                        // effect within one wait of at most 2.5 seconds.
                        if (options.CalbeliaSettings.ShowKeyBindings)
                        {
                            BindingModifiers current = BindingModifiers.None;

                            // Check each modifier key
                            // WinForms reports modifiers without their side; they count as the left keys.
                            Keys held = System.Windows.Forms.Control.ModifierKeys;
                            // Each held modifier is mapped to its left-side flag and combined into
                            // one value.
                            if (held.HasFlag(Keys.Shift)) current |= BindingModifiers.LeftShift;
                            if (held.HasFlag(Keys.Alt)) current |= BindingModifiers.LeftAlt;
                            if (held.HasFlag(Keys.Control)) current |= BindingModifiers.LeftCtrl;

                            // Only raise the callback if something changed
                            if (current != bindingModifiers)
                            {
                                // Kept across passes, so the callback fires once per change rather
                                // than on every poll.
                                bindingModifiers = current;
                                // The callback runs on the monitoring task's thread, not on the
                                // caller's.
                                onModifiersChanged?.Invoke(current);
                            }

                            // Wait ~500 ms, then recheck (to keep responsiveness)
                            try
                            {
                                // Wait() wraps the cancellation in an AggregateException, which is
                                // why that catch also ends the loop.
                                Task.Delay(500, token).Wait();
                            }
                            catch (AggregateException)
                            {
                                break;
                            }
                            catch (OperationCanceledException)
                            {
                                break; // Exit the loop if cancellation requested
                            }
                        }
                        else
                        {
                            try
                            {
                                // Polls less often while key bindings are hidden, only to notice
                                // the setting change or a cancellation.
                                Task.Delay(2500, token).Wait();
                            }
                            catch (AggregateException)
                            {
                                break;
                            }
                            catch (OperationCanceledException)
                            {
                                break; // Exit the loop if cancellation requested
                            }
                        }
                    }
                },
                token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default
            );
        }

        /// <summary>
        /// The above-zero checks keep the counters from going negative when Stop has already reset
        /// them.
        /// </summary>
        private void ReleaseDeviceManagerLease(bool useDirectInput, bool useXInput)
        {
            lock (_deviceManagerLock)
            {
                if (useDirectInput && _directInputLeaseCount > 0)
                {
                    _directInputLeaseCount--;
                }

                if (useXInput && _xinputLeaseCount > 0)
                {
                    _xinputLeaseCount--;
                }

                RefreshDeviceManagerUsageLocked();
            }
        }

        /// <summary>
        /// The caller must hold _deviceManagerLock. Each call runs one branch per backend, so Start
        /// or Stop may be called on a manager that is already in that state. OpenXR is not
        /// affected.
        /// </summary>
        private void RefreshDeviceManagerUsageLocked()
        {
            if (_macroUsesDirectInput || _directInputLeaseCount > 0)
            {
                _directInputManager.Start();
            }
            else
            {
                _directInputManager.Stop();
            }

            if (_macroUsesXInput || _xinputLeaseCount > 0)
            {
                _xinputManager.Start();
            }
            else
            {
                _xinputManager.Stop();
            }
        }

        /// <summary>
        /// Ties one AcquireDeviceManagerLease call to exactly one release.
        /// </summary>
        private sealed class DeviceManagerLease : IDisposable
        {
            private InputController? _owner;
            private readonly bool _useDirectInput;
            private readonly bool _useXInput;

            public DeviceManagerLease(InputController owner, bool useDirectInput, bool useXInput)
            {
                _owner = owner;
                _useDirectInput = useDirectInput;
                _useXInput = useXInput;
            }

            public void Dispose()
            {
                // Swapping the owner out atomically means only the first Dispose releases;
                // repeated or concurrent disposals find null and do nothing.
                InputController? owner = Interlocked.Exchange(ref _owner, null);
                owner?.ReleaseDeviceManagerLease(_useDirectInput, _useXInput);
            }
        }

        private sealed class EmptyDisposable : IDisposable
        {
            /// <summary>
            /// Shared by every lease that requests no backend, since disposing it has no effect.
            /// </summary>
            public static readonly EmptyDisposable Instance = new();

            public void Dispose()
            {
            }
        }

    }
}
