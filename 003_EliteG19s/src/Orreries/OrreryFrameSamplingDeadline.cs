/*
 * Computes the tick at which a projected frame must be sampled again: the time the fastest
 * projected motion needs to cover half the pixel tolerance, added to now. The sum saturates at
 * long.MaxValue instead of overflowing. A non-positive tick rate means resample now, and a zero,
 * negative or non-finite speed means never. For example, a tolerance of 2 px, 100 px/s and
 * 10,000,000 ticks per second give 0.01 s, which is 100,000 ticks after now.
 */
using System;

namespace EliteG19s.Orreries
{
    internal static class OrreryFrameSamplingDeadline
    {
        internal static long Calculate(long nowTicks, double maximumProjectedPixelsPerSecond, long ticksPerSecond, float tolerancePixels = OrreryFrameSignature.RadiusTolerancePixels)
        {
            if (ticksPerSecond <= 0L) { return nowTicks; }
            if (double.IsNaN(maximumProjectedPixelsPerSecond) || double.IsInfinity(maximumProjectedPixelsPerSecond) || maximumProjectedPixelsPerSecond <= 0d)
            {
                return long.MaxValue;
            }
            double seconds = (tolerancePixels * 0.5d) / maximumProjectedPixelsPerSecond;
            double ticks = seconds * ticksPerSecond;
            // A zero or NaN interval still advances by one tick, so the deadline lies after now
            // unless it is capped.
            if (double.IsNaN(ticks) || ticks <= 0d) { ticks = 1d; }
            if (ticks >= long.MaxValue || nowTicks >= long.MaxValue - (long)Math.Min(ticks, long.MaxValue))
            {
                return long.MaxValue;
            }
            long interval = Math.Max(1L, (long)Math.Ceiling(ticks));
            return nowTicks <= long.MaxValue - interval ? nowTicks + interval : long.MaxValue;
        }
    }
}
