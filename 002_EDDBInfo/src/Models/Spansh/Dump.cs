/*
 * Holds a star system read from the "system" JSON property; hashing and ToString use that system's
 * name and Id64, with placeholders when absent.
 */
using Newtonsoft.Json;
using System;

namespace EDDBInfo.Models.Spansh
{
    public class Dump
    {
        [JsonProperty("system")]
        public StarSystem? System { get; set; }

        public override int GetHashCode()
        {
            return HashCode.Combine("SpanshDump", System?.Name, System?.Id64);
        }

        public override string ToString()
        {
            return $"Dump: {System?.Name ?? "<null>"} ({System?.Id64.ToString() ?? "<no-id>"})";
        }
    }
}
