/*
 * Splits a mono canvas into a text area on the left and a direction arrow area at the bottom
 * right, and returns the result as an immutable MonoGpsLayout. Measure sizes the arrow from the
 * available height, capping it at 0.38 of its 80x100 source size. It places the arrow against the
 * right padding and above the bottom button clearance, and gives the text whatever width remains
 * to its left minus a gap. The layout then divides the text area into equal rows and places a
 * value column after the label column.
 */
using SharpDX;

namespace EliteG19s.MonoScreens;

internal static class MonoGpsLayoutPolicy
{
    internal const float HorizontalPadding = 2f;
    internal const float ArrowLaneGap = 3f;
    internal const float TopMargin = 1f;
    internal const float BottomControlMargin = 3f;
    internal const float ArrowSourceWidth = 80f;
    internal const float ArrowSourceHeight = 100f;
    internal const float MaximumArrowScale = 0.38f;
    internal const float ValueColumnGap = 4f;
    internal const int TargetRowCount = 3;
    internal const int RaceRowCount = 4;

    internal static MonoGpsLayout Measure(
        float canvasWidth,
        float canvasHeight,
        float labelColumnWidth)
    {
        float width = System.Math.Max(0f, canvasWidth);
        float height = System.Math.Max(0f, canvasHeight);
        // Example: a 43-high canvas leaves 39 for the arrow, which is a 0.39 scale capped to 0.38,
        // so the arrow is 30.4x38. On a 160-wide canvas it spans x 127.6 to 158 and y 2 to 40.
        float arrowScale = System.Math.Min(
            MaximumArrowScale,
            System.Math.Max(0f, height - TopMargin - BottomControlMargin) / ArrowSourceHeight);
        float arrowWidth = ArrowSourceWidth * arrowScale;
        float arrowHeight = ArrowSourceHeight * arrowScale;

        float contentRight = System.Math.Max(
            0f,
            width - HorizontalPadding);
        float arrowLeft = System.Math.Max(0f, contentRight - arrowWidth);
        float arrowBottom = System.Math.Max(0f, height - BottomControlMargin);
        float arrowTop = System.Math.Min(
            height,
            System.Math.Max(0f, arrowBottom - arrowHeight));
        RectangleF arrowBounds = new RectangleF(
            arrowLeft,
            arrowTop,
            System.Math.Max(0f, contentRight - arrowLeft),
            System.Math.Max(0f, arrowBottom - arrowTop));

        // Keep the bottom button clearance. When the canvas is too small,
        // these values clamp without negative sizes.
        float contentLeft = System.Math.Min(width, HorizontalPadding);
        // Text stops ArrowLaneGap short of the arrow but never left of the padding; in the 160x43
        // case it ends at x 124.6.
        float textRight = System.Math.Min(
            width,
            System.Math.Max(
                contentLeft,
                arrowBounds.Left - ArrowLaneGap));
        float contentBottom = System.Math.Min(height, System.Math.Max(0f, height - BottomControlMargin));
        RectangleF textBounds = new RectangleF(
            contentLeft,
            0f,
            System.Math.Max(0f, textRight - contentLeft),
            contentBottom);

        // Keep the text columns contiguous.
        float valueColumnX = System.Math.Min(
            textRight,
            contentLeft + System.Math.Max(0f, labelColumnWidth) + ValueColumnGap);

        // Row height always divides the text height by RaceRowCount; the 40-high text area of a
        // 43-high canvas gives rows 10 high.
        return new MonoGpsLayout(
            new RectangleF(0f, 0f, width, height),
            textBounds,
            arrowBounds,
            valueColumnX,
            System.Math.Max(0f, textRight - valueColumnX),
            textBounds.Height / RaceRowCount,
            arrowScale);
    }
}

/// <summary>
/// Immutable result of MonoGpsLayoutPolicy.Measure, with every rectangle in canvas coordinates.
/// </summary>
internal readonly struct MonoGpsLayout
{
    internal MonoGpsLayout(
        RectangleF canvasBounds,
        RectangleF textBounds,
        RectangleF arrowBounds,
        float valueColumnX,
        float valueColumnWidth,
        float rowHeight,
        float arrowScale)
    {
        CanvasBounds = canvasBounds;
        TextBounds = textBounds;
        ArrowBounds = arrowBounds;
        ValueColumnX = valueColumnX;
        ValueColumnWidth = valueColumnWidth;
        RowHeight = rowHeight;
        ArrowScale = arrowScale;
    }

    internal RectangleF CanvasBounds { get; }
    internal RectangleF TextBounds { get; }
    internal RectangleF ArrowBounds { get; }
    internal float ValueColumnX { get; }
    internal float ValueColumnWidth { get; }
    internal float RowHeight { get; }
    internal float ArrowScale { get; }

    internal Vector2 ArrowCenter =>
        new Vector2(ArrowBounds.Left + (ArrowBounds.Width / 2f), ArrowBounds.Top + (ArrowBounds.Height / 2f));

    /// <summary>
    /// Only indices 0 to 3 are valid; row i starts i row heights below the top of the text area.
    /// </summary>
    internal RectangleF GetRowBounds(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= MonoGpsLayoutPolicy.RaceRowCount)
        {
            throw new System.ArgumentOutOfRangeException(nameof(rowIndex));
        }

        return new RectangleF(
            TextBounds.Left,
            TextBounds.Top + (rowIndex * RowHeight),
            TextBounds.Width,
            RowHeight);
    }
}
