extern alias plugin;
using NAudio.Wave;
using Xunit;
using Proxy = plugin::EliteG19s.VoiceAttack.RemoteControlProxy;

namespace EliteG19s.Core.Tests;

// A music folder plays through the running program's audio controller onto the output stand-in.
[Collection(ProgramCollection.Name)]
public class MusicFolderTests(ProgramFixture program)
{
    // An unusual rate tells the music's output files from the program's other sounds.
    private static readonly WaveFormat TrackFormat = new(11025, 16, 1);

    private static void WriteTone(string path, double frequency)
    {
        var samples = Enumerable.Range(0, TrackFormat.SampleRate * 4)
            .Select(i => (short)(12000 * Math.Sin(2 * Math.PI * frequency * i / TrackFormat.SampleRate))).ToArray();
        using var writer = new WaveFileWriter(path, TrackFormat);
        writer.WriteSamples(samples, 0, samples.Length);
    }

    private static bool Advances(Func<TimeSpan?> time)
    {
        var before = time();
        Thread.Sleep(400);
        return time() > before;
    }

    private static bool HasTrackSound(string file)
    {
        try
        {
            using var reader = new WaveFileReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            if (reader.WaveFormat.SampleRate != TrackFormat.SampleRate) return false;
            var bytes = new byte[reader.Length];
            int read = reader.Read(bytes, 0, bytes.Length);
            return Enumerable.Range(0, read / 2).Any(i => Math.Abs(BitConverter.ToInt16(bytes, 2 * i)) > 1000);
        }
        catch (Exception ex) when (ex is FormatException or IOException)
        {
            return false; // still being written
        }
    }

    [Fact]
    public async Task FolderPlaysWithNextPauseAndResume()
    {
        using var music = new TempFolder();
        WriteTone(Path.Combine(music.Path, "01 Low.wav"), 440);
        WriteTone(Path.Combine(music.Path, "02 High.wav"), 880);
        var player = program.Sm.MusicPlayer;
        var controller = program.Sm.AudioController;

        player.PlayFromMusicFolder(music.Path);
        Assert.True(ProgramFixture.Eventually(() => player.IsPlaying && controller.AudioProvider is EliteG19s.Music.MusicPlayer.MusicAudioProvider && player.CurrentTime > TimeSpan.Zero));
        string first = player.CurrentPath;

        controller.AudioProvider.Next();
        Assert.True(ProgramFixture.Eventually(() => player.CurrentPath != first && player.CurrentTime > TimeSpan.Zero), "next did not change the track");
        Assert.StartsWith(music.Path, player.CurrentPath);

        controller.AudioProvider.TogglePause();
        Assert.True(ProgramFixture.Eventually(() => !player.IsPlaying && !Advances(() => player.CurrentTime)), "pause did not stop the track");
        controller.AudioProvider.Resume();
        Assert.True(ProgramFixture.Eventually(() => player.IsPlaying && Advances(() => player.CurrentTime)), "resume did not go on");
        await player.Stop();

        // One output file per playback: both tracks reached the output with sound in them.
        var played = Directory.GetFiles(program.AudioFolder, "*.wav").Where(HasTrackSound);
        Assert.True(ProgramFixture.Eventually(() => played.Count() >= 2), "the output did not receive both tracks");
    }

    [Fact]
    public async Task APlaylistFromTheVoiceHostPlaysInsteadOfTheFolder()
    {
        using var music = new TempFolder();
        using var list = new TempFolder();
        WriteTone(Path.Combine(music.Path, "01 Low.wav"), 440);
        WriteTone(Path.Combine(music.Path, "02 High.wav"), 880);
        WriteTone(Path.Combine(list.Path, "Listed.wav"), 660);
        File.WriteAllText(Path.Combine(list.Path, "list.m3u"), "#EXTM3U\nListed.wav\n");
        var player = program.Sm.MusicPlayer;
        player.PlayFromMusicFolder(music.Path);
        Assert.True(ProgramFixture.Eventually(() => player.IsPlaying && player.CurrentTime > TimeSpan.Zero));
        string first = player.CurrentPath;

        new Proxy().ListenToPlaylist(Path.Combine(list.Path, "list.m3u"));

        Assert.True(ProgramFixture.Eventually(() => player.CurrentPath != first));
        Assert.Equal(Path.Combine(list.Path, "Listed.wav"), player.CurrentPath);
        await player.Stop();
    }

    [Fact]
    public async Task AFolderWhoseFilesHaveUpperCaseExtensionsPlays()
    {
        using var music = new TempFolder();
        string track = Path.Combine(music.Path, "01 LOW.WAV");
        WriteTone(track, 440);
        var player = program.Sm.MusicPlayer;

        player.PlayFromMusicFolder(music.Path);

        Assert.True(ProgramFixture.Eventually(() => player.IsPlaying && player.CurrentPath == track), "playing: " + player.CurrentPath);
        await player.Stop();
    }
}
