using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EdgeTTS;
using EliteG19s.Utilities;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SpaceTrafficControl.AudioFilters;

namespace SpaceTrafficControl;

/// <summary>
/// One synthetic voice on the radio: a name, a TTS voice with its rate and pitch, a place in the
/// stereo field (Pan, DeltaY) and the radio effect its transmissions go through.
/// </summary>
public class Actor : IDisposable
{
    private readonly TrafficManager trafficManager;
    private WaveOutEvent output;

    public Actor(TrafficManager trafficManager, SpeechType type, string name, string voiceName, CultureInfo language)
    {
        this.trafficManager = trafficManager;
        Type = type;
        Name = name;
        VoiceName = voiceName;
        Language = language ?? CultureInfo.GetCultureInfo("en");
    }

    public string Name { get; set; }
    public SpeechType Type { get; }
    public string VoiceName { get; set; }
    public CultureInfo Language { get; set; }

    /// <summary>-1 (left) .. 1 (right).</summary>
    public float Pan { get; set; }

    /// <summary>Vertical offset of the speaker, for displays.</summary>
    public float DeltaY { get; set; }

    /// <summary>Added to the voice's own pitch and rate (fractions, 0.05 = +5%).</summary>
    public float PitchChange { get; set; }
    public float RateChange { get; set; }
    public double BasePitch { get; set; }
    public double BaseRate { get; set; }

    public WalkieTalkieOptions WalkieTalkieOptions { get; set; }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// The voices the program may use for the traffic language, sorted by name; with a gender only
    /// voices of that gender.
    /// </summary>
    public static async Task<IReadOnlyList<AzureVoice>> GetSortedVoicesAsync(TTSManager ttsManager, TrafficManager trafficManager, VoiceGender gender)
    {
        if (ttsManager == null)
            return Array.Empty<AzureVoice>();
        IEnumerable<AzureVoice> voices = await ttsManager.GetVoices().ConfigureAwait(false) ?? Enumerable.Empty<AzureVoice>();
        if (gender != VoiceGender.None)
            voices = voices.Where(v => v?.VoiceGender == gender);
        return VoiceCatalog.GetSelectableVoices(voices, trafficManager?.Language, trafficManager?.Options?.PreferredVoiceLocales);
    }

    /// <summary>The SSML document for a line in this actor's voice.</summary>
    public string CreateSsml(string text, bool emergency = false)
    {
        return Speech.CreateSpeech(text, VoiceName, BaseRate + RateChange, BasePitch + PitchChange, Language, emergency: emergency).GetSsml();
    }

    /// <summary>Synthesizes a line; the duration is that of the decoded MP3 (zero for no audio).</summary>
    public async Task<SpeechAudio> SynthesizeAsync(TTSManager ttsManager, string text, bool emergency = false)
    {
        byte[] data = ttsManager == null || string.IsNullOrWhiteSpace(text)
            ? Array.Empty<byte>()
            : await ttsManager.SpeakAsync(CreateSsml(text, emergency)).ConfigureAwait(false) ?? Array.Empty<byte>();
        return new SpeechAudio(data, GetDuration(data));
    }

    internal static TimeSpan GetDuration(byte[] mp3)
    {
        if (mp3 == null || mp3.Length == 0)
            return TimeSpan.Zero;
        try
        {
            using var reader = new Mp3FileReader(new MemoryStream(mp3));
            return reader.TotalTime;
        }
        catch (Exception)
        {
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Plays the audio on the given output device through the radio effects and returns when it
    /// has been played, or when cancelled.
    /// </summary>
    public async Task PlayAsync(SpeechAudio audio, float volume, int deviceNumber, bool useSoundEffects, bool isAdditionalInterference, CancellationToken cancellationToken)
    {
        if (IsDisposed || audio?.Data == null || audio.Data.Length == 0)
            return;

        using var reader = new Mp3FileReader(new MemoryStream(audio.Data));
        ISampleProvider samples = reader.ToSampleProvider();
        if (useSoundEffects && Type != SpeechType.Ship)
        {
            samples = new WalkieTalkieFilter(samples, WalkieTalkieOptions ?? new WalkieTalkieOptions(isAdditionalInterference ? 0.3 : 0.8));
        }

        if (samples.WaveFormat.Channels == 1)
        {
            samples = new PanningSampleProvider(samples) { Pan = Math.Max(-1f, Math.Min(1f, Pan)) };
        }

        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var player = new WaveOutEvent { DeviceNumber = deviceNumber, Volume = Math.Max(0f, Math.Min(1f, volume)) };
        player.PlaybackStopped += (s, e) => done.TrySetResult(true);
        player.Init(new SampleToWaveProvider(samples));
        output = player;
        try
        {
            player.Play();
            using (cancellationToken.Register(() => { try { player.Stop(); } catch (Exception) { } done.TrySetResult(false); }))
            {
                await done.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            output = null;
        }
    }

    /// <summary>Stops a transmission in progress.</summary>
    public void StopTalking()
    {
        try { output?.Stop(); } catch (Exception) { }
    }

    public override string ToString() => Name;

    protected virtual void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;
        if (disposing)
            StopTalking();
        IsDisposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
