/*
 * Read-only Json.NET converter that turns a JSON object into TObject and any other token into a
 * fresh default TObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace CompanionService.JsonConverters
{
    internal class EmptyArrayOrObjectConverter<TObject> : JsonConverter
        where TObject : new()
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TObject);
        }

        /// <summary>
        /// With no write support, Json.NET writes TObject its usual way and never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            if (token == null) { return null; }

            // A non-object token, e.g. an empty array [] or a number, yields new TObject() instead
            // of a deserialization error.
            if (!(token is JObject obj))
            {
                return new TObject();
            }
            return obj.ToObject<TObject>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
