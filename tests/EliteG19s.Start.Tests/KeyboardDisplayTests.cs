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
        bool pauseOnJump = program.Sm.Options.Music.PauseOnJump;
        program.Sm.Options.Music.PauseOnJump = true;
        try
        {
            program.AppendJournal(new JObject { ["event"] = "StartJump", ["JumpType"] = "Hyperspace", ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L, ["StarClass"] = "G" });
            Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.FindMessage<FSDAnimation>() != null), Wait), "no jump animation on every display");
            jump["event"] = "FSDJump";
            program.AppendJournal(jump);
            Assert.True(RunningProgram.Eventually(() => Displays().All(d => d.FindMessage<FSDAnimation>() == null), Wait), "the jump animation stayed after arrival");
            // Its LED fade ends by giving the keyboard's LEDs back to the LED timer.
            var timerEnabled = typeof(CalbeliaManager).GetField("timerEnabled", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(RunningProgram.Eventually(() => (bool)timerEnabled.GetValue(program.Sm.CalbeliaManager), Wait), "the LED timer stayed off after the jump");
            // Ending by itself, it releases the music pause the jump took.
            var pauses = (Dictionary<AudioPauseReason, int>)typeof(AudioProvider).GetField("activePauseReasons", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.True(RunningProgram.Eventually(() => !pauses.ContainsKey(AudioPauseReason.FSDJump), Wait), "the jump's music pause was never released");
        }
        finally
        {
            program.Sm.Options.Music.PauseOnJump = pauseOnJump;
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
            Press(display, CalbeliaButtons.Menu);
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
            Press(display, CalbeliaButtons.Menu);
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
    public void MenuButtonOpensTheMenuAndPicksAPromptsHighlightedOption()
    {
        var color = program.Display<CalbeliaColorDisplay>();
        HideMessages();
        try
        {
            // The remote control's menu button opens the menu.
            program.Sm._remoteControl.ButtonMenu(null, 0);
            Assert.True(RunningProgram.Eventually(() => color.IsShowMenu, Wait), "the remote's Menu did not open the menu");
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);

            // The keyboard's Menu button picks the highlighted option of a prompt.
            var answer = program.Sm.PopupManager.Ask(color, "Question", "Which one?", ["First", "Second"], 60, false, null);
            Assert.True(RunningProgram.Eventually(() => color.FindMessage<InteractiveMessage>() != null, Wait), "no prompt");
            KeyboardPress("Right", "Right", "Menu");
            Assert.True(answer.Wait(Wait), "the prompt stayed");
            Assert.Equal("Second", answer.Result);
        }
        finally
        {
            HideMessages();
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public void DropdownSelectAnswersWithTheHighlightedOption()
    {
        var color = program.Display<CalbeliaColorDisplay>();
        HideMessages();
        try
        {
            var answer = program.Sm.PopupManager.Ask(color, "Question", "Which one?", ["First", "Second"], 60, true, null);
            Assert.True(RunningProgram.Eventually(() => color.FindMessage<InteractiveMessage>() != null, Wait), "no prompt");
            KeyboardPress("Right", "Right");
            // The Select button sits at the bottom left of the prompt.
            color.FindMessage<InteractiveMessage>().HandleMouseClick(15, color.Height - 45);
            Assert.True(answer.Wait(Wait), "the prompt stayed");
            Assert.Equal("Second", answer.Result);
        }
        finally
        {
            HideMessages();
        }
    }

    [Fact]
    public void MonoButtonsMoveTheMonoMenu()
    {
        var color = program.Display<CalbeliaColorDisplay>();
        var mono = program.Display<CalbeliaMonoDisplay>();
        HideMessages();
        try
        {
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = true);
            Assert.True(RunningProgram.Eventually(() => color.MenuScreen.IsActive && mono.MenuScreen.IsActive, Wait), "the menus did not open");
            Thread.Sleep(300); // the menus restore their saved places as they activate
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.MenuScreen.SwitchMenu(d.MenuScreen.MainMenu, 0));
            KeyboardPress("Mono1"); // Down under the mono LCD
            Assert.True(RunningProgram.Eventually(() => mono.MenuScreen.SelectedItemIndex == 1, Wait), "mono menu at " + mono.MenuScreen.SelectedItemIndex);
            Assert.Equal(0, color.MenuScreen.SelectedItemIndex);
        }
        finally
        {
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public void MonoLcdRecreatedWithItsMenuShownComesBackOnTheScreenBehindTheMenu()
    {
        var mono = program.Display<CalbeliaMonoDisplay>();
        var lcds = new List<CalbeliaDisplay>();
        program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
        CalbeliaMonoDisplay recreated = null;
        HideMessages();
        try
        {
            program.Sm.SwitchScreen("GPS", "calbelia", lcds.IndexOf(mono));
            Assert.True(RunningProgram.Eventually(() => mono.ActiveScreen?.Name == "GPS", Wait), "GPS is not active: " + mono.ActiveScreen?.Name);
            mono.IsShowMenu = true;
            Assert.True(RunningProgram.Eventually(() => mono.MenuScreen.IsActive, Wait), "the menu did not open");
            program.Sm.RecreateDisplay(mono);
            Assert.True(RunningProgram.Eventually(() => (recreated = program.Display<CalbeliaMonoDisplay>()) != mono && recreated?.ActiveScreen?.Name == "GPS", Wait),
                "the recreated mono LCD shows " + recreated?.ActiveScreen?.Name);
        }
        finally
        {
            var shown = program.Display<CalbeliaMonoDisplay>();
            lcds.Clear();
            program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
            program.Sm.SwitchScreen("Status", "calbelia", lcds.IndexOf(shown));
            RunningProgram.Eventually(() => !shown.IsShowMenu && shown.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void WhatsNewShowsTheNotesOnTheLcdsAndTheHeaderTourOnTheWindow()
    {
        var lcds = new List<CalbeliaDisplay>();
        program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
        var window = program.Display<RegularDisplay>();
        var steps = typeof(GuidedWhatsNewScreen).GetField("steps", BindingFlags.Instance | BindingFlags.NonPublic);
        int Steps() => window.ActiveScreen is GuidedWhatsNewScreen screen ? ((System.Collections.IList)steps.GetValue(screen)).Count : -1;
        try
        {
            // The keyboard's LCDs scroll the notes: orange text under the colour header, dark text on the mono panel.
            foreach (var (lcd, file) in new[] { ((CalbeliaDisplay)program.Display<CalbeliaColorDisplay>(), "color.png"), (program.Display<CalbeliaMonoDisplay>(), "mono.png") })
            {
                program.Sm.SwitchScreen("WhatsNew", "calbelia", lcds.IndexOf(lcd));
                Assert.True(RunningProgram.Eventually(() => lcd.ActiveScreen?.Name == "WhatsNew", Wait), "What's New not active on " + file);
                Thread.Sleep(500);
                File.Delete(Path.Combine(program.KeyboardFolder, file)); // a frame drawn from here on
                Bitmap frame = null;
                Assert.True(RunningProgram.Eventually(() => (frame = program.LcdFrame(file)) != null
                    && (lcd.IsMono ? DarkShare(frame) > 0.003 : RunningProgram.OrangeTextWidth(frame, 60, 210) > 0), Wait), "no notes on " + file);
            }

            // The window tours its header as after the settings wizard, then scrolls the notes once the tour is skipped.
            typeof(ScreenManager).GetField("guidedTourPending", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(program.Sm, true);
            program.Sm.SwitchScreen("WhatsNew", "regular");
            Assert.True(RunningProgram.Eventually(() => Steps() == 3, Wait), $"the tour has {Steps()} steps on {window.ActiveScreen?.Name}");
            window.OnButton(new CalbeliaButtonEventArgs { Button = CalbeliaButtons.Cancel });
            Assert.True(RunningProgram.Eventually(() => Steps() == 0 && window.ActiveScreen is GuidedWhatsNewScreen { AnimationCount: > 0 }, Wait), "no notes after the tour: " + window.ActiveScreen?.Name);
        }
        finally
        {
            program.Sm.SwitchScreen("Status");
            RunningProgram.Eventually(() => Displays().All(d => d.ActiveScreen?.Name == "Status"), Wait);
        }
    }

    [Fact]
    public void MonoNewsItemOpenedWithOkGoesBackToItsTickerWhenReadAndOnOk()
    {
        var mono = program.Display<CalbeliaMonoDisplay>();
        var lcds = new List<CalbeliaDisplay>();
        program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
        const string ticker = MonoScreens.RssTickerScreen.NAME_PREFIX + "Local";
        var items = typeof(MonoScreens.RssTickerScreen).GetField("ticker", BindingFlags.Instance | BindingFlags.NonPublic);
        try
        {
            for (int read = 0; read < 2; read++)
            {
                program.Sm.SwitchScreen(ticker, "calbelia", lcds.IndexOf(mono));
                Assert.True(RunningProgram.Eventually(() => mono.ActiveScreen?.Name == ticker && ((ITicker)items.GetValue(mono.ActiveScreen)).ActiveAnimation != null, Wait),
                    "the ticker shows no item: " + mono.ActiveScreen?.Name);
                Press(mono, CalbeliaButtons.Ok);
                Assert.True(RunningProgram.Eventually(() => mono.ActiveScreen?.Name == "RssItem", Wait), "Ok opened no item");
                // First the reader goes back by itself once the item is read, then on Ok.
                if (read == 1) Press(mono, CalbeliaButtons.Ok);
                Assert.True(RunningProgram.Eventually(() => mono.ActiveScreen?.Name == ticker, 60000), $"the item stayed open (pass {read}): " + mono.ActiveScreen?.Name);
            }
        }
        finally
        {
            program.Sm.SwitchScreen("Status", "calbelia", lcds.IndexOf(mono));
            RunningProgram.Eventually(() => mono.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void ColorNewsArticleOpenedWithOkGoesBackToNewsWhenItsPartsAreSpoken()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        var lcds = new List<CalbeliaDisplay>();
        program.Sm.WithDisplays<CalbeliaDisplay>(lcds.Add);
        var tickers = typeof(TickerScreen).GetField("tickers", BindingFlags.Instance | BindingFlags.NonPublic);
        int ends = 0;
        EventHandler<SpaceTrafficControl.SpeechEventArgs> counted = (_, _) => Interlocked.Increment(ref ends);
        program.Sm.SpaceTrafficManager.OnSpeechEnd += counted;
        try
        {
            program.Sm.SwitchScreen("News", "calbelia", lcds.IndexOf(display));
            Assert.True(RunningProgram.Eventually(() => display.ActiveScreen is TickerScreen { IsActive: true } news
                && ((System.Collections.IEnumerable)tickers.GetValue(news)).Cast<RssTicker>().Any(t => t.ActiveAnimation != null), Wait),
                "the ticker shows no item: " + display.ActiveScreen?.Name);
            Press(display, CalbeliaButtons.Ok);
            Assert.True(RunningProgram.Eventually(() => display.ActiveScreen?.Name == "RssItem", Wait), "Ok opened no article");
            // The article is spoken in parts (title, then text); the reader goes back once the last has ended.
            Assert.True(RunningProgram.Eventually(() => display.ActiveScreen?.Name == "News", 90000), $"the article stayed open after {ends} spoken parts");
            Assert.True(ends >= 2, $"{ends} spoken parts");
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechEnd -= counted;
            program.Sm.SwitchScreen("Status", "calbelia", lcds.IndexOf(display));
            RunningProgram.Eventually(() => display.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void KeyboardAmbilightFromTheMenuLightsTheKeysWithTheScreensColours()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        string leds = null;
        try
        {
            OpenMenu(display, "Lighting…", "Keyboard Ambilight");
            Press(display, CalbeliaButtons.OK);
            // The keys take the sampled screen's colours: the window's corner of the X screen is not black.
            Assert.True(RunningProgram.Eventually(() => (leds = Leds())?.Contains("bitmap") == true
                && leds.Substring(leds.IndexOf("bitmap")).Split(' ', '\n').Any(key => key.Trim().Length == 6 && key.Trim() != "000000"), Wait), "no ambilight bitmap in leds.txt: " + leds);
        }
        finally
        {
            program.Sm.Options.CalbeliaSettings.Ambilight = false;
            program.Sm.CheckAmbilight();
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public void AmbilightRequestedAgainDuringASlowUpdateKeepsSampling()
    {
        using var provider = new AmbilightProvider(50);
        using var entered = new ManualResetEventSlim();
        int updates = 0;
        // The first update outlasts the one second that Release waits for the loop.
        provider.Update += (_, _) => { if (Interlocked.Increment(ref updates) == 1) { entered.Set(); Thread.Sleep(1500); } };
        provider.Request();
        Assert.True(entered.Wait(Wait), "no first update");
        provider.Release();
        provider.Request();
        Thread.Sleep(2000);
        int seen = Volatile.Read(ref updates);
        Assert.True(RunningProgram.Eventually(() => Volatile.Read(ref updates) > seen + 2, Wait), $"the restarted loop stopped after {seen} updates");
        Assert.True(provider.IsRunning);
        provider.Release();
    }

    /// <summary>
    /// Named to run (by name) after the window's journal test, which a docked Status.json would hold up.
    /// </summary>
    [Fact]
    public void GameInDangerFlashesTheKeyboardWithTheLightBridgeOptionOnAndNoBridge()
    {
        Assert.True(program.Sm.Options.PhilipsHue.IsEnabled);
        // The keyboard zone's colours in turn: flashing shows one colour, another, then the first again.
        var shown = new List<string>();
        bool Alternates()
        {
            string keyboard = Leds()?.Split('\n').FirstOrDefault(l => l.StartsWith("keyboard"));
            if (keyboard != null && keyboard != shown.LastOrDefault()) shown.Add(keyboard);
            return Enumerable.Range(2, Math.Max(0, shown.Count - 2)).Any(i => shown[i] == shown[i - 2]);
        }
        try
        {
            program.WriteStatus(EliteJournalReader.Events.StatusFlags.InDanger | EliteJournalReader.Events.StatusFlags.Docked);
            Assert.True(RunningProgram.Eventually(Alternates, Wait), "the keyboard did not flash: " + string.Join(" | ", shown));
        }
        finally
        {
            program.WriteStatus(EliteJournalReader.Events.StatusFlags.Docked);
            RunningProgram.Eventually(() => program.Sm.CalbeliaManager.CanLedColorBeSet, Wait);
        }
    }

    [Fact]
    public async Task AudiobooksMenuListsTheBooksByAuthorAndPlaysTheChosenOne()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        string folder = program.Sm.Options.Music.AudiobookFolder;
        string chapter = Path.Combine(program.Root, "audiobooks", "Jane Austen", "Pride and Prejudice", "01.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(chapter));
        File.WriteAllBytes(chapter, await program.Sm.TTSManager.SpeakAsync("<speak version=\"1.0\" xml:lang=\"en-GB\"><voice name=\"en-GB-RyanNeural\">It is a truth universally acknowledged.</voice></speak>"));
        program.Sm.Options.Music.AudiobookFolder = Path.Combine(program.Root, "audiobooks");
        try
        {
            OpenMenu(display, "Audiobooks…");
            Assert.True(RunningProgram.Eventually(() => Shown(display) == "Jane Austen", Wait), "shown: " + Shown(display));
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu?.Name == "Jane Austen" && Shown(display) == "Pride and Prejudice", Wait), "shown: " + Shown(display));
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => program.Sm.MusicPlayer.CurrentPath == chapter, Wait), "playing: " + program.Sm.MusicPlayer.CurrentPath);
        }
        finally
        {
            await program.Sm.MusicPlayer.Stop();
            program.Sm.Options.Music.AudiobookFolder = folder;
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public void ADynamicMenuShowsItsLoadedItemsOnEachFirstOpen()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        try
        {
            for (int i = 0; i < 10; i++)
            {
                OpenMenu(display, () => new DynamicMenu { Name = "Radio…", CreateItems = () => Task.FromResult(new List<MenuNode> { new EliteG19s.Menus.MenuItem { Name = "Loopback FM" } }) });
                Assert.True(RunningProgram.Eventually(() => Shown(display) == "Loopback FM", 2000), $"open {i} shows {Shown(display)}");
            }
        }
        finally
        {
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    [Fact]
    public async Task StationVoicesVoiceOpensItsListOnOkAndUpDownMoveOn()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        var overrides = program.Sm.Options.SpaceTrafficControlOptions.StationVoiceOverrides ??= new Dictionary<string, string>();
        const string key = "station:Abraham Lincoln|system-name:Sol";
        overrides[key] = (await program.Sm.TTSManager.GetVoices()).First().ShortName;
        try
        {
            OpenMenu(display, "Station Voices…");
            Assert.True(RunningProgram.Eventually(() => Shown(display).StartsWith("Manual Overrides (1)"), Wait), "shown: " + Shown(display));
            Press(display, CalbeliaButtons.OK);
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu?.Name == "Abraham Lincoln - Sol", Wait), "opened " + display.MenuScreen.ActiveMenu?.Name);
            Press(display, CalbeliaButtons.Down);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == 1, Wait), "Down to Voice: " + display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.Down);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == 2, Wait), "Down left not Voice: " + display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.Up);
            Assert.True(RunningProgram.Eventually(() => display.MenuScreen.SelectedItemIndex == 1, Wait), "Up: " + display.MenuScreen.SelectedItemIndex);
            Press(display, CalbeliaButtons.OK);
            Assert.True(RunningProgram.Eventually(() => display.Message is InteractiveMessage, Wait), "OK on Voice showed " + display.Message?.GetType().Name);
        }
        finally
        {
            overrides.Remove(key);
            HideMessages();
            program.Sm.WithDisplays<CalbeliaDisplay>(d => d.IsShowMenu = false);
        }
    }

    private static void OpenMenu(CalbeliaColorDisplay display, string name, string item = null) => OpenMenu(display, () => display.MenuScreen.MainMenu.FindMenu(name), item);

    /// <summary>Opens the menu on the display and switches to the given menu, its item selected (else the first).</summary>
    private static void OpenMenu(CalbeliaColorDisplay display, Func<EliteG19s.Menus.Menu> menu, string item = null)
    {
        display.IsShowMenu = true;
        Assert.True(RunningProgram.Eventually(() => display.MenuScreen.IsActive && display.MenuScreen.MainMenu != null, Wait), "the menu did not open");
        Thread.Sleep(300); // the menu restores its saved place as it activates
        var shown = menu();
        int index = item == null ? 0 : shown.Items.FindIndex(i => i.Name == item);
        display.MenuScreen.SwitchMenu(shown, index);
        Assert.True(RunningProgram.Eventually(() => display.MenuScreen.ActiveMenu == shown && display.MenuScreen.SelectedItemIndex == index, Wait), shown.Name + " did not open");
    }

    /// <summary>The labels of the menu's items on the screen.</summary>
    private static string Shown(CalbeliaColorDisplay display) => string.Join(", ", ((ISelectorScreen)display.MenuScreen).MenuCommands?.Select(c => c.Label) ?? []);

    [Fact]
    public void TurningEdsmUploadsOnAsksForTheKeyOnceWhenCancelClosesTheMenu()
    {
        var display = program.Display<CalbeliaColorDisplay>();
        var memory = program.Sm.MemoryManager.Memory;
        var prompts = new List<CompanionConfirmationCodeForm>();
        try
        {
            OpenMenu(display, "Share Game Data…", "Upload to EDSM");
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

    /// <summary>Presses of the keyboard's soft buttons, through the keyboard stand-in's buttons.txt.</summary>
    private void KeyboardPress(params string[] buttons)
    {
        File.AppendAllLines(Path.Combine(program.KeyboardFolder, "buttons.txt"), buttons);
        Thread.Sleep(500);
    }

    /// <summary>
    /// A button for a keyboard LCD, aimed as the remote control aims it.
    /// </summary>
    private void Press(CalbeliaDisplay display, CalbeliaButtons button)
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

    private string Leds()
    {
        try
        {
            using var file = new FileStream(Path.Combine(program.KeyboardFolder, "leds.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(file).ReadToEnd();
        }
        catch (IOException)
        {
            return null;
        }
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
