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
            Assert.True(ProgramFixture.Eventually(() => { lock (positions) return positions.Count > 0; }));
        }
        finally
        {
            Status.OnPositionUpdated -= onPosition;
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
        Assert.True(ProgramFixture.Eventually(() => Status.IsLive));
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
}
