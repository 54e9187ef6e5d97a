/*
 * Watches for game interface actions while the game window is in the foreground, from two sources:
 * button-down events raised by the device managers, and periodic polling of keyboard key state.
 * Start launches a background loop that reloads the bindings every bindingRefreshInterval and
 * polls keyboard bindings every pollInterval. RefreshBindings builds new lookup tables in locals
 * and swaps them in under stateLock, so the event handlers and the loop each read one consistent
 * set. Both sources report a press once, when it goes down, by remembering held buttons and active
 * keyboard bindings until they are released. Observed action names go to onActionObserved outside
 * the lock, and Stop resets all state so Start can run again.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using EliteG19s.Macros;
using InputSimulator;

namespace EliteG19s.Input
{
    internal sealed class InterfaceActionMonitor : IDisposable
    {
        /// <summary>
        /// With these defaults about 40 keyboard polls run between two binding refreshes (2000 ms /
        /// 50 ms).
        /// </summary>
        private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan DefaultBindingRefreshInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Guards every mutable field below, which the device event handlers, the background loop
        /// and Start/Stop callers all read and write.
        /// </summary>
        private readonly object stateLock = new();
        private readonly IDeviceManager[] deviceManagers;
        private readonly Func<IEnumerable<Binding>> bindingProvider;
        private readonly Action<string, PanelActionObservationSource> onActionObserved;
        private readonly IInterfaceActionMonitorEnvironment environment;
        private readonly TimeSpan pollInterval;
        private readonly TimeSpan bindingRefreshInterval;
        /// <summary>
        /// Buttons seen going down and not yet up. A second ButtonDown for a key already here is
        /// ignored, so repeated down events fire an action once.
        /// </summary>
        private readonly HashSet<DeviceButtonKey> pressedDeviceButtons = new();
        /// <summary>
        /// BindingKey values of keyboard bindings whose key and modifiers were all held at the last
        /// poll. An action fires only when its key is absent here and is now pressed.
        /// </summary>
        private readonly HashSet<string> activeKeyboardBindings = new(StringComparer.Ordinal);
        /// <summary>
        /// This field and the three tables below are replaced as a whole by RefreshBindings rather
        /// than edited in place; only Stop clears them directly.
        /// </summary>
        private HashSet<DeviceButtonKey> monitoredDeviceButtons = new();
        private HashSet<string> monitoredBindingKeys = new(StringComparer.Ordinal);
        private MonitoredBinding[] monitoredBindings = Array.Empty<MonitoredBinding>();
        private MonitoredBinding[] monitoredKeyboardBindings = Array.Empty<MonitoredBinding>();
        /// <summary>
        /// Maps each button to every binding it can trigger. Every array in it holds at least one
        /// binding, because entries are only created when a binding is added.
        /// </summary>
        private Dictionary<DeviceButtonKey, MonitoredBinding[]> monitoredDeviceBindingsByButton = new();
        /// <summary>
        /// MinValue makes the elapsed time huge, so the first loop pass after Stop refreshes at
        /// once.
        /// </summary>
        private DateTime lastBindingRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Last summary written to the trace, so the line is logged only when the bindings change.
        /// </summary>
        private string? lastBindingSummary;
        /// <summary>
        /// Zero means the game window was not found at the last refresh; focus checks then always
        /// fail.
        /// </summary>
        private nint eliteWindowHandle;
        /// <summary>
        /// False until the first poll after focus is gained. That poll only records keys already
        /// held and fires nothing.
        /// </summary>
        private bool hasFocusedKeyboardPoll;
        private CancellationTokenSource? cancellationTokenSource;
        private Task? monitorTask;

        /// <summary>
        /// Null device managers, and a null sequence of them, are dropped rather than rejected. The
        /// binding provider, callback and environment are required. Missing intervals fall back to
        /// 50 ms and 2 s.
        /// </summary>
        internal InterfaceActionMonitor(
            IEnumerable<IDeviceManager> deviceManagers,
            Func<IEnumerable<Binding>> bindingProvider,
            Action<string, PanelActionObservationSource> onActionObserved,
            IInterfaceActionMonitorEnvironment environment,
            TimeSpan? pollInterval = null,
            TimeSpan? bindingRefreshInterval = null)
        {
            this.deviceManagers = (deviceManagers ?? Enumerable.Empty<IDeviceManager>())
                .Where(manager => manager is not null)
                .ToArray();
            this.bindingProvider = bindingProvider ?? throw new ArgumentNullException(nameof(bindingProvider));
            this.onActionObserved = onActionObserved ?? throw new ArgumentNullException(nameof(onActionObserved));
            this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
            this.pollInterval = pollInterval ?? DefaultPollInterval;
            this.bindingRefreshInterval = bindingRefreshInterval ?? DefaultBindingRefreshInterval;
        }

        /// <summary>
        /// Does nothing while already started. The token source is published under the lock first,
        /// so a second concurrent Start returns early.
        /// </summary>
        public void Start()
        {
            CancellationToken localCancellationToken;
            CancellationTokenSource localCancellationTokenSource;
            lock (stateLock)
            {
                if (cancellationTokenSource is not null)
                    return;

                localCancellationTokenSource = new CancellationTokenSource();
                localCancellationToken = localCancellationTokenSource.Token;
                cancellationTokenSource = localCancellationTokenSource;
            }

            foreach (IDeviceManager deviceManager in deviceManagers)
            {
                deviceManager.ButtonDown += DeviceManager_ButtonDown;
                deviceManager.ButtonUp += DeviceManager_ButtonUp;
            }

            // Bindings are loaded before the loop starts, which also sets lastBindingRefreshUtc,
            // so the loop's first pass does not refresh a second time.
            RefreshBindings();
            var localMonitorTask = Task.Run(() => MonitorLoopAsync(localCancellationToken), localCancellationToken);
            lock (stateLock)
            {
                // If Stop ran between the two locks it has already cleared the source. The new
                // task is then not recorded, and a later Start begins from a clean state.
                if (ReferenceEquals(cancellationTokenSource, localCancellationTokenSource))
                    monitorTask = localMonitorTask;
            }
        }

        /// <summary>
        /// Takes the token source and task under the lock and resets every table, so a handler that
        /// runs after this point finds nothing monitored. Unsubscribing, cancelling and waiting
        /// happen outside the lock, because the loop takes stateLock itself.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource? localCancellationTokenSource;
            Task? localMonitorTask;

            lock (stateLock)
            {
                localCancellationTokenSource = cancellationTokenSource;
                localMonitorTask = monitorTask;
                cancellationTokenSource = null;
                monitorTask = null;
                pressedDeviceButtons.Clear();
                activeKeyboardBindings.Clear();
                monitoredDeviceButtons.Clear();
                monitoredBindingKeys.Clear();
                monitoredBindings = Array.Empty<MonitoredBinding>();
                monitoredKeyboardBindings = Array.Empty<MonitoredBinding>();
                monitoredDeviceBindingsByButton.Clear();
                lastBindingRefreshUtc = DateTime.MinValue;
                lastBindingSummary = null;
                eliteWindowHandle = IntPtr.Zero;
                hasFocusedKeyboardPoll = false;
            }

            foreach (IDeviceManager deviceManager in deviceManagers)
            {
                deviceManager.ButtonDown -= DeviceManager_ButtonDown;
                deviceManager.ButtonUp -= DeviceManager_ButtonUp;
            }

            if (localCancellationTokenSource is null)
                return;

            localCancellationTokenSource.Cancel();

            try
            {
                // Waits at most 500 ms; if the loop has not ended by then, Stop returns anyway. A
                // cancelled Task.Delay ends the task as canceled, and Wait then throws
                // AggregateException. That exception is swallowed only in this case, so any other
                // exception from the loop propagates.
                localMonitorTask?.Wait(500);
            }
            catch (AggregateException) when (localMonitorTask?.IsCanceled == true)
            {
            }
            finally
            {
                // Runs even when Wait throws, so the source is always disposed once it has been
                // taken.
                localCancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// Same as Stop. A second call finds no token source and only repeats the resets and
        /// unsubscribes.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private async Task MonitorLoopAsync(CancellationToken cancellationToken)
        {
            // Cancellation usually ends the loop through Task.Delay throwing
            // OperationCanceledException, not through this condition.
            while (cancellationToken.IsCancellationRequested == false)
            {
                bool shouldRefreshBindings;
                lock (stateLock)
                    shouldRefreshBindings = (DateTime.UtcNow - lastBindingRefreshUtc) >= bindingRefreshInterval;

                if (shouldRefreshBindings)
                    RefreshBindings();

                PollKeyboardBindings();
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ignores presses while the game is not in the foreground. A press fires only when the
        /// button is monitored and not already held. Each binding on that button also needs all of
        /// its modifier keys down, and action names are deduplicated case-insensitively.
        /// </summary>
        private void DeviceManager_ButtonDown(object? sender, DeviceButtonEventArgs e)
        {
            if (e is null)
                return;

            if (IsEliteWindowFocused() == false)
                return;

            List<string>? observedActions = null;
            bool isMonitoredButton;
            DeviceButtonKey buttonKey = BuildButtonKey(e.DeviceInstancePath, e.DeviceType, e.ButtonId);

            lock (stateLock)
            {
                isMonitoredButton = monitoredDeviceButtons.Contains(buttonKey);
                if (isMonitoredButton == false)
                    return;

                // The button is marked held before modifiers are checked. A press made without the
                // required modifiers therefore stays unfired even if they are added before
                // release; the button must be released and pressed again.
                if (pressedDeviceButtons.Add(buttonKey) == false)
                    return;

                if (monitoredDeviceBindingsByButton.TryGetValue(buttonKey, out MonitoredBinding[]? matchingBindings) == false ||
                    matchingBindings is null ||
                    matchingBindings.Length == 0)
                {
                    return;
                }

                foreach (MonitoredBinding monitoredBinding in matchingBindings)
                {
                    // A null result means no required modifier is missing, which includes bindings
                    // with no modifiers.
                    string? missingModifiers = GetMissingModifiers(monitoredBinding.Binding.Modifiers);
                    if (missingModifiers is not null)
                        continue;

                    string actionName = monitoredBinding.Binding.Name;
                    if (ContainsActionName(observedActions, actionName))
                        continue;

                    (observedActions ??= new List<string>(matchingBindings.Length)).Add(actionName);
                }
            }

            if (observedActions is null || observedActions.Count == 0)
                return;

            // Callbacks run after the lock is released, so handler code never runs while stateLock
            // is held.
            foreach (string actionName in observedActions)
                onActionObserved(actionName, PanelActionObservationSource.DeviceBinding);
        }

        /// <summary>
        /// There is no focus check here, so a release that happens after the game loses focus still
        /// clears the held state.
        /// </summary>
        private void DeviceManager_ButtonUp(object? sender, DeviceButtonEventArgs e)
        {
            if (e is null)
                return;

            lock (stateLock)
                _ = pressedDeviceButtons.Remove(BuildButtonKey(e.DeviceInstancePath, e.DeviceType, e.ButtonId));
        }

        /// <summary>
        /// Looks up the game window, reads the current bindings and resolves each one against the
        /// devices of all managers. A binding is kept if it is a keyboard binding or resolves to at
        /// least one device button; the rest appear only in the diagnostic summary.
        /// </summary>
        private void RefreshBindings()
        {
            nint resolvedWindowHandle = environment.FindEliteWindow();
            Binding[] bindings = (bindingProvider() ?? Enumerable.Empty<Binding>())
                .Where(binding => binding is not null)
                .ToArray();
            DeviceInfo[] availableDevices = deviceManagers
                .SelectMany(manager => manager.AvailableDevices ?? Enumerable.Empty<DeviceInfo>())
                .ToArray();
            var newMonitoredBindings = new List<MonitoredBinding>(bindings.Length);
            var newMonitoredKeyboardBindings = new List<MonitoredBinding>(bindings.Length);
            var newMonitoredDeviceButtons = new HashSet<DeviceButtonKey>();
            var newMonitoredBindingKeys = new HashSet<string>(StringComparer.Ordinal);
            var newMonitoredDeviceBindingsByButton = new Dictionary<DeviceButtonKey, List<MonitoredBinding>>();
            var bindingDiagnostics = new List<string>(bindings.Length);

            foreach (Binding binding in bindings)
            {
                // The diagnostic line is added before the filter below, so skipped bindings still
                // show up in the trace.
                DeviceButtonBinding[] resolvedDeviceBindings = binding.ResolveDeviceBindings(availableDevices).ToArray();
                bindingDiagnostics.Add(FormatBindingDiagnostic(binding, resolvedDeviceBindings));

                if (binding.IsKeyboardBinding == false && resolvedDeviceBindings.Length == 0)
                    continue;

                var monitoredBinding = new MonitoredBinding(binding, resolvedDeviceBindings);
                newMonitoredBindings.Add(monitoredBinding);
                newMonitoredBindingKeys.Add(monitoredBinding.BindingKey);

                if (binding.IsKeyboardBinding)
                    newMonitoredKeyboardBindings.Add(monitoredBinding);

                foreach (DeviceButtonKey buttonKey in monitoredBinding.DeviceButtonKeys)
                {
                    newMonitoredDeviceButtons.Add(buttonKey);

                    if (newMonitoredDeviceBindingsByButton.TryGetValue(buttonKey, out List<MonitoredBinding>? candidateBindings) == false)
                    {
                        candidateBindings = new List<MonitoredBinding>();
                        newMonitoredDeviceBindingsByButton[buttonKey] = candidateBindings;
                    }

                    candidateBindings.Add(monitoredBinding);
                }
            }

            // Lists become arrays so readers under the lock get fixed snapshots that later
            // refreshes never touch.
            var immutableDeviceBindingsByButton = new Dictionary<DeviceButtonKey, MonitoredBinding[]>(newMonitoredDeviceBindingsByButton.Count);
            foreach (KeyValuePair<DeviceButtonKey, List<MonitoredBinding>> pair in newMonitoredDeviceBindingsByButton)
                immutableDeviceBindingsByButton[pair.Key] = pair.Value.ToArray();

            string bindingSummary = bindingDiagnostics.Count == 0
                ? "No interface action bindings found."
                : string.Join(" | ", bindingDiagnostics);

            lock (stateLock)
            {
                monitoredBindings = newMonitoredBindings.ToArray();
                monitoredKeyboardBindings = newMonitoredKeyboardBindings.ToArray();
                monitoredDeviceButtons = newMonitoredDeviceButtons;
                monitoredBindingKeys = newMonitoredBindingKeys;
                monitoredDeviceBindingsByButton = immutableDeviceBindingsByButton;
                // Held buttons and active keyboard keys that are no longer bound are dropped. A
                // button that comes back in a later refresh then starts out unpressed.
                pressedDeviceButtons.RemoveWhere(buttonKey => newMonitoredDeviceButtons.Contains(buttonKey) == false);
                activeKeyboardBindings.RemoveWhere(bindingKey => newMonitoredBindingKeys.Contains(bindingKey) == false);
                eliteWindowHandle = resolvedWindowHandle;
                lastBindingRefreshUtc = DateTime.UtcNow;

                // When the summary is unchanged it is set to null so the trace below is skipped.
                // With steady bindings the line is written once, not every 2 s.
                if (string.Equals(lastBindingSummary, bindingSummary, StringComparison.Ordinal) == false)
                    lastBindingSummary = bindingSummary;
                else
                    bindingSummary = null!;
            }

            if (string.IsNullOrWhiteSpace(bindingSummary) == false)
                Trace.TraceInformation("InterfaceActionMonitor bindings: " + bindingSummary);
        }

        /// <summary>
        /// Loss of focus clears all held and active state and re-arms the seeding poll. The first
        /// poll with focus records keys that are already down without firing. Later polls fire a
        /// binding only on its transition from not pressed to pressed.
        /// </summary>
        private void PollKeyboardBindings()
        {
            List<string>? observedActions = null;
            bool isEliteFocused = IsEliteWindowFocused();

            if (isEliteFocused == false)
            {
                lock (stateLock)
                {
                    activeKeyboardBindings.Clear();
                    pressedDeviceButtons.Clear();
                    hasFocusedKeyboardPoll = false;
                }

                return;
            }

            lock (stateLock)
            {
                // Example: if a bound key is already held when the game gains focus, this pass
                // marks it active. It fires only after it is released and pressed again.
                if (hasFocusedKeyboardPoll == false)
                {
                    foreach (MonitoredBinding monitoredBinding in monitoredKeyboardBindings)
                    {
                        if (AreModifiersPressed(monitoredBinding.Binding.Modifiers) &&
                            IsVirtualKeyPressed(monitoredBinding.Binding.VirtualKey))
                        {
                            activeKeyboardBindings.Add(monitoredBinding.BindingKey);
                        }
                    }

                    hasFocusedKeyboardPoll = true;
                    return;
                }

                foreach (MonitoredBinding monitoredBinding in monitoredKeyboardBindings)
                {
                    // A binding counts as pressed only while its modifiers and its key are all
                    // down; releasing any one of them removes it from the active set.
                    bool pressed = AreModifiersPressed(monitoredBinding.Binding.Modifiers) &&
                                   IsVirtualKeyPressed(monitoredBinding.Binding.VirtualKey);
                    bool wasActive = activeKeyboardBindings.Contains(monitoredBinding.BindingKey);

                    if (pressed)
                    {
                        if (wasActive == false)
                        {
                            (observedActions ??= new List<string>()).Add(monitoredBinding.Binding.Name);
                            activeKeyboardBindings.Add(monitoredBinding.BindingKey);
                        }
                    }
                    else if (wasActive)
                    {
                        activeKeyboardBindings.Remove(monitoredBinding.BindingKey);
                    }
                }
            }

            if (observedActions is null)
                return;

            // Two bindings with the same action name pressed in one poll give one callback.
            foreach (string observedAction in observedActions.Distinct(StringComparer.OrdinalIgnoreCase))
                onActionObserved(observedAction, PanelActionObservationSource.KeyboardBinding);
        }

        /// <summary>
        /// Reads the handle under the lock but asks for the foreground window outside it. The
        /// handle changes only in RefreshBindings, so a newly opened game window is recognised at
        /// the next refresh.
        /// </summary>
        private bool IsEliteWindowFocused()
        {
            nint localEliteWindowHandle;
            lock (stateLock)
                localEliteWindowHandle = eliteWindowHandle;

            return localEliteWindowHandle != IntPtr.Zero &&
                   environment.GetForegroundWindow() == localEliteWindowHandle;
        }

        /// <summary>
        /// Case-insensitive linear search. A null or empty name is never reported as present, so
        /// such names are not deduplicated.
        /// </summary>
        private static bool ContainsActionName(List<string>? observedActions, string actionName)
        {
            if (observedActions is null || string.IsNullOrEmpty(actionName))
                return false;

            foreach (string observedAction in observedActions)
            {
                if (string.Equals(observedAction, actionName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every flagged modifier must be held. Left and right keys are checked separately, so
        /// LeftShift|RightShift needs both Shift keys. Held modifiers outside the mask are not
        /// checked, so a LeftCtrl binding also matches while Shift is down.
        /// </summary>
        private bool AreModifiersPressed(BindingModifiers modifiers)
        {
            if (modifiers.HasFlag(BindingModifiers.LeftShift) && IsVirtualKeyPressed(VirtualKeyShort.LSHIFT) == false)
                return false;
            if (modifiers.HasFlag(BindingModifiers.RightShift) && IsVirtualKeyPressed(VirtualKeyShort.RSHIFT) == false)
                return false;
            if (modifiers.HasFlag(BindingModifiers.LeftCtrl) && IsVirtualKeyPressed(VirtualKeyShort.LCONTROL) == false)
                return false;
            if (modifiers.HasFlag(BindingModifiers.RightCtrl) && IsVirtualKeyPressed(VirtualKeyShort.RCONTROL) == false)
                return false;
            if (modifiers.HasFlag(BindingModifiers.LeftAlt) && IsVirtualKeyPressed(VirtualKeyShort.LMENU) == false)
                return false;
            if (modifiers.HasFlag(BindingModifiers.RightAlt) && IsVirtualKeyPressed(VirtualKeyShort.RMENU) == false)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the same rule as AreModifiersPressed, but returns the names of the missing keys,
        /// with null meaning none are missing. Example: LeftShift|LeftCtrl with only left Shift
        /// held gives "LeftCtrl"; with neither held it gives "LeftShift+LeftCtrl".
        /// </summary>
        private string? GetMissingModifiers(BindingModifiers modifiers)
        {
            if (modifiers == BindingModifiers.None)
                return null;

            var missing = new List<string>(6);
            if (modifiers.HasFlag(BindingModifiers.LeftShift) && IsVirtualKeyPressed(VirtualKeyShort.LSHIFT) == false)
                missing.Add(nameof(BindingModifiers.LeftShift));
            if (modifiers.HasFlag(BindingModifiers.RightShift) && IsVirtualKeyPressed(VirtualKeyShort.RSHIFT) == false)
                missing.Add(nameof(BindingModifiers.RightShift));
            if (modifiers.HasFlag(BindingModifiers.LeftCtrl) && IsVirtualKeyPressed(VirtualKeyShort.LCONTROL) == false)
                missing.Add(nameof(BindingModifiers.LeftCtrl));
            if (modifiers.HasFlag(BindingModifiers.RightCtrl) && IsVirtualKeyPressed(VirtualKeyShort.RCONTROL) == false)
                missing.Add(nameof(BindingModifiers.RightCtrl));
            if (modifiers.HasFlag(BindingModifiers.LeftAlt) && IsVirtualKeyPressed(VirtualKeyShort.LMENU) == false)
                missing.Add(nameof(BindingModifiers.LeftAlt));
            if (modifiers.HasFlag(BindingModifiers.RightAlt) && IsVirtualKeyPressed(VirtualKeyShort.RMENU) == false)
                missing.Add(nameof(BindingModifiers.RightAlt));

            return missing.Count == 0 ? null : string.Join("+", missing);
        }

        /// <summary>
        /// Lists the held modifier keys in a fixed left/right Shift, Ctrl, Alt order, or returns
        /// "none".
        /// </summary>
        private string GetPressedModifiers()
        {
            var pressed = new List<string>(6);
            if (IsVirtualKeyPressed(VirtualKeyShort.LSHIFT)) pressed.Add(nameof(BindingModifiers.LeftShift));
            if (IsVirtualKeyPressed(VirtualKeyShort.RSHIFT)) pressed.Add(nameof(BindingModifiers.RightShift));
            if (IsVirtualKeyPressed(VirtualKeyShort.LCONTROL)) pressed.Add(nameof(BindingModifiers.LeftCtrl));
            if (IsVirtualKeyPressed(VirtualKeyShort.RCONTROL)) pressed.Add(nameof(BindingModifiers.RightCtrl));
            if (IsVirtualKeyPressed(VirtualKeyShort.LMENU)) pressed.Add(nameof(BindingModifiers.LeftAlt));
            if (IsVirtualKeyPressed(VirtualKeyShort.RMENU)) pressed.Add(nameof(BindingModifiers.RightAlt));

            return pressed.Count == 0 ? "none" : string.Join("+", pressed);
        }

        private bool IsVirtualKeyPressed(VirtualKeyShort virtualKey) => environment.IsVirtualKeyPressed(virtualKey);

        private static DeviceButtonKey BuildButtonKey(string? deviceInstancePath, DeviceType deviceType, int buttonId) =>
            new(deviceInstancePath, deviceType, buttonId);

        /// <summary>
        /// Keeps the tail of the path, which tends to be the part that differs. Example: a
        /// 100-character path becomes "..." plus its last 80 characters, 83 in all. A blank path
        /// gives "(none)".
        /// </summary>
        private static string ShortenDevicePath(string? deviceInstancePath)
        {
            if (string.IsNullOrWhiteSpace(deviceInstancePath))
                return "(none)";

            const int maxLength = 80;
            return deviceInstancePath.Length <= maxLength
                ? deviceInstancePath
                : "..." + deviceInstancePath[^maxLength..];
        }

        /// <summary>
        /// Produces forms such as "kbd:&lt;key&gt;+&lt;type&gt;:&lt;button&gt;@&lt;path&gt;". A
        /// device binding without ButtonName shows as Btn followed by its id, and a binding with
        /// neither target shows as "unbound".
        /// </summary>
        private static string FormatMonitoredBindingTargets(MonitoredBinding monitoredBinding)
        {
            if (monitoredBinding is null)
                return "<null>";

            string? keyboardTarget = monitoredBinding.Binding.IsKeyboardBinding
                ? $"kbd:{monitoredBinding.Binding.VirtualKey}"
                : null;
            string? deviceTargets = monitoredBinding.DeviceBindings.Length == 0
                ? null
                : string.Join(",", monitoredBinding.DeviceBindings
                    .Select(deviceBinding => $"{deviceBinding.DeviceType}:{(deviceBinding.ButtonName ?? $"Btn{deviceBinding.ButtonId}")}@{ShortenDevicePath(deviceBinding.DeviceInstancePath)}"));

            if (keyboardTarget is not null && deviceTargets is not null)
                return keyboardTarget + "+" + deviceTargets;

            return keyboardTarget ?? deviceTargets ?? "unbound";
        }

        /// <summary>
        /// Identity of a binding in monitoredBindingKeys and activeKeyboardBindings. Two bindings
        /// with equal name, key and modifiers share one key and therefore one active state.
        /// </summary>
        private static string BuildKeyboardBindingKey(Binding? binding) =>
            $"{binding?.Name}|{binding?.VirtualKey}|{binding?.Modifiers}";

        /// <summary>
        /// A null binding gives "UnknownInterfaceBinding=&lt;null&gt;". A device binding that
        /// resolved to no device shows as Unresolved with its bound type, device id and button. A
        /// binding with both targets shows them joined by " + ".
        /// </summary>
        private static string FormatBindingDiagnostic(Binding? binding, DeviceButtonBinding[]? resolvedDeviceBindings)
        {
            string name = string.IsNullOrWhiteSpace(binding?.Name) ? "UnknownInterfaceBinding" : binding!.Name;
            if (binding is null)
                return $"{name}=<null>";

            string? keyboardPart = binding.IsKeyboardBinding
                ? $"Keyboard:{binding.VirtualKey}"
                : null;

            string? devicePart = null;
            if (binding.IsDeviceBinding)
            {
                if (resolvedDeviceBindings is null || resolvedDeviceBindings.Length == 0)
                {
                    devicePart = $"Unresolved:{binding.BoundDeviceType}:{binding.BoundDeviceId}:Btn{binding.BoundButtonId}";
                }
                else
                {
                    devicePart = string.Join(", ", resolvedDeviceBindings
                        .Select(deviceBinding => $"{deviceBinding.DeviceType}:{deviceBinding.FriendlyName}"));
                }
            }

            if (keyboardPart is not null && devicePart is not null)
                return $"{name}={keyboardPart} + {devicePart}";
            if (keyboardPart is not null)
                return $"{name}={keyboardPart}";
            if (devicePart is not null)
                return $"{name}={devicePart}";
            return $"{name}=Unbound";
        }

        /// <summary>
        /// Pairs a binding with the device buttons it resolved to. DeviceButtonKeys matches
        /// DeviceBindings index for index and is built once, so refreshes index buttons without
        /// rebuilding keys.
        /// </summary>
        private sealed class MonitoredBinding
        {
            public MonitoredBinding(Binding binding, IEnumerable<DeviceButtonBinding> deviceBindings)
            {
                Binding = binding ?? throw new ArgumentNullException(nameof(binding));
                DeviceBindings = (deviceBindings ?? Enumerable.Empty<DeviceButtonBinding>()).ToArray();
                DeviceButtonKeys = new DeviceButtonKey[DeviceBindings.Length];
                for (int i = 0; i < DeviceBindings.Length; i++)
                {
                    DeviceButtonBinding deviceBinding = DeviceBindings[i];
                    DeviceButtonKeys[i] = BuildButtonKey(deviceBinding.DeviceInstancePath, deviceBinding.DeviceType, deviceBinding.ButtonId);
                }

                BindingKey = BuildKeyboardBindingKey(binding);
            }

            public Binding Binding { get; }
            public DeviceButtonBinding[] DeviceBindings { get; }
            public DeviceButtonKey[] DeviceButtonKeys { get; }
            public string BindingKey { get; }
        }

        /// <summary>
        /// Identifies one physical button for hashing. A null path is stored as empty, so null and
        /// empty paths compare equal. Paths compare ordinally and case-sensitively, and the hash
        /// uses the same comparer so it agrees with Equals.
        /// </summary>
        private readonly struct DeviceButtonKey : IEquatable<DeviceButtonKey>
        {
            public DeviceButtonKey(string? deviceInstancePath, DeviceType deviceType, int buttonId)
            {
                DeviceInstancePath = deviceInstancePath ?? string.Empty;
                DeviceType = deviceType;
                ButtonId = buttonId;
            }

            public string DeviceInstancePath { get; }
            public DeviceType DeviceType { get; }
            public int ButtonId { get; }

            public bool Equals(DeviceButtonKey other) =>
                DeviceType == other.DeviceType &&
                ButtonId == other.ButtonId &&
                string.Equals(DeviceInstancePath, other.DeviceInstancePath, StringComparison.Ordinal);

            public override bool Equals(object? obj) => obj is DeviceButtonKey other && Equals(other);

            public override int GetHashCode() =>
                HashCode.Combine(DeviceType, ButtonId, StringComparer.Ordinal.GetHashCode(DeviceInstancePath));
        }
    }
}
