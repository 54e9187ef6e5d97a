using System;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Splits the spectrum into rising FFT bin boundaries, starting at 110 Hz and going up two
    /// ninths of an octave per bucket, so the buckets are evenly spaced on a musical scale.
    /// </summary>
    internal static class EqualizerFrequencyBuckets
    {
        private const double StartFrequency = 110d;
        private const double MaxFrequency = 22000d;

        /// <summary>
        /// Fills <paramref name="maxIndexes"/> with the last FFT bin of each bucket. Bins already
        /// taken are skipped, so the indexes strictly increase.
        /// </summary>
        internal static void PopulateIndexes(int[] maxIndexes, Func<double, int> getFrequencyIndex)
        {
            if (maxIndexes == null || getFrequencyIndex == null)
            {
                return;
            }

            double frequency = StartFrequency;
            int previous = -1;
            for (int i = 0; i < maxIndexes.Length; i++)
            {
                int index = getFrequencyIndex(Math.Min(frequency, MaxFrequency));
                // Past the top of the spectrum every further bucket takes the next bin.
                previous = index > previous ? index : previous + 1;
                maxIndexes[i] = previous;
                do
                {
                    frequency *= Math.Pow(2.0, 2.0 / 9.0);
                }
                while (frequency < MaxFrequency && getFrequencyIndex(frequency) <= previous);
            }
        }
    }
}
