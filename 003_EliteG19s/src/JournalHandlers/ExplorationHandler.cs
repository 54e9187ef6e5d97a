using System.Diagnostics;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Scans and signals: stores scans, barycentres and body signals in the commander's memory and
    /// folds them into the current system, keeps the discovered signals (stations, carriers),
    /// follows the exobiology samples and plays the discovery effects.
    /// </summary>
    internal sealed class ExplorationHandler : JournalHandlerBase
    {
        public ExplorationHandler(IJournalHandlerContext context) : base(context)
        {
        }

        public override void SetupEventListeners(JournalWatcher watcher)
        {
            watcher.GetEvent<ScanEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnScan);
            watcher.GetEvent<ScanBaryCentreEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnScanBaryCentre);
            watcher.GetEvent<FSSBodySignalsEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFSSBodySignals);
            watcher.GetEvent<SAASignalsFoundEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnSAASignalsFound);
            watcher.GetEvent<FSSSignalDiscoveredEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFSSSignalDiscovered);
            watcher.GetEvent<FSSDiscoveryScanEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFSSDiscoveryScan);
            watcher.GetEvent<FSSAllBodiesFoundEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnFSSAllBodiesFound);
            watcher.GetEvent<NavBeaconScanEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnNavBeaconScan);
            watcher.GetEvent<ScanOrganicEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnScanOrganic);
            watcher.GetEvent<CodexEntryEvent>().Fired += (s, e) => Ctx.QueueEvent(s, e, OnCodexEntry);
        }

        private int navBeaconBodies;
        private List<ScanEvent.ScanEventArgs> navBeaconScans = new();

        private bool IsCurrentSystem(long systemAddress) => systemAddress != 0 && Ctx.StatusManager.CurrentSystem?.Id64 == systemAddress;

        private void OnScan(object sender, ScanEvent.ScanEventArgs e)
        {
            Ctx.ScreenManager.MemoryManager?.SaveScanEvent(e);
            if (e.ScanType == ScanType.NavBeaconDetail && navBeaconScans.Count < navBeaconBodies)
            {
                navBeaconScans.Add(e);
                if (navBeaconScans.Count == navBeaconBodies && Ctx.IsLive)
                    SpeakNavBeaconSummary(navBeaconScans).FireAndForget();
            }
            if (!IsCurrentSystem(e.SystemAddress))
                return;
            var body = Ctx.StatusManager.OnBodyScanned(e, Ctx.CancellationToken).Result;
            if (body != null && Ctx.StatusManager.ClosestBody?.BodyId == body.BodyId)
                Ctx.StatusManager.UpdateClosestBody(body);
        }

        private void OnScanBaryCentre(object sender, ScanBaryCentreEvent.ScanBaryCentreEventArgs e)
        {
            Ctx.ScreenManager.MemoryManager?.SaveScanEvent(e);
        }

        private void OnFSSBodySignals(object sender, FSSBodySignalsEvent.FSSBodySignalsEventArgs e)
        {
            Ctx.ScreenManager.MemoryManager?.SaveScanEvent(e);
            if (Ctx.IsLive && IsCurrentSystem(e.SystemAddress) && e.Signals?.Any(s => s.Type?.Contains("Biological") == true) == true)
                Ctx.ScreenManager.BassShakerManager?.PlayBiologicalDiscoveryEffect();
        }

        private void OnSAASignalsFound(object sender, SAASignalsFoundEvent.SAASignalsFoundEventArgs e)
        {
            Ctx.ScreenManager.MemoryManager?.SaveScanEvent(e);
            int bio = e.Signals?.Where(s => s.Type?.Contains("Biological") == true).Sum(s => s.Count) ?? 0;
            if (bio > 0 && e.Genuses is { Length: > 0 })
                Ctx.StatusManager.Exobiology.UpdateObservedGenera(e.SystemAddress, e.BodyID, e.BodyName, bio,
                    e.Genuses.Select(g => g.Genus), e.Genuses.Select(g => g.Genus_Localised ?? g.Genus));
            if (Ctx.IsLive && bio > 0)
                Ctx.ShipSpeak("ShipAI_BiologicalSignalsFound", bio).FireAndForget();
        }

        /// <summary>Stations and carriers found by the scanner join the system (during replay they wait in the location).</summary>
        private void OnFSSSignalDiscovered(object sender, FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs e)
        {
            if (Ctx.Location == null || (e.SystemAddress != 0 && e.SystemAddress != Ctx.Location.SystemAddress))
                return;
            if (!Ctx.IsLive || Ctx.StatusManager.CurrentSystem == null)
            {
                Ctx.DiscoveredSignals.Add(e);
                return;
            }
            Ctx.StatusManager.AddOrUpdateStation(Ctx.StatusManager.CurrentSystem, e.SignalType, e.SignalName);
            if (!e.IsStation && e.SignalType is not ("FleetCarrier" or "StationCoriolis" or "StationONeilCylinder" or "Outpost" or "Installation"))
                Ctx.ScreenManager.BassShakerManager?.PlaySignalDetectedEffect();
        }

        private void OnFSSDiscoveryScan(object sender, FSSDiscoveryScanEvent.FSSDiscoveryScanEventArgs e)
        {
            if (!Ctx.IsLive)
                return;
            Ctx.ScreenManager.BassShakerManager?.PlayDiscoveryScanEffect();
            Ctx.ShipSpeak("ShipAI_DiscoveryScanComplete", e.BodyCount, e.NonBodyCount).FireAndForget();
        }

        private void OnFSSAllBodiesFound(object sender, FSSAllBodiesFoundEvent.FSSAllBodiesFoundEventArgs e)
        {
            if (Ctx.IsLive)
                Ctx.ShipSpeak("ShipAI_CompletedAnalysis").FireAndForget();
        }

        private void OnNavBeaconScan(object sender, NavBeaconScanEvent.NavBeaconScanEventArgs e)
        {
            navBeaconBodies = e.NumBodies;
            navBeaconScans = new();
            if (Ctx.IsLive && e.NumBodies == 0)
                Ctx.ShipSpeak("ShipAI_NavBeaconScanComplete").FireAndForget();
        }

        /// <summary>The ship AI's summary of the bodies the nav beacon scan reported.</summary>
        private async Task SpeakNavBeaconSummary(List<ScanEvent.ScanEventArgs> scans)
        {
            var generator = new ShipAISpeechGenerator(new EDDBInfo.BodyResolver(Ctx.StatusManager.InfoProvider), Ctx.StatusManager.Language);
            await Ctx.ShipSpeak(await generator.BuildNavBeaconSummaryMessage(scans, Ctx.CancellationToken));
        }

        private void OnScanOrganic(object sender, ScanOrganicEvent.ScanOrganicEventArgs e)
        {
            var bodyName = Ctx.StatusManager.ClosestBody?.BodyId == e.Body ? Ctx.StatusManager.ClosestBody.Name : Ctx.Location?.BodyName;
            var position = Ctx.Location?.CurrentPosition ?? EliteG19s.GPS.Position.UNKNOWN;
            if (string.Equals(e.ScanType, "Analyse", StringComparison.OrdinalIgnoreCase))
                Ctx.StatusManager.Exobiology.ConfirmSpecies(e.SystemAddress, e.Body, bodyName);
            else
                Ctx.StatusManager.Exobiology.RecordSample(e.SystemAddress, e.Body, bodyName, e.Genus, e.Variant, e.Variant_Localised ?? e.Species_Localised, position);
            if (Ctx.IsLive)
            {
                Ctx.ScreenManager.BassShakerManager?.PlayBiologicalDiscoveryEffect();
                Ctx.ShipSpeak("ShipAI_ScannedSample", e.Species_Localised ?? e.Genus_Localised ?? "").FireAndForget();
            }
        }

        private void OnCodexEntry(object sender, CodexEntryEvent.CodexEntryEventArgs e)
        {
            Trace.TraceInformation($"Codex entry: {e.Name_Localised ?? e.Name} ({e.Category_Localised ?? e.Category}) in {e.System}");
        }
    }
}
