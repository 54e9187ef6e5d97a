/*
 * Records one attempt to resolve a flight plan route and renders it as a single log line. Create
 * takes the plan's world revision, the navigation graph and the two stations. It derives presence
 * and match flags for each station's route bundle and pre-formats the graph's arrival waypoints
 * and each station's route geometry into strings. All of this goes to the constructor, so every
 * property is fixed once built. FormatForLog joins key=value segments with ';' in a fixed order,
 * and nested values use '/', ',', '|' and parentheses.
 */
using System;
using System.Globalization;
using System.Linq;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>
/// Immutable evidence for one attempt to resolve a flight plan route.
/// </summary>
public sealed class FlightPlanRouteResolution
{
    /// <summary>
    /// Stores every value exactly as given and checks nothing; the match flags and formatted
    /// strings are expected to come already derived, as Create supplies them.
    /// </summary>
    internal FlightPlanRouteResolution(
        FlightRouteFamily routeFamily,
        FlightPlanRouteResolutionReason reason,
        bool attemptedInterBodyRoute,
        NavigationSystemIdentity trafficSystem,
        string planWorldRevisionId,
        bool graphPresent,
        bool graphOperational,
        NavigationSystemIdentity? graphSystemIdentity,
        string graphWorldRevisionId,
        string graphQuality,
        int graphLegCount,
        bool directedGraphLegFound,
        int? graphRouteWaypointCount,
        string systemArrivalCandidates,
        NavigationSystemIdentity? departureSystemIdentity,
        NavigationSystemIdentity? destinationSystemIdentity,
        string departureRouteGeometry,
        string destinationRouteGeometry,
        NavigationPortIdentity? departurePortIdentity,
        NavigationPortIdentity? destinationPortIdentity,
        NavigationBodyIdentity? departureHostBodyIdentity,
        NavigationBodyIdentity? destinationHostBodyIdentity,
        bool departureRouteBundlePresent,
        string departureRouteBundleRevisionId,
        bool departureRouteBundleRevisionMatches,
        bool departureRouteBundlePortMatches,
        bool destinationRouteBundlePresent,
        string destinationRouteBundleRevisionId,
        bool destinationRouteBundleRevisionMatches,
        bool destinationRouteBundlePortMatches)
    {
        RouteFamily = routeFamily;
        Reason = reason;
        AttemptedInterBodyRoute = attemptedInterBodyRoute;
        TrafficSystem = trafficSystem;
        PlanWorldRevisionId = planWorldRevisionId;
        GraphPresent = graphPresent;
        GraphOperational = graphOperational;
        GraphSystemIdentity = graphSystemIdentity;
        GraphWorldRevisionId = graphWorldRevisionId;
        GraphQuality = graphQuality;
        GraphLegCount = graphLegCount;
        DirectedGraphLegFound = directedGraphLegFound;
        GraphRouteWaypointCount = graphRouteWaypointCount;
        SystemArrivalCandidates = systemArrivalCandidates;
        DepartureSystemIdentity = departureSystemIdentity;
        DestinationSystemIdentity = destinationSystemIdentity;
        DepartureRouteGeometry = departureRouteGeometry;
        DestinationRouteGeometry = destinationRouteGeometry;
        DeparturePortIdentity = departurePortIdentity;
        DestinationPortIdentity = destinationPortIdentity;
        DepartureHostBodyIdentity = departureHostBodyIdentity;
        DestinationHostBodyIdentity = destinationHostBodyIdentity;
        DepartureRouteBundlePresent = departureRouteBundlePresent;
        DepartureRouteBundleRevisionId = departureRouteBundleRevisionId;
        DepartureRouteBundleRevisionMatches = departureRouteBundleRevisionMatches;
        DepartureRouteBundlePortMatches = departureRouteBundlePortMatches;
        DestinationRouteBundlePresent = destinationRouteBundlePresent;
        DestinationRouteBundleRevisionId = destinationRouteBundleRevisionId;
        DestinationRouteBundleRevisionMatches = destinationRouteBundleRevisionMatches;
        DestinationRouteBundlePortMatches = destinationRouteBundlePortMatches;
    }

    /// <summary>
    /// Any of graph, departureStation and destinationStation may be null, and each null simply
    /// yields false, 0, null or a "missing" marker in the result. graphLeg is only tested for
    /// presence, so the leg itself is never kept.
    /// </summary>
    internal static FlightPlanRouteResolution Create(
        FlightRouteFamily routeFamily,
        FlightPlanRouteResolutionReason reason,
        bool attemptedInterBodyRoute,
        NavigationSystemIdentity trafficSystem,
        WorldRevision? planWorldRevision,
        SystemNavigationGraph? graph,
        StationTraffic? departureStation,
        StationTraffic? destinationStation,
        NavigationLeg? graphLeg = null,
        int? graphRouteWaypointCount = null)
    {
        // A null station and a station without a bundle both leave the bundle null, so the flags
        // below cannot tell these apart; the geometry strings can.
        PortRouteBundle? departureBundle = departureStation?.RouteBundle;
        PortRouteBundle? destinationBundle = destinationStation?.RouteBundle;
        // The station's own port identity is the expected port that its bundle is checked against.
        NavigationPortIdentity? expectedDeparturePort =
            departureStation is null ? null : departureStation.PortIdentity;
        NavigationPortIdentity? expectedDestinationPort =
            destinationStation is null ? null : destinationStation.PortIdentity;

        bool departurePresent = departureBundle is not null;
        bool destinationPresent = destinationBundle is not null;
        // Both revision flags are false whenever the bundle is absent, so a true value means a
        // bundle exists and its world revision equals the plan's.
        bool departureRevisionMatches =
            departurePresent && departureBundle!.WorldRevision == planWorldRevision;
        bool destinationRevisionMatches =
            destinationPresent && destinationBundle!.WorldRevision == planWorldRevision;
        // Needs a bundle and a known expected port, so a station with no bundle gives false rather
        // than a comparison against nothing.
        bool departurePortMatches =
            departurePresent &&
            expectedDeparturePort is not null &&
            departureBundle!.PortIdentity == expectedDeparturePort.Value;
        bool destinationPortMatches =
            destinationPresent &&
            expectedDestinationPort is not null &&
            destinationBundle!.PortIdentity == expectedDestinationPort.Value;

        // Argument order must follow the constructor exactly, since most arguments are positional
        // and several neighbours share a type.
        return new FlightPlanRouteResolution(
            routeFamily,
            reason,
            attemptedInterBodyRoute,
            trafficSystem,
            planWorldRevision?.RevisionId,
            graphPresent: graph is not null,
            graphOperational: graph?.IsOperational == true,
            graph is null ? null : graph.SystemIdentity,
            graph?.RevisionId,
            graph?.Quality.ToString(),
            graph?.Legs?.Count ?? 0,
            directedGraphLegFound: graphLeg is not null,
            graphRouteWaypointCount,
            FormatSystemArrivalCandidates(graph),
            GetStationSystemIdentity(departureStation),
            GetStationSystemIdentity(destinationStation),
            FormatRouteGeometry(departureStation),
            FormatRouteGeometry(destinationStation),
            expectedDeparturePort,
            expectedDestinationPort,
            departureBundle?.HostBodyIdentity,
            destinationBundle?.HostBodyIdentity,
            departurePresent,
            departureBundle?.RevisionId,
            departureRevisionMatches,
            departurePortMatches,
            destinationPresent,
            destinationBundle?.RevisionId,
            destinationRevisionMatches,
            destinationPortMatches);
    }

    public FlightRouteFamily RouteFamily { get; }

    public FlightPlanRouteResolutionReason Reason { get; }

    public bool AttemptedInterBodyRoute { get; }

    public NavigationSystemIdentity TrafficSystem { get; }

    /// <summary>
    /// Null when Create received no plan revision.
    /// </summary>
    public string? PlanWorldRevisionId { get; }

    public bool GraphPresent { get; }

    public bool GraphOperational { get; }

    /// <summary>
    /// Null when no graph was supplied, which GraphPresent also records.
    /// </summary>
    public NavigationSystemIdentity? GraphSystemIdentity { get; }

    public string? GraphWorldRevisionId { get; }

    public string? GraphQuality { get; }

    /// <summary>
    /// Zero both for a missing graph and for a graph without legs.
    /// </summary>
    public int GraphLegCount { get; }

    public bool DirectedGraphLegFound { get; }

    public int? GraphRouteWaypointCount { get; }

    /// <summary>
    /// Never null: at least "count=0", even when there is no graph.
    /// </summary>
    public string SystemArrivalCandidates { get; }

    public NavigationSystemIdentity? DepartureSystemIdentity { get; }

    public NavigationSystemIdentity? DestinationSystemIdentity { get; }

    /// <summary>
    /// Never null: one of "station=missing", a "bundle=missing" form, or the full bundle
    /// description.
    /// </summary>
    public string DepartureRouteGeometry { get; }

    public string DestinationRouteGeometry { get; }

    public NavigationPortIdentity? DeparturePortIdentity { get; }

    public NavigationPortIdentity? DestinationPortIdentity { get; }

    public NavigationBodyIdentity? DepartureHostBodyIdentity { get; }

    public NavigationBodyIdentity? DestinationHostBodyIdentity { get; }

    public bool DepartureRouteBundlePresent { get; }

    public string? DepartureRouteBundleRevisionId { get; }

    public bool DepartureRouteBundleRevisionMatches { get; }

    public bool DepartureRouteBundlePortMatches { get; }

    public bool DestinationRouteBundlePresent { get; }

    public string? DestinationRouteBundleRevisionId { get; }

    public bool DestinationRouteBundleRevisionMatches { get; }

    public bool DestinationRouteBundlePortMatches { get; }

    /// <summary>
    /// Builds 24 segments in a fixed order, for example "reason=X;attempted=true;family=Y;...". The
    /// departure system appears under the key "originSystem", so anything reading these logs
    /// depends on these exact key names rather than on the property names.
    /// </summary>
    public string FormatForLog()
    {
        const string separator = ";";

        string[] segments =
        [
            "reason=" + Reason.ToString(),
            "attempted=" + FormatBool(AttemptedInterBodyRoute),
            "family=" + RouteFamily.ToString(),
            "trafficSystem=" + FormatSystem(TrafficSystem),
            "planRevision=" + FormatText(PlanWorldRevisionId),
            "originSystem=" + FormatSystem(DepartureSystemIdentity),
            "destinationSystem=" + FormatSystem(DestinationSystemIdentity),
            "graphPresent=" + FormatBool(GraphPresent),
            "graphOperational=" + FormatBool(GraphOperational),
            "graphSystem=" + FormatSystem(GraphSystemIdentity),
            "graphRevision=" + FormatText(GraphWorldRevisionId),
            "graphQuality=" + FormatText(GraphQuality),
            "graphLegs=" + GraphLegCount.ToString(CultureInfo.InvariantCulture),
            "systemArrivals=" + SystemArrivalCandidates,
            "directedEdge=" + FormatBool(DirectedGraphLegFound),
            "graphRouteWaypoints=" + FormatInt(GraphRouteWaypointCount),
            "departurePort=" + FormatPort(DeparturePortIdentity),
            "destinationPort=" + FormatPort(DestinationPortIdentity),
            "departureRouteGeometry=" + DepartureRouteGeometry,
            "destinationRouteGeometry=" + DestinationRouteGeometry,
            "departureHost=" + FormatBody(DepartureHostBodyIdentity),
            "destinationHost=" + FormatBody(DestinationHostBodyIdentity),
            "departureBundle=" + FormatBundle(
                DepartureRouteBundlePresent,
                DepartureRouteBundleRevisionId,
                DepartureRouteBundleRevisionMatches,
                DepartureRouteBundlePortMatches),
            "destinationBundle=" + FormatBundle(
                DestinationRouteBundlePresent,
                DestinationRouteBundleRevisionId,
                DestinationRouteBundleRevisionMatches,
                DestinationRouteBundlePortMatches)
        ];

        // The top-level ';' only separates segments; free text has ';' replaced, so a name cannot
        // create an extra segment.
        return string.Join(separator, segments);
    }

    /// <summary>
    /// Makes string interpolation and debugger views show the same text as the log line.
    /// </summary>
    public override string ToString() => FormatForLog();

    /// <summary>
    /// Writes lowercase "true"/"false" rather than bool.ToString's "True"/"False".
    /// </summary>
    private static string FormatBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Invariant culture keeps digits free of culture-specific formatting, and null becomes "-".
    /// </summary>
    private static string FormatInt(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Gives "missing" when no bundle is present, ignoring the other arguments. Otherwise four
    /// '/'-joined parts, e.g. a bundle with no revision id, a revision mismatch and a matching port
    /// gives "present/-/revisionMatch=false/portMatch=true".
    /// </summary>
    private static string FormatBundle(
        bool present,
        string? revisionId,
        bool revisionMatches,
        bool portMatches)
    {
        if (!present)
        {
            return "missing";
        }

        const string separator = "/";
        string[] segments =
        [
            "present",
            FormatText(revisionId),
            "revisionMatch=" + FormatBool(revisionMatches),
            "portMatch=" + FormatBool(portMatches)
        ];

        return string.Join(separator, segments);
    }

    /// <summary>
    /// Null and unknown identities both collapse to "-". A known identity gives "Id64/Name", with
    /// "-" for a missing part, e.g. a name without id gives "-/Name".
    /// </summary>
    private static string FormatSystem(NavigationSystemIdentity? identity)
    {
        if (identity is not { IsKnown: true } value)
        {
            return "-";
        }

        const string separator = "/";
        string[] segments =
        [
            value.Id64?.ToString(CultureInfo.InvariantCulture) ?? "-",
            FormatText(value.Name)
        ];

        return string.Join(separator, segments);
    }

    /// <summary>
    /// Same shape as FormatSystem, but the number is the station id.
    /// </summary>
    private static string FormatPort(NavigationPortIdentity? identity)
    {
        if (identity is not { IsKnown: true } value)
        {
            return "-";
        }

        const string separator = "/";
        string[] segments =
        [
            value.StationId?.ToString(CultureInfo.InvariantCulture) ?? "-",
            FormatText(value.Name)
        ];

        return string.Join(separator, segments);
    }

    /// <summary>
    /// Three '/'-joined parts: Id64, BodyId and name, each "-" when absent, so a body known only by
    /// name gives "-/-/Name".
    /// </summary>
    private static string FormatBody(NavigationBodyIdentity? identity)
    {
        if (identity is not { IsKnown: true } value)
        {
            return "-";
        }

        const string separator = "/";
        string[] segments =
        [
            value.Id64?.ToString(CultureInfo.InvariantCulture) ?? "-",
            value.BodyId?.ToString(CultureInfo.InvariantCulture) ?? "-",
            FormatText(value.Name)
        ];

        return string.Join(separator, segments);
    }

    /// <summary>
    /// Null, empty and whitespace-only text all give "-". Otherwise ';' and '=' become '_' and line
    /// breaks become spaces before trimming, so "a=b;c\n" gives "a_b_c".
    /// </summary>
    private static string FormatText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        return value
            .Replace(';', '_')
            .Replace('=', '_')
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }

    /// <summary>
    /// A station without a system gives null. An Id64 of zero or below is passed as a null id while
    /// the name is kept.
    /// </summary>
    private static NavigationSystemIdentity? GetStationSystemIdentity(StationTraffic? station)
    {
        if (station?.System is null)
        {
            return null;
        }

        return new NavigationSystemIdentity(
            station.System.Id64 > 0L ? station.System.Id64 : null,
            station.System.Name);
    }

    /// <summary>
    /// Lists only waypoints whose role is SystemArrival, as "count=N:entry|entry". A null graph or
    /// no such waypoint gives just "count=0".
    /// </summary>
    private static string FormatSystemArrivalCandidates(SystemNavigationGraph? graph)
    {
        NavigationWaypoint[] candidates =
            graph?.Waypoints.Where(static waypoint =>
                waypoint.Role == NavigationWaypointRole.SystemArrival).ToArray() ??
            Array.Empty<NavigationWaypoint>();
        if (candidates.Length == 0)
        {
            return "count=0";
        }

        string[] encoded = candidates.Select(static waypoint =>
        {
            // A missing position counts as not finite.
            bool finite = waypoint.Position?.IsFinite == true;
            // Exact needs both no quality flag (None) and a finite position, so a finite waypoint
            // with any quality flag set is reported exact=false.
            bool exact = waypoint.Quality == NavigationDataQuality.None && finite;
            return FormatText(waypoint.Id) +
                "(quality=" + waypoint.Quality.ToString("G") +
                ",position=" + FormatPosition(waypoint.Position) +
                ",finite=" + FormatBool(finite) +
                ",exact=" + FormatBool(exact) +
                ",anchor=" + FormatBody(waypoint.AnchorBodyIdentity) + ")";
        }).ToArray();

        return "count=" + candidates.Length.ToString(CultureInfo.InvariantCulture) +
               ":" + string.Join("|", encoded);
    }

    /// <summary>
    /// Produces one of three shapes, so a log line shows whether the station, its bundle or only
    /// the bundle's points are lacking. A missing bundle still reports whether the station is
    /// planetary.
    /// </summary>
    private static string FormatRouteGeometry(StationTraffic? station)
    {
        if (station is null)
        {
            return "station=missing";
        }

        PortRouteBundle? bundle = station.RouteBundle;
        if (bundle is null)
        {
            return "planetary=" + FormatBool(station.IsPlanetary) + ",bundle=missing";
        }

        // An empty point list prints "points=none" rather than an empty value, while pointCount
        // still says 0.
        string[] entries = bundle.Points.Count == 0
            ? new[] { "none" }
            : bundle.Points.Select(static point =>
            {
                // Same finite rule as for arrival waypoints: no position means finite=false.
                bool finite = point.Position.HasValue && point.Position.Value.IsFinite;
                return FormatText(point.Id) +
                    "(role=" + point.Role.ToString("G") +
                    ",quality=" + point.Quality.ToString() +
                    ",position=" + FormatPosition(point.Position) +
                    ",finite=" + FormatBool(finite) +
                    ",host=" + FormatBody(point.HostBodyIdentity) + ")";
            }).ToArray();

        const string separator = ",";
        // Bundle-level fields come before the points, and pointCount is printed separately from
        // the point entries.
        string[] segments =
        [
            "planetary=" + FormatBool(station.IsPlanetary),
            "kind=" + bundle.Kind.ToString(),
            "quality=" + bundle.Quality.ToString(),
            "revision=" + FormatText(bundle.RevisionId),
            "host=" + FormatBody(bundle.HostBodyIdentity),
            "sourceHost=" + FormatBody(bundle.SourceHostBodyIdentity),
            "hostSource=" + bundle.HostResolutionSource.ToString("G"),
            "pointCount=" + bundle.Points.Count.ToString(CultureInfo.InvariantCulture),
            "points=" + string.Join("|", entries)
        ];

        return string.Join(separator, segments);
    }

    /// <summary>
    /// A missing position gives "missing" and a position that fails IsFinite gives "nonfinite", so
    /// only finite coordinates are printed. The "R" round-trip format in invariant culture prints
    /// each component with '.' decimals and enough digits to reproduce the double, e.g. "1.5,-2,0".
    /// </summary>
    private static string FormatPosition(NavigationPosition? position)
    {
        if (position is not { } value)
        {
            return "missing";
        }

        if (!value.IsFinite)
        {
            return "nonfinite";
        }

        const string separator = ",";
        string[] segments =
        [
            value.X.ToString("R", CultureInfo.InvariantCulture),
            value.Y.ToString("R", CultureInfo.InvariantCulture),
            value.Z.ToString("R", CultureInfo.InvariantCulture)
        ];

        return string.Join(separator, segments);
    }
}
