/*
 * Converts CultureInfo values to and from JSON strings by culture name. Null or empty names read
 * as null, and names that do not resolve to a culture also read as null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EdgeTTS;

public class CultureInfoJsonConverter : JsonConverter<CultureInfo>
{
    public override CultureInfo Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        if (string.IsNullOrEmpty(value))
            return null;
        try
        {
            return CultureInfo.GetCultureInfo(value);
        }
        catch (CultureNotFoundException)
        {
            // An unrecognized culture name yields null instead of failing deserialization.
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, CultureInfo value, JsonSerializerOptions options)
    {
        // A null culture is written as JSON null.
        writer.WriteStringValue(value?.Name);
    }
}
