/*
 * Carries one camera activity change to event handlers as an immutable snapshot: whether activity
 * is on, which sources fired, the motion and sound levels, and when it happened. The constructor
 * normalizes its inputs, so readers can rely on levels within 0 to 100 and on a UTC timestamp.
 */
using System;

namespace EliteG19s.CameraFeed
{
    public sealed class CameraActivityChangedEventArgs : EventArgs
    {
        public CameraActivityChangedEventArgs(
            bool isActive,
            CameraActivitySource sources,
            double motionLevelPercent,
            double soundLevelPercent,
            DateTime timestampUtc
        )
        {
            IsActive = isActive;
            Sources = sources;
            MotionLevelPercent = ClampPercent(motionLevelPercent);
            SoundLevelPercent = ClampPercent(soundLevelPercent);
            // A Local or Unspecified kind is converted with ToUniversalTime, which treats
            // Unspecified as local time.
            TimestampUtc =
                timestampUtc.Kind == DateTimeKind.Utc ? timestampUtc : timestampUtc.ToUniversalTime();
        }

        public bool IsActive
        {
            get;
        }

        public CameraActivitySource Sources
        {
            get;
        }

        public bool HasMotion => (Sources & CameraActivitySource.Motion) != 0;

        public bool HasSound => (Sources & CameraActivitySource.Sound) != 0;

        public double MotionLevelPercent
        {
            get;
        }

        public double SoundLevelPercent
        {
            get;
        }

        public DateTime TimestampUtc
        {
            get;
        }

        /// <summary>
        /// NaN and both infinities map to 0, because Math.Clamp would pass NaN through unchanged.
        /// For example, 140 becomes 100 and -5 becomes 0.
        /// </summary>
        private static double ClampPercent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0d;
            }

            return Math.Clamp(value, 0d, 100d);
        }
    }
}
