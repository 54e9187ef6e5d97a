/*
 * Computes a margin-inset content rectangle for a mono canvas, plus the timing math for
 * auto-scrolling content that is taller than the viewport. Scrolling takes three steps: the
 * duration in ticks comes from how many viewport heights the content spans, elapsed ticks become a
 * progress value from 0 to 1, and that progress scales the overflow range into a negative vertical
 * offset.
 */
using SharpDX;

namespace EliteG19s.MonoScreens;

internal static class MonoContentLayoutPolicy
{
    internal const float LeftMargin = 10f;
    internal const float RightMargin = 10f;

    internal static RectangleF GetContentBounds(float canvasWidth, float canvasHeight)
    {
        return GetContentBounds(
            canvasWidth,
            canvasHeight,
            LeftMargin,
            RightMargin);
    }

    /// <summary>
    /// Margins are clamped so together they never exceed the canvas width, and the width stays at
    /// least 1 even when the margins use it all up; a 15-wide canvas with 10/10 margins yields left
    /// 10 and width 1.
    /// </summary>
    internal static RectangleF GetContentBounds(
        float canvasWidth,
        float canvasHeight,
        float leftMargin,
        float rightMargin)
    {
        float width = System.Math.Max(0f, canvasWidth);
        float left = System.Math.Min(width, System.Math.Max(0f, leftMargin));
        float safeRightMargin = System.Math.Min(
            width - left,
            System.Math.Max(0f, rightMargin));

        return new RectangleF(
            left,
            0f,
            System.Math.Max(1f, width - left - safeRightMargin),
            System.Math.Max(0f, canvasHeight));
    }

    /// <summary>
    /// Range is the overflow beyond the viewport; content that fits gives 0.
    /// </summary>
    internal static float GetVerticalScrollRange(float contentHeight, float viewportHeight)
    {
        return System.Math.Max(
            0f,
            System.Math.Max(0f, contentHeight) - System.Math.Max(0f, viewportHeight));
    }

    internal static float GetVerticalScrollOffset(
        float contentHeight,
        float viewportHeight,
        float progress)
    {
        return GetVerticalScrollOffset(
            GetVerticalScrollRange(contentHeight, viewportHeight),
            progress);
    }

    internal static float GetVerticalScrollOffset(float scrollRange, float progress)
    {
        // The offset is negative so content moves up; progress 0.5 over a range of 40 gives -20.
        return -System.Math.Max(0f, scrollRange) * System.Math.Clamp(progress, 0f, 1f);
    }

    internal static float GetScrollProgress(long elapsedTicks, long durationTicks)
    {
        // Zero or negative elapsed time or duration means no scrolling yet, so progress is 0.
        if (elapsedTicks <= 0L || durationTicks <= 0L)
        {
            return 0f;
        }

        return System.Math.Clamp((float)((double)elapsedTicks / durationTicks), 0f, 1f);
    }

    internal static long GetScrollDurationTicks(
        float contentHeight,
        float viewportHeight,
        double secondsPerPage)
    {
        if (GetVerticalScrollRange(contentHeight, viewportHeight) <= 0f || secondsPerPage <= 0d)
        {
            return 0L;
        }

        double viewportCount = System.Math.Max(
            1d,
            System.Math.Max(0f, contentHeight) / System.Math.Max(1f, viewportHeight));
        // Ticks are 100 ns units, 10,000,000 per second. Content 120 high in a 40-high viewport at
        // 2 s per page gives 3 pages, which is 6 s or 60,000,000 ticks. Very large results
        // saturate at long.MaxValue.
        double ticks = viewportCount * secondsPerPage * 10_000_000d;
        return ticks >= long.MaxValue ? long.MaxValue : System.Math.Max(1L, (long)ticks);
    }
}
