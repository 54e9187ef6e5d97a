using System.Text;
using System.Xml.Linq;
using EDDBInfo.Models.Edsm;
using EdgeTTS;
using EliteG19s.Utilities;
using SpaceTrafficControl;
using Xunit;
using Body = EDDBInfo.Models.Spansh.Body;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;

namespace EliteG19s.Tests;

// Part 016 with 009: traffic control and ship AI speech, synthesized by the local voice stand-in and
// played through the audio-device stand-in (in real time, so each line takes its spoken length).
public class TrafficManagerTests
{
    private static readonly TTSManager Tts = TTSManager.Create(Path.Combine(Path.GetTempPath(), "stc-tests-" + Guid.NewGuid()));
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task EnteringASystemWithStationsStartsAnExchangeWithCallSignsAndAVoicePerActor()
    {
        using var manager = new TrafficManager(null, null, new SpaceTrafficControlOptions { StartDelay = 0 }, Tts, null);
        var lines = new List<SpeechEventArgs>();
        var exchange = new TaskCompletionSource<Flight>();
        manager.OnSpeechStart += (s, e) =>
        {
            lock (lines)
            {
                lines.Add(e);
                if (e.Flight != null && lines.Where(l => l.Flight == e.Flight).Select(l => l.Actor).Distinct().Count() == 2)
                    exchange.TrySetResult(e.Flight);
            }
        };
        manager.Start();
        await manager.UpdateCurrentSystem(Sol());

        var flight = await exchange.Task.WaitAsync(Patience);
        manager.Stop();

        var control = manager.Actors[ScriptActors.Control];
        Assert.Equal("Abraham Lincoln Traffic", control.Name);
        Assert.Equal(flight.CallSign.FlightCode, flight.Pilot.Name);
        Assert.Equal(new[] { "Abraham Lincoln", "Galileo" }, new[] { flight.DepartureStation.Name, flight.DestinationStation.Name }.OrderBy(n => n));
        var voices = (await Tts.GetVoices()).Select(v => v.ShortName).ToList();
        List<SpeechEventArgs> spoken;
        lock (lines) spoken = lines.Where(l => l.Flight == flight).ToList();
        Assert.Equal(new[] { flight.Pilot, control }, spoken.Select(l => l.Actor).Distinct().OrderBy(a => a == control));
        Assert.All(spoken, l =>
        {
            Assert.Contains(flight.CallSign.FlightCode, l.Text);
            Assert.Contains(control.Name, l.Text);
            Assert.Contains(l.Actor.VoiceName, voices);
            Assert.True(l.Duration > TimeSpan.Zero);
        });
    }

    [Fact]
    public async Task AfterAJumpTheNewSystemsTrafficSpeaks()
    {
        using var manager = new TrafficManager(null, null, new SpaceTrafficControlOptions { StartDelay = 0 }, Tts, null);
        var spoken = new TaskCompletionSource<Flight>();
        manager.OnSpeechStart += (s, e) => { if (e.Flight?.DepartureStation.Name.EndsWith(" II") == true) spoken.TrySetResult(e.Flight); };
        manager.Start();
        await manager.UpdateCurrentSystem(Sol());
        var other = Sol();
        other.Id64 = 10477373804;
        other.Name = "Sol II";
        foreach (var station in other.GetAllStations())
            station.Name += " II";
        await manager.UpdateCurrentSystem(other);

        await spoken.Task.WaitAsync(TimeSpan.FromSeconds(60));
        manager.Stop();
    }

    [Fact]
    public void EachChannelsVolumeChangeReachesItsEvent()
    {
        using var manager = new TrafficManager(null, null, new SpaceTrafficControlOptions(), null, null);
        var heard = new List<(string, double)>();
        manager.OnVolumeChanged += (s, e) => heard.Add(("traffic", Math.Round(e.Volume, 3)));
        manager.OnNPCVolumeChanged += (s, e) => heard.Add(("npc", Math.Round(e.Volume, 3)));
        manager.OnCMDRVolumeChanged += (s, e) => heard.Add(("cmdr", Math.Round(e.Volume, 3)));
        manager.OnShipComputerVolumeChanged += (s, e) => heard.Add(("ship", Math.Round(e.Volume, 3)));

        manager.VolumeUp();
        manager.NPCVolumeDown();
        manager.CMDRVolumeUp();
        manager.SetShipComputerVolume(1.5f);
        manager.ShipAIVolumeDown();

        Assert.Equal(new[] { ("traffic", 0.35), ("npc", 0.45), ("cmdr", 0.8), ("ship", 1.0), ("ship", 0.95) }, heard);
        Assert.Equal(0.95, Math.Round(manager.Options.ShipAI.SpeechVolume, 3));
    }

    [Fact]
    public async Task TheShipAISpeaksAJumpAnnouncementAsSsmlInTheChosenVoice()
    {
        var voice = (await Tts.GetVoices()).Last(v => v.Locale.TwoLetterISOLanguageName == "en");
        var options = new SpaceTrafficControlOptions();
        options.ShipAI.VoiceName = voice.ShortName;
        using var manager = new TrafficManager(null, null, options, Tts, null);
        SpeechEventArgs spoken = null;
        manager.OnSpeechStart += (s, e) => spoken = e;
        manager.Start();

        await manager.AddShipChatter(new SpeechMessage("ShipAI_JumpingTo", "Sol"), CancellationToken.None).WaitAsync(Patience);

        Assert.Equal((SpeechType.Ship, voice.ShortName, "Jumping to Sol."), (spoken.Actor.Type, spoken.Actor.VoiceName, spoken.Text));
        Assert.True(spoken.Duration > TimeSpan.Zero);
        var ssml = XDocument.Parse(spoken.Actor.CreateSsml(spoken.Text));
        Assert.Equal(voice.ShortName, (string)ssml.Descendants().Single(e => e.Name.LocalName == "voice").Attribute("name"));
        Assert.Contains("Sol", ssml.Root.Value);
    }

    [Fact]
    public async Task ChatterWaitsOutWitchspaceWhileTheShipAIGoesOnSpeaking()
    {
        var status = new Status { IsInWitchspace = true };
        using var manager = new TrafficManager(status, null, new SpaceTrafficControlOptions(), Tts, null);
        var speakers = new List<string>();
        manager.OnSpeechStart += (s, e) => { lock (speakers) speakers.Add(e.Actor.Name); };
        manager.Start();

        var npc = manager.AddNPCChatter("Pilot", "Hello.", "Pilot", "Hello.", null, null, false, DateTime.UtcNow, TimeSpan.Zero, CancellationToken.None);
        await Until(() => manager.GetSpeechQueueDiagnostics().PausedRequestCount == 1);
        await manager.AddShipChatter(new SpeechMessage("ShipAI_JumpingTo", "Sol"), CancellationToken.None).WaitAsync(Patience);
        status.IsInWitchspace = false;
        manager.ResumeSpeech(SpeechType.Arrival);
        await npc.WaitAsync(Patience);

        Assert.Equal(new[] { "Ship", "Pilot" }, speakers);
    }

    [Fact]
    public async Task ABlankLineInsideARandomGroupKeepsTheGroupAndTheScriptsAfterIt()
    {
        const string text = "p: Hello.\n|\np: One.\n\np: Two.\n|\n\np: Second script.\n\n";

        var scripts = await new ScriptParser().Parse(new MemoryStream(Encoding.UTF8.GetBytes(text)));

        Assert.Equal(2, scripts.Count);
    }

    [Fact]
    public async Task AnUnknownPlaceholderFailsTheParseInsteadOfDroppingTheScriptsAfterIt()
    {
        const string text = "p: First.\n\np: Hello {nosuch}.\n\np: Third.\n\n";

        await Assert.ThrowsAsync<FormatException>(() => new ScriptParser().Parse(new MemoryStream(Encoding.UTF8.GetBytes(text))));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var waited = TimeSpan.Zero; !condition(); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < Patience, "condition not reached");
            await Task.Delay(20);
        }
    }

    /// <summary>Sol with two stations on planets that carry orbital elements, as the services give it.</summary>
    private static StarSystem Sol()
    {
        Body Planet(long id64, int bodyId, string name, double ls, double au, double days, Station station) => new()
        {
            Id64 = id64, BodyId = bodyId, Name = name, Type = "Planet", SubType = "Rocky body", DistanceToArrival = ls, SemiMajorAxis = au,
            OrbitalPeriod = days, OrbitalEccentricity = 0.02, MeanAnomaly = 90, Radius = 6000, Parents = [new Parent { Star = 0 }], Stations = [station],
        };
        var sol = new StarSystem
        {
            Id64 = 10477373803, Name = "Sol", Population = 22780919531, Security = "$SYSTEM_SECURITY_high;", Allegiance = "Federation", Stations = [],
            Bodies =
            [
                new Body { Id64 = 10477373803, BodyId = 0, Name = "Sol", Type = "Star", SubType = "G (White-Yellow) Star", MainStar = true, DistanceToArrival = 0 },
                Planet(36028807496337819, 3, "Earth", 505, 1, 365.25, new Station { Id = 128016640, Name = "Abraham Lincoln", Type = "Orbis Starport", DistanceToArrival = 505 }),
                Planet(36028807496337820, 4, "Mars", 760, 1.52, 687, new Station { Id = 128016641, Name = "Galileo", Type = "Ocellus Starport", DistanceToArrival = 760 }),
            ],
        };
        sol.UpdateLinks();
        return sol;
    }

    private sealed class Status : ISuperCruiseChecker
    {
        public bool IsInWitchspace { get; set; }
        public bool IsInSuperCruise => true;
        public bool IsNearStation => false;
        public bool IsInMainShip => true;
        public bool IsAdditionalInterference => false;
        public bool IsFsdCharging => false;
        public bool IsGlideMode => false;
    }
}
