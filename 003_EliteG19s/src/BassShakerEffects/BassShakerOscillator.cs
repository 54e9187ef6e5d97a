using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EliteG19s.BassShakerEffects;

/// <summary>
/// Tone and noise generator for the shaker: one waveform with its own frequency per channel (the
/// right frequency serves every channel after the first), a master gain and per-channel gains.
/// Gain and frequencies can follow a linear ramp or a shape over time; both run in sample time, so
/// a ramp lasts exactly as long as asked whatever the buffer size. A new setting replaces a ramp
/// still running.
/// </summary>
public sealed class BassShakerOscillator : ISampleProvider
{
    private readonly object sync = new();
    private readonly Random random = new();
    private readonly double[] phase;
    private readonly float[] channelGains;
    private readonly double[] pinkState = new double[7];
    private readonly double[] frequency = new double[2];
    private readonly double[] frequencyStart = new double[2];
    private readonly double[] frequencyTarget = new double[2];
    private double gain, gainStart, gainTarget;
    private Func<double, double> gainEnvelope, frequencyEasing;
    private long gainPosition, gainLength, frequencyPosition, frequencyLength;

    public BassShakerOscillator(int sampleRate, int channels)
    {
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        phase = new double[channels];
        channelGains = Enumerable.Repeat(1f, channels).ToArray();
    }

    public WaveFormat WaveFormat { get; }

    public SignalGeneratorType Type { get; set; } = SignalGeneratorType.Sin;

    public void SetGain(float value)
    {
        lock (sync) { gain = value; gainLength = 0; gainEnvelope = null; }
    }

    /// <summary>Moves the gain linearly from its current value to the target.</summary>
    public void RampGain(float target, double seconds)
    {
        lock (sync)
        {
            gainStart = gain;
            gainTarget = target;
            gainEnvelope = null;
            gainPosition = 0;
            gainLength = ToSamples(seconds);
            if (gainLength == 0) gain = target;
        }
    }

    /// <summary>Sets the gain from a shape of the progress 0..1 over the given time; it then holds the end value.</summary>
    public void PlayGainEnvelope(double seconds, Func<double, double> envelope)
    {
        if (envelope == null) return;
        lock (sync)
        {
            gainEnvelope = envelope;
            gainPosition = 0;
            gainLength = ToSamples(seconds);
            gain = envelope(gainLength == 0 ? 1 : 0);
            if (gainLength == 0) gainEnvelope = null;
        }
    }

    public void SetFrequencies(float left, float right)
    {
        lock (sync) { frequency[0] = left; frequency[1] = right; frequencyLength = 0; }
    }

    /// <summary>Moves both frequencies to their targets; easing maps the progress 0..1 (linear when null).</summary>
    public void RampFrequencies(float left, float right, double seconds, Func<double, double> easing = null)
    {
        lock (sync)
        {
            frequency.CopyTo(frequencyStart, 0);
            frequencyTarget[0] = left;
            frequencyTarget[1] = right;
            frequencyEasing = easing;
            frequencyPosition = 0;
            frequencyLength = ToSamples(seconds);
            if (frequencyLength == 0) frequencyTarget.CopyTo(frequency, 0);
        }
    }

    public void SetChannelGains(float left, float right)
    {
        SetChannelGain(0, left);
        SetChannelGain(1, right);
    }

    public void SetChannelGain(int channel, float value)
    {
        if (channel >= 0 && channel < channelGains.Length)
            channelGains[channel] = value;
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        int channels = phase.Length;
        double rate = WaveFormat.SampleRate;
        int frames = buffer.Length / channels;
        lock (sync)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Advance();
                double noise = Type is SignalGeneratorType.White or SignalGeneratorType.Pink ? NextNoise() : 0;
                for (int c = 0; c < channels; c++)
                {
                    double p = phase[c];
                    double wave = Type switch
                    {
                        SignalGeneratorType.Square => p < 0.5 ? 1 : -1,
                        SignalGeneratorType.Triangle => p < 0.5 ? 4 * p - 1 : 3 - 4 * p,
                        SignalGeneratorType.SawTooth => 2 * p - 1,
                        SignalGeneratorType.White or SignalGeneratorType.Pink => noise,
                        _ => Math.Sin(2 * Math.PI * p),
                    };
                    phase[c] = (p + frequency[Math.Min(c, 1)] / rate) % 1.0;
                    buffer[frame * channels + c] = (float)(wave * gain * channelGains[c]);
                }
            }
        }
        buffer.Slice(frames * channels).Clear();
        return buffer.Length;
    }

    private void Advance()
    {
        if (gainLength > 0 && gainPosition < gainLength)
        {
            double progress = ++gainPosition / (double)gainLength;
            double value = gainEnvelope != null ? gainEnvelope(progress) : gainStart + (gainTarget - gainStart) * progress;
            if (!double.IsNaN(value)) gain = value;
        }
        if (frequencyLength > 0 && frequencyPosition < frequencyLength)
        {
            double progress = ++frequencyPosition / (double)frequencyLength;
            double eased = frequencyEasing?.Invoke(progress) ?? progress;
            for (int c = 0; c < 2; c++)
                frequency[c] = frequencyStart[c] + (frequencyTarget[c] - frequencyStart[c]) * eased;
        }
    }

    /// <summary>White noise, or pink noise shaped by a fixed set of one-pole filters.</summary>
    private double NextNoise()
    {
        double white = random.NextDouble() * 2 - 1;
        if (Type == SignalGeneratorType.White) return white;
        var b = pinkState;
        b[0] = 0.99886 * b[0] + white * 0.0555179;
        b[1] = 0.99332 * b[1] + white * 0.0750759;
        b[2] = 0.96900 * b[2] + white * 0.1538520;
        b[3] = 0.86650 * b[3] + white * 0.3104856;
        b[4] = 0.55000 * b[4] + white * 0.5329522;
        b[5] = -0.7616 * b[5] - white * 0.0168980;
        double pink = b[0] + b[1] + b[2] + b[3] + b[4] + b[5] + b[6] + white * 0.5362;
        b[6] = white * 0.115926;
        return Math.Max(-1, Math.Min(1, pink * 0.11));
    }

    private long ToSamples(double seconds) => seconds > 0 ? (long)Math.Round(seconds * WaveFormat.SampleRate) : 0;
}
