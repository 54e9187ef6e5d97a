/*
 * Converts a body's parent chain between JSON and a list of Parent entries. In JSON, each entry is
 * a one-key object whose key names the parent type and whose value is the body id. Reading maps
 * the key without regard to case. If the input is not an array, or any step throws, the whole
 * result is null.
 */
using EDDBInfo.Models.Edsm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDDBInfo.Models.Spansh
{
    public class ParentsConverter : JsonConverter<List<Parent?>>
    {
        public override List<Parent?>? ReadJson(JsonReader reader, Type objectType, List<Parent?>? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            List<Parent?> result = [];
            try
            {
                // Parents is an array where each item is a dictionary like { "Star": 546 }
                JToken token = JToken.Load(reader);

                // A JSON null or a lone object is not treated as an empty chain. It yields null.
                if (token.Type != JTokenType.Array)
                    return null;

                foreach (var item in (token as JArray)!)
                {
                    // Items that are not objects, or objects with no properties, are skipped
                    // without adding an entry. Only the first property of each object is used.
                    if (item is JObject dict && dict.Properties().Any())
                    {
                        // Typically exactly one key-value pair per dictionary
                        var prop = dict.Properties().First();
                        // Lowercasing lets "Star", "STAR" and "star" all map to ParentType.Star.
                        var typeString = prop.Name?.ToLowerInvariant();
                        // A value that cannot be converted to int throws. The catch below then
                        // returns null for the whole list, not just this item.
                        int bodyId = prop.Value.ToObject<int>();

                        ParentType parentType = typeString switch
                        {
                            "star" => ParentType.Star,
                            "planet" => ParentType.Planet,
                            "null" => ParentType.Null,
                            _ => ParentType.Unknown
                        };

                        result.Add(new Parent { Type = parentType, BodyId = bodyId });
                    }
                }
            }
            catch
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// A null list is written as an empty array, not as JSON null. Keys are always written in
        /// lowercase.
        /// </summary>
        public override void WriteJson(JsonWriter writer, List<Parent?> value, JsonSerializer serializer)
        {
            JArray array = [];

            if (value != null)
            {
                foreach (var parent in value)
                {
                    // Unknown is written as "null", so an Unknown parent reads back as
                    // ParentType.Null.
                    string typeString = parent!.Type switch
                    {
                        ParentType.Star => "star",
                        ParentType.Planet => "planet",
                        ParentType.Null => "null",
                        _ => "null"
                    };

                    JObject dict = new() // Each list element is "type": bodyId
                    {
                        { typeString, parent.BodyId }
                    };
                    array.Add(dict);
                }
            }

            // Write the array to the output
            array.WriteTo(writer);
        }
    }

}
