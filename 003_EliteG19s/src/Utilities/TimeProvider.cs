/*
 * Converts Stopwatch timestamps into UTC DateTime ticks. It pairs one wall-clock reading with one
 * Stopwatch reading, called the anchor, and adds the monotonic elapsed time to it. Later values
 * therefore follow the Stopwatch rather than any change to the system clock. Initialize or
 * InitializeForTests replaces the anchor as a whole, and reads take no lock. If neither has run,
 * the first conversion creates the anchor. Because every value is plain UTC ticks, values convert
 * to DateTime and back with no offset.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SharpDX;

namespace EliteG19s.Utilities
{
    /// <summary>
    /// Provides application-epoch wall-clock time backed by a monotonic QPF timestamp.
    /// Time values are in UTC ticks (100ns units), compatible with <see cref="TimeSpan.TicksPerSecond"/>.
    /// </summary>
    internal static class TimeProvider
    {
        private static readonly object anchorLock = new object();
        /// <summary>
        /// The anchor is one immutable object, so a reader never combines the UTC half of one
        /// anchor with the Stopwatch half of another.
        /// </summary>
        private static ClockAnchor anchor;

        /// <summary>
        /// Number of application ticks per second (the fixed .NET 100-ns tick count per second).
        /// </summary>
        public static double Frequency => TimeSpan.TicksPerSecond;

        public static long TicksPerSecond => TimeSpan.TicksPerSecond;

        public static void Initialize()
        {
            // Replaces any anchor, including one created lazily. Values computed earlier keep the
            // old anchor's basis.
            SetAnchor(DateTime.UtcNow, Stopwatch.GetTimestamp());
        }

        public static long StopwatchToAppTicks(long stopwatchTimestamp)
        {
            var currentAnchor = GetAnchor();
            long elapsedTicks = stopwatchTimestamp - currentAnchor.StopwatchTicks;
            // Whole seconds and the remainder are scaled separately, so the multiplication by
            // 10,000,000 cannot overflow for large elapsed counts. Example: a Frequency of
            // 3,000,000 and 4,500,000 elapsed gives 1 s plus 1,500,000 × 10,000,000 / 3,000,000 =
            // 5,000,000, for 15,000,000 ticks in total. A timestamp before the anchor gives
            // negative parts and therefore an earlier time. Overflow throws OverflowException.
            long elapsedSeconds = elapsedTicks / Stopwatch.Frequency;
            long remainder = elapsedTicks % Stopwatch.Frequency;
            long remainderTicks = checked((long)(remainder * (decimal)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
            long elapsedAppTicks = checked(elapsedSeconds * TimeSpan.TicksPerSecond + remainderTicks);
            return checked(currentAnchor.UtcTicks + elapsedAppTicks);
        }

        public static long NowToAppTicks()
        {
            return StopwatchToAppTicks(Stopwatch.GetTimestamp());
        }

        public static long AddTimeSpanToAppTicks(long appTicks, TimeSpan span)
        {
            return checked(appTicks + span.Ticks);
        }

        public static long NowPlusToAppTicks(TimeSpan span)
        {
            return AddTimeSpanToAppTicks(NowToAppTicks(), span);
        }

        public static DateTime AppTicksToDateTime(long appTicks)
        {
            return new DateTime(appTicks, DateTimeKind.Utc);
        }

        public static long DateTimeToAppTicks(DateTime dt)
        {
            return NormalizeUtc(dt).Ticks;
        }

        internal static void InitializeForTests(DateTime utcAnchor, long stopwatchAnchor)
        {
            SetAnchor(utcAnchor, stopwatchAnchor);
        }

        private static ClockAnchor GetAnchor()
        {
            var current = Volatile.Read(ref anchor);
            if (current != null)
            {
                return current;
            }

            // The anchor is re-read under the lock, so two threads arriving first cannot create
            // two different anchors.
            lock (anchorLock)
            {
                current = anchor;
                if (current == null)
                {
                    current = new ClockAnchor(DateTime.UtcNow.Ticks, Stopwatch.GetTimestamp());
                    Volatile.Write(ref anchor, current);
                }
            }

            return current;
        }

        private static void SetAnchor(DateTime utcAnchor, long stopwatchAnchor)
        {
            var normalized = NormalizeUtc(utcAnchor);
            Volatile.Write(ref anchor, new ClockAnchor(normalized.Ticks, stopwatchAnchor));
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            // Unspecified values are treated as already UTC and only relabelled, with no offset
            // applied. Local values are shifted to UTC.
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        private sealed class ClockAnchor
        {
            internal ClockAnchor(long utcTicks, long stopwatchTicks)
            {
                UtcTicks = utcTicks;
                StopwatchTicks = stopwatchTicks;
            }

            internal long UtcTicks { get; }
            internal long StopwatchTicks { get; }
        }
    }
}
