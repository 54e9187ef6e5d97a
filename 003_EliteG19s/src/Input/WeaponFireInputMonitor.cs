/*
 * Turns fire bindings into throttled weapon-fire callbacks, but only while combat mode is on.
 * Start subscribes to each device manager's button events and resolves the bindings once. It then
 * runs a background loop that resolves the bindings again on an interval and polls which primary
 * and secondary bindings are held. A fresh press fires at once through the button events, and the
 * poll loop keeps firing while a binding stays held. All shared state is behind one lock, both
 * paths go through the same per-trigger repeat throttle, and Stop clears the state, unsubscribes,
 * and cancels the loop with a short wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InputSimulator;

namespace EliteG19s.Input
{
    internal sealed class WeaponFireInputMonitor : IDisposable
    {
        /// <summary>
        /// With the defaults, a held binding is seen at polls 0, 50, 100 and 150 ms. Polls at 50
        /// and 100 ms fall inside the 125 ms repeat window, so it fires at 0, 150, 300 ms and so
        /// on.
        /// </summary>
        private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan DefaultRepeatInterval = TimeSpan.FromMilliseconds(125);
        /// <summary>
        /// Bindings and devices are resolved again no more often than this, so changed bindings or
        /// newly listed devices are picked up during a run.
        /// </summary>
        private static readonly TimeSpan DefaultBindingRefreshInterval = TimeSpan.FromSeconds(2);

        private readonly IDeviceManager[] deviceManagers;
        private readonly Func<IEnumerable<Binding>> bindingProvider;
        private readonly Func<bool> isCombatMode;
        private readonly Action<WeaponFireTrigger> onWeaponFire;
        private readonly TimeSpan pollInterval;
        private readonly TimeSpan repeatInterval;
        private readonly TimeSpan bindingRefreshInterval;
        private readonly object stateLock = new object();
        /// <summary>
        /// Holds monitored device buttons that are currently down. ButtonDown adds to it and
        /// ButtonUp removes from it; RefreshBindings prunes it and Stop clears it. The poll loop
        /// reads it to decide whether device bindings are held.
        /// </summary>
        private readonly HashSet<DeviceButtonKey> pressedDeviceButtons = new HashSet<DeviceButtonKey>();
        /// <summary>
        /// Holds the time of the last callback for each trigger. The event path and the poll path
        /// share it, so together they never fire one trigger faster than repeatInterval.
        /// </summary>
        private readonly Dictionary<WeaponFireTrigger, DateTime> lastTriggerUtc = new Dictionary<WeaponFireTrigger, DateTime>();
        private readonly Dictionary<string, DateTime> lastDiagnosticUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        private CancellationTokenSource cancellationTokenSource;
        private Task monitorTask;
        /// <summary>
        /// RefreshBindings replaces these three with new instances under the lock instead of
        /// editing them in place. Readers holding the lock always see one consistent set.
        /// </summary>
        private HashSet<DeviceButtonKey> monitoredDeviceButtons = new HashSet<DeviceButtonKey>();
        private MonitoredBinding[] monitoredBindings = Array.Empty<MonitoredBinding>();
        private Dictionary<DeviceButtonKey, WeaponFireTrigger> monitoredTriggersByButton = new Dictionary<DeviceButtonKey, WeaponFireTrigger>();
        /// <summary>
        /// Starting at MinValue makes the elapsed-time check true for any comparison made before
        /// the first refresh.
        /// </summary>
        private DateTime lastBindingRefreshUtc = DateTime.MinValue;

        internal WeaponFireInputMonitor(
            IEnumerable<IDeviceManager> deviceManagers,
            Func<IEnumerable<Binding>> bindingProvider,
            Func<bool> isCombatMode,
            Action<WeaponFireTrigger> onWeaponFire,
            TimeSpan? pollInterval = null,
            TimeSpan? repeatInterval = null,
            TimeSpan? bindingRefreshInterval = null)
        {
            // A null sequence is treated as empty and null entries are dropped. The subscribe and
            // unsubscribe loops then need no null checks.
            this.deviceManagers = (deviceManagers ?? Enumerable.Empty<IDeviceManager>()).Where(m => m != null).ToArray();
            this.bindingProvider = bindingProvider ?? throw new ArgumentNullException(nameof(bindingProvider));
            this.isCombatMode = isCombatMode ?? throw new ArgumentNullException(nameof(isCombatMode));
            this.onWeaponFire = onWeaponFire ?? throw new ArgumentNullException(nameof(onWeaponFire));
            this.pollInterval = pollInterval ?? DefaultPollInterval;
            this.repeatInterval = repeatInterval ?? DefaultRepeatInterval;
            this.bindingRefreshInterval = bindingRefreshInterval ?? DefaultBindingRefreshInterval;
        }

        /// <summary>
        /// Calls after the first are no-ops until Stop runs. The loop's token is read from the
        /// field set here.
        /// </summary>
        public void Start()
        {
            lock (stateLock)
            {
                if (cancellationTokenSource != null)
                {
                    return;
                }

                cancellationTokenSource = new CancellationTokenSource();
            }

            foreach (IDeviceManager manager in deviceManagers)
            {
                manager.ButtonDown += DeviceManager_ButtonDown;
                manager.ButtonUp += DeviceManager_ButtonUp;
            }

            // Button events that arrive between subscribing and this call find an empty monitored
            // set and are ignored.
            RefreshBindings();
            // This refresh just set the refresh time, so the loop's own first refresh comes one
            // bindingRefreshInterval later.
            monitorTask = Task.Run(() => MonitorLoopAsync(cancellationTokenSource.Token));
        }

        public void Stop()
        {
            CancellationTokenSource ctsToDispose;
            Task taskToWait;

            // The state is taken and reset under the lock, so the button handlers and the loop see
            // either the running state or an empty one. Nulling the source also lets Start run
            // again.
            lock (stateLock)
            {
                ctsToDispose = cancellationTokenSource;
                taskToWait = monitorTask;
                cancellationTokenSource = null;
                monitorTask = null;
                pressedDeviceButtons.Clear();
                monitoredBindings = Array.Empty<MonitoredBinding>();
                monitoredDeviceButtons.Clear();
                monitoredTriggersByButton.Clear();
                lastBindingRefreshUtc = DateTime.MinValue;
                lastTriggerUtc.Clear();
                lastDiagnosticUtc.Clear();
            }

            foreach (IDeviceManager manager in deviceManagers)
            {
                manager.ButtonDown -= DeviceManager_ButtonDown;
                manager.ButtonUp -= DeviceManager_ButtonUp;
            }

            // If Start never ran, there is no loop to cancel.
            if (ctsToDispose == null)
            {
                return;
            }

            // Cancelling wakes the loop out of Task.Delay. The wait is capped at 500 ms, and the
            // source is disposed even if the wait throws.
            ctsToDispose.Cancel();
            try
            {
                WaitForBackgroundTask(taskToWait, 500, "weapon fire input monitor");
            }
            finally
            {
                ctsToDispose.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task MonitorLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool shouldRefreshBindings;
                    lock (stateLock)
                    {
                        // The refresh time is read under the lock because RefreshBindings writes
                        // it from both Start's thread and this loop.
                        shouldRefreshBindings = DateTime.UtcNow - lastBindingRefreshUtc >= bindingRefreshInterval;
                    }

                    if (shouldRefreshBindings)
                    {
                        RefreshBindings();
                    }

                    bool primaryActive;
                    bool secondaryActive;
                    // This returns true only when at least one binding is active. Each trigger
                    // then goes through the repeat throttle, so a held input fires at
                    // repeatInterval rather than at every poll.
                    if (TryGetActiveFireTriggers(out primaryActive, out secondaryActive))
                    {
                        if (primaryActive)
                        {
                            TryTriggerWeaponFire(WeaponFireTrigger.Primary, "held input poll");
                        }

                        if (secondaryActive)
                        {
                            TryTriggerWeaponFire(WeaponFireTrigger.Secondary, "held input poll");
                        }
                    }

                    // On cancellation, Delay throws OperationCanceledException. The filtered catch
                    // below swallows it only for this token. Any other exception faults the task
                    // and is reported by WaitForBackgroundTask when Stop waits.
                    await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private void DeviceManager_ButtonDown(object sender, DeviceButtonEventArgs e)
        {
            DeviceButtonKey buttonKey = BuildButtonKey(e.DeviceInstancePath, e.DeviceType, e.ButtonId);
            WeaponFireTrigger trigger;
            bool shouldConsider = false;
            lock (stateLock)
            {
                // Buttons that are not part of any resolved binding are ignored.
                if (!monitoredDeviceButtons.Contains(buttonKey))
                {
                    return;
                }

                // Add returns false when the key is already marked down. A repeated down event
                // with no up in between therefore fires nothing; firing while held is left to the
                // poll loop.
                if (!pressedDeviceButtons.Add(buttonKey))
                {
                    return;
                }

                // If several bindings share a button, the trigger comes from the last of them in
                // provider order (see RefreshBindings).
                shouldConsider = TryResolveTriggerForButton_NoLock(buttonKey, out trigger);
            }

            if (shouldConsider)
            {
                // This runs outside the lock because TryTriggerWeaponFire calls isCombatMode and
                // the callback, then takes the lock itself only for the throttle check.
                TryTriggerWeaponFire(trigger, $"{e.DeviceType} {FormatButtonName(e.ButtonId, e.ButtonName)} on {e.DeviceInstancePath}");
            }
        }

        private void DeviceManager_ButtonUp(object sender, DeviceButtonEventArgs e)
        {
            DeviceButtonKey buttonKey = BuildButtonKey(e.DeviceInstancePath, e.DeviceType, e.ButtonId);
            lock (stateLock)
            {
                if (!monitoredDeviceButtons.Contains(buttonKey))
                {
                    return;
                }

                // A release only clears the pressed state; it never fires.
                pressedDeviceButtons.Remove(buttonKey);
            }
        }

        private void RefreshBindings()
        {
            // The provider and the device lists are read without the lock; a null provider result
            // counts as no bindings. The new sets are built locally and published together below.
            Binding[] bindings = (bindingProvider() ?? Enumerable.Empty<Binding>()).Where(binding => binding != null).ToArray();
            DeviceInfo[] devices = deviceManagers.SelectMany(manager => manager.AvailableDevices ?? Enumerable.Empty<DeviceInfo>()).ToArray();
            List<MonitoredBinding> updatedMonitoredBindings = new List<MonitoredBinding>(bindings.Length);
            HashSet<DeviceButtonKey> newMonitoredDeviceButtons = new HashSet<DeviceButtonKey>();
            Dictionary<DeviceButtonKey, WeaponFireTrigger> newMonitoredTriggersByButton = new Dictionary<DeviceButtonKey, WeaponFireTrigger>();

            foreach (Binding binding in bindings)
            {
                DeviceButtonBinding[] resolvedDeviceBindings = binding.ResolveDeviceBindings(devices).ToArray();
                // A device binding that matches no listed device is dropped. A keyboard binding is
                // kept even with no device match, because it is checked through the key state.
                if (!binding.IsKeyboardBinding && resolvedDeviceBindings.Length == 0)
                {
                    continue;
                }

                MonitoredBinding monitoredBinding = new MonitoredBinding(binding, resolvedDeviceBindings);
                updatedMonitoredBindings.Add(monitoredBinding);

                foreach (DeviceButtonKey buttonKey in monitoredBinding.DeviceButtonKeys)
                {
                    newMonitoredDeviceButtons.Add(buttonKey);
                    // When two bindings use the same button, the later one's trigger overwrites
                    // the earlier one here.
                    newMonitoredTriggersByButton[buttonKey] = monitoredBinding.Trigger;
                }
            }

            lock (stateLock)
            {
                monitoredBindings = updatedMonitoredBindings.ToArray();
                monitoredDeviceButtons = newMonitoredDeviceButtons;
                monitoredTriggersByButton = newMonitoredTriggersByButton;
                // Pressed keys that are no longer monitored are dropped so they cannot keep a
                // binding active. Keys still monitored keep their down state across the refresh.
                pressedDeviceButtons.RemoveWhere(buttonKey => !newMonitoredDeviceButtons.Contains(buttonKey));
                lastBindingRefreshUtc = DateTime.UtcNow;
            }
        }

        private bool TryGetActiveFireTriggers(out bool primaryActive, out bool secondaryActive)
        {
            lock (stateLock)
            {
                return TryGetActiveFireTriggers_NoLock(out primaryActive, out secondaryActive);
            }
        }

        private void TryTriggerWeaponFire(WeaponFireTrigger trigger, string sourceDescription)
        {
            // Combat mode is checked before the throttle, so no timestamp is recorded outside
            // combat. The first fire after combat starts is therefore never held back by an
            // earlier fire.
            if (!isCombatMode())
            {
                return;
            }

            lock (stateLock)
            {
                DateTime nowUtc = DateTime.UtcNow;
                // For example, if the last primary fire was at t = 0 and repeatInterval is 125 ms,
                // a request at 100 ms returns here and one at 150 ms goes through.
                if (lastTriggerUtc.TryGetValue(trigger, out DateTime lastUtc) && nowUtc - lastUtc < repeatInterval)
                {
                    return;
                }

                // Each trigger has its own entry, so primary and secondary throttle independently
                // of each other.
                lastTriggerUtc[trigger] = nowUtc;
            }

            // The callback runs outside the lock, so a slow callback does not hold up button
            // events or the poll loop.
            onWeaponFire(trigger);
        }

        private bool TryGetActiveFireTriggers_NoLock(out bool primaryActive, out bool secondaryActive)
        {
            primaryActive = false;
            secondaryActive = false;

            foreach (MonitoredBinding monitoredBinding in monitoredBindings)
            {
                if (!IsBindingActive_NoLock(monitoredBinding))
                {
                    continue;
                }

                // Every trigger other than Secondary counts as primary.
                if (monitoredBinding.Trigger == WeaponFireTrigger.Secondary)
                {
                    secondaryActive = true;
                }
                else
                {
                    primaryActive = true;
                }

                // Once both triggers are known to be active, the remaining bindings cannot change
                // the result.
                if (primaryActive && secondaryActive)
                {
                    break;
                }
            }

            return primaryActive || secondaryActive;
        }

        private bool IsBindingActive_NoLock(MonitoredBinding monitoredBinding)
        {
            // All required modifiers must be down before either the keyboard key or any device
            // button counts. A binding with no modifier flags passes this check.
            if (!AreModifiersPressed(monitoredBinding.Binding.Modifiers))
            {
                return false;
            }

            // Keyboard bindings read the live OS key state instead of events; device bindings use
            // the pressed set kept by the button handlers.
            if (monitoredBinding.Binding.IsKeyboardBinding && IsVirtualKeyPressed(monitoredBinding.Binding.VirtualKey))
            {
                return true;
            }

            foreach (DeviceButtonKey buttonKey in monitoredBinding.DeviceButtonKeys)
            {
                if (pressedDeviceButtons.Contains(buttonKey))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryResolveTriggerForButton_NoLock(DeviceButtonKey buttonKey, out WeaponFireTrigger trigger)
        {
            return monitoredTriggersByButton.TryGetValue(buttonKey, out trigger);
        }

        private static void WaitForBackgroundTask(Task task, int timeoutMs, string taskName)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                // Wait returns false on timeout. The task is then left running and only a warning
                // is traced.
                if (!task.Wait(timeoutMs))
                {
                    Trace.TraceWarning("Timed out waiting for " + taskName + " to stop.");
                }
            }
            catch (AggregateException ex) when (IsCancellationAggregate(ex))
            {
            }
            catch (AggregateException ex)
            {
                Trace.TraceError("Error while stopping " + taskName + ": " + ex.Flatten().Message);
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Flatten unwraps nested aggregates. The exception counts as cancellation only if it has
        /// at least one inner exception and every inner one is an OperationCanceledException.
        /// </summary>
        private static bool IsCancellationAggregate(AggregateException ex)
        {
            if (ex == null)
            {
                return false;
            }

            AggregateException flattened = ex.Flatten();
            if (flattened.InnerExceptions.Count == 0)
            {
                return false;
            }

            foreach (Exception inner in flattened.InnerExceptions)
            {
                if (!(inner is OperationCanceledException))
                {
                    return false;
                }
            }

            return true;
        }

        private static WeaponFireTrigger ResolveTrigger(string bindingName)
        {
            // The comparison ignores case and accepts null. Any name other than these two,
            // including null, maps to Primary.
            return string.Equals(bindingName, "SecondaryFire", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(bindingName, "BuggySecondaryFireButton", StringComparison.OrdinalIgnoreCase)
                ? WeaponFireTrigger.Secondary
                : WeaponFireTrigger.Primary;
        }

        private static bool AreModifiersPressed(BindingModifiers modifiers)
        {
            // Each required flag needs its own side's key. A binding requiring LeftShift fails if
            // only right Shift is down. Extra modifiers that are held but not required do not
            // block the binding.
            if (modifiers.HasFlag(BindingModifiers.LeftShift) && !IsVirtualKeyPressed(VirtualKeyShort.LSHIFT)) return false;
            if (modifiers.HasFlag(BindingModifiers.RightShift) && !IsVirtualKeyPressed(VirtualKeyShort.RSHIFT)) return false;
            if (modifiers.HasFlag(BindingModifiers.LeftCtrl) && !IsVirtualKeyPressed(VirtualKeyShort.LCONTROL)) return false;
            if (modifiers.HasFlag(BindingModifiers.RightCtrl) && !IsVirtualKeyPressed(VirtualKeyShort.RCONTROL)) return false;
            if (modifiers.HasFlag(BindingModifiers.LeftAlt) && !IsVirtualKeyPressed(VirtualKeyShort.LMENU)) return false;
            if (modifiers.HasFlag(BindingModifiers.RightAlt) && !IsVirtualKeyPressed(VirtualKeyShort.RMENU)) return false;

            return true;
        }

        private static bool IsVirtualKeyPressed(VirtualKeyShort virtualKey)
        {
            // The high bit of the GetAsyncKeyState result is set while the key is down.
            return (NativeMethods.GetAsyncKeyState((int)virtualKey) & 0x8000) != 0;
        }

        private static DeviceButtonKey BuildButtonKey(string deviceInstancePath, DeviceType deviceType, int buttonId)
        {
            return new DeviceButtonKey(deviceInstancePath, deviceType, buttonId);
        }

        [Conditional("DEBUGx")]
        private void TraceDiagnostic(string message)
        {
            Trace.TraceInformation(message);
        }

        [Conditional("DEBUGx")]
        private void TraceThrottledDiagnostic(string diagnosticKey, TimeSpan minimumInterval, string message)
        {
            DateTime nowUtc = DateTime.UtcNow;
            lock (stateLock)
            {
                if (lastDiagnosticUtc.TryGetValue(diagnosticKey, out DateTime lastUtc) && nowUtc - lastUtc < minimumInterval)
                {
                    return;
                }

                lastDiagnosticUtc[diagnosticKey] = nowUtc;
            }

            Trace.TraceInformation(message);
        }

        private static string FormatBindingDiagnostic(Binding binding, DeviceButtonBinding[] resolvedDeviceBindings)
        {
            string bindingName = string.IsNullOrWhiteSpace(binding?.Name) ? "UnknownFireBinding" : binding.Name;
            if (binding == null)
            {
                return bindingName + "=<null>";
            }

            if (binding.IsKeyboardBinding)
            {
                return $"{bindingName}=Keyboard:{binding.VirtualKey}";
            }

            if (!binding.IsDeviceBinding)
            {
                return bindingName + "=Unbound";
            }

            if (resolvedDeviceBindings == null || resolvedDeviceBindings.Length == 0)
            {
                return $"{bindingName}=Unresolved:{binding.BoundDeviceType}:{binding.BoundDeviceId}:{FormatButtonName(binding.BoundButtonId, binding.BoundButtonName)}";
            }

            return bindingName + "=" + string.Join(", ", resolvedDeviceBindings.Select(FormatResolvedDeviceBinding));
        }

        private static string FormatResolvedDeviceBinding(DeviceButtonBinding deviceBinding)
        {
            if (deviceBinding == null)
            {
                return "(null device)";
            }

            return $"{deviceBinding.DeviceType}:{deviceBinding.FriendlyName}";
        }

        private static string FormatButtonName(int buttonId, string buttonName)
        {
            // A blank name falls back to the id, so button 7 with no name becomes "Btn7".
            return string.IsNullOrWhiteSpace(buttonName) ? $"Btn{buttonId}" : buttonName;
        }

        private sealed class MonitoredBinding
        {
            public MonitoredBinding(Binding binding, IEnumerable<DeviceButtonBinding> deviceBindings)
            {
                Binding = binding ?? throw new ArgumentNullException(nameof(binding));
                // DeviceButtonKeys lines up with DeviceBindings index by index. Its keys are built
                // the same way as the keys from button events, so the two compare equal.
                DeviceBindings = (deviceBindings ?? Enumerable.Empty<DeviceButtonBinding>()).ToArray();
                DeviceButtonKeys = new DeviceButtonKey[DeviceBindings.Length];

                for (int i = 0; i < DeviceBindings.Length; i++)
                {
                    DeviceButtonBinding settingsBinding = DeviceBindings[i];
                    DeviceButtonKeys[i] = BuildButtonKey(settingsBinding.DeviceInstancePath, settingsBinding.DeviceType, settingsBinding.ButtonId);
                }

                Trigger = ResolveTrigger(binding.Name);
            }

            public Binding Binding { get; }
            public DeviceButtonBinding[] DeviceBindings { get; }
            public DeviceButtonKey[] DeviceButtonKeys { get; }
            public WeaponFireTrigger Trigger { get; }
        }

        private readonly struct DeviceButtonKey : IEquatable<DeviceButtonKey>
        {
            public DeviceButtonKey(string deviceInstancePath, DeviceType deviceType, int buttonId)
            {
                // A null path is stored as an empty string, so equality and hashing never see
                // null.
                DeviceInstancePath = deviceInstancePath ?? string.Empty;
                DeviceType = deviceType;
                ButtonId = buttonId;
            }

            public string DeviceInstancePath { get; }
            public DeviceType DeviceType { get; }
            public int ButtonId { get; }

            public bool Equals(DeviceButtonKey other)
            {
                // The path is compared ordinally and case-sensitively. The hash uses the same
                // comparer, so keys that are equal also hash equal in the sets and maps.
                return DeviceType == other.DeviceType &&
                       ButtonId == other.ButtonId &&
                       string.Equals(DeviceInstancePath, other.DeviceInstancePath, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is DeviceButtonKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(DeviceType, ButtonId, StringComparer.Ordinal.GetHashCode(DeviceInstancePath));
            }
        }
    }
}
