/*
 * Shifts the pitch of float audio pulled from a wrapped sample provider, using one delay line per
 * channel that is written one sample per frame and read at a rate equal to the pitch ratio. Read
 * pulls samples from the source and passes each left/right pair through Sample. Sample
 * interpolates from the read pointer, crossfades to a second tap when the reader nears the writer,
 * stores the new input and mixes wet and dry signals. A second-order low-pass runs on the input
 * when shifting up and on the wet output when shifting down. Every parameter setter calls
 * UpdateParameters, which recomputes window, crossfade, pitch ratio, filter coefficients and mix
 * gains.
 */
using System;
using NAudio.Wave;

namespace SpaceTrafficControl.AudioFilters;

public class PitchFilter: ISampleProvider
{
    readonly ISampleProvider sourceProvider;

    public float PitchAdjustCents
    {
        get => pitchAdjustCents;
        set
        {
            pitchAdjustCents = value;
            UpdateParameters();
        }
    }

    public float PitchAdjustSemitones
    {
        get => pitchAdjustSemitones;
        set
        {
            pitchAdjustSemitones = value;
            UpdateParameters();
        }
    }

    public float PitchAdjustOctaves
    {
        get => pitchAdjustOctaves;
        set
        {
            pitchAdjustOctaves = value;
            UpdateParameters();
        }
    }

    public float WindowSize
    {
        get => windowSize;
        set
        {
            windowSize = value;
            UpdateParameters();
        }
    }

    public float OverlapSize
    {
        get => overlapSize;
        set
        {
            overlapSize = value;
            UpdateParameters();
        }
    }

    public float WetMixDb
    {
        get => wetMixDb;
        set
        {
            wetMixDb = value;
            UpdateParameters();
        }
    }

    public float DryMixDb
    {
        get => dryMixDb;
        set
        {
            dryMixDb = value;
            UpdateParameters();
        }
    }


    /// <summary>
    /// Active window length in samples. Each channel region is sized from the sample rate plus 1000
    /// spare slots, and UpdateParameters caps the window at 1000 ms, so the window fits inside a
    /// region.
    /// </summary>
    int bufsize;
    float xfade;
    readonly int bufloc0;
    readonly int bufloc1;
    /// <summary>
    /// Left samples live from bufloc0 and right samples bufdiff slots later. Indices wrap within
    /// [bufloc0, bufloc0 + bufsize). buffer0 is the integer write index and v0 the fractional read
    /// index.
    /// </summary>
    readonly float[] buffer;
    int buffer0;
    readonly int bufdiff;
    float pitch;
    readonly float denorm;
    bool filter;
    float v0;
    /// <summary>
    /// h01..h04 hold the left filter history (two past inputs, two past outputs), and h11..h14 hold
    /// the same for the right channel.
    /// </summary>
    float h01;
    float h02;
    float h03;
    float h04;
    float h11;
    float h12;
    float h13;
    float h14;
    float a1;
    float a2;
    float a3;
    float b1;
    float b2; 
    float t0;
    float t1;

    float drymix;
    float wetmix;
    float pitchAdjustCents;
    float pitchAdjustSemitones;
    float pitchAdjustOctaves;
    float windowSize;
    float overlapSize;
    float wetMixDb;
    float dryMixDb;

    public PitchFilter(ISampleProvider sourceProvider, float pitchAdjustCents = 0f, float pitchAdjustSemitones = 0f)
    {
        this.sourceProvider = sourceProvider;
        PitchAdjustCents = pitchAdjustCents;
        PitchAdjustSemitones = pitchAdjustSemitones;

        PitchAdjustOctaves = 0f;
        WindowSize = 50f;
        OverlapSize = 20f;
        WetMixDb = 0f;
        DryMixDb = -120f;

        // The setters above ran before bufloc0 and buffer0 were set, so the v0 they computed is
        // discarded. Resetting bufsize to the sample rate makes the final UpdateParameters see a
        // changed window and put v0 half a window past the write index. For example, 50 ms at
        // 44100 Hz gives 2205 samples and v0 = 10000 + 1102.5.
        bufsize = sourceProvider.WaveFormat.SampleRate;
        xfade = 100f;
        bufloc0 = 10000;
        bufloc1 = bufloc0 + bufsize + 1000;
        buffer = new float[bufloc1 + bufsize + 1000];

        buffer0 = bufloc0;
        bufdiff = bufloc1 - bufloc0;
        // With pitch reset to 1, the final call recomputes coefficients and clears history only
        // for a non-unity ratio. At unity neither filter branch in Sample runs.
        pitch = 1f;
        // Adding 1e-20 to each filter output keeps the recursive history from decaying into
        // denormal floats.
        denorm = Pow(10f, -20f);

        UpdateParameters();
    }

   public void UpdateParameters()
    {
        filter = true;

        // pitch window size
        int newbufsize = (int)(Min(WindowSize, 1000f) * 0.001 * sourceProvider.WaveFormat.SampleRate);
        // Window in samples, capped at 1000 ms; e.g. 50 ms at 44100 Hz is 2205. v0 is only
        // re-centred when this length changes.
        if (newbufsize != bufsize)
        {
            bufsize = newbufsize;
            v0 = buffer0 + (bufsize * 0.5f);
            if (v0 > bufloc0 + bufsize)
                v0 -= bufsize;
        }

        // pitch crossfade
        xfade = (int)(OverlapSize * 0.001 * sourceProvider.WaveFormat.SampleRate);
        // The crossfade is capped at half the window. For example, 20 ms at 44100 Hz is 882, which
        // is under 1102.5; a 10 ms window (441 samples) would cut it to 220.5.
        if (xfade > newbufsize * 0.5)
            xfade = newbufsize * 0.5f;

        // pitch adjust
        float newPitch = Pow(2f, (PitchAdjustSemitones + PitchAdjustCents * 0.01f) / 12f + PitchAdjustOctaves);
        // The ratio is 2^((semitones + cents/100)/12 + octaves). For example, +12 semitones or +1
        // octave gives 2, and −700 cents gives about 0.667.
        if (pitch != newPitch)
        {
            pitch = newPitch;

            // filter cutoff frequency
            float fc = pitch > 1f ? 1f / pitch : pitch;
            // The cutoff is a fraction of Nyquist: 1/pitch when shifting up, so sped-up content
            // stays below Nyquist, and pitch when shifting down. The floor keeps the tan argument
            // positive.
            if (fc < 0.1f / sourceProvider.WaveFormat.SampleRate)
                fc = 0.1f / sourceProvider.WaveFormat.SampleRate;

            // filter q
            float q = 1f;

            // calculate coeffs only when filter parameters change
            float K = 1f / Tan(PI * fc * 0.5f);
            // Low-pass biquad with q = 1. For pitch 2, fc = 0.5, K = 1/tan(π/4) = 1, giving a1 =
            // 1/3, a2 = 2/3, a3 = 1/3, b1 = 0, b2 = 1/3.
            a1 = 1f / (1f + q * K + K * K);
            a2 = 2f * a1;
            a3 = a1;
            b1 = 2f * (1f - K * K) * a1;
            b2 = (1f - q * K + K * K) * a1;

            // and flush filter history
            h01 = h02 = h03 = h04 = 0f;
            h11 = h12 = h13 = h14 = 0f;
        }

        // mix
        drymix = Pow(2f, DryMixDb / 6f);
        // 2^(dB/6) approximates 10^(dB/20). For example, 0 dB gives 1 and −120 dB gives 2^−20 ≈
        // 9.5e-7, so the defaults output almost pure wet signal.
        wetmix = Pow(2f, WetMixDb / 6f);
    }

    public WaveFormat WaveFormat => sourceProvider.WaveFormat;

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        var samplesRead = sourceProvider.Read(buffer);

        // Stereo is treated as interleaved left/right pairs. Mono feeds the same sample to both
        // channels and keeps only the left result.
        if (WaveFormat.Channels == 2)
        {
            for (var n = 0; n < samplesRead; n += 2)
            {
                float spl0 = buffer[n];
                float spl1 = (n + 1 < samplesRead) ? buffer[n + 1] : spl0; // Fallback if odd length

                Sample(ref spl0, ref spl1);

                buffer[n] = spl0;
                if (n + 1 < samplesRead)
                    buffer[n + 1] = spl1;
            }
        }
        else
        {
            for (var n = 0; n < samplesRead; n++)
            {
                float spl0 = buffer[n];
                float spl1 = spl0;

                Sample(ref spl0, ref spl1);

                buffer[n] = spl0; // Output left only
            }
        }

        return samplesRead;
    }

    protected void Sample(ref float spl0, ref float spl1)
    {
        // read from delay buffer
        int posint = (int)v0;
        // Linear interpolation between the two samples around v0; posnext wraps to the region
        // start at the last slot.
        float posfrac = v0 - posint;
        int posnext = (posint >= bufloc0 + bufsize - 1) ? posint - bufsize + 1 : posint + 1;
        float out0a = (buffer[posint] * (1f - posfrac)) + (buffer[posnext] * posfrac);
        // The right channel uses the same positions shifted by bufdiff into its own region.
        float out1a = (buffer[posint + bufdiff] * (1f - posfrac)) + (buffer[posnext + bufdiff] * posfrac);
        float pitch1 = pitch;

        // frequency up
        if (pitch1 >= 1d)
        {
            // get distance to write pointer
            float dist = v0;
            // When shifting up the reader gains on the writer, so dist is v0 unwrapped to sit
            // behind buffer0. Within xfade samples of the writer, fade falls from 1 to 0 and
            // blends toward a tap xfade ahead. When the next step would pass the writer, v0 jumps
            // forward by xfade.
            if (dist > buffer0)
                dist -= bufsize;

            // if we're closing in
            if (dist >= buffer0 - xfade && dist < buffer0)
            {
                // crossfade to pitch shifted part as we approach write pointer
                float fade = (buffer0 - dist) / xfade;
                float v1 = v0 + xfade;
                if (v1 >= bufloc0 + bufsize)
                    v1 -= bufsize;

                float v1next = (v1 >= bufloc0 + bufsize - 1) ? bufloc0 : v1 + 1f;

                out0a = (out0a * fade) + ((1f - fade) * ((buffer[(int)v1] * (1f - posfrac)) + (buffer[(int)v1next] * posfrac)));
                out1a = (out1a * fade) + ((1f - fade) * ((buffer[(int)v1 + bufdiff] * (1f - posfrac)) + (buffer[(int)v1next + bufdiff] * posfrac)));

                // as we reached write pointer skip forward to minimize pops & clicks
                if (dist + pitch1 > buffer0 + 1)
                    v0 += xfade;
            }
        }

        // frequency down
        else
        {
            // get distance to write pointer
            float dist = v0;
            // When shifting down the writer gains on the reader, so dist is unwrapped to sit at or
            // after buffer0. Fade is 0 at the write index and 1 at xfade ahead.
            if (dist < buffer0)
                dist += bufsize;

            // if we're closing in
            if (dist >= buffer0 && dist < buffer0 + xfade)
            {
                // crossfade to pitch shifted part as we approach write pointer
                float fade = (dist - buffer0) / xfade;
                float v1 = v0 + xfade;
                if (v1 >= bufloc0 + bufsize)
                    v1 -= bufsize;
                float v1next = (v1 >= bufloc0 + bufsize - 1) ? bufloc0 : v1 + 1f;

                out0a = (out0a * fade) + ((1f - fade) * ((buffer[(int)v1] * (1f - posfrac)) + (buffer[(int)v1next] * posfrac)));
                out1a = (out1a * fade) + ((1f - fade) * ((buffer[(int)v1 + bufdiff] * (1f - posfrac)) + (buffer[(int)v1next + bufdiff] * posfrac)));

                // as we reached write pointer skip forward to minimize pops & clicks
                if (dist + pitch1 < buffer0 + 1)
                    v0 += xfade;
            }
        }

        // --- Now, we are done crossfading, need to remix and increment the counters
        // advance read pointer
        v0 += pitch1;
        // Keeps v0 inside the active window after the pitch step and any xfade jump.
        if (v0 >= bufloc0 + bufsize)
            v0 -= bufsize;

        /// before inserting new value in delay buffer save a copy of original signal
        float drysig0 = spl0;
        // The dry copy is taken before the up-shift filter, so the dry path is never filtered.
        float drysig1 = spl1;

        // filter up tones
        if (filter && pitch > 1d)
        {
            // Shifting up filters the input before it is stored, so it is low-passed before being
            // read back faster.
            t0 = spl0;
            t1 = spl1;
            spl0 = (a1 * spl0) + (a2 * h01) + (a3 * h02) - (b1 * h03) - (b2 * h04) + denorm;
            spl1 = (a1 * spl1) + (a2 * h11) + (a3 * h12) - (b1 * h13) - (b2 * h14) + denorm;
            h02 = h01;
            h01 = t0;
            h12 = h11;
            h11 = t1;
            h04 = h03;
            h03 = spl0;
            h14 = h13;
            h13 = spl1;
        }

        // now store input 
        buffer[buffer0] = spl0;
        // The right-channel input is stored bufdiff slots after the left one, in the same slot of
        // its own region.
        buffer[buffer0 + bufdiff] = spl1;

        // set output to pitch shifted part
        spl0 = out0a * wetmix;
        spl1 = out1a * wetmix;

        // filter down tones
        if (filter && pitch < 1d)
        {
            // Shifting down filters the wet output instead, reusing the same coefficients and
            // history fields.
            t0 = spl0;
            t1 = spl1;
            spl0 = (a1 * spl0) + (a2 * h01) + (a3 * h02) - (b1 * h03) - (b2 * h04) + denorm;
            spl1 = (a1 * spl1) + (a2 * h11) + (a3 * h12) - (b1 * h13) - (b2 * h14) + denorm;
            h02 = h01;
            h01 = t0;
            h12 = h11;
            h11 = t1;
            h04 = h03;
            h03 = spl0;
            h14 = h13;
            h13 = spl1;
        }

        // now add in dry signal
        spl0 += drysig0 * drymix;
        spl1 += drysig1 * drymix;

        // advance the index & wrap
        if (++buffer0 >= bufloc0 + bufsize)
            buffer0 -= bufsize;
    }

    /// <summary>
    /// Float wrappers over System.Math that keep the DSP code in single precision.
    /// </summary>
    protected float Min(float a, float b)
    {
        return Math.Min(a, b);
    }

    protected float Max(float a, float b)
    {
        return Math.Max(a, b);
    }

    protected float Abs(float a)
    {
        return Math.Abs(a);
    }

    protected float Exp(float a)
    {
        return (float)Math.Exp(a);
    }

    protected float Sqrt(float a)
    {
        return (float)Math.Sqrt(a);
    }

    protected float Sin(float a)
    {
        return (float)Math.Sin((double)a);
    }

    protected float Tan(float a)
    {
        return (float)Math.Tan(a);
    }

    protected float Cos(float a)
    {
        return (float)Math.Cos(a);
    }

    protected float Pow(float a, float b)
    {
        return (float)Math.Pow(a, b);
    }

    /// <summary>
    /// Math.Sign returns an int, so this yields −1, 0 or 1 as a float.
    /// </summary>
    protected float Sign(float a)
    {
        return Math.Sign(a);
    }

    protected float Log(float a)
    {
        return (float)Math.Log(a);
    }

    protected float PI => 3.1415927f;
}
