using System;
using NAudio.Wave;

namespace EliteG19s.BassShakerEffects
{
    /// <summary>
    /// Applies left/right balance after BassShaker's generator mix. Zero is
    /// a transparent pass-through, positive values turn the left channel down,
    /// and negative values turn the right channel down, to silence at either extreme.
    /// </summary>
    internal sealed class StereoBalanceSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        /// <summary>
        /// Volatile so a setter on another thread is seen by the audio thread without locking; Read
        /// copies it once so both gains come from the same value.
        /// </summary>
        private volatile float balance;

        public StereoBalanceSampleProvider(ISampleProvider source, float balance = 0f)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.balance = Math.Clamp(balance, -1f, 1f);
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public float Balance
        {
            get => balance;
            set => balance = Math.Clamp(value, -1f, 1f);
        }

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));


        public int Read(Span<float> buffer)
        {
            int samplesRead = source.Read(buffer);
            // Only interleaved stereo is adjusted; mono and multichannel pass through unchanged.
            if (samplesRead <= 0 || WaveFormat.Channels != 2)
            {
                return samplesRead;
            }

            float currentBalance = balance;
            if (currentBalance == 0f)
            {
                return samplesRead;
            }

            // Example: balance 0.25 gives left 0.75 and right 1; balance -1 gives left 1 and right
            // 0.
            var leftGain = Math.Clamp(1f - Math.Max(0f, currentBalance), 0f, 1f);
            var rightGain = Math.Clamp(1f + Math.Min(0f, currentBalance), 0f, 1f);

            // Steps by frame; a trailing odd sample is left untouched.
            for (int i = 0; i + 1 < samplesRead; i += 2)
            {
                buffer[i] *= leftGain;
                buffer[i + 1] *= rightGain;
            }

            return samplesRead;
        }
    }
}
