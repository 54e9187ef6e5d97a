using System;
using System.Collections.Generic;
using CompanionService.JsonConverters;
using Newtonsoft.Json;

namespace CompanionService
{
    /// <summary>
    /// The /profile answer; GetProfile merges /market and /shipyard into LastStarport.
    /// </summary>
    public class Profile
    {
        public Commander Commander { get; set; }
        public LastSystem LastSystem { get; set; }
        public Starport LastStarport { get; set; }
        public Ship Ship { get; set; }

        [JsonConverter(typeof(JsonShipsConverter))]
        public ICollection<Ship> Ships { get; set; }

        /// <summary>Length of the downloaded JSON (a stale-profile heuristic compares it).</summary>
        [JsonIgnore]
        public int JsonLength { get; set; }

        /// <summary>When this profile was read.</summary>
        [JsonIgnore]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
