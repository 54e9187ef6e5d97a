using System.Globalization;
using System.Text.Json.Serialization;

namespace EdgeTTS;

public class AzureVoice
{
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string FriendlyName { get; set; }
    public string Gender { get; set; }

    [JsonConverter(typeof(CultureInfoJsonConverter))]
    public CultureInfo Locale { get; set; }

    public VoiceTag VoiceTag { get; set; }

    // Multilingual voices carry the word in their short name (e.g. "en-US-AvaMultilingualNeural").
    [JsonIgnore]
    public bool IsMultilingual => ShortName?.IndexOf("Multilingual", System.StringComparison.OrdinalIgnoreCase) >= 0;

    [JsonIgnore]
    public VoiceGender VoiceGender => System.Enum.TryParse(Gender, true, out VoiceGender g) ? g : VoiceGender.None;

    public override string ToString() => FriendlyName ?? ShortName ?? Name;
}
