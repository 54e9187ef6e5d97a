/*
 * Maps one planetary ring from JSON. When read through RingsToKmConverter, its radii hold the JSON
 * values divided by 1000.
 */
using System;
using Newtonsoft.Json;

namespace EDDBInfo.Models.Spansh
{
    public class Ring
    {
        [JsonProperty("id64")]
        public long Id64 { get; set; }


        [JsonProperty("innerRadius")]
        public double InnerRadius { get; set; }


        [JsonProperty("mass")]
        public double Mass { get; set; }


        [JsonProperty("name")]
        public string? Name { get; set; }


        [JsonProperty("outerRadius")]
        public double OuterRadius { get; set; }


        [JsonProperty("signals")]
        public Signals? Signals { get; set; }


        [JsonProperty("type")]
        public string? Type { get; set; }

        public override int GetHashCode()
        {
            // The hash leaves out Id64 and Signals, so rings that differ only in those fields hash
            // the same.
            return HashCode.Combine(Name, InnerRadius, OuterRadius, Mass, Type);
        }
        public override string ToString()
        {
            return $"Ring: {Name ?? "<null>"} (Inner={InnerRadius.ToString() ?? "?"}, Outer={OuterRadius.ToString() ?? "?"})";
        }
    }
}
