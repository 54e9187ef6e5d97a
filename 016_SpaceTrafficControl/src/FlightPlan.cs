/*
 * Builds an immutable flight plan from ordered legs and milestones, then derives a hashed plan id,
 * total distance and duration, and a table of where each waypoint sits as a fraction of route
 * distance. The constructor validates the required strings, snapshots the inputs, and computes the
 * derived values in a fixed order, ending with the route catalog, which is handed the finished
 * instance. The elapsed-time lookups by role, id or object all end in the
 * leg-sequence/waypoint-index overload. That overload first interpolates from the
 * distance-progress table, and otherwise sums leg durations and adds a within-leg estimate. Static
 * helpers build the milestones from leg waypoints and the canonical text that is hashed into ids.
 */
#nullable enable
using System.Globalization;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>Immutable navigation plan used for scheduling and the device route display.</summary>
public sealed class FlightPlan
{
    /// <summary>
    /// Rows follow positions in Legs, not leg Sequence values, and each row has one entry per
    /// waypoint. The whole table is null when any leg lacks usable distance or geometry, and timing
    /// lookups then use leg durations instead.
    /// </summary>
    private readonly double[][]? _waypointRouteDistanceProgress;

    internal FlightPlan(string flightIdentity, string callsign,
        NavigationSystemIdentity trafficSystem,
        NavigationSystemIdentity originSystem, NavigationSystemIdentity destinationSystem,
        NavigationPortIdentity? originPort, NavigationPortIdentity? destinationPort,
        WorldRevision worldRevision, FlightRouteFamily routeFamily, string scenarioSignature,
        IEnumerable<FlightPlanLeg> legs, IEnumerable<FlightPlanMilestone> milestones,
        FlightPlanPhase currentPhase, FlightPlanRequirements requirements,
        NavigationDataQuality quality, bool isSafeFallback, string durationModelVersion,
        string timingAssumptionVersion, FlightPlanRouteResolution? routeResolution = null,
        bool destinationIsPlanetary = false)
    {
        // Only these strings and the revision are checked; a null callsign becomes an empty string
        // below instead of throwing.
        if (string.IsNullOrWhiteSpace(flightIdentity)) throw new ArgumentException("A flight identity is required.", nameof(flightIdentity));
        if (worldRevision is null) throw new ArgumentNullException(nameof(worldRevision));
        if (string.IsNullOrWhiteSpace(scenarioSignature)) throw new ArgumentException("A scenario signature is required.", nameof(scenarioSignature));
        if (string.IsNullOrWhiteSpace(durationModelVersion)) throw new ArgumentException("A duration model version is required.", nameof(durationModelVersion));
        if (string.IsNullOrWhiteSpace(timingAssumptionVersion)) throw new ArgumentException("A timing assumption version is required.", nameof(timingAssumptionVersion));

        // Trimming before hashing means inputs that differ only by surrounding whitespace produce
        // the same PlanId.
        FlightIdentity = flightIdentity.Trim();
        Callsign = callsign?.Trim() ?? string.Empty;
        TrafficSystem = trafficSystem;
        OriginSystem = originSystem;
        DestinationSystem = destinationSystem;
        OriginPort = originPort;
        DestinationPort = destinationPort;
        DestinationIsPlanetary = destinationIsPlanetary;
        WorldRevision = worldRevision;
        RouteFamily = routeFamily;
        ScenarioSignature = scenarioSignature.Trim();
        // Copy snapshots each sequence into an array, so later changes to the caller's collection
        // do not reach this plan; a null sequence becomes an empty list.
        Legs = Copy(legs);
        Milestones = Copy(milestones);
        CurrentPhase = currentPhase;
        Requirements = requirements;
        Quality = quality;
        IsSafeFallback = isSafeFallback;
        DurationModelVersion = durationModelVersion.Trim();
        TimingAssumptionVersion = timingAssumptionVersion.Trim();
        RouteResolution = routeResolution;
        // CreatePlanId reads every property assigned above, including Legs and Milestones, so it
        // must stay after them; RouteResolution is assigned but is not part of the hashed
        // material.
        PlanId = CreatePlanId();
        // The next milestone is simply the first one in the given order, and it is null when there
        // are none.
        NextMilestone = Milestones.FirstOrDefault();
        EstimatedDistanceLightSeconds = SumDistances(Legs);
        // This needs the total from the previous line, because each waypoint's progress is divided
        // by it.
        _waypointRouteDistanceProgress = CreateWaypointRouteDistanceProgress(
            Legs, EstimatedDistanceLightSeconds);
        PlannedDuration = SumDurations(Legs, leg => leg.PlannedDuration);
        DurationUncertainty = SumDurations(Legs, leg => leg.DurationUncertainty);
        // The catalog is compiled last, so every derived property is already set when it reads
        // this instance.
        RouteCatalog = FlightPlanRouteCatalog.Compile(this);
    }

    public string FlightIdentity { get; }
    /// <summary>
    /// Identity, CallSign, Family, RouteLegs, NextReportingEvent, SecurityAndPriorityRequirements
    /// and CalibrationProfileVersion only return the values of their paired properties.
    /// </summary>
    public string Identity => FlightIdentity;
    public string Callsign { get; }
    public string CallSign => Callsign;
    public NavigationSystemIdentity TrafficSystem { get; }
    public NavigationSystemIdentity OriginSystem { get; }
    public NavigationSystemIdentity DestinationSystem { get; }
    public NavigationPortIdentity? OriginPort { get; }
    public NavigationPortIdentity? DestinationPort { get; }
    public bool DestinationIsPlanetary { get; }
    public WorldRevision WorldRevision { get; }
    public string WorldRevisionId => WorldRevision.RevisionId;
    public FlightRouteFamily RouteFamily { get; }
    public FlightRouteFamily Family => RouteFamily;
    public string ScenarioSignature { get; }
    public string PlanId { get; }
    public IReadOnlyList<FlightPlanLeg> Legs { get; }
    public IReadOnlyList<FlightPlanLeg> RouteLegs => Legs;
    public IReadOnlyList<FlightPlanMilestone> Milestones { get; }
    public FlightPlanMilestone? NextMilestone { get; }
    public FlightPlanMilestone? NextReportingEvent => NextMilestone;
    public FlightPlanPhase CurrentPhase { get; }
    public FlightPlanRequirements Requirements { get; }
    public FlightPlanRequirements SecurityAndPriorityRequirements => Requirements;
    public NavigationDataQuality Quality { get; }
    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
    public bool IsSafeFallback { get; }
    public string DurationModelVersion { get; }
    public string CalibrationProfileVersion => DurationModelVersion;
    public string TimingAssumptionVersion { get; }
    /// <summary>Present for exploded multi-system routes; absent for explicit safe fallbacks.</summary>
    public FlightPlanRouteResolution? RouteResolution { get; }
    /// <summary>Stable address map used by the live RouteManager and ETA components.</summary>
    public FlightPlanRouteCatalog RouteCatalog { get; }
    /// <summary>
    /// Null when any leg lacks a distance or when the sum is not finite.
    /// </summary>
    public double? EstimatedDistanceLightSeconds { get; }
    /// <summary>
    /// Null when any leg lacks a planned duration, which is what HasCompleteDurationEstimate
    /// reports.
    /// </summary>
    public TimeSpan? PlannedDuration { get; }
    public TimeSpan? DurationUncertainty { get; }
    public bool HasCompleteDurationEstimate => PlannedDuration.HasValue;

    /// <summary>
    /// Matches legSequence against each leg's Sequence, then reads the table row at that leg's
    /// position in Legs. When it returns false after a lookup, the out value still holds the
    /// rejected number.
    /// </summary>
    internal bool TryGetWaypointRouteDistanceProgress(
        int legSequence,
        int waypointIndex,
        out double normalizedProgress)
    {
        normalizedProgress = 0.0;
        if (_waypointRouteDistanceProgress is null || waypointIndex < 0) return false;

        for (int legIndex = 0; legIndex < Legs.Count; legIndex++)
        {
            // A matching leg whose row is too short is skipped rather than rejected, so a later
            // leg with the same sequence can still answer.
            if (Legs[legIndex].Sequence != legSequence ||
                waypointIndex >= _waypointRouteDistanceProgress[legIndex].Length) continue;

            normalizedProgress = _waypointRouteDistanceProgress[legIndex][waypointIndex];
            return double.IsFinite(normalizedProgress) &&
                normalizedProgress >= 0.0 &&
                normalizedProgress <= 1.0;
        }

        return false;
    }

    /// <summary>
    /// Resolves the role to a waypoint instance through FindWaypoint, then times that instance.
    /// </summary>
    public TimeSpan? EstimateElapsedToWaypoint(FlightPlanWaypointRole role)
        => EstimateElapsedToWaypoint(FindWaypoint(role));

    /// <summary>Legacy content id compatibility; plan-leg id is the strict authority.</summary>
    internal TimeSpan? EstimateElapsedToWaypoint(string waypointId)
    {
        // Ids are compared ordinally across legs in order, so a duplicated id resolves to its
        // earliest occurrence.
        if (string.IsNullOrWhiteSpace(waypointId)) return null;
        FlightPlanWaypoint? target = Legs.SelectMany(leg => leg.Waypoints)
            .FirstOrDefault(waypoint => string.Equals(
                waypoint.Id, waypointId, StringComparison.Ordinal));
        return EstimateElapsedToWaypoint(target);
    }

    /// <summary>Estimated ride time to a waypoint in this plan's coordinate space.</summary>
    internal TimeSpan? EstimateElapsedToWaypoint(int legSequence, int waypointIndex)
    {
        if (legSequence < 0 || waypointIndex < 0) return null;
        // The fraction of route distance is turned into time against PlannedDuration; if the
        // estimator gives no value, the leg-sum path below is used instead.
        if (TryGetWaypointRouteDistanceProgress(legSequence, waypointIndex, out double routeProgress))
        {
            TimeSpan? interpolated = FlightProgressEstimator.EstimateElapsedForDistanceProgress(
                routeProgress,
                PlannedDuration);
            if (interpolated is { } elapsed) return elapsed;
        }

        // The fallback adds the planned durations of all legs before the target leg. For example,
        // legs of 10 and 20 minutes followed by a target at waypoint 0 of the third leg give 30
        // minutes plus 0.
        TimeSpan elapsedBeforeLeg = TimeSpan.Zero;
        foreach (FlightPlanLeg leg in Legs)
        {
            if (leg.Sequence == legSequence)
            {
                // An index past the leg's waypoints gives no estimate rather than being clamped to
                // the last waypoint.
                if (waypointIndex >= leg.Waypoints.Count) return null;
                TimeSpan? elapsedInLeg = EstimateElapsedWithinLeg(leg, waypointIndex);
                return elapsedInLeg.HasValue ? elapsedBeforeLeg + elapsedInLeg.Value : null;
            }

            // A preceding leg without a duration makes the whole estimate unknown.
            if (!leg.PlannedDuration.HasValue) return null;
            elapsedBeforeLeg += leg.PlannedDuration.Value;
        }

        // Reached only when no leg carries the requested sequence.
        return null;
    }

    internal TimeSpan? EstimateElapsedToWaypoint(
        FlightPlanWaypoint? target, int legSequence, int waypointIndex)
    {
        // Only the first leg with this sequence is checked, and the stored waypoint must be the
        // same instance as target. An address that points at a different object yields null.
        if (target is null || legSequence < 0 || waypointIndex < 0) return null;
        FlightPlanLeg? leg = Legs.FirstOrDefault(candidate => candidate.Sequence == legSequence);
        return leg is not null && waypointIndex < leg.Waypoints.Count &&
            ReferenceEquals(leg.Waypoints[waypointIndex], target)
                ? EstimateElapsedToWaypoint(legSequence, waypointIndex) : null;
    }

    /// <summary>Legacy waypoint-object timing. Physical authorities should pass leg-local addresses.</summary>
    internal TimeSpan? EstimateElapsedToWaypoint(FlightPlanWaypoint? target)
    {
        // Uses reference equality, so an equal-valued copy of a plan waypoint is not found; the
        // first occurrence in leg order wins.
        if (target is null) return null;
        foreach (FlightPlanLeg leg in Legs)
        {
            for (int waypointIndex = 0; waypointIndex < leg.Waypoints.Count; waypointIndex++)
            {
                if (ReferenceEquals(leg.Waypoints[waypointIndex], target))
                    return EstimateElapsedToWaypoint(leg.Sequence, waypointIndex);
            }
        }

        return null;
    }

    /// <summary>Duration spanned by the leg's selected waypoint formation.</summary>
    internal TimeSpan? EstimateEffectiveLegDuration(FlightPlanLeg? leg)
    {
        // Without waypoints or a planned duration, the leg's own duration is returned, and that
        // may be null.
        if (leg is null || !leg.PlannedDuration.HasValue || leg.Waypoints.Count == 0)
            return leg?.PlannedDuration;

        // Both ends are measured with the route-wide estimates, so the span follows the progress
        // interpolation when it is available. For example, entry 12 minutes and exit 30 minutes
        // give 18 minutes; a missing end or an exit before the entry falls back to
        // PlannedDuration.
        TimeSpan? entry = EstimateElapsedToWaypoint(leg.Sequence, 0);
        TimeSpan? exit = EstimateElapsedToWaypoint(leg.Sequence, leg.Waypoints.Count - 1);
        return entry.HasValue && exit.HasValue && exit.Value >= entry.Value
            ? exit.Value - entry.Value : leg.PlannedDuration;
    }

    /// <summary>Final route boundary for arrival/trace projection, including one-star moves.</summary>
    internal FlightPlanLeg? FindTerminalBoundaryLeg()
    {
        // Remote destinations prefer the last Outbound leg and local ones the last PortApproach
        // leg; any other family prefers SafeFallback.
        FlightPlanLegKind preferredKind = RouteFamily switch
        {
            FlightRouteFamily.LocalToRemote or FlightRouteFamily.RemoteToRemote =>
                FlightPlanLegKind.Outbound,
            FlightRouteFamily.LocalToLocal or FlightRouteFamily.RemoteToLocal =>
                FlightPlanLegKind.PortApproach,
            _ => FlightPlanLegKind.SafeFallback
        };

        // When no leg has the preferred kind, the last leg is used; the result is null only when
        // there are no legs.
        return Legs.LastOrDefault(leg => leg.Kind == preferredKind) ?? Legs.LastOrDefault();
    }

    /// <summary>
    /// Returns a stable waypoint by role, preferring the physical leg family where the role is intentionally
    /// reused by several primitives. This lets ETAs use actual dwell and approach moves without depending on glyph cycling.
    /// </summary>
    internal FlightPlanWaypoint? FindWaypoint(FlightPlanWaypointRole role)
    {
        // Kinds are tried in priority order, so a match in a higher-priority kind wins even when
        // an earlier leg of another kind has the same role.
        foreach (FlightPlanLegKind preferredLegKind in GetPreferredWaypointLegKinds(role))
        {
            FlightPlanWaypoint? stable = Legs.Where(leg => leg.Kind == preferredLegKind)
                .SelectMany(leg => leg.Waypoints)
                .FirstOrDefault(waypoint => waypoint.Role == role);
            if (stable is not null) return stable;
        }

        // Roles with no preferred kinds come straight here and take the first match in leg order.
        return Legs.SelectMany(leg => leg.Waypoints)
            .FirstOrDefault(waypoint => waypoint.Role == role);
    }

    /// <summary>
    /// The order of each array is the priority order FindWaypoint follows.
    /// </summary>
    internal static IReadOnlyList<FlightPlanLegKind> GetPreferredWaypointLegKinds(FlightPlanWaypointRole role)
        => role switch
        {
            FlightPlanWaypointRole.SystemArrival =>
                new[] { FlightPlanLegKind.SystemArrival },
            FlightPlanWaypointRole.MainStarTransit or
            FlightPlanWaypointRole.DepartureGate or
            FlightPlanWaypointRole.TransitMidpoint or
            FlightPlanWaypointRole.ArrivalGate =>
                new[] { FlightPlanLegKind.InterBodyTransit, FlightPlanLegKind.Enroute },
            FlightPlanWaypointRole.PortWaypoint =>
                new[]
                {
                    FlightPlanLegKind.PortApproach, FlightPlanLegKind.Holding,
                    FlightPlanLegKind.Outbound, FlightPlanLegKind.SystemArrival,
                    FlightPlanLegKind.PortDeparture
                },
            _ => Array.Empty<FlightPlanLegKind>()
        };

    /// <summary>
    /// Each leg with waypoints gets a required LegEntered milestone on its first waypoint, then one
    /// milestone for every waypoint whose role maps to a kind; legs without waypoints add nothing.
    /// </summary>
    internal static IReadOnlyList<FlightPlanMilestone> CreateMilestones(
        IReadOnlyList<FlightPlanLeg> legs)
    {
        List<FlightPlanMilestone> milestones = new();
        foreach (FlightPlanLeg leg in legs)
        {
            if (leg.Waypoints.Count == 0) continue;
            FlightPlanWaypoint first = leg.Waypoints[0];
            AddMilestone(milestones, FlightPlanMilestoneKind.LegEntered,
                leg.Sequence, first, true);

            for (int waypointIndex = 0;
                 waypointIndex < leg.Waypoints.Count;
                 waypointIndex++)
            {
                FlightPlanWaypoint waypoint = leg.Waypoints[waypointIndex];
                // Gate, transit and arrival roles always report a fix; port waypoints get a kind
                // only at the positions GetCanonicalPortMilestone picks.
                FlightPlanMilestoneKind? milestoneKind = waypoint.Role switch
                {
                    FlightPlanWaypointRole.SystemArrival or
                    FlightPlanWaypointRole.MainStarTransit or
                    FlightPlanWaypointRole.DepartureGate or
                    FlightPlanWaypointRole.TransitMidpoint or
                    FlightPlanWaypointRole.ArrivalGate =>
                        FlightPlanMilestoneKind.ReportingFixReached,
                    FlightPlanWaypointRole.PortWaypoint =>
                        GetCanonicalPortMilestone(leg, waypointIndex),
                    _ => null
                };

                if (milestoneKind is { } kind)
                {
                    // Among per-waypoint milestones, only approach-fix and hold-entry milestones
                    // are marked required.
                    AddMilestone(milestones, kind, leg.Sequence, waypoint,
                        isRequired: kind is FlightPlanMilestoneKind.ApproachFixReached or
                            FlightPlanMilestoneKind.HoldEntered);
                }
            }
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<FlightPlanMilestone>(milestones);
    }

    private static FlightPlanMilestoneKind? GetCanonicalPortMilestone(
        FlightPlanLeg leg, int waypointIndex)
    {
        // For a PortDeparture leg only waypoint 0 yields a milestone, so that waypoint carries
        // both LegEntered and ReportingFixReached.
        if (leg.Kind == FlightPlanLegKind.PortDeparture)
        {
            // The first departure waypoint is a clamp fallback; leg-entry carries it.
            return waypointIndex == 0
                ? FlightPlanMilestoneKind.ReportingFixReached : null;
        }

        // The portApproach lead primitive has intentionally identical spatial
        // coordinates to its final approach waypoint. The final waypoint owns the
        // milestone so dwell/announcements do not duplicate or mislabel that fix.
        if (waypointIndex != leg.Waypoints.Count - 1) return null;

        // Only the last waypoint of the leg gets a kind; for example, a Holding leg with three
        // port waypoints yields HoldEntered only at index 2.
        return leg.Kind switch
        {
            FlightPlanLegKind.SystemArrival => FlightPlanMilestoneKind.ApproachFixReached,
            FlightPlanLegKind.Holding => FlightPlanMilestoneKind.HoldEntered,
            _ => FlightPlanMilestoneKind.ReportingFixReached
        };
    }

    private static void AddMilestone(List<FlightPlanMilestone> milestones,
        FlightPlanMilestoneKind kind, int legSequence,
        FlightPlanWaypoint waypoint, bool isRequired)
    {
        // The id depends only on the tag, kind, leg sequence and waypoint id, not on list
        // position; the invariant culture keeps it the same under any locale.
        string id = "milestone-" + WorldRevisionSeed.ComputeHashHex(
            WorldRevisionSeed.BuildMaterial(
                "flight-milestone-v2",
                kind.ToString(),
                legSequence.ToString(CultureInfo.InvariantCulture),
                waypoint.Id));
        milestones.Add(new FlightPlanMilestone(
            id, kind, legSequence, waypoint.Id, waypoint.Role, isRequired));
    }

    /// <summary>
    /// Any change to identity fields, legs, waypoint geometry, durations or milestones gives a new
    /// id. The fixed tag keeps these hashes apart from milestone ids built from the same helper.
    /// </summary>
    private string CreatePlanId()
        => "flight-plan-" + WorldRevisionSeed.ComputeHashHex(WorldRevisionSeed.BuildMaterial(
            "flight-plan-v3", WorldRevision.RevisionId, FlightIdentity, Callsign, RouteFamily.ToString(), ScenarioSignature,
            CreateIdentityMaterial(TrafficSystem), CreateIdentityMaterial(OriginSystem), CreateIdentityMaterial(DestinationSystem),
            CreatePortMaterial(OriginPort), CreatePortMaterial(DestinationPort),
            DestinationIsPlanetary ? "planetary" : "space", CurrentPhase.ToString(), Requirements.ToString(),
            DurationModelVersion, TimingAssumptionVersion, Quality.ToString(), IsSafeFallback ? "fallback" : "normal",
            CreateRouteMaterial(), CreateMilestoneMaterial()));

    /// <summary>
    /// Fields are joined with "|" and milestones with ";", in list order, so reordering milestones
    /// changes the plan id.
    /// </summary>
    private string CreateMilestoneMaterial()
        => string.Join(";", Milestones.Select(milestone => string.Join("|",
            milestone.Id,
            milestone.Kind.ToString(),
            milestone.LegSequence.ToString(CultureInfo.InvariantCulture),
            milestone.WaypointId,
            milestone.WaypointRole.ToString(),
            milestone.IsRequired ? "required" : "optional")));

    /// <summary>
    /// Within a leg fields are joined with ":", waypoints with "," and legs with ";". Doubles use
    /// round-trip "R" and TimeSpans the constant "c" format, and missing values become empty
    /// strings.
    /// </summary>
    private string CreateRouteMaterial()
        => string.Join(";", Legs.Select(leg => string.Join(":",
            leg.Id,
            leg.Sequence.ToString(CultureInfo.InvariantCulture),
            leg.Kind.ToString(),
            leg.Phase.ToString(),
            leg.Quality.ToString(),
            leg.EstimatedDistanceLightSeconds?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            leg.PlannedDuration?.ToString("c", CultureInfo.InvariantCulture) ?? string.Empty,
            leg.DurationUncertainty?.ToString("c", CultureInfo.InvariantCulture) ?? string.Empty,
            string.Join(",", leg.Waypoints.Select(CreateWaypointMaterial)))));

    /// <summary>
    /// Positions are written component by component with round-trip formatting, so even tiny
    /// coordinate changes alter the hash.
    /// </summary>
    private static string CreateWaypointMaterial(FlightPlanWaypoint waypoint)
        => string.Join("|", waypoint.Id, waypoint.Name, waypoint.Role.ToString(),
            waypoint.NavigationRole?.ToString() ?? string.Empty, waypoint.PortRole?.ToString() ?? string.Empty,
            waypoint.NamingProfile.ToString(), waypoint.GeometrySource, waypoint.Quality.ToString(),
            CreatePortMaterial(waypoint.PortIdentity), CreateIdentityMaterial(waypoint.AnchorBodyIdentity),
            CreateIdentityMaterial(waypoint.FromBodyIdentity), CreateIdentityMaterial(waypoint.ToBodyIdentity),
            waypoint.BigSlotOrdinal?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            waypoint.RouteFraction?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            waypoint.Position is { } position
                ? string.Join(",", position.XLightSeconds.ToString("R", CultureInfo.InvariantCulture),
                    position.YLightSeconds.ToString("R", CultureInfo.InvariantCulture),
                    position.ZLightSeconds.ToString("R", CultureInfo.InvariantCulture))
                : string.Empty);

    /// <summary>
    /// A missing Id64 or name becomes an empty string, which keeps the field count fixed.
    /// </summary>
    private static string CreateIdentityMaterial(NavigationSystemIdentity identity)
        => string.Join(":",
            identity.Id64?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            identity.Name ?? string.Empty);

    /// <summary>
    /// A null body identity becomes a single empty string instead of empty separated fields.
    /// </summary>
    private static string CreateIdentityMaterial(NavigationBodyIdentity? identity)
        => identity is null ? string.Empty : string.Join(":",
            identity.Value.Id64?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            identity.Value.BodyId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            identity.Value.Name ?? string.Empty);

    private static string CreatePortMaterial(NavigationPortIdentity? identity)
        => identity is null ? string.Empty : string.Join(":",
            identity.Value.StationId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            identity.Value.Name ?? string.Empty);

    /// <summary>
    /// Gives 0.0 for no legs, and null when any leg lacks a distance or the sum overflows to
    /// infinity.
    /// </summary>
    private static double? SumDistances(IReadOnlyList<FlightPlanLeg> legs)
    {
        double total = 0.0;
        foreach (FlightPlanLeg leg in legs)
        {
            if (!leg.EstimatedDistanceLightSeconds.HasValue) return null;
            total += leg.EstimatedDistanceLightSeconds.Value;
        }
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>
    /// Derives route progress from the same leg geometry used by autopilot.
    /// The terminal fix remains exactly 1 even though departure snapping can
    /// route through a different star parent than the arrival pick. An exact
    /// physical arrival move keeps its route fraction on the terminal direct
    /// leg, so its normalized distance progress is also exactly 1 there.
    /// </summary>
    private static double[][]? CreateWaypointRouteDistanceProgress(
        IReadOnlyList<FlightPlanLeg> legs,
        double? totalDistance)
    {
        // A zero total, for example when every leg has zero length, disables the table, because
        // dividing by it would not give fractions.
        if (!totalDistance.HasValue ||
            !double.IsFinite(totalDistance.Value) ||
            totalDistance.Value <= 0.0 ||
            legs.Count == 0) return null;

        double[][] progress = new double[legs.Count][];
        double traversed = 0.0;
        for (int legIndex = 0; legIndex < legs.Count; legIndex++)
        {
            FlightPlanLeg leg = legs[legIndex];
            // The table is all-or-nothing: one leg with a missing, negative or non-finite length,
            // or with no waypoints, discards it entirely.
            if (!leg.EstimatedDistanceLightSeconds.HasValue) return null;
            double legLength = leg.EstimatedDistanceLightSeconds.Value;
            IReadOnlyList<FlightPlanWaypoint> waypoints = leg.Waypoints;
            if (!double.IsFinite(legLength) || legLength < 0.0 ||
                waypoints.Count == 0) return null;

            double[] legProgress = new double[waypoints.Count];
            // Every waypoint of a zero-length leg must have a finite position equal to the
            // previous one. Each of them gets the progress at which the leg starts.
            if (legLength == 0.0)
            {
                for (int waypointIndex = 0;
                     waypointIndex < waypoints.Count;
                     waypointIndex++)
                {
                    FlightPlanWaypoint waypoint = waypoints[waypointIndex];
                    if (waypoint?.Position is not { } position ||
                        !position.IsFinite) return null;
                    if (waypointIndex > 0 &&
                        waypoints[waypointIndex - 1].Position is { } previous &&
                        previous.DistanceTo(position) != 0.0) return null;
                    legProgress[waypointIndex] = traversed / totalDistance.Value;
                }
                progress[legIndex] = legProgress;
                continue;
            }

            // A leg with length needs at least two waypoints. Segment timing comes from the leg,
            // or from its waypoints when the leg gives no segments, and must use physical lengths
            // with one segment per consecutive pair.
            if (waypoints.Count < 2) return null;
            FlightRouteSegmentTiming timing = FlightRouteSegmentTiming.Create(leg);
            if (timing.SegmentCount == 0)
                timing = FlightRouteSegmentTiming.Create(waypoints);
            if (!timing.UsesPhysicalLengths ||
                timing.SegmentCount != waypoints.Count - 1) return null;

            for (int waypointIndex = 0;
                 waypointIndex < waypoints.Count;
                 waypointIndex++)
            {
                // Ends holds the leg fraction reached at the end of each segment. For example,
                // traversed 100, legLength 50, Ends [0.4, 1.0] and total 200 give (100 + 20) / 200
                // = 0.6 for waypoint 1 and 0.75 for waypoint 2.
                double startLength = waypointIndex == 0
                    ? 0.0
                    : timing.Ends[waypointIndex - 1];
                double waypointProgress =
                    (traversed + legLength * startLength) /
                    totalDistance.Value;
                // A value outside 0 to 1 discards the whole table instead of being clamped.
                if (!double.IsFinite(waypointProgress) ||
                    waypointProgress < 0.0 ||
                    waypointProgress > 1.0) return null;
                legProgress[waypointIndex] = waypointProgress;
            }

            progress[legIndex] = legProgress;
            traversed += legLength;
            if (!double.IsFinite(traversed)) return null;
        }

        // The covered length must match the total to within max(1e-9, total * 1e-12); a total of
        // 1e6 allows 1e-6 of rounding drift.
        return Math.Abs(traversed - totalDistance.Value) <=
            Math.Max(1e-9, totalDistance.Value * 1e-12)
                ? progress : null;
    }

    /// <summary>
    /// Waypoint 0 is at zero and the last waypoint, or any index beyond it, takes the full planned
    /// duration. Middle waypoints are timed by the supercruise model from straight-line distance,
    /// not scaled to the leg's planned duration.
    /// </summary>
    private static TimeSpan? EstimateElapsedWithinLeg(FlightPlanLeg leg, int waypointIndex)
    {
        if (!leg.PlannedDuration.HasValue) return null;
        if (waypointIndex <= 0) return TimeSpan.Zero;
        if (waypointIndex >= leg.Waypoints.Count - 1) return leg.PlannedDuration.Value;

        // Take includes the target itself, so the distance runs from the leg's first waypoint up
        // to the target.
        double? distanceToTarget = CalculateDistance(
            leg.Waypoints.Take(waypointIndex + 1).ToArray());
        return SupercruiseDurationModel.Default.EstimateSupercruise(distanceToTarget);
    }

    /// <summary>
    /// Sums straight-line distances between consecutive positions and gives 0.0 for fewer than two
    /// waypoints; any waypoint without a position makes the result null.
    /// </summary>
    private static double? CalculateDistance(IReadOnlyList<FlightPlanWaypoint> waypoints)
    {
        double total = 0.0;
        for (int index = 1; index < waypoints.Count; index++)
        {
            if (waypoints[index - 1].Position is not { } from ||
                waypoints[index].Position is not { } to) return null;
            total += from.DistanceTo(to);
        }
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>
    /// An empty list sums to zero, and any leg without a value makes the total null; TimeSpan
    /// addition throws OverflowException if the sum exceeds its range.
    /// </summary>
    private static TimeSpan? SumDurations(IReadOnlyList<FlightPlanLeg> legs,
        Func<FlightPlanLeg, TimeSpan?> selector)
    {
        TimeSpan total = TimeSpan.Zero;
        foreach (FlightPlanLeg leg in legs)
        {
            TimeSpan? value = selector(leg);
            if (!value.HasValue) return null;
            total += value.Value;
        }
        return total;
    }

    private static IReadOnlyList<T> Copy<T>(IEnumerable<T> values)
        => new System.Collections.ObjectModel.ReadOnlyCollection<T>(values?.ToArray() ?? Array.Empty<T>());
}
