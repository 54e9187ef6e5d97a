/*
 * Value types passed to and from the framing policy: a body's projected disk in viewport
 * coordinates with its depth, and the policy's proposed action with its distance factor.
 */
using EliteG19s.Utilities;

namespace EliteG19s.Orreries;

internal readonly struct OrreryAdaptiveProjectedDisk
{
    internal OrreryAdaptiveProjectedDisk(
        int bodyOrdinal,
        float centerX,
        float centerY,
        float radius,
        float depth)
    {
        BodyOrdinal = bodyOrdinal;
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
        Depth = depth;
    }

    internal int BodyOrdinal { get; }
    internal float CenterX { get; }
    internal float CenterY { get; }
    internal float Radius { get; }
    internal float Depth { get; }

    /// <summary>
    /// A negative ordinal, a negative radius or a depth outside 0 to 1 also makes the disk invalid,
    /// and one such disk voids a whole sample in Evaluate.
    /// </summary>
    internal bool IsFinite
    {
        get
        {
            return BodyOrdinal >= 0
                && FiniteValueHelper.IsFinite(CenterX)
                && FiniteValueHelper.IsFinite(CenterY)
                && FiniteValueHelper.IsFinite(Radius)
                && Radius >= 0f
                && FiniteValueHelper.IsFinite(Depth)
                && Depth is >= 0f and <= 1f;
        }
    }
}

internal readonly struct OrreryAdaptiveFramingDecision
{
    internal OrreryAdaptiveFramingDecision(
        OrreryAdaptiveFramingAction action,
        int bodyOrdinal,
        float distanceFactor)
    {
        Action = action;
        BodyOrdinal = bodyOrdinal;
        DistanceFactor = distanceFactor;
    }

    internal OrreryAdaptiveFramingAction Action { get; }
    internal int BodyOrdinal { get; }
    internal float DistanceFactor { get; }

    /// <summary>
    /// Ordinal -1 and factor 1 mean no body and no change of distance.
    /// </summary>
    internal static OrreryAdaptiveFramingDecision None => new(
        OrreryAdaptiveFramingAction.None,
        bodyOrdinal: -1,
        distanceFactor: 1f);
}
