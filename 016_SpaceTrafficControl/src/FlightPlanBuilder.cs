/*
 * Builds flight plans for traffic moving through one star system, either directly or by trying
 * script candidates until one yields a usable plan. BuildFromScripts picks candidates in seeded
 * order, resolves each to a scenario, builds the plan through BuildFromScenario, Build and
 * BuildCore, then binds the plan to the scenario; each rejection becomes a diagnostic that is
 * logged through Trace. BuildCore sets the route family by comparing the departure and destination
 * systems with the traffic system. It then chains legs from port waypoints, the system arrival
 * boundary and directed inter-body legs of the navigation graph. Two instance properties,
 * LastContractDiagnostics and LastRouteResolution, are overwritten by calls and describe only the
 * most recent attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using EDDBInfo.Models.Spansh;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

public sealed class FlightPlanBuilder
{
    /// <summary>
    /// Assigned only when BuildFromScripts finishes, on success or failure. It holds a read-only
    /// copy of every candidate rejection from that call. The Build overloads never change it.
    /// </summary>
    public IReadOnlyList<ScriptPlanContractDiagnostic> LastContractDiagnostics { get; private set; } =
        Array.Empty<ScriptPlanContractDiagnostic>();

    // Keep one complete diagnostic string below this boundary and explicitly
    // mark any omitted suffix.
    private const int MaxContractDiagnosticsLogLength = 4096;

    /// <summary>
    /// Build resets this to null and then sets it to BuildCore's out value. That value stays null
    /// when BuildCore exits before the first resolution is created, for example on a blank flight
    /// identity, an unresolvable revision or a scenario family mismatch. During BuildFromScripts it
    /// reflects the candidate tried most recently and is copied into PlanConstructionRejected
    /// diagnostics.
    /// </summary>
    internal FlightPlanRouteResolution? LastRouteResolution { get; private set; }

    /// <summary>
    /// Returns the first candidate whose scenario resolves, whose plan builds and whose binding
    /// succeeds, or null once the pool is exhausted. Rejections collected before the success are
    /// returned with it.
    /// </summary>
    public FlightPlanCreationResult? BuildFromScripts(
        IEnumerable<Script> candidates,
        int deterministicSeed,
        string flightIdentity,
        string? callsign,
        StarSystem currentSystem,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph = null,
        WorldRevision? worldRevision = null,
        FlightPlanRequirements requirements = FlightPlanRequirements.None,
        ScriptSelectionPolicy? policy = null)
    {
        // One list gathers rejections across every candidate of this call. It is frozen into
        // LastContractDiagnostics only at the two exit points.
        List<ScriptPlanContractDiagnostic> rejected = new();
        LastRouteResolution = null;
        // A null candidate sequence is treated as empty, and null entries are dropped before
        // selection starts.
        Script[] remaining = (candidates ?? Enumerable.Empty<Script>())
            .Where(static script => script != null)
            .ToArray();
        // Each pass removes the selected script by reference so it is not offered again. The loop
        // ends when the pool is empty or the selector returns null.
        while (remaining.Length > 0)
        {
            // A fresh Random seeded with the same value is created every pass, so its draw
            // sequence restarts identically. The pick can differ between passes only because the
            // pool has shrunk.
            ScriptSelectionResult? selected = ScriptSelector.Select(remaining, new Random(deterministicSeed), policy);
            if (selected is null)
                break;
            remaining = remaining.Where(script => !ReferenceEquals(script, selected.Script)).ToArray();
            ScriptScenarioSelectionResult? resolved;
            try
            {
                // Only ArgumentException and InvalidOperationException from resolution are turned
                // into ScenarioResolutionRejected diagnostics. Any other exception type leaves
                // this method.
                resolved = ScriptScenarioResolver.ResolveSelection(selected, deterministicSeed);
            }
            catch (ArgumentException exception)
            {
                AddContractDiagnostic(rejected, ScriptPlanContractDiagnosticCode.ScenarioResolutionRejected, selected.Script, exception);
                continue;
            }
            catch (InvalidOperationException exception)
            {
                AddContractDiagnostic(rejected, ScriptPlanContractDiagnosticCode.ScenarioResolutionRejected, selected.Script, exception);
                continue;
            }
            // A null resolution or an EasterEgg category skips the candidate without adding any
            // diagnostic.
            if (resolved is null || resolved.Category == ScriptCategory.EasterEgg)
                continue;

            FlightPlan? plan = BuildFromScenario(
                flightIdentity,
                callsign,
                currentSystem,
                departureStation,
                destinationStation,
                resolved.Scenario,
                systemGraph,
                worldRevision,
                requirements);
            if (plan is null)
            {
                // The RemoteToRemote hint is added because that family's only route-specific
                // failure in BuildCore is a missing SystemArrival boundary. The route resolution
                // left by the nested Build call is attached so the reason code travels with the
                // rejection.
                string familyDetail = resolved.Scenario.RouteFamily == FlightRouteFamily.RemoteToRemote
                    ? " RemoteToRemote requires an authoritative current-system SystemArrival Nav Beacon boundary."
                    : string.Empty;
                AddContractDiagnostic(
                    rejected,
                    ScriptPlanContractDiagnosticCode.PlanConstructionRejected,
                    resolved.Script,
                    "No flight plan could be built for route family " +
                    $"{resolved.Scenario.RouteFamily} and destination kind " +
                    $"{resolved.Scenario.DestinationKind}.{familyDetail}",
                    LastRouteResolution);
                continue;
            }
            try
            {
                // Binding failures of the two caught types are recorded as BindingRejected. The
                // loop then moves on to the next candidate, because nothing follows the catch
                // blocks in the loop body.
                BoundFlightScenario binding = BoundFlightScenario.Bind(
                    plan,
                    resolved.Scenario,
                    resolved.ExecutableElements);
                // The published list contains only the earlier rejections. The trace call writes
                // nothing when the first candidate succeeds.
                LastContractDiagnostics = FreezeDiagnostics(rejected);
                TraceSuccessfulCandidateFallback(resolved.Script, LastContractDiagnostics);
                return new FlightPlanCreationResult(
                    resolved,
                    plan,
                    binding,
                    LastContractDiagnostics);
            }
            catch (ArgumentException exception)
            {
                AddContractDiagnostic(rejected, ScriptPlanContractDiagnosticCode.BindingRejected, resolved.Script, exception);
            }
            catch (InvalidOperationException exception)
            {
                AddContractDiagnostic(rejected, ScriptPlanContractDiagnosticCode.BindingRejected, resolved.Script, exception);
            }
        }
        // Reached when every candidate was rejected or skipped, or when the selector returned
        // null. A pool where every candidate was skipped silently produces an empty list and no
        // warning.
        LastContractDiagnostics = FreezeDiagnostics(rejected);
        TraceFailedCandidateSelection(LastContractDiagnostics);
        return null;
    }

    /// <summary>
    /// Copies into a new array before wrapping it, so later additions to the working list do not
    /// show through the published collection. A null input gives an empty collection.
    /// </summary>
    private static IReadOnlyList<ScriptPlanContractDiagnostic> FreezeDiagnostics(
        IEnumerable<ScriptPlanContractDiagnostic> diagnostics)
    {
        return new ReadOnlyCollection<ScriptPlanContractDiagnostic>(
            (diagnostics ?? Enumerable.Empty<ScriptPlanContractDiagnostic>()).ToArray());
    }

    /// <summary>
    /// Used for exception-driven rejections. It stores the exception message, or null when no
    /// exception is given, and attaches no route resolution.
    /// </summary>
    private static void AddContractDiagnostic(
        ICollection<ScriptPlanContractDiagnostic> diagnostics,
        ScriptPlanContractDiagnosticCode code,
        Script script,
        Exception exception)
    {
        ScriptPlanContractDiagnostic diagnostic = new(
            code,
            script,
            exception?.Message,
            null);
        diagnostics.Add(diagnostic);
    }

    /// <summary>
    /// Used for rejections described by a composed message. It can carry the route resolution that
    /// explains a failed plan construction.
    /// </summary>
    private static void AddContractDiagnostic(
        ICollection<ScriptPlanContractDiagnostic> diagnostics,
        ScriptPlanContractDiagnosticCode code,
        Script script,
        string message,
        FlightPlanRouteResolution? routeResolution = null)
    {
        ScriptPlanContractDiagnostic diagnostic = new(
            code,
            script,
            message,
            routeResolution);
        diagnostics.Add(diagnostic);
    }

    /// <summary>
    /// Logs at information level and only when at least one candidate was rejected before the
    /// selected one succeeded. The selected script id is shown as "-" when the script is null.
    /// </summary>
    private static void TraceSuccessfulCandidateFallback(
        Script selectedScript,
        IReadOnlyList<ScriptPlanContractDiagnostic> diagnostics)
    {
        if (diagnostics is null || diagnostics.Count == 0)
            return;
        Trace.TraceInformation(FormatContractDiagnosticsLog(
            "STC script-plan candidate fallback: selected=" +
            $"{selectedScript?.ScriptId ?? "-"}" +
            $"; rejected={diagnostics.Count.ToString(CultureInfo.InvariantCulture)}; details=",
            diagnostics));
    }

    /// <summary>
    /// Logs at warning level after all candidates failed. When nothing was recorded it logs
    /// nothing.
    /// </summary>
    private static void TraceFailedCandidateSelection(
        IReadOnlyList<ScriptPlanContractDiagnostic> diagnostics)
    {
        if (diagnostics is null || diagnostics.Count == 0)
            return;
        Trace.TraceWarning(FormatContractDiagnosticsLog(
            "STC script-plan contract: no candidate produced a valid plan; rejected=" +
            $"{diagnostics.Count.ToString(CultureInfo.InvariantCulture)}; details=",
            diagnostics));
    }

    /// <summary>
    /// Joins the diagnostics with " | " after the prefix, writing a placeholder for null entries.
    /// Output longer than the limit is cut and ends with a marker. The marker is 36 characters, so
    /// 4060 characters of content are kept and the result is exactly 4096 characters long. Math.Max
    /// keeps the cut length from going negative if the limit were ever smaller than the marker.
    /// </summary>
    private static string FormatContractDiagnosticsLog(
        string prefix,
        IReadOnlyList<ScriptPlanContractDiagnostic> diagnostics)
    {
        string details = string.Join(
            " | ",
            diagnostics.Select(static diagnostic => diagnostic?.ToString() ?? "<unknown diagnostic>"));
        string complete = prefix + details;
        if (complete.Length <= MaxContractDiagnosticsLogLength)
            return complete;
        const string suffix = "... [additional diagnostics omitted]";
        int contentLength = Math.Max(0, MaxContractDiagnosticsLogLength - suffix.Length);
        return complete[..contentLength] + suffix;
    }

    /// <summary>
    /// Gates on ordinary-traffic eligibility of the current system and of both station systems,
    /// then passes work to BuildCore. On any failed gate it returns null, leaving
    /// LastRouteResolution null.
    /// </summary>
    public FlightPlan? Build(
        string flightIdentity,
        string? callsign,
        StarSystem currentSystem,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph = null,
        WorldRevision? worldRevision = null,
        FlightPlanRequirements requirements = FlightPlanRequirements.None,
        ResolvedScriptScenario? scenario = null)
    {
        LastRouteResolution = null;
        if (currentSystem is null
            || !TrafficEligibility.IsOrdinaryTrafficEligible(currentSystem)
            || departureStation?.System is null
            || destinationStation?.System is null
            || !TrafficEligibility.IsOrdinaryTrafficEligible(departureStation.System)
            || !TrafficEligibility.IsOrdinaryTrafficEligible(destinationStation.System))
            return null;
        // A non-positive Id64 is treated as unknown, so the traffic system identity then rests on
        // its name alone.
        long? currentSystemId = currentSystem.Id64 > 0 ? currentSystem.Id64 : null;
        FlightPlan? plan = BuildCore(
            flightIdentity,
            callsign,
            new NavigationSystemIdentity(currentSystemId, currentSystem.Name),
            departureStation,
            destinationStation,
            systemGraph,
            worldRevision,
            requirements,
            scenario,
            out FlightPlanRouteResolution diagnostic);
        LastRouteResolution = diagnostic;
        return plan;
    }

    /// <summary>
    /// A null scenario returns null without calling Build, so LastRouteResolution keeps whatever an
    /// earlier call left there. A non-null scenario forces BuildCore to reject plans whose computed
    /// route family differs from the scenario's.
    /// </summary>
    public FlightPlan? BuildFromScenario(
        string flightIdentity,
        string? callsign,
        StarSystem currentSystem,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        ResolvedScriptScenario? scenario,
        SystemNavigationGraph? systemGraph = null,
        WorldRevision? worldRevision = null,
        FlightPlanRequirements requirements = FlightPlanRequirements.None)
    {
        return scenario is null
            ? null
            : Build(flightIdentity, callsign, currentSystem, departureStation, destinationStation, systemGraph, worldRevision, requirements, scenario);
    }

    /// <summary>
    /// Variant taking a ready-made identity. It requires that identity to be known and a positive
    /// population instead of checking the traffic system's eligibility, while both station systems
    /// are still checked for eligibility. For example, a population of 0 or null returns null
    /// before any planning.
    /// </summary>
    public FlightPlan? Build(
        string flightIdentity,
        string? callsign,
        NavigationSystemIdentity trafficSystem,
        long? trafficSystemPopulation,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph = null,
        WorldRevision? worldRevision = null,
        FlightPlanRequirements requirements = FlightPlanRequirements.None,
        ResolvedScriptScenario? scenario = null)
    {
        LastRouteResolution = null;
        if (!trafficSystem.IsKnown
            || !trafficSystemPopulation.HasValue
            || trafficSystemPopulation.Value <= 0
            || departureStation?.System is null
            || destinationStation?.System is null
            || !TrafficEligibility.IsOrdinaryTrafficEligible(departureStation.System)
            || !TrafficEligibility.IsOrdinaryTrafficEligible(destinationStation.System))
            return null;
        FlightPlan? plan = BuildCore(
            flightIdentity,
            callsign,
            trafficSystem,
            departureStation,
            destinationStation,
            systemGraph,
            worldRevision,
            requirements,
            scenario,
            out FlightPlanRouteResolution diagnostic);
        LastRouteResolution = diagnostic;
        return plan;
    }

    /// <summary>
    /// Builds the legs for one route family and turns them into a FlightPlan. Each failure path
    /// returns null, and routeResolution explains the route-specific failures. The ref flag
    /// approximate collects every fallback taken by the helpers and later marks the plan's quality.
    /// </summary>
    private static FlightPlan? BuildCore(
        string flightIdentity,
        string? callsign,
        NavigationSystemIdentity trafficSystem,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph,
        WorldRevision? suppliedWorldRevision,
        FlightPlanRequirements requirements,
        ResolvedScriptScenario? scenario,
        out FlightPlanRouteResolution routeResolution)
    {
        routeResolution = null;
        // A blank flight identity or a missing station ends the build before any route resolution
        // is created.
        if (string.IsNullOrWhiteSpace(flightIdentity) || departureStation is null || destinationStation is null)
            return null;
        // The world revision ties together the graph, the route bundles and the generated ids.
        // Without one matching the traffic system no plan is built.
        WorldRevision? worldRevision = ResolveWorldRevision(
                trafficSystem,
                departureStation,
                destinationStation,
                systemGraph,
                suppliedWorldRevision);
        if (worldRevision is null)
            return null;

        NavigationSystemIdentity departureSystem = GetSystemIdentity(departureStation);
        NavigationSystemIdentity destinationSystem = GetSystemIdentity(destinationStation);
        // A station counts as local when its system identity equals the traffic system. For
        // example, a departure inside the traffic system and a destination elsewhere give
        // LocalToRemote.
        bool localDeparture = departureSystem == trafficSystem;
        bool localDestination = destinationSystem == trafficSystem;
        FlightRouteFamily family = GetRouteFamily(localDeparture, localDestination);
        // A scenario built for another family is rejected here, before any route resolution
        // exists, so routeResolution is still null.
        if (scenario is not null && scenario.RouteFamily != family)
            return null;
        // Plans built without a scenario carry a fixed legacy signature.
        string scenarioSignature = scenario?.ScenarioSignature ?? "legacy-route-v1";
        bool approximate = false;
        // The default resolution says no graph route was needed. Only the graph-route helpers and
        // the two boundary-failure paths replace it.
        routeResolution = FlightPlanRouteResolution.Create(
            family,
            FlightPlanRouteResolutionReason.NotRequired,
            false,
            trafficSystem,
            worldRevision,
            systemGraph,
            departureStation,
            destinationStation);
        List<FlightPlanLeg> legs = new();
        // RemoteToRemote traffic only passes through the system, so its plan is a single Outbound
        // leg holding just the SystemArrival waypoint. AddLeg accepts that one-point leg as a
        // special case.
        if (family == FlightRouteFamily.RemoteToRemote)
        {
            FlightPlanWaypoint? transit = CreateSystemFix(trafficSystem, FlightPlanWaypointRole.SystemArrival, trafficSystem, systemGraph, worldRevision, ref approximate);
            if (transit is null)
            {
                routeResolution = FlightPlanRouteResolution.Create(
                    family,
                    FlightPlanRouteResolutionReason.SystemArrivalBoundaryUnavailable,
                    false,
                    trafficSystem,
                    worldRevision,
                    systemGraph,
                    departureStation,
                    destinationStation);
                return null;
            }
            AddLeg(legs, family, FlightPlanLegKind.Outbound, FlightPlanPhase.Departure, new[] { transit }, ref approximate);
        }
        else
        {
            FlightPlanWaypoint? originPort = localDeparture
                ? CreatePortWaypoint(departureStation, worldRevision, ref approximate)
                : CreateSystemFix(departureSystem, FlightPlanWaypointRole.PortWaypoint, trafficSystem, systemGraph, worldRevision, ref approximate);
            // For a local departure the departure waypoint is the origin port itself. The
            // PortDeparture leg therefore runs from the port to the same point, with distance 0
            // when the point has a position, or null distance when it has none.
            FlightPlanWaypoint? departureFix = localDeparture ? originPort : null;
            FlightPlanWaypoint? arrivalFix = CreateSystemFix(trafficSystem, FlightPlanWaypointRole.SystemArrival, trafficSystem, systemGraph, worldRevision, ref approximate);
            if (localDeparture && localDestination)
            {
                // LocalToLocal needs a directed graph leg from the departure host body to the
                // destination host body. When none is usable, routeResolution already holds the
                // reason and the build fails.
                IReadOnlyList<NavigationLeg>? graphRoute = TryCreateInterBodyRoute(
                    departureStation,
                    destinationStation,
                    systemGraph,
                    trafficSystem,
                    worldRevision,
                    out routeResolution);
                if (graphRoute is null)
                    return null;
                // The emergency-response allowance is requested only for the first leg of the
                // plan, which is why each call site also checks that legs is still empty.
                AddLeg(legs, family, FlightPlanLegKind.PortDeparture, FlightPlanPhase.Departure, new[] { originPort!, departureFix! }, ref approximate, includeEmergencyResponse: requirements.HasFlag(FlightPlanRequirements.EmergencyPriority) && legs.Count == 0);
                // Graph legs continue from the departure waypoint, and the destination legs then
                // start at whichever waypoint the inter-body route ended on.
                FlightPlanWaypoint previous = AddInterBodyRoute(legs, family, graphRoute, systemGraph, departureFix!, ref approximate, requirements.HasFlag(FlightPlanRequirements.EmergencyPriority));
                AddDestinationRoute(legs, family, previous, destinationStation, worldRevision, ref approximate);
            }
            else if (localDeparture)
            {
                FlightPlanWaypoint? gate = CreateSystemFix(destinationSystem, FlightPlanWaypointRole.SystemArrival, trafficSystem, systemGraph, worldRevision, ref approximate);
                // LocalToRemote ends after leaving the port. An Outbound leg is added only when a
                // gate waypoint exists.
                AddLeg(legs, family, FlightPlanLegKind.PortDeparture, FlightPlanPhase.Departure, new[] { originPort!, departureFix! }, ref approximate, includeEmergencyResponse: requirements.HasFlag(FlightPlanRequirements.EmergencyPriority) && legs.Count == 0);
                if (gate is not null)
                    AddLeg(legs, family, FlightPlanLegKind.Outbound, FlightPlanPhase.Departure, new[] { departureFix!, gate }, ref approximate);
            }
            else
            {
                // RemoteToLocal traffic must enter through the exact SystemArrival waypoint.
                // Without it the reason is recorded and the build fails.
                if (arrivalFix is null)
                {
                    routeResolution = FlightPlanRouteResolution.Create(
                        family,
                        FlightPlanRouteResolutionReason.SystemArrivalBoundaryUnavailable,
                        false,
                        trafficSystem,
                        worldRevision,
                        systemGraph,
                        departureStation,
                        destinationStation);
                    return null;
                }
                if (originPort is not null)
                    AddLeg(legs, family, FlightPlanLegKind.SystemArrival, FlightPlanPhase.Arrival, new[] { originPort, arrivalFix }, ref approximate, includeEmergencyResponse: requirements.HasFlag(FlightPlanRequirements.EmergencyPriority) && legs.Count == 0);
                // Here the graph route starts from the arrival waypoint's anchor body, and the
                // departure station's route bundle is not required.
                IReadOnlyList<NavigationLeg>? graphRoute = TryCreateArrivalInterBodyRoute(
                    arrivalFix,
                    departureStation,
                    destinationStation,
                    systemGraph,
                    trafficSystem,
                    worldRevision,
                    out routeResolution);
                if (graphRoute is null)
                    return null;
                // Inter-body legs of an arriving flight never request emergency-response time.
                FlightPlanWaypoint previous = AddInterBodyRoute(legs, family, graphRoute, systemGraph, arrivalFix, ref approximate, false);
                AddDestinationRoute(legs, family, previous, destinationStation, worldRevision, ref approximate);
            }
        }
        // A plan needs at least one leg. AddLeg skips legs with fewer than two waypoints, so a
        // route made only of skipped legs ends here.
        if (legs.Count == 0)
            return null;

        // Plan quality is the bitwise union of leg qualities. ApproximateGeometry is added when
        // any helper fell back, for example to a port waypoint without position.
        NavigationDataQuality quality = NavigationDataQuality.None;
        foreach (FlightPlanLeg leg in legs)
            quality |= leg.Quality;
        if (approximate)
            quality |= NavigationDataQuality.ApproximateGeometry;
        IReadOnlyList<FlightPlanMilestone> milestones = FlightPlan.CreateMilestones(legs);
        return new FlightPlan(
            flightIdentity,
            callsign,
            trafficSystem,
            departureSystem,
            destinationSystem,
            GetPortIdentity(departureStation),
            GetPortIdentity(destinationStation),
            worldRevision,
            family,
            scenarioSignature,
            legs,
            milestones,
            FlightPlanPhase.PreDeparture,
            requirements,
            quality,
            approximate,
            SupercruiseDurationModel.Default.CalibrationProfileVersion,
            SupercruiseDurationModel.Default.AssumptionVersion,
            routeResolution,
            destinationStation.IsPlanetary);
    }

    /// <summary>
    /// Appends the arrival legs toward the destination: a SystemArrival leg from the given waypoint
    /// to the destination port, when one is given, then a port-to-port PortApproach leg. The route
    /// bundle goes to the timing model only when it matches the station's port and the revision.
    /// </summary>
    private static void AddDestinationRoute(
        List<FlightPlanLeg> legs,
        FlightRouteFamily family,
        FlightPlanWaypoint? arrivalFix,
        StationTraffic destinationStation,
        WorldRevision worldRevision,
        ref bool usedFallback)
    {
        FlightPlanWaypoint destinationPort = CreatePortWaypoint(destinationStation, worldRevision, ref usedFallback);
        PortRouteBundle? route = HasMatchingRouteBundle(destinationStation, worldRevision) ? destinationStation.RouteBundle : null;
        if (arrivalFix is not null)
            AddLeg(legs, family, FlightPlanLegKind.SystemArrival, FlightPlanPhase.Arrival, new[] { arrivalFix, destinationPort }, ref usedFallback);
        AddLeg(
            legs,
            family,
            FlightPlanLegKind.PortApproach,
            destinationStation.IsPlanetary ? FlightPlanPhase.TouristBeacon : FlightPlanPhase.Docking,
            new[] { destinationPort, destinationPort },
            ref usedFallback,
            routeBundle: route,
            // A planetary approach still counts as route completion, but never
            // receives request-to-dock time.
            includeDocking: !destinationStation.IsPlanetary);
    }

    /// <summary>
    /// LocalToLocal case: the origin body is the departure route bundle's host body, and the
    /// departure bundle is mandatory.
    /// </summary>
    private static IReadOnlyList<NavigationLeg>? TryCreateInterBodyRoute(
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph,
        NavigationSystemIdentity trafficSystem,
        WorldRevision worldRevision,
        out FlightPlanRouteResolution diagnostic)
    {
        return TryCreateDirectedInterBodyRoute(
            FlightRouteFamily.LocalToLocal,
            departureStation?.RouteBundle?.HostBodyIdentity,
            departureStation,
            destinationStation,
            systemGraph,
            trafficSystem,
            worldRevision,
            requireDepartureRouteBundle: true,
            FlightPlanRouteResolutionReason.DepartureHostBodyMissing,
            out diagnostic);
    }

    /// <summary>
    /// RemoteToLocal case: the origin body is the arrival waypoint's anchor body, and no departure
    /// bundle is checked.
    /// </summary>
    private static IReadOnlyList<NavigationLeg>? TryCreateArrivalInterBodyRoute(
        FlightPlanWaypoint arrivalFix,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph,
        NavigationSystemIdentity trafficSystem,
        WorldRevision worldRevision,
        out FlightPlanRouteResolution diagnostic)
    {
        return TryCreateDirectedInterBodyRoute(
            FlightRouteFamily.RemoteToLocal,
            arrivalFix?.AnchorBodyIdentity,
            departureStation,
            destinationStation,
            systemGraph,
            trafficSystem,
            worldRevision,
            requireDepartureRouteBundle: false,
            FlightPlanRouteResolutionReason.ArrivalAnchorBodyMissing,
            out diagnostic);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing one decides the reason reported in the
    /// diagnostic: graph presence, operational state, system, revision, bundle presence, host
    /// bodies, bundle revisions and port matches. Only then is a directed graph leg looked up.
    /// Success returns a one-element route.
    /// </summary>
    private static IReadOnlyList<NavigationLeg>? TryCreateDirectedInterBodyRoute(
        FlightRouteFamily routeFamily,
        NavigationBodyIdentity? originBodyIdentity,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph,
        NavigationSystemIdentity trafficSystem,
        WorldRevision worldRevision,
        bool requireDepartureRouteBundle,
        FlightPlanRouteResolutionReason missingOriginReason,
        out FlightPlanRouteResolution diagnostic)
    {
        if (systemGraph is null)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.GraphMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (!systemGraph.IsOperational)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.GraphNotOperational, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (systemGraph.SystemIdentity != trafficSystem)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.GraphSystemMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (systemGraph.WorldRevision != worldRevision)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.GraphRevisionMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (requireDepartureRouteBundle)
        {
            if (departureStation?.RouteBundle is null)
            {
                diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DepartureRouteBundleMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
                return null;
            }
        }
        if (destinationStation?.RouteBundle is null)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DestinationRouteBundleMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (requireDepartureRouteBundle)
        {
            if (!departureStation.RouteBundle.HostBodyIdentity.HasValue)
            {
                diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DepartureHostBodyMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
                return null;
            }
        }
        // An origin body that is absent or has an unknown identity is reported with the reason
        // supplied by the caller, so each family names its own missing origin.
        if (!originBodyIdentity.HasValue || !originBodyIdentity.Value.IsKnown)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, missingOriginReason, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (!destinationStation.RouteBundle.HostBodyIdentity.HasValue)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DestinationHostBodyMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (requireDepartureRouteBundle && departureStation.RouteBundle.WorldRevision != worldRevision)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DepartureRouteBundleRevisionMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (destinationStation.RouteBundle.WorldRevision != worldRevision)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DestinationRouteBundleRevisionMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (requireDepartureRouteBundle && !HasMatchingRouteBundle(departureStation, worldRevision))
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DepartureRouteBundlePortMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        if (!HasMatchingRouteBundle(destinationStation, worldRevision))
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DestinationRouteBundlePortMismatch, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        // The destination host body's HasValue was already checked above, so reading Value here
        // cannot fail.
        NavigationBodyIdentity destinationBody = destinationStation.RouteBundle.HostBodyIdentity!.Value;
        // The match is directional: a leg stored only from destination to origin is not used. When
        // several legs match, the first in the graph's order wins, and legs without waypoints are
        // ignored.
        NavigationLeg? leg = systemGraph.Legs.FirstOrDefault(candidate =>
            candidate.FromBodyIdentity == originBodyIdentity!.Value
            && candidate.ToBodyIdentity == destinationBody
            && candidate.Waypoints is not null);
        if (leg is null)
        {
            diagnostic = FlightPlanRouteResolution.Create(routeFamily, FlightPlanRouteResolutionReason.DirectedGraphLegMissing, true, trafficSystem, worldRevision, systemGraph, departureStation, destinationStation);
            return null;
        }
        // The final argument is the leg's waypoint count plus one. For example, a leg with three
        // waypoints passes 4.
        diagnostic = FlightPlanRouteResolution.Create(
            routeFamily,
            FlightPlanRouteResolutionReason.GraphRouteSelected,
            true,
            trafficSystem,
            worldRevision,
            systemGraph,
            departureStation,
            destinationStation,
            leg,
            leg.Waypoints!.Count + 1);
        return new[] { leg };
    }

    /// <summary>
    /// Turns graph legs into plan legs. An entry leg joins originEntry to the first leg's start,
    /// and InterBodyTransit legs follow. For a leg A to B with waypoints w1 and w2 and a gate
    /// anchored at A, the result is entry [origin, gate] and transit [gate, w1, w2]. With the gate
    /// anchored at B, it is entry [origin, w1] and transit [w1, w2, gate]. Returns the last
    /// waypoint reached.
    /// </summary>
    private static FlightPlanWaypoint AddInterBodyRoute(
        List<FlightPlanLeg> legs,
        FlightRouteFamily family,
        IReadOnlyList<NavigationLeg> graphRoute,
        SystemNavigationGraph? systemGraph,
        FlightPlanWaypoint originEntry,
        ref bool usedFallback,
        bool includeEmergencyResponse)
    {
        // At most one Main Star Transit waypoint is considered for the whole route. It is null
        // when the graph has none anchored at a route body.
        NavigationWaypoint? centralGate = FindSelectedMainStarTransitWaypoint(systemGraph, graphRoute);
        FlightPlanWaypoint? centralWaypoint = centralGate is null ? null : CreateSystemWaypoint(centralGate);
        bool insertedCentralGate = false;
        FlightPlanWaypoint previous = originEntry;
        bool first = true;
        for (int index = 0; index < graphRoute.Count; index++)
        {
            NavigationLeg leg = graphRoute[index];
            bool last = index == graphRoute.Count - 1;
            FlightPlanWaypoint[] legWaypoints = (leg.Waypoints ?? Array.Empty<NavigationWaypoint>())
                .Select(CreateSystemWaypoint)
                .ToArray();
            // A leg without waypoints is skipped entirely. first stays true, so the entry leg
            // attaches to the next non-empty leg.
            if (legWaypoints.Length == 0)
                continue;
            // Insert a selected Main Star Transit waypoint exactly once, adjacent
            // to the matching body-leg endpoint.
            bool outgoing = centralWaypoint is not null && leg.FromBodyIdentity == centralWaypoint.AnchorBodyIdentity!.Value;
            bool incoming = centralWaypoint is not null && leg.ToBodyIdentity == centralWaypoint.AnchorBodyIdentity!.Value;
            FlightPlanWaypoint legStart = outgoing ? centralWaypoint! : legWaypoints[0];
            if (first)
            {
                AddLeg(
                    legs,
                    family,
                    family == FlightRouteFamily.RemoteToLocal ? FlightPlanLegKind.SystemArrival : FlightPlanLegKind.Outbound,
                    family == FlightRouteFamily.RemoteToLocal ? FlightPlanPhase.Arrival : FlightPlanPhase.Departure,
                    new[] { previous, legStart },
                    ref usedFallback,
                    includeEmergencyResponse: includeEmergencyResponse && legs.Count == 0);
            }
            List<FlightPlanWaypoint> transitWaypoints = new(legWaypoints.Length + 2);
            // Later legs start from the previous end point so consecutive transit legs share a
            // waypoint and the chain has no gap.
            if (!first)
                transitWaypoints.Add(previous);
            if (outgoing && !insertedCentralGate)
            {
                transitWaypoints.Add(centralWaypoint!);
                insertedCentralGate = true;
            }
            transitWaypoints.AddRange(legWaypoints);
            if (incoming && last && !insertedCentralGate)
            {
                transitWaypoints.Add(centralWaypoint!);
                insertedCentralGate = true;
            }
            // A single point occurs only on the first leg when it has one waypoint and no gate is
            // inserted. The entry leg already ends there, so no transit leg is added and that
            // point becomes the continuation.
            if (transitWaypoints.Count >= 2)
            {
                AddLeg(legs, family, FlightPlanLegKind.InterBodyTransit, FlightPlanPhase.Enroute, transitWaypoints, ref usedFallback);
                previous = transitWaypoints[^1];
            }
            else
                previous = transitWaypoints[0];
            first = false;
        }
        return previous;
    }

    /// <summary>
    /// Gathers both endpoint bodies of every selected leg and returns a MainStarTransit waypoint
    /// anchored at any of them. Ordering by ordinal Id makes the choice independent of the graph's
    /// enumeration order. The result is null for a missing graph or an empty route.
    /// </summary>
    private static NavigationWaypoint? FindSelectedMainStarTransitWaypoint(
        SystemNavigationGraph? systemGraph,
        IReadOnlyList<NavigationLeg> graphRoute)
    {
        if (systemGraph is null || graphRoute is null || graphRoute.Count == 0)
            return null;
        HashSet<NavigationBodyIdentity> selectedBodies = new();
        foreach (NavigationLeg leg in graphRoute)
        {
            selectedBodies.Add(leg.FromBodyIdentity);
            selectedBodies.Add(leg.ToBodyIdentity);
        }
        // A selected central gate may be anchored at either body of the route.
        return systemGraph
            .GetWaypoints(NavigationWaypointRole.MainStarTransit)
            .Where(waypoint => waypoint.AnchorBodyIdentity is { } anchor && selectedBodies.Contains(anchor))
            .OrderBy(static waypoint => waypoint.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// True only when the station has a route bundle of the same revision, the station is a port
    /// and not a system endpoint, and the bundle's port identity equals the station's.
    /// </summary>
    private static bool HasMatchingRouteBundle(StationTraffic station, WorldRevision worldRevision)
    {
        NavigationPortIdentity? expected = GetPortIdentity(station);
        return station?.RouteBundle is not null
            && station.RouteBundle.WorldRevision == worldRevision
            && expected is not null
            && station.RouteBundle.PortIdentity == expected.Value;
    }

    /// <summary>
    /// Appends one leg with a positional index and a content-derived id such as "leg-0-" followed
    /// by the hash of family, kind and waypoint ids. Null waypoints are dropped. A leg with fewer
    /// than two points is not added and marks the fallback flag, except the one-point
    /// RemoteToRemote SystemArrival boundary. Its distance is then 0, because CalculateDistance
    /// sums no segments.
    /// </summary>
    private static void AddLeg(List<FlightPlanLeg> legs, FlightRouteFamily family, FlightPlanLegKind kind, FlightPlanPhase phase, IEnumerable<FlightPlanWaypoint> waypoints, ref bool usedFallback, PortRouteBundle? routeBundle = null, bool includeEmergencyResponse = false, bool includeDocking = false)
    {
        FlightPlanWaypoint[] points = (waypoints ?? Enumerable.Empty<FlightPlanWaypoint>()).Where(point => point is not null).ToArray();
        bool remoteArrivalBoundary = family == FlightRouteFamily.RemoteToRemote
            && kind == FlightPlanLegKind.Outbound
            && phase == FlightPlanPhase.Departure
            && points.Length == 1
            && points[0].Role == FlightPlanWaypointRole.SystemArrival;
        if (points.Length < 2 && !remoteArrivalBoundary)
        {
            usedFallback = true;
            return;
        }
        NavigationDataQuality quality = NavigationDataQuality.None;
        foreach (FlightPlanWaypoint point in points)
            quality |= point.Quality;
        // Without a complete distance the leg is flagged MissingPosition and ApproximateGeometry,
        // and the timing model receives a null distance.
        double? distance = CalculateDistance(points);
        if (!distance.HasValue)
            quality |= NavigationDataQuality.MissingPosition | NavigationDataQuality.ApproximateGeometry;
        FlightTimingEstimate timing = SupercruiseDurationModel.Default.Estimate(distance, kind, phase, routeBundle, includeEmergencyResponse, includeDocking);
        int index = legs.Count;
        string id = $"leg-{index.ToString(CultureInfo.InvariantCulture)}-{WorldRevisionSeed.ComputeHashHex(WorldRevisionSeed.BuildMaterial("flight-leg-v1", family.ToString(), kind.ToString(), string.Join("/", points.Select(static point => point.Id))))}";
        legs.Add(new FlightPlanLeg(id, index, kind, phase, points, distance, timing.PlannedDuration, timing.DurationUncertainty, quality));
    }

    /// <summary>
    /// Sums straight-line segment lengths between consecutive waypoints. Any waypoint without a
    /// position makes the whole distance null, as does an infinite or NaN total. Zero or one
    /// waypoint gives 0.
    /// </summary>
    private static double? CalculateDistance(IReadOnlyList<FlightPlanWaypoint> waypoints)
    {
        double total = 0;
        for (int index = 1; index < waypoints.Count; index++)
        {
            if (waypoints[index - 1].Position is not NavigationPosition start
                || waypoints[index].Position is not NavigationPosition end)
                return null;
            total += start.DistanceTo(end);
        }
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>
    /// Prefers the matching route bundle's PortWaypoint point, which keeps its position and
    /// quality. Otherwise it builds a positionless best-effort waypoint and always sets the
    /// fallback flag.
    /// </summary>
    private static FlightPlanWaypoint CreatePortWaypoint(StationTraffic station, WorldRevision worldRevision, ref bool usedFallback)
    {
        PortRoutePoint? shared = HasMatchingRouteBundle(station, worldRevision)
            ? station.RouteBundle!.FindPoint(PortRoutePointRole.PortWaypoint)
            : null;
        if (shared is not null)
        {
            return new FlightPlanWaypoint(
                shared.Id,
                shared.Name,
                FlightPlanWaypointRole.PortWaypoint,
                shared.Position,
                shared.Quality,
                shared.PortIdentity,
                shared.HostBodyIdentity,
                null,
                null,
                null,
                PortRoutePointRole.PortWaypoint,
                shared.NamingProfile,
                null,
                "port-route-bundle",
                null);
        }
        // The fallback label comes from the first entry of the station's waypoint codes, when
        // there is one.
        int index = 0;
        string? code = station.Waypoints is not null && index < station.Waypoints.Length ? station.Waypoints[index] : null;
        NavigationPortIdentity portIdentity = GetPortIdentity(station) ?? new NavigationPortIdentity(null, station.Name);
        // The hashed id keys on the station id, then the name, then a fixed placeholder. Together
        // with the revision id this keeps the id stable for the same port and revision.
        string portKey = portIdentity.StationId?.ToString(CultureInfo.InvariantCulture) ?? portIdentity.Name ?? "unknown-port";
        string id = "port-point-fallback-" + WorldRevisionSeed.ComputeHashHex(
            WorldRevisionSeed.BuildMaterial(
                "flight-port-point-v1",
                worldRevision.RevisionId,
                portKey,
                FlightPlanWaypointRole.PortWaypoint.ToString()));
        // The naming profile comes from the route bundle's revision first, then the station's
        // revision, and Legacy applies when neither has one.
        WaypointNamingProfile profile = station.RouteBundle?.WorldRevision?.NamingProfile
            ?? station.WorldRevision?.NamingProfile
            ?? WaypointNamingProfile.Legacy;
        // A missing code receives a deterministic identifier when versioned
        // naming is enabled.
        if (string.IsNullOrWhiteSpace(code) && profile != WaypointNamingProfile.Legacy)
        {
            WaypointIdentifier identifier = WaypointNaming.CreateIdentifier(
                worldRevision,
                WorldRevisionSeed.BuildMaterial(
                    "flight-port-waypoint-fallback-v2",
                    worldRevision.RevisionId,
                    portKey,
                    FlightPlanWaypointRole.PortWaypoint.ToString()));
            code = identifier.Code;
            profile = identifier.Profile;
        }
        usedFallback = true;
        // Without any code the display name falls back to the role name "PortWaypoint".
        return new FlightPlanWaypoint(id, string.IsNullOrWhiteSpace(code) ? FlightPlanWaypointRole.PortWaypoint.ToString() : code, FlightPlanWaypointRole.PortWaypoint, null, NavigationDataQuality.MissingPosition | NavigationDataQuality.ApproximateGeometry | NavigationDataQuality.BestEffort, portIdentity, null, null, null, null, PortRoutePointRole.PortWaypoint, profile, null, "port-route-fallback", null);
    }

    /// <summary>
    /// Only returns waypoints of the traffic system, taken from a graph that is operational,
    /// belongs to that system and has the same revision. SystemArrival uses the graph's exact
    /// arrival lookup, while other roles take the first graph waypoint of the mapped role.
    /// </summary>
    private static FlightPlanWaypoint? CreateSystemFix(NavigationSystemIdentity systemIdentity, FlightPlanWaypointRole role, NavigationSystemIdentity trafficSystem, SystemNavigationGraph? systemGraph, WorldRevision worldRevision, ref bool usedFallback)
    {
        NavigationWaypointRole navigationRole = ToNavigationRole(role);
        if (systemIdentity != trafficSystem)
            return null;
        if (systemGraph is not null && systemGraph.IsOperational && systemGraph.SystemIdentity == trafficSystem && systemGraph.WorldRevision == worldRevision)
        {
            NavigationWaypoint? exact = navigationRole == NavigationWaypointRole.SystemArrival
                ? systemGraph.FindExactSystemArrivalWaypoint()
                : systemGraph.GetWaypoints(navigationRole).FirstOrDefault();
            if (exact is not null)
                return CreateSystemWaypoint(exact);
        }
        // A cold empty graph, mismatched graph, or missing exact arrival
        // boundary is a structural miss; no system point is fabricated.
        return null;
    }

    /// <summary>
    /// Copies the graph waypoint's geometry, body anchors and naming into a plan waypoint. It
    /// carries no port identity and is tagged as sourced from the system navigation graph.
    /// </summary>
    private static FlightPlanWaypoint CreateSystemWaypoint(NavigationWaypoint waypoint)
    {
        return new FlightPlanWaypoint(waypoint.Id, waypoint.Name, ToFlightRole(waypoint.Role), waypoint.Position, waypoint.Quality, null, waypoint.AnchorBodyIdentity, waypoint.FromBodyIdentity, waypoint.ToBodyIdentity, waypoint.Role, null, waypoint.NamingProfile, waypoint.RouteFraction, "system-navigation-graph", waypoint.BigSlotOrdinal);
    }

    /// <summary>
    /// Maps the two locality flags onto the four route families. Both true falls to the default
    /// arm, LocalToLocal.
    /// </summary>
    private static FlightRouteFamily GetRouteFamily(bool localDeparture, bool localDestination) => (localDeparture, localDestination) switch
    {
        (false, false) => FlightRouteFamily.RemoteToRemote,
        (false, true) => FlightRouteFamily.RemoteToLocal,
        (true, false) => FlightRouteFamily.LocalToRemote,
        _ => FlightRouteFamily.LocalToLocal
    };

    /// <summary>
    /// A non-positive or missing Id64 becomes an unknown id, leaving the system identified by name.
    /// Two stations are then compared by name alone.
    /// </summary>
    private static NavigationSystemIdentity GetSystemIdentity(StationTraffic station) => new(station.System?.Id64 > 0 ? station.System.Id64 : null, station.System?.Name);


    /// <summary>
    /// System endpoints have no port identity. A known stored identity is used as is; otherwise one
    /// is built from a positive station id, or null, and the traffic name.
    /// </summary>
    private static NavigationPortIdentity? GetPortIdentity(StationTraffic station)
    {
        if (station is null || station.IsSystemEndpoint)
            return null;
        if (station.PortIdentity.IsKnown)
            return station.PortIdentity;
        return new NavigationPortIdentity(station.Station?.Id > 0 ? station.Station.Id : null, station.Name);
    }
    /// <summary>
    /// Takes the first available revision in this order: supplied, graph, departure, destination,
    /// departure bundle, destination bundle. A found revision belonging to another system yields
    /// null rather than falling through to later sources. Without any revision, a known system gets
    /// a fixed synthetic one.
    /// </summary>
    private static WorldRevision? ResolveWorldRevision(
        NavigationSystemIdentity trafficSystem,
        StationTraffic departureStation,
        StationTraffic destinationStation,
        SystemNavigationGraph? systemGraph,
        WorldRevision? suppliedWorldRevision)
    {
        WorldRevision? revision = suppliedWorldRevision
            ?? systemGraph?.WorldRevision
            ?? departureStation.WorldRevision
            ?? destinationStation.WorldRevision
            ?? departureStation.RouteBundle?.WorldRevision
            ?? destinationStation.RouteBundle?.WorldRevision;
        if (revision is not null)
            return revision.SystemIdentity == trafficSystem ? revision : null;
        if (!trafficSystem.IsKnown)
            return null;
        // Do not consult the current clock: identical sources and arguments must
        // produce an equivalent material and revision.
        return new WorldRevision(
            trafficSystem,
            NavigationSourceFingerprint.Empty,
            new NavigationEpochMetadata(NavigationEpochMetadata.FallbackUtc, true, "fixed-fallback", null),
            "stc-navigation-v2",
            null,
            0,
            0);
    }

    /// <summary>
    /// Roles without an explicit arm map to TransitMidpoint.
    /// </summary>
    private static FlightPlanWaypointRole ToFlightRole(NavigationWaypointRole role) => role switch
    {
        NavigationWaypointRole.SystemArrival => FlightPlanWaypointRole.SystemArrival,
        NavigationWaypointRole.PortWaypoint => FlightPlanWaypointRole.PortWaypoint,
        NavigationWaypointRole.DepartureGate => FlightPlanWaypointRole.DepartureGate,
        NavigationWaypointRole.ArrivalGate => FlightPlanWaypointRole.ArrivalGate,
        NavigationWaypointRole.MainStarTransit => FlightPlanWaypointRole.MainStarTransit,
        _ => FlightPlanWaypointRole.TransitMidpoint
    };

    /// <summary>
    /// Roles other than the three listed map to MainStarTransit, so CreateSystemFix then looks up
    /// Main Star Transit waypoints for them.
    /// </summary>
    private static NavigationWaypointRole ToNavigationRole(FlightPlanWaypointRole role) => role switch
    {
        FlightPlanWaypointRole.SystemArrival => NavigationWaypointRole.SystemArrival,
        FlightPlanWaypointRole.PortWaypoint => NavigationWaypointRole.PortWaypoint,
        FlightPlanWaypointRole.MainStarTransit => NavigationWaypointRole.MainStarTransit,
        _ => NavigationWaypointRole.MainStarTransit
    };
}
