extern alias plugin;
using EliteG19s.Memories;
using Newtonsoft.Json.Linq;
using Xunit;
using Proxy = plugin::EliteG19s.VoiceAttack.RemoteControlProxy;

// The running program is one per process (its pipe name is fixed); the tests around it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EliteG19s.Core.Tests;

// The game writes its journal into the folder the program follows.
[Collection(ProgramCollection.Name)]
public class JournalTests(ProgramFixture program)
{
    private StatusManager Status => program.Sm.StatusManager;

    [Fact]
    public void JournalBacklogThenJumpAndDockingWrittenByTheGameAreFollowed()
    {
        Assert.True(ProgramFixture.Eventually(() => Status.Commander?.Name == "Jameson" && Status.ShipIdentification == "DA-01" && Status.Location?.SystemName == "Sol"),
            $"{Status.Commander?.Name} {Status.ShipIdentification} {Status.Location?.SystemName}");
        var positions = new List<PositionUpdatedEventArgs>();
        EventHandler<PositionUpdatedEventArgs> onPosition = (_, e) => { lock (positions) positions.Add(e); };
        Status.OnPositionUpdated += onPosition;
        try
        {
            program.AppendJournal(
                new JObject { ["event"] = "FSDJump", ["StarSystem"] = "Alpha Centauri", ["SystemAddress"] = 1458376315610L, ["StarPos"] = new JArray(3.03125, -0.09375, 3.15625), ["JumpDist"] = 4.38, ["FuelUsed"] = 0.1, ["FuelLevel"] = 1.9 },
                new JObject { ["event"] = "Docked", ["StationName"] = "Hutton Orbital", ["StationType"] = "Outpost", ["StarSystem"] = "Alpha Centauri", ["SystemAddress"] = 1458376315610L,
                    ["MarketID"] = 128000000L, ["StationFaction"] = new JObject { ["Name"] = "Alpha Centauri Council" }, ["StationGovernment"] = "$government_Democracy;",
                    ["StationEconomy"] = "$economy_Industrial;", ["StationServices"] = new JArray("dock", "refuel"), ["DistFromStarLS"] = 6784240.0 });

            Assert.True(ProgramFixture.Eventually(() => Status.Location?.SystemName == "Alpha Centauri" && Status.Location?.Station?.Name == "Hutton Orbital"), $"{Status.Location?.SystemName} {Status.Location?.Station?.Name}");
            // The station card's distance and services come from the Docked line.
            Assert.True(ProgramFixture.Eventually(() => Status.ClosestStation?.Name == "Hutton Orbital"), Status.ClosestStation?.Name);
            Assert.Equal(6784240.0, Status.ClosestStation.DistanceToArrival);
            Assert.Equal(2, Status.ClosestStation.Services?.Count);
            Assert.True(ProgramFixture.Eventually(() => { lock (positions) return positions.Count > 0; }));
        }
        finally
        {
            Status.OnPositionUpdated -= onPosition;
        }
    }

    [Fact]
    public void NewJournalsFirstLinesAreFollowedAndACommanderNewToTheProgramGoesLive()
    {
        Assert.True(ProgramFixture.Eventually(() => Status.IsLive && program.Sm.JournalWatcherManager?.CurrentCommander?.Name == "Jameson"));
        try
        {
            // The game begins a new journal: its first lines come together.
            program.AppendJournal(ProgramFixture.GameStart("Barnard's Star", 10477373804L));
            Assert.True(ProgramFixture.Eventually(() => Status.CurrentSystem?.Name == "Barnard's Star"), Status.CurrentSystem?.Name);

            // A commander the program does not know yet (as on a first start) appears in the live journal.
            program.Sm.Options.LastCommander = null;
            program.AppendJournal(new JObject { ["event"] = "Commander", ["FID"] = "F4242", ["Name"] = "Jameson" });
            Assert.True(ProgramFixture.Eventually(() => Status.Commander.Name == "Jameson" && Status.IsLive && program.Sm.JournalWatcherManager.CurrentCommander?.Name == "Jameson", 30000),
                $"'{Status.Commander.Name}', live {Status.IsLive}");
        }
        finally
        {
            program.AppendJournal(new JObject { ["event"] = "Location", ["Docked"] = false, ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L, ["StarPos"] = new JArray(0.0, 0.0, 0.0) });
            ProgramFixture.Eventually(() => Status.CurrentSystem?.Name == "Sol");
        }
    }

    [Fact]
    public void AnotherCommanderOnTheSamePlatformIsNotTakenForTheCurrentOne()
    {
        var jameson = new EliteG19s.Utilities.Commander("Jameson", "F4242", "pc");
        Assert.True(ScreenManager.HasCommanderIdentity(jameson, "Jameson", "F4242", "pc"));
        Assert.False(ScreenManager.HasCommanderIdentity(jameson, "Lara", "F4343", "pc"));
    }

    [Fact]
    public void MarketJsonOfALiveMarketLineGivesTheDockedStationItsPrices()
    {
        Assert.True(ProgramFixture.Eventually(() => Status.IsLive));
        int updates = 0;
        EventHandler<MarketUpdateEventArgs> onUpdate = (_, _) => Interlocked.Increment(ref updates);
        Status.OnMarketUpdate += onUpdate;
        string marketJson = Path.Combine(program.JournalFolder, "Market.json");
        try
        {
            program.AppendJournal(new JObject { ["event"] = "Docked", ["StationName"] = "Galileo", ["StationType"] = "Coriolis", ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L,
                ["MarketID"] = 128000042L, ["StationGovernment"] = "$government_Democracy;", ["StationEconomy"] = "$economy_Industrial;" });
            Assert.True(ProgramFixture.Eventually(() => Status.ClosestStation?.Name == "Galileo"), Status.ClosestStation?.Name);

            // The game writes the prices into Market.json and the journal line without them.
            File.WriteAllText(marketJson, new JObject { ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["event"] = "Market", ["MarketID"] = 128000042L,
                ["StationName"] = "Galileo", ["StarSystem"] = "Sol", ["Items"] = new JArray(new JObject { ["id"] = 128049202, ["Name"] = "$hydrogenfuel_name;",
                    ["Name_Localised"] = "Hydrogen Fuel", ["BuyPrice"] = 100, ["SellPrice"] = 90, ["MeanPrice"] = 110, ["Stock"] = 500, ["Demand"] = 0 }) }.ToString());
            program.AppendJournal(new JObject { ["event"] = "Market", ["MarketID"] = 128000042L, ["StationName"] = "Galileo", ["StarSystem"] = "Sol" });

            Assert.True(ProgramFixture.Eventually(() => updates > 0 && Status.ClosestStation?.Market?.Commodities?.Any(c => c.Name == "Hydrogen Fuel" && c.BuyPrice == 100) == true),
                $"{updates} updates, {Status.ClosestStation?.Market?.Commodities?.Count} commodities");
        }
        finally
        {
            Status.OnMarketUpdate -= onUpdate;
            File.Delete(marketJson);
        }
    }

    [Fact]
    public void ApproachedSettlementJoinsTheStationsOfTheSystemWithItsMarket()
    {
        Assert.True(ProgramFixture.Eventually(() => Status.IsLive && Status.CurrentSystem != null && Status.Location != null));
        var system = Status.CurrentSystem;
        program.AppendJournal(new JObject { ["event"] = "ApproachSettlement", ["Name"] = "Hobbs Prospect", ["MarketID"] = 3788000001L, ["SystemAddress"] = system.Id64,
            ["BodyID"] = 3, ["BodyName"] = system.Name + " 3", ["StationFaction"] = new JObject { ["Name"] = "Hobbs Workers" }, ["Latitude"] = 1.5, ["Longitude"] = -2.5 });

        Assert.True(ProgramFixture.Eventually(() => system.StationTopologySnapshot.Any(s => s.Name == "Hobbs Prospect" && s.Id == 3788000001L && s.ControllingFaction == "Hobbs Workers")),
            string.Join(", ", system.StationTopologySnapshot.Select(s => s.Name)));
    }

    [Fact]
    public void EngineerCraftOnTheFrameShiftDriveGivesTheShipItsOptimalMassAndFuelPerJump()
    {
        Assert.True(ProgramFixture.Eventually(() => Status.IsLive && Status.ShipInfo != null));
        var ship = Status.ShipInfo;
        double optimalMass = ship.FsdOptimalMass, maxFuelPerJump = ship.MaxFuelPerJump;
        try
        {
            program.AppendJournal(new JObject { ["event"] = "EngineerCraft", ["Slot"] = "FrameShiftDrive", ["Module"] = "int_hyperdrive_size2_class2",
                ["Modifiers"] = new JArray(new JObject { ["Label"] = "FSDOptimalMass", ["Value"] = 91.25, ["OriginalValue"] = 54.0, ["LessIsGood"] = 0 },
                    new JObject { ["Label"] = "MaximumRange", ["Value"] = 3000.0, ["OriginalValue"] = 2500.0, ["LessIsGood"] = 0 },
                    new JObject { ["Label"] = "MaxFuelPerJump", ["Value"] = 0.95, ["OriginalValue"] = 0.9, ["LessIsGood"] = 0 }) });

            Assert.True(ProgramFixture.Eventually(() => ship.FsdOptimalMass == 91.25 && ship.MaxFuelPerJump == 0.95), $"{ship.FsdOptimalMass} {ship.MaxFuelPerJump}");
        }
        finally
        {
            ship.FsdOptimalMass = optimalMass;
            ship.MaxFuelPerJump = maxFuelPerJump;
        }
    }

    [Fact]
    public async Task AlarmAddedThroughThePluginIsStoredAndFires()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.MemoryManager.Memory.Name == "Jameson"));
        var fired = new TaskCompletionSource<Alarm>();
        EventHandler<Alarm> onDue = (_, a) => fired.TrySetResult(a);
        program.Sm.AlarmManager.AlarmDue += onDue;

        new Proxy().AddAlarm(plugin::EliteG19s.AlarmType.Ship, "Dart", "Sol", DateTime.UtcNow.AddSeconds(2));

        var stored = new MemoryManager(program.Sm.Options.DataFolder, program.Sm.Options);
        stored.SetCommanderName("Jameson", "F4242", program.Sm.MemoryManager.Memory.Platform);
        Assert.Contains(stored.Memory.Alarms, a => a.Name == "Dart" && a.Destination == "Sol");
        Assert.Same(fired.Task, await Task.WhenAny(fired.Task, Task.Delay(10000)));
        Assert.Equal("Dart", (await fired.Task).Name);
        Assert.DoesNotContain(program.Sm.AlarmManager.Alarms, a => a.Name == "Dart");
        program.Sm.AlarmManager.AlarmDue -= onDue;
    }

    [Fact]
    public void NavBeaconScanIsSummedUpByTheShipAIOnceItsBodiesArrive()
    {
        // Live for the commander: lines written while the journal is replayed for a newly known commander are not spoken.
        Assert.True(ProgramFixture.Eventually(() => program.Sm.JournalWatcherManager?.CurrentCommander?.Name == "Jameson" && Status.IsLive));
        var spoken = new List<string>();
        EventHandler<SpaceTrafficControl.SpeechEventArgs> onSpeech = (_, e) => { lock (spoken) spoken.Add(e.Text); };
        program.Sm.SpaceTrafficManager.OnSpeechStart += onSpeech;
        try
        {
            program.AppendJournal(
                new JObject { ["event"] = "NavBeaconScan", ["SystemAddress"] = 10477373803L, ["NumBodies"] = 1 },
                new JObject { ["event"] = "Scan", ["ScanType"] = "NavBeaconDetail", ["BodyName"] = "Sol", ["BodyID"] = 0, ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L,
                    ["DistanceFromArrivalLS"] = 0.0, ["StarType"] = "G", ["Subclass"] = 2 });

            Assert.True(ProgramFixture.Eventually(() => { lock (spoken) return spoken.Any(t => t.Contains("Scan of Sol complete")); }, 30000), string.Join(" | ", spoken));
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechStart -= onSpeech;
        }
    }

    [Fact]
    public void NavBeaconSummaryCountsABodyOrbitingAPlanetAsAMoon()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.JournalWatcherManager?.CurrentCommander?.Name == "Jameson" && Status.IsLive));
        var spoken = new List<string>();
        EventHandler<SpaceTrafficControl.SpeechEventArgs> onSpeech = (_, e) => { lock (spoken) spoken.Add(e.Text); };
        program.Sm.SpaceTrafficManager.OnSpeechStart += onSpeech;
        try
        {
            JObject Planet(int id, string name, JArray parents) => new()
            {
                ["event"] = "Scan", ["ScanType"] = "NavBeaconDetail", ["BodyName"] = name, ["BodyID"] = id, ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L,
                ["DistanceFromArrivalLS"] = 500.0, ["Parents"] = parents, ["PlanetClass"] = "Icy body", ["Landable"] = false,
            };
            program.AppendJournal(
                new JObject { ["event"] = "NavBeaconScan", ["SystemAddress"] = 10477373803L, ["NumBodies"] = 2 },
                Planet(90, "Sol 90", new JArray(new JObject { ["Star"] = 0 })),
                Planet(91, "Sol 90 a", new JArray(new JObject { ["Planet"] = 90 }, new JObject { ["Star"] = 0 })));

            string Spoken() { lock (spoken) return string.Join(" | ", spoken); }
            Assert.True(ProgramFixture.Eventually(() => Spoken().Contains("icy moon"), 30000), Spoken());
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechStart -= onSpeech;
        }
    }

    [Fact]
    public void MarketReportSpeaksProfitableCargoAndABuyShortensTheShoppingList()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.JournalWatcherManager?.CurrentCommander?.Name == "Jameson" && Status.IsLive && program.Sm.MemoryManager.Memory.Name == "Jameson"));
        Memory memory = program.Sm.MemoryManager.Memory;
        var spoken = new List<string>();
        EventHandler<SpaceTrafficControl.SpeechEventArgs> onSpeech = (_, e) => { lock (spoken) spoken.Add(e.Text); };
        program.Sm.SpaceTrafficManager.OnSpeechStart += onSpeech;
        memory.Cargo["gold"] = new CargoItem { CommodityName = "gold", Quantity = 4 };
        memory.Cargo["silver"] = new CargoItem { CommodityName = "silver", Quantity = 2 };
        memory.ShoppingList["bertrandite"] = 5;
        try
        {
            JObject Item(string name, string local, int sell, int mean, int stock) =>
                new() { ["Name"] = $"${name}_name;", ["Name_Localised"] = local, ["SellPrice"] = sell, ["MeanPrice"] = mean, ["BuyPrice"] = sell, ["Stock"] = stock };
            program.AppendJournal(new JObject { ["event"] = "Market", ["MarketID"] = 128000000L, ["StationName"] = "Hutton Orbital", ["StarSystem"] = "Alpha Centauri",
                ["Items"] = new JArray(Item("gold", "Gold", 13000, 10000, 0), Item("silver", "Silver", 5000, 5000, 0), Item("bertrandite", "Bertrandite", 1500, 1600, 100)) });

            string Report() { lock (spoken) return string.Join(" ", spoken); }
            Assert.True(ProgramFixture.Eventually(() => Report().Contains("Market report for Hutton Orbital") && Report().Contains("bertrandite"), 30000), Report());
            string report = Report();
            Assert.Contains("Gold sells at 30 percent profit", report);
            Assert.DoesNotContain("Silver", report);
            Assert.Contains("Shopping list items are available here", report);

            program.AppendJournal(new JObject { ["event"] = "MarketBuy", ["MarketID"] = 128000000L, ["Type"] = "bertrandite", ["Type_Localised"] = "Bertrandite", ["Count"] = 3, ["BuyPrice"] = 1500, ["TotalCost"] = 4500 });
            Assert.True(ProgramFixture.Eventually(() => memory.ShoppingList.TryGetValue("bertrandite", out int left) && left == 2), string.Join(",", memory.ShoppingList));
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechStart -= onSpeech;
            memory.Cargo.Remove("gold");
            memory.Cargo.Remove("silver");
            memory.ShoppingList.Remove("bertrandite");
            program.Sm.MemoryManager.Save();
        }
    }
}
