// Stands in for the outside EliteJournalReader library: exploration events (scans, signals, discoveries).
namespace EliteJournalReader.Events
{
    public class ScanEvent : JournalEvent<ScanEvent.ScanEventArgs>
    {
        public class ScanEventArgs : JournalEventArgs
        {
            public ScanType ScanType { get; set; }
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public string BodyName { get; set; }
            public int BodyID { get; set; }
            public ParentItem[] Parents { get; set; }
            public double DistanceFromArrivalLs { get; set; }
            public StarType StarType { get; set; }
            public int Subclass { get; set; }
            public double? StellarMass { get; set; }
            public double? Radius { get; set; }
            public double? AbsoluteMagnitude { get; set; }
            public double? Age_MY { get; set; }
            public double? SurfaceTemperature { get; set; }
            public Luminosity Luminosity { get; set; }
            public double? SemiMajorAxis { get; set; }
            public double? Eccentricity { get; set; }
            public double? OrbitalInclination { get; set; }
            public double? Periapsis { get; set; }
            public double? OrbitalPeriod { get; set; }
            public double? AscendingNode { get; set; }
            public double? MeanAnomaly { get; set; }
            public double? RotationPeriod { get; set; }
            public double? AxialTilt { get; set; }
            public PlanetRing[] Rings { get; set; }
            public string ReserveLevel { get; set; }
            public bool? TidalLock { get; set; }
            public TerraformState TerraformState { get; set; }
            public string PlanetClass { get; set; }
            public string Atmosphere { get; set; }
            public AtmosphereClass AtmosphereType { get; set; }
            public MaterialComposition[] AtmosphereComposition { get; set; }
            public string Volcanism { get; set; }
            public double? MassEM { get; set; }
            public double? SurfaceGravity { get; set; }
            public double? SurfacePressure { get; set; }
            public bool? Landable { get; set; }
            public MaterialComposition[] Materials { get; set; }
            public bool WasDiscovered { get; set; }
            public bool WasMapped { get; set; }
        }
    }

    public class ScanBaryCentreEvent : JournalEvent<ScanBaryCentreEvent.ScanBaryCentreEventArgs>
    {
        public class ScanBaryCentreEventArgs : JournalEventArgs
        {
            public string StarSystem { get; set; }
            public long SystemAddress { get; set; }
            public int BodyID { get; set; }
            public double? SemiMajorAxis { get; set; }
            public double? Eccentricity { get; set; }
            public double? OrbitalInclination { get; set; }
            public double? Periapsis { get; set; }
            public double? OrbitalPeriod { get; set; }
            public double? AscendingNode { get; set; }
            public double? MeanAnomaly { get; set; }
        }
    }

    public class FSSSignalDiscoveredEvent : JournalEvent<FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs>
    {
        public class FSSSignalDiscoveredEventArgs : JournalEventArgs
        {
            public long SystemAddress { get; set; }
            public string SignalName { get; set; }
            public string SignalName_Localised { get; set; }
            public string SignalType { get; set; }
            public bool IsStation { get; set; }
            public string SpawningState { get; set; }
            public string SpawningState_Localised { get; set; }
            public string SpawningFaction { get; set; }
            public string SpawningFaction_Localised { get; set; }
            public double? TimeRemaining { get; set; }
            public int? ThreatLevel { get; set; }
            public string USSType { get; set; }
            public string USSType_Localised { get; set; }
        }
    }

    public class FSSBodySignalsEvent : JournalEvent<FSSBodySignalsEvent.FSSBodySignalsEventArgs>
    {
        public class FSSBodySignalsEventArgs : JournalEventArgs
        {
            public string BodyName { get; set; }
            public int BodyID { get; set; }
            public long SystemAddress { get; set; }
            public Signal[] Signals { get; set; }
        }
    }

    public class SAASignalsFoundEvent : JournalEvent<SAASignalsFoundEvent.SAASignalsFoundEventArgs>
    {
        public class SAASignalsFoundEventArgs : JournalEventArgs
        {
            public string BodyName { get; set; }
            public int BodyID { get; set; }
            public long SystemAddress { get; set; }
            public SAASignal[] Signals { get; set; }
            public GenusItem[] Genuses { get; set; }
        }
    }

    public class FSSAllBodiesFoundEvent : JournalEvent<FSSAllBodiesFoundEvent.FSSAllBodiesFoundEventArgs>
    {
        public class FSSAllBodiesFoundEventArgs : JournalEventArgs
        {
            public string SystemName { get; set; }
            public long SystemAddress { get; set; }
            public int Count { get; set; }
        }
    }

    public class FSSDiscoveryScanEvent : JournalEvent<FSSDiscoveryScanEvent.FSSDiscoveryScanEventArgs>
    {
        public class FSSDiscoveryScanEventArgs : JournalEventArgs
        {
            public double Progress { get; set; }
            public int BodyCount { get; set; }
            public int NonBodyCount { get; set; }
            public string SystemName { get; set; }
            public long SystemAddress { get; set; }
        }
    }

    public class NavBeaconScanEvent : JournalEvent<NavBeaconScanEvent.NavBeaconScanEventArgs>
    {
        public class NavBeaconScanEventArgs : JournalEventArgs
        {
            public long SystemAddress { get; set; }
            public int NumBodies { get; set; }
        }
    }

    public class CodexEntryEvent : JournalEvent<CodexEntryEvent.CodexEntryEventArgs>
    {
        public class CodexEntryEventArgs : JournalEventArgs
        {
            public long EntryID { get; set; }
            public string Name { get; set; }
            public string Name_Localised { get; set; }
            public string SubCategory { get; set; }
            public string SubCategory_Localised { get; set; }
            public string Category { get; set; }
            public string Category_Localised { get; set; }
            public string Region { get; set; }
            public string Region_Localised { get; set; }
            public string System { get; set; }
            public long SystemAddress { get; set; }
            public int? BodyID { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            public bool IsNewEntry { get; set; }
        }
    }

    public class ScanOrganicEvent : JournalEvent<ScanOrganicEvent.ScanOrganicEventArgs>
    {
        public class ScanOrganicEventArgs : JournalEventArgs
        {
            public string ScanType { get; set; }
            public string Genus { get; set; }
            public string Genus_Localised { get; set; }
            public string Species { get; set; }
            public string Species_Localised { get; set; }
            public string Variant { get; set; }
            public string Variant_Localised { get; set; }
            public long SystemAddress { get; set; }
            public int Body { get; set; }
        }
    }
}
