using EliteG19s.BassShaker;
using EliteG19s.BassShakerEffects;
using NAudio.Wave;
using Xunit;

namespace EliteG19s.Media.Tests;

// A hyperspace jump kicks the bass shaker; what reaches the output is non-silent and within the limiter's ceiling.
[Collection(AudioOutputCollection.Name)]
public class BassShakerTests
{
    [Fact]
    public void AJumpKickReachesTheOutputWithinTheLimiterCeiling()
    {
        using var folder = new TempFolder();
        string played = AudioOutput.CaptureOutputInto(folder);
        using var shaker = new BassShakerManager(null, () => BassShakerManager.CreateTelemetrySnapshot(null, null), null, null, null, null);
        shaker.Start();
        Assert.True(shaker.IsEnabled);

        // What the journal's StartJump (hyperspace) handler plays.
        shaker.PlayFSDJumpKick();
        Thread.Sleep(2200);
        shaker.Stop();

        float[] samples = ReadSamples(Assert.Single(Directory.GetFiles(played, "*.wav")));
        float peak = samples.Max(Math.Abs);
        Assert.True(peak > 0.2f, $"peak {peak}");
        Assert.True(peak <= BassShakerOutputLimiter.DefaultSafetyCeiling + 1e-6f, $"peak {peak}");
        // The kick fades out: its last tenth of a second is far quieter than its loudest part.
        Assert.True(samples.Skip(samples.Length - 2000).Max(Math.Abs) < peak / 4);
    }

    [Fact]
    public void AnInterdictionUnderFireStaysWithinTheLimiterCeiling()
    {
        using var folder = new TempFolder();
        string played = AudioOutput.CaptureOutputInto(folder);
        using var shaker = new BassShakerManager(null, () => BassShakerManager.CreateTelemetrySnapshot(null, null), null, null, null, null);
        shaker.Start();

        // What the status handler (being interdicted, shields down, danger) and an UnderAttack event play in one moment.
        shaker.PlayInterdictionEffect();
        shaker.PlayShieldDownEffect();
        shaker.PlayUnderAttackEffect();
        shaker.PlayDangerEffect();
        Thread.Sleep(1000);
        shaker.Stop();

        float[] samples = ReadSamples(Assert.Single(Directory.GetFiles(played, "*.wav")));
        float peak = samples.Max(Math.Abs);
        Assert.True(peak > 0.9f, $"the pile-up did not reach the limiter: peak {peak}");
        Assert.True(peak <= BassShakerOutputLimiter.DefaultSafetyCeiling + 1e-6f, $"peak {peak}");
    }

    private static float[] ReadSamples(string path)
    {
        using var reader = new WaveFileReader(path);
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        int read = reader.ToSampleProvider().Read(samples, 0, samples.Length);
        return samples.Take(read).ToArray();
    }
}
