/*
 * Builds an immutable navigation snapshot of one star system from an orrery model and its source
 * system data. CreateSnapshot reads the model through OrrerySystem.Read and hands it to
 * CreateSnapshotCore. That method first turns every model body into a BodyDraft holding its
 * position at the epoch and its quality flags. It then lists each station together with a resolved
 * host body, and finally builds body snapshots that carry the ports attached to them. Quality
 * flags from the system, bodies and ports are OR-ed together into one overall flag set for the
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EddbModel = EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;

namespace SpaceTrafficControl.Navigation;

public static class NavigationSourceAdapter
{
    /// <summary>
    /// Tolerances are in the same units as DistanceToArrival. The wider value applies only on the
    /// first pass, which considers only direct system bodies; the second pass, over all bodies,
    /// uses the tighter value.
    /// </summary>
    private const double DirectStationBodyDistanceTolerance = 15;
    private const double GeneralStationBodyDistanceTolerance = 5;

    public static NavigationSnapshot CreateSnapshot(
        OrrerySystem orrerySystem,
        DateTime? epochUtc = null,
        NavigationSourceFingerprint? sourceFingerprint = null)
    {
        ArgumentNullException.ThrowIfNull(orrerySystem);
        // The whole snapshot is built inside the Read callback, so every model access in
        // CreateSnapshotCore happens within that call.
        return orrerySystem.Read(model => CreateSnapshotCore(model, epochUtc, sourceFingerprint));
    }

    /// <summary>
    /// Alias of CreateSnapshot with identical arguments and result.
    /// </summary>
    public static NavigationSnapshot FromOrrery(
        OrrerySystem orrerySystem,
        DateTime? epochUtc = null,
        NavigationSourceFingerprint? sourceFingerprint = null)
        => CreateSnapshot(orrerySystem, epochUtc, sourceFingerprint);

    private static NavigationSnapshot CreateSnapshotCore(
        OrrerySystem model,
        DateTime? requestedEpochUtc,
        NavigationSourceFingerprint? suppliedFingerprint)
    {
        var sourceSystem = model.StarSystem;
        // Null entries are dropped here, so the drafts and lookups below can assume non-null
        // bodies. The flattened order is kept for both the body list and the draft list.
        var modelBodies = OrreryBodyTraversal.FlattenParentBeforeChild(model.RootBody).Where(body => body is not null).ToList();
        bool hasCelestialBody = modelBodies.Any(static body => !body.IsSynthetic);
        var sourceTimestamp = ResolveSourceTimestamp(sourceSystem);
        var epoch = ResolveEpoch(requestedEpochUtc, sourceTimestamp);
        // A caller-supplied fingerprint wins over the model's own fingerprint.
        var fingerprint = suppliedFingerprint ?? ToFingerprint(model.ModelIdentity.Fingerprint);

        // Epoch and fingerprint are resolved before this check, so even an empty snapshot records
        // when it was taken and which model it came from. A model whose bodies are all synthetic
        // also yields an empty snapshot.
        if (sourceSystem is null || !hasCelestialBody)
            return NavigationSnapshot.Empty(epoch, fingerprint);

        var systemPosition = ToSystemCoordinates(sourceSystem.Coords);
        var dataQuality = NavigationDataQuality.None;
        if (systemPosition is null)
            dataQuality |= NavigationDataQuality.MissingSystemCoordinates;
        if (sourceTimestamp is null)
            dataQuality |= NavigationDataQuality.MissingSourceTimestamp;

        var bodyDrafts = new List<BodyDraft>(modelBodies.Count);
        // Reference comparison keeps two distinct model bodies apart even if they compare equal by
        // value.
        var draftsByModelBody = new Dictionary<OrreryBody, BodyDraft>(BodyReferenceComparer.Instance);

        foreach (var modelBody in modelBodies)
        {
            // All bodies are evaluated at the same epoch, so the distances computed later between
            // drafts compare positions taken at one instant.
            var draft = CreateBodyDraft(modelBody, epoch.Utc);
            bodyDrafts.Add(draft);
            draftsByModelBody[modelBody] = draft;
        }

        var ports = new List<NavigationPortSnapshot>();
        var portsByModelBody = new Dictionary<OrreryBody, List<NavigationPortSnapshot>>(BodyReferenceComparer.Instance);

        // Every station is kept as a port, but it is attached to a body only when its resolved
        // host matches, by reference, the SourceBody of some model body. Unmatched ports stay in
        // the flat port list only.
        foreach (var stationSource in EnumerateStations(sourceSystem))
        {
            var port = CreatePortSnapshot(stationSource, draftsByModelBody);
            ports.Add(port);

            if (stationSource.HostBody is not null)
            {
                // Linear scan over all drafts for each station; the first draft whose SourceBody
                // is the same object as the host wins.
                var resolvedHostBody = bodyDrafts
                    .Select(static draft => draft.ModelBody)
                    .FirstOrDefault(body => ReferenceEquals(body.SourceBody, stationSource.HostBody));

                if (resolvedHostBody is not null)
                {
                    if (!portsByModelBody.TryGetValue(resolvedHostBody, out var attachedPorts))
                    {
                        // The list is created lazily, so bodies without stations have no entry and
                        // CreateBodySnapshot receives null ports for them.
                        attachedPorts = [];
                        portsByModelBody.Add(resolvedHostBody, attachedPorts);
                    }
                    attachedPorts.Add(port);
                }
            }
        }

        // Bodies are built only after all ports exist, because each body snapshot embeds its
        // attached port list.
        var bodies = new List<NavigationBodySnapshot>(bodyDrafts.Count);
        foreach (var draft in bodyDrafts)
        {
            var body = CreateBodySnapshot(draft, draftsByModelBody, portsByModelBody);
            bodies.Add(body);
            dataQuality |= body.Quality;
        }

        foreach (var port in ports)
            dataQuality |= port.Quality;

        var systemSnapshot = new NavigationSystemSnapshot(
            new NavigationSystemIdentity(sourceSystem.Id64, sourceSystem.Name),
            sourceSystem.Population,
            systemPosition,
            sourceTimestamp,
            dataQuality & (NavigationDataQuality.MissingSystemCoordinates | NavigationDataQuality.MissingSourceTimestamp),
            sourceSystem.Allegiance);

        return new NavigationSnapshot(
            systemSnapshot,
            epoch,
            fingerprint,
            model.ModelIdentity.Revision,
            bodies,
            ports,
            dataQuality);
    }

    /// <summary>
    /// Evaluates one model body at the epoch and derives its quality flags. The position comes from
    /// the orbital state only when that state is finite. Flags accumulate, so one body can carry
    /// several of them at once.
    /// </summary>
    private static BodyDraft CreateBodyDraft(OrreryBody modelBody, DateTime epochUtc)
    {
        var sourceBody = modelBody.SourceBody;
        var orbitalState = modelBody.CalculateOrbitalStateAt(epochUtc);
        var position = orbitalState.IsFinite ? ToPosition(orbitalState.AbsolutePosition) : null;
        var orbitalElements = CreateOrbitalElements(sourceBody);
        var radiusKilometres = OrreryBodyGeometry.ResolveBodyRadiusKilometres(sourceBody);
        var quality = NavigationDataQuality.None;
        bool isSourceRoot = modelBody.Parent is null;
        var arrivalDistance = FiniteOrNull(sourceBody?.DistanceToArrival);
        var semiMajorAxis = FiniteOrNull(sourceBody?.SemiMajorAxis);
        // A root main star sitting exactly at the origin counts as having a position basis, even
        // without any source orbital or arrival data.
        bool hasMainStarFallback = isSourceRoot
            && modelBody.IsMainStar
            && position is { XLightSeconds: 0d, YLightSeconds: 0d, ZLightSeconds: 0d };
        // A root body needs the fallback, an arrival distance or a semi-major axis. A child body
        // needs a strictly positive semi-major axis, so a value of 0 counts as missing.
        bool hasPositionBasis = isSourceRoot
            ? hasMainStarFallback || arrivalDistance is not null || semiMajorAxis is not null
            : semiMajorAxis is > 0d;
        // Example: a moon with semi-major axis 0.5 but no finite MeanAnomaly fails this test. It
        // is flagged MissingPosition even if its orbital state is finite, so it keeps a Position
        // but HasAuthoritativePosition is false.
        bool hasMotionInputs = isSourceRoot || Finite(sourceBody?.MeanAnomaly);

        if (!hasPositionBasis || !hasMotionInputs)
            quality |= NavigationDataQuality.MissingPosition | NavigationDataQuality.ApproximateGeometry;
        if (modelBody.IsSynthetic)
            quality |= NavigationDataQuality.ApproximateGeometry | NavigationDataQuality.Synthetic;
        // Child bodies whose parent is synthetic, or whose source body lists no parents, are
        // flagged as having an uncertain parent.
        if (!isSourceRoot && (modelBody.Parent is null || modelBody.Parent.IsSynthetic || sourceBody?.Parents is not { Count: > 0 }))
            quality |= NavigationDataQuality.MissingParent | NavigationDataQuality.ApproximateGeometry;
        if (radiusKilometres is null)
            quality |= NavigationDataQuality.MissingRadius;
        if (orbitalElements is null)
            quality |= NavigationDataQuality.MissingOrbitalElements;
        if (arrivalDistance is null)
            quality |= NavigationDataQuality.MissingArrivalDistance;
        // A missing mean anomaly or orbital period makes the geometry approximate, except for the
        // root main star at the origin.
        if (!hasMainStarFallback &&
            (Finite(sourceBody?.MeanAnomaly) is false || Finite(sourceBody?.OrbitalPeriod) is false))
            quality |= NavigationDataQuality.ApproximateGeometry;
        if (!orbitalState.IsFinite || position is null)
            quality |= NavigationDataQuality.MissingPosition;

        // A non-finite state yields no orbital state at all, which also keeps CreateOrbitalState
        // from being called on values it cannot convert.
        var orbitalState2 = orbitalState.IsFinite ? CreateOrbitalState(orbitalState) : null;

        return new BodyDraft(
            modelBody,
            sourceBody,
            position,
            radiusKilometres,
            arrivalDistance,
            orbitalElements,
            orbitalState2,
            quality);
    }

    /// <summary>
    /// Converts a draft into its final snapshot. It derives two separate parent distances: one from
    /// computed positions and one from the model's own distance calculation.
    /// </summary>
    private static NavigationBodySnapshot CreateBodySnapshot(
        BodyDraft draft,
        IReadOnlyDictionary<OrreryBody, BodyDraft> draftsByModelBody,
        IReadOnlyDictionary<OrreryBody, List<NavigationPortSnapshot>> portsByModelBody)
    {
        var sourceParentModelBody = draft.ModelBody.Parent;
        BodyDraft? sourceParentDraft = null;
        if (sourceParentModelBody is not null)
            draftsByModelBody.TryGetValue(sourceParentModelBody, out sourceParentDraft);

        double? distanceFromParent = null;
        // Geometric distance is filled only when both the child and its parent have authoritative
        // positions, meaning a position exists and neither is flagged MissingPosition.
        if (draft.Position is { } childPosition && draft.HasAuthoritativePosition &&
            sourceParentDraft is { Position: { } parentPosition, HasAuthoritativePosition: true })
        {
            distanceFromParent = childPosition.DistanceTo(parentPosition);
        }

        double? sourceDistanceToParent = null;
        // A non-null parent draft implies a non-null parent model body, which makes the
        // null-forgiving operator below hold. Both bodies must also have arrival distances.
        if (sourceParentDraft?.ArrivalDistance is not null && draft.ArrivalDistance is not null)
        {
            var sourceDistance = draft.ModelBody.OrrerySystem.CalculateDistanceBetween(
                draft.ModelBody,
                sourceParentModelBody!);

            // A non-finite result from CalculateDistanceBetween is left as null rather than
            // stored.
            if (double.IsFinite(sourceDistance))
                sourceDistanceToParent = sourceDistance;
        }

        // Bodies with no stations attached get null here, not an empty list.
        portsByModelBody.TryGetValue(draft.ModelBody, out var attachedPorts);
        var identity = ToBodyIdentity(draft.ModelBody);
        bool isSourceRoot = draft.ModelBody.Parent is null;
        var parentIdentity = sourceParentModelBody is not null
            ? ToBodyIdentity(sourceParentModelBody)
            : (NavigationBodyIdentity?)null;

        return new NavigationBodySnapshot(
            identity,
            isSourceRoot,
            parentIdentity,
            draft.ModelBody.CelestialBody?.Type,
            draft.ModelBody.IsStar,
            draft.ModelBody.IsMainStar,
            draft.ModelBody.IsBarycenter,
            draft.ModelBody.IsSynthetic,
            draft.Position,
            draft.RadiusKilometres,
            draft.ArrivalDistance,
            distanceFromParent,
            sourceDistanceToParent,
            draft.OrbitalElements,
            draft.OrbitalState,
            draft.Quality,
            attachedPorts);
    }

    /// <summary>
    /// Builds one port. Its position is taken directly from the host body's draft position, so the
    /// port inherits the host's geometry quality.
    /// </summary>
    private static NavigationPortSnapshot CreatePortSnapshot(
        StationSource stationSource,
        IReadOnlyDictionary<OrreryBody, BodyDraft> draftsByModelBody)
    {
        var station = stationSource.Station;
        // Planetary stations map to NavigationPortKind.Station; all others map to OrbitalStation.
        bool isSurfaceStation = station.IsPlanetary;
        var quality = NavigationDataQuality.None;

        NavigationBodyIdentity? hostBodyIdentity = stationSource.HostBody is null
            ? null
            : ToBodyIdentity(stationSource.HostBody);
        var sourceHostBodyIdentity = stationSource.SourceHostBodyIdentity;

        if (hostBodyIdentity is null)
            quality |= NavigationDataQuality.MissingHost | NavigationDataQuality.ApproximateGeometry;

        // Finds the host draft by matching its SourceBody by reference, the same rule used when
        // attaching ports in CreateSnapshotCore.
        var hostDraft = stationSource.HostBody is null
            ? null
            : draftsByModelBody.Values.FirstOrDefault(draft => ReferenceEquals(draft.ModelBody.SourceBody, stationSource.HostBody));

        var portPosition = hostDraft?.Position;

        // Without a usable host position the port is marked missing and approximate. Otherwise it
        // only inherits the host's ApproximateGeometry flag; the host's other flags are not
        // copied.
        if (hostDraft is null || portPosition is null || !portPosition.Value.IsFinite)
            quality |= NavigationDataQuality.MissingPosition | NavigationDataQuality.ApproximateGeometry;
        else if (hostDraft.Quality.HasFlag(NavigationDataQuality.ApproximateGeometry))
            quality |= NavigationDataQuality.ApproximateGeometry;

        var distanceToArrival = FiniteOrNull(station.DistanceToArrival);

        return new NavigationPortSnapshot(
            new NavigationPortIdentity(station.Id, GetStablePortName(station)),
            isSurfaceStation ? NavigationPortKind.Station : NavigationPortKind.OrbitalStation,
            station.Type,
            station.IsFleetCarrier(),
            hostBodyIdentity,
            distanceToArrival,
            quality,
            portPosition,
            sourceHostBodyIdentity,
            stationSource.HostResolutionSource);
    }

    /// <summary>
    /// Returns the first non-blank of Name, then RealName, then CarrierName. CarrierName is
    /// returned as-is, so the result can be null or blank.
    /// </summary>
    private static string? GetStablePortName(EddbModel.Station station)
    {
        if (!string.IsNullOrWhiteSpace(station.Name))
            return station.Name;

        if (!string.IsNullOrWhiteSpace(station.RealName))
            return station.RealName;

        return station.CarrierName;
    }

    /// <summary>
    /// Yields body-listed stations first, then system-level stations. A station present in both
    /// lists is yielded twice.
    /// </summary>
    private static IEnumerable<StationSource> EnumerateStations(EddbModel.StarSystem system)
    {
        if (system.Bodies is not null)
        {
            foreach (var body in system.Bodies)
            {
                if (body?.Stations is null)
                    continue;

                foreach (var station in body.Stations)
                {
                    if (station is null)
                        continue;

                    var hostResolution = ResolveStationHostBodyDetails(system, station);
                    // For a station listed under a body, an explicit Body reference is resolved
                    // against the system. If that fails, the listing body is used. When Body is
                    // null, the listing body is the host and the source is recorded as Inferred.
                    var hostBody = station.Body is not null
                        ? hostResolution.HostBody ?? body
                        : body;
                    var resolutionSource = station.Body is not null
                        ? hostResolution.Source
                        : NavigationHostResolutionSource.Inferred;
                    var sourceHost = station.Body is not null ? ToBodyIdentity(station.Body) : (NavigationBodyIdentity?)null;

                    yield return new StationSource(station, hostBody, sourceHost, resolutionSource);
                }
            }
        }

        if (system.Stations is not null)
        {
            foreach (var station in system.Stations)
            {
                if (station is null)
                    continue;

                var hostResolution = ResolveStationHostBodyDetails(system, station);
                yield return new StationSource(
                    station,
                    hostResolution.HostBody,
                    hostResolution.SourceHostBodyIdentity,
                    hostResolution.Source);
            }
        }
    }

    /// <summary>
    /// Convenience wrapper that returns only the resolved host body and discards the identity and
    /// source details.
    /// </summary>
    internal static EddbModel.Body? ResolveStationHostBody(EddbModel.StarSystem? system, EddbModel.Station? station)
        => ResolveStationHostBodyDetails(system, station).HostBody;

    /// <summary>
    /// Result of host resolution: the matched body (or null), the identity the station itself
    /// declared, and how the match was reached.
    /// </summary>
    internal readonly struct StationHostResolution
    {
        public StationHostResolution(
            EddbModel.Body? hostBody,
            NavigationBodyIdentity? sourceHostBodyIdentity,
            NavigationHostResolutionSource source)
        {
            HostBody = hostBody;
            SourceHostBodyIdentity = sourceHostBodyIdentity;
            Source = source;
        }

        public EddbModel.Body? HostBody { get; }

        public NavigationBodyIdentity? SourceHostBodyIdentity { get; }

        public NavigationHostResolutionSource Source { get; }
    }

    /// <summary>
    /// Resolves in two stages. First it tries an explicit match on the station's Body; failing
    /// that, it falls back to matching by arrival distance. The station's declared host identity is
    /// returned unchanged in every case.
    /// </summary>
    internal static StationHostResolution ResolveStationHostBodyDetails(
        EddbModel.StarSystem? system,
        EddbModel.Station? station)
    {
        var sourceHostBodyIdentity = station?.Body is not null ? ToBodyIdentity(station.Body) : (NavigationBodyIdentity?)null;

        if (system?.Bodies is null || station is null)
            return new StationHostResolution(null, sourceHostBodyIdentity, NavigationHostResolutionSource.Missing);

        if (station.Body is not null)
        {
            // Matches by reference, by a positive Id64, or by a non-zero BodyId, taking the first
            // body that satisfies any of the three. An Id64 of 0 or a BodyId of 0 is never used as
            // a key.
            var sourceHostBody = system.Bodies.FirstOrDefault(body =>
                body is not null &&
                (ReferenceEquals(body, station.Body) ||
                 (station.Body.Id64 > 0 && body.Id64 == station.Body.Id64) ||
                 (station.Body.BodyId != 0 && body.BodyId == station.Body.BodyId)));

            if (sourceHostBody is not null)
                return new StationHostResolution(sourceHostBody, sourceHostBodyIdentity, NavigationHostResolutionSource.Explicit);
        }

        // Negative, non-finite or absent station distances cannot be matched, so the result is
        // Missing.
        if (station.DistanceToArrival is not { } stationDistance || !double.IsFinite(stationDistance) || stationDistance < 0)
            return new StationHostResolution(null, sourceHostBodyIdentity, NavigationHostResolutionSource.Missing);

        // Direct bodies win even when another body is closer. Example: a station at 1000, a direct
        // body at 1010 and a moon at 1002. The first pass picks the direct body with delta 10,
        // which is within 15, and the moon is never considered.
        var nearestDirectBody = FindNearestStationBody(
            system.Bodies,
            stationDistance,
            DirectStationBodyDistanceTolerance,
            directSystemBodyOnly: true);
        var nearestBody = nearestDirectBody
            ?? FindNearestStationBody(
                system.Bodies,
                stationDistance,
                GeneralStationBodyDistanceTolerance,
                directSystemBodyOnly: false);

        return new StationHostResolution(
            nearestBody,
            sourceHostBodyIdentity,
            nearestBody is null ? NavigationHostResolutionSource.Missing : NavigationHostResolutionSource.Inferred);
    }

    /// <summary>
    /// Returns the body whose arrival distance is closest to the target within the tolerance. The
    /// bound is inclusive: a delta exactly equal to the tolerance is accepted. On a tie, the
    /// earlier body in the list is kept because equal deltas are skipped.
    /// </summary>
    private static EddbModel.Body? FindNearestStationBody(
        IReadOnlyList<EddbModel.Body> bodies,
        double targetDistance,
        double tolerance,
        bool directSystemBodyOnly)
    {
        EddbModel.Body? nearestBody = null;
        var nearestDelta = double.MaxValue;

        for (int index = 0; index < bodies.Count; index++)
        {
            var candidate = bodies[index];
            if (candidate?.DistanceToArrival is not { } candidateDistance || !double.IsFinite(candidateDistance))
                continue;

            if (directSystemBodyOnly && !IsDirectSystemBody(candidate))
                continue;

            double delta = Math.Abs(candidateDistance - targetDistance);
            if (delta > tolerance || delta >= nearestDelta)
                continue;

            nearestBody = candidate;
            nearestDelta = delta;
        }

        return nearestBody;
    }

    /// <summary>
    /// False for a body with no parents or with any Belt parent. Otherwise true only if at least
    /// one parent entry has type Null; a Belt entry anywhere in the list takes precedence.
    /// </summary>
    private static bool IsDirectSystemBody(EddbModel.Body? body)
    {
        if (body?.Parents is not { Count: > 0 })
            return false;

        bool hasRelevantDirectParent = false;
        for (int index = 0; index < body.Parents.Count; index++)
        {
            var parentType = body.Parents[index]?.Type;
            if (parentType == EDDBInfo.Models.Edsm.ParentType.Belt)
                return false;

            if (parentType == EDDBInfo.Models.Edsm.ParentType.Null)
                hasRelevantDirectParent = true;
        }

        return hasRelevantDirectParent;
    }

    /// <summary>
    /// Angular elements are converted from degrees to radians, while AxialTilt is passed through
    /// unconverted. Non-finite inputs become null, and the result is null when the elements report
    /// no value at all.
    /// </summary>
    private static NavigationOrbitalElements? CreateOrbitalElements(EddbModel.Body? sourceBody)
    {
        if (sourceBody is null)
            return null;

        var elements = new NavigationOrbitalElements(
            FiniteOrNull(sourceBody.SemiMajorAxis),
            FiniteOrNull(sourceBody.OrbitalPeriod),
            FiniteOrNull(sourceBody.OrbitalEccentricity),
            DegreesToRadians(sourceBody.OrbitalInclination),
            DegreesToRadians(sourceBody.ArgOfPeriapsis),
            DegreesToRadians(sourceBody.AscendingNode),
            DegreesToRadians(sourceBody.MeanAnomaly),
            FiniteOrNull(sourceBody.AxialTilt));

        return elements.HasAnyValue ? elements : null;
    }

    /// <summary>
    /// Must only be called with a finite state. ToPosition returns null for a non-finite position,
    /// and the Value access would then throw.
    /// </summary>
    private static NavigationOrbitalState CreateOrbitalState(OrreryOrbitalState state)
        => new(
            state.Utc,
            state.MeanAnomaly,
            state.EccentricAnomaly,
            state.TrueAnomaly,
            state.EffectiveMeanAnomaly,
            state.EffectiveEccentricAnomaly,
            state.SemiMajorAxisAu,
            state.SemiMajorAxisLightSeconds,
            state.Eccentricity,
            state.ArgumentOfPeriapsis,
            state.Inclination,
            state.AscendingNode,
            ToPosition(state.RelativePosition)!.Value,
            ToPosition(state.AbsolutePosition)!.Value);

    /// <summary>
    /// An Id64 of zero or below is stored as null, so such bodies are identified only by BodyId and
    /// name.
    /// </summary>
    private static NavigationBodyIdentity ToBodyIdentity(OrreryBody? body)
        => body is null
            ? NavigationBodyIdentity.Empty
            : new NavigationBodyIdentity(
                body.Id64 > 0 ? body.Id64 : null,
                body.BodyId,
                body.Name);

    private static NavigationBodyIdentity ToBodyIdentity(EddbModel.Body? body)
        => body is null
            ? NavigationBodyIdentity.Empty
            : new NavigationBodyIdentity(
                body.Id64 > 0 ? body.Id64 : null,
                body.BodyId,
                body.Name);

    private static NavigationPosition? ToPosition(OrreryPosition position)
        => position.IsFinite
            ? new NavigationPosition(position.X, position.Y, position.Z)
            : null;

    /// <summary>
    /// Unknown or non-finite coordinates yield null, which CreateSnapshotCore turns into the
    /// MissingSystemCoordinates flag.
    /// </summary>
    private static NavigationSystemCoordinates? ToSystemCoordinates(EDDBInfo.Models.Edsm.StarPosition? coordinates)
    {
        if (coordinates is null || coordinates.IsUnknown)
            return null;

        double x = (double)coordinates.X;
        double y = (double)coordinates.Y;
        double z = (double)coordinates.Z;
        return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z)
            ? new NavigationSystemCoordinates(x, y, z)
            : null;
    }

    /// <summary>
    /// Precedence is the caller's epoch if it normalizes, then the source timestamp, then a fixed
    /// fallback. Only the fallback is marked with true, and only the fallback drops the source
    /// timestamp from the metadata.
    /// </summary>
    private static NavigationEpochMetadata ResolveEpoch(DateTime? requestedEpochUtc, DateTime? sourceTimestampUtc)
    {
        if (requestedEpochUtc is { } requestedEpoch && TryNormalizeTimestamp(requestedEpoch, out var normalizedEpoch))
            return new NavigationEpochMetadata(normalizedEpoch, false, "caller", sourceTimestampUtc);

        if (sourceTimestampUtc is not null)
            return new NavigationEpochMetadata(sourceTimestampUtc.Value, false, "source", sourceTimestampUtc);

        return new NavigationEpochMetadata(
            NavigationEpochMetadata.FallbackUtc,
            true,
            "fixed-fallback",
            null);
    }

    /// <summary>
    /// Prefers the system's Date. When that is unusable, it takes the latest valid value in
    /// Timestamps, ignoring invalid entries. The result is null when none is usable.
    /// </summary>
    private static DateTime? ResolveSourceTimestamp(EddbModel.StarSystem? system)
    {
        if (system is null)
            return null;

        if (TryNormalizeTimestamp(system.Date, out var sourceDate))
            return sourceDate;

        DateTime? latest = null;
        if (system.Timestamps is not null)
        {
            foreach (var timestamp in system.Timestamps.Values)
            {
                if (!TryNormalizeTimestamp(timestamp, out var normalized))
                    continue;

                if (latest is null || normalized > latest.Value)
                    latest = normalized;
            }
        }

        return latest;
    }

    private static bool TryNormalizeTimestamp(DateTime value, out DateTime normalized)
    {
        // Rejects the default or minimum DateTime, treating it as unset.
        if (value == default || value == DateTime.MinValue)
        {
            normalized = default;
            return false;
        }

        // Unspecified values are relabelled as UTC without shifting the clock: 12:00 Unspecified
        // stays 12:00 UTC. Local values are converted to UTC.
        normalized = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            _ => value.ToUniversalTime()
        };
        return true;
    }

    /// <summary>
    /// Example: 90 degrees becomes 90 × π/180 ≈ 1.5708 radians. Null, NaN or infinity becomes null.
    /// </summary>
    private static double? DegreesToRadians(double? degrees)
    {
        var finiteDegrees = FiniteOrNull(degrees);
        return finiteDegrees is null
            ? null
            : finiteDegrees.Value * (Math.PI / 180.0);
    }

    private static double? FiniteOrNull(double? value)
        => value is null || !double.IsFinite(value.Value) ? null : value;

    private static bool Finite(double? value)
        => value is not null && double.IsFinite(value.Value);

    private static NavigationSourceFingerprint ToFingerprint(OrreryModelFingerprint fingerprint)
        => new(fingerprint.Primary, fingerprint.Secondary);

    /// <summary>
    /// Per-body intermediate state gathered in a first pass. It lets every body snapshot look up
    /// its parent's already-computed position and quality.
    /// </summary>
    private sealed class BodyDraft
    {
        public BodyDraft(
            OrreryBody modelBody,
            EddbModel.Body? sourceBody,
            NavigationPosition? position,
            double? radiusKilometres,
            double? arrivalDistance,
            NavigationOrbitalElements? orbitalElements,
            NavigationOrbitalState? orbitalState,
            NavigationDataQuality quality)
        {
            ModelBody = modelBody;
            SourceBody = sourceBody;
            Position = position;
            RadiusKilometres = radiusKilometres;
            ArrivalDistance = arrivalDistance;
            OrbitalElements = orbitalElements;
            OrbitalState = orbitalState;
            Quality = quality;
        }

        public OrreryBody ModelBody { get; }

        public EddbModel.Body? SourceBody { get; }

        public NavigationPosition? Position { get; }

        public double? RadiusKilometres { get; }

        public double? ArrivalDistance { get; }

        public NavigationOrbitalElements? OrbitalElements { get; }

        public NavigationOrbitalState? OrbitalState { get; }

        public NavigationDataQuality Quality { get; }

        /// <summary>
        /// True only when a position exists and the draft is not flagged MissingPosition. This
        /// excludes bodies that have a computed position but insufficient source inputs.
        /// </summary>
        public bool HasAuthoritativePosition
            => Position is not null && !Quality.HasFlag(NavigationDataQuality.MissingPosition);
    }

    /// <summary>
    /// A station paired with its resolved host, the identity it declared for its host, and how that
    /// host was found.
    /// </summary>
    private sealed class StationSource
    {
        public StationSource(
            EddbModel.Station station,
            EddbModel.Body? hostBody,
            NavigationBodyIdentity? sourceHostBodyIdentity,
            NavigationHostResolutionSource hostResolutionSource)
        {
            Station = station;
            HostBody = hostBody;
            SourceHostBodyIdentity = sourceHostBodyIdentity;
            HostResolutionSource = hostResolutionSource;
        }

        public EddbModel.Station Station { get; }

        public EddbModel.Body? HostBody { get; }

        public NavigationBodyIdentity? SourceHostBodyIdentity { get; }

        public NavigationHostResolutionSource HostResolutionSource { get; }
    }

    /// <summary>
    /// Compares and hashes model bodies by object identity, using RuntimeHelpers.GetHashCode so
    /// that any Equals or GetHashCode overrides on OrreryBody are bypassed.
    /// </summary>
    private sealed class BodyReferenceComparer : IEqualityComparer<OrreryBody>
    {
        public static BodyReferenceComparer Instance { get; } = new();

        public bool Equals(OrreryBody? left, OrreryBody? right)
            => ReferenceEquals(left, right);

        public int GetHashCode(OrreryBody? body)
            => body is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(body);
    }
}
