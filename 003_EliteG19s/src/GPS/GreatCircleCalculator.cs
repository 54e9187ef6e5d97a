namespace EliteG19s.GPS;

/// <summary>Distances between surface positions on a sphere of the given radius (metres).</summary>
public static class GreatCircleCalculator
{
    /// <summary>Great-circle distance along the surface, altitude ignored.</summary>
    public static double Distance2D(Position from, Position to, double radiusMeters) =>
        GPSUtil.CalculateDistance(radiusMeters, from, to);

    /// <summary>Surface distance combined with the altitude difference.</summary>
    public static double Distance3D(Position from, Position to, double radiusMeters)
    {
        double surface = Distance2D(from, to, radiusMeters);
        double height = to.Altitude - from.Altitude;
        return Math.Sqrt(surface * surface + height * height);
    }
}
