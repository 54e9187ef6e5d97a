using System.Reflection;
using System.Threading;
using Calbelia;
using EliteG19s.Animations;
using EliteG19s.Menus;
using EliteG19s.Screens;
using EliteG19s.Screens.Ticker;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Start.Tests;

/// <summary>
/// The keyboard's LCDs (through the keyboard stand-in's folder), popups, menus and screens of the running program: part
/// of the desktop start's class, so that its test that quits the shared program runs after them.
/// </summary>
public partial class DesktopStartTests
{
    private const int Wait = 20000;

    [Fact]
    public void ColorLcdReceivesTheStatusScreensFrame()
    {
        Assert.Equal("Status", program.Display<CalbeliaColorDisplay>().ActiveScreen?.Name);
        Bitmap frame = null;
        // The station's name in the Status header: the screen's frame, not the splash the panel starts with.
        Assert.True(RunningProgram.Eventually(() => (frame = program.LcdFrame("color.png")) != null && RunningProgram.OrangeTextWidth(frame) > 0, Wait),
            "color.png shows no Status header: " + frame?.Size);
        Assert.Equal(new Size(320, 240), frame.Size);
    }

    [Fact]
    public void MonoLcdDrawsTheStatusScreen()
    {
        Assert.IsType<MonoScreens.StatusScreen>(program.Display<CalbeliaMonoDisplay>().ActiveScreen);
        Bitmap frame = null;
        double dark = 0;
        Assert.True(RunningProgram.Eventually(() => (frame = program.LcdFrame("mono.png")) != null && (dark = DarkShare(frame)) > 0.003 && dark < 0.9, Wait),
            $"mono.png {frame?.Size} has {dark:P1} dark pixels");
        Assert.Equal(new Size(160, 43), frame.Size);
    }

    [Fact]
    public void PopupMessageShowsOnTheWindowAndGoesAwayWhenHidden()
    {
        var display = program.Display<RegularDisplay>();
        Bitmap before = null;
        Assert.True(RunningProgram.Eventually(() => display.Message == null && Changed(before ??= program.Frame(), before = program.Frame()) == 0, Wait), "the window shows no still frame");
        int shown = 0;
        program.Sm.ShowMessage("Docking request granted", 60);
        try
        {
            Assert.True(RunningProgram.Eventually(() => display.FindMessage<PopupInformationMessage>() != null, Wait), $"no popup on the window's display: message {display.Message?.GetType().Name}, screen {display.CurrentScreen?.Name}");
            Assert.True(RunningProgram.Eventually(() => { using var f = program.Frame(); return (shown = Changed(before, f)) > 1000; }, Wait), $"the popup changed {shown} pixels");
        }
        finally
        {
            // The information popup is modal: only a hide that includes modals takes it away.
            program.Sm.HideMessage(true);
        }
        Assert.True(RunningProgram.Eventually(() => display.Message == null, Wait), "the popup stayed after HideMessage");
        int left = 0;
        Assert.True(RunningProgram.Eventually(() => { using var f = program.Frame(); return (left = Changed(before, f)) < shown / 4; }, Wait), $"{left} of {shown} pixels still differ after hiding");
    }

    [Fact]
    public void AnAlarmFallingDueShowsItsAnimationOnEveryDisplay()
    {
        try
        {
            program.Sm.AlarmManager.AddAlarm(new Alarm { Type = AlarmType.Ship, Name = "Dart", Destination = "Irkutsk", TimeUtc = DateTime.UtcNow });
            Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.FindMessage<AlarmAnimation>() != null), Wait),
                "no alarm animation on: " + string.Join(", ", Displays().Where(d => d.FindMessage<AlarmAnimation>() == null).Select(d => d.GetType().Name)));
            Assert.Empty(program.Sm.AlarmManager.Alarms);
        }
        finally
        {
            program.Sm.HideMessage(true);
        }
    }

    [Fact]
    public void HyperspaceJumpPlaysTheJumpAnimationUntilArrival()
    {
        var jump = RunningProgram.Location(null, 0);
        foreach (var key in new[] { "Docked", "StationName", "StationType", "MarketID" }) jump.Remove(key);
        try
        {
            program.AppendJournal(new JObject { ["event"] = "StartJump", ["JumpType"] = "Hyperspace", ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L, ["StarClass"] = "G" });
            Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.FindMessage<FSDAnimation>() != null), Wait), "no jump animation on every display");
            jump["event"] = "FSDJump";
            program.AppendJournal(jump);
            Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.FindMessage<FSDAnimation>() == null), Wait), "the jump animation stayed after arrival");
        }
        finally
        {
            program.Sm.HideMessage(true);
            // Back at the station the other tests start from.
            program.AppendJournal(RunningProgram.Location("Abraham Lincoln", 128016640L));
            RunningProgram.Eventually(() => program.Sm.StatusManager.ClosestStation?.Name == "Abraham Lincoln", Wait);
        }
    }

    [Fact]
    public void VolumeChangeShowsTheVolumePopup()
    {
        try
        {
            program.Sm.VolumeUp();
            Assert.True(RunningProgram.Eventually(() => Displays().Any(d => d.Message?.GetType().Name == "VolumeChangedAnimation"), Wait), "no volume popup");
        }
        finally
        {
            program.Sm.VolumeDown();
            program.Sm.HideMessage(true);
        }
    }

    [Fact]
    public void NewsTickerShowsTheItemsOfTheLocalRssFile()
    {
        program.Sm.SwitchScreen("News", "regular");
        try
        {
            var display = program.Display<RegularDisplay>();
            Assert.True(RunningProgram.Eventually(() => display.ActiveScreen is TickerScreen { IsActive: true }, Wait), "News was not activated");
            var tickers = (System.Collections.IEnumerable)typeof(TickerScreen).GetField("tickers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(display.ActiveScreen);
            string title = null;
            Assert.True(RunningProgram.Eventually(() => (title = tickers.Cast<RssTicker>().Select(t => t.ActiveAnimation?.Item?.Title).FirstOrDefault(t => t != null)) != null, Wait),
                "the ticker shows no item");
            Assert.Contains(title, new[] { "Tritium prices soar", "Thargoids sighted" });
        }
        finally
        {
            program.Sm.SwitchScreen("Status", "regular");
        }
    }

    [Fact]
    public void MenuMovesWithButtonsAndOpensAScreen()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        HideMessages();
        try
        {
            Press(display, CalbeliaButtons.Config); // the keyboard's menu button
            Assert.True(RunningProgram.Eventually(() => display.IsShowMenu && display.MenuScreen.ActiveMenu == display.MenuScreen.MainMenu, Wait), $"Menu opened no main menu: shown {display.IsShowMenu}, menu {display.MenuScreen.ActiveMenu?.Name}, message {display.Message?.GetType().Name}");
            Thread.Sleep(300); // the menu restores its saved place as it activates
            Assert.Equal(0, display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.Down);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == 1, Wait), "Down: " + display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.Up);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == 0, Wait), "Up: " + display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu?.Name == "Screens…", Wait), "OK opened " + display.MenuScreen.ActiveMenu?.Name);
            int gps = display.MenuScreen.ActiveMenu.Items.FindIndex(i => i.Name == "GPS");
            Assert.True(gps > 0, "the Screens menu lists no GPS");
            for (int i = 0; i < gps; i++) Press(display, CalbeliaButtons.Down);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == gps, Wait), $"at {display.MenuScreen.SelectedItemIndex}, not GPS at {gps}");
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => !display.IsShowMenu && display.ActiveScreen?.Name == "GPS", Wait), $"menu shown {display.IsShowMenu}, screen {display.ActiveScreen?.Name}");

            // Cancel closes the menu.
            Press(display, CalbeliaButtons.Config); // the keyboard's menu button
            Assert.True(RunningProgram.Eventually(() => display.IsShowMenu, Wait), "Menu did not open the menu again");
            Press(display, CalbeliaButtons.Cancel);
            Assert.True(RunningProgram.Eventually(() => !display.IsShowMenu, Wait), "Cancel stayed in " + display.MenuScreen.ActiveMenu?.Name);
        }
        finally
        {
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
            program.Sm.SwitchScreen("Status", "calbelia");
            RunningProgram.Eventually(() => display.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void MqttMenuToggleSwitchesTheMqttOption()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        bool before = program.Sm.Options.Mqtt.IsEnabled;
        try
        {
            display.IsShowMenu = true;
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.IsActive, Wait), "the menu did not open");
            Thread.Sleep(300);
            var mqtt = display.MenuScreen.MainMenu.FindMenu("MQTT…");
            display.MenuScreen.SwitchMenu(mqtt, 0);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu == mqtt && display.MenuScreen.SelectedItemIndex == 0, Wait), "the MQTT menu did not open");
            Assert.IsType<MenuToggleItem>(mqtt.Items[0]);
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => program.Sm.Options.Mqtt.IsEnabled != before, Wait), "OK on Enabled left MQTT " + before);
            // Without a broker the program warns in a modal popup, which takes the buttons until hidden.
            RunningProgram.Eventually(() => Displays().All(d => d.Message != null), 5000);
            HideMessages();
            display.IsShowMenu = true;
            display.MenuScreen.SwitchMenu(mqtt, 0);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu == mqtt && display.MenuScreen.SelectedItemIndex == 0, Wait), "the MQTT menu did not open again");
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => program.Sm.Options.Mqtt.IsEnabled == before, Wait), $"a second OK did not switch MQTT back: menu {display.MenuScreen.ActiveMenu?.Name} at {display.MenuScreen.SelectedItemIndex}, message {display.Message?.GetType().Name}");
        }
        finally
        {
            program.Sm.Options.Mqtt.IsEnabled = before;
            HideMessages();
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public void TurningEdsmUploadsOnAsksForTheKeyOnceWhenCancelClosesTheMenu()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        var memory = program.Sm.MemoryManager.Memory;
        var prompts = new List<CompanionConfirmationCodeForm>();
        try
        {
            display.IsShowMenu = true;
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.IsActive, Wait), "the menu did not open");
            Thread.Sleep(300);
            var share = display.MenuScreen.MainMenu.FindMenu("Share Game Data…");
            int edsm = share.Items.FindIndex(i => i.Name == "Upload to EDSM");
            display.MenuScreen.SwitchMenu(share, edsm);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu == share && display.MenuScreen.SelectedItemIndex == edsm, Wait), "the Share Game Data menu did not open");
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => memory.IsEDSMUploadAllowed, Wait), "OK did not turn EDSM uploads on");

            // Cancel closes the menu; the key is asked for in a dialog, answered here with a key.
            var cancel = Task.Run(() => Press(display, CalbeliaButtons.Cancel));
            CompanionConfirmationCodeForm Prompt() => program.Window.Invoke(() => Application.OpenForms.OfType<CompanionConfirmationCodeForm>().FirstOrDefault(f => f.Visible && !prompts.Contains(f)));
            while (RunningProgram.Eventually(() => Prompt() != null, prompts.Count == 0 ? Wait : 3000))
            {
                var prompt = Prompt();
                prompts.Add(prompt);
                prompt.Invoke(() => { prompt.Code = "edsm-key"; prompt.DialogResult = DialogResult.OK; });
            }
            Assert.True(cancel.Wait(Wait), "Cancel did not return");
            Assert.Single(prompts);
            Assert.Equal("edsm-key", memory.EDSMApiKey);
            Assert.False(display.IsShowMenu);
        }
        finally
        {
            memory.IsEDSMUploadAllowed = false;
            memory.EDSMApiKey = null;
            HideMessages();
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    /// <summary>
    /// A button for the colour LCD. The keyboard's presses (buttons.txt) go to the first keyboard display that takes
    /// them, which may be the mono one; Menu opens the menu on both, the others are aimed as the remote control aims them.
    /// </summary>
    private void Press(CalbeliaColorDisplay display, CalbeliaButtons button)
    {
        var lcds = new List<CalbeliaDisplay>();
        program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
        program.Sm.SimulateButton(button, "calbelia", lcds.IndexOf(display));
        Thread.Sleep(50);
    }

    private void HideMessages()
    {
        program.Sm.HideMessage(true);
        Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.Message == null), Wait), "a message stays");
    }

    private IEnumerable<Display> Displays()
    {
        var all = new List<Display>();
        program.Sm.WithDisplays(d => all.Add(d));
        return all;
    }

    private static double DarkShare(Bitmap frame)
    {
        int dark = 0;
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
                if (frame.GetPixel(x, y).GetBrightness() < 0.5f) dark++;
        return dark / (double)(frame.Width * frame.Height);
    }

    private static int Changed(Bitmap a, Bitmap b)
    {
        int n = 0;
        for (int y = 0; y < Math.Min(a.Height, b.Height); y++)
            for (int x = 0; x < Math.Min(a.Width, b.Width); x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) n++;
        return n;
    }
}
