using System;
using SharpDX;

namespace EliteG19s.GPS;

/// <summary>
/// Feature set for one pass of a galaxy-map-owned GPS route panel: which marker
/// categories are drawn and how thick the route stroke is.
/// </summary>
internal sealed class GpsPathRenderOptions
{
    /// <summary>
    /// Every flag defaults to true, so the parameterless form matches the Standalone preset.
    /// </summary>
    internal GpsPathRenderOptions(
        RectangleF bounds,
        bool drawPath = true,
        bool drawPois = true,
        bool drawOrganicScans = true,
        bool drawNamedPathPoints = true,
        bool drawTouchdown = true,
        bool drawTouchdownBackground = true,
        bool drawPlayer = true,
        bool drawWaypoint = true,
        float pathStrokeWidth = 2f)
    {
        Bounds = bounds;
        DrawPath = drawPath;
        DrawPois = drawPois;
        DrawOrganicScans = drawOrganicScans;
        DrawNamedPathPoints = drawNamedPathPoints;
        DrawTouchdown = drawTouchdown;
        DrawTouchdownBackground = drawTouchdownBackground;
        DrawPlayer = drawPlayer;
        DrawWaypoint = drawWaypoint;
        // Widths below 0.1 are raised to 0.1, so a zero or negative request still draws a
        // hairline.
        PathStrokeWidth = Math.Max(0.1f, pathStrokeWidth);
    }

    /// <summary>
    /// Stored as passed, without any size check.
    /// </summary>
    internal RectangleF Bounds { get; }

    internal bool DrawPath { get; }

    internal bool DrawPois { get; }

    internal bool DrawOrganicScans { get; }

    internal bool DrawNamedPathPoints { get; }

    internal bool DrawTouchdown { get; }

    internal bool DrawTouchdownBackground { get; }

    internal bool DrawPlayer { get; }

    internal bool DrawWaypoint { get; }

    internal float PathStrokeWidth { get; }

    /// <summary>Standalone route panel defaults: every category, classic 2 px route.</summary>
    internal static GpsPathRenderOptions Standalone(RectangleF bounds)
    {
        return new GpsPathRenderOptions(bounds);
    }

    /// <summary>
    /// Compact trail defaults: every category except the touchdown background,
    /// with the route rendered thinner.
    /// </summary>
    internal static GpsPathRenderOptions CompactTrail(RectangleF bounds)
    {
        // Each flag is named so the only differences from Standalone stand out: no touchdown
        // background and a 1.5 px route.
        return new GpsPathRenderOptions(
            bounds,
            drawPath: true,
            drawPois: true,
            drawOrganicScans: true,
            drawNamedPathPoints: true,
            drawTouchdown: true,
            drawTouchdownBackground: false,
            drawPlayer: true,
            drawWaypoint: true,
            pathStrokeWidth: 1.5f);
    }
}
