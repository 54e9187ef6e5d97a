/*
 * Computes the horizontal offset for text wider than its view. The text slides left until its
 * right end shows, pauses, slides back and pauses again. Speed is fixed at 50 width units per
 * second and each end pause lasts 5 seconds, all measured in 100 ns ticks. The stateful overload
 * carries the current leg's start time and direction across frames through ref arguments. The
 * stateless overload rebuilds that state from one elapsed count. The two tick helpers give the
 * length of a full cycle or of a single pass.
 */
using System;
using SharpDX;

namespace EliteG19s.Utilities
{
    public static class ScrollHelper
    {
        public static long PingPongHorizontalRoundTripTicks(float contentWidth, float viewWidth)
        {
            if (contentWidth <= viewWidth)
            {
                return 0;
            }

            // Example: content 200 and view 100 give a difference of 100 and a travel time of 2 s
            // (20,000,000 ticks). The full cycle is then 2 × (2 s + 5 s) = 14 s: two slides and
            // two pauses.
            long pauseTicks = 10L * 1000 * 1000 * 5;
            float difference = Math.Abs(contentWidth - viewWidth);
            long travelTicks = (long)((10L * 1000 * 1000) * (difference / 50f));
            if (travelTicks <= 0)
                travelTicks = 1;
            return 2L * (travelTicks + pauseTicks);
        }

        public static long PingPongHorizontalOneShotTicks(float contentWidth, float viewWidth)
        {
            long rt = PingPongHorizontalRoundTripTicks(contentWidth, viewWidth);
            if (rt <= 0) return 0;
            // Drops the final pause, so the 200/100 case gives 14 s − 5 s = 9 s, ending when the
            // text is back at its start position.
            return rt - 10L * 1000 * 1000 * 5;
        }

        /// <summary>
        /// Steady-state ping-pong horizontal offset for a constant scroll speed (see <see cref="PingPongHorizontalRoundTripTicks"/>).
        /// </summary>
        public static float PingPongHorizontal(float contentWidth, float viewWidth, long elapsedTicks, bool monochrome = false)
        {
            if (elapsedTicks < 0) elapsedTicks = 0;
            long scrollAnimStartTicks = 1L;
            bool animDirection = true;
            // Starting at 1 and adding one to ticks keeps the start off the zero "not started"
            // value while the computed elapsed still equals elapsedTicks. long.MaxValue is left as
            // is so that adding one cannot wrap.
            long ticks = elapsedTicks == long.MaxValue ? long.MaxValue : elapsedTicks + 1L;
            return ScrollHelper.PingPongHorizontal(contentWidth, viewWidth, ticks, ref scrollAnimStartTicks, ref animDirection, monochrome);
        }

        public static float PingPongHorizontal(float contentWidth, float viewWidth, long ticks, ref long scrollAnimStartTicks, ref bool animDirection, bool monochrome = false)
        {
            if (contentWidth <= viewWidth)
            {
                return 0;
            }

            var minOffset = -(contentWidth - viewWidth); // Move text left until right end is visible
            var maxOffset = 0f;                         // Keep left end visible at start
            var pauseTicks = 10L * 1000 * 1000 * 5; // 5 seconds pause at both ends
            var difference = Math.Abs(maxOffset - minOffset);
            var travelTicks = (long)((10L * 1000 * 1000) * (difference / 50f)); // Convert into tick duration based on visual offset speed
            if (travelTicks <= 0) travelTicks = 1; // Prevent division by zero, avoid zero-length phase
            // This is one leg, a travel plus one pause: 7 s, or 70,000,000 ticks, in the 200/100
            // case.
            var roundTripTicks = travelTicks + pauseTicks;

            // Zero means no animation has started yet, so the animation starts at this tick and
            // moves left first.
            if (scrollAnimStartTicks == 0)
            {
                scrollAnimStartTicks = ticks;
                animDirection = true;
            }

            double elapsed = ticks - scrollAnimStartTicks;
            if (elapsed < 0) // Should probably never happen.
            {
                var startOffset = animDirection ? maxOffset : minOffset;
                if (monochrome)
                {
                    startOffset = Convert.ToInt32(startOffset);
                }
                return startOffset;
            }

            // Whole legs are skipped in one step, and an odd count flips the direction. Example,
            // 200/100 at 8 s: one leg is done, so the direction turns rightward and the start
            // advances 7 s. That leaves 1 s elapsed, and the lerp at 0.5 between −100 and 0 gives
            // −50.
            if (elapsed >= roundTripTicks)
            {
                var completedTrips = (long)elapsed / roundTripTicks;
                if ((completedTrips & 1) == 1)
                    animDirection = !animDirection;
                scrollAnimStartTicks += completedTrips * roundTripTicks;
                elapsed = ticks - scrollAnimStartTicks;
            }

            if (elapsed < travelTicks)
            {
                var travelProgress = (float)elapsed / travelTicks;
                var offset = animDirection
                    ? MathUtil.Lerp(maxOffset, minOffset, travelProgress)
                    : MathUtil.Lerp(minOffset, maxOffset, travelProgress);
                // Rounds to a whole unit for monochrome output; Convert.ToInt32 rounds halves to
                // the nearest even number.
                if (monochrome)
                {
                    offset = Convert.ToInt32(offset);
                }
                return offset;
            }

            // After the travel phase, the text holds at the end it slid toward until the leg's
            // pause runs out.
            var result = animDirection ? minOffset : maxOffset;
            if (monochrome)
            {
                result = Convert.ToInt32(result);
            }
            return result;
        }
    }
}
