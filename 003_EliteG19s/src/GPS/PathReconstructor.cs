/*
 * Fills the time gap between two position fixes with synthetic positions, one per sampling
 * interval. GetInterpolatedPoints decides whether the gap should be filled at all and steps
 * through the timestamps. InterpolateAlongGreatCircle computes each point on a sphere of the given
 * body radius: latitude and longitude follow the great circle, while altitude and heading are
 * blended linearly. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;

namespace EliteG19s.GPS;

public static class PathReconstructor
{
    /// <summary>
    /// Returns only the points strictly between the two fixes, and never the endpoints themselves.
    /// Any failed check returns an empty list rather than null.
    /// </summary>
    public static List<Position> GetInterpolatedPoints(
        Position fromPosition,
        Position toPosition,
        long fromTimestampMs,
        long toTimestampMs,
        double bodyRadiusMeters,
        int samplingIntervalMs = 100)
    {
        var points = new List<Position>();

        long timeDeltaMs = toTimestampMs - fromTimestampMs;
        // A gap exactly one interval long passes this check but still yields nothing, because the
        // loop starts one interval in and stops before toTimestampMs.
        if (timeDeltaMs < samplingIntervalMs) return points;

        // Calculate great-circle distance for sanity check (avoid teleportation artifacts)
        double gcDistance = GreatCircleCalculator.Distance2D(fromPosition, toPosition, bodyRadiusMeters);

        // Skip interpolation if distance is just too large
        if (gcDistance > 50000) return points;  // 50km

        // Also skip if points are very close together
        if (gcDistance < 1)
            return points;

        // Generate interpolated points at regular intervals
        for (long t = fromTimestampMs + samplingIntervalMs;
             t < toTimestampMs;
             t += samplingIntervalMs)
        {
            // Example: with fixes at 1000 and 2000 ms and a 100 ms interval, t runs 1100..1900,
            // giving nine points with fractions 0.1 to 0.9.
            double fraction = (double)(t - fromTimestampMs) / timeDeltaMs;
            var interpolated = InterpolateAlongGreatCircle(
                fromPosition, toPosition, fraction, bodyRadiusMeters);

            if (!interpolated.IsUnknown)
                points.Add(interpolated);
        }

        return points;
    }

    private static Position InterpolateAlongGreatCircle(
        Position from,
        Position to,
        double fraction,
        double bodyRadiusMeters)
    {
        // Only direct callers can hit these clamps, because GetInterpolatedPoints always passes a
        // fraction strictly between 0 and 1.
        if (fraction <= 0) return from;
        if (fraction >= 1) return to;

        // Convert to radians
        double lat1 = from.Latitude * Math.PI / 180.0;
        double lon1 = from.Longitude * Math.PI / 180.0;
        double lat2 = to.Latitude * Math.PI / 180.0;
        double lon2 = to.Longitude * Math.PI / 180.0;

        // Angular distance
        double d = GreatCircleCalculator.Distance2D(from, to, bodyRadiusMeters) / bodyRadiusMeters;

        // Intermediate point calculation (SLERP on great circle)
        double A = Math.Sin((1 - fraction) * d) / Math.Sin(d);
        // These are the slerp weights. The caller's 1 m minimum keeps d above zero, so Sin(d) is
        // not zero here.
        double B = Math.Sin(fraction * d) / Math.Sin(d);

        // Each endpoint is mapped onto the unit sphere as x/y/z and the two are combined with the
        // weights. The point is converted back to angles below.
        double x = A * Math.Cos(lat1) * Math.Cos(lon1) + B * Math.Cos(lat2) * Math.Cos(lon2);
        double y = A * Math.Cos(lat1) * Math.Sin(lon1) + B * Math.Cos(lat2) * Math.Sin(lon2);
        double z = A * Math.Sin(lat1) + B * Math.Sin(lat2);

        // Convert back to lat/lon
        double lat = Math.Atan2(z, Math.Sqrt(x * x + y * y));
        // Atan2 returns longitude in the range -180..180 degrees, whatever the inputs were.
        double lon = Math.Atan2(y, x);

        // Linear interpolations for altitude and heading
        double latDeg = lat * 180.0 / Math.PI;
        double lonDeg = lon * 180.0 / Math.PI;
        double alt = from.Altitude + (to.Altitude - from.Altitude) * fraction;
        // The delta is the shortest turn, with +540 offsetting C#'s sign-keeping %. Example: from
        // 350 to 10 gives (-340 % 360 + 540) % 360 - 180 = 20, so at fraction 0.5 the heading is
        // 360, which the next line wraps to 0.
        double headingDelta = ((to.HeadingDegrees - from.HeadingDegrees) % 360.0 + 540.0) % 360.0 - 180.0;
        double heading = ((from.HeadingDegrees + headingDelta * fraction) % 360.0 + 360.0) % 360.0;

        // The name records the fraction to three decimals, and the body radius becomes the point's
        // radius.
        return new Position($"Interpolated_{fraction:F3}", latDeg, lonDeg, alt, heading, bodyRadiusMeters);
    }
}
