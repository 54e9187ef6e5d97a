/*
 * Generates band-limited noise by drawing one uniform random value per sample frame between -1 and
 * 1, passing it through a high-pass then a low-pass biquad filter for each channel, and writing
 * interleaved samples. The per-channel filters sit in an immutable FilterSet snapshot.
 * UpdateFilters swaps that snapshot under a lock with a volatile write, and Read and
 * GetFilterParameters each take a single volatile read. A channel whose parameters are unchanged
 * keeps its existing filters, so their state carries over.
 */
using System;
using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;

namespace EliteG19s
{
    public class BandPassNoiseProvider : ISampleProvider
    {
        private readonly WaveFormat waveFormat;
        private readonly int channels;
        private readonly object filterUpdateLock = new object();
        private readonly Random rnd = new Random();
        private FilterSet filterSet;

        public BandPassNoiseProvider(WaveFormat waveFormat, float centerFreq, float q)
            : this(waveFormat, centerFreq, q, centerFreq, q) { }

        public BandPassNoiseProvider(
            WaveFormat waveFormat,
            float leftCenterFrequency,
            float leftQualityFactor,
            float rightCenterFrequency,
            float rightQualityFactor)
        {
            this.waveFormat = waveFormat ?? throw new ArgumentNullException(nameof(waveFormat));
            if (waveFormat.Channels < 1 || waveFormat.Channels > 2)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(waveFormat),
                    "Bass shaker noise output supports mono or stereo only.");
            }
            // channels must be set before UpdateFilters runs, because it reads channels to decide
            // whether the right channel shares the left filters. With filterSet still null at this
            // point, both channels get new filters.
            channels = waveFormat.Channels;
            UpdateFilters(
                leftCenterFrequency,
                leftQualityFactor,
                rightCenterFrequency,
                rightQualityFactor);
        }

        public WaveFormat WaveFormat => waveFormat;

        public void UpdateCenterFrequency(float centerFreq, float q = 0.8f)
        {
            UpdateFilters(centerFreq, q, centerFreq, q);
        }

        /// <summary>
        /// Returns true only when at least one channel received new filters, and false when every
        /// parameter already matched.
        /// </summary>
        public bool UpdateCenterFrequencies(
            float leftCenterFrequency,
            float leftQualityFactor,
            float rightCenterFrequency,
            float rightQualityFactor)
        {
            return UpdateFilters(
                leftCenterFrequency,
                leftQualityFactor,
                rightCenterFrequency,
                rightQualityFactor);
        }

        internal (float CenterFrequency, float Q) GetFilterParameters(int channel)
        {
            if (channel < 0 || channel >= channels)
            {
                throw new ArgumentOutOfRangeException(nameof(channel));
            }

            FilterSet currentFilters = Volatile.Read(ref filterSet);
            ChannelFilterState state = channel == 0 ? currentFilters.Left : currentFilters.Right;
            return (state.CenterFrequency, state.QualityFactor);
        }

        private bool UpdateFilters(
            float leftCenterFrequency,
            float leftQualityFactor,
            float rightCenterFrequency,
            float rightQualityFactor)
        {
            lock (filterUpdateLock)
            {
                FilterSet currentFilters = Volatile.Read(ref filterSet);
                // A channel whose parameters match exactly keeps its existing filter objects, so
                // their internal sample history continues rather than restarting.
                ChannelFilterState left = HasParameters(
                    currentFilters?.Left,
                    leftCenterFrequency,
                    leftQualityFactor)
                    ? currentFilters.Left
                    : CreateChannelFilter(leftCenterFrequency, leftQualityFactor);
                // Mono ignores the right-channel arguments and makes Right refer to the same state
                // as Left.
                ChannelFilterState right = channels == 1
                    ? left
                    : HasParameters(
                        currentFilters?.Right,
                        rightCenterFrequency,
                        rightQualityFactor)
                        ? currentFilters.Right
                        : CreateChannelFilter(rightCenterFrequency, rightQualityFactor);
                // Reference equality here means both channels were reused, so nothing is
                // published.
                if (currentFilters != null
                    && ReferenceEquals(left, currentFilters.Left)
                    && ReferenceEquals(right, currentFilters.Right))
                {
                    return false;
                }

                // Read does not take the lock, but because a new FilterSet object is published as
                // one reference, it sees either the whole old pair or the whole new one.
                Volatile.Write(ref filterSet, new FilterSet(left, right));
                return true;
            }
        }

        private bool HasParameters(ChannelFilterState state, float centerFrequency, float qualityFactor)
        {
            // Exact float comparison means any difference rebuilds the filters, and NaN never
            // compares equal, so NaN parameters always rebuild.
            return state != null
                && state.CenterFrequency == centerFrequency
                && state.QualityFactor == qualityFactor;
        }

        private ChannelFilterState CreateChannelFilter(float centerFrequency, float qualityFactor)
        {
            // Bandwidth is center divided by Q, with Q floored at 0.1 and bandwidth at 1 Hz. The
            // edges sit half a bandwidth either side of center, with the high-pass no lower than
            // 10 Hz and the low-pass at most 10 Hz under Nyquist. For 50 Hz and Q 0.8 at 48000 Hz,
            // bandwidth is 62.5, the high-pass is 18.75 Hz and the low-pass is min(23990, 81.25) =
            // 81.25 Hz.
            float bandwidth = MathF.Max(1f, centerFrequency / MathF.Max(0.1f, qualityFactor));
            float highPassHz = MathF.Max(10f, centerFrequency - (bandwidth * 0.5f));
            float lowPassHz = MathF.Min((waveFormat.SampleRate / 2f) - 10f, centerFrequency + (bandwidth * 0.5f));
            return new ChannelFilterState(
                BiQuadFilter.HighPassFilter(waveFormat.SampleRate, highPassHz, 1.0f),
                BiQuadFilter.LowPassFilter(waveFormat.SampleRate, lowPassHz, 1.0f),
                centerFrequency,
                qualityFactor);
        }

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            int read = 0;
            int length = buffer.Length;
            // One snapshot serves the whole buffer, so an update made during a read takes effect
            // on the next call.
            FilterSet currentFilters = Volatile.Read(ref filterSet);
            while (read < length)
            {
                // One noise value per frame feeds every channel, so the stereo channels differ
                // only by their filters.
                float rawNoise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // The read < length test lets the buffer end partway through a frame; the next
                // call still starts at channel 0.
                for (int channel = 0; channel < channels && read < length; channel++, read++)
                {
                    ChannelFilterState filters = channel == 0 ? currentFilters.Left : currentFilters.Right;
                    float highPassedNoise = filters.HighPass.Transform(rawNoise);
                    buffer[read] = filters.LowPass.Transform(highPassedNoise);
                }
            }

            return read;
        }

        private sealed class FilterSet
        {
            public FilterSet(ChannelFilterState left, ChannelFilterState right)
            {
                Left = left;
                Right = right;
            }

            public ChannelFilterState Left { get; }
            public ChannelFilterState Right { get; }
        }

        /// <summary>
        /// Keeps the requested center and Q beside the filters built from them, for use by
        /// HasParameters and GetFilterParameters.
        /// </summary>
        private sealed class ChannelFilterState
        {
            public ChannelFilterState(
                BiQuadFilter highPass,
                BiQuadFilter lowPass,
                float centerFrequency,
                float qualityFactor)
            {
                HighPass = highPass;
                LowPass = lowPass;
                CenterFrequency = centerFrequency;
                QualityFactor = qualityFactor;
            }

            public BiQuadFilter HighPass { get; }
            public BiQuadFilter LowPass { get; }
            public float CenterFrequency { get; }
            public float QualityFactor { get; }
        }
    }
}
