using System.Collections.Generic;

namespace EDDBInfo.Models.Edsm
{
    /// <summary>
    /// A system as EDSM reports it; read through StarSystemJsonConverter, then filled with the
    /// bodies, stations and factions of the follow-up queries.
    /// </summary>
    public class StarSystem
    {
        public long Id { get; set; }
        public long? Id64 { get; set; }
        /// <summary>
        /// Id64 when known, else the EDSM id.
        /// </summary>
        public long SystemAddress { get; set; }
        public string Name { get; set; }
        public StarPosition Coords { get; set; }

        public string Allegiance { get; set; }
        public string Government { get; set; }
        public string Security { get; set; }
        public string Economy { get; set; }
        public string SecondEconomy { get; set; }
        public string Reserve { get; set; }
        public Faction ControllingFaction { get; set; }
        public long? Population { get; set; }

        public IEnumerable<Faction> Factions { get; set; }
        public IEnumerable<Body> Bodies { get; set; }
        public IEnumerable<Station> Stations { get; set; }
    }
}
