/*
 * Clamps bass shaker band edges to whole hertz between 20 and 200 and keeps each band's minimum at
 * least 1 Hz below its maximum. The Apply methods take a slider value for one edge and return the
 * updated pair for that edge. They leave the other channel's value as it was, or in mono set both
 * channels to one shared value.
 */
using System;

namespace EliteG19s
{
    /// <summary>
    /// Keeps both edges of every band inside the supported frequency range,
    /// with a minimum gap between them.
    /// </summary>
    public static class BassShakerFrequencyBandPolicy
    {
        public const float MinimumFrequencyHz = 20f;
        public const float MaximumFrequencyHz = 200f;
        public const float MinimumGapHz = 1f;

        public static float ClampMinimum(float value, float maximum)
        {
            // The opposite bound is clamped first so at least one gap of room remains. For value
            // 150 and maximum 100 the minimum becomes 99, and a maximum of 20 is raised to 21,
            // which leaves a minimum of 20.
            float clampedMaximum = Math.Clamp(
                SnapBound(maximum),
                MinimumFrequencyHz + MinimumGapHz,
                MaximumFrequencyHz);
            return Math.Clamp(
                SnapBound(value),
                MinimumFrequencyHz,
                clampedMaximum - MinimumGapHz);
        }

        public static float ClampMaximum(float value, float minimum)
        {
            // Mirrors ClampMinimum: a minimum of 200 is held at 199, so the maximum can still be
            // 200.
            float clampedMinimum = Math.Clamp(
                SnapBound(minimum),
                MinimumFrequencyHz,
                MaximumFrequencyHz - MinimumGapHz);
            return Math.Clamp(
                SnapBound(value),
                clampedMinimum + MinimumGapHz,
                MaximumFrequencyHz);
        }

        /// <summary>
        /// Applies a slider edit without disturbing the sibling band. Stereo
        /// editors address the left or right band; the mono panel addresses
        /// both channels as one shared band.
        /// </summary>
        public static BassShakerFrequencyPair ApplyMinimumEdit(
            BassShakerFrequencyPair minimums,
            BassShakerFrequencyPair maximums,
            bool editRight,
            int channelCount,
            float value)
        {
            if (channelCount == 1)
            {
                // The shared minimum must fit under both maximums, so the smaller of the two
                // bounds it.
                float shared = ClampMinimum(value, Math.Min(maximums.Left, maximums.Right));
                return new BassShakerFrequencyPair(shared, shared);
            }

            // Any channel count other than 1 takes the stereo path.
            return editRight
                ? new BassShakerFrequencyPair(minimums.Left, ClampMinimum(value, maximums.Right))
                : new BassShakerFrequencyPair(ClampMinimum(value, maximums.Left), minimums.Right);
        }

        public static BassShakerFrequencyPair ApplyMaximumEdit(
            BassShakerFrequencyPair minimums,
            BassShakerFrequencyPair maximums,
            bool editRight,
            int channelCount,
            float value)
        {
            if (channelCount == 1)
            {
                // The shared maximum must stay above both minimums, so the larger of the two
                // bounds it.
                float shared = ClampMaximum(value, Math.Max(minimums.Left, minimums.Right));
                return new BassShakerFrequencyPair(shared, shared);
            }

            return editRight
                ? new BassShakerFrequencyPair(maximums.Left, ClampMaximum(value, minimums.Right))
                : new BassShakerFrequencyPair(ClampMaximum(value, minimums.Left), maximums.Right);
        }

        private static float SnapBound(float value)
        {
            // NaN and infinities fall back to 20 Hz. Finite values are clamped and then rounded,
            // so 57.5 becomes 58.
            if (!float.IsFinite(value))
            {
                return MinimumFrequencyHz;
            }

            float clamped = Math.Clamp(value, MinimumFrequencyHz, MaximumFrequencyHz);
            return Math.Clamp(
                (float)Math.Round(clamped, MidpointRounding.AwayFromZero),
                MinimumFrequencyHz,
                MaximumFrequencyHz);
        }
    }
}
