using System.Globalization;
using EdgeTTS;
using EdgeTTSService;
using NAudio.Wave;
using Xunit;

namespace EliteG19s.Tests;

// Part 009: voices and speech from the voice service (here its local espeak-ng stand-in).
public class TtsManagerTests
{
    [Fact]
    public async Task ListsVoicesAndTurnsSsmlIntoMp3Audio()
    {
        var tts = TTSManager.Create(NewFolder());

        var voices = (await tts.GetVoices()).ToList();
        var voice = voices.First(v => v.Locale.Name == "en-GB" && v.VoiceGender == VoiceGender.Female);
        var mp3 = await tts.SpeakAsync($"""
            <speak version="1.0" xmlns="http://www.w3.org/2001/10/synthesis" xml:lang="en-GB"><voice name="{voice.ShortName}"><prosody rate="+10%" pitch="+5Hz">Welcome to Jameson Memorial, commander. Docking request granted, proceed to landing pad twelve.</prosody></voice></speak>
            """);

        Assert.Contains(voices, v => v.VoiceGender == VoiceGender.Male && v.Locale.TwoLetterISOLanguageName == "en");
        // Decoded the way the program plays it: the whole sentence, to its end.
        using var audio = new Mp3FileReader(new MemoryStream(mp3));
        long decoded = 0;
        for (int n; (n = audio.Read(new byte[16384], 0, 16384)) > 0;)
            decoded += n;
        Assert.InRange(audio.TotalTime, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15));
        Assert.Equal(audio.Length, decoded);
    }

    [Fact]
    public async Task KeepsTheVoiceListInTheDataFolderButNotAnEmptyAnswer()
    {
        var folder = NewFolder();
        var listed = (await TTSManager.Create(folder).GetVoices()).Count();
        var unreachable = new VoiceService { EspeakPath = "/nonexistent/espeak-ng" };

        var fromFolder = await TTSManager.Create(folder, CultureInfo.InvariantCulture, unreachable).GetVoices();
        var emptyFolder = NewFolder();
        var none = await TTSManager.Create(emptyFolder, CultureInfo.InvariantCulture, unreachable).GetVoices();

        Assert.Equal(listed, fromFolder.Count());
        Assert.True(listed > 0);
        Assert.Empty(none);
        Assert.False(Directory.Exists(emptyFolder) && Directory.EnumerateFileSystemEntries(emptyFolder).Any());
    }

    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "tts-tests-" + Guid.NewGuid());
}
