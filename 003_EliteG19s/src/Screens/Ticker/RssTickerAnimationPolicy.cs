namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Pure decision rules for the RSS ticker, kept free of GDI/DirectX objects.
/// </summary>
internal static class RssTickerAnimationPolicy
{
    /// <summary>
    /// An animation may only become active while the ticker is active and none is already active.
    /// </summary>
    internal static bool ShouldActivate(bool isTickerActive, bool hasActiveAnimation)
        => isTickerActive && !hasActiveAnimation;

    /// <summary>
    /// True once the active item's right edge has scrolled left of the margin.
    /// </summary>
    internal static bool IsPastActiveMargin(float right, float activeMargin)
        => right < activeMargin;

    /// <summary>
    /// A new item is added when the band is empty or the last item has fully entered the screen, so
    /// items queue without overlapping.
    /// </summary>
    internal static bool ShouldAddNextItem(bool hasAnimations, bool lastAnimationFullyVisible)
        => !hasAnimations || lastAnimationFullyVisible;
}
