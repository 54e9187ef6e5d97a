using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries;

/// <summary>
/// Resolves the deterministic geometry for a marker's short diagonal leader and horizontal callout.
/// </summary>
internal static class OrreryFlightMarkerCalloutLayout
{
    private const float DiagonalLength = 18f;
    private const float MarkerClearance = 3f;
    private const float HorizontalLeaderLength = 8f;
    private const float LabelGap = 4f;
    private const float ScreenMargin = 2f;
    /// <summary>
    /// Cosine of 45 degrees, so elbowLength * DiagonalComponent is the x or y reach of the diagonal
    /// leader before it turns horizontal.
    /// </summary>
    private const float DiagonalComponent = 0.70710677f;
    /// <summary>
    /// Must match the number of cases in GetElbowLengthCandidate; the planner loops this many times
    /// and any higher index throws.
    /// </summary>
    internal const int ElbowLengthCandidateCount = 4;

    /// <summary>
    /// Tests whether a point is inside a resolved callout label's screen-space rectangle.
    /// </summary>
    /// <param name="layout">
    /// The resolved callout layout that owns the label rectangle.
    /// </param>
    /// <param name="hasLayout">
    /// Whether <paramref name="layout"/> was resolved for the current overlay frame.
    /// </param>
    /// <param name="labelWidth">
    /// The measured label width in logical pixels.
    /// </param>
    /// <param name="labelHeight">
    /// The measured label height in logical pixels.
    /// </param>
    /// <param name="x">
    /// The clicked logical-pixel x coordinate.
    /// </param>
    /// <param name="y">
    /// The clicked logical-pixel y coordinate.
    /// </param>
    /// <returns>
    /// True when the point is inclusively inside the resolved label rectangle.
    /// </returns>
    internal static bool HitTest(OrreryFlightMarkerCallout layout, bool hasLayout, float labelWidth, float labelHeight, float x, float y)
    {
        // Any non-finite input or empty label means nothing can be hit, so NaN coordinates never
        // produce a match through the comparisons below.
        if (!hasLayout
            || !FiniteValueHelper.IsFinite(layout.LabelOrigin)
            || !FiniteValueHelper.IsFinite(labelWidth)
            || !FiniteValueHelper.IsFinite(labelHeight)
            || !FiniteValueHelper.IsFinite(x)
            || !FiniteValueHelper.IsFinite(y)
            || labelWidth <= 0f
            || labelHeight <= 0f)
        {
            return false;
        }

        // Edges are inclusive, so a click exactly on the right or bottom border still counts as a
        // hit.
        return x >= layout.LabelOrigin.X
            && x <= layout.LabelOrigin.X + labelWidth
            && y >= layout.LabelOrigin.Y
            && y <= layout.LabelOrigin.Y + labelHeight;
    }

    /// <summary>
    /// Attempts to resolve a marker callout that remains fully inside the plane.
    /// </summary>
    /// <param name="markerPoint">
    /// The projected marker anchor in local overlay coordinates.
    /// </param>
    /// <param name="labelWidth">
    /// The measured label width in logical pixels.
    /// </param>
    /// <param name="labelHeight">
    /// The measured label height in logical pixels.
    /// </param>
    /// <param name="displayWidth">
    /// The local plane width in logical pixels.
    /// </param>
    /// <param name="displayHeight">
    /// The local plane height in logical pixels.
    /// </param>
    /// <param name="minimumLabelY">
    /// The lowest permitted callout label top edge.
    /// </param>
    /// <param name="scale">
    /// The overlay rendering scale.
    /// </param>
    /// <param name="callout">
    /// Receives the resolved geometry, or a default value when no candidate fits.
    /// </param>
    /// <returns>
    /// True when a candidate fits entirely within the display bounds; otherwise false.
    /// </returns>
    internal static bool TryCreate(
        Vector2 markerPoint,
        float labelWidth,
        float labelHeight,
        float displayWidth,
        float displayHeight,
        float minimumLabelY,
        float scale,
        out OrreryFlightMarkerCallout callout)
    {
        // Assigned up front so every early return leaves the out value defined.
        callout = default;

        if (!FiniteValueHelper.IsFinite(markerPoint)
            || !FiniteValueHelper.IsFinite(labelWidth)
            || !FiniteValueHelper.IsFinite(labelHeight)
            || !FiniteValueHelper.IsFinite(displayWidth)
            || !FiniteValueHelper.IsFinite(displayHeight)
            || !FiniteValueHelper.IsFinite(minimumLabelY)
            || labelWidth <= 0f
            || labelHeight <= 0f
            || displayWidth <= 0f
            || displayHeight <= 0f
            || minimumLabelY >= displayHeight)
        {
            return false;
        }

        // Scale is clamped to at least 0.75 so leaders and margins never shrink below three
        // quarters of their 1x size; a NaN scale passes through Math.Max as NaN and makes every
        // bounds test fail.
        var s = System.Math.Max(.75f , scale) ;
        var elbowLength = DiagonalLength * s;
        var clearance = MarkerClearance * s;
        var horizontalLength = HorizontalLeaderLength * s;
        var gap = LabelGap * s;
        var margin = ScreenMargin * s;
        // The label top may never sit above the scaled screen margin, even when the caller allows
        // a smaller minimum.
        var boundedMinimumY = System.Math.Max(
            minimumLabelY,
            margin);

        // Right is preferred only when a right-hand label would end inside the right margin. At
        // scale 1 with marker x 100 and label width 60, the label ends near 100 + 12.7 + 8 + 4 +
        // 60 = 184.7, so right is chosen when the display is at least 186.7 wide.
        var preferredHorizontalDirection = markerPoint.X + elbowLength * DiagonalComponent + horizontalLength + gap + labelWidth <= displayWidth - margin
            ? 1
            : -1;
        // Up (negative y) is preferred only when a label centred on the raised elbow keeps its top
        // at or below boundedMinimumY.
        var preferredVerticalDirection = markerPoint.Y - elbowLength * DiagonalComponent - labelHeight * .5f >= boundedMinimumY
            ? -1
            : 1;

        // Candidates are tried in a fixed order: preferred corner, then horizontal flip, then
        // vertical flip, then both flipped. The first one that fits wins, so the same inputs
        // always give the same placement.
        if (TryCreateCandidate(
                markerPoint,
                labelWidth,
                labelHeight,
                displayWidth,
                displayHeight,
                boundedMinimumY,
                elbowLength,
                clearance,
                horizontalLength,
                gap,
                preferredHorizontalDirection,
                preferredVerticalDirection,
                out callout)
            || TryCreateCandidate(
                markerPoint,
                labelWidth,
                labelHeight,
                displayWidth,
                displayHeight,
                boundedMinimumY,
                elbowLength,
                clearance,
                horizontalLength,
                gap,
                -preferredHorizontalDirection,
                preferredVerticalDirection,
                out callout)
            || TryCreateCandidate(
                markerPoint,
                labelWidth,
                labelHeight,
                displayWidth,
                displayHeight,
                boundedMinimumY,
                elbowLength,
                clearance,
                horizontalLength,
                gap,
                preferredHorizontalDirection,
                -preferredVerticalDirection,
                out callout)
            || TryCreateCandidate(
                markerPoint,
                labelWidth,
                labelHeight,
                displayWidth,
                displayHeight,
                boundedMinimumY,
                elbowLength,
                clearance,
                horizontalLength,
                gap,
                -preferredHorizontalDirection,
                -preferredVerticalDirection,
                out callout))
        {
            return true;
        }

        // Reset because a failed candidate attempt may have left its own default in the out value.
        callout = default;
        return false;
    }

    /// <summary>
    /// Gets a callout elbow length declaring the deterministic placement candidate order.
    /// </summary>
    /// <param name="index">
    /// The zero-based, lowest-priority-first elbow length candidate.
    /// </param>
    /// <returns>
    /// The logical 1x callout elbow length for the requested candidate.
    /// </returns>
    internal static float GetElbowLengthCandidate(int index)
    {
        // Lengths are 1x logical values and increase with the index; callers multiply them by the
        // clamped scale.
        return index switch
        {
            0 => DiagonalLength,
            1 => 30f,
            2 => 44f,
            3 => 60f,
            _ => throw new System.ArgumentOutOfRangeException(nameof(index))
        };
    }

    /// <summary>
    /// Resolves the preferred screen direction while preserving the unobstructed placement order.
    /// </summary>
    /// <param name="markerPoint">
    /// The projected marker anchor in local overlay coordinates.
    /// </param>
    /// <param name="labelWidth">
    /// The measured label width in logical pixels.
    /// </param>
    /// <param name="labelHeight">
    /// The measured label height in logical pixels.
    /// </param>
    /// <param name="displayWidth">
    /// The local plane width in logical pixels.
    /// </param>
    /// <param name="displayHeight">
    /// The local plane height in logical pixels.
    /// </param>
    /// <param name="minimumLabelY">
    /// The lowest permitted callout label top edge.
    /// </param>
    /// <param name="scale">
    /// The overlay rendering scale.
    /// </param>
    /// <param name="horizontalDirection">
    /// Receives the preferred horizontal direction.
    /// </param>
    /// <param name="verticalDirection">
    /// Receives the preferred vertical screen direction.
    /// </param>
    internal static void ResolvePreferredDirections(
        Vector2 markerPoint,
        float labelWidth,
        float labelHeight,
        float displayWidth,
        float displayHeight,
        float minimumLabelY,
        float scale,
        out int horizontalDirection,
        out int verticalDirection)
    {
        // This repeats the preference tests in TryCreate, so the planner's first direction matches
        // the simple path. Keep both copies identical.
        var s = System.Math.Max(.75f , scale) ;
        var elbowLength = DiagonalLength * s;
        var margin = ScreenMargin * s;
        var boundedMinimumY = System.Math.Max(
            minimumLabelY,
            margin);
        var horizontalLength = HorizontalLeaderLength * s;
        var gap = LabelGap * s;
        horizontalDirection = markerPoint.X + elbowLength * DiagonalComponent + horizontalLength + gap + labelWidth <= displayWidth - margin
            ? 1
            : -1;
        verticalDirection = markerPoint.Y - elbowLength * DiagonalComponent - labelHeight * .5f >= boundedMinimumY
            ? -1
            : 1;
    }

    /// <summary>
    /// Attempts to resolve one stable callout geometry candidate.
    /// </summary>
    /// <param name="markerPoint">
    /// The projected marker anchor in local overlay coordinates.
    /// </param>
    /// <param name="labelWidth">
    /// The measured label width in logical pixels.
    /// </param>
    /// <param name="labelHeight">
    /// The measured label height in logical pixels.
    /// </param>
    /// <param name="displayWidth">
    /// The local plane width in logical pixels.
    /// </param>
    /// <param name="displayHeight">
    /// The local plane height in logical pixels.
    /// </param>
    /// <param name="minimumLabelY">
    /// The lowest permitted callout label top edge.
    /// </param>
    /// <param name="scale">
    /// The overlay rendering scale.
    /// </param>
    /// <param name="elbowLength">
    /// The logical 1x callout elbow length.
    /// </param>
    /// <param name="horizontalDirection">
    /// The horizontal direction for the leader and label.
    /// </param>
    /// <param name="verticalDirection">
    /// The vertical screen direction for the leader and label.
    /// </param>
    /// <param name="callout">
    /// Receives the candidate when it remains in bounds.
    /// </param>
    /// <returns>
    /// True when the candidate fits entirely within the display bounds; otherwise false.
    /// </returns>
    internal static bool TryCreateCandidate(
        Vector2 markerPoint,
        float labelWidth,
        float labelHeight,
        float displayWidth,
        float displayHeight,
        float minimumLabelY,
        float scale,
        float elbowLength,
        int horizontalDirection,
        int verticalDirection,
        out OrreryFlightMarkerCallout callout)
    {
        callout = default;

        if (!FiniteValueHelper.IsFinite(markerPoint)
            || !FiniteValueHelper.IsFinite(labelWidth)
            || !FiniteValueHelper.IsFinite(labelHeight)
            || !FiniteValueHelper.IsFinite(displayWidth)
            || !FiniteValueHelper.IsFinite(displayHeight)
            || !FiniteValueHelper.IsFinite(minimumLabelY)
            || !FiniteValueHelper.IsFinite(scale)
            || !FiniteValueHelper.IsFinite(elbowLength)
            || labelWidth <= 0f
            || labelHeight <= 0f
            || displayWidth <= 0f
            || displayHeight <= 0f
            || minimumLabelY >= displayHeight
            || elbowLength <= 0f)
        {
            return false;
        }

        // The inline 2f matches ScreenMargin.
        var s = System.Math.Max(.75f , scale) ;
        var margin = 2f * s;
        var boundedMinimumY = System.Math.Max(minimumLabelY, margin);
        // Every 1x length, including the requested elbow length, is scaled here by the same
        // clamped factor before the geometry is built.
        return TryCreateCandidate(
            markerPoint,
            labelWidth,
            labelHeight,
            displayWidth,
            displayHeight,
            boundedMinimumY,
            elbowLength * s,
            MarkerClearance * s,
            HorizontalLeaderLength * s,
            LabelGap * s,
            horizontalDirection,
            verticalDirection,
            out callout);
    }

    private static bool TryCreateCandidate(
        Vector2 markerPoint,
        float labelWidth,
        float labelHeight,
        float displayWidth,
        float displayHeight,
        float minimumY,
        float diagonalLength,
        float markerClearance,
        float horizontalLeaderLength,
        float labelGap,
        int horizontalDirection,
        int verticalDirection,
        out OrreryFlightMarkerCallout callout)
    {
        // Directions are ±1 in each axis, so the normalized vector points at 45 degrees into one
        // quadrant.
        var diagonalDirection = Vector2.Normalize(new Vector2(horizontalDirection, verticalDirection));
        // The leader starts a short clearance away from the marker so it does not draw over the
        // marker itself.
        var startPoint = markerPoint + diagonalDirection * markerClearance;
        var elbowPoint = markerPoint + diagonalDirection * diagonalLength;
        // Leftward labels are shifted by their full width so the label's right edge faces the
        // elbow.
        var labelX = horizontalDirection > 0
            ? elbowPoint.X + horizontalLeaderLength + labelGap
            : elbowPoint.X - horizontalLeaderLength - labelGap - labelWidth;
        // The label is centred vertically on the elbow height.
        var labelY = elbowPoint.Y - labelHeight * .5f;

        // The horizontal leader ends one label gap short of the label's near edge.
        var horizontalLeaderStart = horizontalDirection > 0
            ? new Vector2(labelX - labelGap, elbowPoint.Y)
            : new Vector2(labelX + labelWidth + labelGap, elbowPoint.Y);

        // Left, right and bottom are checked against the unscaled ScreenMargin, while the top uses
        // minimumY, which already carries the scaled margin.
        if (labelX < ScreenMargin
            || labelX + labelWidth > displayWidth - ScreenMargin
            || labelY < minimumY
            || labelY + labelHeight > displayHeight - ScreenMargin)
        {
            callout = default;
            return false;
        }

        callout = new OrreryFlightMarkerCallout(
            startPoint,
            elbowPoint,
            horizontalLeaderStart,
            new Vector2(labelX, labelY),
            horizontalDirection > 0);
        return true;
    }
}
