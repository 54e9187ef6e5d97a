// Stands in for the outside EliteJournalReader library: Status.json watcher and the status types.
using System.Diagnostics;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteJournalReader
{
    /// <summary>Follows Status.json in the journal folder and raises StatusUpdated whenever its content changes.</summary>
    public class StatusWatcher : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly string file;
        private readonly object sync = new(), pollLock = new();
        private Timer timer;
        private string lastText;

        public StatusWatcher(string path) => file = System.IO.Path.Combine(path ?? string.Empty, "Status.json");

        public event EventHandler<Events.StatusFileEvent> StatusUpdated;
        public Events.StatusFileEvent LastEvent { get; private set; }

        public void StartWatching()
        {
            lock (sync)
            {
                if (timer != null) return;
                lastText = null;
                Poll(null);
                timer = new Timer(Poll, null, PollInterval, PollInterval);
            }
        }

        public void StopWatching()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(pollLock)) return;
            try
            {
                if (!File.Exists(file)) return;
                var text = string.Join("\n", JournalWatcher.ReadAllLines(file)).Trim();
                if (text.Length == 0 || text == lastText) return;
                var evt = JournalJson.ToArgs<Events.StatusFileEvent>(JournalJson.ParseLine(text));
                lastText = text;
                LastEvent = evt;
                StatusUpdated?.Invoke(this, evt);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // the game is rewriting the file; the next poll reads it again
            }
            catch (Exception ex)
            {
                Trace.TraceError("Status watcher: " + ex.Message);
            }
            finally { Monitor.Exit(pollLock); }
        }

        public void Dispose() => StopWatching();
    }

    public enum LegalState { Clean, IllegalCargo, Speeding, Wanted, Hostile, PassengerWanted, Warrant, Thargoid, Allied }
}

namespace EliteJournalReader.Events
{
    /// <summary>The content of Status.json (also the "Status" journal event).</summary>
    public class StatusFileEvent : JournalEventArgs
    {
        public StatusFlags Flags { get; set; }
        public MoreStatusFlags Flags2 { get; set; }
        [JsonConverter(typeof(PipsConverter))] public (int system, int engine, int weapons) Pips { get; set; }
        public int Firegroup { get; set; }
        public StatusGuiFocus GuiFocus { get; set; }
        public StatusFuel Fuel { get; set; }
        public double Cargo { get; set; }
        public LegalState LegalState { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Altitude { get; set; }
        public double? Heading { get; set; }
        public string BodyName { get; set; }
        public double? PlanetRadius { get; set; }
        public long Balance { get; set; }
        public StatusDestination Destination { get; set; }

        [OnDeserialized]
        private void AddDerivedFlags(StreamingContext context)
        {
            if (Flags2.HasFlag(MoreStatusFlags.InGlideMode)) Flags |= StatusFlags.IsGliding;
            if (Flags.HasFlag(StatusFlags.InSRV)) Flags2 |= MoreStatusFlags.InSrv;
        }
    }

    public class StatusFuel
    {
        public double FuelMain { get; set; }
        public double FuelReservoir { get; set; }
    }

    public class StatusDestination
    {
        public long System { get; set; }
        public int Body { get; set; }
        public string Name { get; set; }
        public string Name_Localised { get; set; }
    }

    /// <summary>Reads the "Pips" array [system, engine, weapons] (half pips).</summary>
    internal sealed class PipsConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof((int, int, int));
        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            var a = JToken.Load(reader) as JArray;
            int At(int i) => a != null && a.Count > i ? a[i].Value<int>() : 0;
            return (At(0), At(1), At(2));
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var (s, e, w) = ((int, int, int))value;
            new JArray(s, e, w).WriteTo(writer);
        }
    }

    public class StatusEvent : JournalEvent<StatusFileEvent> { }

    [Flags]
    public enum StatusFlags : long
    {
        None = 0,
        Docked = 1 << 0, Landed = 1 << 1, LandingGearDown = 1 << 2, ShieldsUp = 1 << 3, SupercruiseMode = 1 << 4,
        FlightAssistOff = 1 << 5, HardpointsDeployed = 1 << 6, InWing = 1 << 7, LightsOn = 1 << 8, CargoScoopDeployed = 1 << 9,
        SilentRunning = 1 << 10, ScoopingFuel = 1 << 11, SrvHandbrake = 1 << 12, SrvTurretView = 1 << 13, SrvTurretRetracted = 1 << 14,
        SrvDriveAssist = 1 << 15, FsdMassLocked = 1 << 16, FsdCharging = 1 << 17, FsdCooldown = 1 << 18, LowFuel = 1 << 19,
        OverHeating = 1 << 20, HasLatLong = 1 << 21, InDanger = 1 << 22, BeingInterdicted = 1 << 23, InMainShip = 1 << 24,
        InFighter = 1 << 25, InSRV = 1 << 26, HudInAnalysisMode = 1 << 27, NightVision = 1 << 28, AltitudeFromAverageRadius = 1 << 29,
        FsdJump = 1 << 30, SrvHighBeam = 1L << 31,
        IsGliding = 1L << 32, // derived: Flags2 has InGlideMode
    }

    [Flags]
    public enum MoreStatusFlags : long
    {
        None = 0,
        OnFoot = 1 << 0, InTaxi = 1 << 1, InMulticrew = 1 << 2, OnFootInStation = 1 << 3, OnFootOnPlanet = 1 << 4,
        AimDownSight = 1 << 5, LowOxygen = 1 << 6, LowHealth = 1 << 7, Cold = 1 << 8, Hot = 1 << 9,
        VeryCold = 1 << 10, VeryHot = 1 << 11, InGlideMode = 1 << 12, OnFootInHangar = 1 << 13, OnFootSocialSpace = 1 << 14,
        OnFootExterior = 1 << 15, BreathableAtmosphere = 1 << 16, TelepresenceMulticrew = 1 << 17, PhysicalMulticrew = 1 << 18, FsdCharging = 1 << 19,
        FsdSupercruiseOverCharge = 1 << 20,
        InSrv = 1L << 32, // derived: Flags has InSRV
        RequestedNpcRebootRepair = 1L << 33, // no bit of the game's file; only set by code
    }

    public enum StatusGuiFocus
    {
        NoFocus = 0, InternalPanel = 1, ExternalPanel = 2, CommsPanel = 3, RolePanel = 4, StationServices = 5,
        GalaxyMap = 6, SystemMap = 7, Orrery = 8, FssMode = 9, SaaMode = 10, Codex = 11,
        InternalPanelRolePanel = 100, MainMenu = 101, // not written by the game; used by the program
    }
}
