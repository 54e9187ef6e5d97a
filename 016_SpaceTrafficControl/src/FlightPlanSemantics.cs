/*
 * Holds two immutable parts of a flight plan: a leg, which carries ordered waypoints with an
 * optional distance and optional durations, and a milestone, which refers to a leg by sequence
 * number and to a waypoint by ID. Both constructors validate every argument before setting any
 * property, trim their IDs and reject negative sequence numbers. A milestone is linked to a leg
 * only by matching its LegSequence to the leg's Sequence, and no check here confirms that such a
 * leg or waypoint exists.
 */
using System.Collections.ObjectModel;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>
/// A typed leg of a captain's logical route.
/// Distance and duration stay optional because they may be unknown.
/// </summary>
public sealed class FlightPlanLeg
{
    public FlightPlanLeg(
        string id,
        int sequence,
        FlightPlanLegKind kind,
        FlightPlanPhase phase,
        IEnumerable<FlightPlanWaypoint> waypoints,
        double? estimatedDistanceLightSeconds,
        TimeSpan? plannedDuration,
        TimeSpan? durationUncertainty,
        NavigationDataQuality quality)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A flight-plan leg ID is required.", nameof(id));
        }
        if (sequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence));
        }
        // Null means the distance is unknown and is accepted. NaN, infinities and negative values
        // throw, so any distance that is present is finite and at least zero.
        if (estimatedDistanceLightSeconds is not null &&
            (!double.IsFinite(estimatedDistanceLightSeconds.Value) || estimatedDistanceLightSeconds.Value < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(estimatedDistanceLightSeconds));
        }

        // Null and zero durations pass, and anything below TimeSpan.Zero throws.
        ValidateDuration(nameof(plannedDuration), plannedDuration);
        ValidateDuration(nameof(durationUncertainty), durationUncertainty);

        Id = id.Trim();
        Sequence = sequence;
        Kind = kind;
        Phase = phase;
        // The waypoints are copied into an array behind a read-only wrapper, so later changes to
        // the caller's collection don't reach the leg. A null argument gives an empty list.
        Waypoints = Copy(waypoints);
        EstimatedDistanceLightSeconds = estimatedDistanceLightSeconds;
        PlannedDuration = plannedDuration;
        DurationUncertainty = durationUncertainty;
        Quality = quality;
    }

    public string Id { get; }
    public int Sequence { get; }
    public FlightPlanLegKind Kind { get; }
    public FlightPlanPhase Phase { get; }
    public IReadOnlyList<FlightPlanWaypoint> Waypoints { get; }
    /// <summary>
    /// RoutePoints and DistanceLightSeconds are aliases that return the same values as Waypoints
    /// and EstimatedDistanceLightSeconds.
    /// </summary>
    public IReadOnlyList<FlightPlanWaypoint> RoutePoints => Waypoints;
    public double? EstimatedDistanceLightSeconds { get; }
    public double? DistanceLightSeconds => EstimatedDistanceLightSeconds;
    public TimeSpan? PlannedDuration { get; }
    public TimeSpan? DurationUncertainty { get; }
    public NavigationDataQuality Quality { get; }
    /// <summary>
    /// HasFlag tests only the ApproximateGeometry bit, so the leg still counts as approximate when
    /// Quality combines that flag with others.
    /// </summary>
    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
    public bool HasKnownDistance => EstimatedDistanceLightSeconds is not null;

    private static void ValidateDuration(string parameterName, TimeSpan? duration)
    {
        if (duration is not null && duration.Value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static IReadOnlyList<T> Copy<T>(IEnumerable<T> values) =>
        new ReadOnlyCollection<T>((values ?? []).ToArray());
}

public sealed class FlightPlanMilestone
{
    public FlightPlanMilestone(
        string id,
        FlightPlanMilestoneKind kind,
        int legSequence,
        string waypointId,
        FlightPlanWaypointRole waypointRole,
        bool isRequired = true)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A flight-plan milestone ID is required.", nameof(id));
        }
        if (legSequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(legSequence));
        }
        if (string.IsNullOrWhiteSpace(waypointId))
        {
            throw new ArgumentException("A milestone waypoint ID is required.", nameof(waypointId));
        }

        Id = id.Trim();
        Kind = kind;
        LegSequence = legSequence;
        // The waypoint ID is trimmed, so " W1 " is stored as "W1".
        WaypointId = waypointId.Trim();
        WaypointRole = waypointRole;
        IsRequired = isRequired;
    }

    public string Id { get; }
    public FlightPlanMilestoneKind Kind { get; }
    public int LegSequence { get; }
    public string WaypointId { get; }
    public FlightPlanWaypointRole WaypointRole { get; }
    public bool IsRequired { get; }
}
