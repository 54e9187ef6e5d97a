using System.Collections.Generic;
using CompanionService.JsonConverters;
using CompanionService.Models;
using Newtonsoft.Json;

namespace CompanionService
{
    /// <summary>
    /// The station of the profile. The keyed maps arrive as an object, or as [] when empty.
    /// </summary>
    public class Starport
    {
        public string Id { get; set; }
        public string Name { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, string>>))]
        public Dictionary<string, string> Services { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, StarportEconomy>>))]
        public Dictionary<string, StarportEconomy> Economies { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, string>>))]
        public Dictionary<string, string> Prohibited { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, string>>))]
        public Dictionary<string, string> Imported { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, string>>))]
        public Dictionary<string, string> Exported { get; set; }

        public StarportCommodity[] Commodities { get; set; }

        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, StarportModule>>))]
        public Dictionary<string, StarportModule> Modules { get; set; }

        public StarportShips Ships { get; set; }
    }
}
