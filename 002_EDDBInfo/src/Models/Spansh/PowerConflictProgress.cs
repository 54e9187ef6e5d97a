/*
 * JSON model pairing a power's name with an optional progress value; both feed the hash code, and
 * ToString prints "<null>" or "?" for missing parts.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
    public class PowerConflictProgress
    {
        [JsonProperty("power")]
        public string? Power { get; set; }

        [JsonProperty("progress")]
        public double? Progress { get; set; }

        public override int GetHashCode()
        {
            return HashCode.Combine(Power, Progress);
        }

        public override string ToString()
        {
            return "PowerConflictProgress: " + (Power ?? "<null>") + " (" + (Progress?.ToString() ?? "?") + ")";
        }
    }
}
