using System;

namespace EliteG19s.GPS;

/// <summary>
/// Snapshot of the local horizontal direction cue used by race displays.
/// </summary>
public readonly struct RaceHeadingCue
{
    public RaceHeadingCue(bool hasCue, float arrowAngleRadians, float northMarkerOffsetRadians, double headingRadians, double bearingRadians, double distanceMeters)
    {
        HasCue = hasCue;
        ArrowAngleRadians = arrowAngleRadians;
        NorthMarkerOffsetRadians = northMarkerOffsetRadians;
        HeadingRadians = headingRadians;
        BearingRadians = bearingRadians;
        DistanceMeters = distanceMeters;
    }

    public bool HasCue { get; }
    public float ArrowAngleRadians { get; }
    public float NorthMarkerOffsetRadians { get; }
    public double HeadingRadians { get; }
    public double BearingRadians { get; }
    public double DistanceMeters { get; }

    /// <summary>
    /// Signed same-level angle between vehicle heading and target bearing.
    /// Positive values mean the target is to the right of the vehicle facing.
    /// </summary>
    public double SignedAngleDeltaRadians => HasCue ? GetSignedAngleDelta(HeadingRadians, BearingRadians) : 0d;

    /// <summary>
    /// 1 = hard right, 0 = dead ahead, -1 = hard left.
    /// </summary>
    public float HorizontalDirectionNormalized => HasCue ? (float)Math.Sin(SignedAngleDeltaRadians) : 0f;

    /// <summary>
    /// 1 = pointing at the next checkpoint, 0 = sideways, -1 = facing away from it.
    /// This is turn-away direction, not distance or depth-aware navigation.
    /// </summary>
    public float ForwardAlignment => HasCue ? (float)Math.Cos(SignedAngleDeltaRadians) : 0f;

    /// <summary>
    /// The default cue has no target, a distance of -1 and the north marker rotated a quarter turn;
    /// readers should check HasCue first.
    /// </summary>
    public static RaceHeadingCue None => new(
        hasCue: false,
        arrowAngleRadians: 0f,
        northMarkerOffsetRadians: -MathF.PI / 2f,
        headingRadians: 0d,
        bearingRadians: 0d,
        distanceMeters: -1d);

    private static double GetSignedAngleDelta(double headingRadians, double bearingRadians)
    {
        double delta = bearingRadians - headingRadians;
        // Wraps the difference into [-π, π); for example, a bearing of 350° against a heading of
        // 10° gives -20°, not +340°.
        delta -= Math.PI * 2.0 * Math.Floor((delta + Math.PI) / (Math.PI * 2.0));
        return delta;
    }
}
