using System.Diagnostics;
using System.Globalization;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using Newtonsoft.Json.Linq;
using Location = EliteG19s.Status.Location;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Jumps and arrivals (StartJump, FSDJump, and the Location and CarrierJump lines), the plotted
    /// route, docking requests and drop-ships: keeps the Location, announces jumps and nearby
    /// stations, and keeps the route analysis current.
    /// </summary>
    internal sealed class TravelNavigationHandler : JournalHandlerBase
    {
        private CancellationTokenSource fsdChargingSpeechCts;
        private string pendingStarClass;

        public TravelNavigationHandler(IJournalHandlerContext context) : base(context)
        {
        }

        /// <summary>Set when the jump that StartJump announced has arrived (FSDJump seen).</summary>
        public bool HasObservedHyperspaceJumpCompletion { get; private set; }

        /// <summary>Traffic speech was held for a hyperspace jump and is not yet resumed.</summary>
        public bool IsHyperspaceSpeechReleasePending { get; private set; }

        public override void SetupEventListeners(JournalWatcher watcher)
        {
            watcher.GetEvent<StartJumpEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnStartJump);
            watcher.GetEvent<FSDJumpEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFSDJump);
            watcher.GetEvent<NavRouteEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnNavRoute);
            watcher.GetEvent<NavRouteClearEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnNavRouteClear);
            watcher.GetEvent<DockingDeniedEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDockingEnded);
            watcher.GetEvent<DockingCancelledEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDockingEnded);
            watcher.GetEvent<DockingTimeoutEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDockingEnded);
            watcher.GetEvent<DropshipDeployEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDropship);
            watcher.GetEvent<DropshipRetrieveEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnDropship);
            watcher.GetEvent<LeaveBodyEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnLeaveBody);
            // The arrival lines that carry a whole system description but have no typed event.
            watcher.MessageReceived += (s, e) =>
            {
                if (e.EventType is "Location" or "CarrierJump" && e.JToken is JObject line)
                    Ctx.QueueEvent(s, line, OnLocationLine);
            };
        }

        private void OnStartJump(object sender, StartJumpEvent.StartJumpEventArgs e)
        {
            if (!string.Equals(e.JumpType, "Hyperspace", StringComparison.OrdinalIgnoreCase))
                return;
            pendingStarClass = e.StarClass;
            HasObservedHyperspaceJumpCompletion = false;
            Ctx.StatusManager.IsInWitchspace = true;
            Ctx.StatusManager.WitchspaceDestinationSystem = e.StarSystem;
            if (Ctx.IsLive)
            {
                IsHyperspaceSpeechReleasePending = true;
                Ctx.CancelSystemSpeech();
                Ctx.ScreenManager.SpaceTrafficManager?.StopTalking().FireAndForget();
                // The jump animation plays the shaker's kick and resumes the music it pauses here.
                Ctx.ScreenManager.AudioProvider?.PauseForGameEvent(AudioPauseReason.FSDJump);
                var route = NavigationRouteSnapshot.Capture(Ctx.StatusManager);
                Ctx.ScreenManager.ShowMessage<FSDAnimation, FSDAnimation>(e, Ctx.StatusManager.HasFuelScoop, new FsdRouteStatusSnapshot(route.CompletedJumpsIncludingCurrent, route.TotalJumps));
            }
        }

        private void OnFSDJump(object sender, FSDJumpEvent.FSDJumpEventArgs e)
        {
            HasObservedHyperspaceJumpCompletion = true;
            Ctx.StatusManager.IsInWitchspace = false;
            Ctx.StatusManager.WitchspaceDestinationSystem = null;
            Ctx.StatusManager.SetFuelLevel(e.FuelLevel);
            Arrive(CreateLocation(e), e.Timestamp);
            foreach (var fsd in Ctx.ScreenManager.GetMessages<FSDAnimation>())
                fsd.StopStarCreation();

            if (Ctx.IsLive)
            {
                AnnounceArrival().FireAndForget();
            }
        }

        /// <summary>Location (at startup and after respawns) and CarrierJump: the whole system, perhaps docked.</summary>
        private void OnLocationLine(object sender, JObject line)
        {
            FSDJumpEvent.FSDJumpEventArgs e;
            try
            {
                e = line.ToObject<FSDJumpEvent.FSDJumpEventArgs>();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Cannot read the Location line: " + ex.Message);
                return;
            }
            var location = CreateLocation(e);
            location.IsDocked = line.Value<bool?>("Docked") == true;
            location.IsLanded = line.Value<bool?>("Landed") == true;
            if (location.IsDocked)
            {
                location.StationName = line.Value<string>("StationName");
                location.Station = new Status.Station
                {
                    Name = line.Value<string>("StationName_Localised") ?? location.StationName,
                    Type = line.Value<string>("StationType"),
                    MarketID = line.Value<long?>("MarketID") ?? 0,
                    Allegiance = Location.ConvertAllegiance(line.Value<string>("StationAllegiance")),
                    Government = line.Value<string>("StationGovernment_Localised"),
                    Economy = line.Value<string>("StationEconomy_Localised"),
                    Faction = line["StationFaction"]?.ToObject<StationFaction>()
                };
            }
            Arrive(location, e.Timestamp);
        }

        private Location CreateLocation(FSDJumpEvent.FSDJumpEventArgs e) => new()
        {
            TimeStamp = e.Timestamp,
            SystemName = e.StarSystem,
            SystemAddress = e.SystemAddress,
            StarPosition = e.StarPos,
            Population = e.Population,
            Allegiance = Location.ConvertAllegiance(e.SystemAllegiance),
            Government = e.SystemGovernment_Localised,
            GovernmentInternal = e.SystemGovernment,
            Economy = e.SystemEconomy_Localised,
            EconomyInternal = e.SystemEconomy,
            Security = e.SystemSecurity_Localised,
            SecurityInternal = e.SystemSecurity,
            Factions = e.Factions?.ToList() ?? [],
            BodyName = e.Body,
            BodyID = e.BodyID,
            BodyType = e.BodyType
        };

        /// <summary>Makes the location current (with a fresh signal list) and updates the status.</summary>
        private void Arrive(Location location, DateTime timestamp)
        {
            var signals = new List<FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs>();
            var settlements = new List<ApproachSettlementEvent.ApproachSettlementEventArgs>();
            location.DiscoveredSignals = signals;
            location.ApproachSettlements = settlements;
            Ctx.DiscoveredSignals = signals;
            Ctx.ApproachSettlements = settlements;
            Ctx.Location = location;
            Ctx.LastAnnouncedStationName = null;
            Ctx.SystemCore?.ResetPendingStatusApproachBodyName();
            string starClass = pendingStarClass;
            pendingStarClass = null;
            Ctx.StatusManager.UpdatePosition(location, starClass).Wait();
        }

        /// <summary>After a jump: how many jumps are left on the route, or that its end is reached.</summary>
        private async Task AnnounceArrival()
        {
            try
            {
                var status = Ctx.StatusManager;
                if (status.LastNavRoute is { Length: > 1 } route && status.CurrentSystem != null)
                {
                    if (route[route.Length - 1].SystemAddress == status.CurrentSystem.Id64)
                        await Ctx.ShipSpeak("ShipAI_DestinationReached");
                    else if (status.FSDJumpsRemaining > 0 && status.IsOnNavRoute)
                        await Ctx.ShipSpeak("ShipAI_JumpsRemaining", status.FSDJumpsRemaining);
                }
            }
            finally
            {
                IsHyperspaceSpeechReleasePending = false;
                Ctx.ScreenManager.SpaceTrafficManager?.ResumeSpeech();
            }
        }

        /// <summary>Speaks the jump target while the frame shift drive charges.</summary>
        public async Task OnFSDCharging(long systemAddress, string systemName, DateTime timestamp)
        {
            CancelFSDChargingSpeech();
            if (!Ctx.IsLive || string.IsNullOrEmpty(systemName))
                return;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(Ctx.CancellationToken);
            fsdChargingSpeechCts = cts;
            Ctx.StatusManager.FSDTarget ??= systemName;
            var name = Speech.CleanGalacticName(systemName, Ctx.StatusManager.Language);
            try
            {
                await Ctx.ShipSpeak(new SpeechMessage("ShipAI_JumpingTo", name), cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void CancelFSDChargingSpeech()
        {
            var cts = Interlocked.Exchange(ref fsdChargingSpeechCts, null);
            try { cts?.Cancel(); } catch (ObjectDisposedException) { }
            cts?.Dispose();
        }

        public Task ReanalyzeCurrentRoute() => Ctx.StatusManager.ReanalyzeNavRoute();

        private void OnNavRoute(object sender, NavRouteEvent.NavRouteEventArgs e)
        {
            Ctx.ScreenManager.NavRouteSystemCache?.StoreSystems(e.Route);
            Ctx.StatusManager.SetNavRoute(e.Route);
        }

        private void OnNavRouteClear(object sender, NavRouteClearEvent.NavRouteClearEventArgs e) => Ctx.StatusManager.SetNavRoute(null);

        private void OnDockingEnded(object sender, DockingEventArgs e) => Ctx.StatusManager.AssignedLandingPad = 0;

        private void OnDropship(object sender, DropshipEventArgs e)
        {
            if (Ctx.Location == null)
                return;
            Ctx.Location.TimeStamp = e.Timestamp;
            Ctx.Location.BodyName = e.Body;
            Ctx.Location.BodyID = e.BodyID;
            Ctx.StatusManager.UpdatePosition(Ctx.Location).Wait();
        }

        private void OnLeaveBody(object sender, LeaveBodyEvent.LeaveBodyEventArgs e)
        {
            if (Ctx.Location == null)
                return;
            Ctx.Location.TimeStamp = e.Timestamp;
            Ctx.Location.BodyName = null;
            Ctx.Location.BodyID = 0;
            Ctx.Location.BodyType = null;
            Ctx.StatusManager.UpdatePosition(Ctx.Location).Wait();
        }

        /// <summary>Announces the closest station once, when the commander comes near it.</summary>
        public void AnnounceNearbyStation()
        {
            var station = Ctx.StatusManager.ClosestStation;
            if (!Ctx.IsLive || station == null || Ctx.StatusManager.IsDocked)
                return;
            var name = station.DisplayName;
            if (string.Equals(name, Ctx.LastAnnouncedStationName, StringComparison.OrdinalIgnoreCase))
                return;
            Ctx.LastAnnouncedStationName = name;
            var message = CreateStationMessage(station, station.Body ?? Ctx.StatusManager.ClosestBody, Ctx.StatusManager.Language);
            Ctx.ShipSpeak(message, Ctx.SystemSpeechCancellationToken).FireAndForget();
        }

        /// <summary>The station's name and type, its economy, controlling faction and services, and the body it orbits.</summary>
        public CombinedSpeechMessage CreateStationMessage(Station station, Body body, CultureInfo language)
        {
            var parts = new List<SpeechMessage>
            {
                new("ShipAI_ApproachingStation", Speech.CleanGalacticName(station.DisplayName, language), station.Type ?? "")
            };
            if (!string.IsNullOrEmpty(station.PrimaryEconomy) && station.PrimaryEconomy != "None")
                parts.Add(new("ShipAI_StationEconomy", station.PrimaryEconomy));
            if (!string.IsNullOrEmpty(station.ControllingFaction))
                parts.Add(new("ShipAI_ControllingFaction", Speech.CleanGalacticName(station.ControllingFaction, language)));
            var services = new[] { ("Market", station.Market != null || station.HasService("Market")), ("Outfitting", station.Outfitting != null || station.HasService("Outfitting")), ("Shipyard", station.Shipyard != null || station.HasService("Shipyard")) }
                .Where(s => s.Item2).Select(s => s.Item1).ToList();
            if (services.Count > 0)
                parts.Add(new LiteralSpeechMessage(string.Join(", ", services) + "."));
            if (body != null && !string.IsNullOrEmpty(body.Name))
                parts.Add(new("ShipAI_ApproachingBody", Speech.CleanGalacticName(body.Name, language)));
            return new CombinedSpeechMessage(parts);
        }
    }
}
