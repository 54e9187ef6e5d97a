/*
 * Measure works out where the galaxy map's grid lines and scale bar go. It takes a viewport, turns
 * any bad scale into zero, and uses RoundNice to pick round meter distances for the grid and the
 * bar, then converts them back to pixels. The bar sits in the bottom-left corner of the bounds,
 * with margins that shrink on small panels. Callers check HasGrid and HasScaleHint to learn which
 * overlays can be drawn.
 */
using System;
using SharpDX;

namespace EliteG19s.GPS;

/// <summary>
/// Geometry for the galaxy map's optional measurement overlays. Pure data.
/// </summary>
internal readonly struct GpsMapOverlayLayout
{
    /// <summary>
    /// These are target pixel sizes; after RoundNice snaps the meter distance to a round value, the
    /// actual spacing or bar width can land either side of them.
    /// </summary>
    private const float TargetGridPixels = 60f;
    private const float TargetScalePixels = 72f;
    private const float ScaleWidthFraction = 0.16f;
    private const float ScaleBarHeight = 3.5f;
    private const float ScaleHorizontalMargin = 8f;
    private const float ScaleBottomMargin = 25f;

    private GpsMapOverlayLayout(
        RectangleF bounds,
        float gridSpacingPixels,
        RectangleF scaleBarBounds,
        double scaleMeters,
        string scaleLabel)
    {
        Bounds = bounds;
        GridSpacingPixels = gridSpacingPixels;
        ScaleBarBounds = scaleBarBounds;
        ScaleMeters = scaleMeters;
        ScaleLabel = scaleLabel ?? string.Empty;
    }

    /// <summary>The route panel bounds the overlay covers.</summary>
    internal RectangleF Bounds { get; }

    /// <summary>Pixel distance between grid lines (nice round meters); 0 when the scale is unusable.</summary>
    internal float GridSpacingPixels { get; }

    internal RectangleF ScaleBarBounds { get; }

    internal double ScaleMeters { get; }

    internal string ScaleLabel { get; }

    internal bool HasGrid =>
        GridSpacingPixels > 0f && Bounds.Width > 0f && Bounds.Height > 0f;

    internal bool HasScaleHint =>
        ScaleBarBounds.Width > 0f && ScaleBarBounds.Height > 0f;

    /// <summary>
    /// Measures both overlays from a viewport. Zero or negative viewport bounds and a
    /// zero or negative pixels-per-meter scale yield the "no overlays" layout — callers
    /// check <see cref="HasGrid"/> and <see cref="HasScaleHint"/>, never assume.
    /// </summary>
    internal static GpsMapOverlayLayout Measure(GpsPathViewport viewport)
    {
        RectangleF bounds = viewport.Bounds;
        float width = Math.Max(0f, bounds.Width);
        float height = Math.Max(0f, bounds.Height);
        float pixelsPerMeter = SanitizePositive(viewport.PixelsPerMeter);

        // Example: at 0.5 px/m, 60/0.5 = 120 m, which RoundNice turns into 100 m, so the spacing
        // is 50 px. This is computed before the bounds check, but HasGrid still rejects a
        // zero-size panel.
        float gridSpacingPixels = pixelsPerMeter <= 0f
            ? 0f
            : (float)(RoundNice(TargetGridPixels / pixelsPerMeter) * pixelsPerMeter);

        if (width <= 0f || height <= 0f || pixelsPerMeter <= 0f)
        {
            return new GpsMapOverlayLayout(
                bounds,
                gridSpacingPixels,
                RectangleF.Empty,
                scaleMeters: 0d,
                scaleLabel: string.Empty);
        }

        // Example: a 300 px wide panel caps the target at 48 px (300 × 0.16). At 0.5 px/m that is
        // 96 m, which rounds to 100 m, a 50 px bar. Rounding up can overshoot, so the next lines
        // clamp the bar to the width left after both side margins.
        double scaleMeters = RoundNice(Math.Min(TargetScalePixels, width * ScaleWidthFraction) / pixelsPerMeter);
        float scaleBarWidth = (float)(scaleMeters * pixelsPerMeter);
        scaleBarWidth = Math.Min(scaleBarWidth, Math.Max(0f, width - 2f * Math.Min(ScaleHorizontalMargin, width / 2f)));
        float scaleBarHeight = Math.Min(ScaleBarHeight, height);
        float marginLeft = Math.Min(ScaleHorizontalMargin, width / 2f);
        // The bottom margin shrinks so the bar never sits above the panel's top edge.
        float maxBottomMargin = Math.Max(0f, height - scaleBarHeight);
        float bottomMargin = Math.Min(ScaleBottomMargin, maxBottomMargin);
        RectangleF scaleBarBounds = new RectangleF(
            bounds.Left + marginLeft,
            bounds.Bottom - bottomMargin - scaleBarHeight,
            scaleBarWidth,
            scaleBarHeight);

        return new GpsMapOverlayLayout(
            bounds,
            gridSpacingPixels,
            scaleBarBounds,
            scaleMeters,
            FormatScaleLabel(scaleMeters));
    }

    /// <summary>Rounds a positive dimension to 1, 2, 5 or 10 times a power of ten.</summary>
    internal static double RoundNice(double meters)
    {
        // Zero, negative, NaN or infinite input returns 100 instead of throwing.
        if (meters <= 0d || double.IsNaN(meters) || double.IsInfinity(meters))
        {
            return 100d;
        }

        double exponent = Math.Pow(10, Math.Floor(Math.Log10(meters)));
        double ratio = meters / exponent;
        // Ratio lies in [1, 10). For example, 4.2 becomes 5 and 8 becomes 10, so 80 m rounds to
        // 100 m.
        double nice = ratio < 1.5
            ? 1d
            : (ratio < 3.5
                ? 2d
                : (ratio < 7.5 ? 5d : 10d));
        return nice * exponent;
    }

    private static string FormatScaleLabel(double meters)
    {
        if (meters >= 1000d)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} km", meters / 1000d);
        }

        // Below 1000 m the value is cut to whole meters; from 1000 up, one decimal of km is shown,
        // so 2000 gives "2 km".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} m", (int)meters);
    }

    private static float SanitizePositive(float value)
    {
        // NaN, infinity and non-positive values become 0, which Measure treats as an unusable
        // scale.
        return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : value;
    }
}
