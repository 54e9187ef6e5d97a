/*
 * Works out how far an item made of a title and a body must scroll vertically to fit a viewport,
 * and how long that scroll should take. Measure adds the title, a 5-unit gap, the body and a
 * 15-unit bottom margin, then records how far that bottom runs past the viewport. The resulting
 * metrics turn a 0 to 1 progress into a negative Y offset. GetDurationTicks scales the time per
 * page by how many viewports the item spans.
 */
using System;

namespace EliteG19s.MonoScreens
{
    internal readonly record struct MonoRssItemScrollMetrics(
        float TitleHeight,
        float BodyHeight,
        float ItemHeight,
        float ScrollRange,
        bool IsSingleScreen)
    {
        internal float GetEndY(float startY)
        {
            return startY - ScrollRange;
        }

        internal float GetOffset(float progress)
        {
            // Out-of-range progress is held at the ends, so the offset stays between 0 and minus
            // the full range.
            float clampedProgress = Math.Clamp(progress, 0f, 1f);
            return -ScrollRange * clampedProgress;
        }
    }

    internal static class MonoRssItemScrollPolicy
    {
        internal const float TitleBodySpacing = 5f;
        internal const float BottomMargin = 15f;

        internal static MonoRssItemScrollMetrics Measure(
            float titleHeight,
            float bodyHeight,
            float viewportHeight,
            float startY = 0f)
        {
            float normalizedTitleHeight = Math.Max(0f, titleHeight);
            float normalizedBodyHeight = Math.Max(0f, bodyHeight);
            float itemHeight = GetItemHeight(normalizedTitleHeight, normalizedBodyHeight);
            // Example: title 10, body 80, viewport 64 and start 0 give a height of 110 and a range
            // of 46. Any item of 40 or less gives 0 and counts as single-screen.
            float crossing = Math.Max(0f, startY + itemHeight - Math.Max(0f, viewportHeight));

            return new MonoRssItemScrollMetrics(
                normalizedTitleHeight,
                normalizedBodyHeight,
                itemHeight,
                crossing,
                crossing <= 0f);
        }

        internal static float GetItemHeight(float titleHeight, float bodyHeight)
        {
            return Math.Max(0f, titleHeight) + TitleBodySpacing + Math.Max(0f, bodyHeight) + BottomMargin;
        }

        internal static long GetDurationTicks(float itemHeight, float viewportHeight, double secondsPerPage)
        {
            // A page time of zero or less yields one tick rather than zero, so the result is
            // always a positive duration.
            if (secondsPerPage <= 0)
            {
                return 1;
            }

            // At least one page. A height of 100 over a viewport of 40 gives 2.5 pages, and a
            // viewport below 1 is treated as 1 so the division never uses zero.
            double pageCount = Math.Max(1d, Math.Max(0f, itemHeight) / Math.Max(1f, viewportHeight));
            double ticks = pageCount * secondsPerPage * TimeSpan.TicksPerSecond;
            // A double at or past long.MaxValue has no meaningful long cast, so the result
            // saturates instead.
            if (ticks >= long.MaxValue)
            {
                return long.MaxValue;
            }

            return Math.Max(1L, (long)ticks);
        }
    }

}
