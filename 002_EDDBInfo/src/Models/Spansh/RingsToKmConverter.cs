/*
 * Converts ring arrays so that radii in memory are one thousandth of their JSON values. On read,
 * each ring is deserialized and both radii are divided by 1000. On write, each ring is serialized
 * and both radii are multiplied back, so a round trip restores the JSON numbers.
 */
using EDDBInfo.Models.Edsm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
    internal class RingsToKmConverter : JsonConverter<List<Ring>>
    {
        public override List<Ring>? ReadJson(JsonReader reader, Type objectType, List<Ring>? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            // Only JSON null gives null. Any other token that is not an array gives an empty list.
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            List<Ring> rings = [];
            // Parse each item as a Ring
            if (token.Type == JTokenType.Array)
            {
                foreach (var item in (token as JArray)!)
                {
                    // Each ring is guarded on its own, so one malformed item is dropped while the
                    // rest are kept.
                    try
                    {
                        Ring? rr = item.ToObject<Ring>(serializer);
                        if(rr != null)
                        {
                            // For example, an innerRadius of 2,500,000 in JSON becomes 2500 here.
                            rr.InnerRadius /= 1000;
                            rr.OuterRadius /= 1000;
                            rings.Add(rr);
                        }
                    }
                    catch { }
                }
            }
            return rings;

        }

        public override void WriteJson(JsonWriter writer, List<Ring>? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            JArray array = [];
            foreach (var ring in value)
            {
                JObject jObj = JObject.FromObject(ring, serializer);
                // Only numeric tokens are scaled. A missing or non-numeric radius is passed
                // through unchanged.
                if (jObj["innerRadius"]?.Type == JTokenType.Float || jObj["innerRadius"]?.Type == JTokenType.Integer)
                {
                    double ir = jObj["innerRadius"]!.ToObject<double>();
                    // For example, 2500 in memory is written as 2,500,000, the inverse of the
                    // division on read.
                    jObj["innerRadius"] = ir * 1000;
                }
                if (jObj["outerRadius"]?.Type == JTokenType.Float || jObj["outerRadius"]?.Type == JTokenType.Integer)
                {
                    double or = jObj["outerRadius"]!.ToObject<double>();
                    jObj["outerRadius"] = or * 1000;
                }
                array.Add(jObj);
            }
            array.WriteTo(writer);
        }

        public override bool CanWrite => true;
    }
}
