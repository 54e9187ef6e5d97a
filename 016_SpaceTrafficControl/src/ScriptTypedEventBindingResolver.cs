/*
 * Binds each typed event on a selected script path to a route target on a flight plan. Bind walks
 * the executable elements in step with the resolved scenario steps, pairing element i with step i,
 * and passes each typed event to ResolveTarget. ResolveTarget picks a target by kind: inspections
 * get none, holds reuse the location of the latest travel event, port-waypoint events resolve to
 * the single PortWaypoint in the plan's selected corridor, and destination events resolve to the
 * final endpoint checked by GetFinalEndpoint. The only state carried from one event to the next is
 * that latest travel location, so element order matters. The finished bindings may hold at most
 * one destination and must pass the shared order-and-uniqueness check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl;

internal static class ScriptTypedEventBindingResolver
{
    internal static IReadOnlyList<BoundScriptTypedEvent> Bind(
        PlanScenarioIdentity identity,
        FlightPlan plan,
        ResolvedScriptScenario scenario,
        IEnumerable<ScriptElement> executableElements)
    {
        if (identity is null)
            throw new ArgumentNullException(nameof(identity));
        if (scenario is null)
            throw new ArgumentNullException(nameof(scenario));
        // A null element sequence yields no bindings rather than an error, unlike a null identity
        // or scenario.
        if (executableElements is null)
            return [];

        var elements = executableElements.ToArray();
        // Steps and elements are matched by position, so a length mismatch would pair a typed
        // event with the wrong step descriptor.
        if (elements.Length != scenario.Steps.Count)
            throw new ArgumentException(
                "The selected executable path must contain one element for every resolved scenario step.",
                nameof(executableElements));
        // The plan is checked only after this early return, so a path without typed events binds
        // to nothing even when plan is null.
        if (!elements.Any(static element => element is ScriptTypedEvent))
            return [];
        if (plan is null)
            throw new ArgumentNullException(nameof(plan));

        // The corridor is indexed once and reused by every port-waypoint lookup in the loop.
        var corridor = ScenarioContractValidation.IndexSelectedCorridor(plan);
        var bindings = new List<BoundScriptTypedEvent>();
        // Location of the most recent Travel event bound so far; it stays null until one is bound,
        // which makes any earlier Hold fail in ResolveTarget.
        ScenarioWaypointLocation? currentLocation = null;

        for (var index = 0; index < elements.Length; index++)
        {
            if (elements[index] is not ScriptTypedEvent typedEvent)
                continue;

            var descriptor = scenario.Steps[index];
            // The final endpoint is validated whenever IsDestination is set, whatever the event's
            // kind, so a destination marker on a plan without a canonical final PortWaypoint
            // throws here even for kinds that ignore the target.
            var destination = typedEvent.IsDestination
                ? GetFinalEndpoint(plan)
                : (ScenarioWaypointLocation?)null;

            var (targetKind, portWaypointIndex, resolvedLocation) = ResolveTarget(
                typedEvent,
                plan,
                corridor,
                destination,
                currentLocation);

            bindings.Add(new BoundScriptTypedEvent(
                identity,
                descriptor,
                typedEvent,
                targetKind,
                portWaypointIndex,
                resolvedLocation));

            // Only Travel events move the current location, so a hold placed after two travel
            // events binds to the second travel's target.
            if (typedEvent.Kind == ScriptTypedEventKind.Travel)
                currentLocation = resolvedLocation;
        }

        // Checked after the loop, when every event is already resolved; two destination markers
        // fail even if both resolve to the same endpoint.
        if (bindings.Count(static binding => binding.TypedEvent.IsDestination) > 1)
            throw new ArgumentException(
                "A selected script path may contain only one travel destination marker.",
                nameof(executableElements));

        // Each binding's (Order, StepId) pair is passed to the shared ordering and uniqueness
        // check.
        ScenarioContractValidation.ValidateOrderedUnique(
            bindings.Select(static binding => (binding.Order, binding.StepId)),
            "typed events");
        return bindings.AsReadOnly();
    }

    private static (
        ScriptTypedEventTargetKind TargetKind,
        int? PortWaypointIndex,
        ScenarioWaypointLocation? ResolvedLocation)
        ResolveTarget(
            ScriptTypedEvent typedEvent,
            FlightPlan plan,
            IReadOnlyList<ScenarioWaypointLocation> corridor,
            ScenarioWaypointLocation? destination,
            ScenarioWaypointLocation? currentLocation)
    {
        // Kind is tested before the IsPortWaypoint and IsDestination flags, so an Inspection or
        // Hold never resolves to a waypoint or destination target even if those flags are set.
        if (typedEvent.Kind == ScriptTypedEventKind.Inspection)
            return (ScriptTypedEventTargetKind.None, null, null);
        if (typedEvent.Kind == ScriptTypedEventKind.Hold)
        {
            if (currentLocation is null)
                throw new ArgumentException(
                    $"Contextual hold '{typedEvent.Marker}' requires a preceding canonical travel marker.",
                    nameof(typedEvent));

            // A hold names no target of its own and reuses the last travel location.
            return (ScriptTypedEventTargetKind.ContextualHold, null, currentLocation);
        }
        if (typedEvent.IsPortWaypoint)
            return (
                ScriptTypedEventTargetKind.PortWaypoint,
                null,
                ResolvePortWaypointTarget(corridor, typedEvent));
        if (typedEvent.IsDestination)
            return (ScriptTypedEventTargetKind.Destination, null, destination);

        // Any remaining event that is neither a port waypoint nor a destination, including a
        // Travel event with neither flag, is rejected.
        throw new ArgumentException(
            $"Typed event '{typedEvent.Marker}' has no supported route target.",
            nameof(typedEvent));
    }

    private static ScenarioWaypointLocation ResolvePortWaypointTarget(
        IReadOnlyList<ScenarioWaypointLocation> corridor,
        ScriptTypedEvent typedEvent)
    {
        // Locations of the same PortWaypoint id, such as one that appears on two legs, collapse to
        // their first occurrence; ordinal comparison keeps ids that differ only by case distinct.
        var matches = corridor
            .Where(static location => location.Waypoint.Role == FlightPlanWaypointRole.PortWaypoint)
            .GroupBy(
                static location => location.Waypoint.Id,
                StringComparer.Ordinal)
            .Select(static group => group.First())
            .ToArray();
        // Both zero and several distinct PortWaypoint ids are errors; for example, P1, P1
        // collapses to one match, while P1, P2 gives two and throws.
        if (matches.Length != 1)
            throw new ArgumentException(
                $"Typed event '{typedEvent.Marker}' must resolve to exactly one PortWaypoint.",
                nameof(typedEvent));

        return matches[0];
    }

    private static ScenarioWaypointLocation GetFinalEndpoint(FlightPlan plan)
    {
        // RouteCatalog may be null, in which case finalEndpoint is null and the check below
        // throws.
        var finalEndpoint = plan.RouteCatalog?.FinalDestinationEndpoint;
        if (plan.DestinationPort is null
            || finalEndpoint is null
            || finalEndpoint.Role != FlightPlanWaypointRole.PortWaypoint
            || finalEndpoint.PortIdentity != plan.DestinationPort)
            throw new ArgumentException(
                "A typed destination target requires the canonical destination PortWaypoint.",
                nameof(plan));

        var finalLeg = plan.Legs.LastOrDefault();
        // ReferenceEquals requires the very same waypoint object to end the last leg, not merely
        // an equal one.
        if (finalLeg is null
            || finalLeg.Waypoints.Count == 0
            || !ReferenceEquals(finalLeg.Waypoints[^1], finalEndpoint))
            throw new ArgumentException(
                "A typed destination target requires the canonical destination PortWaypoint to be the final route endpoint.",
                nameof(plan));

        // The index is the endpoint's position in the last leg, for example 4 for a leg of five
        // waypoints.
        return new ScenarioWaypointLocation(finalLeg, finalEndpoint, finalLeg.Waypoints.Count - 1);
    }
}
