namespace EliteG19s.Orreries;

/// <summary>
/// Position in light-seconds relative to the system root. Y is up; orbits with no inclination lie
/// in the XZ plane, as the orrery draws them.
/// </summary>
public readonly struct OrreryPosition
{
    public OrreryPosition(double xLightSeconds, double yLightSeconds, double zLightSeconds)
    {
        XLightSeconds = xLightSeconds;
        YLightSeconds = yLightSeconds;
        ZLightSeconds = zLightSeconds;
    }

    public double XLightSeconds { get; }

    public double YLightSeconds { get; }

    public double ZLightSeconds { get; }

    public double X => XLightSeconds;

    public double Y => YLightSeconds;

    public double Z => ZLightSeconds;

    public double Length => Math.Sqrt(XLightSeconds * XLightSeconds + YLightSeconds * YLightSeconds + ZLightSeconds * ZLightSeconds);

    public bool IsFinite => double.IsFinite(XLightSeconds) && double.IsFinite(YLightSeconds) && double.IsFinite(ZLightSeconds);

    public override string ToString() => FormattableString.Invariant($"({XLightSeconds:0.###}, {YLightSeconds:0.###}, {ZLightSeconds:0.###}) ls");
}
