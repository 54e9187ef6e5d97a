/*
 * Builds a read-only picture of one planned flight at a capture tick, and refuses to exist unless
 * every part agrees with the flight plan of the bound scenario. The constructor runs all checks
 * first, through the static Validate helpers, and assigns properties only after the last one
 * passes, so any constructed instance has passed every rule. Helpers throw ArgumentException or
 * ArgumentOutOfRangeException naming the offending argument, and the first failing check decides
 * which. Event and fact lists are copied into arrays and exposed as read-only lists, and their
 * versions default from their contents when the caller omits them.
 */
using System.Collections.ObjectModel;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>An immutable, validated snapshot of a planned flight's runtime state.</summary>
public sealed class FlightRuntimeSnapshot
{
    /// <summary>
    /// Takes the runtime values plus optional diagnostics; an omitted flightInstanceId,
    /// eventVersion or factVersion is derived from the plan or the lists. Check order matters only
    /// for which exception a caller sees when several rules are broken at once, because no property
    /// is set before all checks succeed.
    /// </summary>
    public FlightRuntimeSnapshot(
        BoundFlightScenario boundScenario,
        long capturedAtTicks,
        long? routeStartTicks,
        long runtimeVersion,
        FlightRouteLifecycle routeLifecycle,
        FlightConversationState conversationState,
        FlightRouteTerminalReason terminalReason,
        FlightRouteCancellationReason cancellationReason,
        FlightConversationFailureReason conversationFailureReason,
        TimeSpan accumulatedPausedTime,
        TimeSpan activeElapsed,
        double? estimatedProgress,
        TimeSpan? estimatedTimeRemaining,
        FlightPhase currentPhase,
        FlightRouteLegSample? currentLeg,
        FlightRouteSegmentSample? currentSegment,
        FlightRouteHoldSnapshot? activeHold,
        IEnumerable<FlightRouteEvent> routeEvents,
        IEnumerable<FlightOperationalFactState> operationalFacts,
        FlightRouteSegmentResolution? segmentResolution = null,
        string? flightInstanceId = null,
        long? eventVersion = null,
        long? factVersion = null,
        FlightRouteAllowanceSnapshot? activeAllowance = null)
    {
        // Assigned before anything else because every later check reads the plan and identity
        // through the BoundScenario property.
        BoundScenario = boundScenario ?? throw new ArgumentNullException(nameof(boundScenario));
        FlightPlan plan = BoundScenario.FlightPlan;
        // A null instance id falls back to the plan's FlightIdentity; the resolved value, not the
        // raw argument, is what the allowance comparison and the FlightInstanceId property use.
        FlightInstanceId = FlightRouteContractValidation.RequireIdentity(flightInstanceId ?? plan.FlightIdentity, nameof(flightInstanceId));
        FlightRouteContractValidation.RequireNonNegative(capturedAtTicks, nameof(capturedAtTicks));
        if (routeStartTicks.HasValue)
        {
            FlightRouteContractValidation.RequireNonNegative(routeStartTicks.Value, nameof(routeStartTicks));
            // A start tick equal to the capture tick is allowed; only a start after the capture
            // throws. A null start tick skips both checks, and ValidateLifecycle later decides
            // whether null is allowed for the lifecycle.
            if (routeStartTicks.Value > capturedAtTicks)
                throw new ArgumentOutOfRangeException(nameof(routeStartTicks));
        }

        // The snapshot's runtime version must be positive, and ValidateEvents and ValidateFacts
        // use it as the upper bound for every event and fact runtime version.
        FlightRouteContractValidation.RequirePositive(runtimeVersion, nameof(runtimeVersion));
        // Each enum argument is checked with RequireDefined before the switch in ValidateLifecycle
        // and the comparisons in ValidateConversation read it.
        FlightRouteContractValidation.RequireDefined(routeLifecycle, nameof(routeLifecycle));
        FlightRouteContractValidation.RequireDefined(conversationState, nameof(conversationState));
        FlightRouteContractValidation.RequireDefined(terminalReason, nameof(terminalReason));
        FlightRouteContractValidation.RequireDefined(cancellationReason, nameof(cancellationReason));
        FlightRouteContractValidation.RequireDefined(conversationFailureReason, nameof(conversationFailureReason));
        FlightRouteContractValidation.RequireDefined(currentPhase, nameof(currentPhase));
        // Paused time is checked only for sign and stored as given; no rule ties it to elapsed
        // time or tick values.
        FlightRouteContractValidation.RequireNonNegative(accumulatedPausedTime, nameof(accumulatedPausedTime));
        FlightRouteContractValidation.RequireNonNegative(activeElapsed, nameof(activeElapsed));

        // Elapsed time may equal the planned duration but not exceed it: with a 2 h plan, 2 h
        // passes and 2 h 1 min throws. Plans without a duration skip this and are held to zero
        // elapsed further down.
        if (plan.PlannedDuration.HasValue && activeElapsed > plan.PlannedDuration.Value)
            throw new ArgumentOutOfRangeException(nameof(activeElapsed));

        // Runs before lifecycle validation, so an allowance problem is reported even when the
        // lifecycle is also wrong.
        ValidateAllowance(BoundScenario, FlightInstanceId, activeElapsed, routeLifecycle, activeAllowance, nameof(activeAllowance));

        // The value RequireFraction returns is what the later equality tests against 1 and the
        // EstimatedProgress property use.
        double? normalizedProgress = FlightRouteContractValidation.RequireFraction(estimatedProgress, nameof(estimatedProgress));
        if (estimatedTimeRemaining.HasValue && estimatedTimeRemaining.Value < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(estimatedTimeRemaining));
        // Without a planned duration there is nothing to measure progress against, so both
        // estimates must be null.
        if (!plan.PlannedDuration.HasValue && (normalizedProgress.HasValue || estimatedTimeRemaining.HasValue))
            throw new ArgumentException("Unknown plan duration requires unknown progress and ETA.", nameof(estimatedProgress));

        // ValidateLifecycle checks start tick, hold, phase and reasons against the lifecycle;
        // ValidateConversation pairs the conversation state with its failure reason.
        ValidateLifecycle(BoundScenario, routeLifecycle, terminalReason, cancellationReason, routeStartTicks, activeHold, currentPhase);
        ValidateConversation(conversationState, conversationFailureReason);

        // Cancelled is not in this set, unlike IsRouteTerminal, so the 100 percent rules below
        // apply only to the two successful endings.
        bool successfulRouteTerminal = routeLifecycle is FlightRouteLifecycle.TerminalHandoff or FlightRouteLifecycle.Completed;
        // A null progress compares unequal to 1, so unknown progress never trips this check.
        if (normalizedProgress == 1 && !successfulRouteTerminal)
            throw new ArgumentException("Only a successful route-terminal snapshot can report 100 percent progress.", nameof(estimatedProgress));
        // With a known duration both estimates must be exact: progress 1 and ETA TimeSpan.Zero. A
        // null ETA fails because null differs from Zero. Successful endings of unknown duration
        // keep both null, as required above.
        if (successfulRouteTerminal && plan.PlannedDuration.HasValue
            && (normalizedProgress != 1 || estimatedTimeRemaining != TimeSpan.Zero))
        {
            throw new ArgumentException("A known-duration successful terminal snapshot requires complete progress and zero ETA.", nameof(estimatedProgress));
        }
        // For plans without a duration the flight may sit on a stationary anchor or have no
        // segment, but any BodyLine segment or any nonzero elapsed time is rejected.
        if (!plan.PlannedDuration.HasValue && (activeElapsed != TimeSpan.Zero
            || currentSegment is { Kind: FlightRouteSegmentKind.BodyLine }))
        {
            throw new ArgumentException("Unknown route timing must remain stationary with zero active elapsed time.", nameof(currentSegment));
        }

        // Each sample that is present must carry the bound scenario's identity; null samples pass
        // here.
        ValidateIdentity(BoundScenario.Identity, currentLeg, nameof(currentLeg));
        ValidateIdentity(BoundScenario.Identity, currentSegment, nameof(currentSegment));
        ValidateIdentity(BoundScenario.Identity, activeHold, nameof(activeHold));
        // A resolution is compared only when supplied; apart from its identity it is stored
        // unchecked.
        if (segmentResolution != null && !BoundScenario.Identity.Equals(segmentResolution.Identity))
            throw new ArgumentException("The segment diagnostic identity does not match the bound scenario.", nameof(segmentResolution));

        // A segment needs a current leg with the same sequence and an ordinal-equal leg id. A leg
        // without a segment is allowed.
        if (currentSegment != null)
        {
            if (currentLeg == null)
                throw new ArgumentException("A current segment requires a current leg.", nameof(currentSegment));
            if (currentSegment.LegSequence != currentLeg.Sequence
                || !string.Equals(currentSegment.LegId, currentLeg.LegId, StringComparison.Ordinal))
            {
                throw new ArgumentException("Current leg and segment identities must match.", nameof(currentSegment));
            }
        }

        // Null inputs become empty arrays, and each sequence is enumerated once here; later checks
        // and the stored lists use these arrays.
        FlightRouteEvent[] events = (routeEvents ?? []).ToArray();
        FlightOperationalFactState[] factStates = (operationalFacts ?? []).ToArray();
        // Explicit versions are checked for sign here; whether they match the contents is checked
        // by ValidateEvents and ValidateFacts.
        if (eventVersion.HasValue) FlightRouteContractValidation.RequireNonNegative(eventVersion.Value, nameof(eventVersion));
        if (factVersion.HasValue) FlightRouteContractValidation.RequireNonNegative(factVersion.Value, nameof(factVersion));
        // When omitted, the event version is the Sequence of the last event, or 0 for none; events
        // 41 and 42 give 42, which is the value ValidateEvents demands.
        long normalizedEventVersion = eventVersion ?? events.LastOrDefault()?.Sequence ?? 0;
        // When omitted, the fact version is the highest LatestFact sequence across states, with
        // null states or facts counting as 0. ValidateFacts compares it with the highest started
        // or completed sequence, so the default passes only when those agree.
        long normalizedFactVersion = factVersion ?? (factStates.Length == 0 ? 0 : factStates.Max(state => state?.LatestFact?.Sequence ?? 0));

        // Events are checked for shape and order before ValidateTerminalEvents relies on their
        // last two entries.
        ValidateEvents(BoundScenario, events, normalizedEventVersion, capturedAtTicks, runtimeVersion);
        ValidateFacts(BoundScenario, factStates, normalizedFactVersion, capturedAtTicks, runtimeVersion);
        ValidateTerminalEvents(BoundScenario, routeLifecycle, terminalReason, cancellationReason, events);

        // Finds the plan leg matching the sample by both sequence and ordinal id; a matching
        // sequence with a different id yields null.
        FlightPlanLeg? plannedLeg = currentLeg == null ? null : plan.Legs.FirstOrDefault(leg =>
            leg.Sequence == currentLeg.Sequence && string.Equals(leg.Id, currentLeg.LegId, StringComparison.Ordinal));
        if (currentLeg != null)
        {
            if (plannedLeg == null)
                throw new ArgumentException("The current leg must belong to the bound plan.", nameof(currentLeg));
            // The duration must equal the plan's effective leg estimate exactly, so the sample has
            // to come from the same plan calculation.
            if (currentLeg.Duration != plan.EstimateEffectiveLegDuration(plannedLeg))
                throw new ArgumentException("The current leg duration must match the effective plan leg window.", nameof(currentLeg));
            // A known-duration successful ending must be reported on the plan's terminal boundary
            // leg with a leg fraction of exactly 1; a plan with no boundary leg can never produce
            // such a snapshot.
            if (successfulRouteTerminal && plan.PlannedDuration.HasValue)
            {
                FlightPlanLeg? terminalBoundary = plan.FindTerminalBoundaryLeg();
                if (terminalBoundary == null || plannedLeg.Sequence != terminalBoundary.Sequence
                    || !string.Equals(plannedLeg.Id, terminalBoundary.Id, StringComparison.Ordinal)
                    || currentLeg.Fraction != 1)
                    throw new ArgumentException("A known-duration successful terminal snapshot must retain the family terminal boundary leg.", nameof(currentLeg));
            }
        }

        // Whenever a segment exists, plannedLeg is non-null here, because a segment requires a leg
        // and that leg must have been found in the plan.
        if (currentSegment != null) ValidateSegment(plannedLeg, currentSegment);
        // Hold lifecycle rules were applied in ValidateLifecycle; this adds the timing and kind
        // checks.
        ValidateActiveHold(BoundScenario, activeHold, capturedAtTicks);

        // Assignments start only after every check has passed.
        CapturedAtTicks = capturedAtTicks;
        RouteStartTicks = routeStartTicks;
        RuntimeVersion = runtimeVersion;
        RouteLifecycle = routeLifecycle;
        ConversationState = conversationState;
        TerminalReason = terminalReason;
        CancellationReason = cancellationReason;
        ConversationFailureReason = conversationFailureReason;
        AccumulatedPausedTime = accumulatedPausedTime;
        ActiveElapsed = activeElapsed;
        EstimatedProgress = normalizedProgress;
        EstimatedTimeRemaining = estimatedTimeRemaining;
        CurrentPhase = currentPhase;
        CurrentLeg = currentLeg;
        CurrentSegment = currentSegment;
        SegmentResolution = segmentResolution;
        ActiveHold = activeHold;
        ActiveAllowance = activeAllowance;
        // Wrapping the private arrays means callers cannot add, remove or replace entries through
        // these lists.
        RouteEvents = new ReadOnlyCollection<FlightRouteEvent>(events);
        EventVersion = normalizedEventVersion;
        OperationalFacts = new ReadOnlyCollection<FlightOperationalFactState>(factStates);
        FactVersion = normalizedFactVersion;
    }

    public BoundFlightScenario BoundScenario { get; }
    /// <summary>
    /// Alias of BoundScenario that returns the same instance.
    /// </summary>
    public BoundFlightScenario ScenarioBinding => BoundScenario;
    public FlightPlan FlightPlan => BoundScenario.FlightPlan;
    /// <summary>
    /// Comes from the plan and can differ from FlightInstanceId when the caller supplied an
    /// explicit instance id.
    /// </summary>
    public string FlightIdentity => FlightPlan.FlightIdentity;
    public string FlightInstanceId { get; }
    public string PlanId => BoundScenario.PlanId;
    public string ScenarioSignature => BoundScenario.ScenarioSignature;
    public long CapturedAtTicks { get; }
    /// <summary>
    /// Alias of CapturedAtTicks.
    /// </summary>
    public long SampledAtTicks => CapturedAtTicks;
    public long? RouteStartTicks { get; }
    public long RuntimeVersion { get; }
    public FlightRouteLifecycle RouteLifecycle { get; }
    public FlightConversationState ConversationState { get; }
    public FlightRouteTerminalReason TerminalReason { get; }
    public FlightRouteCancellationReason CancellationReason { get; }
    public FlightConversationFailureReason ConversationFailureReason { get; }
    public TimeSpan AccumulatedPausedTime { get; }
    public TimeSpan ActiveElapsed { get; }
    /// <summary>
    /// Read from the plan on each access rather than stored.
    /// </summary>
    public TimeSpan? PlannedDuration => FlightPlan.PlannedDuration;
    public TimeSpan? DurationUncertainty => FlightPlan.DurationUncertainty;
    public double? EstimatedProgress { get; }
    public TimeSpan? EstimatedTimeRemaining { get; }
    public FlightPhase CurrentPhase { get; }
    public FlightRouteLegSample? CurrentLeg { get; }
    public FlightRouteSegmentSample? CurrentSegment { get; }
    public FlightRouteSegmentResolution? SegmentResolution { get; }
    public FlightRouteHoldSnapshot? ActiveHold { get; }
    public FlightRouteAllowanceSnapshot? ActiveAllowance { get; }
    /// <summary>
    /// Alias of ActiveAllowance.
    /// </summary>
    public FlightRouteAllowanceSnapshot? RouteAllowance => ActiveAllowance;
    public IReadOnlyList<FlightRouteEvent> RouteEvents { get; }
    /// <summary>
    /// Null when no events are retained; for a successful terminal snapshot this is the
    /// RouteTerminalReached event.
    /// </summary>
    public FlightRouteEvent? LastRouteEvent => RouteEvents.LastOrDefault();
    /// <summary>
    /// Returns the first event when exactly two are retained and the second is
    /// RouteTerminalReached. ValidateEvents permits two events only in that case, so this is
    /// non-null exactly when two events are kept.
    /// </summary>
    public FlightRouteEvent? TerminalPredecessorEvent => RouteEvents.Count == 2
        && LastRouteEvent?.Kind is FlightRouteEventKind.RouteTerminalReached ? RouteEvents[0] : null;
    public long EventVersion { get; }
    public IReadOnlyList<FlightOperationalFactState> OperationalFacts { get; }
    public long FactVersion { get; }
    /// <summary>
    /// Includes Cancelled, unlike the success checks in the constructor, which cover only
    /// TerminalHandoff and Completed.
    /// </summary>
    public bool IsRouteTerminal => RouteLifecycle is FlightRouteLifecycle.TerminalHandoff
        or FlightRouteLifecycle.Completed or FlightRouteLifecycle.Cancelled;

    /// <summary>
    /// True when the active elapsed time has reached the plan's estimated
    /// elapsed time to the given waypoint.
    /// </summary>
    internal bool HasReachedWaypoint(FlightPlanWaypoint? waypoint, int? legSequence, int? waypointIndex)
    {
        // Any missing locator gives false rather than throwing.
        if (waypoint == null || legSequence == null || waypointIndex == null) return false;
        TimeSpan? elapsed = FlightPlan.EstimateElapsedToWaypoint(waypoint, legSequence.Value, waypointIndex.Value);
        // An unknown estimate gives false; otherwise the test is inclusive, so elapsed time equal
        // to the estimate counts as reached.
        return elapsed.HasValue && ActiveElapsed >= elapsed.Value;
    }

    /// <summary>
    /// Three overloads share one rule for each sample type: null is accepted, and a present value
    /// must equal the expected identity through Equals; only the message differs.
    /// </summary>
    private static void ValidateIdentity(PlanScenarioIdentity expected, FlightRouteLegSample? sample, string parameterName)
    {
        if (sample != null && !expected.Equals(sample.Identity))
            throw new ArgumentException("The leg sample identity does not match the bound scenario.", parameterName);
    }

    private static void ValidateIdentity(PlanScenarioIdentity expected, FlightRouteSegmentSample? sample, string parameterName)
    {
        if (sample != null && !expected.Equals(sample.Identity))
            throw new ArgumentException("The segment sample identity does not match the bound scenario.", parameterName);
    }

    private static void ValidateIdentity(PlanScenarioIdentity expected, FlightRouteHoldSnapshot? hold, string parameterName)
    {
        if (hold != null && !expected.Equals(hold.Identity))
            throw new ArgumentException("The hold identity does not match the bound scenario.", parameterName);
    }

    /// <summary>
    /// Checks that a segment sample describes a real piece of the plan leg: either a stationary
    /// anchor on one of its waypoints, or a body line between two adjacent waypoints with matching
    /// bodies and fraction range.
    /// </summary>
    private static void ValidateSegment(FlightPlanLeg? planLeg, FlightRouteSegmentSample segment)
    {
        // Reached only if a caller passes a segment without a plan leg; the constructor's earlier
        // checks rule that out.
        if (planLeg == null)
            throw new ArgumentException("A current segment requires a current plan leg.", nameof(segment));

        // Anchor segments are matched by waypoint role and ordinal id, then by anchor body
        // identity; no index or fraction checks apply to them.
        if (segment.Kind == FlightRouteSegmentKind.StationaryAnchor)
        {
            FlightPlanWaypoint? anchor = planLeg.Waypoints.FirstOrDefault(waypoint =>
                waypoint.Role == segment.AnchorWaypointRole
                && string.Equals(waypoint.Id, segment.AnchorWaypointId, StringComparison.Ordinal));
            if (anchor == null || anchor.AnchorBodyIdentity != segment.AnchorBodyIdentity)
                throw new ArgumentException("The stationary segment anchor must match a waypoint in the bound plan leg.", nameof(segment));
            return;
        }

        // Every kind other than StationaryAnchor is checked as a body line. The index must leave
        // room for a following waypoint: with 4 waypoints the valid indices are 0, 1 and 2.
        if (segment.SegmentIndex == null || segment.SegmentIndex.Value >= planLeg.Waypoints.Count - 1)
            throw new ArgumentException("The body-line segment index is outside the bound plan leg.", nameof(segment));
        int index = segment.SegmentIndex.Value;
        FlightPlanWaypoint from = planLeg.Waypoints[index];
        FlightPlanWaypoint to = planLeg.Waypoints[index + 1];
        // Both endpoints must match by ordinal id and role, in order, so a reversed segment fails.
        if (!string.Equals(from.Id, segment.FromWaypointId, StringComparison.Ordinal)
            || from.Role != segment.FromWaypointRole
            || !string.Equals(to.Id, segment.ToWaypointId, StringComparison.Ordinal)
            || to.Role != segment.ToWaypointRole)
        {
            throw new ArgumentException("The body-line segment endpoints must match adjacent bound-plan waypoints.", nameof(segment));
        }

        NavigationBodyIdentity? fromBody = null;
        NavigationBodyIdentity? toBody = null;
        // Body identities come from the first waypoint with both from and to bodies known, trying
        // the segment's to waypoint before its from waypoint.
        foreach (FlightPlanWaypoint candidate in new[] { to, from })
        {
            if (candidate.FromBodyIdentity is { IsKnown: true } known
                && candidate.ToBodyIdentity is { IsKnown: true } arrival)
            {
                fromBody = known;
                toBody = arrival;
                break;
            }
        }
        // Otherwise the first such waypoint anywhere in the leg, in list order, is used; if none
        // exists both stay null.
        if (fromBody == null)
        {
            foreach (FlightPlanWaypoint candidate in planLeg.Waypoints)
            {
                if (candidate.FromBodyIdentity is { IsKnown: true } known
                    && candidate.ToBodyIdentity is { IsKnown: true } arrival)
                {
                    fromBody = known;
                    toBody = arrival;
                    break;
                }
            }
        }
        // The segment's from and to bodies must equal the pair chosen above, which means both null
        // when no waypoint supplied a pair.
        if (segment.FromBodyIdentity != fromBody || segment.ToBodyIdentity != toBody)
            throw new ArgumentException("The body-line identities must match the selected bound-plan segment.", nameof(segment));

        // Plan fractions are used only if every waypoint has one and they never decrease, starting
        // from 0. A missing value, a drop, or a first value below 0 switches the whole leg to even
        // spacing.
        bool knownFractions = true;
        double previousFraction = 0;
        foreach (FlightPlanWaypoint waypoint in planLeg.Waypoints)
        {
            if (waypoint.RouteFraction == null || waypoint.RouteFraction.Value < previousFraction)
            {
                knownFractions = false;
                break;
            }

            previousFraction = waypoint.RouteFraction.Value;
        }

        int lastBoundaryIndex = planLeg.Waypoints.Count - 1;
        // With known fractions the range is the two waypoints' fractions, and the null-forgiving
        // operator holds because the scan found none null. Otherwise boundaries are evenly spaced:
        // with 5 waypoints and index 1 the range is 1/4 to 2/4, that is 0.25 to 0.5.
        double fragmentStart = knownFractions ? from.RouteFraction!.Value : (double)index / lastBoundaryIndex;
        double fragmentEnd = knownFractions ? to.RouteFraction!.Value : (double)(index + 1) / lastBoundaryIndex;
        // Both ends are compared with exact double equality, so the sample must compute them the
        // same way.
        if (segment.BodyLineStartFraction != fragmentStart || segment.BodyLineEndFraction != fragmentEnd)
            throw new ArgumentException("The body-line fraction range must match the bound plan segment.", nameof(segment));
    }

    /// <summary>
    /// Enforces the allowed combinations of start tick, hold, phase and outcome reasons for each
    /// lifecycle, and for successful endings ties the route family to its terminal predecessor
    /// event kind.
    /// </summary>
    private static void ValidateLifecycle(
        BoundFlightScenario boundScenario,
        FlightRouteLifecycle lifecycle,
        FlightRouteTerminalReason terminalReason,
        FlightRouteCancellationReason cancellationReason,
        long? routeStartTicks,
        FlightRouteHoldSnapshot? activeHold,
        FlightPhase currentPhase)
    {
        FlightPlan plan = boundScenario.FlightPlan;
        bool hasTerminalReason = terminalReason != FlightRouteTerminalReason.None;
        bool hasCancellationReason = cancellationReason != FlightRouteCancellationReason.None;
        switch (lifecycle)
        {
            // Planned: not started, no hold, no outcome.
            case FlightRouteLifecycle.Planned:
                if (routeStartTicks.HasValue || activeHold != null)
                    throw new ArgumentException("A planned route cannot have a start tick or active hold.", nameof(lifecycle));
                RequireNoOutcome(hasTerminalReason, hasCancellationReason, lifecycle);
                break;
            // Active: started, not holding, no outcome; the phase is not constrained here.
            case FlightRouteLifecycle.Active:
                if (!routeStartTicks.HasValue || activeHold != null)
                    throw new ArgumentException("An active route requires a start tick and no active hold.", nameof(lifecycle));
                RequireNoOutcome(hasTerminalReason, hasCancellationReason, lifecycle);
                break;
            // Holding is the only lifecycle that must carry a hold, and it also requires the
            // Holding phase.
            case FlightRouteLifecycle.Holding:
                if (!routeStartTicks.HasValue || activeHold == null || currentPhase != FlightPhase.Holding)
                    throw new ArgumentException("A holding route requires a start tick, hold metadata, and Holding phase.", nameof(lifecycle));
                RequireNoOutcome(hasTerminalReason, hasCancellationReason, lifecycle);
                break;
            // TerminalHandoff needs the ServiceHandoff reason and an inbound family, LocalToLocal
            // or RemoteToLocal, whose predecessor event kind is ServiceHandoffReached.
            case FlightRouteLifecycle.TerminalHandoff:
                if (!routeStartTicks.HasValue || activeHold != null || terminalReason != FlightRouteTerminalReason.ServiceHandoff
                    || hasCancellationReason || FlightRouteContractValidation.GetTerminalPredecessorEventKind(plan.RouteFamily) != FlightRouteEventKind.ServiceHandoffReached
                    || plan.RouteFamily is not FlightRouteFamily.LocalToLocal and not FlightRouteFamily.RemoteToLocal)
                {
                    throw new ArgumentException("TerminalHandoff is valid only for an inbound/local route with the service-handoff reason.", nameof(lifecycle));
                }
                break;
            // Completed mirrors TerminalHandoff for outbound families, LocalToRemote or
            // RemoteToRemote, with the ControlledSpaceExited reason and predecessor kind.
            case FlightRouteLifecycle.Completed:
                if (!routeStartTicks.HasValue || activeHold != null || terminalReason != FlightRouteTerminalReason.ControlledSpaceExited
                    || hasCancellationReason || FlightRouteContractValidation.GetTerminalPredecessorEventKind(plan.RouteFamily) != FlightRouteEventKind.ControlledSpaceExited
                    || plan.RouteFamily is not FlightRouteFamily.LocalToRemote and not FlightRouteFamily.RemoteToRemote)
                {
                    throw new ArgumentException("Completed is valid only for an outbound route with the controlled-space-exit reason.", nameof(lifecycle));
                }
                break;
            // Cancelled needs a cancellation reason and no terminal reason or hold; a start tick
            // is optional, so a flight can be cancelled before it starts.
            case FlightRouteLifecycle.Cancelled:
                if (activeHold != null || hasTerminalReason || !hasCancellationReason)
                    throw new ArgumentException("Cancelled requires only an explicit cancellation reason.", nameof(lifecycle));
                break;
            // Any lifecycle value not listed above is rejected.
            default:
                throw new ArgumentOutOfRangeException(nameof(lifecycle));
        }
    }

    /// <summary>
    /// The first flag is set for any non-None terminal reason, not only successful ones.
    /// </summary>
    private static void RequireNoOutcome(bool hasSuccessfulTerminalReason, bool hasCancellationReason, FlightRouteLifecycle lifecycle)
    {
        if (hasSuccessfulTerminalReason || hasCancellationReason)
            throw new ArgumentException("A nonterminal route lifecycle cannot carry a terminal or cancellation reason.", nameof(lifecycle));
    }

    /// <summary>
    /// A conversation failure reason is present exactly when the state is Failed.
    /// </summary>
    private static void ValidateConversation(FlightConversationState state, FlightConversationFailureReason failureReason)
    {
        if (state == FlightConversationState.Failed)
        {
            if (failureReason == FlightConversationFailureReason.None)
                throw new ArgumentException("A failed conversation requires a reason.", nameof(state));
        }
        else if (failureReason != FlightConversationFailureReason.None)
        {
            throw new ArgumentException("Only a failed conversation can carry a failure reason.", nameof(failureReason));
        }
    }

    /// <summary>
    /// Keeps the retained event window small and consistent: at most two events, strictly ordered,
    /// bounded by the snapshot's version and capture tick, and referencing only plan legs and
    /// waypoints.
    /// </summary>
    private static void ValidateEvents(BoundFlightScenario boundScenario, IReadOnlyList<FlightRouteEvent> events, long eventVersion, long capturedAtTicks, long runtimeVersion)
    {
        if (events.Count > 2) throw new ArgumentException("Route snapshots retain only the latest event and, when terminal, its predecessor.", nameof(events));
        if (events.Count == 0)
        {
            // An empty window forces version 0, which is what the constructor's default yields.
            if (eventVersion != 0) throw new ArgumentException("An empty route-event window must have event version zero.", nameof(eventVersion));
            return;
        }

        // Starting values of 0 mean the first sequence must be at least 1 and the first runtime
        // version and tick cannot be negative.
        long previousSequence = 0;
        long previousRuntimeVersion = 0;
        long previousOccurredAtTicks = 0;
        for (int index = 0; index < events.Count; index++)
        {
            FlightRouteEvent routeEvent = events[index] ?? throw new ArgumentException("Route events cannot contain null entries.", nameof(events));
            if (!boundScenario.Identity.Equals(routeEvent.Identity))
                throw new ArgumentException("Every route event must match the bound plan and scenario identity.", nameof(events));
            // Terminal and cancellation events are allowed only as the last entry.
            if (routeEvent.Kind is FlightRouteEventKind.RouteTerminalReached or FlightRouteEventKind.RouteCancelled && index != events.Count - 1)
                throw new ArgumentException("No route event can follow a terminal or cancellation event.", nameof(events));
            // Sequences must strictly increase, runtime versions and ticks must not decrease, and
            // no event may be newer than the snapshot's runtime version or capture tick. Sequences
            // 5 then 5 fail, while ticks 100 then 100 pass.
            if (routeEvent.Sequence <= previousSequence || routeEvent.RuntimeVersion < previousRuntimeVersion
                || routeEvent.RuntimeVersion > runtimeVersion || routeEvent.OccurredAtTicks < previousOccurredAtTicks
                || routeEvent.OccurredAtTicks > capturedAtTicks)
            {
                throw new ArgumentException("Route event ordering metadata is invalid.", nameof(events));
            }
            // When both leg and waypoint role are given, the leg id, waypoint id and role are
            // checked together in one call; otherwise leg and waypoint are checked separately and
            // a missing part is skipped.
            if (routeEvent.LegSequence != null && routeEvent.WaypointRole != null)
            {
                if (!FlightRouteContractValidation.ContainsLegWaypoint(boundScenario.FlightPlan, routeEvent.LegSequence.Value, routeEvent.LegId, routeEvent.WaypointId, routeEvent.WaypointRole))
                    throw new ArgumentException("A route event leg and waypoint must identify the same bound-plan leg.", nameof(events));
            }
            else
            {
                if (routeEvent.LegSequence != null && !FlightRouteContractValidation.ContainsLeg(boundScenario.FlightPlan, routeEvent.LegSequence.Value, routeEvent.LegId))
                    throw new ArgumentException("A route event references a leg outside the bound plan.", nameof(events));

                // The waypoint check runs only when a role is present; a waypoint id without a
                // role is not checked.
                if (routeEvent.WaypointRole is { } role
                    && !FlightRouteContractValidation.ContainsWaypoint(boundScenario.FlightPlan, routeEvent.WaypointId, role))
                {
                    throw new ArgumentException("A route event references a waypoint outside the bound plan.", nameof(events));
                }
            }
            previousSequence = routeEvent.Sequence;
            previousRuntimeVersion = routeEvent.RuntimeVersion;
            previousOccurredAtTicks = routeEvent.OccurredAtTicks;
        }

        // An explicit event version must equal the last retained sequence.
        if (eventVersion != events[^1].Sequence) throw new ArgumentException("The route-event version must equal the latest retained event sequence.", nameof(eventVersion));
        // Two events are allowed only when the second is RouteTerminalReached, so a cancelled
        // snapshot keeps only its cancellation event.
        if (events.Count == 2 && events[1].Kind != FlightRouteEventKind.RouteTerminalReached)
            throw new ArgumentException("Only a successful terminal snapshot may retain two route events.", nameof(events));
    }

    /// <summary>
    /// Checks operational fact states: each belongs to the scenario, occupies a unique slot and
    /// holds valid facts, and all facts across states form one ordered sequence ending at the fact
    /// version.
    /// </summary>
    private static void ValidateFacts(BoundFlightScenario boundScenario, IReadOnlyList<FlightOperationalFactState> factStates, long factVersion, long capturedAtTicks, long runtimeVersion)
    {
        // A slot is the operation kind plus leg sequence and waypoint id, with nulls counting as
        // values; two states for the same kind at the same location throw.
        HashSet<(FlightOperationalFactKind Kind, int? LegSequence, string? WaypointId)> locations = [];
        List<FlightOperationalFact> facts = [];
        foreach (FlightOperationalFactState state in factStates)
        {
            if (state == null) throw new ArgumentException("Operational fact states cannot contain null entries.", nameof(factStates));
            if (!boundScenario.Identity.Equals(state.Identity))
                throw new ArgumentException("Every operational fact state must match the bound plan and scenario identity.", nameof(factStates));
            if (!locations.Add((state.OperationKind, state.LegSequence, state.WaypointId)))
                throw new ArgumentException("Operational fact state locations and operation kinds must be unique.", nameof(factStates));
            // Every state needs a started fact, since ValidateFactLocation throws on null; the
            // completed fact is optional.
            ValidateFactLocation(boundScenario, state.StartedFact, nameof(factStates));
            facts.Add(state.StartedFact);
            if (state.CompletedFact != null)
            {
                ValidateFactLocation(boundScenario, state.CompletedFact, nameof(factStates));
                facts.Add(state.CompletedFact);
            }
        }
        // Started and completed facts from all states are merged and sorted by sequence, so
        // ordering is checked globally rather than per state.
        facts.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
        long previousSequence = 0;
        long previousRuntimeVersion = 0;
        long previousCommittedAtTicks = 0;
        foreach (FlightOperationalFact fact in facts)
        {
            // Same ordering rule as for events: strictly increasing sequence, non-decreasing
            // runtime version and commit tick, and nothing beyond the snapshot's version or
            // capture tick. A duplicate sequence shared by two states fails here.
            if (!boundScenario.Identity.Equals(fact.Identity) || fact.Sequence <= previousSequence
                || fact.RuntimeVersion < previousRuntimeVersion || fact.RuntimeVersion > runtimeVersion
                || fact.CommittedAtTicks < previousCommittedAtTicks || fact.CommittedAtTicks > capturedAtTicks)
            {
                throw new ArgumentException("Operational fact ordering metadata is invalid.", nameof(factStates));
            }
            previousSequence = fact.Sequence;
            previousRuntimeVersion = fact.RuntimeVersion;
            previousCommittedAtTicks = fact.CommittedAtTicks;
        }
        // The expected version is the highest sequence after sorting, or 0 when there are no
        // facts.
        long expectedFactVersion = facts.Count == 0 ? 0 : facts[^1].Sequence;
        if (factVersion != expectedFactVersion) throw new ArgumentException("The fact version must equal the latest committed fact sequence.", nameof(factVersion));
    }

    /// <summary>
    /// Checks one fact's identity and that its leg and waypoint references exist in the plan.
    /// </summary>
    private static void ValidateFactLocation(BoundFlightScenario boundScenario, FlightOperationalFact? fact, string parameterName)
    {
        if (fact == null) throw new ArgumentException("Operational fact states cannot contain null facts.", parameterName);
        if (!boundScenario.Identity.Equals(fact.Identity))
            throw new ArgumentException("Every operational fact must match the bound plan and scenario identity.", parameterName);
        if (fact.LegSequence != null && fact.WaypointId != null)
        {
            // Leg id and waypoint role are passed as null because facts carry only a leg sequence
            // and a waypoint id.
            if (!FlightRouteContractValidation.ContainsLegWaypoint(boundScenario.FlightPlan, fact.LegSequence.Value, null, fact.WaypointId, null))
                throw new ArgumentException("An operational fact leg and waypoint must identify the same bound-plan leg.", parameterName);
        }
        else
        {
            if (fact.LegSequence != null && !FlightRouteContractValidation.ContainsLeg(boundScenario.FlightPlan, fact.LegSequence.Value, null))
                throw new ArgumentException("An operational fact references a leg outside the bound plan.", parameterName);
            if (fact.WaypointId != null && !FlightRouteContractValidation.ContainsWaypointId(boundScenario.FlightPlan, fact.WaypointId))
                throw new ArgumentException("An operational fact references a waypoint outside the bound plan.", parameterName);
        }
    }


    /// <summary>
    /// Matches the final retained events to the lifecycle and outcome reason; ValidateEvents has
    /// already checked their order.
    /// </summary>
    private static void ValidateTerminalEvents(
        BoundFlightScenario boundScenario,
        FlightRouteLifecycle lifecycle,
        FlightRouteTerminalReason terminalReason,
        FlightRouteCancellationReason cancellationReason,
        IReadOnlyList<FlightRouteEvent> events)
    {
        FlightRouteEvent? terminal = events.LastOrDefault();
        if (lifecycle is FlightRouteLifecycle.TerminalHandoff or FlightRouteLifecycle.Completed)
        {
            // A successful ending needs RouteTerminalReached last, with a reason equal both to the
            // snapshot's reason and to the one the route family defines, plus a predecessor event.
            if (terminal == null || terminal.Kind != FlightRouteEventKind.RouteTerminalReached
                || terminal.TerminalReason != terminalReason
                || terminal.TerminalReason != FlightRouteContractValidation.GetTerminalReason(boundScenario.FlightPlan.RouteFamily)
                || events.Count < 2)
            {
                throw new ArgumentException("A successful terminal lifecycle requires a matching final route-terminal event and predecessor.", nameof(events));
            }

            FlightRouteEvent predecessor = events[^2];
            // The predecessor must be the family's terminal predecessor kind and share the
            // boundary: a sequence exactly one less, the same tick and the same runtime version.
            // Events 41 and 42 at tick 900 pass; 40 and 42 fail.
            if (predecessor.Kind != FlightRouteContractValidation.GetTerminalPredecessorEventKind(boundScenario.FlightPlan.RouteFamily)
                || terminal.Sequence - predecessor.Sequence != 1
                || predecessor.OccurredAtTicks != terminal.OccurredAtTicks
                || predecessor.RuntimeVersion != terminal.RuntimeVersion)
            {
                throw new ArgumentException("The route-family terminal event must immediately precede RouteTerminalReached at the same boundary.", nameof(events));
            }
        }
        else if (lifecycle == FlightRouteLifecycle.Cancelled)
        {
            // A cancelled lifecycle needs a RouteCancelled event last, with the same cancellation
            // reason.
            if (terminal == null || terminal.Kind != FlightRouteEventKind.RouteCancelled || terminal.CancellationReason != cancellationReason)
                throw new ArgumentException("A cancelled lifecycle requires a matching final route-cancelled event.", nameof(events));
        }
        else if (terminal != null
                 && terminal.Kind is FlightRouteEventKind.RouteTerminalReached or FlightRouteEventKind.RouteCancelled)
        {
            // Nonterminal lifecycles may have a last event, but not a terminal or cancellation
            // one.
            throw new ArgumentException("A nonterminal lifecycle cannot end with a terminal route event.", nameof(events));
        }
    }


    /// <summary>
    /// Checks the optional allowance against the flight, the plan duration and the lifecycle, and
    /// ties its state to where elapsed time stands relative to its boundary.
    /// </summary>
    private static void ValidateAllowance(
        BoundFlightScenario boundScenario,
        string flightInstanceId,
        TimeSpan activeElapsed,
        FlightRouteLifecycle routeLifecycle,
        FlightRouteAllowanceSnapshot? activeAllowance,
        string parameterName)
    {
        if (activeAllowance == null) return;
        // Matches on the resolved instance id, which is the plan's flight identity when none was
        // passed.
        if (!string.Equals(flightInstanceId, activeAllowance.FlightInstanceId, StringComparison.Ordinal)
            || !boundScenario.Identity.Equals(activeAllowance.Identity))
        {
            throw new ArgumentException("The allowance identity must match the bound flight and plan.", parameterName);
        }
        if (!boundScenario.FlightPlan.PlannedDuration.HasValue)
            throw new ArgumentException("An allowance requires a known plan duration.", parameterName);
        // A boundary equal to the planned duration is allowed.
        if (activeAllowance.MaximumActiveElapsed > boundScenario.FlightPlan.PlannedDuration.Value)
            throw new ArgumentOutOfRangeException(parameterName, "The allowance boundary cannot exceed the planned duration.");
        bool successfulTerminal = routeLifecycle is FlightRouteLifecycle.TerminalHandoff or FlightRouteLifecycle.Completed;
        // Cancelled and successful endings may keep an allowance only in the Released state.
        if (activeAllowance.State != FlightRouteAllowanceState.Released && (successfulTerminal || routeLifecycle == FlightRouteLifecycle.Cancelled))
            throw new ArgumentException("A terminal route cannot retain an unreleased allowance.", parameterName);
        // Suspended and HeldAtBoundary split on the boundary: with MaximumActiveElapsed of 30 min,
        // 30 min elapsed requires HeldAtBoundary rather than Suspended, and 29 min forbids
        // HeldAtBoundary. Other states are not tied to elapsed time.
        if (activeAllowance.State == FlightRouteAllowanceState.Suspended && activeElapsed >= activeAllowance.MaximumActiveElapsed)
            throw new ArgumentException("An allowance at its physical boundary must report HeldAtBoundary.", parameterName);
        if (activeAllowance.State == FlightRouteAllowanceState.HeldAtBoundary && activeElapsed < activeAllowance.MaximumActiveElapsed)
            throw new ArgumentException("An allowance before its physical boundary cannot report HeldAtBoundary.", parameterName);
    }

    /// <summary>
    /// A hold cannot be entered after the capture tick, and Approach is the only accepted hold
    /// kind.
    /// </summary>
    private static void ValidateActiveHold(BoundFlightScenario boundScenario, FlightRouteHoldSnapshot? activeHold, long capturedAtTicks)
    {
        if (activeHold != null && activeHold.EnteredAtTicks > capturedAtTicks) throw new ArgumentOutOfRangeException(nameof(activeHold));
        if (activeHold != null && activeHold.Kind != FlightRouteHoldKind.Approach) throw new ArgumentException("Only explicit runtime holds are supported.", nameof(activeHold));
    }

    /// <summary>
    /// Maps each plan phase to the runtime phase of the same name; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static FlightPhase ToFlightPhase(FlightPlanPhase phase) => phase switch
    {
        FlightPlanPhase.PreDeparture => FlightPhase.PreDeparture,
        FlightPlanPhase.Departure => FlightPhase.Departure,
        FlightPlanPhase.Enroute => FlightPhase.Enroute,
        FlightPlanPhase.Arrival => FlightPhase.Arrival,
        FlightPlanPhase.Holding => FlightPhase.Holding,
        FlightPlanPhase.Approach => FlightPhase.Approach,
        FlightPlanPhase.PortApproach => FlightPhase.PortApproach,
        FlightPlanPhase.Completed => FlightPhase.Completed,
        _ => throw new ArgumentOutOfRangeException(nameof(phase))
    };
}
