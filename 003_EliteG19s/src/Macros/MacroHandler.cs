using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Input;
using EliteG19s.RemoteCommands;
using EliteG19s.Service;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using InputSimulator;
using Newtonsoft.Json.Linq;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Runs the configured macros: when their keyboard hotkey or device buttons are pressed, when
    /// they are asked for by name, and the built-in default macros. Steps run in order; a failed
    /// wait or a step error stops the macro.
    /// </summary>
    public sealed class MacroHandler : IDisposable
    {
        private const int PanelFocusTimeoutMs = 3000;
        private readonly IHotkeyManager hotkeyManager;
        private readonly Calbelia.CalbeliaManager calbeliaManager;
        private readonly List<IDeviceManager> deviceManagers;
        private readonly RemoteControl remoteControl;
        private readonly GameActionExecutor gameActionExecutor;
        private readonly JournalWatcherManager journalWatcherManager;
        private readonly StatusManager statusManager;
        private readonly EliteG19sOptions options;
        private readonly Dictionary<string, RemoteCommandHandler> commandHandlers = RemoteCommandCatalog.CreateHandlers();
        private readonly Dictionary<int, Macro> hotkeyMacros = new();
        private readonly HashSet<(string Path, int ButtonId)> pressedButtons = new();
        private readonly CancellationTokenSource cts = new();
        private readonly PanelTabTracker? panelTabTracker;
        private readonly InterfaceActionMonitor? interfaceActionMonitor;
        private List<Macro> macros = new();

        public MacroHandler(IHotkeyManager hotkeyManager, Calbelia.CalbeliaManager calbeliaManager, IEnumerable<IDeviceManager> deviceManagers,
            RemoteControl remoteControl, GameActionExecutor gameActionExecutor, JournalWatcherManager journalWatcherManager,
            StatusManager statusManager, EliteG19sOptions options)
        {
            this.hotkeyManager = hotkeyManager;
            this.calbeliaManager = calbeliaManager;
            this.deviceManagers = deviceManagers?.Where(d => d != null).ToList() ?? new List<IDeviceManager>();
            this.remoteControl = remoteControl;
            this.gameActionExecutor = gameActionExecutor;
            this.journalWatcherManager = journalWatcherManager;
            this.statusManager = statusManager;
            this.options = options;
            if (statusManager != null) panelTabTracker = new PanelTabTracker(statusManager);
            if (panelTabTracker != null && gameActionExecutor != null)
            {
                // Panel actions the user presses on the keyboard or a device keep the tracker's tab index current.
                interfaceActionMonitor = new InterfaceActionMonitor(this.deviceManagers,
                    () => gameActionExecutor.Bindings?.Values.Where(b => PanelNavigationCatalog.ObservedInterfaceActionNames.Contains(b.Name, StringComparer.OrdinalIgnoreCase)),
                    panelTabTracker.ObserveInterfaceAction, new EliteWindowEnvironment());
                interfaceActionMonitor.Start();
            }
            if (hotkeyManager != null) hotkeyManager.KeyPressed += OnKeyPressed;
            foreach (var manager in this.deviceManagers)
            {
                manager.ButtonDown += OnDeviceButtonDown;
                manager.ButtonUp += OnDeviceButtonUp;
            }
        }

        /// <summary>
        /// Takes the macro list and registers the keyboard hotkeys of the enabled ones. G-keys are
        /// not reported by the keyboard device layer, so G-key macros run only by name.
        /// </summary>
        public void Initialize(List<Macro> macroList)
        {
            UnregisterHotKeys();
            macros = macroList?.Where(m => m != null).ToList() ?? new List<Macro>();
            foreach (var macro in macros.Where(m => m.IsEnabled))
            {
                if (macro.Hotkey is WindowsHotkey wh && hotkeyManager != null && Enum.TryParse(wh.Key, true, out VirtualKeyShort key) && key != VirtualKeyShort.None)
                {
                    var modifier = (wh.UseAlt ? EliteG19s.ModifierKeys.Alt : 0) | (wh.UseCtrl ? EliteG19s.ModifierKeys.Control : 0)
                        | (wh.UseShift ? EliteG19s.ModifierKeys.Shift : 0) | (wh.UseWin ? EliteG19s.ModifierKeys.Win : 0);
                    lock (hotkeyMacros) hotkeyMacros[hotkeyManager.RegisterGlobalHotKey(modifier, key)] = macro;
                }
                else if (macro.Hotkey is CalbeliaHotkey ch)
                {
                    Trace.TraceInformation($"Macro '{macro.Name}': G-key {ch.Key}/{ch.Bank} presses are not reported by the keyboard; run it by name.");
                }
            }
            Trace.TraceInformation($"Macros loaded: {macros.Count}, keyboard hotkeys: {hotkeyMacros.Count}");
        }

        public bool UsesXInput() => EnabledDeviceBindings().Any(b => b.DeviceType == DeviceType.XInput);

        public bool UsesDirectInput() => EnabledDeviceBindings().Any(b => b.DeviceType == DeviceType.DirectInput);

        /// <summary>
        /// Runs an enabled macro (or else a default macro) by name, ignoring case, with the given
        /// variables. Returns false when no such macro exists or a step failed.
        /// </summary>
        public Task<bool> ExecuteNamedMacroAsync(string name, JObject variables)
        {
            var macro = macros.FirstOrDefault(m => m.IsEnabled && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? DefaultMacroManager.GetDefaultMacros().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (macro == null)
            {
                Trace.TraceWarning($"Macro '{name}' not found.");
                return Task.FromResult(false);
            }
            return RunMacroAsync(macro, variables);
        }

        public async Task ExecuteDefaultMacroAsync(string name)
        {
            var macro = DefaultMacroManager.GetDefaultMacros().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (macro == null)
                Trace.TraceWarning($"Default macro '{name}' not found.");
            else
                await RunMacroAsync(macro, null).ConfigureAwait(false);
        }

        public void UnregisterHotKeys()
        {
            lock (hotkeyMacros)
            {
                foreach (int id in hotkeyMacros.Keys) hotkeyManager?.UnregisterGlobalHotKey(id);
                hotkeyMacros.Clear();
            }
        }

        public void Dispose()
        {
            cts.Cancel();
            UnregisterHotKeys();
            if (hotkeyManager != null) hotkeyManager.KeyPressed -= OnKeyPressed;
            foreach (var manager in deviceManagers)
            {
                manager.ButtonDown -= OnDeviceButtonDown;
                manager.ButtonUp -= OnDeviceButtonUp;
            }
            interfaceActionMonitor?.Dispose();
            panelTabTracker?.Dispose();
        }

        private IEnumerable<DeviceButtonBinding> EnabledDeviceBindings() =>
            macros.Where(m => m.IsEnabled).Select(m => m.Hotkey).OfType<DeviceHotkey>().SelectMany(h => h.Bindings ?? new List<DeviceButtonBinding>()).Where(b => b != null);

        private void OnKeyPressed(object sender, WindowsKeyPressedEventArgs e)
        {
            List<Macro> matches;
            lock (hotkeyMacros)
            {
                matches = hotkeyMacros.Values.Where(m => m.Hotkey is WindowsHotkey wh && Enum.TryParse(wh.Key, true, out VirtualKeyShort key) && key == e.Key
                    && wh.UseAlt == e.Modifier.HasFlag(EliteG19s.ModifierKeys.Alt) && wh.UseCtrl == e.Modifier.HasFlag(EliteG19s.ModifierKeys.Control)
                    && wh.UseShift == e.Modifier.HasFlag(EliteG19s.ModifierKeys.Shift) && wh.UseWin == e.Modifier.HasFlag(EliteG19s.ModifierKeys.Win)).Distinct().ToList();
            }
            foreach (var macro in matches) RunMacroAsync(macro, null).FireAndForget();
        }

        private static (string, int) ButtonKey(string path, int buttonId) => ((path ?? string.Empty).ToUpperInvariant(), buttonId);

        /// <summary>A device macro starts when the last of its buttons goes down while the others are held.</summary>
        private void OnDeviceButtonDown(object sender, DeviceButtonEventArgs e)
        {
            var pressed = ButtonKey(e.DeviceInstancePath, e.ButtonId);
            List<Macro> matches;
            lock (pressedButtons)
            {
                pressedButtons.Add(pressed);
                matches = macros.Where(m => m.IsEnabled && m.Hotkey is DeviceHotkey dh && dh.Bindings != null && dh.Bindings.Count > 0
                    && dh.Bindings.Any(b => ButtonKey(b.DeviceInstancePath, b.ButtonId) == pressed)
                    && dh.Bindings.All(b => pressedButtons.Contains(ButtonKey(b.DeviceInstancePath, b.ButtonId)))).ToList();
            }
            foreach (var macro in matches) RunMacroAsync(macro, null).FireAndForget();
        }

        private void OnDeviceButtonUp(object sender, DeviceButtonEventArgs e)
        {
            lock (pressedButtons) pressedButtons.Remove(ButtonKey(e.DeviceInstancePath, e.ButtonId));
        }

        private async Task<bool> RunMacroAsync(Macro macro, JObject variables)
        {
            var values = new Dictionary<string, MacroScalarValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in variables?.Properties() ?? Enumerable.Empty<JProperty>())
                values[property.Name] = ToScalar(property.Value);
            Trace.TraceInformation($"Running macro '{macro.Name}'");
            try
            {
                foreach (var step in macro.Steps ?? new List<ActionStep>())
                {
                    if (step == null) continue;
                    if (!await RunStepAsync(step, values).ConfigureAwait(false))
                    {
                        Trace.TraceWarning($"Macro '{macro.Name}' stopped at its {step.StepType} step.");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Trace.TraceError($"Macro '{macro.Name}' failed: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> RunStepAsync(ActionStep step, Dictionary<string, MacroScalarValue> values)
        {
            var token = cts.Token;
            var timing = options?.MacroOptions ?? new Options.MacroOptions();
            switch (step)
            {
                case CommandActionStep command:
                    if (!commandHandlers.TryGetValue(command.Function ?? string.Empty, out var handler))
                    {
                        Trace.TraceWarning($"Macro command '{command.Function}' is unknown.");
                        return false;
                    }
                    await handler.HandleCommandAsync(remoteControl, (JObject)command.Parameters?.DeepClone() ?? new JObject()).ConfigureAwait(false);
                    return true;
                case KeyPressActionStep keyPress:
                    await gameActionExecutor.PressKeyAsync(keyPress.VirtualKey, keyPress.Modifiers, keyPress.DurationMs).ConfigureAwait(false);
                    return true;
                case DelayActionStep delay:
                    int ms = delay.Delay switch
                    {
                        StandardDelay.Short => timing.ShortDelayMs, StandardDelay.Medium => timing.MediumDelayMs, StandardDelay.Long => timing.LongDelayMs,
                        StandardDelay.VeryLong => timing.VeryLongDelayMs, StandardDelay.ExtraLong => timing.ExtraLongDelayMs, _ => delay.DurationMs
                    };
                    await Task.Delay(Math.Max(0, ms), token).ConfigureAwait(false);
                    return true;
                case GameActionStep gameAction:
                    return await DispatchActionAsync(gameAction.ActionName).ConfigureAwait(false);
                case DefaultMacroStep defaultMacro:
                    await ExecuteDefaultMacroAsync(defaultMacro.MacroName).ConfigureAwait(false);
                    return true;
                case WaitForJournalEventActionStep waitEvent:
                    return await WaitForJournalEventAsync(waitEvent).ConfigureAwait(false);
                case WaitForGuiFocusActionStep waitFocus:
                    return await WaitForGuiFocusAsync(waitFocus.GuiFocus, waitFocus.TimeoutMs).ConfigureAwait(false);
                case RunApplicationActionStep runApplication:
                    Process.Start(new ProcessStartInfo(runApplication.FileName, runApplication.Arguments ?? string.Empty) { UseShellExecute = true });
                    return true;
                case OpenPanelTabActionStep openPanel:
                    return await OpenPanelTabAsync(openPanel.Panel, openPanel.Index, timing).ConfigureAwait(false);
                case ClosePanelActionStep closePanel:
                    if (PanelNavigationCatalog.TryResolveMacroPanel(closePanel.Panel, out var openFocus, out var toggleAction) && statusManager?.CurrentGuiFocus == openFocus)
                        return await DispatchActionAsync(toggleAction).ConfigureAwait(false);
                    return true;
                case SetVariableActionStep setVariable:
                    values[setVariable.VariableName] = Evaluate(setVariable.Source, values);
                    return true;
                case ConditionalActionStep conditional:
                    if (!Evaluate(conditional.Condition, values).Equals(conditional.ExpectedValue)) return true;
                    bool ok = conditional.Step == null || await RunStepAsync(conditional.Step, values).ConfigureAwait(false);
                    if (ok && conditional.ClearAfterSuccess)
                    {
                        if (conditional.Condition.SourceType == MacroValueSourceType.Variable) values.Remove(conditional.Condition.VariableName);
                        else if (conditional.Condition.SourceType == MacroValueSourceType.DataPoint) panelTabTracker?.ClearExternalPanelContactSelectionUnknown("macro condition cleared it");
                    }
                    return ok;
                default:
                    Trace.TraceWarning($"Macro step {step.StepType} is not supported.");
                    return false;
            }
        }

        private MacroScalarValue Evaluate(MacroValueSource source, Dictionary<string, MacroScalarValue> values) => source?.SourceType switch
        {
            MacroValueSourceType.Literal => source.LiteralValue?.Clone() ?? MacroScalarValue.Null(),
            MacroValueSourceType.Variable => values.TryGetValue(source.VariableName ?? string.Empty, out var value) ? value.Clone() : MacroScalarValue.Null(),
            MacroValueSourceType.DataPoint => MacroScalarValue.FromBoolean(panelTabTracker?.IsExternalPanelContactSelectionUnknown ?? false),
            _ => MacroScalarValue.Null()
        };

        private static MacroScalarValue ToScalar(JToken token) => token?.Type switch
        {
            JTokenType.Boolean => MacroScalarValue.FromBoolean(token.Value<bool>()),
            JTokenType.Integer or JTokenType.Float => MacroScalarValue.FromNumber(token.Value<double>()),
            JTokenType.Null or JTokenType.Undefined or null => MacroScalarValue.Null(),
            _ => MacroScalarValue.FromString(token.ToString())
        };

        /// <summary>
        /// Presses a game action and tells the panel tab tracker, so its own presses are counted
        /// once. Panel cycling is held for the configured panel press time.
        /// </summary>
        private async Task<bool> DispatchActionAsync(string actionName)
        {
            bool isCycle = actionName == "CycleNextPanel" || actionName == "CyclePreviousPanel";
            int holdMs = isCycle ? options?.MacroOptions?.PanelCyclePressDurationMs ?? 300 : 50;
            panelTabTracker?.BeginAppDispatchedAction(actionName);
            bool sent = await gameActionExecutor.ExecuteGameActionAsync(actionName, holdMs).ConfigureAwait(false);
            if (sent) panelTabTracker?.ObserveInterfaceAction(actionName, PanelActionObservationSource.AppDispatched);
            else panelTabTracker?.CancelAppDispatchedAction(actionName);
            return sent;
        }

        /// <summary>
        /// Focuses the panel, then cycles from its tracked tab (the first tab when unknown) to the
        /// wanted one the shorter way round.
        /// </summary>
        private async Task<bool> OpenPanelTabAsync(MacroPanel panel, int index, Options.MacroOptions timing)
        {
            if (statusManager == null || !PanelNavigationCatalog.TryResolveMacroPanel(panel, out var focus, out var focusAction)) return false;
            if (statusManager.CurrentGuiFocus != focus)
            {
                if (!await DispatchActionAsync(focusAction).ConfigureAwait(false) || !await WaitForGuiFocusAsync(focus, PanelFocusTimeoutMs).ConfigureAwait(false))
                    return false;
                await Task.Delay(timing.ShortDelayMs, cts.Token).ConfigureAwait(false);
            }
            if (!PanelNavigationCatalog.TryGetTrackedTabCount(focus, statusManager.HasExternalPanelTargetTab, out int count) || count == 0
                || !PanelNavigationCatalog.TryNormalizeTrackedTabIndex(focus, index, statusManager.HasExternalPanelTargetTab, out int target))
                return true;
            if (panelTabTracker == null || !panelTabTracker.TryGetKnownPanelTabIndex(focus, out int current))
            {
                current = 0;
                panelTabTracker?.SetKnownPanelTabIndex(focus, 0);
            }
            int forward = (target - current + count) % count;
            bool goForward = forward <= count - forward;
            for (int i = 0, n = goForward ? forward : count - forward; i < n; i++)
            {
                if (!await DispatchActionAsync(goForward ? "CycleNextPanel" : "CyclePreviousPanel").ConfigureAwait(false)) return false;
                await Task.Delay(timing.ShortDelayMs, cts.Token).ConfigureAwait(false);
            }
            return true;
        }

        private async Task<bool> WaitForGuiFocusAsync(StatusGuiFocus focus, int timeoutMs)
        {
            if (statusManager == null) return false;
            var reached = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<GuiFocusChangedEventArgs> handler = (s, e) => { if (e.NewGuiFocus == focus) reached.TrySetResult(true); };
            statusManager.GuiFocusChanged += handler;
            try
            {
                if (statusManager.CurrentGuiFocus == focus) return true;
                return await WaitAsync(reached.Task, timeoutMs).ConfigureAwait(false);
            }
            finally
            {
                statusManager.GuiFocusChanged -= handler;
            }
        }

        private async Task<bool> WaitForJournalEventAsync(WaitForJournalEventActionStep step)
        {
            var watcher = journalWatcherManager?.JournalWatcher;
            if (watcher == null || step.EventNames == null || step.EventNames.Count == 0) return false;
            var arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<MessageReceivedEventArgs> handler = (s, e) =>
            {
                if (step.EventNames.Any(n => string.Equals(n, e.EventType, StringComparison.OrdinalIgnoreCase))) arrived.TrySetResult(true);
            };
            watcher.MessageReceived += handler;
            try
            {
                return await WaitAsync(arrived.Task, step.TimeoutMs).ConfigureAwait(false);
            }
            finally
            {
                watcher.MessageReceived -= handler;
            }
        }

        /// <summary>True when the task ends first; a timeout of 0 or less waits until the handler is disposed.</summary>
        private async Task<bool> WaitAsync(Task<bool> task, int timeoutMs)
        {
            var timeout = Task.Delay(timeoutMs > 0 ? timeoutMs : Timeout.Infinite, cts.Token);
            return await Task.WhenAny(task, timeout).ConfigureAwait(false) == task;
        }

        private sealed class EliteWindowEnvironment : IInterfaceActionMonitorEnvironment
        {
            public nint FindEliteWindow() => WindowHelper.FindEliteWindow();
            public nint GetForegroundWindow() => NativeMethods.GetForegroundWindow();
            public bool IsVirtualKeyPressed(VirtualKeyShort virtualKey) => (NativeMethods.GetAsyncKeyState((int)virtualKey) & 0x8000) != 0;
        }
    }
}
