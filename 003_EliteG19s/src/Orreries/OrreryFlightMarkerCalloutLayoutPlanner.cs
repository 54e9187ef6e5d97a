/*
 * Chooses a callout placement for each marker in a list, one marker at a time in input order. For
 * each visible input it asks OrreryFlightMarkerCalloutLayout for the preferred directions. It then
 * walks elbow lengths from shortest to longest and, for each length, four direction combinations,
 * scoring each in-bounds candidate by how many already-accepted label rectangles it overlaps. A
 * zero-overlap candidate ends the search; otherwise the lowest count found first is kept. Each
 * accepted rectangle goes into placedBounds so later markers steer around earlier ones, and plans
 * receives one entry per input.
 */
using SharpDX;
using System;
using System.Collections.Generic;

namespace EliteG19s.Orreries;

/// <summary>
/// Carries one visible marker's callout requirements into the ordered collision pass.
/// </summary>
internal readonly struct OrreryFlightMarkerCalloutLayoutInput
{
    internal OrreryFlightMarkerCalloutLayoutInput(Vector2 markerPoint, float labelWidth, float labelHeight, bool isVisible)
    {
        MarkerPoint = markerPoint;
        LabelWidth = labelWidth;
        LabelHeight = labelHeight;
        IsVisible = isVisible;
    }

    internal Vector2 MarkerPoint { get; }
    internal float LabelWidth { get; }
    internal float LabelHeight { get; }
    internal bool IsVisible { get; }
}

/// <summary>
/// Carries one ordered marker's optional resolved callout for placement and interaction.
/// </summary>
internal readonly struct OrreryFlightMarkerCalloutLayoutPlan
{
    internal OrreryFlightMarkerCalloutLayoutPlan(OrreryFlightMarkerCallout layout, bool hasLayout)
    {
        Layout = layout;
        HasLayout = hasLayout;
    }

    internal OrreryFlightMarkerCallout Layout { get; }
    internal bool HasLayout { get; }
}

/// <summary>
/// Axis-aligned screen rectangle used by placement and controller collision regression pins.
/// </summary>
internal readonly struct OrreryFlightMarkerCalloutBounds
{
    internal OrreryFlightMarkerCalloutBounds(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    internal float Left { get; }
    internal float Top { get; }
    internal float Right { get; }
    internal float Bottom { get; }

    /// <summary>
    /// Strict comparisons mean two rectangles that only touch do not overlap when padding is zero,
    /// and padding widens the test on every side. Example: Right 10, other.Left 11 and padding 2
    /// give 12 &gt; 11, so the x ranges count as overlapping if the y test also holds.
    /// </summary>
    internal bool Overlaps(OrreryFlightMarkerCalloutBounds other, float padding)
    {
        return Left < other.Right + padding
            && Right + padding > other.Left
            && Top < other.Bottom + padding
            && Bottom + padding > other.Top;
    }
}

/// <summary>
/// Places visible marker callouts in stable input order, preferring unused geometry and otherwise keeping the least-overlapping candidate.
/// </summary>
internal static class OrreryFlightMarkerCalloutLayoutPlanner
{
    private const float CollisionPadding = 2f;

    /// <summary>
    /// Fills a caller-owned ordered plan without allocating or mutating persistent state.
    /// </summary>
    /// <param name="inputs">Stable-order visible-marker callout measurements.</param>
    /// <param name="displayWidth">Local overlay width in Direct2D points.</param>
    /// <param name="displayHeight">Local overlay height in Direct2D points.</param>
    /// <param name="minimumLabelY">Lowest permitted origin for a callout label top edge.</param>
    /// <param name="scale">Current overlay point scale.</param>
    /// <param name="plans">Caller-owned list receiving one ordered plan per input.</param>
    /// <param name="placedBounds">Caller-owned scratch list receiving only accepted label bounds in input order.</param>
    internal static void Plan(
        IReadOnlyList<OrreryFlightMarkerCalloutLayoutInput> inputs,
        float displayWidth,
        float displayHeight,
        float minimumLabelY,
        float scale,
        List<OrreryFlightMarkerCalloutLayoutPlan> plans,
        List<OrreryFlightMarkerCalloutBounds> placedBounds)
    {
        if (inputs == null) throw new ArgumentNullException(nameof(inputs));
        if (plans == null) throw new ArgumentNullException(nameof(plans));
        if (placedBounds == null) throw new ArgumentNullException(nameof(placedBounds));

        // Both lists are cleared, so results from an earlier call never carry over and each call
        // starts with nothing placed.
        plans.Clear();
        placedBounds.Clear();
        var effectiveScale = Math.Max(0.75f, scale);
        // This is used as the collision padding, scaled like the other callout sizes with the same
        // 0.75 floor: scale 0.5 gives 1.5, and scale 2 gives 4.
        var margin = 2f * effectiveScale;

        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            var plan = default(OrreryFlightMarkerCalloutLayoutPlan);

            if (input.IsVisible)
            {
                // Directions are resolved once per marker from the shortest elbow and reused for
                // every elbow length tried below.
                OrreryFlightMarkerCalloutLayout.ResolvePreferredDirections(
                    input.MarkerPoint,
                    input.LabelWidth,
                    input.LabelHeight,
                    displayWidth,
                    displayHeight,
                    minimumLabelY,
                    scale,
                    out var preferredHorizontalDirection,
                    out var preferredVerticalDirection);

                var bestOverlapCount = int.MaxValue;
                var hasBestPlacement = false;
                var bestBounds = default(OrreryFlightMarkerCalloutBounds);
                var completedAllCandidates = false;
                // Elbow lengths run 18, 30, 44 and 60 before scaling; the flag stops this loop
                // once a zero-overlap candidate is found.
                for (var elbowIndex = 0; elbowIndex < OrreryFlightMarkerCalloutLayout.ElbowLengthCandidateCount && !completedAllCandidates; elbowIndex++)
                {
                    var elbowLength = OrreryFlightMarkerCalloutLayout.GetElbowLengthCandidate(elbowIndex);
                    // The index order is preferred, flipped horizontal, flipped vertical, then
                    // both flipped, the same order TryCreate tries.
                    for (var directionIndex = 0; directionIndex < 4; directionIndex++)
                    {
                        GetDirection(preferredHorizontalDirection, preferredVerticalDirection, directionIndex, out var horizontalDirection, out var verticalDirection);
                        // The raw elbow length and minimumLabelY are passed here; the scale floor,
                        // margin and scaled sizes are applied inside. Candidates whose label
                        // leaves the display are skipped.
                        if (!OrreryFlightMarkerCalloutLayout.TryCreateCandidate(
                                input.MarkerPoint,
                                input.LabelWidth,
                                input.LabelHeight,
                                displayWidth,
                                displayHeight,
                                minimumLabelY,
                                scale,
                                elbowLength,
                                horizontalDirection,
                                verticalDirection,
                                out var candidate))
                        {
                            continue;
                        }

                        // Only the label rectangle is scored; the diagonal and horizontal leader
                        // lines are not part of the collision test.
                        var bounds = CreateBounds(candidate, input.LabelWidth, input.LabelHeight);
                        var overlapCount = CountOverlaps(bounds, placedBounds, margin);

                        // Strict less-than keeps the first candidate on ties, so shorter elbows
                        // and preferred directions win. Example: overlap 1 at elbow 18 and overlap
                        // 1 at elbow 30 keeps the elbow 18 candidate.
                        if (!hasBestPlacement || overlapCount < bestOverlapCount)
                        {
                            plan = new OrreryFlightMarkerCalloutLayoutPlan(candidate, true);
                            bestOverlapCount = overlapCount;
                            bestBounds = bounds;
                            hasBestPlacement = true;
                        }

                        // The break leaves the direction loop and the flag leaves the elbow loop,
                        // so no longer elbow is tried once a clear spot exists.
                        if (overlapCount == 0)
                        {
                            completedAllCandidates = true;
                            break;
                        }
                    }
                }

                // When no candidate fits the display, plan stays default with HasLayout false and
                // nothing is added, so later markers ignore this one.
                if (hasBestPlacement)
                {
                    placedBounds.Add(bestBounds);
                }
            }

            // A plan is added for every input, visible or not, so plans[i] always matches
            // inputs[i].
            plans.Add(plan);
        }
    }

    private static int CountOverlaps(OrreryFlightMarkerCalloutBounds candidate, List<OrreryFlightMarkerCalloutBounds> placedBounds, float padding)
    {
        // Every placed rectangle that is hit is counted, not just whether any is hit, so a
        // candidate touching one label beats one touching two.
        var count = 0;
        for (var i = 0; i < placedBounds.Count; i++)
        {
            if (candidate.Overlaps(placedBounds[i], padding))
            {
                count++;
            }
        }

        return count;
    }

    private static OrreryFlightMarkerCalloutBounds CreateBounds(
        OrreryFlightMarkerCallout layout,
        float labelWidth,
        float labelHeight)
    {
        // Right and bottom are the origin plus the measured size, the same rectangle HitTest
        // checks.
        return new OrreryFlightMarkerCalloutBounds(
            layout.LabelOrigin.X,
            layout.LabelOrigin.Y,
            layout.LabelOrigin.X + labelWidth,
            layout.LabelOrigin.Y + labelHeight);
    }

    private static void GetDirection(
        int horizontalDirection,
        int verticalDirection,
        int directionIndex,
        out int candidateHorizontalDirection,
        out int candidateVerticalDirection)
    {
        switch (directionIndex)
        {
            case 0:
                candidateHorizontalDirection = horizontalDirection;
                candidateVerticalDirection = verticalDirection;
                return;
            case 1:
                candidateHorizontalDirection = -horizontalDirection;
                candidateVerticalDirection = verticalDirection;
                return;
            case 2:
                candidateHorizontalDirection = horizontalDirection;
                candidateVerticalDirection = -verticalDirection;
                return;
            // Index 3 and any other value flip both directions.
            default:
                candidateHorizontalDirection = -horizontalDirection;
                candidateVerticalDirection = -verticalDirection;
                return;
        }
    }
}
