using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EdgeTTSService;

namespace EdgeTTS;

/// <summary>
/// Text-to-speech through the online voice service: lists its voices (cached in the data folder
/// for a day) and turns SSML into MP3 audio.
/// </summary>
public class TTSManager
{
    private static readonly TimeSpan VoiceListLifetime = TimeSpan.FromDays(1);
    private readonly string voicesFile;
    private readonly VoiceService service;
    private readonly SemaphoreSlim voicesLock = new SemaphoreSlim(1, 1);
    private IReadOnlyList<AzureVoice> voices;

    public CultureInfo Culture { get; }

    private TTSManager(string dataFolder, CultureInfo culture, VoiceService service)
    {
        voicesFile = string.IsNullOrEmpty(dataFolder) ? null : Path.Combine(dataFolder, "tts-voices.json");
        Culture = culture ?? CultureInfo.CurrentUICulture;
        this.service = service ?? new VoiceService();
    }

    public static TTSManager Create(string dataFolder) => Create(dataFolder, CultureInfo.CurrentUICulture, null);

    public static TTSManager Create(string dataFolder, CultureInfo culture, VoiceService service) => new TTSManager(dataFolder, culture, service);

    public async Task<IEnumerable<AzureVoice>> GetVoices()
    {
        if (voices != null)
            return voices;
        await voicesLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (voices != null)
                return voices;
            var cached = ReadVoices(ReadCachedVoiceList());
            if (cached.Count > 0)
                return voices = cached;
            string json = await service.GetVoiceListJsonAsync().ConfigureAwait(false);
            var fetched = ReadVoices(json);
            // An empty answer is not kept, so the next call asks the service again.
            if (fetched.Count == 0)
                return fetched;
            WriteCachedVoiceList(json);
            return voices = fetched;
        }
        finally
        {
            voicesLock.Release();
        }
    }

    /// <summary>Synthesizes the SSML document and returns MP3 bytes (empty when the service gives no audio).</summary>
    public async Task<byte[]> SpeakAsync(string ssml)
    {
        if (string.IsNullOrWhiteSpace(ssml))
            return Array.Empty<byte>();
        return await service.SynthesizeAsync(ssml, Culture).ConfigureAwait(false) ?? Array.Empty<byte>();
    }

    private static IReadOnlyList<AzureVoice> ReadVoices(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<AzureVoice>();
        try
        {
            return JsonSerializer.Deserialize<List<AzureVoice>>(json)?.Where(v => v?.ShortName != null).ToList() ?? new List<AzureVoice>();
        }
        catch (JsonException)
        {
            return Array.Empty<AzureVoice>();
        }
    }

    private string ReadCachedVoiceList()
    {
        try
        {
            if (voicesFile != null && File.Exists(voicesFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(voicesFile) < VoiceListLifetime)
                return File.ReadAllText(voicesFile);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    private void WriteCachedVoiceList(string json)
    {
        try
        {
            if (voicesFile == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(voicesFile));
            File.WriteAllText(voicesFile, json);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
