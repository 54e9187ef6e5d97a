// Stand-in for WASAPI loopback capture: the NAudio 3 WasapiRecorder family that part 001 is written against.
// There is no sound card here, so a recorder delivers silence in 10 ms buffers at the device's mix format
// (48 kHz stereo float) until it is stopped.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public delegate void CaptureDataAvailableHandler(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition);

public class WasapiRecorderBuilder
{
    private MMDevice? device;

    public WasapiRecorderBuilder WithDevice(MMDevice device)
    {
        this.device = device;
        return this;
    }

    public WasapiRecorderBuilder WithSharedMode() => this;

    public WasapiRecorderBuilder WithLoopbackCapture() => this;

    public WasapiRecorder Build() => new(device ?? new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia));
}

public class WasapiRecorder : IDisposable
{
    private readonly object stateLock = new();
    private Thread? thread;
    private volatile bool stopRequested;

    internal WasapiRecorder(MMDevice device) => WaveFormat = device.MixFormat;

    public WaveFormat WaveFormat { get; }

    public event CaptureDataAvailableHandler? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        lock (stateLock)
        {
            if (thread is not null)
            {
                return;
            }

            stopRequested = false;
            thread = new Thread(CaptureThread) { IsBackground = true, Name = nameof(WasapiRecorder) };
            thread.Start();
        }
    }

    /// <summary>Asks the capture thread to end; RecordingStopped follows from that thread.</summary>
    public void StopRecording() => stopRequested = true;

    private void CaptureThread()
    {
        Exception? error = null;
        try
        {
            int frames = WaveFormat.SampleRate / 100;
            var silence = new byte[frames * WaveFormat.BlockAlign];
            var clock = Stopwatch.StartNew();
            for (long period = 0; !stopRequested; period++)
            {
                DataAvailable?.Invoke(silence, AudioClientBufferFlags.Silent, period * frames, Stopwatch.GetTimestamp());
                var wait = (period + 1) * 10 - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        lock (stateLock)
        {
            thread = null;
        }

        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose() => StopRecording();
}
