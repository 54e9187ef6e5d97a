/*
 * Describes one flight marker drawn on the orrery overlay, with a value key and an immutable
 * marker class. The key names the marker by system, world revision, waypoint id and kind, and may
 * also carry a port, a flight instance and a plan. The key also works out a plan id and a flight
 * identity. The marker holds the drawn position, its route position, an optional leg, its role and
 * the capture and version stamps.
 */
using SharpDX;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries;

internal readonly record struct OrreryFlightMarkerKey(
    NavigationSystemIdentity SystemIdentity,
    string WorldRevisionId,
    string WaypointId,
    OrreryFlightMarkerKind Kind = OrreryFlightMarkerKind.Waypoint,
    NavigationPortIdentity? PortIdentity = null,
    string? FlightInstanceId = null,
    string? PlanIdentity = null)
{
    /// <summary>
    /// Falls back to WorldRevisionId whenever no PlanIdentity was supplied.
    /// </summary>
    internal string PlanId => PlanIdentity ?? WorldRevisionId;
    /// <summary>
    /// For current-flight and speaking-flight markers the WaypointId slot holds the flight
    /// identity. Every other kind yields null.
    /// </summary>
    internal string? FlightIdentity => Kind is OrreryFlightMarkerKind.CurrentFlight or OrreryFlightMarkerKind.SpeakingFlight
        ? WaypointId
        : null;
}

internal sealed class OrreryFlightMarker
{
    /// <summary>
    /// Stores each argument as given, with no checks; only RoutePosition is derived rather than
    /// copied.
    /// </summary>
    internal OrreryFlightMarker(
        OrreryFlightMarkerKey key,
        string? flightIdentity,
        string planId,
        string waypointId,
        string? waypointName,
        FlightPlanWaypointRole role,
        bool isApproximate,
        Vector3 position,
        OrreryFlightMarkerKind markerKind = OrreryFlightMarkerKind.Waypoint,
        bool isSpeaking = false,
        Vector3? legStart = null,
        Vector3? legEnd = null,
        string? flightCode = null,
        OrreryFlightProjectionBranch projectionBranch = OrreryFlightProjectionBranch.Unresolved,
        long capturedAtTicks = 0,
        long runtimeVersion = 0,
        long visualizationVersion = 0,
        Vector3? routePosition = null)
    {
        Key = key;
        FlightIdentity = flightIdentity;
        PlanId = planId;
        WaypointId = waypointId;
        WaypointName = waypointName;
        Role = role;
        IsApproximate = isApproximate;
        Position = position;
        // A null routePosition makes the route anchor equal to the drawn position, so
        // RoutePosition is never missing.
        RoutePosition = routePosition ?? position;
        MarkerKind = markerKind;
        IsSpeaking = isSpeaking;
        LegStart = legStart;
        LegEnd = legEnd;
        FlightCode = flightCode;
        ProjectionBranch = projectionBranch;
        CapturedAtTicks = capturedAtTicks;
        RuntimeVersion = runtimeVersion;
        VisualizationVersion = visualizationVersion;
    }

    internal OrreryFlightMarkerKey Key { get; }
    internal string? FlightIdentity { get; }
    internal string PlanId { get; }
    internal string WaypointId { get; }
    internal string? WaypointName { get; }
    internal FlightPlanWaypointRole Role { get; }
    internal bool IsApproximate { get; }
    internal Vector3 Position { get; }
    internal Vector3 RoutePosition { get; }
    internal OrreryFlightMarkerKind MarkerKind { get; }
    internal bool IsSpeaking { get; }
    internal Vector3? LegStart { get; }
    internal Vector3? LegEnd { get; }
    internal string? FlightCode { get; }
    internal OrreryFlightProjectionBranch ProjectionBranch { get; }
    internal long CapturedAtTicks { get; }
    internal long RuntimeVersion { get; }
    internal long VisualizationVersion { get; }
    /// <summary>
    /// Both endpoints must be present; a marker with only LegStart or only LegEnd has no leg.
    /// </summary>
    internal bool HasLeg => LegStart.HasValue && LegEnd.HasValue;
}
