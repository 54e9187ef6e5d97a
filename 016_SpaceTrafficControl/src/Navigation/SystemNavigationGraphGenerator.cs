/*
 * Builds a navigation graph for one star system from a snapshot. The graph holds a beacon at the
 * main star and, when two different bodies with usable positions are requested, one leg between
 * them carrying spaced, jittered waypoints. GenerateDirectRoute checks the revision, adds the
 * beacon, and asks CreateBigSlots for slots in a canonical body order. CreateLeg then walks those
 * slots forward or backward to match the request. The waypoint list and the set of used IDs pass
 * through these calls so each ID enters the graph once. Slot count grows with the decade count of
 * the distance, and IDs, names and jitter come from WorldRevision seeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl.Navigation;

/// <summary>
/// Holds only constants, so one instance can serve any number of calls.
/// </summary>
public sealed class SystemNavigationGraphGenerator
{
    // Slot visibility is capped, but the raw decade count remains observable
    // through CalculateRawBigCount.
    private const int MaximumBigWaypointsPerPair = 8;

    /// <summary>
    /// The jitter span is twice this value and centred on zero. For a normalised seed between 0 and
    /// 1, a slot moves at most 5% of the leg length away from its even spacing.
    /// </summary>
    private const double BigPlacementJitterRange = 0.05;

    /// <summary>
    /// Throws on a null snapshot or on a revision for another system. Returns an unavailable empty
    /// graph when population is missing or non-positive or when data is unavailable. Otherwise it
    /// returns an available graph whose route holds at most one leg.
    /// </summary>
    public SystemNavigationGraph GenerateDirectRoute(
        NavigationSnapshot snapshot,
        NavigationBodyIdentity? originBodyIdentity,
        NavigationBodyIdentity? destinationBodyIdentity,
        WorldRevision? worldRevision = null)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        // A supplied revision is reused as is; otherwise one is built from the snapshot's system,
        // bodies and ports. Either way it must name this snapshot's system, because every ID and
        // seed below is derived from it.
        var revision = worldRevision ?? WorldRevision.Create(snapshot);
        if (revision.SystemIdentity != snapshot.System.Identity)
        {
            throw new ArgumentException(
                "The world revision belongs to a different system.",
                nameof(worldRevision));
        }

        // `is not > 0` is also true for a null population, so systems with unknown population get
        // the empty graph just like those with zero.
        if (snapshot.System.Population is not > 0 || !snapshot.IsDataAvailable)
        {
            return CreateEmptyGraph(revision, snapshot);
        }

        var waypoints = new List<NavigationWaypoint>();
        var route = new List<NavigationLeg>();
        // Ordinal set shared by the beacon and the slots, so each waypoint ID is added to the
        // graph list at most once.
        var usedWaypointIds = new HashSet<string>(StringComparer.Ordinal);

        // Prefers a body flagged as main star and falls back to the first star. Null entries in
        // Bodies are skipped by the null-conditional. If neither kind exists, mainStar is null and
        // no beacon is added.
        var mainStar = snapshot.Bodies.FirstOrDefault(body => body?.IsMainStar == true)
            ?? snapshot.Bodies.FirstOrDefault(body => body?.IsStar == true);
        AddSystemWaypoints(revision, mainStar, waypoints, usedWaypointIds);

        // Identities that don't resolve in the snapshot leave origin or destination null.
        // HasAuthoritativePosition rejects null, so the graph then has the beacon but no leg.
        var origin = originBodyIdentity is null ? null : snapshot.FindBody(originBodyIdentity.Value);
        var destination = destinationBodyIdentity is null ? null : snapshot.FindBody(destinationBodyIdentity.Value);
        // A leg is built only between two different bodies whose positions pass the authoritative
        // check; otherwise the route stays empty.
        if (HasAuthoritativePosition(origin)
            && HasAuthoritativePosition(destination)
            && origin!.Identity != destination!.Identity)
        {
            // Slots come back in canonical order. For a pair under 10 light seconds apart the list
            // is empty, and the leg carries no waypoints.
            var slots = CreateBigSlots(revision, origin, destination);
            route.Add(CreateLeg(revision, origin, destination, slots, waypoints, usedWaypointIds));
        }

        // Combines every waypoint's and leg's quality flags with bitwise OR, so a flag raised on
        // any of them appears on the graph.
        var quality = NavigationDataQuality.None;
        foreach (var waypoint in waypoints)
        {
            quality |= waypoint.Quality;
        }

        foreach (var leg in route)
        {
            quality |= leg.Quality;
        }

        // The third argument is true here and false in CreateEmptyGraph, which separates a
        // generated graph from the unavailable case.
        return new SystemNavigationGraph(
            revision,
            snapshot.System.Identity,
            true,
            waypoints,
            route,
            quality);
    }

    /// <summary>
    /// Static entry point. The generator holds no state, so a new instance per call gives the same
    /// result as reusing one.
    /// </summary>
    public static SystemNavigationGraph CreateDirectRoute(
        NavigationSnapshot snapshot,
        NavigationBodyIdentity? originBodyIdentity,
        NavigationBodyIdentity? destinationBodyIdentity,
        WorldRevision? worldRevision = null)
    {
        return new SystemNavigationGraphGenerator().GenerateDirectRoute(
            snapshot,
            originBodyIdentity,
            destinationBodyIdentity,
            worldRevision);
    }

    /// <summary>
    /// Passing no origin or destination yields either a graph with at most the main-star beacon and
    /// no legs, or the empty graph for unpopulated or unavailable systems.
    /// </summary>
    public static SystemNavigationGraph CreateBoundary(
        NavigationSnapshot snapshot,
        WorldRevision? worldRevision = null)
    {
        return CreateDirectRoute(snapshot, null, null, worldRevision);
    }

    /// <summary>
    /// Carries the snapshot's own quality flags, since there are no waypoints or legs to combine.
    /// </summary>
    private SystemNavigationGraph CreateEmptyGraph(WorldRevision revision, NavigationSnapshot snapshot)
    {
        return new SystemNavigationGraph(
            revision,
            snapshot.System.Identity,
            false,
            Array.Empty<NavigationWaypoint>(),
            Array.Empty<NavigationLeg>(),
            snapshot.Quality);
    }

    /// <summary>
    /// Precomputed data for one waypoint between two bodies, always in canonical direction.
    /// Fraction and from/to identities start from the body whose identity key sorts first, whatever
    /// order the route was requested in.
    /// </summary>
    private readonly struct BigWaypointSlot
    {
        public BigWaypointSlot(
            string id,
            string name,
            int ordinal,
            double canonicalFraction,
            NavigationPosition position,
            NavigationBodyIdentity canonicalFromBodyIdentity,
            NavigationBodyIdentity canonicalToBodyIdentity)
        {
            Id = id;
            Name = name;
            Ordinal = ordinal;
            CanonicalFraction = canonicalFraction;
            Position = position;
            CanonicalFromBodyIdentity = canonicalFromBodyIdentity;
            CanonicalToBodyIdentity = canonicalToBodyIdentity;
        }

        public string Id { get; }

        public string Name { get; }

        public int Ordinal { get; }

        /// <summary>
        /// Measured from the canonical from-body. CreateLeg turns it into 1 minus this value when
        /// walking the leg in reverse.
        /// </summary>
        public double CanonicalFraction { get; }

        public NavigationPosition Position { get; }

        public NavigationBodyIdentity CanonicalFromBodyIdentity { get; }

        public NavigationBodyIdentity CanonicalToBodyIdentity { get; }
    }

    // One system-level beacon; it is route-independent and sits at the main star.
    private void AddSystemWaypoints(
        WorldRevision revision,
        NavigationBodySnapshot? mainStar,
        List<NavigationWaypoint> waypoints,
        HashSet<string> usedWaypointIds)
    {
        // A star that is synthetic, or has a missing, non-finite or approximate position, gets no
        // beacon.
        if (!HasAuthoritativePosition(mainStar))
        {
            return;
        }

        // The ID hashes the revision ID with the star's identity key. It stays stable for one
        // revision and star, and changes whenever the revision ID changes.
        var beaconId = "nav-beacon-" + WorldRevisionSeed.ComputeHashHex(
            WorldRevisionSeed.BuildMaterial(
                "nav-beacon-id-v1",
                revision.RevisionId,
                GetIdentityKey(mainStar!.Identity)));
        // Add returns false when this ID is already in the graph; returning then keeps the list
        // free of duplicates.
        if (!usedWaypointIds.Add(beaconId))
        {
            return;
        }

        // Display name and Legacy naming profile are fixed; only the ID and position differ
        // between systems.
        waypoints.Add(new NavigationWaypoint(
            beaconId,
            "Nav Beacon",
            NavigationWaypointRole.SystemArrival,
            mainStar.Identity,
            null,
            null,
            null,
            mainStar.Position!.Value,
            NavigationDataQuality.None,
            WaypointNamingProfile.Legacy));
    }

    private NavigationLeg CreateLeg(
        WorldRevision revision,
        NavigationBodySnapshot fromBody,
        NavigationBodySnapshot toBody,
        IReadOnlyList<BigWaypointSlot> slots,
        List<NavigationWaypoint> allWaypoints,
        HashSet<string> usedWaypointIds)
    {
        // The default direction is canonical, not request-order based. A route
        // reversal walks the same slots backward so each actual emission site
        // receives the same waypoint ID and name in either traversal direction.
        var requestKey = GetIdentityKey(fromBody.Identity);
        var canonicalKey = GetIdentityKey(toBody.Identity);
        // With keys "body:3" and "id64:7", a request 3→7 gives forward true because 'b' sorts
        // before 'i'. A request 7→3 gives false, so the canonical slots are walked last to first.
        var forward = string.CompareOrdinal(requestKey, canonicalKey) <= 0;
        // Reverse here is LINQ's deferred Enumerable.Reverse over the read-only list; the slot
        // list itself is not modified.
        var orderedSlots = forward ? slots : slots.Reverse();

        var emitted = new List<NavigationWaypoint>(slots.Count);
        foreach (var slot in orderedSlots)
        {
            // Reverse traversal flips the fraction so it is measured from the requesting origin: a
            // canonical 0.3 becomes 0.7. The position is not flipped because it is an absolute
            // point.
            var emittedFraction = forward
                ? slot.CanonicalFraction
                : 1.0 - slot.CanonicalFraction;
            // The per-leg copy uses the requested from/to bodies and carries the slot ordinal. The
            // graph-level copy below keeps the canonical bodies and fraction.
            var emittedRouteWaypoint = new NavigationWaypoint(
                slot.Id,
                slot.Name,
                NavigationWaypointRole.BigWaypoint,
                null,
                fromBody.Identity,
                toBody.Identity,
                emittedFraction,
                slot.Position,
                NavigationDataQuality.None,
                WaypointNamingProfile.BigCvcvc,
                slot.Ordinal);
            emitted.Add(emittedRouteWaypoint);

            // Only the first emission of a slot ID reaches the shared graph list, and always in
            // canonical form. Reversing a route therefore never adds a second graph entry for the
            // same place.
            if (usedWaypointIds.Add(slot.Id))
            {
                allWaypoints.Add(new NavigationWaypoint(
                    slot.Id,
                    slot.Name,
                    NavigationWaypointRole.BigWaypoint,
                    null,
                    slot.CanonicalFromBodyIdentity,
                    slot.CanonicalToBodyIdentity,
                    slot.CanonicalFraction,
                    slot.Position,
                    NavigationDataQuality.None,
                    WaypointNamingProfile.BigCvcvc));
            }
        }

        return new NavigationLeg(
            fromBody.Identity,
            toBody.Identity,
            emitted,
            NavigationDataQuality.None);
    }

    /// <summary>
    /// Rechecks both positions so an unusable body yields no slots instead of dereferencing a null
    /// position.
    /// </summary>
    private static IReadOnlyList<BigWaypointSlot> CreateBigSlots(
        WorldRevision revision,
        NavigationBodySnapshot firstBody,
        NavigationBodySnapshot secondBody)
    {
        if (!HasAuthoritativePosition(firstBody) || !HasAuthoritativePosition(secondBody))
        {
            return Array.Empty<BigWaypointSlot>();
        }

        return CreateBigSlots(
            revision,
            firstBody.Identity,
            firstBody.Position!.Value,
            secondBody.Identity,
            secondBody.Position!.Value);
    }

    /// <summary>
    /// Orders the pair by ordinal comparison of identity keys. (A,B) and (B,A) therefore produce
    /// identical slots with identical IDs, names, fractions and positions.
    /// </summary>
    private static IReadOnlyList<BigWaypointSlot> CreateBigSlots(
        WorldRevision revision,
        NavigationBodyIdentity firstBodyIdentity,
        NavigationPosition firstPosition,
        NavigationBodyIdentity secondBodyIdentity,
        NavigationPosition secondPosition)
    {
        var firstKey = GetIdentityKey(firstBodyIdentity);
        var secondKey = GetIdentityKey(secondBodyIdentity);
        // Equal keys keep the given order.
        var useCanonicalAToB = string.CompareOrdinal(firstKey, secondKey) <= 0;
        var canonicalFromIdentity = useCanonicalAToB ? firstBodyIdentity : secondBodyIdentity;
        var canonicalToIdentity = useCanonicalAToB ? secondBodyIdentity : firstBodyIdentity;
        var canonicalFrom = useCanonicalAToB ? firstPosition : secondPosition;
        var canonicalTo = useCanonicalAToB ? secondPosition : firstPosition;

        var distance = canonicalFrom.DistanceTo(canonicalTo);
        // Example: 2,500 light seconds gives floor(log10 2500) = 3 slots; any distance below 10
        // gives none.
        var count = CalculateActiveBigCount(distance);
        if (count == 0)
        {
            return Array.Empty<BigWaypointSlot>();
        }

        var slots = new List<BigWaypointSlot>(count);
        // Ordinals start at 1 because CalculateBigPlacementFraction and ValidateSlotOrdinal reject
        // values below 1.
        for (var ordinal = 1; ordinal <= count; ordinal++)
        {
            var fraction = CalculateBigPlacementFraction(
                revision,
                canonicalFromIdentity,
                canonicalToIdentity,
                distance,
                ordinal);
            // One non-finite interpolated coordinate discards the whole set, rather than returning
            // a leg with gaps in its ordinals.
            if (!TryLerp(canonicalFrom, canonicalTo, fraction, out var position))
            {
                return Array.Empty<BigWaypointSlot>();
            }

            // ID and name both derive from the revision, the canonical pair and the ordinal, never
            // from position. Jitter or coordinate changes therefore don't rename a slot.
            slots.Add(new BigWaypointSlot(
                WaypointNaming.CreateBigWaypointId(
                    revision,
                    canonicalFromIdentity,
                    canonicalToIdentity,
                    ordinal),
                WaypointNaming.CreateBigIdentifier(
                    revision,
                    canonicalFromIdentity,
                    canonicalToIdentity,
                    ordinal).Code,
                ordinal,
                fraction,
                position,
                canonicalFromIdentity,
                canonicalToIdentity));
        }

        return slots;
    }

    /// <summary>
    /// Counts whole decades of distance as floor(log10(d)): 1,500 gives 3, 10 gives 1, and 9.9
    /// gives 0. Non-finite, zero, negative and sub-one distances give 0. No upper cap applies here,
    /// so 1e12 gives 12.
    /// </summary>
    public static int CalculateRawBigCount(double distanceLightSeconds)
    {
        if (!double.IsFinite(distanceLightSeconds) || distanceLightSeconds <= 0.0)
        {
            return 0;
        }

        var logDistance = Math.Floor(Math.Log10(distanceLightSeconds));
        if (!double.IsFinite(logDistance) || logDistance <= 0.0)
        {
            return 0;
        }

        return logDistance >= int.MaxValue ? int.MaxValue : (int)logDistance;
    }

    /// <summary>
    /// Caps the raw count at MaximumBigWaypointsPerPair, so every distance of 1e8 light seconds or
    /// more gets 8 slots.
    /// </summary>
    public static int CalculateActiveBigCount(double distanceLightSeconds)
    {
        return Math.Min(
            MaximumBigWaypointsPerPair,
            CalculateRawBigCount(distanceLightSeconds));
    }

    // The bounded jitter is seeded by the body pair and slot ordinal,
    // not array index.
    public static double CalculateBigPlacementFraction(
        WorldRevision revision,
        NavigationBodyIdentity firstBody,
        NavigationBodyIdentity secondBody,
        double distanceLightSeconds,
        int slotOrdinal)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(nameof(revision));
        }

        if (!double.IsFinite(distanceLightSeconds) || distanceLightSeconds <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(distanceLightSeconds));
        }

        // Spacing depends on the active count for the same distance, so the ordinal must lie in
        // 1..count. For 500 light seconds the count is 2, and ordinal 3 throws.
        var activeCount = CalculateActiveBigCount(distanceLightSeconds);
        if (slotOrdinal < 1 || slotOrdinal > activeCount)
        {
            throw new ArgumentOutOfRangeException(nameof(slotOrdinal));
        }

        // The canonical pair key makes the seed identical for both body orders. It throws if
        // either identity is unknown or both give the same key.
        var pairKey = WaypointNaming.CreateCanonicalBodyPairKey(firstBody, secondBody);
        var seed = revision.GetSeed("system-waypoints", "big-placement-v2", pairKey, slotOrdinal);
        // A seed of about int.MaxValue/2 maps to roughly 0.5, which gives close to zero jitter.
        var normalizedSeed = seed / (double)int.MaxValue;
        var jitter = normalizedSeed * (BigPlacementJitterRange * 2.0) - BigPlacementJitterRange;
        // The base spacing splits the leg into count+1 equal parts. With 3 slots, ordinal 2 sits
        // at 2/4 = 0.5 before jitter is added.
        return slotOrdinal / (double)(activeCount + 1) + jitter;
    }

    /// <summary>
    /// Interpolates each axis linearly; a fraction outside 0..1 extrapolates past the endpoints
    /// instead of clamping. Returns false with a default position if any coordinate becomes
    /// infinite or NaN.
    /// </summary>
    private static bool TryLerp(
        NavigationPosition start,
        NavigationPosition end,
        double fraction,
        out NavigationPosition position)
    {
        var x = start.XLightSeconds + (end.XLightSeconds - start.XLightSeconds) * fraction;
        var y = start.YLightSeconds + (end.YLightSeconds - start.YLightSeconds) * fraction;
        var z = start.ZLightSeconds + (end.ZLightSeconds - start.ZLightSeconds) * fraction;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            position = default;
            return false;
        }

        position = new NavigationPosition(x, y, z);
        return true;
    }

    /// <summary>
    /// A body qualifies only if it is non-synthetic and has a present, finite position. Its quality
    /// flags must also report neither a missing position nor approximate geometry.
    /// </summary>
    private static bool HasAuthoritativePosition(NavigationBodySnapshot? body)
    {
        return body is not null
            && !body.IsSynthetic
            && body.Position.HasValue
            && body.Position.Value.IsFinite
            && !body.Quality.HasFlag(NavigationDataQuality.MissingPosition)
            && !body.Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
    }

    /// <summary>
    /// A null identity maps to "none", which is distinct from the "unknown" used for identities
    /// with no key field.
    /// </summary>
    private static string GetIdentityKey(NavigationBodyIdentity? identity)
    {
        return identity is null ? "none" : GetIdentityKey(identity.Value);
    }

    /// <summary>
    /// Precedence is Id64, then body ID, then name, so a body with both IDs is keyed by Id64 alone.
    /// Names collapse runs of whitespace and are lowercased: "  Alpha   B " becomes "name:alpha b".
    /// </summary>
    private static string GetIdentityKey(NavigationBodyIdentity identity)
    {
        if (identity.Id64.HasValue)
        {
            return "id64:" + identity.Id64.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (identity.BodyId.HasValue)
        {
            return "body:" + identity.BodyId.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrWhiteSpace(identity.Name))
        {
            return "name:" + string.Join(" ", identity.Name.Trim().Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }

        return "unknown";
    }
}
