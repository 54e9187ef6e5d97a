/*
 * Holds a body's large, medium and small landing pad counts read from JSON, each nullable so that
 * a missing count stays distinct from zero.
 */
using System;
using Newtonsoft.Json;

namespace EDDBInfo.Models.Spansh
{
    public class LandingPads
    {
        [JsonProperty("large")]
        public int? Large { get; set; }

        [JsonProperty("medium")]
        public int? Medium { get; set; }

        [JsonProperty("small")]
        public int? Small { get; set; }

        public override int GetHashCode()
        {
            return HashCode.Combine(Large, Medium, Small);
        }
        public override string ToString()
        {
            // An absent count prints as "?", so a pad type with no count reads "S=?" rather than
            // "S=0".
            return $"LandingPads: S={Small?.ToString() ?? "?"}, M={Medium?.ToString() ?? "?"}, L={Large?.ToString() ?? "?"}";
        }
    }
}
