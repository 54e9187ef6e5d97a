using EDDBInfo.Spansh;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDDBInfo.Models.Spansh
{
    /// <summary>
    /// A station, settlement or carrier in the Spansh dump shape; Id is the market id. A fleet
    /// carrier keeps its code in Name and its own name in CarrierName. Two stations are equal when
    /// Id and name (ignoring case) match.
    /// </summary>
    public class Station
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("allegiance")]
        public string Allegiance { get; set; }

        [JsonProperty("government")]
        public string Government { get; set; }

        [JsonProperty("controllingFaction")]
        public string ControllingFaction { get; set; }

        [JsonProperty("controllingFactionState")]
        public string ControllingFactionState { get; set; }

        [JsonProperty("primaryEconomy")]
        public string PrimaryEconomy { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("distanceToArrival")]
        public double? DistanceToArrival { get; set; }

        [JsonProperty("latitude")]
        public double? Latitude { get; set; }

        [JsonProperty("longitude")]
        public double? Longitude { get; set; }

        [JsonProperty("economies")]
        public Dictionary<string, double> Economies { get; set; }

        [JsonProperty("services")]
        public List<string> Services { get; set; }

        [JsonProperty("landingPads")]
        public LandingPads LandingPads { get; set; }

        [JsonProperty("market")]
        public Market Market { get; set; }

        [JsonProperty("outfitting")]
        public Outfitting Outfitting { get; set; }

        [JsonProperty("shipyard")]
        public Shipyard Shipyard { get; set; }

        [JsonProperty("updateTime")]
        public DateTime UpdateTime { get; set; }

        [JsonProperty("carrierName")]
        public string CarrierName { get; set; }

        [JsonProperty("carrierDockingAccess")]
        public string CarrierDockingAccess { get; set; }

        [JsonIgnore]
        public StarSystem System { get; set; }

        [JsonIgnore]
        public Body Body { get; set; }

        /// <summary>
        /// The name to show: a carrier's own name when known, else Name.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(CarrierName) ? CarrierName : Name;

        /// <summary>
        /// The name to speak: a carrier's own name (null when unknown), else Name.
        /// </summary>
        [JsonIgnore]
        public string RealName => IsFleetCarrier() ? (string.IsNullOrWhiteSpace(CarrierName) ? null : CarrierName) : Name;

        [JsonIgnore]
        public bool IsPlanetary => StationTypeHelper.IsPlanetary(this);

        public bool IsFleetCarrier()
        {
            return string.Equals(Type, "Drake-Class Carrier", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Type, "Fleet Carrier", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares canonical service names, so "Commodities" finds "Market".
        /// </summary>
        public bool HasService(string service)
        {
            var wanted = StationServiceNormalizer.NormalizeName(service);
            return wanted != null && Services != null
                && Services.Any(s => string.Equals(StationServiceNormalizer.NormalizeName(s), wanted, StringComparison.OrdinalIgnoreCase));
        }

        public override bool Equals(object obj)
        {
            if (obj is not Station that)
                return false;
            return ReferenceEquals(this, that)
                || (Id == that.Id && string.Equals(Name, that.Name, StringComparison.OrdinalIgnoreCase));
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name?.ToUpperInvariant());
        }

        public override string ToString()
        {
            return $"Station: {Name ?? "<null>"} ({Id})";
        }
    }
}
