using System.Collections.Concurrent;
using System.Diagnostics;
using EliteG19s.Macros;
using InputSimulator;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

/// <summary>Collects the keys the input stand-in reports sending ("InputSimulator: key down X").</summary>
internal sealed class KeyTrace : TraceListener
{
    public readonly BlockingCollection<(string Key, DateTime At)> Keys = new();

    public KeyTrace() => Trace.Listeners.Add(this);

    public override void Write(string message) { }

    public override void WriteLine(string message)
    {
        int i = message?.IndexOf("InputSimulator: key ", StringComparison.Ordinal) ?? -1;
        if (i >= 0) Keys.Add((message.Substring(i + "InputSimulator: key ".Length).Trim(), DateTime.UtcNow));
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) => WriteLine(message);

    public string[] Take(int count, int timeoutMs = 5000)
    {
        var keys = new List<(string Key, DateTime At)>();
        while (keys.Count < count && Keys.TryTake(out var k, timeoutMs)) keys.Add(k);
        return keys.Select(k => k.Key).ToArray();
    }

    protected override void Dispose(bool disposing)
    {
        Trace.Listeners.Remove(this);
        base.Dispose(disposing);
    }
}

// One class, so no other test sends keys while these run.
public class MacroTests
{
    private static MacroHandler Handler(TempFolder folder, IHotkeyManager hotkeys = null)
    {
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        options.MacroOptions.MediumDelayMs = 300;
        return new MacroHandler(hotkeys, null, null, null, new GameActionExecutor(null), null, null, options);
    }

    [Fact]
    public async Task MacroWithKeyPressAndDelayRunsItsStepsInOrder()
    {
        using var folder = new TempFolder();
        using var keys = new KeyTrace();
        using var handler = Handler(folder);
        handler.Initialize(new List<Macro>
        {
            new() { Name = "Jump", Steps = {
                new KeyPressActionStep { VirtualKey = VirtualKeyShort.KEY_J, Modifiers = InputSimulator.ModifierKeys.Shift, DurationMs = 10 },
                new DelayActionStep { Delay = StandardDelay.Medium },
                new KeyPressActionStep { VirtualKey = VirtualKeyShort.KEY_K, DurationMs = 10 } } }
        });

        Assert.True(await handler.ExecuteNamedMacroAsync("jump", null));

        var sent = keys.Keys.ToArray();
        Assert.Equal(new[] { "down LSHIFT", "down KEY_J", "up KEY_J", "up LSHIFT", "down KEY_K", "up KEY_K" }, sent.Select(k => k.Key));
        Assert.True((sent[4].At - sent[3].At).TotalMilliseconds >= 250);
    }

    [Fact]
    public async Task FailedStepStopsTheMacro()
    {
        using var folder = new TempFolder();
        using var keys = new KeyTrace();
        using var handler = Handler(folder);
        handler.Initialize(new List<Macro>
        {
            new() { Name = "Map", Steps = { new GameActionStep { ActionName = "GalaxyMapOpen" }, new KeyPressActionStep { VirtualKey = VirtualKeyShort.RETURN, DurationMs = 1 } } }
        });

        Assert.False(await handler.ExecuteNamedMacroAsync("Map", null));
        Assert.Empty(keys.Keys);
    }

    [Fact]
    public async Task DisabledOrUnknownMacroDoesNotRun()
    {
        using var folder = new TempFolder();
        using var keys = new KeyTrace();
        using var handler = Handler(folder);
        handler.Initialize(new List<Macro> { new() { Name = "Off", IsEnabled = false, Steps = { new KeyPressActionStep { VirtualKey = VirtualKeyShort.KEY_O, DurationMs = 1 } } } });

        Assert.False(await handler.ExecuteNamedMacroAsync("Off", null));
        Assert.False(await handler.ExecuteNamedMacroAsync("Nope", null));
        Assert.Empty(keys.Keys);
    }

    [Fact]
    public async Task ConditionalStepRunsOnlyWhenTheVariableMatches()
    {
        using var folder = new TempFolder();
        using var keys = new KeyTrace();
        using var handler = Handler(folder);
        handler.Initialize(new List<Macro>
        {
            new() { Name = "Mode", Steps = { new ConditionalActionStep
            {
                Condition = new MacroValueSource { SourceType = MacroValueSourceType.Variable, VariableName = "mode" },
                ExpectedValue = MacroScalarValue.FromString("combat"),
                Step = new KeyPressActionStep { VirtualKey = VirtualKeyShort.F1, DurationMs = 1 },
            } } }
        });

        Assert.True(await handler.ExecuteNamedMacroAsync("Mode", new JObject { ["mode"] = "explore" }));
        Assert.Empty(keys.Keys);
        Assert.True(await handler.ExecuteNamedMacroAsync("Mode", new JObject { ["mode"] = "combat" }));
        Assert.Equal(new[] { "down F1", "up F1" }, keys.Take(2));
    }

    [Fact]
    public void MacroBoundToAKeyRunsWhenTheKeyIsTypedIntoTheProgram()
    {
        using var folder = new TempFolder();
        using var keys = new KeyTrace();
        using var hotkeys = new HotkeyManager();
        using var handler = Handler(folder, hotkeys);
        handler.Initialize(new List<Macro>
        {
            new() { Name = "Lights", Hotkey = new WindowsHotkey { Key = "F5" }, Steps = { new KeyPressActionStep { VirtualKey = VirtualKeyShort.KEY_L, DurationMs = 1 } } }
        });
        const int WM_KEYDOWN = 0x0100;

        var other = Message.Create(IntPtr.Zero, WM_KEYDOWN, (IntPtr)VirtualKeyShort.F6, IntPtr.Zero);
        Assert.False(hotkeys.PreFilterMessage(ref other));
        var bound = Message.Create(IntPtr.Zero, WM_KEYDOWN, (IntPtr)VirtualKeyShort.F5, IntPtr.Zero);
        Assert.True(hotkeys.PreFilterMessage(ref bound));

        Assert.Equal(new[] { "down KEY_L", "up KEY_L" }, keys.Take(2));
    }
}

public class OptionsMacroTests
{
    [Fact]
    public void OptionsFileDropsUnsupportedMacrosAndKeepsTheOthersAcrossSaves()
    {
        using var folder = new TempFolder();
        File.WriteAllText(Path.Combine(folder.Path, "options.json"), """
            { "Macros": [
              { "Name": "Good", "Hotkey": { "Key": "G2", "Bank": "Bank_1" },
                "Steps": [ { "StepType": "KeyPress", "VirtualKey": "KEY_B", "Modifiers": "Control" }, { "StepType": "Delay", "DurationMs": 40 } ] },
              { "Name": "Old", "Hotkey": { "Key": "G1", "Bank": 9 }, "Steps": [] } ] }
            """);

        new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        var reloaded = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });

        var macro = Assert.Single(reloaded.Macros);
        Assert.Equal("Good", macro.Name);
        Assert.IsType<CalbeliaHotkey>(macro.Hotkey);
        Assert.Collection(macro.Steps,
            s => Assert.Equal(InputSimulator.ModifierKeys.Control, Assert.IsType<KeyPressActionStep>(s).Modifiers),
            s => Assert.Equal(40, Assert.IsType<DelayActionStep>(s).DurationMs));
    }
}
