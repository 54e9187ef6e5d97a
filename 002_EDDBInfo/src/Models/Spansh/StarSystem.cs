using EDDBInfo.Models.Edsm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDDBInfo.Models.Spansh
{
    /// <summary>
    /// A star system in the Spansh dump shape. Two systems are equal when they share a positive
    /// Id64, or, without one, the same name ignoring case.
    /// </summary>
    public class StarSystem
    {
        private IReadOnlyList<Station>? stationTopologySnapshot;

        [JsonProperty("id64")]
        public long Id64 { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("coords")]
        public StarPosition Coords { get; set; }

        [JsonProperty("allegiance")]
        public string Allegiance { get; set; }

        [JsonProperty("government")]
        public string Government { get; set; }

        [JsonProperty("primaryEconomy")]
        public string PrimaryEconomy { get; set; }

        [JsonProperty("secondaryEconomy")]
        public string SecondaryEconomy { get; set; }

        [JsonProperty("security")]
        public string Security { get; set; }

        [JsonProperty("population")]
        public long? Population { get; set; }

        [JsonProperty("bodyCount")]
        public int? BodyCount { get; set; }

        [JsonProperty("controllingFaction")]
        public Faction ControllingFaction { get; set; }

        [JsonProperty("factions")]
        public List<Faction> Factions { get; set; }

        [JsonProperty("controllingPower")]
        public string ControllingPower { get; set; }

        [JsonProperty("powerState")]
        public string PowerState { get; set; }

        [JsonProperty("powers")]
        public List<string> Powers { get; set; }

        [JsonProperty("powerStateControlProgress")]
        public double? PowerStateControlProgress { get; set; }

        [JsonProperty("powerStateReinforcement")]
        public double? PowerStateReinforcement { get; set; }

        [JsonProperty("powerStateUndermining")]
        public double? PowerStateUndermining { get; set; }

        [JsonProperty("powerConflictProgress")]
        public List<PowerConflictProgress> PowerConflictProgress { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("timestamps")]
        public Dictionary<string, DateTime> Timestamps { get; set; }

        [JsonProperty("bodies")]
        public List<Body> Bodies { get; set; }

        [JsonProperty("stations")]
        public List<Station> Stations { get; set; }

        /// <summary>
        /// Where the data came from; set by the provider, not part of the dump.
        /// </summary>
        [JsonProperty("dataSource")]
        public StarSystemDataSource DataSource { get; set; }

        /// <summary>
        /// System-level stations first, then the stations of each body.
        /// </summary>
        public IEnumerable<Station> GetAllStations()
        {
            var own = Stations ?? Enumerable.Empty<Station>();
            var onBodies = Bodies?.Where(b => b?.Stations != null).SelectMany(b => b.Stations) ?? Enumerable.Empty<Station>();
            return own.Concat(onBodies);
        }

        /// <summary>
        /// The stations as of the last RefreshStationTopologySnapshot (taken on first use).
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<Station> StationTopologySnapshot => stationTopologySnapshot ??= GetAllStations().Where(s => s != null).ToList();

        public void RefreshStationTopologySnapshot()
        {
            stationTopologySnapshot = GetAllStations().Where(s => s != null).ToList();
        }

        /// <summary>
        /// Points every body and station back at this system, and body stations at their body.
        /// </summary>
        public void UpdateLinks()
        {
            foreach (var station in Stations ?? Enumerable.Empty<Station>())
            {
                if (station != null)
                    station.System = this;
            }
            foreach (var body in Bodies ?? Enumerable.Empty<Body>())
            {
                if (body == null)
                    continue;
                body.System = this;
                foreach (var station in body.Stations ?? Enumerable.Empty<Station>())
                {
                    if (station == null)
                        continue;
                    station.System = this;
                    station.Body = body;
                }
            }
            RefreshStationTopologySnapshot();
        }

        public override bool Equals(object obj)
        {
            if (obj is not StarSystem that)
                return false;
            if (ReferenceEquals(this, that))
                return true;
            return Id64 > 0 || that.Id64 > 0
                ? Id64 == that.Id64
                : string.Equals(Name, that.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Id64 > 0 ? Id64.GetHashCode() : (Name?.ToUpperInvariant().GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return $"StarSystem: {Name ?? "<null>"} ({Id64})";
        }
    }
}
