using System.Collections.Generic;
using CompanionService.JsonConverters;
using Newtonsoft.Json;

namespace CompanionService.Models
{
    /// <summary>The shipyard from /shipyard: ships for sale keyed by name, and the ones that can't be bought.</summary>
    public class StarportShips
    {
        [JsonConverter(typeof(EmptyArrayOrObjectConverter<Dictionary<string, StarportShip>>))]
        public Dictionary<string, StarportShip> Shipyard_list { get; set; }

        public List<StarportShip> Unavailable_list { get; set; }
    }
}
