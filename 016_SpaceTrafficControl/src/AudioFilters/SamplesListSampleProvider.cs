/*
 * Plays a fixed array of float samples once through the sample-provider interface, advancing a
 * position on each Read and returning 0 once exhausted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

namespace SpaceTrafficControl.AudioFilters;

public class SamplesListSampleProvider : ISampleProvider
{
    readonly WaveFormat waveFormat;
    readonly float[] samples;
    int position;
    int samplesLeft;

    public SamplesListSampleProvider(WaveFormat waveFormat, IEnumerable<float> samples)
    {
        this.waveFormat = waveFormat;
        // The enumerable constructor always materialises its own array.
        this.samples = [.. samples];
        samplesLeft = this.samples.Length;
    }

    public SamplesListSampleProvider(WaveFormat waveFormat, float[] samples, bool copy = true)
    {
        this.waveFormat = waveFormat;
        if (copy)
        {
            this.samples = new float[samples.Length];
            Array.Copy(samples, this.samples, samples.Length);
        }
        else
        {
            // Without a copy the caller's array is shared, so later writes to it change what is
            // played.
            this.samples = samples;
        }
        samplesLeft = this.samples.Length;
    }

    public WaveFormat WaveFormat => waveFormat;

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        // Nothing rewinds position, so after the end every call returns 0.
        if (samplesLeft <= 0)
            return 0;

        int count = Math.Min(buffer.Length, samplesLeft);
        samples.AsSpan(position, count).CopyTo(buffer);

        position += count;
        samplesLeft -= count;
        return count;
    }
}
