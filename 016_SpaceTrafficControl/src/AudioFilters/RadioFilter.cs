using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace SpaceTrafficControl.AudioFilters;

// a low pass and high pass filter plus a compressor to emulate a radio transmission
public class RadioFilter : ISampleProvider
{
    private readonly ISampleProvider sourceProvider;
    private readonly WalkieTalkieOptions options;
    private readonly BiQuadFilter highpass;
    private readonly BiQuadFilter lowpass;
    private readonly BiQuadFilter midBoost;

    /// <summary>
    /// Filters are designed once at the source rate, and their state carries across reads. Without
    /// options, the WalkieTalkieOptions defaults apply, giving 500 Hz and 1500 Hz corners.
    /// </summary>
    public RadioFilter(ISampleProvider sourceProvider, WalkieTalkieOptions? options = null)
    {
        this.sourceProvider = sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));
        this.options = options ?? new WalkieTalkieOptions();
        int sr = sourceProvider.WaveFormat.SampleRate;

        highpass = BiQuadFilter.HighPassFilter(sr, this.options.HighpassFreq, 1.2f);
        lowpass = BiQuadFilter.LowPassFilter(sr, this.options.LowpassFreq, 1.2f);
        midBoost = BiQuadFilter.PeakingEQ(sr, 1000f, 1f, this.options.MidBoostDb);
    }

    public WaveFormat WaveFormat => sourceProvider.WaveFormat;

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        int samplesRead = sourceProvider.Read(buffer);

        // dB to linear: 6 dB gives about 2.0, and -1.5 dB gives about 0.841.
        float inputGain = (float)Math.Pow(10, options.InputGainDb / 20d);
        float outputGain = (float)Math.Pow(10, options.OutputGainDb / 20d);

        for (int i = 0; i < samplesRead; i++)
        {
            var v = buffer[i];

            // --- Input Gain ---
            v *= inputGain;

            // --- Main channel filters ---
            v = highpass.Transform(v);
            v = lowpass.Transform(v);
            v = midBoost.Transform(v);

            // --- Simple compressor ---
            if (Math.Abs(v) > options.CompressorThreshold)
            {
                // Only the excess over the threshold is divided by the ratio. With threshold 0.2
                // and ratio 4, an input of 0.6 becomes 0.3.
                v = Math.Sign(v) * (options.CompressorThreshold + (Math.Abs(v) - options.CompressorThreshold) / options.CompressorRatio);
            }

            // --- Output Gain ---
            v *= outputGain;

            // --- Clip protection ---
            if (v > 1.0f) v = 1.0f;
            if (v < -1.0f) v = -1.0f;

            buffer[i] = v;
        }

        return samplesRead;
    }
}

/// <summary>
/// Every property is overwritten by the constructor, so the initializers never survive. Quality is
/// clamped to 0..1 and blended linearly. At 0.5 this gives 140 Hz, 7000 Hz, 1.0 dB, threshold 0.85,
/// ratio 1.85, +1.5 dB in and -0.75 dB out.
/// </summary>
public class RadioFilterOptions
{
    public float HighpassFreq { get; set; } = 200f;
    public float LowpassFreq { get; set; } = 3000f;

    public float MidBoostDb { get; set; } = 1.5f;

    public float CompressorThreshold { get; set; } = 0.9f;
    public float CompressorRatio { get; set; } = 2f;

    public float InputGainDb { get; set; }
    public float OutputGainDb { get; set; }

    // quality = 1 means simulate quite nice AM/FM clean radio
    public RadioFilterOptions(double quality = 1.0)
    {
        // Clamp quality
        if (quality < 0) quality = 0;
        if (quality > 1) quality = 1;

        //  High-pass filter
        HighpassFreq = (float)(100 + 80 * (1.0 - quality));  // Less low-end rumble if quality is high

        // Low-pass filter
        LowpassFreq = (float)(4000 + 6000 * quality); // Better transparency if quality is high

        // Mid boost
        MidBoostDb = (float)(1.5 * (1.0 - quality) + 0.5 * quality); // Less forced mid boost if quality is high

        // Compressor
        CompressorThreshold = (float)(0.7 + 0.3 * quality); // Higher threshold if quality is high
        CompressorRatio = (float)(2.2 - 0.7 * quality); // From 2.2 down to 1.5

        // Gain staging
        InputGainDb = (float)(3 * (1.0 - quality)); // More input gain if quality is low
        OutputGainDb = (float)(-1.5 * (1.0 - quality)); // Compensate output level if quality is low
    }
}
