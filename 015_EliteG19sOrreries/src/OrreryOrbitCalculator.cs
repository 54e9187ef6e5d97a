namespace EliteG19s.Orreries;

/// <summary>
/// Kepler propagation of a body's orbit from its elements: the mean anomaly given at the body's
/// update time advances by one turn per orbital period (days). Angles are radians. The effective
/// anomalies use the eccentricity the orrery draws (a circle unless both semi-major axis and
/// eccentricity are positive).
/// </summary>
public static class OrreryOrbitCalculator
{
    private const double TwoPi = 2 * Math.PI;
    private const double LightSecondsPerAu = 499.004;
    private const double MaxEccentricity = 0.999999;

    public static OrreryOrbitalState Calculate(OrreryBody body, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(body);
        utc = NormalizeUtc(utc);
        var celestial = body.CelestialBody;
        var eccentricity = SanitizeEccentricity(celestial.OrbitalEccentricity);
        var inclination = Finite(celestial.OrbitalInclination);
        var periapsis = Finite(celestial.ArgOfPeriapsis);
        var node = Normalize(Finite(celestial.AscendingNode) * Math.PI / 180);
        var semiMajorAxisAu = celestial.SemiMajorAxis is double au && au > 0 && double.IsFinite(au) ? au : (double?)null;

        if (body.Parent == null)
        {
            var origin = new OrreryPosition(0, 0, 0);
            return new OrreryOrbitalState(utc, 0, 0, 0, 0, 0, semiMajorAxisAu, semiMajorAxisAu * LightSecondsPerAu,
                eccentricity, periapsis, inclination, node, origin, origin);
        }

        var meanAnomaly = CalculateMeanAnomaly(celestial, utc);
        var eccentricAnomaly = SolveKeplerEquation(meanAnomaly, eccentricity);
        var effectiveEccentricAnomaly = SolveKeplerEquation(meanAnomaly, EffectiveEccentricity(celestial));
        var trueAnomaly = Normalize(2 * Math.Atan2(
            Math.Sqrt(1 + eccentricity) * Math.Sin(eccentricAnomaly / 2),
            Math.Sqrt(1 - eccentricity) * Math.Cos(eccentricAnomaly / 2)));

        // Without a given axis the modelled distance from the parent stands in for a circular orbit.
        var semiMajorAxisLs = semiMajorAxisAu * LightSecondsPerAu
            ?? (celestial.Distance > 0 && double.IsFinite(celestial.Distance) ? celestial.Distance : null);
        var relative = new OrreryPosition(0, 0, 0);
        if (semiMajorAxisLs.HasValue)
        {
            var radius = semiMajorAxisLs.Value * (1 - eccentricity * Math.Cos(eccentricAnomaly));
            var argumentOfLatitude = periapsis + trueAnomaly;
            var inPlaneX = Math.Cos(argumentOfLatitude);
            var inPlaneY = Math.Sin(argumentOfLatitude);
            relative = new OrreryPosition(
                radius * (Math.Cos(node) * inPlaneX - Math.Sin(node) * inPlaneY * Math.Cos(inclination)),
                radius * inPlaneY * Math.Sin(inclination),
                radius * (Math.Sin(node) * inPlaneX + Math.Cos(node) * inPlaneY * Math.Cos(inclination)));
        }

        var parent = Calculate(body.Parent, utc).AbsolutePosition;
        var absolute = new OrreryPosition(parent.X + relative.X, parent.Y + relative.Y, parent.Z + relative.Z);

        return new OrreryOrbitalState(utc, meanAnomaly, eccentricAnomaly, trueAnomaly, meanAnomaly, effectiveEccentricAnomaly,
            semiMajorAxisAu, semiMajorAxisLs, eccentricity, periapsis, inclination, node, relative, absolute);
    }

    /// <summary>
    /// The drawn phase: ParentAngle is the mean anomaly around the parent and ExtendedAngle the
    /// eccentric anomaly that places the body on its drawn ellipse.
    /// </summary>
    public static (double ParentAngle, double ExtendedAngle) CalculateEffectivePhase(OrreryBody body, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (body.Parent == null)
        {
            return (0, 0);
        }

        var meanAnomaly = CalculateMeanAnomaly(body.CelestialBody, NormalizeUtc(utc));
        return (meanAnomaly, SolveKeplerEquation(meanAnomaly, EffectiveEccentricity(body.CelestialBody)));
    }

    /// <summary>
    /// Unspecified times are taken as UTC already; local times are converted.
    /// </summary>
    public static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        _ => value.ToUniversalTime(),
    };

    /// <summary>
    /// Solves M = E - e sin E for the eccentric anomaly E in [0, 2π) by Newton's method; e is held
    /// inside [0, 1).
    /// </summary>
    public static double SolveKeplerEquation(double meanAnomaly, double eccentricity)
    {
        if (!double.IsFinite(meanAnomaly))
        {
            return meanAnomaly;
        }

        meanAnomaly = Normalize(meanAnomaly);
        eccentricity = SanitizeEccentricity(eccentricity);
        if (eccentricity == 0)
        {
            return meanAnomaly;
        }

        var e = eccentricity < 0.8 ? meanAnomaly : Math.PI;
        for (var i = 0; i < 50; i++)
        {
            var step = (e - eccentricity * Math.Sin(e) - meanAnomaly) / (1 - eccentricity * Math.Cos(e));
            e -= step;
            if (Math.Abs(step) < 1e-12)
            {
                break;
            }
        }

        return Normalize(e);
    }

    private static double CalculateMeanAnomaly(CelestialBody body, DateTime utc)
    {
        var meanAnomaly = Finite(body.MeanAnomaly) * Math.PI / 180;
        var period = body.OrbitalPeriod;
        if (body.UpdateTime != default && period > 0 && double.IsFinite(period))
        {
            // Only the fraction of a turn matters, which keeps precision over long spans.
            var turns = (utc - NormalizeUtc(body.UpdateTime)).TotalDays / period;
            meanAnomaly += TwoPi * (turns - Math.Floor(turns));
        }

        return Normalize(meanAnomaly);
    }

    private static double EffectiveEccentricity(CelestialBody body)
    {
        return body.SemiMajorAxis > 0 && body.OrbitalEccentricity > 0 ? body.OrbitalEccentricity : 0;
    }

    private static double SanitizeEccentricity(double eccentricity)
    {
        return double.IsFinite(eccentricity) && eccentricity > 0 ? Math.Min(eccentricity, MaxEccentricity) : 0;
    }

    private static double Finite(double value) => double.IsFinite(value) ? value : 0;

    private static double Normalize(double angle)
    {
        angle %= TwoPi;
        return angle < 0 ? angle + TwoPi : angle;
    }
}
