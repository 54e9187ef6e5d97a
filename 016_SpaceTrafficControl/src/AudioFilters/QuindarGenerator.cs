/*
 * Produces one sine burst of DurationMs at amplitude 0.05: 2525 Hz for In and 2475 Hz for Out.
 * Once the burst is used up, Read returns 0 until Reset restores the full length and phase.
 */
using System;
using NAudio.Wave;

namespace SpaceTrafficControl.AudioFilters;

public class QuindarGenerator : ISampleProvider
{
    // Input or Output tone
    public enum ToneTypes
    {
        In,
        Out
    }
    public const int DurationMs = 250;
    public WaveFormat WaveFormat { get; set; }

    readonly float amplitude = .05f;    
    ToneTypes _toneType;
    float frequency;
    public ToneTypes ToneType
    {
        get
        {
            return _toneType;
        }
        set
        {
            _toneType = value;

            switch (value)
            {
                case ToneTypes.In:
                    frequency = 2525.0f;
                    break;

                case ToneTypes.Out:
                    frequency = 2475f;
                    break;
            }
        }
    }
    readonly float sampleRate;
    readonly int length;
    int duration;
    int sample;

    public QuindarGenerator(WaveFormat waveFormat)
    {
        WaveFormat = waveFormat;

        sampleRate = waveFormat.SampleRate;
        // Burst length in samples; e.g. 48000 Hz × 250 / 1000 = 12000.
        length = (int)((sampleRate * DurationMs) / 1000.0f);
        duration = length;
        // Reassigning the default In runs the setter, so frequency starts at 2525 Hz.
        ToneType = _toneType;

        Reset();
    }

    public void Reset()
    {
        duration = length;
        sample = 0;
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        if (duration == 0)
        {
            // We've output the full tone.  Return 0 for EOF.
            return 0;
        }

        // Writes one value per buffer slot regardless of channel count, never more than what
        // remains of the burst.
        int numSamples = Math.Min(buffer.Length, duration);
        duration -= numSamples;

        for (int n = 0; n < numSamples; n++)
        {
            // Calcuate a new sample
            var sinOut = (float)(amplitude * Math.Sin((2.0 * Math.PI * sample * frequency) / sampleRate));
            
            // Write the new sample
            buffer[n] = sinOut;
            sample++;

            // Loop if we've reached our sample rate
            if (sample >= sampleRate) 
            {
                sample = 0;
            }
        }

        return numSamples;
    }
}
