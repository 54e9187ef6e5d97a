using System;
using NAudio.Dsp;
using NAudio.Wave;
using NWaves.Effects;
using NWaves.Effects.Base;

namespace SpaceTrafficControl.AudioFilters;

// Emulate WalkieTalkie (combination of highpass & lowpass filters, distorsion, compressor, noise injection)
public class WalkieTalkieFilter : ISampleProvider
{
    private readonly ISampleProvider sourceProvider;
    private readonly WalkieTalkieOptions options;

    // Main channel filters
    private readonly BiQuadFilter highpass;
    private readonly BiQuadFilter lowpass;
    private readonly BiQuadFilter midBoost;
    private const float MidFreq = 1000f; // Hz

    // NWaves distortion effect
    private readonly DistortionEffect? nwDistortion;

    // Additional post-distortion filters
    private readonly BiQuadFilter noiseLowpass;
    private readonly BiQuadFilter postDistortionLowpass;

    private readonly Random noiseGen;

    // Burst state
    private const int BurstLength = 200; // samples the burst will last
    private int burstSamplesLeft = 0;

    public WalkieTalkieFilter(ISampleProvider sourceProvider, WalkieTalkieOptions? options = null)
    {
        this.sourceProvider = sourceProvider;
        this.options = options ?? new WalkieTalkieOptions();
        int sampleRate = sourceProvider.WaveFormat.SampleRate;

        // main filter chain
        highpass = BiQuadFilter.HighPassFilter(sampleRate, this.options.HighpassFreq, 1.2f); // 1.2 = soften resonance
        lowpass = BiQuadFilter.LowPassFilter(sampleRate, this.options.LowpassFreq, 1.2f);
        midBoost = BiQuadFilter.PeakingEQ(sampleRate, MidFreq, 1.0f, this.options.MidBoostDb);

        noiseGen = new Random();

        // NWaves distortion & anti-aliasing setup
        try
        {
            // Higher DistortionLevel gives a lower value here: 0.4 gives 32, 0.99 gives about
            // 20.2, and anything below 0 is capped at 40.
            float nwUsed = Math.Min(40f, 20f + (float)(20f * (1f - this.options.DistortionLevel))); // 20dB -> 40dB
            float nwOffset = (float)(-nwUsed / 2f);                          // centro en 0 dB
            nwDistortion = new DistortionEffect(DistortionMode.HardClipping, nwUsed, nwOffset);
            nwDistortion.WetDryMix(0.85f, MixingRule.Linear); // light mix reduces harshness
        }
        catch
        {
            nwDistortion = null; // no distortion
        }

        // Noise & post-distortion filters (reduce aliasing)
        noiseLowpass = BiQuadFilter.LowPassFilter(sampleRate, this.options.NoiseLowpassFreq, 0.7f);
        // Cutoff is 80% of LowpassFreq, floored at 1200 Hz: 1500 gives 1200, and 3000 gives 2400.
        float pdCutoff = Math.Max(1200f, this.options.LowpassFreq * 0.8f);
        postDistortionLowpass = BiQuadFilter.LowPassFilter(sampleRate, pdCutoff, 0.7f);
    }

    public WaveFormat WaveFormat => sourceProvider.WaveFormat;

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        int samplesRead = sourceProvider.Read(buffer);

        // An empty read returns before any filter or random state advances.
        if (samplesRead <= 0)
            return samplesRead;

        // --- compute input RMS
        int n = 0;
        int len = n + samplesRead;
        double inSumSq = 0;
        for (int i = n; i < len; i++)
        {
            float vin = buffer[i];
            inSumSq += vin * vin;
        }

        // The 1e-12 floor keeps the RMS at 1e-6 or more for silent blocks.
        double inRms = Math.Sqrt(Math.Max(1e-12, inSumSq / Math.Max(1, samplesRead)));

        // Local vars from class fields (for JIT efficiency)
        var hp = highpass;
        var lp = lowpass;
        var mb = midBoost;
        var nl = noiseLowpass;
        var pdl = postDistortionLowpass;
        var rnd = noiseGen;

        // Convert gains & distortion parameters to local vars
        float gIn = MathF.Pow(10f, options.InputGainDb / 20f);
        float gOut = MathF.Pow(10f, options.OutputGainDb / 20f);

        // Pre-calc bit depth scalars
        int bd = Math.Clamp(options.BitDepth, 6, 16);
        float quantLevels = bd > 1 ? (float)(Math.Pow(2, (bd - 1)) - 1.0) : 0f;
        float quantStep = quantLevels > 1 ? (1.0f / quantLevels) : 0f;
        bool doQuant = quantStep > 0f;
        bool nwUsed = nwDistortion != null;
        float cThr = options.CompressorThreshold;
        // A ratio of zero or below becomes 1, meaning no compression, which avoids dividing by
        // zero.
        float cRatio = options.CompressorRatio <= 0 ? 1f : options.CompressorRatio;
        float noiseLevel = options.NoiseLevel;
        float dropoutChance = options.DropoutChance;
        float burstChance = options.BurstChance;
        // burst amplitude factor relative to noise level
        float burstAmp = noiseLevel * 10f;

        // --- Main DSP loop ---
        for (int i = n; i < len; i++)
        {
            var v = buffer[i];

            // pre-distortion filters + input gain
            v = hp.Transform(v);
            v = lp.Transform(v);
            v = mb.Transform(v);
            v *= gIn;

            // Apply NWaves Distortion when available
            if (nwUsed)
            {
                v = nwDistortion!.Process(v);
            }

            // Bit-depth reduction (corregido)
            if (doQuant)
            {
                v = MathF.Round(v * quantLevels) * quantStep;
            }

            // --- Output Gain ---
            v *= gOut;

            // --- Simple compressor ---
            float absv = MathF.Abs(v);
            if (absv > cThr)
            {
                v = MathF.Sign(v) * (cThr + (absv - cThr) / cRatio);
            }

            // --- Dropouts ---
            if (dropoutChance > 0f && rnd.NextDouble() < dropoutChance)
                v = 0f;

            // --- Burst logic ---
            if (burstSamplesLeft > 0)
            {
                // Continue burst: add filtered noise
                float burstNoise = ((float)rnd.NextDouble() * 2f - 1f) * burstAmp;
                burstNoise = nl.Transform(burstNoise);
                v += burstNoise;
                burstSamplesLeft--;
            }
            else if (burstChance > 0f && rnd.NextDouble() < burstChance)
            {
                // Start a new burst
                burstSamplesLeft = BurstLength;
            }

            // --- Noise injection (always filtered) ---
            float extra = ((float)rnd.NextDouble() * 2f - 1f) * noiseLevel;
            extra = nl.Transform(extra);
            v += extra;

            // --- Post-distortion low-pass (anti-aliasing) ---
            v = pdl.Transform(v);

            // Clip protection
            v = Math.Max(-1.0f, Math.Min(1.0f, v));

            buffer[i] = v;
        }

        // --- compute output RMS and apply normalisation ---
        double outSumSq = 0;
        for (int i = n; i < len; i++)
        {
            float vout = buffer[i];
            outSumSq += vout * vout;
        }

        double outRms = Math.Sqrt(Math.Max(1e-12, outSumSq / Math.Max(1, samplesRead)));

        double normalise = 1.0;
        // avoid division by zero; if output nearly zero, skip normalization
        if (outRms > 1e-6)
        {
            normalise = inRms / outRms;
            // safety clamp to avoid crazy gains
            const double maxNormalisation = 10.0;
            const double minNormalisation = 1.0 / maxNormalisation;
            if (normalise > maxNormalisation) normalise = maxNormalisation;
            if (normalise < minNormalisation) normalise = minNormalisation;
        }

        // The scaling pass is skipped when the factor is 1. Otherwise it re-clips to -1..1.
        if (Math.Abs(normalise - 1.0) > 1e-6)
        {
            var nf = (float)normalise;
            for (int i = n; i < len; i++)
            {
                buffer[i] = Math.Max(-1.0f, Math.Min(1.0f, buffer[i] * nf));
            }
        }

        return samplesRead;
    }
}

/// <summary>
/// Every property is overwritten by the constructor, so the initializers never survive.
/// </summary>
public class WalkieTalkieOptions
{
    public float InputGainDb { get; set; }
    public float OutputGainDb { get; set; }
    public float NoiseLevel { get; set; } = 0.010f;
    public float DistortionLevel { get; set; } = 0.4f;
    public float CompressorThreshold { get; set; } = 0.2f;
    public float CompressorRatio { get; set; } = 4f;
    public float DropoutChance { get; set; } = 0.01f;
    public float BurstChance { get; set; } = 0.00005f; // 0.5 per 10000
    public int BitDepth { get; set; } = 8;
    public float HighpassFreq { get; set; } = 500f;
    public float LowpassFreq { get; set; } = 1500f;
    public float NoiseLowpassFreq { get; set; } = 3000f;
    public float MidBoostDb { get; set; } = 1.5f;

    public WalkieTalkieOptions(double quality = -1, Random? rnd = null) // quality: 0 = very bad, 1 = almost perfect
    {
        // Quality outside 0..1, including the -1 default, becomes 0.5.
        if (quality < 0 || quality > 1) quality = 0.5f;

        //  Noise injection
        if (quality < 1)
        {
            // Jitter of up to 0.001*(1-quality) is added, and rnd can be passed in for repeatable
            // values. At 0.5 the noise level is about 0.0075 plus up to 0.0005.
            rnd ??= new Random();
            double jitter = rnd.NextDouble(); // Random jitter
            NoiseLevel = (float)(0.015 * (1.0 - quality) + 0.00005 * quality + (jitter * 0.001) * (1.0 - quality));  // Less noise if quality high
        }
        else
            NoiseLevel = 0.00005f;

        // Distortion
        DistortionLevel = (float)(0.05 * (1.0 - quality) + 0.99 * quality); // Minimal distortion if quality high

        // Compressor
        CompressorThreshold = (float)(0.05 * (1.0 - quality) + 0.95 * quality); // Higher threshold if quality high
        CompressorRatio = (float)(4.5 * (1.0 - quality) + 1.05 * quality); // Gentler compression if quality high

        // Signal degradation
        DropoutChance = (float)(0.02 * (1.0 - quality)); // Fewer signal dropouts if quality high
        BurstChance = (float)(0.0004 * (1.0 - quality)); // up to 4 per 10000 chance to start a burst

        // Resolution
        BitDepth = Math.Max(6, (int)Math.Round(6 + 10 * quality)); // From 6-bit (super dirty) to 16-bit

        // Filters
        HighpassFreq = (float)(200 + 300 * (1.0 - quality)); // 200 Hz (crystal clear) to 500 Hz (muddy)
        LowpassFreq = (float)(3000 - 1500 * (1.0 - quality)); // 3000 Hz if best quality
        // This runs opposite to LowpassFreq: better quality narrows the noise band.
        NoiseLowpassFreq = (float)(8000 - 7000 * quality); // 8000 Hz if super dirty, down to 1000 Hz at best quality

        // Compensation for high frequency loss
        MidBoostDb = (float)(3 * (1.0 - quality) + 1 * quality);

        // Gateway gain
        InputGainDb = (float)(20 * (1.0 - quality));
        OutputGainDb = (float)(-10 * (1.0 - quality));
    }
}
