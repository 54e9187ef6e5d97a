/*
 * Turns the elapsed time of a fixed 60-second exit confirmation countdown into the whole seconds
 * left and the fraction of time left. Out-of-range input is clamped first.
 */
using System;

namespace EliteG19s
{
    internal readonly struct ExitConfirmationTimingState
    {
        public ExitConfirmationTimingState(int remainingSeconds, float remainingFraction)
        {
            RemainingSeconds = remainingSeconds;
            RemainingFraction = remainingFraction;
        }

        public int RemainingSeconds { get; }
        public float RemainingFraction { get; }
    }

    internal static class ExitConfirmationTiming
    {
        public const int DurationSeconds = 60;

        public static ExitConfirmationTimingState GetState(double elapsedSeconds)
        {
            // NaN or negative input counts as just started, giving 60 and 1.0. Infinity or
            // anything past 60 gives 0 and 0.0. At an elapsed time of 12.3, 47.7 seconds remain,
            // shown as 48 with fraction 0.795.
            if (double.IsNaN(elapsedSeconds) || elapsedSeconds < 0)
            {
                elapsedSeconds = 0;
            }
            else if (double.IsInfinity(elapsedSeconds) || elapsedSeconds > DurationSeconds)
            {
                elapsedSeconds = DurationSeconds;
            }

            double remainingSeconds = DurationSeconds - elapsedSeconds;
            int remainingSecondsRounded = (int)Math.Ceiling(remainingSeconds);
            float remainingFraction = (float)(remainingSeconds / DurationSeconds);
            return new ExitConfirmationTimingState(remainingSecondsRounded, remainingFraction);
        }
    }
}
