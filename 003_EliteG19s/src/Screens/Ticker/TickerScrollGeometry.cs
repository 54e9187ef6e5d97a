/*
 * Contains the pure movement math for ticker items: progress from elapsed ticks, x position from
 * progress, and a scroll time that grows with item width.
 */
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Pure horizontal movement for ticker items.
/// </summary>
internal static class TickerScrollGeometry
{
    internal static float GetEntryX(float screenWidth, float itemWidth)
        => GetPosition(screenWidth, itemWidth, 0f);

    internal static float GetExitX(float screenWidth, float itemWidth)
        => GetPosition(screenWidth, itemWidth, 1f);

    internal static float GetPosition(float screenWidth, float itemWidth, float progress)
    {
        float safeScreenWidth = Math.Max(0f, screenWidth);
        float safeItemWidth = Math.Max(0f, itemWidth);
        float safeProgress = Single.IsNaN(progress) ? 0f : Math.Clamp(progress, 0f, 1f);
        // Progress 0 puts the item's left edge at the screen's right edge, and progress 1 puts its
        // right edge at 0; e.g. screen 320, item 100 and progress 0.5 give 420 × 0.5 − 100 = 110.
        return ((safeScreenWidth + safeItemWidth) * (1f - safeProgress)) - safeItemWidth;
    }

    internal static float GetProgress(long elapsedTicks, float durationTicks)
    {
        // A duration of zero or less counts as already complete.
        if (durationTicks <= 0f)
        {
            return 1f;
        }
        if (elapsedTicks <= 0L)
        {
            return 0f;
        }

        return (float)Math.Clamp((double)elapsedTicks / durationTicks, 0.0, 1.0);
    }

    internal static float GetRelativeDuration(float screenWidth, float itemWidth, float duration)
    {
        float safeScreenWidth = Math.Max(0f, screenWidth);
        if (safeScreenWidth <= 0f || duration <= 0f)
        {
            return 1f;
        }

        // The duration in seconds covers one screen width, so it is scaled by the total travel;
        // e.g. screen 320, item 160 and 10 s give 1.5 × 10 s = 150,000,000 ticks of 100 ns.
        double travelRatio = (safeScreenWidth + Math.Max(0f, itemWidth)) / safeScreenWidth;
        double duration100Ns = travelRatio * duration * 10000000.0;
        if (Double.IsNaN(duration100Ns) || duration100Ns <= 0.0)
        {
            return 1f;
        }
        return duration100Ns >= Single.MaxValue
            ? Single.MaxValue
            : Math.Max(1f, (float)duration100Ns);
    }
}
