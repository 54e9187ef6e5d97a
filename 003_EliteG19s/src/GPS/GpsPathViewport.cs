using System;
using SharpDX;

namespace EliteG19s.GPS;

/// <summary>
/// Body-centered orthogonal viewport shared by the galaxy-map-owned GPS renderers.
/// On screen, +X is east and -Y is north.
/// </summary>
internal readonly struct GpsPathViewport : IEquatable<GpsPathViewport>
{
    /// <summary>
    /// Nothing is validated here; IsUsable reports whether the values can be projected.
    /// </summary>
    internal GpsPathViewport(
        RectangleF bounds,
        Vector2 center,
        float pixelsPerMeter,
        float mapWidthMeters,
        double bodyRadiusMeters,
        Position origin)
    {
        Bounds = bounds;
        Center = center;
        PixelsPerMeter = pixelsPerMeter;
        MapWidthMeters = mapWidthMeters;
        BodyRadiusMeters = bodyRadiusMeters;
        Origin = origin;
    }

    /// <summary>The panel rectangle the map is drawn within.</summary>
    internal RectangleF Bounds { get; }

    /// <summary>Screen position of the origin.</summary>
    internal Vector2 Center { get; }

    /// <summary>Screen pixels per world meter.</summary>
    internal float PixelsPerMeter { get; }

    /// <summary>World width of the whole viewport: the "zoom window".</summary>
    internal float MapWidthMeters { get; }

    /// <summary>Body radius in meters.</summary>
    internal double BodyRadiusMeters { get; }

    /// <summary>Origin in surface coordinates.</summary>
    internal Position Origin { get; }

    /// <summary>True when the bounds and scale are positive and the origin is known.</summary>
    internal bool IsUsable => Bounds.Width > 0f && Bounds.Height > 0f && PixelsPerMeter > 0f && !Origin.IsUnknown;

    /// <summary>
    /// Screen position of a world coordinate. An unusable viewport or unknown input
    /// falls back to the center rather than throwing.
    /// </summary>
    internal Vector2 Project(Position position)
    {
        // Unknown positions or an unusable viewport map to Center, so callers always get a finite
        // point.
        if (!IsUsable || Origin.IsUnknown || position.IsUnknown)
        {
            return Center;
        }

        double distance = GPSUtil.CalculateDistance(BodyRadiusMeters, Origin, position);
        // A negative or NaN distance is treated as zero, which places the point on Center.
        if (distance < 0d || double.IsNaN(distance))
        {
            distance = 0d;
        }

        // Bearing 0 points north and π/2 east. For example, 100 m at π/2 with 0.5 px/m lands 50 px
        // right of Center.
        double bearing = GPSUtil.CalculateBearingInRadians(Origin, position);

        // East is +X, north is -Y on screen.
        double east = distance * Math.Sin(bearing);
        // Negated because screen Y grows downward.
        double northProjection = -distance * Math.Cos(bearing);

        return new Vector2(
            (float)(Center.X + east * PixelsPerMeter),
            (float)(Center.Y + northProjection * PixelsPerMeter));
    }

    /// <summary>True when a screen position is within the viewport bounds grown by the padding.</summary>
    internal bool ContainsWithPadding(Vector2 point, float padding = 12f)
    {
        // Inclusive on every side. Padding lets markers that straddle an edge still count as
        // visible.
        return point.X >= Bounds.Left - padding
            && point.X <= Bounds.Right + padding
            && point.Y >= Bounds.Top - padding
            && point.Y <= Bounds.Bottom + padding;
    }

    public bool Equals(GpsPathViewport other)
    {
        // Uses exact float comparison on every field. Origin uses Position's == operator.
        return Bounds.Equals(other.Bounds)
            && Center.Equals(other.Center)
            && PixelsPerMeter.Equals(other.PixelsPerMeter)
            && MapWidthMeters.Equals(other.MapWidthMeters)
            && BodyRadiusMeters.Equals(other.BodyRadiusMeters)
            && Origin == other.Origin;
    }

    public override bool Equals(object? obj)
    {
        return obj is GpsPathViewport other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes the same fields that Equals compares, so equal viewports hash alike.
        return HashCode.Combine(Bounds, Center, PixelsPerMeter, MapWidthMeters, BodyRadiusMeters, Origin);
    }
}
