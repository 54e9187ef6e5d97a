// Stand-in for NAudio's Windows output devices (WinMM WaveOut/WaveOutEvent, WASAPI WasapiOut). There is no sound card
// here: a player pulls samples from its provider at the real-time rate, raises PlaybackStopped when the provider ends
// or Stop is called, and when the environment variable ELITEG19S_AUDIO_DIR names a folder it writes what it plays
// there as a WAV file (one file per playback).
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public abstract class WavePlayerStandIn : IWavePlayer
{
    private static int fileCounter;
    private readonly object stateLock = new();
    private readonly ManualResetEventSlim running = new(false);
    private IWaveProvider? source;
    private Thread? thread;
    private volatile bool stopRequested;
    private long bytesPlayed;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState { get; private set; }

    public float Volume { get; set; } = 1f;

    /// <summary>How far, in milliseconds, the player may read ahead of the real-time clock.</summary>
    public int DesiredLatency { get; set; } = 200;

    public WaveFormat OutputWaveFormat => source?.WaveFormat!;

    public void Init(IWaveProvider waveProvider)
    {
        if (PlaybackState != PlaybackState.Stopped)
        {
            throw new InvalidOperationException("Can't re-initialize during playback");
        }

        source = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
    }

    public void Play()
    {
        if (source is null)
        {
            throw new InvalidOperationException("Must call Init first");
        }

        lock (stateLock)
        {
            PlaybackState = PlaybackState.Playing;
            running.Set();
            if (thread is null)
            {
                stopRequested = false;
                thread = new Thread(PlaybackThread) { IsBackground = true, Name = GetType().Name };
                thread.Start();
            }
        }
    }

    public void Pause()
    {
        lock (stateLock)
        {
            if (PlaybackState == PlaybackState.Playing)
            {
                PlaybackState = PlaybackState.Paused;
                running.Reset();
            }
        }
    }

    public void Stop()
    {
        Thread? playing;
        lock (stateLock)
        {
            playing = thread;
            stopRequested = true;
            running.Set();
        }

        // Like the real devices, Stop returns once the playback thread is done; PlaybackStopped is raised there.
        if (playing is not null && playing != Thread.CurrentThread)
        {
            playing.Join();
        }
    }

    private void PlaybackThread()
    {
        Exception? error = null;
        WaveFileWriter? writer = null;
        try
        {
            var format = source!.WaveFormat;
            var bytesPerSecond = Math.Max(1, format.AverageBytesPerSecond);
            var blockAlign = Math.Max(1, format.BlockAlign);
            // 20 ms per read, whole frames only.
            var buffer = new byte[Math.Max(blockAlign, bytesPerSecond / 50 / blockAlign * blockAlign)];
            var clock = new Stopwatch();
            while (!stopRequested)
            {
                if (!running.IsSet)
                {
                    clock.Stop();
                    running.Wait();
                    continue;
                }

                clock.Start();
                var aheadMs = Interlocked.Read(ref bytesPlayed) * 1000.0 / bytesPerSecond - clock.ElapsedMilliseconds;
                if (aheadMs > DesiredLatency)
                {
                    Thread.Sleep((int)Math.Min(aheadMs - DesiredLatency + 1, 20));
                    continue;
                }

                int read = source.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    // The provider has ended: let the buffered audio finish in real time.
                    while (!stopRequested && Interlocked.Read(ref bytesPlayed) * 1000.0 / bytesPerSecond > clock.ElapsedMilliseconds)
                    {
                        Thread.Sleep(5);
                    }

                    break;
                }

                writer ??= CreateWriter(format);
                if (writer is not null)
                {
                    ApplyVolume(format, buffer, read);
                    writer.Write(buffer, 0, read);
                }

                Interlocked.Add(ref bytesPlayed, read);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            try
            {
                writer?.Dispose();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"{GetType().Name}: could not finish the WAV file: {ex.Message}");
            }
        }

        lock (stateLock)
        {
            thread = null;
            PlaybackState = PlaybackState.Stopped;
            running.Reset();
        }

        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    /// <summary>Scales 16-bit PCM and 32-bit float samples by Volume, as the device's volume would.</summary>
    private void ApplyVolume(WaveFormat format, byte[] buffer, int count)
    {
        var volume = Volume;
        if (volume == 1f)
        {
            return;
        }

        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            for (int i = 0; i + 1 < count; i += 2)
            {
                var sample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, BitConverter.ToInt16(buffer, i) * volume));
                buffer[i] = (byte)sample;
                buffer[i + 1] = (byte)(sample >> 8);
            }
        }
        else if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            for (int i = 0; i + 3 < count; i += 4)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToSingle(buffer, i) * volume), 0, buffer, i, 4);
            }
        }
    }

    private WaveFileWriter? CreateWriter(WaveFormat format)
    {
        var folder = Environment.GetEnvironmentVariable("ELITEG19S_AUDIO_DIR");
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(folder);
            var name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref fileCounter):D4}-{GetType().Name}.wav";
            return new WaveFileWriter(Path.Combine(folder, name), format);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"{GetType().Name}: could not write played audio to {folder}: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Stop();
        }
    }
}

public class WaveOutEvent : WavePlayerStandIn
{
    /// <summary>-1 is the default output.</summary>
    public int DeviceNumber { get; set; } = -1;
}

public class WaveOut : WaveOutEvent
{
    public static int DeviceCount => 1;

    public static WaveOutCapabilities GetCapabilities(int devNumber) =>
        devNumber is 0 or -1
            ? new WaveOutCapabilities(MMDevice.DefaultOutput.FriendlyName)
            : throw new ArgumentOutOfRangeException(nameof(devNumber));
}

public struct WaveOutCapabilities(string productName)
{
    public string ProductName { get; } = productName;
}

public class WasapiOut : WavePlayerStandIn
{
    public WasapiOut() : this(MMDevice.DefaultOutput, AudioClientShareMode.Shared, true, 200)
    {
    }

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        DesiredLatency = latency;
    }
}
