using EliteJournalReader.Events;

namespace EliteG19s.Status
{
    /// <summary>
    /// The station the commander is docked at or approaching, as the journal reports it.
    /// </summary>
    public class Station
    {
        public Station()
        {
        }

        /// <summary>
        /// Takes the fields of a station that is already known for the system.
        /// </summary>
        public Station(EDDBInfo.Models.Spansh.Station station)
        {
            Name = station.Name;
            Type = station.Type;
            Government = station.Government;
            Allegiance = station.Allegiance;
            Economy = station.PrimaryEconomy;
            MarketID = station.Id;
            DistanceFromStar = station.DistanceToArrival ?? 0;
            Services = station.Services?.ToArray();
            Faction = string.IsNullOrEmpty(station.ControllingFaction) ? null : new StationFaction { Name = station.ControllingFaction };
        }

        public long MarketID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Government { get; set; }
        public StationFaction Faction { get; set; }
        public string Economy { get; set; }
        public string Allegiance { get; set; }
        public double DistanceFromStar { get; set; }
        public string[] Services { get; set; }

        /// <summary>
        /// Equal to a station record (Spansh) when its government, allegiance, economy and faction
        /// agree with the journal values, or to another journal station with the same market and name.
        /// </summary>
        public override bool Equals(object obj) => obj switch
        {
            EDDBInfo.Models.Spansh.Station s => s.Government == Government && s.Allegiance == Allegiance
                && s.PrimaryEconomy == Economy && s.ControllingFaction == Faction?.Name,
            Station o => o.MarketID == MarketID && o.Name == Name,
            _ => false
        };

        public override int GetHashCode() => HashCode.Combine(MarketID, Name);
    }
}
