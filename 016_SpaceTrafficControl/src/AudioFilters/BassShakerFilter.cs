/*
 * Passes a source through a 20 Hz high-pass and then two identical 80 Hz low-pass biquads in
 * series, which keeps only low bass. Samples are filtered in place in the caller's buffer. The
 * filter state carries over from one Read to the next, so one instance should handle one
 * continuous stream.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;

namespace SpaceTrafficControl.AudioFilters
{
    public class BassShakerFilter : ISampleProvider
    {
        /// <summary>
        /// Each instance keeps its own filters and their state, built at the sample rate of
        /// its own source.
        /// </summary>
        private BiQuadFilter? lowpass, lowpass2, highpass;
        private readonly ISampleProvider sourceProvider;

        public BassShakerFilter(ISampleProvider sourceProvider)
        {
            // Создаём фильтры (если ещё не созданы)
            if (lowpass == null)
            {
                lowpass = BiQuadFilter.LowPassFilter(sourceProvider.WaveFormat.SampleRate, 80, 1.2f);
                lowpass2 = BiQuadFilter.LowPassFilter(sourceProvider.WaveFormat.SampleRate, 80, 1.2f);
                highpass = BiQuadFilter.HighPassFilter(sourceProvider.WaveFormat.SampleRate, 20, 0.7f);
            }
            this.sourceProvider = sourceProvider;
        }

        public WaveFormat WaveFormat => sourceProvider.WaveFormat;

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            // Only the samples the source actually returned are filtered, and that same count is
            // passed on.
            int samplesRead = sourceProvider.Read(buffer);
            for (int i = 0; i < samplesRead; i++)
            {
                float sample = buffer[i];
                sample = highpass!.Transform(sample);
                sample = lowpass!.Transform(sample);
                // Running the same low-pass twice gives a steeper roll-off above 80 Hz than one
                // stage would.
                sample = lowpass2!.Transform(sample);
                buffer[i] = sample;
            }
            return samplesRead;
        }
    }
}
