/*
 * Helpers for a compact media metadata area of four stacked lines. They shorten text with an
 * ellipsis, decide through ScrollHelper whether a line scrolls and when one scroll pass is done,
 * and split a rectangle into evenly gapped line slots. CompactMediaMetadataScrollSnapshot records
 * one line's scroll state immutably.
 */
namespace EliteG19s.Screens.Status;

internal readonly struct CompactMediaMetadataScrollSnapshot
{
    internal CompactMediaMetadataScrollSnapshot(
        bool isOverflowing,
        bool isComplete,
        bool hasStarted,
        long elapsedTicks)
    {
        IsOverflowing = isOverflowing;
        IsComplete = isComplete;
        HasStarted = hasStarted;
        // Negative elapsed time is stored as 0.
        ElapsedTicks = Math.Max(0L, elapsedTicks);
    }

    internal bool IsOverflowing { get; }

    internal bool IsComplete { get; }

    internal bool HasStarted { get; }

    internal long ElapsedTicks { get; }
}

internal static class CompactMediaMetadata
{
    internal const string Ellipsis = "…";
    internal const int MetadataLineCount = 4;
    internal const float MetadataLineGap = 2f;

    /// <summary>
    /// Scrolling is turned off for VR displays only.
    /// </summary>
    internal static bool ShouldEnableScrolling(bool isVrDisplay)
    {
        return !isVrDisplay;
    }

    /// <summary>
    /// Null or blank input gives an empty string, and a limit of 0 or less means no limit. "Hello
    /// World" with a limit of 7 keeps "Hello ", trims it to "Hello" and adds the ellipsis, giving 6
    /// characters.
    /// </summary>
    internal static string FormatEllipsis(string? value, int maximumCharacters)
    {
        string text = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        if (maximumCharacters <= 0 || text.Length <= maximumCharacters)
        {
            return text;
        }

        if (maximumCharacters == 1)
        {
            return Ellipsis;
        }

        return text[..(maximumCharacters - 1)].TrimEnd() + Ellipsis;
    }

    internal static bool IsScrollComplete(float contentWidth, float availableWidth, long elapsedTicks)
    {
        long completionTicks = EliteG19s.Utilities.ScrollHelper.PingPongHorizontalOneShotTicks(
            contentWidth,
            availableWidth);
        // A line that fits is never complete, however much time passes.
        return contentWidth > availableWidth && elapsedTicks >= completionTicks;
    }

    internal static float GetScrollOffset(float contentWidth, float availableWidth, long elapsedTicks)
    {
        return EliteG19s.Utilities.ScrollHelper.PingPongHorizontal(
            contentWidth,
            availableWidth,
            Math.Max(0L, elapsedTicks),
            false);
    }

    internal static SharpDX.RectangleF GetLineBounds(
        SharpDX.RectangleF metadataBounds,
        int lineIndex,
        int lineCount,
        float lineGap)
    {
        // An invalid index or count yields a zero-size rectangle at the area's top-left.
        if (lineCount <= 0 || lineIndex < 0 || lineIndex >= lineCount)
        {
            return new SharpDX.RectangleF(metadataBounds.Left, metadataBounds.Top, 0f, 0f);
        }

        float normalizedGap = Math.Max(0f, lineGap);
        float lineHeight = Math.Max(
            0f,
            (metadataBounds.Height - normalizedGap * Math.Max(0, lineCount - 1)) / lineCount);
        float top = metadataBounds.Top + lineIndex * (lineHeight + normalizedGap);
        return new SharpDX.RectangleF(metadataBounds.Left, top, metadataBounds.Width, lineHeight);
    }
}
