/*
 * Checks, by throwing ArgumentException or ArgumentNullException, that a chosen sequence of script
 * elements agrees with a resolved scenario and a flight plan before it is used.
 * ValidateSelectedExecutablePath pairs each selected element with the scenario step at the same
 * position, matching them by kind and stable key, and checks each speech line's placeholders
 * against the plan's route. ValidateTypedEventBindings then checks that every typed event in that
 * selection has exactly one binding whose order, step, identity and route target agree with it.
 * ResolveSpeechRouteTarget and the speech checks both look up placeholders through
 * ResolveWaypointLocation, so they search the route the same way. Every method is static and keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
    internal static class ScriptActivationContractValidation
    {
        /// <summary>
        /// The plan may be null. In that case the route family and signature checks are skipped,
        /// any waypoint placeholder fails because no location can be resolved, and a FullRoute
        /// placeholder fails because there is no route catalog.
        /// </summary>
        internal static void ValidateSelectedExecutablePath(
            FlightPlan plan,
            ResolvedScriptScenario scenario,
            IReadOnlyList<ScriptElement> selectedElements)
        {
            if (scenario is null)
            {
                throw new ArgumentNullException(nameof(scenario));
            }

            if (selectedElements is null)
            {
                throw new ArgumentNullException(nameof(selectedElements));
            }

            if (plan is not null)
            {
                if (plan.RouteFamily != scenario.RouteFamily)
                {
                    throw new ArgumentException(
                        "The selected executable path scenario does not match the plan route family.",
                        nameof(scenario));
                }

                if (!string.Equals(plan.ScenarioSignature, scenario.ScenarioSignature, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "The selected executable path scenario signature does not match the plan.",
                        nameof(scenario));
                }
            }

            // Elements and steps are paired by position. Checking the counts first keeps
            // scenario.Steps[index] in range inside the loop.
            if (selectedElements.Count != scenario.Steps.Count)
            {
                throw new ArgumentException(
                    "The selected executable path must contain one element for every resolved scenario step.",
                    nameof(selectedElements));
            }

            // This runs after the count check, so an empty scenario with an empty selection is
            // rejected here. Passing it also keeps selectedElements[^1] at the end in range.
            if (selectedElements.Count == 0)
            {
                throw new ArgumentException(
                    "A selected conversation path must contain required speech.",
                    nameof(selectedElements));
            }

            for (int index = 0; index < selectedElements.Count; index++)
            {
                ScriptElement element = selectedElements[index] ??
                    throw new ArgumentException("The selected executable path cannot contain null elements.", nameof(selectedElements));
                // Random and alternative-line containers must already have been replaced by one
                // chosen branch before they reach this check.
                if (element is ScriptRandom or ScriptAlternativeLines)
                {
                    throw new ArgumentException(
                        "The selected executable path contains an unresolved structural container.",
                        nameof(selectedElements));
                }

                ResolvedScriptStepDescriptor step = scenario.Steps[index] ??
                    throw new ArgumentException("The resolved scenario contains a null step descriptor.", nameof(scenario));
                // Each descriptor must carry its own position as Order. For example, the third
                // step must have Order 2.
                if (step.Order != index)
                {
                    throw new ArgumentException("The selected executable path and scenario step order do not match.", nameof(scenario));
                }

                (string kind, string stableKey) = Describe(element);
                // Describe builds the kind and key that are compared ordinally. For a line, the
                // key includes the actor and every serialized element, so changing any literal or
                // placeholder breaks the match.
                if (!string.Equals(step.Kind, kind, StringComparison.Ordinal) ||
                    !string.Equals(step.StableKey, stableKey, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        $"Selected executable element {index} contradicts its resolved scenario descriptor.",
                        nameof(selectedElements));
                }

                // Only speech lines get their content checked. Delays and typed events must only
                // match their descriptor here.
                if (element is ScriptLine line)
                {
                    ValidateSpeechLine(plan, line);
                }
            }

            // Every line has already passed ValidateSpeechLine, so what this adds is that the last
            // element must be a line. A path ending with a delay fails even if every step matches.
            if (selectedElements[^1] is not ScriptLine { Elements: not null } finalLine ||
                finalLine.Elements.Count == 0 || string.IsNullOrWhiteSpace(finalLine.TemplateText))
            {
                throw new ArgumentException(
                    "A selected conversation path must end with non-empty required speech.",
                    nameof(selectedElements));
            }
        }

        /// <summary>
        /// Only the arguments are checked here. The catalog's own ValidateFor does the real
        /// checking. A null catalog raises ArgumentException, not ArgumentNullException.
        /// </summary>
        internal static void ValidateRouteCatalog(
            FlightPlan plan,
            PlanScenarioIdentity identity,
            FlightPlanRouteCatalog catalog)
        {
            if (plan is null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            if (identity is null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            if (catalog is null)
            {
                throw new ArgumentException(
                    "The selected flight plan has no immutable route catalog.",
                    nameof(catalog));
            }

            catalog.ValidateFor(plan, identity);
        }

        /// <summary>
        /// Expects scenario.Steps to cover every selected position, as
        /// ValidateSelectedExecutablePath requires. The step lookup inside the loop indexes Steps
        /// by the binding's order.
        /// </summary>
        internal static void ValidateTypedEventBindings(
            FlightPlan plan,
            PlanScenarioIdentity identity,
            ResolvedScriptScenario scenario,
            IReadOnlyList<ScriptElement> selectedElements,
            IReadOnlyList<BoundScriptTypedEvent> bindings)
        {
            if (plan is null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            if (identity is null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            if (scenario is null)
            {
                throw new ArgumentNullException(nameof(scenario));
            }

            if (selectedElements is null)
            {
                throw new ArgumentNullException(nameof(selectedElements));
            }

            if (bindings is null)
            {
                throw new ArgumentNullException(nameof(bindings));
            }

            // Equal counts do not prove that the positions match. The loop and the final sweep
            // check the pairing element by element.
            int typedEventCount = selectedElements.Count(element => element is ScriptTypedEvent);
            if (bindings.Count != typedEventCount)
            {
                throw new ArgumentException(
                    "Every selected typed event must have exactly one immutable binding.",
                    nameof(bindings));
            }

            // Keyed by element position. It is used to find duplicate orders and for the two-way
            // sweep after the loop.
            Dictionary<int, BoundScriptTypedEvent> bindingsByOrder = new Dictionary<int, BoundScriptTypedEvent>();
            int destinationCount = 0;
            foreach (BoundScriptTypedEvent binding in bindings)
            {
                if (binding is null)
                {
                    throw new ArgumentException("Typed-event bindings cannot contain null entries.", nameof(bindings));
                }

                // Both the binding's own identity and its token's identity must equal the plan
                // identity passed in.
                if (!identity.Equals(binding.Identity) || !identity.Equals(binding.Token.Identity))
                {
                    throw new ArgumentException(
                        "A typed-event binding has contradictory PlanId or scenario identity.",
                        nameof(bindings));
                }

                // TryAdd runs before the range check. Two bindings sharing an out-of-range order
                // are therefore reported as duplicates.
                if (!bindingsByOrder.TryAdd(binding.Order, binding))
                {
                    throw new ArgumentException("A selected typed event has duplicate bindings.", nameof(bindings));
                }

                if (binding.Order < 0 || binding.Order >= selectedElements.Count)
                {
                    throw new ArgumentException(
                        "A typed-event binding order is outside the selected executable path.",
                        nameof(bindings));
                }

                // Reference equality is used, so the binding must point at the exact selected
                // instance, not at an equal copy.
                if (selectedElements[binding.Order] is not ScriptTypedEvent typedEvent || !ReferenceEquals(typedEvent, binding.TypedEvent))
                {
                    throw new ArgumentException(
                        "A typed-event binding does not reference the selected executable event.",
                        nameof(bindings));
                }

                ResolvedScriptStepDescriptor step = scenario.Steps[binding.Order];
                // For a typed event, Describe uses the event's Marker as the stable key, so the
                // binding's Marker must match that key along with StepId and Order.
                if (step.Order != binding.Order ||
                    !string.Equals(step.StepId, binding.StepId, StringComparison.Ordinal) ||
                    !string.Equals(step.StableKey, binding.Marker, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "A typed-event binding contradicts its selected scenario step.",
                        nameof(bindings));
                }

                if (binding.TypedEvent.IsDestination)
                {
                    destinationCount++;
                }

                ValidateBindingShape(plan, binding);
            }

            // Zero destination markers is allowed. Only a second one is rejected.
            if (destinationCount > 1)
            {
                throw new ArgumentException(
                    "A selected script path may contain only one travel destination marker.",
                    nameof(bindings));
            }

            // Checks every position in both directions: each typed event has a binding, and no
            // other element has one.
            for (int index = 0; index < selectedElements.Count; index++)
            {
                if (selectedElements[index] is ScriptTypedEvent && !bindingsByOrder.ContainsKey(index))
                {
                    throw new ArgumentException(
                        "A selected typed event is missing its immutable binding.",
                        nameof(bindings));
                }

                if (selectedElements[index] is not ScriptTypedEvent && bindingsByOrder.ContainsKey(index))
                {
                    throw new ArgumentException(
                        "A non-typed selected element cannot have a typed-event binding.",
                        nameof(bindings));
                }
            }
        }

        /// <summary>
        /// Travel and Hold events must have a route target, and Inspection events must not. Any
        /// other event kind maps to an empty allowed list, so its binding always fails the
        /// target-kind check.
        /// </summary>
        private static void ValidateBindingShape(FlightPlan plan, BoundScriptTypedEvent binding)
        {
            bool requiresRouteTarget = binding.TypedEvent.Kind is ScriptTypedEventKind.Travel or ScriptTypedEventKind.Hold;
            if (requiresRouteTarget != binding.HasRouteTarget)
            {
                throw new ArgumentException(
                    "Travel and contextual hold bindings require a route location while inspection bindings do not.",
                    nameof(binding));
            }

            // Travel may target either the destination or a port waypoint. Hold and Inspection
            // each allow exactly one target kind.
            ScriptTypedEventTargetKind[] allowedTargets = binding.TypedEvent.Kind switch
            {
                ScriptTypedEventKind.Travel => new[]
                {
                    ScriptTypedEventTargetKind.Destination,
                    ScriptTypedEventTargetKind.PortWaypoint
                },
                ScriptTypedEventKind.Hold => new[] { ScriptTypedEventTargetKind.ContextualHold },
                ScriptTypedEventKind.Inspection => new[] { ScriptTypedEventTargetKind.Inspection },
                _ => Array.Empty<ScriptTypedEventTargetKind>()
            };

            if (!allowedTargets.Contains(binding.TargetKind))
            {
                throw new ArgumentException(
                    "A typed-event binding has a target kind incompatible with its event kind.",
                    nameof(binding));
            }

            if (binding.TypedEvent.IsDestination && !IsCanonicalDestinationPortWaypoint(plan, binding))
            {
                throw new ArgumentException(
                    "Destination travel must bind the final canonical destination PortWaypoint.",
                    nameof(binding));
            }

            // Both the declared target kind and the waypoint's role must be PortWaypoint. A null
            // TargetWaypoint gives a null role through ?., so it fails.
            if (binding.TypedEvent.IsPortWaypoint &&
                (binding.TargetKind != ScriptTypedEventTargetKind.PortWaypoint ||
                 binding.TargetWaypoint?.Role != FlightPlanWaypointRole.PortWaypoint))
            {
                throw new ArgumentException(
                    "Port-waypoint travel must bind the canonical PortWaypoint.",
                    nameof(binding));
            }

            // The waypoint id is searched ordinally across every leg of the plan. A target taken
            // from another plan is rejected even if its role and kind fit.
            if (binding.HasRouteTarget && !plan.Legs.SelectMany(leg => leg.Waypoints).Any(
                    waypoint => string.Equals(waypoint.Id, binding.WaypointId, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "A typed-event binding points outside the selected plan.",
                    nameof(binding));
            }
        }

        private static void ValidateSpeechLine(FlightPlan plan, ScriptLine line)
        {
            if (line.Elements is null || line.Elements.Count == 0 || string.IsNullOrWhiteSpace(line.TemplateText))
            {
                throw new ArgumentException(
                    "A selected required speech line must contain non-empty content.",
                    nameof(line));
            }

            foreach (ScriptLineElement element in line.Elements)
            {
                if (element is null)
                {
                    throw new ArgumentException("A selected required speech line cannot contain a null element.", nameof(line));
                }

                if (element is ScriptLinePlaceholder placeholder)
                {
                    // Rejects numeric values cast to the enum that match no declared member.
                    if (!Enum.IsDefined(placeholder.Type))
                    {
                        throw new ArgumentException("A selected speech line contains an unsupported placeholder.", nameof(line));
                    }

                    // FullRoute needs a route catalog that is both valid and has exact geometry. A
                    // null plan or a null catalog fails the property pattern.
                    if (placeholder.Type == ScriptLinePlaceholders.FullRoute &&
                        (plan?.RouteCatalog is not { IsValid: true, HasExactGeometry: true }))
                    {
                        throw new ArgumentException(
                            "The selected speech line contains a full-route placeholder without an exact route catalog.",
                            nameof(line));
                    }

                    // Only the six waypoint placeholders need a route location. Other defined
                    // placeholder types pass without a lookup.
                    if (TryGetWaypointTarget(placeholder.Type, out FlightPlanWaypointRole role, out FlightPlanLegKind? legKind, out FlightPlanPhase? phase))
                    {
                        if (plan is null || ResolveWaypointLocation(plan, role, legKind, phase) is null)
                        {
                            throw new ArgumentException(
                                $"The selected speech line contains unresolved route placeholder {placeholder.Type}.",
                                nameof(line));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the target is the very object the catalog reports as the final
        /// destination endpoint, that endpoint has the PortWaypoint role, and both port identities
        /// are present and equal. A null catalog gives false.
        /// </summary>
        private static bool IsCanonicalDestinationPortWaypoint(FlightPlan plan, BoundScriptTypedEvent binding)
        {
            return plan.RouteCatalog?.FinalDestinationEndpoint is { } destination &&
                ReferenceEquals(binding.TargetWaypoint, destination) &&
                destination.Role == FlightPlanWaypointRole.PortWaypoint &&
                plan.DestinationPort.HasValue &&
                destination.PortIdentity.HasValue &&
                destination.PortIdentity.Value == plan.DestinationPort.Value;
        }

        /// <summary>
        /// Returns the location for the first waypoint placeholder in the line and ignores any
        /// later ones. A null line, or a line with no such placeholder, returns null. An
        /// unresolvable placeholder, or a null plan, throws instead.
        /// </summary>
        internal static ScenarioWaypointLocation? ResolveSpeechRouteTarget(FlightPlan plan, ScriptLine line)
        {
            if (line?.Elements is null)
            {
                return null;
            }

            foreach (ScriptLineElement element in line.Elements)
            {
                if (element is not ScriptLinePlaceholder placeholder ||
                    !TryGetWaypointTarget(placeholder.Type, out FlightPlanWaypointRole role, out FlightPlanLegKind? legKind, out FlightPlanPhase? phase))
                {
                    continue;
                }

                ScenarioWaypointLocation? location = plan is null
                    ? null
                    : ResolveWaypointLocation(plan, role, legKind, phase);
                return location ?? throw new ArgumentException(
                    $"The selected speech line contains unresolved route placeholder {placeholder.Type}.",
                    nameof(line));
            }

            return null;
        }

        /// <summary>
        /// Has three strategies. When legKind is given, it scans every leg of that kind (and of
        /// that phase, if given) and keeps the last PortWaypoint-role waypoint, ignoring role.
        /// Otherwise it tries the preferred leg kinds for the role, then all legs. It returns null
        /// when nothing matches.
        /// </summary>
        private static ScenarioWaypointLocation? ResolveWaypointLocation(
            FlightPlan plan,
            FlightPlanWaypointRole role,
            FlightPlanLegKind? legKind,
            FlightPlanPhase? phase)
        {
            if (plan is null)
            {
                return null;
            }

            if (legKind is not null)
            {
                ScenarioWaypointLocation? typedLocation = null;
                foreach (FlightPlanLeg leg in plan.Legs)
                {
                    if (leg.Kind != legKind.Value)
                    {
                        continue;
                    }

                    if (phase is not null && leg.Phase != phase.Value)
                    {
                        continue;
                    }

                    for (int i = 0; i < leg.Waypoints.Count; i++)
                    {
                        FlightPlanWaypoint waypoint = leg.Waypoints[i];
                        if (waypoint.Role is FlightPlanWaypointRole.PortWaypoint)
                        {
                            // Later matches overwrite earlier ones, so the last port waypoint
                            // across the matching legs wins. The index is recorded within its own
                            // leg.
                            typedLocation = new ScenarioWaypointLocation(leg, waypoint, i);
                        }
                    }
                }

                return typedLocation;
            }

            // Preferred leg kinds are tried in the order FlightPlan supplies them. The first
            // waypoint with the role in the first matching leg is returned.
            foreach (FlightPlanLegKind preferredLegKind in FlightPlan.GetPreferredWaypointLegKinds(role))
            {
                foreach (FlightPlanLeg leg in plan.Legs)
                {
                    if (leg.Kind != preferredLegKind)
                    {
                        continue;
                    }

                    for (int i = 0; i < leg.Waypoints.Count; i++)
                    {
                        FlightPlanWaypoint waypoint = leg.Waypoints[i];
                        if (waypoint.Role == role)
                        {
                            return new ScenarioWaypointLocation(leg, waypoint, i);
                        }
                    }
                }
            }

            // Fallback: the first waypoint with the role, in plan leg order, regardless of leg
            // kind.
            for (int legIndex = 0; legIndex < plan.Legs.Count; legIndex++)
            {
                FlightPlanLeg leg = plan.Legs[legIndex];
                for (int i = 0; i < leg.Waypoints.Count; i++)
                {
                    FlightPlanWaypoint waypoint = leg.Waypoints[i];
                    if (waypoint.Role == role)
                    {
                        return new ScenarioWaypointLocation(leg, waypoint, i);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Maps six placeholder types to a waypoint role. legKind and phase are always null, so
        /// callers take the preferred-leg search. For any other placeholder, role is set to
        /// SystemArrival only because an out value must be assigned, and the method returns false
        /// so callers skip it.
        /// </summary>
        private static bool TryGetWaypointTarget(
            ScriptLinePlaceholders placeholder,
            out FlightPlanWaypointRole role,
            out FlightPlanLegKind? legKind,
            out FlightPlanPhase? phase)
        {
            legKind = null;
            phase = null;

            role = placeholder switch
            {
                ScriptLinePlaceholders.SystemArrivalFix => FlightPlanWaypointRole.SystemArrival,
                ScriptLinePlaceholders.MainStarTransitFix => FlightPlanWaypointRole.MainStarTransit,
                ScriptLinePlaceholders.DepartureGate => FlightPlanWaypointRole.DepartureGate,
                ScriptLinePlaceholders.TransitMidpoint => FlightPlanWaypointRole.TransitMidpoint,
                ScriptLinePlaceholders.ArrivalGate => FlightPlanWaypointRole.ArrivalGate,
                ScriptLinePlaceholders.PortWaypoint => FlightPlanWaypointRole.PortWaypoint,
                _ => FlightPlanWaypointRole.SystemArrival
            };

            return placeholder is
                ScriptLinePlaceholders.SystemArrivalFix or
                ScriptLinePlaceholders.MainStarTransitFix or
                ScriptLinePlaceholders.DepartureGate or
                ScriptLinePlaceholders.TransitMidpoint or
                ScriptLinePlaceholders.ArrivalGate or
                ScriptLinePlaceholders.PortWaypoint;
        }

        /// <summary>
        /// Builds the kind and key compared with scenario descriptors. For example, a Pilot line
        /// holding a literal whose ToString is X, followed by a PortWaypoint placeholder, gives
        /// ("line", "Pilot:literal:X,placeholder:PortWaypoint").
        /// </summary>
        private static (string Kind, string StableKey) Describe(ScriptElement element)
        {
            switch (element)
            {
                case ScriptLine line:
                    // Null Elements counts as an empty list, so the key becomes just the actor
                    // followed by a colon.
                    string lineElements = string.Join(",", (line.Elements ?? new List<ScriptLineElement>())
                        .Select(SerializeLineElement));
                    return ("line", string.Join(":", line.ActorType, lineElements));
                case ScriptTypedEvent typedEvent:
                    return ("typed-event", typedEvent.Marker);
                case ScriptDelay delay:
                    return ("delay", delay.ToString());
                default:
                    // Unlisted element kinds use their runtime type name and ToString, so their
                    // descriptors depend on those overrides.
                    return (element.GetType().Name, element.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// The prefixes keep a literal whose text equals a placeholder name from producing the same
        /// key as the placeholder.
        /// </summary>
        private static string SerializeLineElement(ScriptLineElement element)
        {
            return element is ScriptLinePlaceholder placeholder
                ? "placeholder:" + placeholder.Type.ToString()
                : "literal:" + (element?.ToString() ?? string.Empty);
        }
    }
}
