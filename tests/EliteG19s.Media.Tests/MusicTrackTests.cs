using AudioStreamer;
using EliteG19s.Music;
using NAudio.Wave;
using Xunit;

namespace EliteG19s.Media.Tests;

// A music file plays through the program's track player onto the output device, with pause and resume.
[Collection(AudioOutputCollection.Name)]
public class MusicTrackTests
{
    [Fact]
    public void ATrackPlaysPausesAndResumesToItsEndOnTheOutput()
    {
        using var folder = new TempFolder();
        string track = Path.Combine(folder.Path, "01 Tone.wav");
        var length = TimeSpan.FromSeconds(1.5);
        short[] tone = WriteTone(track, 440, length);
        string played = AudioOutput.CaptureOutputInto(folder);
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        using var devices = new AudioDeviceManager(options);
        using var player = new MediaFoundationTrackPlayer(track, devices) { Volume = 1f };
        using var ended = new ManualResetEventSlim();
        player.OnTrackEnded += (_, _) => ended.Set();

        player.Play();
        Assert.True(AudioOutput.Eventually(() => player.CurrentTime > TimeSpan.Zero));
        player.Pause();
        TimeSpan? pausedAt = null;
        Assert.True(AudioOutput.Eventually(() =>
        {
            var before = player.CurrentTime;
            Thread.Sleep(400);
            pausedAt = player.CurrentTime;
            return pausedAt == before;
        }), "playback did not stop moving");
        Assert.True(pausedAt < length, $"paused at {pausedAt}");
        player.Resume();

        Assert.True(ended.Wait(10000), "the track did not end");
        Assert.Equal(tone, ReadSamples(Assert.Single(Directory.GetFiles(played, "*.wav"))));
    }

    [Fact]
    public void ATrackGivenAsAUriPlaysAndAnEndHandlerCanPlayItAgain()
    {
        using var folder = new TempFolder();
        string track = Path.Combine(folder.Path, "02 Tone.wav");
        short[] tone = WriteTone(track, 660, TimeSpan.FromSeconds(0.5));
        string played = AudioOutput.CaptureOutputInto(folder);
        var options = new EliteG19sOptions(new Version(1, 0), new[] { "--portable", folder.Path });
        using var devices = new AudioDeviceManager(options);
        using var player = new MediaFoundationTrackPlayer(new Uri(track), null, "Tone", null, devices) { Volume = 1f };
        int ends = 0;
        player.OnTrackEnded += (_, _) => { if (Interlocked.Increment(ref ends) == 1) player.Play(); };

        player.Play();

        Assert.True(AudioOutput.Eventually(() => Volatile.Read(ref ends) == 2), $"the track ended {Volatile.Read(ref ends)} times");
        var outputs = Directory.GetFiles(played, "*.wav");
        Assert.Equal(2, outputs.Length);
        Assert.All(outputs, output => Assert.Equal(tone, ReadSamples(output)));
    }

    private static short[] WriteTone(string path, double frequency, TimeSpan length)
    {
        var format = new WaveFormat(8000, 16, 1);
        var samples = Enumerable.Range(0, (int)(format.SampleRate * length.TotalSeconds))
            .Select(i => (short)(12000 * Math.Sin(2 * Math.PI * frequency * i / format.SampleRate))).ToArray();
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
        return samples;
    }

    private static short[] ReadSamples(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        int read = reader.Read(bytes, 0, bytes.Length);
        var samples = new short[read / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, read);
        return samples;
    }
}
