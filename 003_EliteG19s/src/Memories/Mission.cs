using EliteJournalReader.Events;

namespace EliteG19s.Memories
{
    /// <summary>
    /// An accepted mission that is still open.
    /// </summary>
    public class Mission
    {
        public Mission()
        {
        }

        public Mission(MissionAcceptedEvent.MissionAcceptedEventArgs e)
        {
            Id = e.MissionID;
            Name = e.LocalisedName ?? e.Name;
            Faction = e.Faction;
            Commodity = e.Commodity_Localised ?? e.Commodity;
            Count = e.Count;
            DestinationSystem = e.DestinationSystem;
            DestinationStation = e.DestinationStation;
            Expiry = e.Expiry;
            Reward = e.Reward;
            Accepted = e.Timestamp;
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Faction { get; set; }
        public string Commodity { get; set; }
        public int? Count { get; set; }
        public string DestinationSystem { get; set; }
        public string DestinationStation { get; set; }
        public DateTime? Expiry { get; set; }
        public long? Reward { get; set; }
        public DateTime Accepted { get; set; }
    }
}
