// Stand-in for the online neural voice service behind EdgeTTS.TTSManager (voice list + SSML synthesis to MP3).
// No network here: the voices are the languages of the local espeak-ng, speech is synthesized by espeak-ng
// and encoded to MP3 with libmp3lame. Without espeak-ng the voice list is empty and the audio is empty.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace EdgeTTSService;

public sealed class VoiceService
{
    private static readonly string[] MaleVariants = { "m1", "m2", "m3", "m4", "m5", "m6", "m7" };
    private static readonly string[] FemaleVariants = { "f1", "f2", "f3", "f4", "f5" };
    private HashSet<string> espeakLanguages;

    public string EspeakPath { get; set; } = Environment.GetEnvironmentVariable("ESPEAK_NG") ?? "espeak-ng";

    /// <summary>The voice list as the service's JSON: one male and one female voice per espeak-ng language that .NET knows.</summary>
    public async Task<string> GetVoiceListJsonAsync(CancellationToken ct = default)
    {
        var list = new List<object>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lang in await GetEspeakLanguagesAsync(ct).ConfigureAwait(false))
        {
            CultureInfo culture = TryCulture(lang);
            if (culture == null || !seen.Add(culture.Name))
                continue;
            foreach (var gender in new[] { "Male", "Female" })
                list.Add(new
                {
                    Name = $"eSpeak NG ({culture.Name}, {gender})",
                    ShortName = $"{culture.Name}-Espeak{gender}",
                    FriendlyName = $"eSpeak NG {culture.EnglishName} {gender}",
                    Gender = gender,
                    Locale = culture.Name,
                    VoiceTag = new { ContentCategories = new[] { "General" }, VoicePersonalities = new[] { "Plain" } },
                });
        }
        return JsonSerializer.Serialize(list);
    }

    /// <summary>Speaks the text of an SSML document with the voice it names; returns MP3 bytes or an empty array.</summary>
    public async Task<byte[]> SynthesizeAsync(string ssml, CultureInfo fallbackCulture, CancellationToken ct = default)
    {
        string voiceName = null, rate = null, pitch = null, text;
        try
        {
            var doc = XDocument.Parse(ssml);
            var voice = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "voice");
            var prosody = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "prosody");
            voiceName = (string)voice?.Attribute("name");
            rate = (string)prosody?.Attribute("rate");
            pitch = (string)prosody?.Attribute("pitch");
            text = string.Join(" ", doc.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0));
        }
        catch (System.Xml.XmlException)
        {
            text = ssml;
        }
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<byte>();

        var languages = await GetEspeakLanguagesAsync(ct).ConfigureAwait(false);
        string lang = ResolveLanguage(voiceName, fallbackCulture, languages);
        if (lang == null)
            return Array.Empty<byte>();
        string variant = PickVariant(voiceName);
        int speed = (int)Math.Round(Math.Clamp(175 * (1 + ParsePercent(rate) / 100.0), 80, 450));
        int pitchValue = (int)Math.Round(Math.Clamp(50 + ParsePercent(pitch) / 2.0, 0, 99));
        byte[] wav = await RunAsync($"-v {lang}+{variant} -s {speed} -p {pitchValue} --stdout", text, ct).ConfigureAwait(false);
        return wav == null ? Array.Empty<byte>() : EncodeMp3(wav);
    }

    private async Task<IReadOnlyCollection<string>> GetEspeakLanguagesAsync(CancellationToken ct)
    {
        if (espeakLanguages != null)
            return espeakLanguages;
        byte[] output = await RunAsync("--voices", null, ct).ConfigureAwait(false);
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (output != null)
            foreach (var line in Encoding.UTF8.GetString(output).Split('\n').Skip(1))
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    set.Add(parts[1]);
            }
        return espeakLanguages = set;
    }

    private static CultureInfo TryCulture(string name)
    {
        try
        {
            var c = CultureInfo.GetCultureInfo(name);
            return c.Name.Length == 0 ? null : c;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    // The voice name starts with its locale ("en-US-AvaNeural", "af-EspeakMale"); the longest known prefix wins.
    private static string ResolveLanguage(string voiceName, CultureInfo fallback, IReadOnlyCollection<string> languages)
    {
        var candidates = new List<string>();
        var parts = (voiceName ?? string.Empty).Split('-');
        for (int n = parts.Length - 1; n >= 1; n--)
            candidates.Add(string.Join("-", parts.Take(n)));
        if (fallback != null)
            candidates.Add(fallback.Name);
        candidates.Add("en");
        foreach (var candidate in candidates)
        {
            var culture = TryCulture(candidate);
            if (culture == null)
                continue;
            if (languages.Contains(culture.Name))
                return culture.Name.ToLowerInvariant();
            if (languages.Contains(culture.TwoLetterISOLanguageName))
                return culture.TwoLetterISOLanguageName;
        }
        return null;
    }

    // Gendered names pick that variant; other names get a variant fixed by the name, so each voice keeps its sound.
    private static string PickVariant(string voiceName)
    {
        if (string.IsNullOrEmpty(voiceName))
            return MaleVariants[0];
        int hash = 0;
        foreach (char c in voiceName)
            hash = unchecked(hash * 31 + c);
        hash &= int.MaxValue;
        if (voiceName.EndsWith("Female", StringComparison.OrdinalIgnoreCase))
            return FemaleVariants[hash % FemaleVariants.Length];
        if (voiceName.EndsWith("Male", StringComparison.OrdinalIgnoreCase))
            return MaleVariants[hash % MaleVariants.Length];
        return (hash & 1) == 0 ? MaleVariants[hash % MaleVariants.Length] : FemaleVariants[hash % FemaleVariants.Length];
    }

    // "+10%", "-5.00%", "+8Hz" (read as per cent of a 200 Hz base), "default"
    private static double ParsePercent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        value = value.Trim();
        bool hz = value.EndsWith("Hz", StringComparison.OrdinalIgnoreCase);
        string number = value.TrimEnd('%', 'H', 'h', 'Z', 'z');
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            return 0;
        return hz ? v / 2.0 : v;
    }

    private async Task<byte[]> RunAsync(string arguments, string input, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(EspeakPath, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        try
        {
            using var process = Process.Start(psi);
            using var reg = ct.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } });
            var stderr = process.StandardError.ReadToEndAsync();
            if (input != null)
            {
                var bytes = new UTF8Encoding(false).GetBytes(input);
                await process.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            process.StandardInput.Close();
            var output = new MemoryStream();
            await process.StandardOutput.BaseStream.CopyToAsync(output).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            process.WaitForExit();
            ct.ThrowIfCancellationRequested();
            return process.ExitCode == 0 ? output.ToArray() : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    // 16-bit PCM WAV (as espeak-ng writes it) to MP3.
    private static byte[] EncodeMp3(byte[] wav)
    {
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
            return Array.Empty<byte>();
        int channels = BitConverter.ToInt16(wav, 22), sampleRate = BitConverter.ToInt32(wav, 24);
        int pos = 12, dataStart = -1;
        while (pos + 8 <= wav.Length)
        {
            string id = Encoding.ASCII.GetString(wav, pos, 4);
            int size = BitConverter.ToInt32(wav, pos + 4);
            if (id == "data") { dataStart = pos + 8; break; }
            pos += 8 + size + (size & 1);
        }
        if (dataStart < 0 || channels < 1)
            return Array.Empty<byte>();
        int frames = (wav.Length - dataStart) / 2 / channels;
        var left = new short[frames];
        for (int i = 0; i < frames; i++)
            left[i] = BitConverter.ToInt16(wav, dataStart + i * 2 * channels);
        try
        {
            IntPtr lame = Lame.lame_init();
            try
            {
                Lame.lame_set_in_samplerate(lame, sampleRate);
                Lame.lame_set_num_channels(lame, 1);
                // MPEG-1 frames: the managed MP3 decoder (NLayer) misreads the MPEG-2 frames of 22 kHz input.
                Lame.lame_set_out_samplerate(lame, 44100);
                Lame.lame_set_mode(lame, 3);
                Lame.lame_set_brate(lame, 48);
                if (Lame.lame_init_params(lame) < 0)
                    return Array.Empty<byte>();
                var buffer = new byte[frames + frames / 4 + 7200];
                int n = Lame.lame_encode_buffer(lame, left, left, frames, buffer, buffer.Length);
                var output = new MemoryStream();
                if (n > 0) output.Write(buffer, 0, n);
                n = Lame.lame_encode_flush(lame, buffer, buffer.Length);
                if (n > 0) output.Write(buffer, 0, n);
                return output.ToArray();
            }
            finally
            {
                Lame.lame_close(lame);
            }
        }
        catch (DllNotFoundException)
        {
            return Array.Empty<byte>();
        }
    }

    private static class Lame
    {
        private const string Lib = "libmp3lame.so.0";
        [DllImport(Lib)] public static extern IntPtr lame_init();
        [DllImport(Lib)] public static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] public static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] public static extern int lame_set_out_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] public static extern int lame_set_mode(IntPtr gfp, int mode);
        [DllImport(Lib)] public static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lib)] public static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] public static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int size);
        [DllImport(Lib)] public static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
        [DllImport(Lib)] public static extern int lame_close(IntPtr gfp);
    }
}
