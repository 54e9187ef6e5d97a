/*
 * Flattens a flight's plan, runtime snapshot and timeline position into a bag of optional strings
 * for diagnostic records. FromFlight builds one from a live flight, and ForConstruction builds one
 * from only a command identity for failures that happen before a flight exists.
 * StcDebugFlightDiagnostics declares the logging, record and cleanup entry points; in this code
 * the void methods do nothing and both record builders return null, so callers must accept a null
 * record.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace SpaceTrafficControl;

/// <summary>
/// Every field is a nullable string, and the trailing constructor parameters default to null. A
/// default instance has all fields null.
/// </summary>
internal readonly struct StcDebugFlightContext
{
    internal StcDebugFlightContext(
        string flightInstanceId,
        string planId,
        string scenarioSignature,
        string routeFamily,
        string scriptId,
        string originSystem,
        string originPort,
        string destinationSystem,
        string destinationPort,
        string phase,
        string lifecycle,
        string timelineEntry,
        string cue,
        string barrier,
        string activeElapsed = null,
        string leg = null,
        string segment = null,
        string anchor = null,
        string allowance = null,
        string lastEvent = null,
        string flightCode = null)
    {
        FlightInstanceId = flightInstanceId;
        PlanId = planId;
        ScenarioSignature = scenarioSignature;
        RouteFamily = routeFamily;
        ScriptId = scriptId;
        OriginSystem = originSystem;
        OriginPort = originPort;
        DestinationSystem = destinationSystem;
        DestinationPort = destinationPort;
        Phase = phase;
        Lifecycle = lifecycle;
        TimelineEntry = timelineEntry;
        Cue = cue;
        Barrier = barrier;
        ActiveElapsed = activeElapsed;
        Leg = leg;
        Segment = segment;
        Anchor = anchor;
        Allowance = allowance;
        LastEvent = lastEvent;
        FlightCode = flightCode;
    }

    internal string FlightInstanceId { get; }

    internal string PlanId { get; }

    internal string ScenarioSignature { get; }

    internal string RouteFamily { get; }

    internal string ScriptId { get; }

    internal string OriginSystem { get; }

    internal string OriginPort { get; }

    internal string DestinationSystem { get; }

    internal string DestinationPort { get; }

    internal string Phase { get; }

    internal string Lifecycle { get; }

    internal string TimelineEntry { get; }

    internal string Cue { get; }

    internal string Barrier { get; }

    internal string ActiveElapsed { get; }

    internal string Leg { get; }

    internal string Segment { get; }

    internal string Anchor { get; }

    internal string Allowance { get; }

    internal string LastEvent { get; }

    internal string FlightCode { get; }

    /// <summary>
    /// A null flight gives the default context rather than an exception.
    /// </summary>
    internal static StcDebugFlightContext FromFlight(Flight flight, ScriptTimelineEntry timelineEntry = null)
    {
        if (flight == null)
            return default;
        var plan = flight.FlightPlan;
        var runtime = flight.RuntimeSnapshot;
        // An explicitly passed timeline entry takes precedence over the flight's current one.
        var timeline = timelineEntry ?? flight.CurrentTimelineEntry;
        // The script id comes from the selected script if present, otherwise from the resolved
        // scenario.
        var script = flight.SelectedScript?.ScriptId ?? flight.ResolvedScenario?.ScriptId;
        // Numbers use the invariant culture so records read the same on every locale. The timeline
        // is shown as "Order/StepId", for example order 3 and step "a" give "3/a". Active elapsed
        // time is given in seconds to three decimals, so 12.3456 s becomes "12.346".
        return new StcDebugFlightContext(
            flight.FlightInstanceId,
            plan?.PlanId,
            flight.ResolvedScenario?.ScenarioSignature ?? plan?.ScenarioSignature,
            plan?.RouteFamily.ToString(),
            script,
            FormatSystem(plan?.OriginSystem),
            FormatPort(plan?.OriginPort),
            FormatSystem(plan?.DestinationSystem),
            FormatPort(plan?.DestinationPort),
            runtime?.CurrentPhase.ToString(),
            runtime?.RouteLifecycle.ToString(),
            timeline == null ? null : timeline.Order.ToString(CultureInfo.InvariantCulture) + "/" + timeline.StepId,
            flight.CurrentTimelineCueId,
            flight.CurrentTimelineBarrierId,
            runtime?.ActiveElapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture),
            runtime?.CurrentLeg?.Sequence.ToString(CultureInfo.InvariantCulture),
            runtime?.CurrentSegment?.Kind.ToString(),
            runtime?.CurrentSegment?.AnchorWaypointId,
            runtime?.ActiveAllowance?.State.ToString(),
            runtime?.LastRouteEvent?.Kind.ToString(),
            flight.CallSign?.FlightCode);
    }

    /// <summary>
    /// Only the plan id, the scenario signature and the literal phase "construction" are filled in;
    /// every flight-derived field stays null.
    /// </summary>
    internal static StcDebugFlightContext ForConstruction(RouteAuthorityCommandIdentity identity)
    {
        return new StcDebugFlightContext(
            null,
            identity?.PlanId,
            identity?.ScenarioSignature,
            null,
            null,
            null,
            null,
            null,
            null,
            "construction",
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Returns null for a missing or unknown system. Otherwise the name is preferred, falling back
    /// to "id:" plus Id64, for example "id:42".
    /// </summary>
    private static string FormatSystem(SpaceTrafficControl.Navigation.NavigationSystemIdentity? identity)
    {
        if (!identity.HasValue || !identity.Value.IsKnown)
            return null;
        var value = identity.Value;
        return value.Name ?? (value.Id64.HasValue ? "id:" + value.Id64.Value.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Same rule as FormatSystem, with StationId as the numeric fallback.
    /// </summary>
    private static string FormatPort(SpaceTrafficControl.Navigation.NavigationPortIdentity? identity)
    {
        if (!identity.HasValue || !identity.Value.IsKnown)
            return null;
        var value = identity.Value;
        return value.Name ?? (value.StationId.HasValue ? "id:" + value.StationId.Value.ToString(CultureInfo.InvariantCulture) : null);
    }
}

internal static class StcDebugFlightDiagnostics
{
    internal const int MaxFieldLength = 64;
    internal const int MaxLineLength = 1600;

    internal static void LogAcceptedFlight(Flight flight)
    {
    }

    internal static void LogConstructionFailure(RouteAuthorityCommandIdentity identity, Exception exception, string detail)
    {
    }

    internal static void LogRuntimeFailure(Flight flight, Exception exception, string source, ScriptTimelineEntry timelineEntry = null)
    {
    }

    internal static string TryCreateAcceptedFlightRecord(Flight flight)
    {
        return null;
    }

    internal static string TryCreateAcceptedFlightRecord(StcDebugFlightContext context)
    {
        return null;
    }

    internal static string TryCreateFailureRecord(
        StcDebugFlightContext context,
        string source,
        Type exceptionType,
        string exceptionMessage,
        string attemptId)
    {
        return null;
    }

    internal static void ForgetFlight(string flightInstanceId)
    {
    }

    internal static void ForgetAttempt(string attemptId)
    {
    }

    internal static void ResetForTests()
    {
    }
}
