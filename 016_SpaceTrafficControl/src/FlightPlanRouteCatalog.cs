/*
 * Turns one flight plan into a read-only catalog of its route waypoints, recording every content
 * problem as an error string instead of throwing. Compile flattens the plan's legs into route
 * order, collapsing back-to-back repeats of one waypoint ID. It then picks out Big waypoints,
 * destination Small waypoints and system arrival aliases, and runs a validator over each set; the
 * validators append to one shared error list. The catalog keeps a reference to the plan it came
 * from, and ValidateFor later throws unless that same plan and identity are presented and the
 * error list is empty. Expected waypoint IDs and names come from WaypointNaming, keyed by the
 * plan's world revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl
{
    /// <summary>
    /// The immutable, physical waypoint domain compiled from one flight
    /// plan.
    /// </summary>
    public sealed class FlightPlanRouteCatalog
    {
        /// <summary>
        /// The plan passed to Compile. ValidateFor compares against it by reference, and
        /// HasExactGeometry reads its Quality each time it is evaluated.
        /// </summary>
        private readonly FlightPlan sourcePlan;
        /// <summary>
        /// Frozen list of the problems found by Compile; an empty list is what IsValid and
        /// ValidateFor treat as valid.
        /// </summary>
        private readonly IReadOnlyList<string> validationErrors;

        /// <summary>
        /// Only Compile calls this, so each list arrives already frozen by Freeze. Destination
        /// system and port are read from the plan here rather than passed in.
        /// </summary>
        private FlightPlanRouteCatalog(
            FlightPlan sourcePlan,
            PlanScenarioIdentity identity,
            FlightPlanWaypoint destinationEndpoint,
            NavigationBodyIdentity? destinationHostBodyIdentity,
            IReadOnlyList<FlightPlanWaypoint> orderedRoutePoints,
            IReadOnlyList<FlightPlanWaypoint> activeBigWaypoints,
            IReadOnlyList<FlightPlanWaypoint> routeOrderedBigWaypoints,
            IReadOnlyList<FlightPlanWaypoint> destinationSmallWaypoints,
            IReadOnlyList<FlightPlanWaypoint> systemArrivalAliases,
            IReadOnlyList<string> validationErrors)
        {
            this.sourcePlan = sourcePlan ?? throw new ArgumentNullException(nameof(sourcePlan));
            Identity = identity ?? throw new ArgumentNullException(nameof(identity));
            DestinationSystem = sourcePlan.DestinationSystem;
            DestinationPort = sourcePlan.DestinationPort;
            DestinationEndpoint = destinationEndpoint;
            DestinationHostBodyIdentity = destinationHostBodyIdentity;
            OrderedRoutePoints = orderedRoutePoints;
            ActiveBigWaypoints = activeBigWaypoints;
            RouteOrderedBigWaypoints = routeOrderedBigWaypoints;
            DestinationSmallWaypoints = destinationSmallWaypoints;
            SystemArrivalAliases = systemArrivalAliases;
            this.validationErrors = validationErrors;
        }

        public PlanScenarioIdentity Identity { get; }
        public string PlanId => Identity.PlanId;
        public string ScenarioSignature => Identity.ScenarioSignature;
        public NavigationSystemIdentity DestinationSystem { get; }
        public NavigationPortIdentity? DestinationPort { get; }
        public NavigationBodyIdentity? DestinationHostBodyIdentity { get; }
        /// <summary>
        /// Properties of this kind are second names for the property they return and hold no data
        /// of their own.
        /// </summary>
        public NavigationBodyIdentity? DestinationHostBody => DestinationHostBodyIdentity;
        public FlightPlanWaypoint DestinationEndpoint { get; }
        public FlightPlanWaypoint FinalDestinationEndpoint => DestinationEndpoint;
        public IReadOnlyList<FlightPlanWaypoint> OrderedRoutePoints { get; }
        public IReadOnlyList<FlightPlanWaypoint> RoutePoints => OrderedRoutePoints;
        public IReadOnlyList<FlightPlanWaypoint> RouteOrder => OrderedRoutePoints;
        public IReadOnlyList<FlightPlanWaypoint> ActiveBigWaypoints { get; }
        public IReadOnlyList<FlightPlanWaypoint> BigWaypoints => ActiveBigWaypoints;
        public IReadOnlyList<FlightPlanWaypoint> ActiveBigSlots => ActiveBigWaypoints;
        public IReadOnlyList<FlightPlanWaypoint> RouteOrderedBigWaypoints { get; }
        public IReadOnlyList<FlightPlanWaypoint> DestinationSmallWaypoints { get; }
        public IReadOnlyList<FlightPlanWaypoint> SmallWaypoints => DestinationSmallWaypoints;
        public IReadOnlyList<FlightPlanWaypoint> SystemArrivalAliases { get; }
        public IReadOnlyList<string> ValidationErrors => validationErrors;
        /// <summary>
        /// Needs at least one route point, Live plan quality, and an authoritative finite position
        /// on every route point, so an empty route gives false.
        /// </summary>
        public bool HasExactGeometry =>
            OrderedRoutePoints.Count > 0 &&
            sourcePlan.Quality == NavigationDataQuality.Live &&
            OrderedRoutePoints.All(HasExactWaypointGeometry);
        public bool IsValid => validationErrors.Count == 0;

        /// <summary>
        /// Only a null plan throws here. Content problems are collected as messages and the catalog
        /// is still built, so callers must check IsValid or call ValidateFor before use.
        /// </summary>
        public static FlightPlanRouteCatalog Compile(FlightPlan plan)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));

            var errors = new List<string>();
            var orderedRoutePoints = new List<FlightPlanWaypoint>();
            // First definition seen for each waypoint ID, compared ordinally. It is used both to
            // reject later repeats and as the reference for contradiction checks.
            var wireDefinitionsById = new Dictionary<string, FlightPlanWaypoint>(StringComparer.Ordinal);
            // ID of the last accepted or repeated waypoint, carried across leg boundaries, so a
            // point that ends one leg and starts the next counts once. It is reset to null after
            // any missing leg, missing waypoint or blank ID, which breaks that adjacency.
            string previousWaypointId = null;

            for (var legIndex = 0; legIndex < plan.Legs.Count; legIndex++)
            {
                var leg = plan.Legs[legIndex];
                if (leg == null)
                {
                    errors.Add($"Route leg {legIndex} is missing.");
                    previousWaypointId = null;
                    continue;
                }

                // Sequence must equal the leg's list position. A mismatch is reported but the leg
                // is still processed; for example, legs with sequences 0 and 2 give an error for
                // leg 1.
                if (leg.Sequence != legIndex)
                    errors.Add($"Route leg {legIndex} has sequence {leg.Sequence}; route sequences must be contiguous.");

                foreach (var waypoint in leg.Waypoints)
                {
                    if (waypoint == null)
                    {
                        errors.Add($"Route leg {legIndex} contains a missing waypoint.");
                        previousWaypointId = null;
                        continue;
                    }

                    var waypointId = waypoint.Id;
                    if (string.IsNullOrWhiteSpace(waypointId))
                    {
                        errors.Add($"Route leg {legIndex} contains a waypoint without an ID.");
                        previousWaypointId = null;
                        continue;
                    }

                    // Back-to-back repeat of the same ID: the waypoint is not added again, only
                    // checked against the first definition. Example: leg 0 ends with W7 and leg 1
                    // starts with W7, giving one route point.
                    if (string.Equals(previousWaypointId, waypointId, StringComparison.Ordinal))
                    {
                        // The lookup cannot miss, because previousWaypointId is only ever set to
                        // an ID already stored in the dictionary.
                        if (!EquivalentPhysicalWaypoint(wireDefinitionsById[waypointId], waypoint))
                            errors.Add($"Waypoint ID '{waypointId}' has contradictory duplicate definitions.");
                        continue;
                    }

                    // A repeat separated by other points is an error. Setting previousWaypointId
                    // means an immediately following copy of the same ID is handled as an adjacent
                    // repeat rather than a second error.
                    if (wireDefinitionsById.ContainsKey(waypointId))
                    {
                        errors.Add($"Waypoint ID '{waypointId}' occurs more than once outside a contiguous route boundary.");
                        previousWaypointId = waypointId;
                        continue;
                    }

                    wireDefinitionsById.Add(waypointId, waypoint);
                    orderedRoutePoints.Add(waypoint);
                    previousWaypointId = waypointId;
                }
            }

            if (orderedRoutePoints.Count == 0)
                errors.Add("The route catalog contains no physical route points.");

            if (plan.Quality != NavigationDataQuality.Live)
                errors.Add($"The flight plan is marked with non-exact navigation quality {plan.Quality}.");

            // Geometry is checked only on the de-duplicated route points, so a repeated copy is
            // covered by the equivalence check instead.
            foreach (var waypoint in orderedRoutePoints)
            {
                if (!HasExactWaypointGeometry(waypoint))
                    errors.Add($"Waypoint '{waypoint.Id}' has missing, approximate, or non-finite geometry.");
            }

            // Kept in route order. A waypoint qualifies with the BigWaypoint role or any slot
            // ordinal, so a point with only an ordinal is included here and then flagged by
            // ValidateBigWaypoints.
            var eligibleBigWaypoints = orderedRoutePoints
                .Where(IsBigWaypoint)
                .ToArray();
            var routeOrderedBigWaypoints = SortBigWaypoints(eligibleBigWaypoints);
            // Built from the raw legs rather than orderedRoutePoints, so points reported as
            // non-contiguous repeats are still considered. Only one waypoint per ID is kept, the
            // first in leg order; the alias set below is built the same way.
            var destinationSmallWaypoints = plan.Legs
                .SelectMany(leg => leg?.Waypoints ?? Enumerable.Empty<FlightPlanWaypoint>())
                .Where(waypoint => waypoint != null)
                .Where(waypoint => IsDestinationSmallWaypoint(plan, waypoint))
                .GroupBy(waypoint => waypoint.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            var systemArrivalAliases = plan.Legs
                .SelectMany(leg => leg?.Waypoints ?? Enumerable.Empty<FlightPlanWaypoint>())
                .Where(waypoint => waypoint != null)
                .Where(waypoint => waypoint.Role == FlightPlanWaypointRole.SystemArrival)
                .GroupBy(waypoint => waypoint.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            // The validators append to the same list, so messages appear in this order after the
            // route and geometry messages.
            ValidateBigWaypoints(plan, eligibleBigWaypoints, errors);
            ValidateDestinationSmallWaypoints(plan, destinationSmallWaypoints, errors);
            ValidateSystemArrivalAliases(systemArrivalAliases, errors);

            // Takes the last non-null waypoint of the last leg that holds one, skipping null and
            // empty legs. Example: legs [w1, w2] then [] give w2.
            var destinationEndpoint = plan.Legs.Reverse()
                .SelectMany(leg => leg?.Waypoints ?? Enumerable.Empty<FlightPlanWaypoint>())
                .FirstOrDefault(waypoint => waypoint != null);
            if (destinationEndpoint == null)
                errors.Add("The route catalog has no final destination endpoint.");

            // Prefers the first destination Small waypoint that has an anchor body and falls back
            // to the endpoint's anchor body; the value stays null when neither has one.
            var destinationHostBody = destinationSmallWaypoints
                .Select(waypoint => waypoint.AnchorBodyIdentity)
                .FirstOrDefault(identity => identity.HasValue);
            destinationHostBody ??= destinationEndpoint?.AnchorBodyIdentity;

            // Only these two families with a destination port require the endpoint to be that
            // port's PortWaypoint; other families skip the check.
            switch (plan.RouteFamily)
            {
                case FlightRouteFamily.SystemToSystem:
                case FlightRouteFamily.RemoteToLocal:
                    if (plan.DestinationPort.HasValue &&
                        (destinationEndpoint == null ||
                         destinationEndpoint.Role != FlightPlanWaypointRole.PortWaypoint ||
                         !destinationEndpoint.PortIdentity.HasValue ||
                         destinationEndpoint.PortIdentity.Value != plan.DestinationPort.Value))
                    {
                        errors.Add("The final route endpoint does not match the exact destination port boundary.");
                    }

                    break;
            }

            // The identity is built from the plan's PlanId and ScenarioSignature at compile time,
            // and ValidateFor compares against it later.
            return new FlightPlanRouteCatalog(
                plan,
                new PlanScenarioIdentity(plan.PlanId, plan.ScenarioSignature),
                destinationEndpoint,
                destinationHostBody,
                Freeze(orderedRoutePoints),
                Freeze(routeOrderedBigWaypoints),
                Freeze(eligibleBigWaypoints),
                Freeze(destinationSmallWaypoints),
                Freeze(systemArrivalAliases),
                Freeze(errors));
        }

        /// <summary>
        /// Gate before a plan is used. It throws unless this catalog was compiled from this exact
        /// plan instance, the plan exposes this catalog, the identity and the plan's IDs match, and
        /// compilation found no errors. The message lists every validation error joined by spaces.
        /// </summary>
        internal void ValidateFor(FlightPlan plan, PlanScenarioIdentity identity)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));
            if (identity == null)
                throw new ArgumentNullException(nameof(identity));
            if (!ReferenceEquals(sourcePlan, plan))
                throw new ArgumentException("The route catalog belongs to a different flight plan.", nameof(plan));
            if (!ReferenceEquals(this, plan.RouteCatalog))
                throw new ArgumentException("The flight plan does not expose its compiled route catalog.", nameof(plan));
            // The string comparisons check the plan's current PlanId and ScenarioSignature against
            // the values captured at compile time, in addition to the identity comparison.
            if (!Identity.Equals(identity) ||
                !string.Equals(plan.PlanId, Identity.PlanId, StringComparison.Ordinal) ||
                !string.Equals(plan.ScenarioSignature, Identity.ScenarioSignature, StringComparison.Ordinal))
            {
                throw new ArgumentException("The route catalog PlanId or scenario identity does not match the selected plan.", nameof(identity));
            }
            if (validationErrors.Count > 0)
                throw new ArgumentException("The route catalog is not activation-safe: " + string.Join(" ", validationErrors), nameof(plan));
        }

        /// <summary>
        /// Groups Big waypoints by canonical body-pair key, using the waypoint ID when no key can
        /// be made, then orders by slot ordinal. A missing ordinal sorts last via int.MaxValue, and
        /// LINQ ordering is stable, so ties keep route order.
        /// </summary>
        private static IReadOnlyList<FlightPlanWaypoint> SortBigWaypoints(
            IReadOnlyList<FlightPlanWaypoint> routeOrderedBigWaypoints)
        {
            return routeOrderedBigWaypoints
                .Select(waypoint => new
                {
                    Waypoint = waypoint,
                    PairKey = TryCreatePairKey(waypoint, out var key) ? key : waypoint.Id,
                    Ordinal = waypoint.BigSlotOrdinal ?? int.MaxValue,
                })
                .OrderBy(item => item.PairKey, StringComparer.Ordinal)
                .ThenBy(item => item.Ordinal)
                .Select(item => item.Waypoint)
                .ToArray();
        }

        /// <summary>
        /// Checks each Big waypoint's role, ordinal, body pair, naming profile and derived ID and
        /// name, then the set of ordinals within each body pair. Waypoints lacking an ordinal or a
        /// known body pair stop after their error and never reach the per-pair checks, which is why
        /// those checks can rely on an ordinal.
        /// </summary>
        private static void ValidateBigWaypoints(
            FlightPlan plan,
            IReadOnlyList<FlightPlanWaypoint> routeOrderedBigWaypoints,
            ICollection<string> errors)
        {
            var wavesByPair = new Dictionary<string, List<FlightPlanWaypoint>>(StringComparer.Ordinal);
            foreach (var waypoint in routeOrderedBigWaypoints)
            {
                if (waypoint.NavigationRole != NavigationWaypointRole.BigWaypoint)
                    errors.Add($"Waypoint '{waypoint.Id}' has a Big slot ordinal without the BigWaypoint navigation role.");

                if (!waypoint.BigSlotOrdinal.HasValue || waypoint.BigSlotOrdinal.Value < 1)
                {
                    errors.Add($"Big waypoint '{waypoint.Id}' is missing a valid semantic slot ordinal.");
                    continue;
                }
                if (!waypoint.FromBodyIdentity.HasValue ||
                    !waypoint.ToBodyIdentity.HasValue ||
                    !waypoint.FromBodyIdentity.Value.IsKnown ||
                    !waypoint.ToBodyIdentity.Value.IsKnown)
                {
                    errors.Add($"Big waypoint '{waypoint.Id}' is missing its body-pair identity.");
                    continue;
                }
                if (waypoint.NamingProfile != WaypointNamingProfile.BigCvcvc)
                    errors.Add($"Big waypoint '{waypoint.Id}' does not use the Big CVCVC naming profile.");

                // Any ArgumentException from key, ID or name creation is reported as an invalid
                // body pair. If the exception comes after the key is made, the waypoint has
                // already been recorded under its pair.
                try
                {
                    var pairKey = WaypointNaming.CreateCanonicalBodyPairKey(
                        waypoint.FromBodyIdentity.Value,
                        waypoint.ToBodyIdentity.Value);
                    if (!wavesByPair.TryGetValue(pairKey, out var ordinals))
                    {
                        ordinals = new List<FlightPlanWaypoint>();
                        wavesByPair.Add(pairKey, ordinals);
                    }
                    ordinals.Add(waypoint);

                    var expectedId = WaypointNaming.CreateBigWaypointId(
                        plan.WorldRevision,
                        waypoint.FromBodyIdentity.Value,
                        waypoint.ToBodyIdentity.Value,
                        waypoint.BigSlotOrdinal.Value);
                    var expectedName = WaypointNaming.CreateBigIdentifier(
                        plan.WorldRevision,
                        waypoint.FromBodyIdentity.Value,
                        waypoint.ToBodyIdentity.Value,
                        waypoint.BigSlotOrdinal.Value).Code;
                    if (!string.Equals(waypoint.Id, expectedId, StringComparison.Ordinal) ||
                        !string.Equals(waypoint.Name, expectedName, StringComparison.Ordinal))
                    {
                        errors.Add($"Big waypoint '{waypoint.Id}' does not match its revision/body-pair/ordinal identity.");
                    }
                }
                catch (ArgumentException)
                {
                    errors.Add($"Big waypoint '{waypoint.Id}' has an invalid body-pair identity.");
                }
            }

            // Sorted ordinals must run 1, 2, ..., n with no gap or duplicate, and each pair gets
            // at most one such message. Example: ordinals 1, 2, 4 fail at index 2, where 3 is
            // expected; ordinals 1, 1 fail at index 1.
            foreach (var wave in wavesByPair)
            {
                var ordered = wave.Value.OrderBy(waypoint => waypoint.BigSlotOrdinal!.Value).ToArray();
                for (var index = 0; index < ordered.Length; index++)
                {
                    if (ordered[index].BigSlotOrdinal!.Value != index + 1)
                    {
                        errors.Add($"Big waypoint pair '{wave.Key}' has a missing or ambiguous slot ordinal.");
                        break;
                    }
                }

                if (wave.Value.Count <= 1)
                    continue;

                // The unsorted list is in route order, so a pair's ordinals must strictly rise or
                // strictly fall along the route. Example: 1, 2, 3 or 3, 2, 1 pass; 1, 3, 2 fails.
                var ascending = true;
                var descending = true;
                for (var index = 1; index < wave.Value.Count; index++)
                {
                    var previous = wave.Value[index - 1].BigSlotOrdinal!.Value;
                    var current = wave.Value[index].BigSlotOrdinal!.Value;
                    ascending &= current > previous;
                    descending &= current < previous;
                }
                if (!ascending && !descending)
                    errors.Add($"Big waypoint pair '{wave.Key}' is not contiguous in physical route order.");
            }
        }

        /// <summary>
        /// Applies only to the two port-bound route families with a destination port. Exactly one
        /// Small waypoint is expected, and each present one must carry the PortWaypoint role in
        /// both role fields, the Small DWD profile, and the ID and name derived from the world
        /// revision and destination port.
        /// </summary>
        private static void ValidateDestinationSmallWaypoints(
            FlightPlan plan,
            IReadOnlyList<FlightPlanWaypoint> destinationSmallWaypoints,
            ICollection<string> errors)
        {
            if (plan.RouteFamily != FlightRouteFamily.SystemToSystem &&
                plan.RouteFamily != FlightRouteFamily.RemoteToLocal)
                return;
            if (!plan.DestinationPort.HasValue)
                return;

            if (destinationSmallWaypoints.Count != 1)
                errors.Add("The destination-side Small waypoint set must contain exactly one PortWaypoint.");

            foreach (var waypoint in destinationSmallWaypoints)
            {
                if (waypoint.Role != FlightPlanWaypointRole.PortWaypoint ||
                    waypoint.PortRole != PortRoutePointRole.PortWaypoint)
                {
                    errors.Add($"Destination Small waypoint '{waypoint.Id}' is not the canonical PortWaypoint.");
                }
                if (waypoint.NamingProfile != WaypointNamingProfile.SmallDwd)
                    errors.Add($"Destination Small waypoint '{waypoint.Id}' does not use the Small DWD naming profile.");

                string expectedId;
                string expectedName;
                try
                {
                    // The expected values are the same for every waypoint in the set. If creating
                    // them throws, that waypoint's ID and name comparison is skipped.
                    expectedId = WaypointNaming.CreateSmallWaypointId(plan.WorldRevision, plan.DestinationPort.Value);
                    expectedName = WaypointNaming.CreateSmallIdentifier(plan.WorldRevision, plan.DestinationPort.Value).Code;
                }
                catch (ArgumentException)
                {
                    errors.Add($"Destination Small waypoint '{waypoint.Id}' has an invalid destination port identity.");
                    continue;
                }

                if (!string.Equals(waypoint.Id, expectedId, StringComparison.Ordinal) ||
                    !string.Equals(waypoint.Name, expectedName, StringComparison.Ordinal))
                {
                    errors.Add($"Destination Small waypoint '{waypoint.Id}' does not match its port-role identity.");
                }
            }
        }

        /// <summary>
        /// Every arrival alias must carry the NavBeacon navigation role; an alias with no
        /// navigation role also fails.
        /// </summary>
        private static void ValidateSystemArrivalAliases(
            IReadOnlyList<FlightPlanWaypoint> systemArrivalAliases,
            ICollection<string> errors)
        {
            foreach (var alias in systemArrivalAliases)
            {
                if (alias.NavigationRole.HasValue &&
                    alias.NavigationRole.Value == NavigationWaypointRole.NavBeacon)
                {
                    continue;
                }

                errors.Add($"System arrival alias '{alias.Id}' does not reference an existing Nav Beacon point.");
            }
        }

        /// <summary>
        /// Matches on port identity and PortRole only; the separate Role field is checked later by
        /// ValidateDestinationSmallWaypoints.
        /// </summary>
        private static bool IsDestinationSmallWaypoint(FlightPlan plan, FlightPlanWaypoint waypoint)
        {
            return plan.DestinationPort.HasValue &&
                   waypoint.PortIdentity.HasValue &&
                   waypoint.PortRole.HasValue &&
                   waypoint.PortIdentity.Value == plan.DestinationPort.Value &&
                   waypoint.PortRole.Value == PortRoutePointRole.PortWaypoint;
        }

        private static bool IsBigWaypoint(FlightPlanWaypoint waypoint)
        {
            return waypoint.NavigationRole == NavigationWaypointRole.BigWaypoint ||
                   waypoint.BigSlotOrdinal.HasValue;
        }

        /// <summary>
        /// Returns false with a null key when either body identity is missing or key creation
        /// throws ArgumentException.
        /// </summary>
        private static bool TryCreatePairKey(FlightPlanWaypoint waypoint, out string key)
        {
            key = null;
            if (!waypoint.FromBodyIdentity.HasValue || !waypoint.ToBodyIdentity.HasValue)
                return false;
            try
            {
                key = WaypointNaming.CreateCanonicalBodyPairKey(
                    waypoint.FromBodyIdentity.Value,
                    waypoint.ToBodyIdentity.Value);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts null and returns false. Otherwise the waypoint needs an authoritative position
        /// whose value reports IsFinite.
        /// </summary>
        private static bool HasExactWaypointGeometry(FlightPlanWaypoint waypoint)
        {
            return waypoint != null &&
                   waypoint.HasAuthoritativePosition &&
                   waypoint.Position!.Value.IsFinite;
        }

        /// <summary>
        /// Two definitions of an ID match only when identity, name, position, quality, port, body
        /// identities, naming profile, slot ordinal and route fraction are all equal. The role
        /// fields are not part of the comparison.
        /// </summary>
        private static bool EquivalentPhysicalWaypoint(FlightPlanWaypoint first, FlightPlanWaypoint second)
        {
            return first != null &&
                   second != null &&
                   string.Equals(first.Id, second.Id, StringComparison.Ordinal) &&
                   string.Equals(first.Name, second.Name, StringComparison.Ordinal) &&
                   Nullable.Equals(first.Position, second.Position) &&
                   first.Quality == second.Quality &&
                   Nullable.Equals(first.PortIdentity, second.PortIdentity) &&
                   Nullable.Equals(first.AnchorBodyIdentity, second.AnchorBodyIdentity) &&
                   Nullable.Equals(first.FromBodyIdentity, second.FromBodyIdentity) &&
                   Nullable.Equals(first.ToBodyIdentity, second.ToBodyIdentity) &&
                   first.NamingProfile == second.NamingProfile &&
                   first.BigSlotOrdinal == second.BigSlotOrdinal &&
                   first.RouteFraction == second.RouteFraction;
        }

        /// <summary>
        /// Copies into a new array and wraps it read-only, so later changes to the source list do
        /// not show through; a null source becomes an empty list.
        /// </summary>
        private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values)
        {
            return Array.AsReadOnly((values ?? Enumerable.Empty<T>()).ToArray());
        }
    }
}
