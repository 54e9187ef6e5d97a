using System.Collections.Concurrent;
using System.Reflection;
using AudioVisualization;
using EliteG19s.GPS;
using EliteG19s.Orreries;
using EliteG19s.Screens;
using EliteG19s.Screens.AudioVisualizations;
using EliteG19s.Screens.Buttons;
using EliteG19s.Screens.Status;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Start.Tests;

/// <summary>Screens of the colour LCD fed by the running program's managers.</summary>
public partial class DesktopStartTests
{
    [Fact]
    public void GpsScreenShowsDistanceAndBearingToAWaypoint()
    {
        var lcd = program.Display<CalbeliaColorDisplay>();
        var gps = program.Sm.GPSManager;
        var updates = new ConcurrentQueue<UpdateReceivedEventArgs>();
        EventHandler<UpdateReceivedEventArgs> onUpdate = (_, e) => updates.Enqueue(e);
        Display window = null;
        program.Sm.SwitchScreen("GPS", "calbelia");
        try
        {
            Assert.True(RunningProgram.Eventually(() => lcd.ActiveScreen is GPSScreen { IsActive: true }, Wait), "GPS is not active: " + lcd.ActiveScreen?.Name);
            gps.UpdateReceived += onUpdate;
            // One degree of longitude due east along the equator.
            gps.SetSingleWaypoint(new Position("Beacon", 0, 1, 0, 0, 100));
            var status = new JObject
            {
                ["timestamp"] = DateTime.UtcNow.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["event"] = "Status",
                ["Flags"] = (long)(EliteJournalReader.Events.StatusFlags.HasLatLong | EliteJournalReader.Events.StatusFlags.InMainShip), ["Flags2"] = 0,
                ["Latitude"] = 0.0, ["Longitude"] = 0.0, ["Altitude"] = 0, ["Heading"] = 90, ["BodyName"] = "Sol Test 1", ["Balance"] = 1000,
            };
            File.WriteAllText(Path.Combine(program.JournalFolder, "Status.json"), status.ToString(Newtonsoft.Json.Formatting.None));
            UpdateReceivedEventArgs update = null;
            Assert.True(RunningProgram.Eventually(() => (update = updates.LastOrDefault(u => u.CurrentPosition.Latitude == 0 && u.CurrentPosition.Longitude == 0 && u.DistanceToNextWaypoint > 0)) != null, Wait),
                "no update toward the waypoint");
            string expected = GPSUtil.CreateDistanceText(update.DistanceToNextWaypoint), distance = null, bearing = null;
            Assert.True(RunningProgram.Eventually(() => (distance = ShownText(lcd.ActiveScreen, "distanceText")) == expected && (bearing = ShownText(lcd.ActiveScreen, "bearingText")) == "090", Wait),
                $"GPS shows distance {distance} (expected {expected}), bearing {bearing}");

            // Landed, the map toggle's choice on a window 300 to 400 px high lasts past the next update.
            window = program.Sm.OpenNewWindow(new EliteG19s.Options.RegularDisplayOptions { Width = 400, Height = 360, ActiveScreen = "GPS" }, false);
            Assert.True(RunningProgram.Eventually(() => window.ActiveScreen is GPSScreen { IsActive: true }, Wait), "the new window shows " + window.ActiveScreen?.Name);
            var screen = window.ActiveScreen;
            gps.UpdateReceived -= onUpdate; // heard again after the new screen, so an update seen here has reached it
            gps.UpdateReceived += onUpdate;
            var toggle = (InteractiveButton)screen.GetType().GetField("mapToggleButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen);
            void Move(double latitude, EliteJournalReader.Events.StatusFlags flags, Func<bool> until)
            {
                (status["Flags"], status["Latitude"], status["timestamp"]) = ((long)flags, latitude, DateTime.UtcNow.AddSeconds(1 + latitude * 1000).ToString("yyyy-MM-ddTHH:mm:ssZ"));
                File.WriteAllText(Path.Combine(program.JournalFolder, "Status.json"), status.ToString(Newtonsoft.Json.Formatting.None));
                Assert.True(RunningProgram.Eventually(() => updates.Any(u => u.CurrentPosition.Latitude == latitude) && until(), Wait), $"no update at {latitude}");
            }
            Move(0.0002, EliteJournalReader.Events.StatusFlags.HasLatLong | EliteJournalReader.Events.StatusFlags.InMainShip, () => !toggle.IsVisible);
            Move(0.0005, EliteJournalReader.Events.StatusFlags.HasLatLong | EliteJournalReader.Events.StatusFlags.Landed, () => toggle.IsVisible);
            toggle.HandleClick();
            Move(0.001, EliteJournalReader.Events.StatusFlags.HasLatLong | EliteJournalReader.Events.StatusFlags.Landed, () => true);
            Assert.True((bool)screen.GetType().GetField("showMap", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen), "the map toggle was undone by the next update");
        }
        finally
        {
            if (window != null && program.Sm.DisplayManager.RemoveDisplayFromCollection(window))
            {
                window.Stop();
                window.Dispose();
            }
            gps.UpdateReceived -= onUpdate;
            gps.ClearTrip();
            program.Sm.SwitchScreen("Status", "calbelia");
            RunningProgram.Eventually(() => lcd.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void AudioVisualizationScreenDrawsFromFftValues()
    {
        var lcd = program.Display<CalbeliaColorDisplay>();
        var fft = program.Sm.FastFourierCollector;
        program.Sm.SwitchScreen("AudioVisualization", "calbelia");
        AudioVisualizationScreen screen = null;
        int before = 0;
        try
        {
            Assert.True(RunningProgram.Eventually(() => (screen = lcd.ActiveScreen as AudioVisualizationScreen) is { IsActive: true, Options: not null }, Wait), "AudioVisualization is not active: " + lcd.ActiveScreen?.Name);
            before = screen.Options.ActivePlugin;
            screen.SelectPlugin("Equalizer");
            Assert.True(RunningProgram.Eventually(() => screen.Plugin is EqualizerPlugin, Wait), "the equalizer was not selected: " + screen.Plugin?.GetType().Name);
            // The collector raises a spectrum of FftLength / 2 magnitudes; full scale (0 dB) lifts every bar.
            var raise = (EventHandler<FftValueUpdatedEventArgs>)typeof(FastFourierCollector).GetField(nameof(FastFourierCollector.OnFftValueUpdated), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fft);
            var loud = Enumerable.Repeat(1f, fft.FftLength / 2).ToArray();
            var bars = typeof(EqualizerPlugin).GetField("currentBarValues", BindingFlags.Instance | BindingFlags.NonPublic);
            float[] drawn = null;
            string Bars() => drawn == null ? "none" : string.Join(" ", drawn.Select(v => v.ToString("F2")));
            // Silence first: the bars the screen draws fall; then the loud spectrum lifts them all.
            Assert.True(RunningProgram.Eventually(() => { raise(fft, new FftValueUpdatedEventArgs(new float[loud.Length], false)); drawn = (float[])bars.GetValue(screen.Plugin); return drawn.Max() < 0.05f; }, Wait),
                "the drawn bars did not fall on silence: " + Bars());
            Assert.True(RunningProgram.Eventually(() => { raise(fft, new FftValueUpdatedEventArgs(loud, false)); drawn = (float[])bars.GetValue(screen.Plugin); return drawn.Min() > 0.3f; }, Wait),
                "the drawn bars did not rise: " + Bars());
        }
        finally
        {
            if (screen?.Options != null) screen.Options.ActivePlugin = before;
            program.Sm.SwitchScreen("Status", "calbelia");
            RunningProgram.Eventually(() => lcd.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void AudioVisualizationDetectsEveryBeatWhileMusicPlays()
    {
        var lcd = program.Display<CalbeliaColorDisplay>();
        var fft = program.Sm.FastFourierCollector;
        program.Sm.SwitchScreen("AudioVisualization", "calbelia");
        AudioVisualizationScreen screen = null;
        BeatDetectionManager beats = null;
        int before = 0, count = 0;
        EventHandler<BeatDetectedEventArgs> onBeat = (_, _) => Interlocked.Increment(ref count);
        try
        {
            Assert.True(RunningProgram.Eventually(() => (screen = lcd.ActiveScreen as AudioVisualizationScreen) is { IsActive: true, Options: not null }, Wait), "AudioVisualization is not active: " + lcd.ActiveScreen?.Name);
            before = screen.Options.ActivePlugin;
            screen.SelectPlugin("Starfield");
            Assert.True(RunningProgram.Eventually(() => screen.Plugin is StarfieldPlugin, Wait), "the starfield was not selected: " + screen.Plugin?.GetType().Name);
            var raise = (EventHandler<FftValueUpdatedEventArgs>)typeof(FastFourierCollector).GetField(nameof(FastFourierCollector.OnFftValueUpdated), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fft);
            beats = (BeatDetectionManager)typeof(CoverArtPlugin).GetProperty("BeatDetection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen.Plugin);
            beats.BeatDetected += onBeat;
            // Three full-scale hits, each after half a second of silence: every hit is a beat.
            for (int hit = 0; hit < 3; hit++)
            {
                for (int i = 0; i < 25; i++)
                {
                    raise(fft, new FftValueUpdatedEventArgs(new float[fft.FftLength / 2], false));
                    Thread.Sleep(20);
                }
                raise(fft, new FftValueUpdatedEventArgs(Enumerable.Repeat(1f, fft.FftLength / 2).ToArray(), false));
            }
            Assert.Equal(3, count);
        }
        finally
        {
            if (beats != null) beats.BeatDetected -= onBeat;
            if (screen?.Options != null) screen.Options.ActivePlugin = before;
            program.Sm.SwitchScreen("Status", "calbelia");
            RunningProgram.Eventually(() => lcd.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void LargeStatusMarketPanelPagesThroughCommodities()
    {
        var status = program.Sm.StatusManager;
        program.WriteStatus(EliteJournalReader.Events.StatusFlags.Docked);
        Assert.True(RunningProgram.Eventually(() => status.IsDocked && status.ClosestStation != null, Wait), "not docked: " + program.Where());
        // The game's Market.json for the station docked at: one commodity on sale, one in demand.
        var market = new JObject
        {
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["event"] = "Market", ["MarketID"] = status.ClosestStation.Id,
            ["StationName"] = status.ClosestStation.Name, ["StarSystem"] = "Sol",
            ["Items"] = new JArray(
                new JObject { ["id"] = 128049202, ["Name"] = "$hydrogenfuel_name;", ["Name_Localised"] = "Hydrogen Fuel", ["BuyPrice"] = 80, ["SellPrice"] = 75, ["Stock"] = 500, ["Demand"] = 0 },
                new JObject { ["id"] = 128049166, ["Name"] = "$water_name;", ["Name_Localised"] = "Water", ["BuyPrice"] = 0, ["SellPrice"] = 420, ["Stock"] = 0, ["Demand"] = 900 }),
        };
        File.WriteAllText(Path.Combine(program.JournalFolder, "Market.json"), market.ToString());
        var display = program.Sm.OpenNewWindow(new EliteG19s.Options.RegularDisplayOptions { Width = 640, Height = 480, ActiveScreen = "LargeStatus" }, false);
        try
        {
            LargeStatusScreen screen = null;
            Assert.True(RunningProgram.Eventually(() => (screen = display.ActiveScreen as LargeStatusScreen) is { IsActive: true }, Wait), "LargeStatus is not active: " + display.ActiveScreen?.Name);
            status.EnsureCurrentSystemMarketDataAtGoLive().Wait();
            var scene = typeof(LargeStatusScreen).GetField("marketPanelScene", BindingFlags.Instance | BindingFlags.NonPublic);
            var card = typeof(LargeStatusScreen).GetField("marketPanelLayoutCard", BindingFlags.Instance | BindingFlags.NonPublic);
            LargeStatusMarketPanelScene Panel() => (LargeStatusMarketPanelScene)scene.GetValue(screen);
            string[] Shown() => ((MarketCommodityGridPageScene)Panel().SelectedPageScene).Opportunities.Select(o => o.CommodityName).ToArray();
            // Without cargo the panel opens on what can be bought, then pages to what sells.
            Assert.True(RunningProgram.Eventually(() => Panel()?.NavigationPages.Count == 2, Wait), $"the market panel has no pages (station commodities: {status.ClosestStation.Market?.Commodities?.Count})");
            Assert.Equal(MarketPageKind.TopBuy, Panel().SelectedPage?.Kind);
            Assert.Equal(new[] { "Hydrogen Fuel" }, Shown());
            // Buttons 1 and 2 select a panel, 3 and 4 page the selected one: select the market panel and page on.
            for (int i = 0; i < 5 && screen.SelectedPanel != ((LayoutCard)card.GetValue(screen)).Card; i++)
                display.OnButton(new CalbeliaButtonEventArgs { Button = Calbelia.CalbeliaButtons.Button2 });
            display.OnButton(new CalbeliaButtonEventArgs { Button = Calbelia.CalbeliaButtons.Button4 });
            Assert.True(RunningProgram.Eventually(() => Panel().SelectedPage?.Kind == MarketPageKind.TopSell, Wait), "the panel did not page: " + Panel().SelectedPage);
            Assert.Equal(new[] { "Water" }, Shown());
            Assert.StartsWith("Selling", LargeStatusMarketPanelScene.GetPageTitle(Panel().SelectedPage.Value, Panel().State));
        }
        finally
        {
            program.Sm.RemoveDisplay(display).Wait();
            // The Status screen scrolls the prices of a station with market data: take them away for the tests that want a still window.
            File.Delete(Path.Combine(program.JournalFolder, "Market.json"));
            status.ClosestStation.Market = null;
            status.NotifyMarketUpdate(true);
        }
    }

    [Fact]
    public void MarketCardGridFollowsNewLayoutBounds()
    {
        var geometry = new MarketGridGeometry(new SharpDX.RectangleF(0, 0, 800, 200), new SharpDX.RectangleF(10, 40, 780, 130));
        using var scene = new MarketCommodityGridPageScene(null, new MarketPage(MarketPageKind.TopBuy), new MarketCommoditySnapshot[4], geometry);
        ((ILayoutBoundsAware)scene).SetLayoutBounds(new SharpDX.RectangleF(0, 0, 400, 200));
        Assert.NotEmpty(scene.CardBounds);
        Assert.All(scene.CardBounds, b => Assert.True(b.Left >= 10 && b.Right <= 390, b.ToString()));
    }

    [Fact]
    public void OrreryScreenShowsTheScannedStarAndPlanetOfTheCurrentSystem()
    {
        var lcd = program.Display<CalbeliaColorDisplay>();
        Assert.True(RunningProgram.Eventually(() => program.Sm.StatusManager.CurrentSystem?.Id64 == 10477373803L, Wait), "not in Sol: " + program.Where());
        // The game's detailed scans of the arrival star and a planet orbiting it, in the current system.
        JObject Scan(int id, string name, double distance, JArray parents, double axis, double period, double radius, string key, string type) => new()
        {
            ["event"] = "Scan", ["ScanType"] = "Detailed", ["BodyName"] = name, ["BodyID"] = id, ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L,
            ["DistanceFromArrivalLS"] = distance, ["Parents"] = parents, ["SemiMajorAxis"] = axis, ["OrbitalPeriod"] = period, ["Eccentricity"] = 0.0,
            ["OrbitalInclination"] = 0.0, ["Periapsis"] = 0.0, ["MeanAnomaly"] = 0.0, ["AscendingNode"] = 0.0, ["Radius"] = radius, ["RotationPeriod"] = 86400.0, [key] = type,
        };
        var star = Scan(0, "Sol", 0, null, 0, 0, 695700000.0, "StarType", "G");
        star.Merge(new JObject { ["Subclass"] = 2, ["StellarMass"] = 1.0, ["Luminosity"] = "V", ["SurfaceTemperature"] = 5778.0, ["AbsoluteMagnitude"] = 4.83, ["Age_MY"] = 4600 });
        star.Remove("Parents");
        var planet = Scan(1, "Mercury", 193.0, new JArray(new JObject { ["Star"] = 0 }), 57909050000.0, 7600521.6, 2439700.0, "PlanetClass", "Metal rich body");
        planet.Merge(new JObject { ["MassEM"] = 0.055, ["SurfaceGravity"] = 3.7, ["SurfaceTemperature"] = 440.0, ["Landable"] = true, ["TerraformState"] = "", ["Atmosphere"] = "" });
        program.Sm.SwitchScreen("Orrery", "calbelia");
        var drawn = typeof(OrreryScreen).GetField("bodiesDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
        OrreryScreen screen = null;
        IEnumerable<string> Shown() => ((Dictionary<string, OrreryDrawBody>)drawn.GetValue(screen))?.Keys ?? Enumerable.Empty<string>();
        try
        {
            Assert.True(RunningProgram.Eventually(() => (screen = lcd.ActiveScreen as OrreryScreen) is { IsActive: true }, Wait), "Orrery is not active: " + lcd.ActiveScreen?.Name);
            program.AppendJournal(star, planet);
            Assert.True(RunningProgram.Eventually(() => Shown().Contains("Sol") && Shown().Contains("Mercury"), Wait),
                $"the orrery draws [{string.Join(", ", Shown())}]; the system has [{string.Join(", ", program.Sm.StatusManager.CurrentSystem.Bodies.Select(b => b.Name))}]");
            // The LCD's frame shows the star's yellow disc.
            Bitmap frame = null;
            int yellow = 0;
            Assert.True(RunningProgram.Eventually(() => (frame = program.LcdFrame("color.png")) != null && (yellow = Enumerable.Range(0, frame.Width * frame.Height)
                .Select(i => frame.GetPixel(i % frame.Width, i / frame.Width)).Count(c => c.R > 200 && c.G > 150 && c.B < 120)) > 2000, Wait), $"color.png has {yellow} yellow pixels");
        }
        finally
        {
            program.Sm.SwitchScreen("Status", "calbelia");
            RunningProgram.Eventually(() => lcd.ActiveScreen?.Name == "Status", Wait);
        }
    }

    [Fact]
    public void StatusScreenTickerShowsTheOrganicSampleCountProgressing()
    {
        var status = program.Sm.StatusManager;
        Assert.True(RunningProgram.Eventually(() => status.CurrentSystem?.Id64 == 10477373803L, Wait), "not in Sol: " + program.Where());
        // The exobiology panel sits under the Status stack of displays taller than 270 px.
        var display = program.Sm.OpenNewWindow(new EliteG19s.Options.RegularDisplayOptions { Width = 320, Height = 480, ActiveScreen = "Status" }, false);
        JObject Organic(string type) => new()
        {
            ["event"] = "ScanOrganic", ["ScanType"] = type, ["Genus"] = "$Codex_Ent_Tussocks_Genus_Name;", ["Genus_Localised"] = "Tussock",
            ["Species"] = "$Codex_Ent_Tussocks_07_Name;", ["Species_Localised"] = "Tussock Catena", ["Variant"] = "$Codex_Ent_Tussocks_07_F_Name;",
            ["Variant_Localised"] = "Tussock Catena - Yellow", ["SystemAddress"] = 10477373803L, ["Body"] = 3,
        };
        string shown = null;
        bool Shows(string text) => RunningProgram.Eventually(() => (shown = display.ActiveScreen is StatusScreen screen && screen.FindAnimation<ExobiologyInfoAnimation>().FirstOrDefault() is { } panel
            ? (string)panel.Scenes[0].GetType().GetField("shownText", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel.Scenes[0]) : null)?.Contains(text) == true, Wait);
        try
        {
            Assert.True(RunningProgram.Eventually(() => display.ActiveScreen is StatusScreen { IsActive: true }, Wait), "Status is not active: " + display.ActiveScreen?.Name);
            program.AppendJournal(Organic("Log"));
            Assert.True(Shows("Tussock Catena - Yellow 1/3"), "the exobiology ticker shows: " + shown);
            program.AppendJournal(Organic("Sample"));
            Assert.True(Shows("Tussock Catena - Yellow 2/3"), "the exobiology ticker shows: " + shown);
        }
        finally
        {
            program.Sm.RemoveDisplay(display).Wait();
            status.Exobiology.Reset(status.Exobiology.SystemAddress, status.Exobiology.SystemName);
        }
    }

    [Fact]
    public void StatusScreenLabelsTheSystemsAllegiance()
    {
        var lcd = program.Display<CalbeliaColorDisplay>();
        EDDBInfo.Models.Spansh.Station station = null;
        Assert.True(RunningProgram.Eventually(() => (station = program.Sm.StatusManager.ClosestStation) != null, Wait), "not docked: " + program.Where());
        string shown = null;
        try
        {
            // Undocked, the Status screen shows the system's information.
            program.WriteStatus(0);
            program.AppendJournal(new JObject { ["event"] = "Undocked", ["StationName"] = station.Name, ["StationType"] = "Orbis", ["MarketID"] = station.Id });
            Assert.True(RunningProgram.Eventually(() => (shown = lcd.ActiveScreen is StatusScreen screen && screen.FindAnimation<SystemInfoAnimation>().FirstOrDefault() is { } info
                ? ShownText(info.Scenes[0], "infoLayout") : null) != null, Wait), "the Status screen shows no system information: " + program.Where());
            Assert.Equal("Allegiance: Federation", shown);
        }
        finally
        {
            program.WriteStatus(EliteJournalReader.Events.StatusFlags.Docked);
            program.AppendJournal(RunningProgram.Location(station.Name, station.Id));
            RunningProgram.Eventually(() => program.Sm.StatusManager.IsDocked && program.Sm.StatusManager.ClosestStation?.Name == station.Name, Wait);
            Thread.Sleep(1000); // the screens take the last position update before the next test opens its window
        }
    }

    /// <summary>The text a screen's DisplayText field holds (the text layout keeps it).</summary>
    private static string ShownText(object screen, string field)
    {
        var text = (DisplayText)screen.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen);
        var layout = text?.Layout;
        return layout == null ? null : (string)layout.GetType().GetField("text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(layout);
    }
}
