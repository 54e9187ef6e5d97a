using EliteJournalReader;
using EliteJournalReader.Events;

namespace EliteG19s.Status
{
    /// <summary>
    /// Where the commander is, as the journal last reported it: system, body, station and the
    /// surface position from Status.json.
    /// </summary>
    public class Location
    {
        public DateTime TimeStamp { get; set; }
        public string SystemName { get; set; }
        public long SystemAddress { get; set; }
        public SystemPosition StarPosition { get; set; }
        public long? Population { get; set; }
        public string Allegiance { get; set; }
        public string Security { get; set; }
        public string SecurityInternal { get; set; }
        public string Government { get; set; }
        public string GovernmentInternal { get; set; }
        public string Economy { get; set; }
        public string EconomyInternal { get; set; }
        public List<Faction> Factions { get; set; } = [];
        public List<FSSSignalDiscoveredEvent.FSSSignalDiscoveredEventArgs> DiscoveredSignals { get; set; } = [];
        public List<ApproachSettlementEvent.ApproachSettlementEventArgs> ApproachSettlements { get; set; } = [];
        public int BodyID { get; set; }
        public string BodyName { get; set; }
        public string BodyType { get; set; }
        public Station Station { get; set; }
        public string StationName { get; set; }
        public bool IsDocked { get; set; }
        public bool IsLanded { get; set; }
        public bool IsInSupercruise { get; set; }
        public string TargetedShip { get; set; }
        public EliteG19s.GPS.Position CurrentPosition { get; set; } = EliteG19s.GPS.Position.UNKNOWN;

        /// <summary>
        /// Journal allegiance ids as they are shown: "PilotsFederation" gets its space, an empty
        /// allegiance reads "None".
        /// </summary>
        public static string ConvertAllegiance(string allegiance) => allegiance switch
        {
            null or "" => "None",
            "PilotsFederation" => "Pilots Federation",
            _ => allegiance
        };
    }
}
