/*
 * Navigation enumerations and string constants: a flag set describing gaps in navigation data,
 * plus plain codes for host resolution, port kinds, waypoint roles, holding turns, route exits and
 * naming profiles. Several members are aliases that share a value with an earlier member.
 */
using System;

namespace SpaceTrafficControl.Navigation;

/// <summary>
/// Bits combine, so MissingPosition plus MissingRadius is 1 | 32 = 33; a test such as
/// HasFlag(Exact), HasFlag(Live) or HasFlag(None) is true for every value because its mask is zero.
/// </summary>
[Flags]
public enum NavigationDataQuality
{
    None = 0,
    MissingPosition = 1,
    MissingParent = 2,
    MissingHost = 4,
    ApproximateGeometry = 16,
    MissingRadius = 32,
    MissingOrbitalElements = 64,
    MissingArrivalDistance = 128,
    MissingSourceTimestamp = 256,
    Synthetic = 512,
    MissingSystemCoordinates = 1024,
    MissingSourcePosition = MissingPosition,
    Exact = None,
    Live = None,
    BestEffort = ApproximateGeometry
}

public enum NavigationHostResolutionSource
{
    Missing = 0,
    Explicit,
    Inferred
}

public enum NavigationPortKind
{
    Space = 0,
    Planetary,
    /// <summary>
    /// OrbitalStation equals Space (0) and Station equals Planetary (1), so the alias names cannot
    /// be told apart from their targets at run time.
    /// </summary>
    OrbitalStation = Space,
    Station = Planetary
}

public static class NavigationSeedNamespaces
{
    public const string SystemWaypoints = "system-waypoints";
    public const string PortRoutes = "port-routes";
    public const string ControllerIdentity = "controller-identity";
    public const string SecurityIdentity = "security-identity";
    public const string Channels = "channels";
    public const string WaypointNames = "waypoint-names";
    public const string StationRoute = PortRoutes;
    public const string ControlActor = ControllerIdentity;
    public const string SecurityActor = SecurityIdentity;
}

public enum NavigationWaypointRole
{
    SystemArrival = 0,
    PortWaypoint = 1,
    MainStarTransit = 2,
    BigWaypoint = 3,
    DepartureGate = 4,
    TransitMidpoint = 5,
    ArrivalGate = 6,
    SystemArrivalFix = SystemArrival,
    MainStarTransitFix = MainStarTransit,
    NavBeacon = 7
}

public enum PortHoldingTurnDirection
{
    Unknown = 0,
    Left,
    Right,
    Clockwise = Right,
    Counterclockwise = Left
}

public enum PortRouteExitCondition
{
    ApproachClearance = 0,
    PortEntryClearance
}

public enum PortRoutePointRole
{
    PortWaypoint = 0
}

public enum WaypointNamingProfile
{
    Legacy = 0,
    IndependentThreeLetterCvc,
    AllegianceFiveLetterCvcvc,
    BigCvcvc,
    SmallDwd,
    None
}
