/*
 * Read-only Json.NET converter that builds a List<Ship> from either a JSON array of ship objects
 * or an object whose properties map ship ids to ship objects. Each entry gives Id and Name, plus
 * the stored star system and station names when those fields exist.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CompanionService.JsonConverters
{
    internal class JsonShipsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ICollection<Ship>);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            IEnumerable<JToken> ships;
            // An array is walked element by element; an object is walked as its properties.
            if (reader.TokenType == JsonToken.StartArray)
            {
                ships = JArray.Load(reader);
            }
            else
            {
                ships = JObject.Load(reader).Children();
            }
            var result = new List<Ship>();
            foreach (var item in ships)
            {
                // For a property, First is its value, the ship object; for array elements main is
                // reset to the element itself below.
                var main = item.First;
                int id;
                if (item is JProperty jProperty)
                {
                    // The id comes from the property name, e.g. "12": {...} gives 12; a
                    // non-numeric name leaves id at 0 since the TryParse result is not checked.
                    int.TryParse(jProperty.Name, out id);
                }
                else
                {
                    main = item;
                    // An array element's id is read from its own "id" field.
                    id = main["id"].Value<int>();
                }
                var ship = new Ship()
                {
                    Id = id,
                    Name = main["name"].Value<string>()
                };
                // Storage fields stay unset when the ship has no starsystem or station entry.
                if (main["starsystem"] != null)
                {
                    ship.StorageSystemName = main["starsystem"]["name"].Value<string>();
                }
                if (main["station"] != null)
                {
                    ship.StorageStationName = main["station"]["name"].Value<string>();
                }
                result.Add(ship);
            }
            return result;


        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
