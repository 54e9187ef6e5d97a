/*
 * Turns flight visualization snapshots into orrery markers for one star system. Snapshots are
 * first filtered to active ones in the given system. Route views (speaking or hovered) then pick
 * one snapshot by flight instance, ranked by visualization version, runtime version, capture ticks
 * and plan id. Aggregate views order all remaining snapshots by flight identity and plan id and
 * build at most one marker per marker key. Positions come from the runtime's current segment,
 * resolved against the rendered body index through port-transition interpolation, committed
 * body-line interpolation, an anchor waypoint, or main-star and host-body fallbacks. An optional
 * snapshot authority gates non-retained snapshots and receives each outcome through
 * ObserveSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EliteG19s.Utilities;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;
using Vector3 = SharpDX.Vector3;

namespace EliteG19s.Orreries;

/// <summary>
/// Holds no fields. Each method works only on its arguments, on caller-supplied buffers, and on the
/// snapshot authority it is given.
/// </summary>
internal static class OrreryCurrentFlightMarkerProjection
{
    /// <summary>
    /// Allocating wrapper over ProjectSpeakingRouteInto. The filled list is returned through a
    /// read-only wrapper, so callers cannot add or remove markers.
    /// </summary>
    internal static IReadOnlyList<OrreryFlightMarker> ProjectSpeakingRoute(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? speakingFlightInstanceId,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        List<OrreryFlightMarker> markers = new();
        ProjectSpeakingRouteInto(
            snapshots,
            systemIdentity,
            renderedBodies,
            speakingFlightInstanceId,
            markers,
            snapshotAuthority);
        return new ReadOnlyCollection<OrreryFlightMarker>(markers);
    }

    /// <summary>
    /// Reuses the caller's destination list. The list is cleared before selection, so a blank
    /// instance id or no matching snapshot leaves it empty instead of holding the previous call's
    /// markers. Projection of the single chosen snapshot is delegated to
    /// OrreryFlightMarkerProjection together with the authority.
    /// </summary>
    internal static void ProjectSpeakingRouteInto(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? speakingFlightInstanceId,
        List<OrreryFlightMarker> destination,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (renderedBodies == null) throw new ArgumentNullException(nameof(renderedBodies));
        if (destination == null) throw new ArgumentNullException(nameof(destination));

        destination.Clear();
        FlightVisualizationSnapshot? snapshot = SelectSpeakingSnapshot(
            snapshots,
            systemIdentity,
            speakingFlightInstanceId);
        if (snapshot == null)
        {
            return;
        }

        OrreryFlightMarkerProjection.ProjectSpeakingRouteInto(
            snapshot,
            renderedBodies,
            destination,
            snapshotAuthority);
    }

    /// <summary>
    /// Returns null for a blank instance id without enumerating. Among active snapshots in this
    /// system whose FlightInstanceId matches exactly (ordinal, case-sensitive), it keeps the one
    /// CompareSpeakingSnapshots ranks highest. Replacement needs a strictly greater result, so an
    /// exact tie keeps the snapshot met first.
    /// </summary>
    internal static FlightVisualizationSnapshot? SelectSpeakingSnapshot(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        string? speakingFlightInstanceId)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (string.IsNullOrWhiteSpace(speakingFlightInstanceId))
        {
            return null;
        }

        FlightVisualizationSnapshot? selected = null;
        foreach (FlightVisualizationSnapshot snapshot in snapshots)
        {
            if (snapshot == null ||
                !snapshot.IsActive ||
                snapshot.CurrentSystemIdentity != systemIdentity ||
                !string.Equals(
                    snapshot.FlightInstanceId,
                    speakingFlightInstanceId,
                    StringComparison.Ordinal))
            {
                continue;
            }

            if (selected == null || CompareSpeakingSnapshots(snapshot, selected) > 0)
            {
                selected = snapshot;
            }
        }

        return selected;
    }

    /// <summary>
    /// Ranks by VisualizationVersion, then RuntimeVersion, then CapturedAtTicks, then ordinal
    /// PlanId. For example, versions (5, 2) beat (4, 9) because the visualization version decides
    /// first. With both versions equal, the later capture tick wins.
    /// </summary>
    private static int CompareSpeakingSnapshots(
        FlightVisualizationSnapshot left,
        FlightVisualizationSnapshot right)
    {
        int version = left.VisualizationVersion.CompareTo(right.VisualizationVersion);
        if (version != 0)
        {
            return version;
        }

        int runtimeVersion = left.RuntimeVersion.CompareTo(right.RuntimeVersion);
        if (runtimeVersion != 0)
        {
            return runtimeVersion;
        }

        int capturedAt = left.CapturedAtTicks.CompareTo(right.CapturedAtTicks);
        return capturedAt != 0
            ? capturedAt
            : StringComparer.Ordinal.Compare(left.PlanId, right.PlanId);
    }

    /// <summary>
    /// Ordered markers, optionally limited to one flight identity. No snapshot is flagged speaking
    /// here, so every marker gets the plain Flight kind.
    /// </summary>
    internal static IReadOnlyList<OrreryFlightMarker> Aggregate(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? flightIdentity = null,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        return AggregateCore(
            snapshots,
            systemIdentity,
            renderedBodies,
            flightIdentity,
            speakingFlightIdentity: null,
            snapshotAuthority);
    }

    /// <summary>
    /// Markers for every flight in the system. The speaking flight is matched by FlightIdentity,
    /// not by instance id, and is flagged on its marker.
    /// </summary>
    internal static IReadOnlyList<OrreryFlightMarker> AggregateAll(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? speakingFlightIdentity = null,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        return AggregateCore(
            snapshots,
            systemIdentity,
            renderedBodies,
            filterFlightIdentity: null,
            speakingFlightIdentity,
            snapshotAuthority);
    }

    /// <summary>
    /// Buffer-reusing form of AggregateAll. All three caller collections are cleared first and
    /// overwritten on every call, so they must not be shared between overlapping calls. The first
    /// snapshot to produce a given marker key keeps it, and later duplicates are dropped by TryAdd.
    /// </summary>
    internal static void AggregateAllInto(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? speakingFlightIdentity,
        List<OrreryFlightMarker> destination,
        List<FlightVisualizationSnapshot> orderedSnapshotBuffer,
        Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker> markerBuffer,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        if (orderedSnapshotBuffer == null) throw new ArgumentNullException(nameof(orderedSnapshotBuffer));
        if (markerBuffer == null) throw new ArgumentNullException(nameof(markerBuffer));
        if (renderedBodies == null) throw new ArgumentNullException(nameof(renderedBodies));

        destination.Clear();
        orderedSnapshotBuffer.Clear();
        markerBuffer.Clear();

        // Applies the same filter as AggregateCore without a flight filter: null, inactive and
        // other-system snapshots are skipped.
        foreach (FlightVisualizationSnapshot snapshot in snapshots)
        {
            if (snapshot == null ||
                !snapshot.IsActive ||
                snapshot.CurrentSystemIdentity != systemIdentity)
            {
                continue;
            }

            orderedSnapshotBuffer.Add(snapshot);
        }

        // Sorting gives the output the same flight-identity-then-plan-id order that AggregateCore
        // gets from OrderBy/ThenBy.
        orderedSnapshotBuffer.Sort(CompareSnapshots);
        for (int i = 0; i < orderedSnapshotBuffer.Count; i++)
        {
            FlightVisualizationSnapshot snapshot = orderedSnapshotBuffer[i];
            // A blank speaking identity flags nothing. Otherwise the match is ordinal on
            // FlightIdentity.
            bool speaking = !string.IsNullOrWhiteSpace(speakingFlightIdentity) &&
                string.Equals(
                    snapshot.FlightIdentity,
                    speakingFlightIdentity,
                    StringComparison.Ordinal);
            if (TryCreateCoordinatorMarker(
                    snapshot,
                    renderedBodies,
                    speaking,
                    snapshotAuthority,
                    out OrreryFlightMarker? marker))
            {
                markerBuffer.TryAdd(marker!.Key, marker);
            }
        }

        foreach (OrreryFlightMarker marker in markerBuffer.Values)
        {
            destination.Add(marker);
        }
    }

    /// <summary>
    /// Returns the two exact rendered route points around the speaking flight, or null. It applies
    /// only to a SpeakingFlight marker that is flagged speaking and belongs to this system, and any
    /// null input yields null. The backing snapshot must match the marker field by field (identity,
    /// instance, plan, capture ticks and both versions). A marker built from an older snapshot
    /// therefore frames nothing rather than a different leg.
    /// </summary>
    internal static OrreryFlightRouteFramingContext? ResolveRouteFramingContext(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryFlightMarker? marker,
        OrreryRenderedBodyPositionIndex renderedBodies,
        OrreryFlightSnapshotAuthority snapshotAuthority)
    {
        if (snapshots == null ||
            marker?.MarkerKind != OrreryFlightMarkerKind.SpeakingFlight ||
            !marker.IsSpeaking ||
            marker.Key.SystemIdentity != systemIdentity ||
            renderedBodies == null ||
            snapshotAuthority == null)
        {
            return null;
        }

        FlightVisualizationSnapshot? snapshot = null;
        foreach (FlightVisualizationSnapshot candidate in snapshots)
        {
            // Retained snapshots are skipped here even though TryCreateCoordinatorMarker can draw
            // them. Framing only uses a live snapshot that IsProjectionAuthorized accepts, and the
            // first exact match is taken.
            if (candidate == null ||
                !candidate.IsActive ||
                candidate.IsPresentationRetained ||
                candidate.CurrentSystemIdentity != systemIdentity ||
                !string.Equals(
                    candidate.FlightIdentity,
                    marker.FlightIdentity,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    candidate.FlightInstanceId,
                    marker.Key.FlightInstanceId,
                    StringComparison.Ordinal) ||
                !string.Equals(candidate.PlanId, marker.PlanId, StringComparison.Ordinal) ||
                candidate.CapturedAtTicks != marker.CapturedAtTicks ||
                candidate.RuntimeVersion != marker.RuntimeVersion ||
                candidate.VisualizationVersion != marker.VisualizationVersion ||
                !OrreryFlightMarkerProjection.IsProjectionAuthorized(
                    candidate,
                    snapshotAuthority))
            {
                continue;
            }

            snapshot = candidate;
            break;
        }

        FlightPlan? plan = snapshot?.FlightPlan;
        FlightRuntimeSnapshot? runtime = snapshot?.RuntimeSnapshot;
        FlightRouteSegmentSample? segment = runtime?.CurrentSegment;
        // The route catalog must be valid, carry exact geometry and share identity with the
        // runtime segment. The runtime's current leg must also be the leg the segment was sampled
        // on. Otherwise the indices found below might not describe the leg being flown.
        if (plan == null ||
            runtime?.CurrentLeg == null ||
            segment == null ||
            plan.RouteCatalog is not { } catalog ||
            !catalog.IsValid ||
            !catalog.HasExactGeometry ||
            !catalog.Identity.Equals(segment.Identity) ||
            runtime.CurrentLeg.Sequence != segment.LegSequence ||
            !string.Equals(runtime.CurrentLeg.LegId, segment.LegId, StringComparison.Ordinal) ||
            !TryGetRoutePositionInterval(
                catalog.OrderedRoutePoints,
                segment,
                out int fromRouteIndex,
                out int toRouteIndex,
                out bool isStationary))
        {
            return null;
        }

        // Both route points must resolve exactly in this system. An approximate position, or an
        // endpoint that belongs to another system, makes the whole context null.
        if (!TryGetAdjacentRoutePointIndices(
                catalog.OrderedRoutePoints,
                fromRouteIndex,
                toRouteIndex,
                isStationary,
                out int previousRouteIndex,
                out int nextRouteIndex) ||
            !TryResolveExactLocalRoutePointPosition(
                plan,
                catalog.OrderedRoutePoints,
                previousRouteIndex,
                systemIdentity,
                renderedBodies,
                out Vector3 leftPosition) ||
            !TryResolveExactLocalRoutePointPosition(
                plan,
                catalog.OrderedRoutePoints,
                nextRouteIndex,
                systemIdentity,
                renderedBodies,
                out Vector3 rightPosition))
        {
            return null;
        }

        FlightPlanWaypoint leftWaypoint = catalog.OrderedRoutePoints[previousRouteIndex];
        FlightPlanWaypoint rightWaypoint = catalog.OrderedRoutePoints[nextRouteIndex];

        // The key names the two route points by waypoint id rather than by position. It therefore
        // changes only when the flight moves to a different pair of points, not while it advances
        // inside one interval.
        var key = new OrreryFlightRouteFramingKey(
            systemIdentity,
            snapshot!.FlightIdentity,
            snapshot.FlightInstanceId,
            plan.PlanId,
            CreateWaypointAnchorKey(leftWaypoint),
            CreateWaypointAnchorKey(rightWaypoint));

        return new OrreryFlightRouteFramingContext(
            key,
            new[] { leftPosition, rightPosition });
    }

    /// <summary>
    /// Maps the segment onto catalog indices. A stationary anchor gives from == to at the anchor's
    /// index. A body-line transit needs both ids found, with to after from. Any other segment kind,
    /// or an id missing from the catalog, returns false.
    /// </summary>
    private static bool TryGetRoutePositionInterval(
        IReadOnlyList<FlightPlanWaypoint> orderedRoutePoints,
        FlightRouteSegmentSample segment,
        out int fromRouteIndex,
        out int toRouteIndex,
        out bool isStationary)
    {
        fromRouteIndex = -1;
        toRouteIndex = -1;
        isStationary = false;
        if (orderedRoutePoints == null || segment == null)
        {
            return false;
        }

        if (segment.Kind == FlightRouteSegmentKind.StationaryAnchor)
        {
            fromRouteIndex = FindRouteWaypointIndex(
                orderedRoutePoints,
                segment.AnchorWaypointId);
            toRouteIndex = fromRouteIndex;
            // Stationary is only reported when the anchor id was found, so a -1 index never
            // reaches the caller as stationary.
            isStationary = fromRouteIndex >= 0;
            return isStationary;
        }

        if (segment.Kind != FlightRouteSegmentKind.BodyLineTransit)
        {
            return false;
        }

        fromRouteIndex = FindRouteWaypointIndex(
            orderedRoutePoints,
            segment.FromWaypointId);
        toRouteIndex = FindRouteWaypointIndex(
            orderedRoutePoints,
            segment.ToWaypointId);
        // Only ordering is checked here. The one-step spacing is enforced later by
        // TryGetAdjacentRoutePointIndices.
        return fromRouteIndex >= 0 && toRouteIndex > fromRouteIndex;
    }

    /// <summary>
    /// Linear ordinal search in which the first matching id wins. Null entries never match because
    /// of the null-conditional, and a blank id returns -1 at once.
    /// </summary>
    private static int FindRouteWaypointIndex(
        IReadOnlyList<FlightPlanWaypoint> routePoints,
        string? waypointId)
    {
        if (routePoints == null || string.IsNullOrWhiteSpace(waypointId))
        {
            return -1;
        }

        for (int i = 0; i < routePoints.Count; i++)
        {
            if (string.Equals(
                    routePoints[i]?.Id,
                    waypointId,
                    StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Picks the pair of consecutive route points to frame. A stationary point at index i uses (i,
    /// i+1), or (i-1, i) when it is the last point; with 4 points, i = 3 gives (2, 3). A transit
    /// must span exactly one step, so from 2 to 4 is rejected here even though
    /// TryGetRoutePositionInterval accepts it.
    /// </summary>
    private static bool TryGetAdjacentRoutePointIndices(
        IReadOnlyList<FlightPlanWaypoint> orderedRoutePoints,
        int fromRouteIndex,
        int toRouteIndex,
        bool isStationary,
        out int previousRouteIndex,
        out int nextRouteIndex)
    {
        previousRouteIndex = -1;
        nextRouteIndex = -1;
        if (orderedRoutePoints == null || orderedRoutePoints.Count < 2)
        {
            return false;
        }

        if (isStationary)
        {
            if (fromRouteIndex < 0 || fromRouteIndex >= orderedRoutePoints.Count)
            {
                return false;
            }

            if (fromRouteIndex < orderedRoutePoints.Count - 1)
            {
                previousRouteIndex = fromRouteIndex;
                nextRouteIndex = fromRouteIndex + 1;
            }
            else if (fromRouteIndex > 0)
            {
                previousRouteIndex = fromRouteIndex - 1;
                nextRouteIndex = fromRouteIndex;
            }
            else
            {
                return false;
            }
        }
        else
        {
            if (fromRouteIndex < 0 ||
                toRouteIndex != fromRouteIndex + 1 ||
                toRouteIndex >= orderedRoutePoints.Count)
            {
                return false;
            }

            previousRouteIndex = fromRouteIndex;
            nextRouteIndex = toRouteIndex;
        }

        // A null entry at either index fails rather than producing a half-filled pair.
        return orderedRoutePoints[previousRouteIndex] != null &&
               orderedRoutePoints[nextRouteIndex] != null;
    }

    /// <summary>
    /// Resolves one route point to a rendered position for framing.
    /// </summary>
    private static bool TryResolveExactLocalRoutePointPosition(
        FlightPlan plan,
        IReadOnlyList<FlightPlanWaypoint> orderedRoutePoints,
        int routeIndex,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        out Vector3 position)
    {
        position = default;
        // The first route point is accepted only when the plan originates in this system, and the
        // last only when it ends here, so an endpoint tied to another system is never framed.
        // Interior points skip this check.
        if (plan == null ||
            orderedRoutePoints == null ||
            routeIndex < 0 ||
            routeIndex >= orderedRoutePoints.Count ||
            (routeIndex == 0 && plan.OriginSystem != systemIdentity) ||
            (routeIndex == orderedRoutePoints.Count - 1 &&
             plan.DestinationSystem != systemIdentity))
        {
            return false;
        }

        FlightPlanWaypoint waypoint = orderedRoutePoints[routeIndex];
        OrreryFlightProjectionResolution resolution = OrreryFlightMarkerProjection.TryResolvePositionDetailed(
            waypoint,
            renderedBodies);
        // Framing accepts only exact results. Approximate, non-finite or position-less resolutions
        // fail, and each axis is checked for finiteness again below.
        if (!resolution.IsResolved ||
            resolution.IsApproximate ||
            !resolution.HasFiniteRenderedPosition ||
            !resolution.Position.HasValue)
        {
            return false;
        }

        position = resolution.Position.Value;
        return float.IsFinite(position.X) &&
               float.IsFinite(position.Y) &&
               float.IsFinite(position.Z);
    }

    /// <summary>
    /// The anchor key is the waypoint id with a "waypoint:" prefix. A null id concatenates as empty
    /// and gives just the prefix.
    /// </summary>
    private static string CreateWaypointAnchorKey(FlightPlanWaypoint waypoint)
    {
        return "waypoint:" + waypoint.Id;
    }

    /// <summary>
    /// Ordinal order by FlightIdentity, then PlanId. Used as the comparison for AggregateAllInto's
    /// List.Sort.
    /// </summary>
    private static int CompareSnapshots(
        FlightVisualizationSnapshot left,
        FlightVisualizationSnapshot right)
    {
        int byFlightIdentity = StringComparer.Ordinal.Compare(
            left.FlightIdentity,
            right.FlightIdentity);
        return byFlightIdentity != 0
            ? byFlightIdentity
            : StringComparer.Ordinal.Compare(left.PlanId, right.PlanId);
    }

    /// <summary>
    /// Shared body of Aggregate and AggregateAll, where a blank filter identity keeps all flights.
    /// The deferred LINQ query runs once inside the foreach. OrderBy is stable, so snapshots equal
    /// on both keys keep input order and the earlier one claims a shared marker key. The result is
    /// copied into an array, so the returned list does not track the dictionary.
    /// </summary>
    private static IReadOnlyList<OrreryFlightMarker> AggregateCore(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? filterFlightIdentity,
        string? speakingFlightIdentity,
        OrreryFlightSnapshotAuthority? snapshotAuthority)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (renderedBodies == null) throw new ArgumentNullException(nameof(renderedBodies));

        var markersByKey = new Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker>();
        IEnumerable<FlightVisualizationSnapshot> ordered = snapshots
            .Where(snapshot =>
                snapshot != null &&
                snapshot.IsActive &&
                snapshot.CurrentSystemIdentity == systemIdentity &&
                (string.IsNullOrWhiteSpace(filterFlightIdentity) ||
                 string.Equals(snapshot.FlightIdentity, filterFlightIdentity, StringComparison.Ordinal)))
            .OrderBy(snapshot => snapshot.FlightIdentity, StringComparer.Ordinal)
            .ThenBy(snapshot => snapshot.PlanId, StringComparer.Ordinal);

        foreach (FlightVisualizationSnapshot snapshot in ordered)
        {
            bool speaking = !string.IsNullOrWhiteSpace(speakingFlightIdentity) &&
                string.Equals(snapshot.FlightIdentity, speakingFlightIdentity, StringComparison.Ordinal);
            if (!TryCreateCoordinatorMarker(
                    snapshot,
                    renderedBodies,
                    speaking,
                    snapshotAuthority,
                    out OrreryFlightMarker? marker))
            {
                continue;
            }

            markersByKey.TryAdd(marker!.Key, marker);
        }

        return new ReadOnlyCollection<OrreryFlightMarker>(markersByKey.Values.ToArray());
    }

    /// <summary>
    /// Builds one marker or returns false. With an authority, a non-retained snapshot must
    /// authorize and be fresh, while a retained one bypasses both checks. A stale snapshot is
    /// observed with isStale true. Later failures and success are observed as not stale, and an
    /// authorization failure is not observed at all.
    /// </summary>
    private static bool TryCreateCoordinatorMarker(
        FlightVisualizationSnapshot snapshot,
        OrreryRenderedBodyPositionIndex renderedBodies,
        bool isSpeaking,
        OrreryFlightSnapshotAuthority? snapshotAuthority,
        out OrreryFlightMarker? marker)
    {
        marker = null;
        if (snapshotAuthority != null)
        {
            // TryAuthorizeSnapshot's out value is discarded; only the pass or fail result is used.
            if (!snapshot.IsPresentationRetained &&
                !snapshotAuthority.TryAuthorizeSnapshot(snapshot, out _))
            {
                return false;
            }

            if (!snapshot.IsPresentationRetained &&
                !snapshotAuthority.IsSnapshotFresh(snapshot))
            {
                snapshotAuthority.ObserveSnapshot(snapshot, isStale: true);
                return false;
            }
        }

        FlightRuntimeSnapshot? runtime = snapshot.RuntimeSnapshot;
        FlightRouteSegmentSample? segment = runtime?.CurrentSegment;
        // A terminal route is dropped unless it is holding, retained for presentation or in an
        // active conversation. Those kept cases continue to the lifecycle-stationary branch below.
        if (runtime == null ||
            (runtime.IsRouteTerminal &&
             runtime.RouteLifecycle != FlightRouteLifecycle.Holding &&
             !snapshot.IsPresentationRetained &&
             !snapshot.IsConversationActive) ||
            segment == null)
        {
            snapshotAuthority?.ObserveSnapshot(snapshot, isStale: false);
            return false;
        }

        // Committed indexes advance only over rendered waypoint intervals.
        // Terminal waits, malformed payloads and live uncommitted inputs stay
        // explicitly stationary at the authoritative in-system endpoint.
        OrreryFlightProjectionResolution? resolution;
        if (runtime.IsRouteTerminal)
        {
            resolution = TryResolveLifecycleStationaryPositionDetailed(
                runtime,
                renderedBodies);
        }
        else
        {
            OrreryFlightProjectionResolution? transitionResolution =
                TryResolveTransitionPositionDetailed(
                    runtime,
                    renderedBodies);
            // The port-transition interpolation is used only when it resolved. Otherwise the
            // segment-based resolution is used, and the transition attempt's lookup provenance is
            // merged into it.
            resolution = transitionResolution?.IsResolved == true
                ? transitionResolution
                : TryResolvePositionDetailed(
                    runtime,
                    segment,
                    renderedBodies);
            resolution?.MergeLookupProvenance(transitionResolution);
        }

        if (resolution == null || !resolution.IsResolved || !resolution.Position.HasValue)
        {
            snapshotAuthority?.ObserveSnapshot(snapshot, isStale: false);
            return false;
        }

        snapshotAuthority?.ObserveSnapshot(snapshot, isStale: false);
        // The anchor waypoint is looked up only for stationary segments that were not placed by
        // transition interpolation. An interpolated marker lies between two waypoints, so no
        // single anchor applies.
        FlightPlanWaypoint? waypoint = segment.Kind == FlightRouteSegmentKind.StationaryAnchor &&
                                      resolution.Branch != OrreryFlightProjectionBranch.TransitionInterpolation
            ? FindWaypoint(
                runtime.FlightPlan,
                segment.LegSequence,
                segment.LegId,
                segment.AnchorWaypointId)
            : null;
        // The display position can differ from the raw resolved position, which is passed
        // separately as the last constructor argument below.
        Vector3 markerPosition = OrreryFlightMarkerProjection.ResolveMarkerDisplayPosition(
            snapshot.CurrentSystemIdentity,
            waypoint,
            resolution);
        Vector3? markerRenderedStart = null;
        Vector3? markerRenderedEnd = null;
        // Rendered start and end are kept only for the speaking flight on a body-line transit.
        // Every other marker carries null endpoints.
        if (isSpeaking &&
            segment.Kind == FlightRouteSegmentKind.BodyLineTransit &&
            resolution.RenderedStart.HasValue &&
            resolution.RenderedEnd.HasValue)
        {
            markerRenderedStart = resolution.RenderedStart;
            markerRenderedEnd = resolution.RenderedEnd;
        }
        // When the segment carries no role, it falls back to TransitMidpoint. For a transit, the
        // role of the interpolated from-waypoint takes precedence over the segment's own
        // from-role.
        FlightPlanWaypointRole waypointRole = segment.Kind == FlightRouteSegmentKind.StationaryAnchor
            ? segment.AnchorWaypointRole ?? FlightPlanWaypointRole.TransitMidpoint
            : resolution.BodyLineFromWaypointRole ?? segment.FromWaypointRole ?? FlightPlanWaypointRole.TransitMidpoint;
        // The key always uses the Flight kind, whatever the display kind. A flight's key therefore
        // does not change when it starts or stops speaking, and AggregateAll deduplicates speaking
        // and silent markers alike.
        marker = new OrreryFlightMarker(
            new OrreryFlightMarkerKey(
                snapshot.CurrentSystemIdentity,
                snapshot.PlanId,
                snapshot.FlightIdentity,
                OrreryFlightMarkerKind.Flight,
                FlightInstanceId: snapshot.FlightInstanceId),
            snapshot.FlightIdentity,
            snapshot.PlanId,
            snapshot.FlightIdentity,
            snapshot.FlightPlan.Callsign,
            waypointRole,
            resolution.IsApproximate,
            markerPosition,
            isSpeaking ? OrreryFlightMarkerKind.SpeakingFlight : OrreryFlightMarkerKind.Flight,
            isSpeaking,
            markerRenderedStart,
            markerRenderedEnd,
            snapshot.FlightIdentity,
            resolution.Branch,
            snapshot.CapturedAtTicks,
            snapshot.RuntimeVersion,
            snapshot.VisualizationVersion,
            resolution.Position!.Value);
        return true;
    }

    /// <summary>
    /// This overload selects through SelectFlightSnapshot and checks IsProjectionAuthorized. It
    /// then projects with the SpeakingRouteWaypoint kind and can also fill route segments.
    /// </summary>
    internal static void ProjectSpeakingRouteInto(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? speakingFlightInstanceId,
        List<OrreryFlightMarker> destination,
        List<OrreryFlightRouteSegment>? routeSegments,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        ProjectSelectedRouteInto(
            snapshots,
            systemIdentity,
            renderedBodies,
            speakingFlightInstanceId,
            OrreryFlightMarkerKind.SpeakingRouteWaypoint,
            destination,
            routeSegments,
            snapshotAuthority);
    }

    /// <summary>
    /// Allocating hover variant. It passes no segment list, so only waypoint markers are collected.
    /// </summary>
    internal static IReadOnlyList<OrreryFlightMarker> ProjectHoverRoute(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? hoveredFlightInstanceId,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        List<OrreryFlightMarker> markers = new();
        ProjectHoverRouteInto(
            snapshots,
            systemIdentity,
            renderedBodies,
            hoveredFlightInstanceId,
            markers,
            routeSegments: null,
            snapshotAuthority);
        return new ReadOnlyCollection<OrreryFlightMarker>(markers);
    }

    internal static void ProjectHoverRouteInto(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? hoveredFlightInstanceId,
        List<OrreryFlightMarker> destination,
        List<OrreryFlightRouteSegment>? routeSegments,
        OrreryFlightSnapshotAuthority? snapshotAuthority = null)
    {
        ProjectSelectedRouteInto(
            snapshots,
            systemIdentity,
            renderedBodies,
            hoveredFlightInstanceId,
            OrreryFlightMarkerKind.HoverRouteWaypoint,
            destination,
            routeSegments,
            snapshotAuthority);
    }

    /// <summary>
    /// Common body of the speaking and hover route projections. Both outputs are cleared before any
    /// early return, so a blank id, no match or an unauthorized snapshot leaves them empty. The
    /// authority observes the snapshot as not stale only when at least one marker was produced.
    /// </summary>
    private static void ProjectSelectedRouteInto(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        OrreryRenderedBodyPositionIndex renderedBodies,
        string? flightInstanceId,
        OrreryFlightMarkerKind markerKind,
        List<OrreryFlightMarker> destination,
        List<OrreryFlightRouteSegment>? routeSegments,
        OrreryFlightSnapshotAuthority? snapshotAuthority)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (renderedBodies == null) throw new ArgumentNullException(nameof(renderedBodies));
        if (destination == null) throw new ArgumentNullException(nameof(destination));

        destination.Clear();
        routeSegments?.Clear();
        FlightVisualizationSnapshot? snapshot = SelectFlightSnapshot(
            snapshots,
            systemIdentity,
            flightInstanceId);
        if (snapshot == null ||
            !OrreryFlightMarkerProjection.IsProjectionAuthorized(snapshot, snapshotAuthority))
        {
            return;
        }

        OrreryFlightMarkerProjection.ProjectRouteInto(
            snapshot,
            renderedBodies,
            markerKind,
            destination,
            routeSegments);
        if (destination.Count > 0)
        {
            snapshotAuthority?.ObserveSnapshot(snapshot, isStale: false);
        }
    }

    /// <summary>
    /// Same filter and ranking as SelectSpeakingSnapshot, keyed on FlightInstanceId. It is used for
    /// both speaking and hover routes.
    /// </summary>
    internal static FlightVisualizationSnapshot? SelectFlightSnapshot(
        IEnumerable<FlightVisualizationSnapshot> snapshots,
        NavigationSystemIdentity systemIdentity,
        string? flightInstanceId)
    {
        if (snapshots == null) throw new ArgumentNullException(nameof(snapshots));
        if (string.IsNullOrWhiteSpace(flightInstanceId))
        {
            return null;
        }

        FlightVisualizationSnapshot? selected = null;
        foreach (FlightVisualizationSnapshot snapshot in snapshots)
        {
            if (snapshot == null ||
                !snapshot.IsActive ||
                snapshot.CurrentSystemIdentity != systemIdentity ||
                !string.Equals(
                    snapshot.FlightInstanceId,
                    flightInstanceId,
                    StringComparison.Ordinal))
            {
                continue;
            }

            if (selected == null || CompareSpeakingSnapshots(snapshot, selected) > 0)
            {
                selected = snapshot;
            }
        }

        return selected;
    }

    /// <summary>
    /// Resolves the current segment as a stationary position. A resolved result is then relabelled
    /// as hold or terminal, and its logical and rendered endpoints are cleared, so a holding or
    /// finished flight shows as a point with no segment. Unresolved results are returned unchanged.
    /// </summary>
    private static OrreryFlightProjectionResolution? TryResolveLifecycleStationaryPositionDetailed(
        FlightRuntimeSnapshot runtime,
        OrreryRenderedBodyPositionIndex renderedBodies)
    {
        OrreryFlightProjectionResolution? resolution = TryResolvePositionDetailed(
            runtime,
            runtime?.CurrentSegment,
            renderedBodies);
        if (resolution == null || !resolution.IsResolved)
        {
            return resolution;
        }

        resolution.Branch = runtime!.RouteLifecycle == FlightRouteLifecycle.Holding
            ? OrreryFlightProjectionBranch.HoldLifecycle
            : OrreryFlightProjectionBranch.TerminalLifecycle;
        resolution.LogicalStart = null;
        resolution.LogicalEnd = null;
        resolution.RenderedStart = null;
        resolution.RenderedEnd = null;
        return resolution;
    }

    /// <summary>
    /// Interpolates a port departure or approach leg while the runtime still reports a
    /// stationary-anchor segment. It travels from the leg's first waypoint to its last, ignoring
    /// any waypoints in between.
    /// </summary>
    private static OrreryFlightProjectionResolution? TryResolveTransitionPositionDetailed(
        FlightRuntimeSnapshot runtime,
        OrreryRenderedBodyPositionIndex renderedBodies)
    {
        // Returns null, so the caller falls back to segment resolution, unless there is a finite
        // leg fraction and a stationary-anchor segment.
        if (runtime?.CurrentLeg?.Fraction == null ||
            !double.IsFinite(runtime.CurrentLeg.Fraction.Value) ||
            runtime.CurrentSegment?.Kind != FlightRouteSegmentKind.StationaryAnchor)
        {
            return null;
        }

        // An active hold keeps the flight at its anchor instead of moving it along the transition.
        if (runtime.ActiveHold != null)
        {
            return null;
        }

        FlightPlanLeg? transitionLeg = runtime.FlightPlan?.Legs?
            .FirstOrDefault(candidate =>
                candidate.Sequence == runtime.CurrentLeg.Sequence &&
                string.Equals(
                    candidate.Id,
                    runtime.CurrentLeg.LegId,
                    StringComparison.Ordinal));
        // The leg is matched by both sequence and id, must be a port departure or approach, and
        // needs at least two waypoints to give distinct endpoints.
        if (transitionLeg == null ||
            (transitionLeg.Kind != FlightPlanLegKind.PortDeparture &&
             transitionLeg.Kind != FlightPlanLegKind.PortApproach) ||
            transitionLeg.Waypoints == null ||
            transitionLeg.Waypoints.Count < 2)
        {
            return null;
        }

        FlightPlanWaypoint fromWaypoint = transitionLeg.Waypoints[0];
        FlightPlanWaypoint toWaypoint = transitionLeg.Waypoints[^1];
        OrreryFlightProjectionResolution fromResolution =
            OrreryFlightMarkerProjection.TryResolvePositionDetailed(
                fromWaypoint,
                renderedBodies);
        OrreryFlightProjectionResolution toResolution =
            OrreryFlightMarkerProjection.TryResolvePositionDetailed(
                toWaypoint,
                renderedBodies);
        // The failure object is built up front so it carries both endpoint lookups' provenance,
        // whether it is returned here or after a non-finite interpolation.
        var failure = OrreryFlightProjectionResolution.Unresolved(
            "transition-endpoint-unresolved");
        failure.MergeLookupProvenance(fromResolution);
        failure.MergeLookupProvenance(toResolution);
        if (!fromResolution.IsResolved ||
            !toResolution.IsResolved ||
            !fromResolution.Position.HasValue ||
            !toResolution.Position.HasValue)
        {
            return failure;
        }

        double localFraction = runtime.CurrentLeg.Fraction.Value;
        double globalFraction;
        // Prefers the whole-flight fraction. When that cannot be derived, the leg's own fraction
        // is eased instead. Either way the result is flagged approximate.
        double fraction = TryResolveWholeFlightTransitionFraction(
            runtime,
            transitionLeg,
            out globalFraction)
                ? globalFraction
                : EaseSegmentFraction(localFraction);
        var factor = (float)fraction;
        // Linear interpolation. For example, endpoints at x = 0 and x = 10 with factor 0.25 place
        // the marker at x = 2.5.
        Vector3 position = fromResolution.Position.Value +
                           (toResolution.Position.Value - fromResolution.Position.Value) *
                           factor;
        if (!FiniteValueHelper.IsFinite(position))
        {
            failure.FailureReason = "non-finite-transition-interpolation";
            return failure;
        }

        return new OrreryFlightProjectionResolution
        {
            IsResolved = true,
            Branch = OrreryFlightProjectionBranch.TransitionInterpolation,
            Position = position,
            IsApproximate = true,
            LogicalStart = OrreryFlightProjectionValueHelpers.ToLogicalPosition(fromWaypoint),
            LogicalEnd = OrreryFlightProjectionValueHelpers.ToLogicalPosition(toWaypoint),
            RenderedStart = fromResolution.Position,
            RenderedEnd = toResolution.Position,
            StationPositionSource = fromResolution.StationPositionSource ?? toResolution.StationPositionSource,
            UsedMainStarFallback = fromResolution.UsedMainStarFallback || toResolution.UsedMainStarFallback,
            UsedFallbackCenter = fromResolution.UsedFallbackCenter || toResolution.UsedFallbackCenter
        };
    }

    /// <summary>
    /// Maps whole-flight progress onto this leg. The leg's share of the plan's estimated distance
    /// gives the interval [globalStart, globalEnd]. The parabolic progress at the leg's start and
    /// end times must match those bounds within 1e-9, or the method returns false. Example: leg
    /// distances 10, 20 and 70 out of a total of 100, with the transition leg second, give [0.1,
    /// 0.3]. A current progress of 0.2 then yields (0.2 - 0.1) / 0.2 = 0.5.
    /// </summary>
    private static bool TryResolveWholeFlightTransitionFraction(
        FlightRuntimeSnapshot runtime,
        FlightPlanLeg transitionLeg,
        out double fraction)
    {
        fraction = 0;
        // Requires a positive planned duration, positive finite total and leg distances, and a
        // positive leg duration. The leg's elapsed time may not exceed its duration, and the
        // flight's active time may not be behind it.
        if (runtime?.CurrentLeg == null ||
            transitionLeg == null ||
            runtime.PlannedDuration is not { } totalDuration ||
            totalDuration <= TimeSpan.Zero ||
            runtime.FlightPlan.EstimatedDistanceLightSeconds is not { } totalDistance ||
            !double.IsFinite(totalDistance) ||
            totalDistance <= 0 ||
            transitionLeg.EstimatedDistanceLightSeconds is not { } transitionDistance ||
            !double.IsFinite(transitionDistance) ||
            transitionDistance <= 0 ||
            runtime.CurrentLeg.Duration is not { } legDuration ||
            legDuration <= TimeSpan.Zero ||
            runtime.CurrentLeg.Elapsed > legDuration ||
            runtime.ActiveElapsed < runtime.CurrentLeg.Elapsed)
        {
            return false;
        }

        System.Collections.Generic.IReadOnlyList<FlightPlanLeg> legs = runtime.FlightPlan.Legs;
        int transitionIndex = -1;
        // The leg is found by reference, so it must be the very instance held in this plan's Legs.
        for (int i = 0; i < legs.Count; i++)
        {
            if (ReferenceEquals(legs[i], transitionLeg))
            {
                transitionIndex = i;
                break;
            }
        }

        if (transitionIndex < 0)
        {
            return false;
        }

        // Any earlier leg with a missing, non-finite or negative distance fails, since the leg's
        // starting offset would be unknown.
        double accumulatedBefore = 0;
        for (int i = 0; i < transitionIndex; i++)
        {
            if (legs[i].EstimatedDistanceLightSeconds is not { } previousDistance ||
                !double.IsFinite(previousDistance) ||
                previousDistance < 0)
            {
                return false;
            }

            accumulatedBefore += previousDistance;
            if (!double.IsFinite(accumulatedBefore))
            {
                return false;
            }
        }

        double accumulatedAfter = accumulatedBefore + transitionDistance;
        // The bounds must lie within [0, 1] and enclose a non-zero span, or the division further
        // down would be meaningless.
        double globalStart = accumulatedBefore / totalDistance;
        double globalEnd = accumulatedAfter / totalDistance;
        if (!double.IsFinite(accumulatedAfter) ||
            !double.IsFinite(globalStart) ||
            !double.IsFinite(globalEnd) ||
            globalStart < 0 ||
            globalEnd > 1 ||
            globalEnd <= globalStart)
        {
            return false;
        }

        // Rejects windows that run past the total duration. Comparing legDuration with
        // totalDuration - activeWithinLeg keeps the later sum within totalDuration without adding
        // two possibly large TimeSpans first.
        TimeSpan activeWithinLeg = runtime.ActiveElapsed - runtime.CurrentLeg.Elapsed;
        if (activeWithinLeg > totalDuration || legDuration > totalDuration - activeWithinLeg)
        {
            return false;
        }

        TimeSpan activeStart = activeWithinLeg;
        TimeSpan activeEnd = activeWithinLeg + legDuration;
        double pointStart = FlightProgressEstimator.CalculateParabolicProgress(activeStart, totalDuration);
        double pointEnd = FlightProgressEstimator.CalculateParabolicProgress(activeEnd, totalDuration);
        // Absorbs floating-point rounding when matching time-based progress against the distance
        // share.
        const double endpointTolerance = 1e-9;
        if (Math.Abs(pointStart - globalStart) > endpointTolerance ||
            Math.Abs(pointEnd - globalEnd) > endpointTolerance)
        {
            return false;
        }

        double pointCurrent = FlightProgressEstimator.CalculateParabolicProgress(
            runtime.ActiveElapsed,
            totalDuration);
        // Rescales global progress into the leg: 0 at globalStart and 1 at globalEnd.
        fraction = (pointCurrent - globalStart) / (globalEnd - globalStart);
        if (!double.IsFinite(fraction))
        {
            return false;
        }

        // Clamped so progress that slightly overshoots keeps the marker inside the leg.
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        return true;
    }

    /// <summary>
    /// Segment-based position resolution. A body-line transit interpolates between its committed
    /// waypoint pair. Otherwise the anchor waypoint is tried first, then the main star for
    /// MainStarTransit anchors, then the anchor's host body. Each failed step leaves its flags on
    /// the same resolution object, which is returned unresolved if nothing matches.
    /// </summary>
    private static OrreryFlightProjectionResolution? TryResolvePositionDetailed(
        FlightRuntimeSnapshot runtime,
        FlightRouteSegmentSample? segment,
        OrreryRenderedBodyPositionIndex renderedBodies)
    {
        if (segment == null)
        {
            return OrreryFlightProjectionResolution.Unresolved("missing-segment");
        }

        if (renderedBodies == null)
        {
            return OrreryFlightProjectionResolution.Unresolved("missing-rendered-body-index");
        }

        var resolution = new OrreryFlightProjectionResolution();
        if (segment.Kind == FlightRouteSegmentKind.BodyLineTransit)
        {
            // Set before validation so the flag survives the early returns below.
            resolution.HostLookupAttempted =
                segment.FromBodyIdentity.HasValue || segment.ToBodyIdentity.HasValue;
            if (!TryResolveCommittedBodyLineWaypoints(
                    runtime,
                    segment,
                    out FlightPlanWaypoint? fromWaypoint,
                    out FlightPlanWaypoint? toWaypoint,
                    out double localFraction,
                    out string? endpointFailure))
            {
                resolution.Branch = OrreryFlightProjectionBranch.Unresolved;
                resolution.FailureReason = endpointFailure;
                return resolution;
            }

            OrreryFlightProjectionResolution fromResolution =
                OrreryFlightMarkerProjection.TryResolvePositionDetailed(
                    fromWaypoint!,
                    renderedBodies);
            OrreryFlightProjectionResolution toResolution =
                OrreryFlightMarkerProjection.TryResolvePositionDetailed(
                    toWaypoint!,
                    renderedBodies);
            resolution.MergeLookupProvenance(fromResolution);
            resolution.MergeLookupProvenance(toResolution);
            if (!fromResolution.IsResolved ||
                !fromResolution.Position.HasValue ||
                !toResolution.IsResolved ||
                !toResolution.Position.HasValue)
            {
                resolution.Branch = OrreryFlightProjectionBranch.Unresolved;
                resolution.FailureReason = "missing-committed-waypoint-geometry";
                return resolution;
            }

            // The committed local fraction is applied linearly here. Easing is used only in the
            // transition path's fallback.
            var factor = (float)localFraction;
            Vector3 interpolated = fromResolution.Position.Value +
                                   (toResolution.Position.Value - fromResolution.Position.Value) *
                                   factor;
            if (!FiniteValueHelper.IsFinite(interpolated))
            {
                resolution.Branch = OrreryFlightProjectionBranch.Unresolved;
                resolution.FailureReason = "non-finite-waypoint-interpolation";
                return resolution;
            }

            resolution.IsResolved = true;
            resolution.Branch = OrreryFlightProjectionBranch.BodyLineInterpolation;
            resolution.Position = interpolated;
            resolution.RenderedStart = fromResolution.Position;
            resolution.RenderedEnd = toResolution.Position;
            resolution.LogicalStart = OrreryFlightProjectionValueHelpers.ToLogicalPosition(fromWaypoint!);
            resolution.LogicalEnd = OrreryFlightProjectionValueHelpers.ToLogicalPosition(toWaypoint!);
            resolution.BodyLineFromWaypointRole = fromWaypoint!.Role;
            // The result is approximate if the segment or either endpoint lookup is.
            resolution.IsApproximate = segment.IsApproximate || fromResolution.IsApproximate || toResolution.IsApproximate;
            return resolution;
        }

        FlightPlanWaypoint? waypoint = FindWaypoint(
            runtime?.FlightPlan,
            segment.LegSequence,
            segment.LegId,
            segment.AnchorWaypointId);
        if (waypoint != null)
        {
            // A resolved waypoint lookup is returned as is. An unresolved one becomes the base for
            // the fallbacks and keeps its flags and failure reason.
            resolution = OrreryFlightMarkerProjection.TryResolvePositionDetailed(waypoint, renderedBodies);
            if (resolution.IsResolved)
            {
                return resolution;
            }
        }

        // The main-star fallback is tried only for MainStarTransit anchors. Other anchors go
        // straight to the host body.
        if (segment.AnchorWaypointRole == FlightPlanWaypointRole.MainStarTransit)
        {
            resolution ??= new OrreryFlightProjectionResolution();
            resolution.MainStarLookupAttempted = true;
            if (renderedBodies.TryGetMainStarPosition(out Vector3 mainStarPosition))
            {
                resolution.IsResolved = true;
                resolution.Branch = OrreryFlightProjectionBranch.MainStarFallback;
                resolution.Position = mainStarPosition;
                resolution.IsApproximate = true;
                resolution.MainStarLookupSucceeded = true;
                resolution.UsedMainStarFallback = true;
                return resolution;
            }
        }

        resolution ??= new OrreryFlightProjectionResolution();
        resolution.HostLookupAttempted =
            resolution.HostLookupAttempted || segment.AnchorBodyIdentity.HasValue;
        if (segment.AnchorBodyIdentity.HasValue &&
            renderedBodies.TryGetPosition(segment.AnchorBodyIdentity.Value, out Vector3 hostPosition))
        {
            resolution.IsResolved = true;
            resolution.Branch = OrreryFlightProjectionBranch.HostBody;
            resolution.Position = hostPosition;
            resolution.IsApproximate = segment.IsApproximate;
            resolution.HostLookupSucceeded = true;
            resolution.StationPositionSource ??= "host-body";
            return resolution;
        }

        resolution.Branch = OrreryFlightProjectionBranch.Unresolved;
        // ??= keeps any earlier, more specific failure reason from the waypoint lookup.
        resolution.FailureReason ??= "missing-anchor-projection-source";
        return resolution;
    }

    /// <summary>
    /// Checks that the sampled segment still belongs to this runtime before its waypoints are used.
    /// Each check has its own failure reason, and both waypoints are null whenever it returns
    /// false.
    /// </summary>
    private static bool TryResolveCommittedBodyLineWaypoints(
        FlightRuntimeSnapshot runtime,
        FlightRouteSegmentSample segment,
        out FlightPlanWaypoint? fromWaypoint,
        out FlightPlanWaypoint? toWaypoint,
        out double localFraction,
        out string? failureReason)
    {
        fromWaypoint = null;
        toWaypoint = null;
        localFraction = 0;
        failureReason = "missing-visual-waypoint-endpoints";
        // Plan id and scenario signature must match exactly, or the segment was sampled from a
        // different plan or scenario.
        if (runtime == null ||
            segment == null ||
            !string.Equals(runtime.PlanId, segment.PlanId, StringComparison.Ordinal) ||
            !string.Equals(
                runtime.ScenarioSignature,
                segment.ScenarioSignature,
                StringComparison.Ordinal))
        {
            failureReason = "committed-segment-identity-mismatch";
            return false;
        }

        FlightRouteLegSample? currentLeg = runtime.CurrentLeg;
        if (currentLeg == null ||
            currentLeg.Sequence != segment.LegSequence ||
            !string.Equals(currentLeg.LegId, segment.LegId, StringComparison.Ordinal))
        {
            failureReason = "committed-segment-leg-mismatch";
            return false;
        }

        FlightPlanLeg? leg = runtime.FlightPlan?.Legs?.FirstOrDefault(candidate =>
            candidate.Sequence == segment.LegSequence &&
            string.Equals(candidate.Id, segment.LegId, StringComparison.Ordinal));
        if (leg == null)
        {
            failureReason = "missing-leg";
            return false;
        }

        // SegmentIndex names the from-waypoint, and its successor must exist. For example, index 2
        // on a leg with 3 waypoints fails because index 3 does not exist.
        int fromIndex = segment.SegmentIndex ?? -1;
        if (leg.Waypoints == null ||
            fromIndex < 0 ||
            fromIndex + 1 >= leg.Waypoints.Count)
        {
            failureReason = "committed-segment-index-invalid";
            return false;
        }

        fromWaypoint = leg.Waypoints[fromIndex];
        toWaypoint = leg.Waypoints[fromIndex + 1];
        // Both ids and both roles must equal the segment's, so a plan whose waypoints were
        // reordered or replaced is rejected instead of interpolated.
        if (fromWaypoint == null ||
            toWaypoint == null ||
            !string.Equals(
                fromWaypoint.Id,
                segment.FromWaypointId,
                StringComparison.Ordinal) ||
            fromWaypoint.Role != segment.FromWaypointRole ||
            !string.Equals(
                toWaypoint.Id,
                segment.ToWaypointId,
                StringComparison.Ordinal) ||
            toWaypoint.Role != segment.ToWaypointRole)
        {
            fromWaypoint = null;
            toWaypoint = null;
            failureReason = "committed-segment-endpoint-mismatch";
            return false;
        }

        // The local fraction must be present, finite and within [0, 1].
        if (segment.LocalFraction is not { } fraction ||
            !double.IsFinite(fraction) ||
            fraction < 0 ||
            fraction > 1)
        {
            fromWaypoint = null;
            toWaypoint = null;
            failureReason = "invalid-committed-segment-local-fraction";
            return false;
        }

        localFraction = fraction;
        failureReason = null;
        return true;
    }

    /// <summary>
    /// Returns null for a missing plan, leg or waypoint. The leg must match both sequence and id,
    /// and the first waypoint with the exact id wins.
    /// </summary>
    private static FlightPlanWaypoint? FindWaypoint(
        FlightPlan? plan,
        int legSequence,
        string? legId,
        string? waypointId)
    {
        if (plan == null)
        {
            return null;
        }

        FlightPlanLeg? leg = plan.Legs?.FirstOrDefault(candidate =>
            candidate.Sequence == legSequence &&
            string.Equals(candidate.Id, legId, StringComparison.Ordinal));
        if (leg == null)
        {
            return null;
        }

        return leg.Waypoints?.FirstOrDefault(waypoint =>
            string.Equals(waypoint?.Id, waypointId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Thin wrapper over FlightProgressEstimator.EaseInOut, used for the local fallback fraction of
    /// port transitions.
    /// </summary>
    internal static double EaseSegmentFraction(double fraction)
    {
        return FlightProgressEstimator.EaseInOut(fraction);
    }

    /// <summary>
    /// Shortens a flight code to its tail for display. Blank input gives an empty string. A
    /// trailing " Heavy" in any case is removed first.
    /// </summary>
    internal static string AbbreviateFlightCode(string? flightCode)
    {
        if (string.IsNullOrWhiteSpace(flightCode))
        {
            return string.Empty;
        }

        string value = flightCode.Trim();
        if (value.EndsWith(" Heavy", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^6].TrimEnd();
        }

        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Keeps the last two characters when the code ends in a letter, otherwise the last three.
        // For example, "XY 1234 Heavy" becomes "XY 1234" and then "234", while "AB12C" gives "2C".
        // A code no longer than the kept length is returned whole.
        int length = char.IsLetter(value[^1]) ? 2 : 3;
        return value.Length <= length ? value : value[^length..];
    }
}
