/*
 * Turns flight-plan snapshots into positioned waypoint markers and route segments for an orrery
 * view. TryResolvePositionDetailed places each waypoint by trying rendered sources in a fixed
 * order: rendered port, interpolation between two bodies, main star, then anchor body. It records
 * what it tried and why it failed on a resolution object. Project and Aggregate build sorted
 * marker sets that keep one marker per key. ProjectRouteInto keeps route order and links
 * consecutive resolved waypoints with segments. ResolveMarkerDisplayPosition moves markers that
 * sit inside a host body's visual sphere to a repeatable point just outside it, and a snapshot
 * authority decides which snapshots may be projected and is told about stale or fresh ones.
 */
using EliteG19s.Utilities;
using SharpDX;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace EliteG19s.Orreries
{
    internal static class OrreryFlightMarkerProjection
    {
        /// <summary>
        /// These are the 64-bit FNV-1a offset basis and prime. The hash is built byte by byte from
        /// identity values, so a given system and port always map to the same marker direction
        /// across runs and processes.
        /// </summary>
        private const ulong StableMarkerHashOffset = 14695981039346656037UL;
        private const ulong StableMarkerHashPrime = 1099511628211UL;

        /// <summary>
        /// Only a null role and PortWaypoint give false; every other role value counts as
        /// canonical-small.
        /// </summary>
        internal static bool IsCanonicalSmallPortRole(PortRoutePointRole? role)
        {
            return role is not (null or PortRoutePointRole.PortWaypoint);
        }

        /// <summary>
        /// On success the position is the host body's rendered position itself, with no offset.
        /// </summary>
        internal static bool TryProjectCanonicalSmallPosition(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies,
            out Vector3 position)
        {
            position = default;
            if (!TryGetCanonicalSmallProjection(waypoint, renderedBodies, out var projection))
            {
                return false;
            }

            position = projection.Position;
            return true;
        }

        /// <summary>
        /// Succeeds only for a canonical-small role with an anchor body that the index can place, a
        /// finite center and a finite radius that is not negative. A zero radius is accepted here,
        /// although TryCreateBodyRelativeMarkerPosition rejects it.
        /// </summary>
        internal static bool TryGetCanonicalSmallProjection(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies,
            out OrreryCanonicalSmallProjection projection)
        {
            projection = default;
            if (waypoint is null
                || renderedBodies is null
                || !IsCanonicalSmallPortRole(waypoint.PortRole)
                || !waypoint.AnchorBodyIdentity.HasValue
                || !renderedBodies.TryGetPosition(
                    waypoint.AnchorBodyIdentity.Value,
                    out var hostCenter,
                    out var hostVisualRadius)
                || !float.IsFinite(hostVisualRadius)
                || hostVisualRadius < 0.0f
                || !FiniteValueHelper.IsFinite(hostCenter))
            {
                return false;
            }

            projection = new OrreryCanonicalSmallProjection(
                hostCenter,
                hostCenter,
                hostVisualRadius);
            return true;
        }

        /// <summary>
        /// Returns the zero vector and leaves the resolution untouched when it is null, unresolved
        /// or has no position. Otherwise it stores the chosen point in resolution.DisplayPosition
        /// as a side effect and also returns it.
        /// </summary>
        internal static Vector3 ResolveMarkerDisplayPosition(
            NavigationSystemIdentity systemIdentity,
            FlightPlanWaypoint waypoint,
            OrreryFlightProjectionResolution resolution)
        {
            if (resolution is not null && resolution.IsResolved && resolution.Position is { } routePosition)
            {
                var displayPosition = routePosition;
                // The body-relative move is attempted only when host center and radius were
                // captured during resolution; otherwise the marker shows at the raw route
                // position.
                if (resolution.RenderedHostCenter is { } hostCenter
                    && resolution.RenderedHostVisualRadius is { } hostVisualRadius
                    && TryCreateBodyRelativeMarkerPosition(
                        systemIdentity,
                        waypoint,
                        routePosition,
                        hostCenter,
                        hostVisualRadius,
                        out var bodyRelativePosition))
                {
                    displayPosition = bodyRelativePosition;
                }

                resolution.DisplayPosition = displayPosition;
                return displayPosition;
            }

            return default;
        }

        /// <summary>
        /// Moves a route point lying strictly inside the host's visual sphere onto a sphere 1.1
        /// times the radius, along a hashed direction. Example: host at the origin with radius 10
        /// and route at (3,0,0): the distance 3 is less than 10, so the marker goes to direction
        /// times 11. A route at (12,0,0) fails and keeps its route position. displayPosition is
        /// preset to routePosition so every false return leaves it unchanged.
        /// </summary>
        internal static bool TryCreateBodyRelativeMarkerPosition(
            NavigationSystemIdentity systemIdentity,
            FlightPlanWaypoint waypoint,
            Vector3 routePosition,
            Vector3 hostCenter,
            float hostVisualRadius,
            out Vector3 displayPosition)
        {
            displayPosition = routePosition;
            // A positive radius is required, because a zero radius would place every marker on the
            // host center.
            if (!systemIdentity.IsKnown
                || waypoint?.AnchorBodyIdentity is not { IsKnown: true }
                || !FiniteValueHelper.IsFinite(routePosition)
                || !FiniteValueHelper.IsFinite(hostCenter)
                || !float.IsFinite(hostVisualRadius)
                || hostVisualRadius <= 0.0f
                || !TryCreateStableMarkerDirection(systemIdentity, waypoint, out var direction))
            {
                return false;
            }

            var distance = (routePosition - hostCenter).Length();
            // A point exactly on the surface, where the distance equals the radius, counts as
            // outside and is not moved.
            if (!float.IsFinite(distance) || distance >= hostVisualRadius)
            {
                return false;
            }

            // The factor 1.1 places the marker 10% beyond the surface. The finiteness check
            // catches a radius near float.MaxValue overflowing to infinity.
            var orbitRadius = hostVisualRadius * 1.1f;
            if (!float.IsFinite(orbitRadius) || orbitRadius <= 0.0f)
            {
                return false;
            }

            var candidate = hostCenter + (direction * orbitRadius);
            if (!FiniteValueHelper.IsFinite(candidate))
            {
                return false;
            }

            displayPosition = candidate;
            return true;
        }

        /// <summary>
        /// Derives a unit vector deterministically from the system identity and the waypoint's port
        /// or id. Id64 is preferred over the uppercased system name, and StationId over the
        /// uppercased port name; without a known port, the waypoint Id is hashed case-sensitively.
        /// Tag bytes 1 to 4 mark which kind of value follows, so equal bytes from different kinds
        /// of identity still give different hashes.
        /// </summary>
        private static bool TryCreateStableMarkerDirection(
            NavigationSystemIdentity systemIdentity,
            FlightPlanWaypoint waypoint,
            out Vector3 direction)
        {
            direction = default;
            if (!systemIdentity.IsKnown || waypoint is null)
            {
                return false;
            }

            var hash = StableMarkerHashOffset;
            if (systemIdentity.Id64.HasValue)
            {
                var value = systemIdentity.Id64.Value;
                hash = AddStableHashByte(hash, 1);
                hash = AddStableHashInt64(hash, value);
            }
            else if (!string.IsNullOrWhiteSpace(systemIdentity.Name))
            {
                hash = AddStableHashByte(hash, 2);
                hash = AddStableHashText(hash, systemIdentity.Name.ToUpperInvariant());
            }
            else
            {
                return false;
            }

            // A known port with neither station id nor name fails outright rather than falling
            // back to the waypoint Id.
            if (waypoint.PortIdentity is { IsKnown: true } portIdentity)
            {
                hash = AddStableHashByte(hash, 3);
                if (portIdentity.StationId.HasValue)
                {
                    hash = AddStableHashInt64(hash, portIdentity.StationId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(portIdentity.Name))
                {
                    hash = AddStableHashText(hash, portIdentity.Name.ToUpperInvariant());
                }
                else
                {
                    return false;
                }
            }
            else if (!string.IsNullOrWhiteSpace(waypoint.Id))
            {
                hash = AddStableHashByte(hash, 4);
                hash = AddStableHashText(hash, waypoint.Id);
            }
            else
            {
                return false;
            }

            // Two draws give z uniform in [-1, 1) and an angle theta in [0, 2π). A ring radius of
            // sqrt(1 - z²) then puts the point on the unit sphere, uniformly spread. Example: z =
            // 0 and theta = 0 give (1, 0, 0). Math.Max guards against a tiny negative from
            // rounding when z² is near 1.
            var state = hash;
            var z = (2.0 * NextStableUnit(ref state)) - 1.0;
            var theta = 2.0 * Math.PI * NextStableUnit(ref state);
            var ringRadius = Math.Sqrt(Math.Max(0.0, 1.0 - (z * z)));
            direction = new Vector3(
                (float)(ringRadius * Math.Cos(theta)),
                (float)(ringRadius * Math.Sin(theta)),
                (float)z);
            return FiniteValueHelper.IsFinite(direction) && direction.LengthSquared() > 0.0f;
        }

        /// <summary>
        /// One FNV-1a step: XOR the byte in, then multiply by the prime, wrapping modulo 2^64
        /// inside unchecked.
        /// </summary>
        private static ulong AddStableHashByte(ulong hash, byte value)
        {
            return unchecked((hash ^ value) * StableMarkerHashPrime);
        }

        /// <summary>
        /// Feeds all eight bytes low byte first, so the result does not depend on platform
        /// endianness. Negative values are hashed through their two's-complement bit pattern.
        /// </summary>
        private static ulong AddStableHashInt64(ulong hash, long value)
        {
            var safeValue = unchecked((ulong)value);
            for (var index = 0; index < 8; index++)
            {
                hash = AddStableHashByte(hash, (byte)(safeValue & 0xFF));
                safeValue >>= 8;
            }

            return hash;
        }

        /// <summary>
        /// Each UTF-16 char adds two bytes, low then high; 'A' adds 0x41 then 0x00. A null string
        /// adds nothing and leaves the hash unchanged.
        /// </summary>
        private static ulong AddStableHashText(ulong hash, string value)
        {
            var safeValue = value ?? string.Empty;
            for (var index = 0; index < safeValue.Length; index++)
            {
                var character = safeValue[index];
                hash = AddStableHashByte(hash, unchecked((byte)character));
                hash = AddStableHashByte(hash, (byte)unchecked(character >> 8));
            }

            return hash;
        }

        /// <summary>
        /// Advances the state by a fixed odd increment and then runs a bit-mixing finalizer, so
        /// successive calls give unrelated values from one seed. The top 53 bits times 2^-53 give a
        /// double in [0, 1). The largest value is (2^53 - 1)/2^53, which is exactly representable
        /// and never rounds up to 1.0.
        /// </summary>
        private static double NextStableUnit(ref ulong state)
        {
            unchecked
            {
                state += 0x9E3779B97F4A7C15UL;
                var value = state;
                value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
                value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
                value ^= value >> 31;
                return (value >> 11) * (1.0 / 9007199254740992.0);
            }
        }

        /// <summary>
        /// Throws on a null snapshot or index, and returns an empty array for an inactive or
        /// unauthorized snapshot. Waypoints that cannot be resolved are skipped. Markers for equal
        /// keys collapse to the first waypoint seen.
        /// </summary>
        internal static IReadOnlyList<OrreryFlightMarker> Project(
            FlightVisualizationSnapshot snapshot,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightSnapshotAuthority snapshotAuthority = null)
        {
            if (snapshot is null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (renderedBodies is null)
            {
                throw new ArgumentNullException(nameof(renderedBodies));
            }

            if (!snapshot.IsActive
                || !IsProjectionAuthorized(snapshot, snapshotAuthority))
            {
                return Array.Empty<OrreryFlightMarker>();
            }

            var markers = new Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker>();
            foreach (var leg in snapshot.FlightPlan.Legs)
            {
                foreach (var waypoint in leg.Waypoints)
                {
                    if (waypoint is null)
                    {
                        continue;
                    }

                    var resolution = TryResolvePositionDetailed(
                        waypoint,
                        renderedBodies);
                    if (!resolution.IsResolved)
                    {
                        continue;
                    }

                    // When the rendered port is canonical-small, its id, name and role override
                    // the waypoint's own values. Blank ids and names and a missing role fall back
                    // to the waypoint.
                    var renderedPort = default(OrreryRenderedPortPosition);
                    var hasRenderedPort = waypoint.PortIdentity.HasValue
                        && renderedBodies.TryGetPortPosition(
                            waypoint,
                            out renderedPort);
                    var isCanonicalSmall = hasRenderedPort
                        && renderedPort.IsCanonicalSmall;
                    var stationId = isCanonicalSmall
                        && !string.IsNullOrWhiteSpace(renderedPort.WaypointId)
                        ? renderedPort.WaypointId
                        : waypoint.Id;
                    var stationName = isCanonicalSmall
                        && !string.IsNullOrWhiteSpace(renderedPort.WaypointName)
                        ? renderedPort.WaypointName
                        : waypoint.Name;
                    var role = isCanonicalSmall && renderedPort.WaypointRole.HasValue
                        ? renderedPort.WaypointRole.Value
                        : waypoint.Role;
                    var displayPosition = ResolveMarkerDisplayPosition(
                        snapshot.CurrentSystemIdentity,
                        waypoint,
                        resolution);
                    // This key is built without FlightInstanceId and PlanId, which the key in
                    // ProjectRouteInto includes. Aggregate relies on these keys when it merges
                    // markers from several snapshots.
                    var key = new OrreryFlightMarkerKey(
                        snapshot.CurrentSystemIdentity,
                        snapshot.FlightPlan.WorldRevisionId,
                        stationId,
                        OrreryFlightMarkerKind.Waypoint,
                        waypoint.PortIdentity);
                    var marker = new OrreryFlightMarker(
                        key,
                        snapshot.FlightIdentity,
                        snapshot.PlanId,
                        stationId,
                        stationName,
                        role,
                        resolution.IsApproximate,
                        displayPosition,
                        projectionBranch: resolution.Branch,
                        routePosition: resolution.Position);
                    // TryAdd keeps the first marker for a key and silently drops later duplicates.
                    markers.TryAdd(marker.Key, marker);
                }
            }

            // Sorting by world revision and then waypoint id with ordinal comparison makes the
            // output order independent of dictionary enumeration order.
            return ToReadOnlyList(markers.Values);
        }

        /// <summary>
        /// The list is filled by ProjectSpeakingRouteInto, with no segment list, and then exposed
        /// only through a read-only wrapper.
        /// </summary>
        internal static IReadOnlyList<OrreryFlightMarker> ProjectSpeakingRoute(
            FlightVisualizationSnapshot snapshot,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightSnapshotAuthority snapshotAuthority = null)
        {
            var markers = new List<OrreryFlightMarker>();
            ProjectSpeakingRouteInto(
                snapshot,
                renderedBodies,
                markers,
                snapshotAuthority);
            return new ReadOnlyCollection<OrreryFlightMarker>(markers);
        }

        internal static void ProjectSpeakingRouteInto(
            FlightVisualizationSnapshot snapshot,
            OrreryRenderedBodyPositionIndex renderedBodies,
            List<OrreryFlightMarker> destination,
            OrreryFlightSnapshotAuthority snapshotAuthority = null)
        {
            ProjectSpeakingRouteInto(
                snapshot,
                renderedBodies,
                destination,
                routeSegments: null,
                snapshotAuthority);
        }

        /// <summary>
        /// Both output lists are cleared first, so a reused list never keeps markers from an
        /// earlier call, even when projection is refused. The authority records a fresh observation
        /// only when at least one marker was produced. The active-snapshot check is left to
        /// ProjectRouteInto.
        /// </summary>
        internal static void ProjectSpeakingRouteInto(
            FlightVisualizationSnapshot snapshot,
            OrreryRenderedBodyPositionIndex renderedBodies,
            List<OrreryFlightMarker> destination,
            List<OrreryFlightRouteSegment> routeSegments,
            OrreryFlightSnapshotAuthority snapshotAuthority = null)
        {
            if (snapshot is null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (renderedBodies is null)
            {
                throw new ArgumentNullException(nameof(renderedBodies));
            }

            if (destination is null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            destination.Clear();
            routeSegments?.Clear();
            if (!IsProjectionAuthorized(snapshot, snapshotAuthority))
            {
                return;
            }

            ProjectRouteInto(
                snapshot,
                renderedBodies,
                OrreryFlightMarkerKind.SpeakingRouteWaypoint,
                destination,
                routeSegments);
            if (destination.Count > 0)
            {
                snapshotAuthority?.ObserveSnapshot(
                    snapshot,
                    isStale: false);
            }
        }

        /// <summary>
        /// Keeps waypoint order, adds one marker per distinct key (the first occurrence) and, when
        /// a segment list is given, adds segments between consecutive resolved waypoints. A null
        /// leg, a null waypoint or an unresolved waypoint resets hasLast, so no segment bridges the
        /// gap. Example: A resolved, B unresolved, C resolved gives no segment at all. A repeated
        /// station still updates last, so its segments are drawn but it gets only one marker.
        /// </summary>
        internal static void ProjectRouteInto(
            FlightVisualizationSnapshot snapshot,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightMarkerKind markerKind,
            List<OrreryFlightMarker> destination,
            List<OrreryFlightRouteSegment> routeSegments = null)
        {
            if (snapshot is null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (renderedBodies is null)
            {
                throw new ArgumentNullException(nameof(renderedBodies));
            }

            if (destination is null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            // Only the two route marker kinds are accepted; any other kind throws.
            if (markerKind != OrreryFlightMarkerKind.SpeakingRouteWaypoint
                && markerKind != OrreryFlightMarkerKind.HoverRouteWaypoint)
            {
                throw new ArgumentOutOfRangeException(nameof(markerKind));
            }

            destination.Clear();
            routeSegments?.Clear();
            // An inactive snapshot, a blank flight instance id or a missing plan or legs leaves
            // both lists empty, since they were cleared just above.
            if (!snapshot.IsActive
                || string.IsNullOrWhiteSpace(snapshot.FlightInstanceId)
                || snapshot.FlightPlan?.Legs is null)
            {
                return;
            }

            var projectedKeys = new HashSet<OrreryFlightMarkerKey>();
            var hasLast = false;
            var last = default(Vector3);
            foreach (var leg in snapshot.FlightPlan.Legs)
            {
                if (leg?.Waypoints is null)
                {
                    hasLast = false;
                    continue;
                }

                foreach (var waypoint in leg.Waypoints)
                {
                    if (waypoint is null)
                    {
                        hasLast = false;
                        continue;
                    }

                    var resolution = TryResolvePositionDetailed(
                        waypoint,
                        renderedBodies);
                    // This check is stricter than the one in Project: it also demands finite
                    // coordinates and a finite, non-null position.
                    if (resolution is not { IsResolved: true, HasFiniteCoordinates: true }
                        || resolution.Position is not { } position
                        || !FiniteValueHelper.IsFinite(position))
                    {
                        hasLast = false;
                        continue;
                    }

                    if (hasLast && routeSegments is not null)
                    {
                        var segment = new OrreryFlightRouteSegment(
                            last,
                            position,
                            snapshot.FlightInstanceId,
                            snapshot.PlanId);
                        // A segment is kept only when its own endpoint check passes.
                        if (segment.HasFiniteEndpoints)
                        {
                            routeSegments.Add(segment);
                        }
                    }

                    // For a known port, the key uses the station id or port name, so different
                    // waypoints at the same physical port share one marker; otherwise the waypoint
                    // Id is used.
                    var stationId = GetPhysicalMarkerWaypointKey(waypoint);
                    var key = new OrreryFlightMarkerKey(
                        snapshot.CurrentSystemIdentity,
                        snapshot.FlightPlan.WorldRevisionId,
                        stationId,
                        markerKind,
                        waypoint.PortIdentity,
                        snapshot.FlightInstanceId,
                        snapshot.PlanId);
                    // HashSet.Add returns false for a repeated key, so the display position is
                    // computed, and written back to the resolution, only for the first occurrence.
                    if (projectedKeys.Add(key))
                    {
                        var displayPosition = ResolveMarkerDisplayPosition(
                            snapshot.CurrentSystemIdentity,
                            waypoint,
                            resolution);
                        destination.Add(new OrreryFlightMarker(
                            key,
                            snapshot.FlightIdentity,
                            snapshot.PlanId,
                            waypoint.Id,
                            waypoint.Name,
                            waypoint.Role,
                            resolution.IsApproximate,
                            displayPosition,
                            markerKind,
                            flightCode: snapshot.FlightPlan.Callsign,
                            projectionBranch: resolution.Branch,
                            routePosition: position));
                    }

                    last = position;
                    hasLast = true;
                }
            }
        }

        /// <summary>
        /// Returns the station id as text when present, else the port name, which may be null. An
        /// unknown port gives the waypoint Id, and a null waypoint gives null.
        /// </summary>
        private static string GetPhysicalMarkerWaypointKey(FlightPlanWaypoint waypoint)
        {
            if (waypoint?.PortIdentity is not { IsKnown: true } portIdentity)
            {
                return waypoint?.Id;
            }

            return portIdentity.StationId?.ToString() ?? portIdentity.Name;
        }

        /// <summary>
        /// With no authority, or for a presentation-retained snapshot, any non-null snapshot passes
        /// and nothing is recorded. A null snapshot is always refused. Otherwise the authority must
        /// authorize the snapshot and find it fresh; an authorized but stale snapshot is reported
        /// as stale and then refused.
        /// </summary>
        internal static bool IsProjectionAuthorized(
            FlightVisualizationSnapshot snapshot,
            OrreryFlightSnapshotAuthority snapshotAuthority)
        {
            if (snapshot is null || snapshotAuthority is null || snapshot.IsPresentationRetained)
            {
                return snapshot is not null;
            }

            if (!snapshotAuthority.TryAuthorizeSnapshot(
                    snapshot,
                    out _))
            {
                return false;
            }

            if (snapshotAuthority.IsSnapshotFresh(snapshot))
            {
                return true;
            }

            snapshotAuthority.ObserveSnapshot(snapshot, isStale: true);
            return false;
        }

        /// <summary>
        /// Keeps non-null, active snapshots in the requested system and visits them ordered by
        /// flight identity and then plan id (ordinal). When several snapshots yield the same marker
        /// key, the first in that order deterministically wins. Each snapshot is still checked for
        /// authorization inside Project.
        /// </summary>
        internal static IReadOnlyList<OrreryFlightMarker> Aggregate(
            IEnumerable<FlightVisualizationSnapshot> snapshots,
            NavigationSystemIdentity systemIdentity,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightSnapshotAuthority snapshotAuthority = null)
        {
            if (snapshots is null)
            {
                throw new ArgumentNullException(nameof(snapshots));
            }

            if (renderedBodies is null)
            {
                throw new ArgumentNullException(nameof(renderedBodies));
            }

            var markers = new Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker>();
            var orderedSnapshots = snapshots
                .Where(snapshot => snapshot is not null
                    && snapshot.IsActive
                    && snapshot.CurrentSystemIdentity == systemIdentity)
                .OrderBy(snapshot => snapshot.FlightIdentity, StringComparer.Ordinal)
                .ThenBy(snapshot => snapshot.PlanId, StringComparer.Ordinal);

            foreach (var snapshot in orderedSnapshots)
            {
                foreach (var marker in Project(snapshot, renderedBodies, snapshotAuthority))
                {
                    markers.TryAdd(marker.Key, marker);
                }
            }

            return ToReadOnlyList(markers.Values);
        }

        /// <summary>
        /// Flattens the detailed result; an unresolved waypoint yields the zero vector and false.
        /// </summary>
        internal static bool TryResolvePosition(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies,
            out Vector3 position,
            out bool isApproximate)
        {
            var resolution = TryResolvePositionDetailed(waypoint, renderedBodies);
            position = resolution.Position ?? default;
            isApproximate = resolution.IsApproximate;
            return resolution.IsResolved;
        }

        /// <summary>
        /// Resolution order, stopping at the first success: rendered port for canonical-small
        /// roles; for other roles with from and to bodies and a route fraction, interpolation
        /// between the two rendered bodies; rendered port; main star for MainStarTransit; anchor
        /// body for Station and ArrivalGate. Null inputs return an unresolved result with a reason
        /// instead of throwing.
        /// </summary>
        internal static OrreryFlightProjectionResolution TryResolvePositionDetailed(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies)
        {
            if (waypoint is null)
            {
                return OrreryFlightProjectionResolution.Unresolved("null-waypoint");
            }

            if (renderedBodies is null)
            {
                return OrreryFlightProjectionResolution.Unresolved("null-rendered-body-index");
            }

            // The logical position and host identity are recorded before any branch, so even
            // unresolved results carry them for diagnostics.
            var resolution = new OrreryFlightProjectionResolution
            {
                LogicalWaypoint = OrreryFlightProjectionValueHelpers.ToLogicalPosition(waypoint),
                LogicalWaypointWasProvided = waypoint.Position is not null,
                HostBodyIdentity = waypoint.AnchorBodyIdentity
            };
            resolution.HasFiniteLogicalWaypoint = resolution.LogicalWaypoint.HasValue;
            // Host center and radius captured here are what ResolveMarkerDisplayPosition later
            // uses to push markers outside the body.
            CaptureRenderedHostGeometry(waypoint, renderedBodies, resolution);
            var canonicalSmallRolePort = IsCanonicalSmallPortRole(waypoint.PortRole);
            if (canonicalSmallRolePort
                && TryResolveRenderedPortPosition(waypoint, renderedBodies, resolution))
            {
                return resolution;
            }

            var hasFrom = waypoint.FromBodyIdentity.HasValue;
            var hasTo = waypoint.ToBodyIdentity.HasValue;

            var fromPosition = default(Vector3);
            var toPosition = default(Vector3);
            var hasFromPosition = hasFrom
                && renderedBodies.TryGetPosition(waypoint.FromBodyIdentity.Value, out fromPosition);
            var hasToPosition = hasTo
                && renderedBodies.TryGetPosition(waypoint.ToBodyIdentity.Value, out toPosition);
            resolution.HostLookupAttempted = hasFrom || hasTo;
            // This flag needs both endpoints; the anchor branch may later set it to true on its
            // own.
            resolution.HostLookupSucceeded = hasFromPosition && hasToPosition;

            if (!canonicalSmallRolePort
                && hasFrom
                && hasTo)
            {
                if (waypoint.RouteFraction.HasValue)
                {
                    if (hasFromPosition && hasToPosition)
                    {
                        // The fraction is clamped to [0, 1], so the point never leaves the
                        // segment. Example: from (0,0,0) to (10,0,0) with 0.25 gives (2.5,0,0),
                        // and 1.7 clamps to 1 and gives (10,0,0).
                        var localFraction = (float)Math.Clamp(
                            waypoint.RouteFraction.Value,
                            0.0,
                            1.0);
                        var interpolatedPosition = fromPosition
                            + ((toPosition - fromPosition) * localFraction);
                        if (FiniteValueHelper.IsFinite(interpolatedPosition))
                        {
                            resolution.IsResolved = true;
                            resolution.Branch = OrreryFlightProjectionBranch.BodyLineInterpolation;
                            resolution.Position = interpolatedPosition;
                            resolution.HasFiniteRenderedPosition = true;
                            resolution.RenderedStart = fromPosition;
                            resolution.RenderedEnd = toPosition;
                            resolution.IsApproximate = waypoint.IsApproximate;
                            return resolution;
                        }

                        // The reason is recorded but resolution continues; it survives as the
                        // final reason unless a later source succeeds or the logical waypoint is
                        // non-finite.
                        resolution.FailureReason = "non-finite-body-interpolation";
                    }
                    else
                    {
                        resolution.FailureReason = "missing-body-endpoint";
                    }
                }
            }

            // For roles other than canonical-small, the port is tried only after interpolation, so
            // a valid body interpolation takes precedence over the rendered port.
            if (TryResolveRenderedPortPosition(waypoint, renderedBodies, resolution))
            {
                return resolution;
            }

            if (waypoint.Role == FlightPlanWaypointRole.MainStarTransit)
            {
                resolution.MainStarLookupAttempted = true;
                if (renderedBodies.TryGetMainStarPosition(out var mainStarPosition))
                {
                    resolution.IsResolved = true;
                    resolution.Branch = OrreryFlightProjectionBranch.MainStarFallback;
                    resolution.Position = mainStarPosition;
                    // A non-finite main-star position still counts as resolved; only
                    // HasFiniteRenderedPosition reports the problem. This fallback is always
                    // marked approximate.
                    resolution.HasFiniteRenderedPosition = FiniteValueHelper.IsFinite(mainStarPosition);
                    resolution.IsApproximate = true;
                    resolution.MainStarLookupSucceeded = true;
                    resolution.UsedMainStarFallback = true;
                    resolution.PositionSource = "main-star";
                    return resolution;
                }
            }

            // The compound OR keeps an earlier from-body or to-body attempt recorded.
            resolution.HostLookupAttempted |= waypoint.AnchorBodyIdentity.HasValue;
            if (UsesAnchor(waypoint.Role)
                && waypoint.AnchorBodyIdentity.HasValue
                && renderedBodies.TryGetPosition(waypoint.AnchorBodyIdentity.Value, out var anchorPosition))
            {
                resolution.IsResolved = true;
                resolution.Branch = OrreryFlightProjectionBranch.HostBody;
                resolution.Position = anchorPosition;
                resolution.HasFiniteRenderedPosition = FiniteValueHelper.IsFinite(anchorPosition);
                resolution.IsApproximate = true;
                resolution.HostLookupSucceeded = true;
                // The null-coalescing assignments fill the sources only if nothing set them
                // earlier.
                resolution.StationPositionSource ??= "host-body";
                resolution.PositionSource ??= "host-body";
                UpdateHostRelativeRenderedDistance(resolution);
                return resolution;
            }

            resolution.Branch = OrreryFlightProjectionBranch.Unresolved;
            // Reason precedence: a provided but non-finite logical waypoint, then any reason
            // recorded earlier, then by which lookups were tried: port, host, main star, none.
            // Example: a waypoint with an unrendered port identity and no usable host gives
            // "missing-port-and-host".
            resolution.FailureReason = resolution.LogicalWaypointWasProvided && !resolution.HasFiniteLogicalWaypoint
                ? "non-finite-logical-waypoint"
                : resolution.FailureReason
                    ?? (resolution.PortLookupAttempted
                        ? "missing-port-and-host"
                        : resolution.HostLookupAttempted
                            ? "missing-host-body"
                            : resolution.MainStarLookupAttempted
                                ? "missing-main-star"
                                : "no-projection-source");
            return resolution;
        }

        /// <summary>
        /// PortLookupAttempted is overwritten on every call, so it reflects the latest attempt. The
        /// branch is DirectRenderedPort when the port came from "waypoint-position" or is
        /// canonical-small, otherwise LegacyRenderedPort. The result is approximate if either the
        /// port or the waypoint is.
        /// </summary>
        private static bool TryResolveRenderedPortPosition(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightProjectionResolution resolution)
        {
            resolution.PortLookupAttempted = waypoint.PortIdentity.HasValue;
            if (!resolution.PortLookupAttempted
                || !renderedBodies.TryGetPortPosition(waypoint, out var renderedPort))
            {
                return false;
            }

            resolution.IsResolved = true;
            resolution.Branch = string.Equals(
                renderedPort.Source,
                "waypoint-position",
                StringComparison.Ordinal)
                || renderedPort.IsCanonicalSmall
                    ? OrreryFlightProjectionBranch.DirectRenderedPort
                    : OrreryFlightProjectionBranch.LegacyRenderedPort;
            resolution.Position = renderedPort.Position;
            resolution.HasFiniteRenderedPosition = FiniteValueHelper.IsFinite(renderedPort.Position);
            resolution.IsApproximate = renderedPort.IsApproximate || waypoint.IsApproximate;
            resolution.PortLookupSucceeded = true;
            resolution.StationPositionSource = renderedPort.Source;
            resolution.PositionSource = renderedPort.Source;
            ApplyRenderedPortEvidence(waypoint, renderedPort, renderedBodies, resolution);
            return true;
        }

        /// <summary>
        /// Center and radius are stored even when non-finite; the HasFiniteRenderedHostGeometry
        /// flag tells consumers whether to use them. A zero radius still counts as finite geometry
        /// here.
        /// </summary>
        private static void CaptureRenderedHostGeometry(
            FlightPlanWaypoint waypoint,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightProjectionResolution resolution)
        {
            if (waypoint?.AnchorBodyIdentity is not { } hostBodyIdentity
                || renderedBodies is null
                || !renderedBodies.TryGetPosition(
                    hostBodyIdentity,
                    out var hostPosition,
                    out var hostVisualRadius))
            {
                return;
            }

            resolution.RenderedHostCenter = hostPosition;
            resolution.RenderedHostVisualRadius = hostVisualRadius;
            resolution.HasFiniteRenderedHostGeometry = FiniteValueHelper.IsFinite(hostPosition)
                && float.IsFinite(hostVisualRadius)
                && hostVisualRadius >= 0.0f;
        }

        /// <summary>
        /// Geometry from the port takes precedence over the anchor lookup. If the port gives a
        /// center but no radius, the radius captured earlier by CaptureRenderedHostGeometry
        /// remains. The direction is the port's own finite, non-zero direction if present, else the
        /// unit vector from host center to port, else the direction of the logical waypoint from
        /// the origin.
        /// </summary>
        private static void ApplyRenderedPortEvidence(
            FlightPlanWaypoint waypoint,
            OrreryRenderedPortPosition renderedPort,
            OrreryRenderedBodyPositionIndex renderedBodies,
            OrreryFlightProjectionResolution resolution)
        {
            resolution.HostBodyIdentity ??= waypoint?.AnchorBodyIdentity;
            if (renderedPort.RenderedHostCenter is { } hostCenter)
            {
                resolution.RenderedHostCenter = hostCenter;
            }
            else if (waypoint?.AnchorBodyIdentity is { } hostIdentity
                && renderedBodies.TryGetPosition(hostIdentity, out var hostPosition, out var hostVisualRadius))
            {
                resolution.RenderedHostCenter = hostPosition;
                resolution.RenderedHostVisualRadius = hostVisualRadius;
            }

            if (renderedPort.RenderedHostVisualRadius is { } renderedHostVisualRadius)
            {
                resolution.RenderedHostVisualRadius = renderedHostVisualRadius;
            }

            // The finiteness flag is recomputed because center and radius may now come from
            // different sources.
            resolution.HasFiniteRenderedHostGeometry = resolution.RenderedHostCenter is { } currentHostCenter
                && resolution.RenderedHostVisualRadius is { } currentHostVisualRadius
                && FiniteValueHelper.IsFinite(currentHostCenter)
                && float.IsFinite(currentHostVisualRadius)
                && currentHostVisualRadius >= 0.0f;

            if (renderedPort.RenderedDirection is { } directedDirection
                && FiniteValueHelper.IsFinite(directedDirection)
                && directedDirection.LengthSquared() > 0.0f)
            {
                resolution.RenderedDirection = directedDirection;
                resolution.DirectionSource = renderedPort.RenderedDirectionSource;
            }
            else if (resolution.RenderedHostCenter is { } directionHostCenter
                && TryGetDirectionFromRenderedPosition(
                    directionHostCenter,
                    renderedPort.Position,
                    out var vectorDirection))
            {
                resolution.RenderedDirection = vectorDirection;
                resolution.DirectionSource = "rendered-host-vector";
            }
            else if (TryGetOutwardDirection(
                waypoint,
                out var outwardDirection,
                out var outwardDirectionSource))
            {
                resolution.RenderedDirection = outwardDirection;
                resolution.DirectionSource = outwardDirectionSource;
            }

            // The display gap is copied as given, without validation.
            resolution.ConfiguredDisplayGap = renderedPort.ConfiguredDisplayGap;
            UpdateHostRelativeRenderedDistance(resolution);
        }

        /// <summary>
        /// Stores the distance from host center to the resolved position. When either is missing or
        /// the distance is non-finite, any earlier value is left in place.
        /// </summary>
        private static void UpdateHostRelativeRenderedDistance(
            OrreryFlightProjectionResolution resolution)
        {
            if (resolution?.RenderedHostCenter is not { } hostCenter
                || resolution.Position is not { } position)
            {
                return;
            }

            var distance = (position - hostCenter).Length();
            if (float.IsFinite(distance))
            {
                resolution.HostRelativeRenderedDistance = distance;
            }
        }

        /// <summary>
        /// Coincident points give length 0 and fail, so no zero direction is ever returned as a
        /// success.
        /// </summary>
        private static bool TryGetDirectionFromRenderedPosition(
            Vector3 hostPosition,
            Vector3 position,
            out Vector3 direction)
        {
            direction = default;
            var delta = position - hostPosition;
            var length = delta.Length();
            if (!float.IsFinite(length) || length <= 0.0f)
            {
                return false;
            }

            direction = delta / length;
            return FiniteValueHelper.IsFinite(direction) && direction.LengthSquared() > 0.0f;
        }

        /// <summary>
        /// Only Station and ArrivalGate may fall back to their anchor body's position.
        /// </summary>
        private static bool UsesAnchor(FlightPlanWaypointRole role)
        {
            return role is FlightPlanWaypointRole.Station
                or FlightPlanWaypointRole.ArrivalGate;
        }

        /// <summary>
        /// Ordinal ordering makes the list order culture-independent and repeatable.
        /// </summary>
        private static IReadOnlyList<OrreryFlightMarker> ToReadOnlyList(
            IEnumerable<OrreryFlightMarker> markers)
        {
            return new ReadOnlyCollection<OrreryFlightMarker>(
                markers
                    .OrderBy(marker => marker.Key.WorldRevisionId, StringComparer.Ordinal)
                    .ThenBy(marker => marker.Key.WaypointId, StringComparer.Ordinal)
                    .ToArray());
        }

        private static bool TryGetOutwardDirection(
            FlightPlanWaypoint waypoint,
            out Vector3 direction)
        {
            return TryGetOutwardDirection(
                waypoint,
                out direction,
                out _);
        }

        /// <summary>
        /// Normalizes the logical light-second position taken as a vector from the origin, using
        /// doubles before casting to float. Example: (3, 0, 4) has length 5 and gives (0.6, 0,
        /// 0.8). A missing or non-finite position, or a zero length, returns false.
        /// </summary>
        private static bool TryGetOutwardDirection(
            FlightPlanWaypoint waypoint,
            out Vector3 direction,
            out string directionSource)
        {
            directionSource = null;
            if (waypoint.Position is not { IsFinite: true } logicalPosition)
            {
                direction = default;
                return false;
            }

            var position = new OrreryPosition(
                logicalPosition.XLightSeconds,
                logicalPosition.YLightSeconds,
                logicalPosition.ZLightSeconds);
            directionSource = "waypoint-position";
            var length = position.Length;
            if (!double.IsFinite(length) || length <= 0.0)
            {
                direction = default;
                return false;
            }

            direction = new Vector3(
                (float)(position.XLightSeconds / length),
                (float)(position.YLightSeconds / length),
                (float)(position.ZLightSeconds / length));

            return FiniteValueHelper.IsFinite(direction) && direction.LengthSquared() > 0.0f;
        }
    }
}
