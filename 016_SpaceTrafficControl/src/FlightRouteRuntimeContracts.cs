/*
 * Defines the immutable contract types of a flight route runtime: a progress estimator built on a
 * quadratic ease-in/ease-out curve, route allowances and their read-only snapshots, explicit hold
 * snapshots, route events, and operational facts with their started/completed pairing. Every
 * constructor checks its arguments through FlightRouteContractValidation before storing them. That
 * means trimming identity strings, rejecting undefined enum values and negative counters, and
 * throwing ArgumentException or ArgumentOutOfRangeException on bad input. The estimator is pure
 * arithmetic with no shared state. The same validator also holds ordinal lookups that scan a
 * FlightPlan's legs and waypoints, and the mappings from route family to terminal event and
 * reason.
 */
namespace SpaceTrafficControl;

/// <summary>Computes phase-isolated state without authorizing any route transition.</summary>
public static class FlightProgressEstimator
{
    /// <summary>
    /// Ceiling for every estimate that is not terminal. CalculateEstimatedProgress caps its result
    /// here, so an estimate from elapsed time never reaches exactly 1.0, even when elapsed time
    /// passes the planned duration.
    /// </summary>
    public const double UncommittedCompletionProgress = 0.999999;

    /// <summary>Maps normalized distance progress onto ED's primary-thruster acceleration/deceleration curve.</summary>
    public static double EaseInOut(double normalizedProgress)
    {
        // NaN and infinities throw rather than reaching Math.Clamp below, so a non-finite value
        // can never pass through as a progress result.
        if (!double.IsFinite(normalizedProgress))
        {
            throw new ArgumentOutOfRangeException(nameof(normalizedProgress));
        }

        // Out-of-range input is clamped first, so -0.2 maps to 0 and 1.3 maps to 1. The two halves
        // meet at 0.5, where both give 0.5. Worked values: 0.25 gives 2·0.0625 = 0.125, and 0.75
        // gives 1 − 2·0.0625 = 0.875.
        double progress = Math.Clamp(normalizedProgress, 0d, 1d);
        return progress <= 0.5
            ? 2d * progress * progress
            : 1d - (2d * (1d - progress) * (1d - progress));
    }

    /// <summary>Inverts planned distance progress to the elapsed fraction required under the primary-thruster curve.</summary>
    internal static double InverseEaseInOut(double normalizedProgress)
    {
        // Same non-finite rejection as EaseInOut, so the two functions accept and clamp inputs
        // identically.
        if (!double.IsFinite(normalizedProgress))
        {
            throw new ArgumentOutOfRangeException(nameof(normalizedProgress));
        }

        double progress = Math.Clamp(normalizedProgress, 0d, 1d);
        // Exact inverse of EaseInOut on [0, 1]. 0.125 gives sqrt(0.0625) = 0.25, and 0.875 gives 1
        // − sqrt(0.0625) = 0.75, so each value round-trips to the point EaseInOut produced it
        // from.
        return progress <= 0.5
            ? Math.Sqrt(progress / 2d)
            : 1d - Math.Sqrt((1d - progress) / 2d);
    }

    /// <summary>
    /// Converts a distance fraction into the elapsed time the curve needs to reach it. For a 100 s
    /// plan (1,000,000,000 ticks) and distance 0.875, the inverse gives 0.75, and the result is
    /// 750,000,000 ticks, which is 75 s. The result never falls outside zero to the planned
    /// duration.
    /// </summary>
    internal static TimeSpan? EstimateElapsedForDistanceProgress(
        double normalizedDistanceProgress,
        TimeSpan? plannedDuration)
    {
        // A missing or negative duration, or a non-finite fraction, yields null instead of
        // throwing. Because of this check, InverseEaseInOut's exception is never reached from this
        // method.
        if (!plannedDuration.HasValue
            || plannedDuration.Value < TimeSpan.Zero
            || !double.IsFinite(normalizedDistanceProgress))
        {
            return null;
        }

        // A zero-length plan needs no time for any fraction, and returning early also skips the
        // multiplication.
        if (plannedDuration.Value == TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        double inverseProgress = InverseEaseInOut(normalizedDistanceProgress);
        double elapsedTicks = plannedDuration.Value.Ticks * inverseProgress;
        // The tick count is multiplied as a double, so the product is checked before any
        // conversion back to long.
        if (!double.IsFinite(elapsedTicks))
        {
            return null;
        }

        // The edge cases return exact values without rounding, so a fraction of 0 gives exactly
        // zero and a fraction of 1 gives exactly the planned duration.
        if (elapsedTicks <= 0d)
        {
            return TimeSpan.Zero;
        }

        if (elapsedTicks >= plannedDuration.Value.Ticks)
        {
            return plannedDuration.Value;
        }

        // Midpoint ticks round away from zero. The clamp then keeps the converted long within zero
        // to the planned tick count, whatever the double-to-long rounding did.
        long rounded = (long)Math.Round(elapsedTicks, MidpointRounding.AwayFromZero);
        return TimeSpan.FromTicks(Math.Clamp(rounded, 0L, plannedDuration.Value.Ticks));
    }

    /// <summary>
    /// Uses nonlinear elapsed time only as the pre-commit fallback. The runtime authority replaces
    /// it with committed distance progress, which starts at zero and is authoritative at touchdown.
    /// </summary>
    public static double CalculateParabolicProgress(TimeSpan elapsed, TimeSpan plannedDuration)
    {
        // A non-positive plan or elapsed time means no progress. This also avoids dividing by a
        // zero duration below.
        if (plannedDuration <= TimeSpan.Zero || elapsed <= TimeSpan.Zero)
        {
            return 0;
        }

        // The time ratio uses TotalSeconds and is clamped before easing. 15 s of a 60 s plan gives
        // ratio 0.25 and progress 0.125. 30 s gives 0.5. Any overrun gives 1.0.
        return EaseInOut(Math.Clamp(
            elapsed.TotalSeconds / plannedDuration.TotalSeconds,
            0,
            1));
    }

    /// <summary>
    /// Completion remains uncommitted until the committed runtime authority yields. Terminal yields
    /// are the only values allowed to equal the exact 1.0 value.
    /// </summary>
    public static double? CalculateEstimatedProgress(
        TimeSpan elapsed,
        TimeSpan? plannedDuration,
        bool routeTerminal = false)
    {
        // A missing duration yields null before the terminal flag is looked at, so even a terminal
        // route reports no estimate without a plan.
        if (!plannedDuration.HasValue)
        {
            return null;
        }

        // Only this branch returns exactly 1.0. It wins even over a zero or negative duration.
        if (routeTerminal)
        {
            return 1d;
        }

        // A non-positive duration reports zero explicitly, rather than relying on
        // CalculateParabolicProgress to return zero for it.
        if (plannedDuration.Value <= TimeSpan.Zero)
        {
            return 0d;
        }

        // Overruns are capped. Elapsed time at or past the plan gives 1.0 from the curve, which is
        // lowered to 0.999999 here.
        return Math.Min(
            CalculateParabolicProgress(elapsed, plannedDuration.Value),
            UncommittedCompletionProgress);
    }
}

/// <summary>Immutable route-traversal authorization bound to one exact flight instance.</summary>
public sealed class FlightRouteAllowance
{
    /// <summary>
    /// Validates in a fixed order: instance, cue and step identities, then the null check on
    /// identity, step order and generation at zero or more, a non-negative elapsed limit, and
    /// finally the barrier identities. The first bad argument decides which exception the caller
    /// sees.
    /// </summary>
    public FlightRouteAllowance(
        string flightInstanceId,
        PlanScenarioIdentity identity,
        string cueId,
        string stepId,
        int stepOrder,
        string barrierId,
        string barrierToken,
        long trafficSessionGeneration,
        TimeSpan maximumActiveElapsed)
    {
        // RequireIdentity stores trimmed text, so "  F1 " is kept as "F1". Matches compares these
        // trimmed values.
        FlightInstanceId = FlightRouteContractValidation.RequireIdentity(flightInstanceId, nameof(flightInstanceId));
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        CueId = FlightRouteContractValidation.RequireIdentity(cueId, nameof(cueId));
        StepId = FlightRouteContractValidation.RequireIdentity(stepId, nameof(stepId));
        // Zero is a valid step order and a valid session generation. Only negative values throw.
        if (stepOrder < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stepOrder));
        }

        if (trafficSessionGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trafficSessionGeneration));
        }

        FlightRouteContractValidation.RequireNonNegative(maximumActiveElapsed, nameof(maximumActiveElapsed));

        BarrierId = FlightRouteContractValidation.RequireIdentity(barrierId, nameof(barrierId));
        BarrierToken = FlightRouteContractValidation.RequireIdentity(barrierToken, nameof(barrierToken));
        StepOrder = stepOrder;
        TrafficSessionGeneration = trafficSessionGeneration;
        MaximumActiveElapsed = maximumActiveElapsed;
    }

    public string FlightInstanceId { get; }
    public PlanScenarioIdentity Identity { get; }
    /// <summary>Compatibility alias for <see cref="Identity"/> at the runtime contract boundary.</summary>
    public PlanScenarioIdentity PlanScenarioIdentity => Identity;
    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Identity.PlanId;
    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;
    public string CueId { get; }
    public string StepId { get; }
    public int StepOrder { get; }
    public string BarrierId { get; }
    public string BarrierToken { get; }
    public long TrafficSessionGeneration { get; }
    public TimeSpan MaximumActiveElapsed { get; }

    /// <summary>
    /// Compares every stored field, using case-sensitive ordinal string comparison. A null argument
    /// yields false. Identity equality is delegated to PlanScenarioIdentity.Equals. An allowance
    /// differing in any single field, such as a newer TrafficSessionGeneration or another
    /// BarrierToken, does not match.
    /// </summary>
    internal bool Matches(FlightRouteAllowance? other)
    {
        return other is not null
            && string.Equals(FlightInstanceId, other.FlightInstanceId, StringComparison.Ordinal)
            && Identity.Equals(other.Identity)
            && string.Equals(CueId, other.CueId, StringComparison.Ordinal)
            && string.Equals(StepId, other.StepId, StringComparison.Ordinal)
            && StepOrder == other.StepOrder
            && string.Equals(BarrierId, other.BarrierId, StringComparison.Ordinal)
            && string.Equals(BarrierToken, other.BarrierToken, StringComparison.Ordinal)
            && TrafficSessionGeneration == other.TrafficSessionGeneration
            && MaximumActiveElapsed == other.MaximumActiveElapsed;
    }
}

/// <summary>Read model of an allowance and its release state. Possession never grants authority.</summary>
public sealed class FlightRouteAllowanceSnapshot
{
    /// <summary>
    /// Wraps an existing allowance together with a release state. The forwarding properties read
    /// through to that same allowance instance.
    /// </summary>
    public FlightRouteAllowanceSnapshot(
        FlightRouteAllowance allowance,
        FlightRouteAllowanceState state)
    {
        Allowance = allowance ?? throw new ArgumentNullException(nameof(allowance));
        // Enum.IsDefined rejects integers cast to the enum that name no member, so State is always
        // one of the declared values.
        FlightRouteContractValidation.RequireDefined(state, nameof(state));
        State = state;
    }

    public FlightRouteAllowance Allowance { get; }
    public FlightRouteAllowanceState State { get; }
    public bool IsReleased => State == FlightRouteAllowanceState.Released;
    public bool IsHeldAtBoundary => State == FlightRouteAllowanceState.HeldAtBoundary;
    public string FlightInstanceId => Allowance.FlightInstanceId;
    public PlanScenarioIdentity Identity => Allowance.Identity;
    /// <summary>Compatibility alias for <see cref="Identity"/> at the runtime contract boundary.</summary>
    public PlanScenarioIdentity PlanScenarioIdentity => Allowance.Identity;
    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Allowance.PlanId;
    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Allowance.ScenarioSignature;
    public string CueId => Allowance.CueId;
    public string StepId => Allowance.StepId;
    public int StepOrder => Allowance.StepOrder;
    public string BarrierId => Allowance.BarrierId;
    public string BarrierToken => Allowance.BarrierToken;
    public long TrafficSessionGeneration => Allowance.TrafficSessionGeneration;
    public TimeSpan MaximumActiveElapsed => Allowance.MaximumActiveElapsed;
}

/// <summary>Explicit runtime hold. Authority loss always outranks hold state.</summary>
public sealed class FlightRouteHoldSnapshot
{
    /// <summary>
    /// Accepts only Explicit holds. Ticks and elapsed time must not be negative. An empty or
    /// whitespace reason is stored as null, and any other reason is stored trimmed.
    /// </summary>
    public FlightRouteHoldSnapshot(
        PlanScenarioIdentity identity,
        FlightRouteHoldKind kind,
        long enteredAtTicks,
        TimeSpan elapsed,
        string? reason = null)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        // The defined-value check runs first. An undefined integer therefore throws
        // ArgumentOutOfRangeException, while any other defined kind throws the ArgumentException
        // below.
        FlightRouteContractValidation.RequireDefined(kind, nameof(kind));
        if (kind != FlightRouteHoldKind.Explicit)
        {
            throw new ArgumentException("Only explicit runtime holds are supported.", nameof(kind));
        }

        FlightRouteContractValidation.RequireNonNegative(enteredAtTicks, nameof(enteredAtTicks));
        FlightRouteContractValidation.RequireNonNegative(elapsed, nameof(elapsed));

        Kind = kind;
        EnteredAtTicks = enteredAtTicks;
        Elapsed = elapsed;
        Reason = FlightRouteContractValidation.Normalize(reason);
    }

    public PlanScenarioIdentity Identity { get; }

    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Identity.PlanId;

    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;

    public FlightRouteHoldKind Kind { get; }
    public long EnteredAtTicks { get; }
    public TimeSpan Elapsed { get; }
    public string? Reason { get; }
}

/// <summary>Semantic validated route transition. It grants no follow-on authority.</summary>
public sealed class FlightRouteEvent
{
    /// <summary>
    /// Checks the enums first, then identity, sequence and runtime version (both at least 1), and
    /// occurrence ticks (at least 0). After that come the leg pair, the waypoint pair, the outcome
    /// reasons and the optional active elapsed time.
    /// </summary>
    public FlightRouteEvent(
        FlightRouteEventKind kind,
        PlanScenarioIdentity identity,
        long sequence,
        long runtimeVersion,
        long occurredAtTicks,
        int? legSequence = null,
        string? legId = null,
        string? waypointId = null,
        FlightPlanWaypointRole? waypointRole = null,
        FlightRouteTerminalReason terminalReason = FlightRouteTerminalReason.None,
        FlightRouteCancellationReason cancellationReason = FlightRouteCancellationReason.None,
        TimeSpan? activeElapsed = null)
    {
        FlightRouteContractValidation.RequireDefined(kind, nameof(kind));
        FlightRouteContractValidation.RequireDefined(terminalReason, nameof(terminalReason));
        FlightRouteContractValidation.RequireDefined(cancellationReason, nameof(cancellationReason));

        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        FlightRouteContractValidation.RequirePositive(sequence, nameof(sequence));
        FlightRouteContractValidation.RequirePositive(runtimeVersion, nameof(runtimeVersion));
        FlightRouteContractValidation.RequireNonNegative(occurredAtTicks, nameof(occurredAtTicks));
        // The leg sequence and leg ID must come together. They are mandatory for LegEntered,
        // WaypointReached and LegCompleted. Other kinds may still carry a pair, or carry none.
        FlightRouteContractValidation.ValidateLegIdentity(
            legSequence,
            legId,
            RequiresLeg(kind),
            nameof(legSequence),
            nameof(legId));
        // The waypoint ID and role must come together. They are mandatory for WaypointReached and
        // ServiceHandoffReached, so a WaypointReached event needs both a leg and a waypoint.
        FlightRouteContractValidation.ValidateWaypointIdentity(
            waypointId,
            waypointRole,
            RequiresWaypoint(kind),
            nameof(waypointId),
            nameof(waypointRole));
        ValidateOutcome(kind, terminalReason, cancellationReason);
        if (activeElapsed.HasValue)
        {
            FlightRouteContractValidation.RequireNonNegative(activeElapsed.Value, nameof(activeElapsed));
        }

        Kind = kind;
        Sequence = sequence;
        RuntimeVersion = runtimeVersion;
        OccurredAtTicks = occurredAtTicks;
        LegSequence = legSequence;
        // The presence checks above treat whitespace as absent. A leg or waypoint ID that passes
        // them is therefore stored trimmed, never as null.
        LegId = FlightRouteContractValidation.Normalize(legId);
        WaypointId = FlightRouteContractValidation.Normalize(waypointId);
        WaypointRole = waypointRole;
        TerminalReason = terminalReason;
        CancellationReason = cancellationReason;
        // An omitted active elapsed time is stored as zero, so readers cannot tell an omitted
        // value from a real zero.
        ActiveElapsed = activeElapsed ?? TimeSpan.Zero;
    }

    public FlightRouteEventKind Kind { get; }
    public PlanScenarioIdentity Identity { get; }
    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Identity.PlanId;
    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;
    public long Sequence { get; }
    public long RuntimeVersion { get; }
    public long OccurredAtTicks { get; }
    public int? LegSequence { get; }
    public string? LegId { get; }
    public string? WaypointId { get; }
    public FlightPlanWaypointRole? WaypointRole { get; }
    public FlightRouteTerminalReason TerminalReason { get; }
    public FlightRouteCancellationReason CancellationReason { get; }
    /// <summary>Elapsed hold-free active time. It does not drive or affect progress.</summary>
    public TimeSpan ActiveElapsed { get; }

    private static bool RequiresLeg(FlightRouteEventKind kind)
    {
        return kind == FlightRouteEventKind.LegEntered
            || kind == FlightRouteEventKind.WaypointReached
            || kind == FlightRouteEventKind.LegCompleted;
    }

    private static bool RequiresWaypoint(FlightRouteEventKind kind)
    {
        return kind == FlightRouteEventKind.WaypointReached
            || kind == FlightRouteEventKind.ServiceHandoffReached;
    }

    /// <summary>
    /// Ties reasons to kinds. RouteTerminalReached needs a terminal reason and no cancellation
    /// reason. RouteCancelled needs the reverse. Every other kind must carry None for both. For
    /// example, a LegCompleted event with any terminal reason throws.
    /// </summary>
    private static void ValidateOutcome(
        FlightRouteEventKind kind,
        FlightRouteTerminalReason terminalReason,
        FlightRouteCancellationReason cancellationReason)
    {
        if (kind == FlightRouteEventKind.RouteTerminalReached)
        {
            if (terminalReason == FlightRouteTerminalReason.None)
            {
                throw new ArgumentException("A route-terminal event requires a terminal reason.", nameof(terminalReason));
            }

            if (cancellationReason != FlightRouteCancellationReason.None)
            {
                throw new ArgumentException("A route-terminal event cannot carry a cancellation reason.", nameof(cancellationReason));
            }

            return;
        }

        if (kind == FlightRouteEventKind.RouteCancelled)
        {
            if (cancellationReason == FlightRouteCancellationReason.None)
            {
                throw new ArgumentException("A route-cancelled event requires a cancellation reason.", nameof(cancellationReason));
            }

            if (terminalReason != FlightRouteTerminalReason.None)
            {
                throw new ArgumentException("A route-cancelled event cannot carry a successful terminal reason.", nameof(terminalReason));
            }

            return;
        }

        if (terminalReason != FlightRouteTerminalReason.None)
        {
            throw new ArgumentException("Only a route-terminal event can carry a terminal reason.", nameof(terminalReason));
        }

        if (cancellationReason != FlightRouteCancellationReason.None)
        {
            throw new ArgumentException("Only a route-cancelled event can carry a cancellation reason.", nameof(cancellationReason));
        }
    }
}

/// <summary>Independent operational/safety fact. It never implies route termination.</summary>
public sealed class FlightOperationalFact
{
    /// <summary>
    /// Unlike FlightRouteEvent, this takes no leg ID or waypoint role, and it does not require any
    /// location for any kind. The sequence and runtime version must be at least 1.
    /// </summary>
    public FlightOperationalFact(
        FlightOperationalFactKind kind,
        PlanScenarioIdentity identity,
        long sequence,
        long runtimeVersion,
        long committedAtTicks,
        int? legSequence = null,
        string? waypointId = null)
    {
        FlightRouteContractValidation.RequireDefined(kind, nameof(kind));
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        FlightRouteContractValidation.RequirePositive(sequence, nameof(sequence));
        FlightRouteContractValidation.RequirePositive(runtimeVersion, nameof(runtimeVersion));
        FlightRouteContractValidation.RequireNonNegative(committedAtTicks, nameof(committedAtTicks));
        // A null leg sequence passes this pattern. Only an actual negative value throws.
        if (legSequence is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(legSequence));
        }

        Kind = kind;
        Sequence = sequence;
        RuntimeVersion = runtimeVersion;
        CommittedAtTicks = committedAtTicks;
        LegSequence = legSequence;
        // The waypoint ID is trimmed, and an empty or whitespace ID becomes null.
        // FlightOperationalFactState later compares these normalized values.
        WaypointId = FlightRouteContractValidation.Normalize(waypointId);
    }

    public FlightOperationalFactKind Kind { get; }
    public PlanScenarioIdentity Identity { get; }
    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Identity.PlanId;
    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;
    public long Sequence { get; }
    public long RuntimeVersion { get; }
    public long CommittedAtTicks { get; }
    public int? LegSequence { get; }
    public string? WaypointId { get; }
}

/// <summary>Correlated state for one independent operational/safety action.</summary>
public sealed class FlightOperationalFactState
{
    /// <summary>
    /// Pairs a started fact with an optional completed fact. The completion must be the matching
    /// kind, have the same identity, leg sequence and waypoint, and come later in sequence.
    /// </summary>
    public FlightOperationalFactState(
        FlightOperationalFact startedFact,
        FlightOperationalFact? completedFact = null)
    {
        StartedFact = startedFact ?? throw new ArgumentNullException(nameof(startedFact));
        // The first fact must be one of the six started kinds that IsStartedFactKind lists. A
        // completed fact here throws.
        if (!FlightRouteContractValidation.IsStartedFactKind(startedFact.Kind))
        {
            throw new ArgumentException("A fact state must begin with an operation-started fact.", nameof(startedFact));
        }

        if (completedFact is not null)
        {
            // GetStartedFactKind returns null for any kind that is not a completion. Null never
            // equals the non-null started kind, so a second started fact passed as the completion
            // is rejected here.
            FlightOperationalFactKind? completedStartedKind = FlightRouteContractValidation.GetStartedFactKind(completedFact.Kind);
            if (completedStartedKind != startedFact.Kind)
            {
                throw new ArgumentException("A completed fact must match the operation kind of its started fact.", nameof(completedFact));
            }

            if (!startedFact.Identity.Equals(completedFact.Identity)
                || startedFact.LegSequence != completedFact.LegSequence
                || !string.Equals(startedFact.WaypointId, completedFact.WaypointId, StringComparison.Ordinal))
            {
                throw new ArgumentException("A completed fact must match the identity and location of its started fact.", nameof(completedFact));
            }

            // The sequence must strictly increase, while the runtime version and ticks may stay
            // equal. A start at sequence 4, version 2, tick 100 accepts a completion at 5, 2, 100,
            // but rejects one at sequence 4.
            if (completedFact.Sequence <= startedFact.Sequence
                || completedFact.RuntimeVersion < startedFact.RuntimeVersion
                || completedFact.CommittedAtTicks < startedFact.CommittedAtTicks)
            {
                throw new ArgumentException("A completed fact must follow its started fact.", nameof(completedFact));
            }
        }

        CompletedFact = completedFact;
    }

    public PlanScenarioIdentity Identity => StartedFact.Identity;
    /// <summary>Compatibility view of the leading component of <see cref="Identity"/>.</summary>
    public string PlanId => Identity.PlanId;
    /// <summary>Compatibility view of the trailing component of <see cref="Identity"/>.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;
    public FlightOperationalFactKind OperationKind => StartedFact.Kind;
    /// <summary>Most recent correlated fact kind. Completion does not erase the archived start fact.</summary>
    public FlightOperationalFactKind Kind => LatestFact.Kind;
    public int? LegSequence => StartedFact.LegSequence;
    public string? WaypointId => StartedFact.WaypointId;
    public FlightOperationalFact StartedFact { get; }
    public FlightOperationalFact? CompletedFact { get; }
    /// <summary>Merged query view; raw/pretty archive remains the complete append-only fact series.</summary>
    public FlightOperationalFact LatestFact => CompletedFact ?? StartedFact;
    public bool IsCompleted => CompletedFact is not null;

    /// <summary>
    /// Builds a new state rather than changing this one, and runs every constructor check again on
    /// the pair. The original state still reports IsCompleted false.
    /// </summary>
    internal FlightOperationalFactState WithCompleted(FlightOperationalFact completedFact)
    {
        return new FlightOperationalFactState(StartedFact, completedFact);
    }
}

internal static class FlightRouteContractValidation
{
    /// <summary>
    /// Null, empty or whitespace input throws ArgumentException under the caller's parameter name.
    /// Any other value is returned trimmed.
    /// </summary>
    internal static string RequireIdentity(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A stable identity is required.", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// The optional counterpart of RequireIdentity. It maps null, empty or whitespace to null and
    /// trims everything else.
    /// </summary>
    internal static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Zero is rejected, so the smallest accepted value is 1.
    /// </summary>
    internal static void RequirePositive(long value, string parameterName)
    {
        if (value < 1)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    internal static void RequireNonNegative(long value, string parameterName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    internal static void RequireNonNegative(TimeSpan value, string parameterName)
    {
        if (value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Accepts only finite values from 0 to 1, both ends included, and returns the value so a
    /// caller can check and assign in one expression. The nullable overload below passes null
    /// through unchecked.
    /// </summary>
    internal static double RequireFraction(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0d || value > 1d)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }

    internal static double? RequireFraction(double? value, string parameterName)
    {
        return value.HasValue
            ? RequireFraction(value.Value, parameterName)
            : null;
    }

    /// <summary>
    /// Uses the generic Enum.IsDefined, so only values equal to a declared member pass. An
    /// undefined integer cast to the enum throws.
    /// </summary>
    internal static void RequireDefined<TEnum>(TEnum value, string parameterName)
        where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Four cases: a negative sequence throws. A sequence without an ID throws, and so does an ID
    /// without a sequence, where a whitespace ID counts as missing. When required is true, having
    /// neither also throws. For example, sequence 2 with ID "  " fails the pairing check.
    /// </summary>
    internal static void ValidateLegIdentity(
        int? legSequence,
        string? legId,
        bool required,
        string sequenceParameterName,
        string idParameterName)
    {
        if (legSequence is < 0)
        {
            throw new ArgumentOutOfRangeException(sequenceParameterName);
        }

        bool hasLegId = !string.IsNullOrWhiteSpace(legId);
        if (legSequence.HasValue != hasLegId)
        {
            throw new ArgumentException("Leg sequence and ID must be supplied together.", idParameterName);
        }

        if (required && !legSequence.HasValue)
        {
            throw new ArgumentException("This contract requires a leg identity.", idParameterName);
        }
    }

    /// <summary>
    /// The same pairing rule applies to the waypoint ID and role, with a whitespace ID treated as
    /// missing. A supplied role must also be a defined enum value.
    /// </summary>
    internal static void ValidateWaypointIdentity(
        string? waypointId,
        FlightPlanWaypointRole? waypointRole,
        bool required,
        string idParameterName,
        string roleParameterName)
    {
        bool hasWaypointId = !string.IsNullOrWhiteSpace(waypointId);
        if (hasWaypointId != waypointRole.HasValue)
        {
            throw new ArgumentException("Waypoint ID and role must be supplied together.", idParameterName);
        }

        if (required && !hasWaypointId)
        {
            throw new ArgumentException("This contract requires a waypoint identity.", idParameterName);
        }

        if (waypointRole.HasValue)
        {
            RequireDefined(waypointRole.Value, roleParameterName);
        }
    }

    /// <summary>
    /// Compares only the plan ID with ordinal comparison. The scenario signature does not take
    /// part. A null plan or identity gives false, but a plan whose PlanId is null throws from
    /// GetPlanId.
    /// </summary>
    internal static bool MatchesPlan(FlightPlan? plan, PlanScenarioIdentity? identity)
    {
        return plan is not null
            && identity is not null
            && string.Equals(GetPlanId(plan), identity.PlanId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true at the first leg with that sequence. A null leg ID accepts any ID at that
    /// sequence.
    /// </summary>
    internal static bool ContainsLeg(FlightPlan? plan, int sequence, string? legId)
    {
        if (plan is null)
        {
            return false;
        }

        foreach (FlightPlanLeg leg in plan.Legs)
        {
            if (leg.Sequence == sequence
                && (legId is null || string.Equals(leg.Id, legId, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Searches every leg for the waypoint ID, regardless of role. A null ID gives false without
    /// scanning.
    /// </summary>
    internal static bool ContainsWaypointId(FlightPlan? plan, string? waypointId)
    {
        if (plan is null || waypointId is null)
        {
            return false;
        }

        foreach (FlightPlanLeg leg in plan.Legs)
        {
            foreach (FlightPlanWaypoint waypoint in leg.Waypoints)
            {
                if (string.Equals(waypoint.Id, waypointId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Both the role and the ID must match on the same waypoint, in any leg.
    /// </summary>
    internal static bool ContainsWaypoint(
        FlightPlan? plan,
        string? waypointId,
        FlightPlanWaypointRole waypointRole)
    {
        if (plan is null)
        {
            return false;
        }

        foreach (FlightPlanLeg leg in plan.Legs)
        {
            foreach (FlightPlanWaypoint waypoint in leg.Waypoints)
            {
                if (waypoint.Role == waypointRole
                    && string.Equals(waypoint.Id, waypointId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Skips legs whose sequence differs, or whose ID differs when a leg ID is given. Waypoints are
    /// searched in every remaining leg, and when the role is null any role matches.
    /// </summary>
    internal static bool ContainsLegWaypoint(
        FlightPlan? plan,
        int sequence,
        string? legId,
        string? waypointId,
        FlightPlanWaypointRole? waypointRole)
    {
        if (plan is null || waypointId is null)
        {
            return false;
        }

        foreach (FlightPlanLeg leg in plan.Legs)
        {
            if (leg.Sequence != sequence
                || (legId is not null && !string.Equals(leg.Id, legId, StringComparison.Ordinal)))
            {
                continue;
            }

            foreach (FlightPlanWaypoint waypoint in leg.Waypoints)
            {
                if (string.Equals(waypoint.Id, waypointId, StringComparison.Ordinal)
                    && (!waypointRole.HasValue || waypoint.Role == waypointRole.Value))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The six kinds accepted as the opening fact of a FlightOperationalFactState.
    /// </summary>
    internal static bool IsStartedFactKind(FlightOperationalFactKind kind)
    {
        return kind is FlightOperationalFactKind.InspectionStarted
            or FlightOperationalFactKind.RefuelingStarted
            or FlightOperationalFactKind.EscortStarted
            or FlightOperationalFactKind.DockingStarted
            or FlightOperationalFactKind.LandingStarted
            or FlightOperationalFactKind.EmergencyResponseStarted;
    }

    /// <summary>
    /// Maps each completion kind to the started kind it closes. EmergencyResolved closes
    /// EmergencyResponseStarted. Started kinds and any unlisted kind map to null.
    /// </summary>
    internal static FlightOperationalFactKind? GetStartedFactKind(FlightOperationalFactKind kind)
    {
        return kind switch
        {
            FlightOperationalFactKind.InspectionCompleted => FlightOperationalFactKind.InspectionStarted,
            FlightOperationalFactKind.RefuelingCompleted => FlightOperationalFactKind.RefuelingStarted,
            FlightOperationalFactKind.EscortCompleted => FlightOperationalFactKind.EscortStarted,
            FlightOperationalFactKind.DockingCompleted => FlightOperationalFactKind.DockingStarted,
            FlightOperationalFactKind.LandingCompleted => FlightOperationalFactKind.LandingStarted,
            FlightOperationalFactKind.EmergencyResolved => FlightOperationalFactKind.EmergencyResponseStarted,
            _ => null
        };
    }

    /// <summary>
    /// Only the second half of the family name decides the result. Families ending in Local finish
    /// with ServiceHandoffReached, and families ending in Remote finish with ControlledSpaceExited.
    /// An undefined family throws before the switch runs.
    /// </summary>
    internal static FlightRouteEventKind GetTerminalPredecessorEventKind(FlightRouteFamily routeFamily)
    {
        RequireDefined(routeFamily, nameof(routeFamily));

        return routeFamily switch
        {
            FlightRouteFamily.LocalToLocal => FlightRouteEventKind.ServiceHandoffReached,
            FlightRouteFamily.RemoteToLocal => FlightRouteEventKind.ServiceHandoffReached,
            FlightRouteFamily.LocalToRemote => FlightRouteEventKind.ControlledSpaceExited,
            FlightRouteFamily.RemoteToRemote => FlightRouteEventKind.ControlledSpaceExited,
            _ => throw new ArgumentOutOfRangeException(nameof(routeFamily))
        };
    }

    /// <summary>
    /// True only for LocalToLocal and RemoteToLocal, because it is derived from the same mapping as
    /// the terminal predecessor.
    /// </summary>
    internal static bool RequiresExplicitServiceHandoff(FlightRouteFamily routeFamily)
    {
        return GetTerminalPredecessorEventKind(routeFamily) == FlightRouteEventKind.ServiceHandoffReached;
    }

    /// <summary>
    /// Derived from the predecessor event kind rather than from the family directly, so the
    /// terminal reason always agrees with the event that must come before it.
    /// </summary>
    internal static FlightRouteTerminalReason GetTerminalReason(FlightRouteFamily routeFamily)
    {
        return GetTerminalPredecessorEventKind(routeFamily) switch
        {
            FlightRouteEventKind.ServiceHandoffReached => FlightRouteTerminalReason.ServiceHandoff,
            FlightRouteEventKind.ControlledSpaceExited => FlightRouteTerminalReason.ControlledSpaceExited,
            _ => throw new ArgumentOutOfRangeException(nameof(routeFamily))
        };
    }

    /// <summary>
    /// Throws ArgumentNullException named after the plan parameter both when the plan is null and
    /// when its PlanId is null.
    /// </summary>
    internal static string GetPlanId(FlightPlan plan)
    {
        return plan?.PlanId
            ?? throw new ArgumentNullException(nameof(plan));
    }
}
