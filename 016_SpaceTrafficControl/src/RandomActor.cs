using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EdgeTTS;

namespace SpaceTrafficControl;

/// <summary>
/// An actor with a voice, rate, pitch and stereo position drawn from a random stream, preferring
/// voices of the traffic language.
/// </summary>
public class RandomActor : Actor
{
    private RandomActor(TrafficManager trafficManager, SpeechType type, string name, string voiceName, CultureInfo language)
        : base(trafficManager, type, name, voiceName, language)
    {
    }

    public static async Task<Actor> Create(
        TrafficManager trafficManager,
        SpeechType type,
        string name,
        Random random,
        CultureInfo language,
        string allegiance,
        Dictionary<string, VoiceOptions> voiceOptions)
    {
        random ??= new Random();
        IReadOnlyList<AzureVoice> voices = await GetSortedVoicesAsync(trafficManager?._ttsManager, trafficManager, VoiceGender.None).ConfigureAwait(false);
        // Voices switched off in the options are never drawn.
        AzureVoice[] enabled = voices
            .Where(v => voiceOptions == null || !voiceOptions.TryGetValue(v.ShortName, out VoiceOptions o) || o == null || o.IsEnabled)
            .ToArray();
        AzureVoice[] sameLanguage = enabled
            .Where(v => language == null || string.Equals(v.Locale?.TwoLetterISOLanguageName, language.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        AzureVoice[] pool = sameLanguage.Length > 0 ? sameLanguage : enabled;
        AzureVoice voice = pool.Length > 0 ? pool[random.Next(pool.Length)] : null;

        VoiceOptions options = voice != null && voiceOptions != null && voiceOptions.TryGetValue(voice.ShortName, out VoiceOptions found) && found != null
            ? found
            : new VoiceOptions();
        return new RandomActor(trafficManager, type, name, voice?.ShortName ?? trafficManager?.Options?.DefaultVoiceName, voice?.Locale ?? language)
        {
            BasePitch = options.MinPitch + (options.MaxPitch - options.MinPitch) * random.NextDouble(),
            BaseRate = options.MinRate + (options.MaxRate - options.MinRate) * random.NextDouble(),
            Pan = (float)(random.NextDouble() * 2 - 1),
            DeltaY = (float)(random.NextDouble() * 100 - 50),
        };
    }
}
