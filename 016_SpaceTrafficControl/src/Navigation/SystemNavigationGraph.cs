/*
 * Holds the finished navigation graph for one system: waypoints with optional anchor and
 * route-segment bodies, legs joining two distinct bodies with their own waypoint lists, and the
 * world revision and quality flags for the whole graph. Constructors validate their inputs and
 * expose read-only collections. The graph offers lookups by ID, by role, and for an exactly known
 * system-arrival waypoint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SpaceTrafficControl.Navigation;

/// <summary>
/// A named waypoint that may be anchored to a body or placed a fraction of the way between two
/// bodies, with quality flags and an optional positive slot ordinal.
/// </summary>
public sealed class NavigationWaypoint
{
    public NavigationWaypoint(
        string id,
        string name,
        NavigationWaypointRole role,
        NavigationBodyIdentity? anchorBodyIdentity,
        NavigationBodyIdentity? fromBodyIdentity,
        NavigationBodyIdentity? toBodyIdentity,
        double? routeFraction,
        NavigationPosition? position,
        NavigationDataQuality quality,
        WaypointNamingProfile namingProfile = WaypointNamingProfile.Legacy,
        int? bigSlotOrdinal = null)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A waypoint ID is required.", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A waypoint name is required.", nameof(name));
        }

        // A fraction, when given, must be finite and within 0 to 1 inclusive, so 1.2 or NaN
        // throws; null skips the check.
        if (routeFraction is { } fraction &&
            (!double.IsFinite(fraction) || fraction < 0 || fraction > 1))
        {
            throw new ArgumentOutOfRangeException(nameof(routeFraction));
        }

        // Null passes this check; only a present value below 1, such as 0 or -3, throws.
        if (bigSlotOrdinal is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(bigSlotOrdinal));
        }

        Id = id.Trim();
        Name = name.Trim();
        Role = role;
        AnchorBodyIdentity = anchorBodyIdentity;
        FromBodyIdentity = fromBodyIdentity;
        ToBodyIdentity = toBodyIdentity;
        RouteFraction = routeFraction;
        Position = position;
        Quality = quality;
        NamingProfile = namingProfile;
        BigSlotOrdinal = bigSlotOrdinal;
    }

    public string Id { get; }

    public string Name { get; }

    public NavigationWaypointRole Role { get; }

    public NavigationBodyIdentity? AnchorBodyIdentity { get; }

    public NavigationBodyIdentity? ReferenceBodyIdentity => AnchorBodyIdentity;

    public NavigationBodyIdentity? FromBodyIdentity { get; }

    public NavigationBodyIdentity? FromBody => FromBodyIdentity;

    public NavigationBodyIdentity? ToBodyIdentity { get; }

    public NavigationBodyIdentity? ToBody => ToBodyIdentity;

    public double? RouteFraction { get; }

    /// <summary>
    /// Scales the fraction to a percentage, for example 0.25 gives 25.0, and stays null when no
    /// fraction is set.
    /// </summary>
    public double? RoutePercent => RouteFraction is { } value ? value * 100.0 : null;

    public NavigationPosition? Position { get; }

    public NavigationPosition? CanonicalPosition => Position;

    public NavigationDataQuality Quality { get; }

    public WaypointNamingProfile NamingProfile { get; }

    public int? BigSlotOrdinal { get; }

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    /// <summary>
    /// Requires a position with neither MissingPosition nor ApproximateGeometry set in Quality.
    /// </summary>
    public bool HasAuthoritativePosition => Position is not null &&
        !Quality.HasFlag(NavigationDataQuality.MissingPosition) &&
        !Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
}

/// <summary>
/// A connection between two known, different bodies, together with the waypoints along it.
/// </summary>
public sealed class NavigationLeg
{
    public NavigationLeg(
        NavigationBodyIdentity fromBodyIdentity,
        NavigationBodyIdentity toBodyIdentity,
        IEnumerable<NavigationWaypoint> waypoints,
        NavigationDataQuality quality)
    {
        if (!fromBodyIdentity.IsKnown)
        {
            throw new ArgumentException("A leg origin is required.", nameof(fromBodyIdentity));
        }

        if (!toBodyIdentity.IsKnown)
        {
            throw new ArgumentException("A leg destination is required.", nameof(toBodyIdentity));
        }

        // Equality here is on the identity values, so two identical identities are rejected even
        // if they are separate instances.
        if (fromBodyIdentity == toBodyIdentity)
        {
            throw new ArgumentException("A leg must connect two different bodies.", nameof(toBodyIdentity));
        }

        FromBodyIdentity = fromBodyIdentity;
        ToBodyIdentity = toBodyIdentity;
        // Null waypoints throw, but only after the body checks pass. ToArray takes a snapshot, so
        // later changes to the source sequence do not affect the leg.
        Waypoints = new ReadOnlyCollection<NavigationWaypoint>(
            (waypoints ?? throw new ArgumentNullException(nameof(waypoints))).ToArray());
        Quality = quality;
    }

    public NavigationBodyIdentity FromBodyIdentity { get; }

    public NavigationBodyIdentity FromBody => FromBodyIdentity;

    public NavigationBodyIdentity ToBodyIdentity { get; }

    public NavigationBodyIdentity ToBody => ToBodyIdentity;

    public IReadOnlyList<NavigationWaypoint> Waypoints { get; }

    public NavigationDataQuality Quality { get; }

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
}

/// <summary>
/// A system's waypoints and legs as of one world revision. Only the revision is null-checked; the
/// system identity is not compared against it.
/// </summary>
public sealed class SystemNavigationGraph
{
    public SystemNavigationGraph(
        WorldRevision worldRevision,
        NavigationSystemIdentity systemIdentity,
        bool isOperational,
        IEnumerable<NavigationWaypoint> waypoints,
        IEnumerable<NavigationLeg> legs,
        NavigationDataQuality quality)
    {
        WorldRevision = worldRevision ??
            throw new ArgumentNullException(nameof(worldRevision));
        SystemIdentity = systemIdentity;
        IsOperational = isOperational;
        Waypoints = SnapshotCollections.Copy(waypoints);
        Legs = SnapshotCollections.Copy(legs);
        Quality = quality;
    }

    public WorldRevision WorldRevision { get; }

    public string RevisionId => WorldRevision.RevisionId;

    public NavigationSystemIdentity SystemIdentity { get; }

    public NavigationSystemIdentity System => SystemIdentity;

    public bool IsOperational { get; }

    public IReadOnlyList<NavigationWaypoint> Waypoints { get; }

    public IReadOnlyList<NavigationLeg> Legs { get; }

    public NavigationDataQuality Quality { get; }

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    /// <summary>
    /// Ordinal, case-sensitive match on ID; with duplicate IDs the first in list order is returned,
    /// and no match gives null.
    /// </summary>
    public NavigationWaypoint? FindWaypoint(string id) =>
        Waypoints.FirstOrDefault(waypoint => string.Equals(waypoint.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Returns the waypoints with the given role in their original order, or an empty result when
    /// none match.
    /// </summary>
    public IReadOnlyList<NavigationWaypoint> GetWaypoints(NavigationWaypointRole role) =>
        SnapshotCollections.Copy(Waypoints.Where(waypoint => waypoint.Role == role));

    /// <summary>
    /// The first waypoint that has the SystemArrival role, quality exactly equal to Exact, and a
    /// finite position. Because quality is compared for equality, any additional flag disqualifies
    /// the waypoint.
    /// </summary>
    internal NavigationWaypoint? FindExactSystemArrivalWaypoint() =>
        Waypoints.FirstOrDefault(static waypoint =>
            waypoint.Role == NavigationWaypointRole.SystemArrival &&
            waypoint.Quality == NavigationDataQuality.Exact &&
            waypoint.Position is { IsFinite: true });
}
