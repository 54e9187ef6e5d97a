/*
 * Represents one sampled position on a flight route leg: either partway along a line between two
 * navigation bodies, or held at a single anchor waypoint. The constructor is private, so instances
 * come only from the two static factories. Each factory validates the inputs for its kind and
 * passes null for the fields that kind does not use. The shared constructor then checks the values
 * both kinds have in common (plan identity, leg sequence and leg id) before storing everything.
 * BodyLineFraction is derived from the stored fractions and relies on the body-line factory having
 * set them.
 */
using System;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

public sealed class FlightRouteSegmentSample
{
    /// <summary>
    /// Runs after the factory's own checks, so a failure here concerns only identity, legSequence
    /// or legId. The other text ids go through Normalize rather than RequireIdentity, so only LegId
    /// is checked for presence at this point.
    /// </summary>
    private FlightRouteSegmentSample(
        FlightRouteSegmentKind kind,
        PlanScenarioIdentity identity,
        int legSequence,
        string legId,
        int? segmentIndex,
        string segmentId,
        string fromWaypointId,
        FlightPlanWaypointRole? fromWaypointRole,
        string toWaypointId,
        FlightPlanWaypointRole? toWaypointRole,
        NavigationBodyIdentity? fromBodyIdentity,
        NavigationBodyIdentity? toBodyIdentity,
        double? bodyLineStartFraction,
        double? bodyLineEndFraction,
        double? localFraction,
        string anchorWaypointId,
        FlightPlanWaypointRole? anchorWaypointRole,
        NavigationBodyIdentity? anchorBodyIdentity,
        bool isApproximate)
    {
        FlightRouteContractValidation.RequireDefined(kind, nameof(kind));

        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        // Zero is accepted; only negative leg sequences are rejected.
        if (legSequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(legSequence));
        }

        LegId = FlightRouteContractValidation.RequireIdentity(legId, nameof(legId));

        Kind = kind;
        LegSequence = legSequence;
        SegmentIndex = segmentIndex;
        SegmentId = FlightRouteContractValidation.Normalize(segmentId);
        FromWaypointId = FlightRouteContractValidation.Normalize(fromWaypointId);
        FromWaypointRole = fromWaypointRole;
        ToWaypointId = FlightRouteContractValidation.Normalize(toWaypointId);
        ToWaypointRole = toWaypointRole;
        FromBodyIdentity = fromBodyIdentity;
        ToBodyIdentity = toBodyIdentity;
        BodyLineStartFraction = bodyLineStartFraction;
        BodyLineEndFraction = bodyLineEndFraction;
        LocalFraction = localFraction;
        AnchorWaypointId = FlightRouteContractValidation.Normalize(anchorWaypointId);
        AnchorWaypointRole = anchorWaypointRole;
        AnchorBodyIdentity = anchorBodyIdentity;
        IsApproximate = isApproximate;
    }

    public PlanScenarioIdentity Identity { get; }
    public string PlanId => Identity.PlanId;
    public string ScenarioSignature => Identity.ScenarioSignature;
    public FlightRouteSegmentKind Kind { get; }
    public int LegSequence { get; }
    public string LegId { get; }
    public int? SegmentIndex { get; }
    public string SegmentId { get; }

    public string FromWaypointId { get; }
    public FlightPlanWaypointRole? FromWaypointRole { get; }
    public string ToWaypointId { get; }
    public FlightPlanWaypointRole? ToWaypointRole { get; }
    public NavigationBodyIdentity? FromBodyIdentity { get; }
    public NavigationBodyIdentity? ToBodyIdentity { get; }
    public double? BodyLineStartFraction { get; }
    public double? BodyLineEndFraction { get; }
    public double? LocalFraction { get; }
    /// <summary>
    /// Maps the position within the segment onto the whole body line. For example, start 0.2, end
    /// 0.6 and local 0.5 give 0.2 + 0.4 × 0.5 = 0.4. The null-forgiving reads hold because
    /// CreateBodyLine, the only path that produces this kind, always supplies all three fractions;
    /// stationary samples yield null.
    /// </summary>
    public double? BodyLineFraction => Kind == FlightRouteSegmentKind.BodyLineTransit
        ? BodyLineStartFraction!.Value + ((BodyLineEndFraction!.Value - BodyLineStartFraction!.Value) * LocalFraction!.Value)
        : null;

    public string AnchorWaypointId { get; }
    public FlightPlanWaypointRole? AnchorWaypointRole { get; }
    public NavigationBodyIdentity? AnchorBodyIdentity { get; }
    public bool IsApproximate { get; }
    public bool IsStationary => Kind == FlightRouteSegmentKind.StationaryAnchor;

    /// <summary>
    /// Builds a sample partway along a segment between two known bodies. Every id must pass
    /// RequireIdentity, both roles must be defined enum values, and all three fractions must pass
    /// RequireFraction. The end fraction may equal the start, giving a zero-length span, but may
    /// not be smaller.
    /// </summary>
    public static FlightRouteSegmentSample CreateBodyLine(
        PlanScenarioIdentity identity,
        int legSequence,
        string legId,
        int segmentIndex,
        string segmentId,
        string fromWaypointId,
        FlightPlanWaypointRole fromWaypointRole,
        string toWaypointId,
        FlightPlanWaypointRole toWaypointRole,
        NavigationBodyIdentity fromBodyIdentity,
        NavigationBodyIdentity toBodyIdentity,
        double bodyLineStartFraction,
        double bodyLineEndFraction,
        double localFraction,
        bool isApproximate = false)
    {
        if (segmentIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentIndex));
        }

        // The checked segmentId is stored as SegmentId; legId is checked later, by the
        // constructor.
        var normalizedLegId = FlightRouteContractValidation.RequireIdentity(segmentId, nameof(segmentId));
        var normalizedFrom = FlightRouteContractValidation.RequireIdentity(fromWaypointId, nameof(fromWaypointId));
        var normalizedTo = FlightRouteContractValidation.RequireIdentity(toWaypointId, nameof(toWaypointId));
        FlightRouteContractValidation.RequireDefined(fromWaypointRole, nameof(fromWaypointRole));
        FlightRouteContractValidation.RequireDefined(toWaypointRole, nameof(toWaypointRole));
        // Both body identities are non-nullable parameters here, yet each must also report
        // IsKnown.
        if (!fromBodyIdentity.IsKnown)
        {
            throw new ArgumentException("A known source body identity is required.", nameof(fromBodyIdentity));
        }

        if (!toBodyIdentity.IsKnown)
        {
            throw new ArgumentException("A known destination body identity is required.", nameof(toBodyIdentity));
        }

        var normalizedStart = FlightRouteContractValidation.RequireFraction(bodyLineStartFraction, nameof(bodyLineStartFraction));
        var normalizedEnd = FlightRouteContractValidation.RequireFraction(bodyLineEndFraction, nameof(bodyLineEndFraction));
        // The comparison uses the values returned by RequireFraction, which are the same values
        // that get stored.
        if (normalizedEnd < normalizedStart)
        {
            throw new ArgumentOutOfRangeException(nameof(bodyLineEndFraction), "The body-line end fraction cannot precede the start fraction.");
        }

        // The anchor fields are passed as null, so IsStationary is false and BodyLineFraction
        // computes a value for this sample.
        return new FlightRouteSegmentSample(
            FlightRouteSegmentKind.BodyLineTransit,
            identity,
            legSequence,
            legId,
            segmentIndex,
            normalizedLegId,
            normalizedFrom,
            fromWaypointRole,
            normalizedTo,
            toWaypointRole,
            fromBodyIdentity,
            toBodyIdentity,
            normalizedStart,
            normalizedEnd,
            FlightRouteContractValidation.RequireFraction(localFraction, nameof(localFraction)),
            null,
            null,
            null,
            isApproximate);
    }

    /// <summary>
    /// Builds a sample held at one waypoint. No segment, waypoint pair or fractions apply, so all
    /// of those stay null and BodyLineFraction returns null. SegmentIndex is also null here, unlike
    /// body-line samples, where it is zero or more.
    /// </summary>
    public static FlightRouteSegmentSample CreateStationary(
        PlanScenarioIdentity identity,
        int legSequence,
        string legId,
        string anchorWaypointId,
        FlightPlanWaypointRole anchorWaypointRole,
        NavigationBodyIdentity? anchorBodyIdentity,
        bool isApproximate = false)
    {
        var normalizedAnchor = FlightRouteContractValidation.RequireIdentity(anchorWaypointId, nameof(anchorWaypointId));
        FlightRouteContractValidation.RequireDefined(anchorWaypointRole, nameof(anchorWaypointRole));
        // The anchor body is optional: null passes, but a supplied identity must report IsKnown.
        if (anchorBodyIdentity.HasValue && !anchorBodyIdentity.Value.IsKnown)
        {
            throw new ArgumentException("An anchor body identity must be known when supplied.", nameof(anchorBodyIdentity));
        }

        // Leg sequence, leg id and plan identity are not checked in this factory; the constructor
        // rejects a null identity, a negative sequence or a leg id that fails RequireIdentity.
        return new FlightRouteSegmentSample(
            FlightRouteSegmentKind.StationaryAnchor,
            identity,
            legSequence,
            legId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            normalizedAnchor,
            anchorWaypointRole,
            anchorBodyIdentity,
            isApproximate);
    }
}
