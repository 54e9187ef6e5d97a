/*
 * Tracks one flight's progress along a verified flight plan in Stopwatch time. It turns raw
 * monotonic timestamps into "active elapsed" route time, which drives leg-entered,
 * waypoint-reached, leg-completed and terminal events. Explicit holds freeze that time and an
 * armed allowance caps it. Nearly every public mutator takes the _sync lock and first calls
 * AdvanceToCore so its transition applies at the newest position. It then bumps the runtime
 * version and publishes an immutable FlightRuntimeSnapshot with Volatile.Write, so CurrentSnapshot
 * readers need no lock. Leg and waypoint instants are precomputed once in the constructor, and
 * conversation state, operational facts and cancellation are tracked beside route progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>
/// Coordinates route-progress and business-script facts for one verified plan/scenario identity and one
/// monotonically increasing plan/scenario runtime version.
/// </summary>
public sealed class FlightRouteCoordinator
{
    /// <summary>
    /// Version carried by the constructor snapshot. _runtimeVersion starts here, so the first
    /// mutating call, normally the first AdvanceTo, publishes version 2.
    /// </summary>
    private const long InitialRuntimeVersion = 1L;
    /// <summary>
    /// Cap on distinct fact keys. A commit that would add a new key beyond 4096 returns false.
    /// Completing an already started fact reuses its key and is still accepted at the cap.
    /// </summary>
    private const int MaximumRetainedFactStates = 4096;

    /// <summary>
    /// Guards every mutable field below. Monitor locks are reentrant, which ExitExplicitHold relies
    /// on when it calls ExitHoldCore while already holding the lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// One state per key. The key uses the started kind from GetStartedFactKind, so a completing
    /// fact lands in the same state as the fact that started it.
    /// </summary>
    private readonly Dictionary<OperationalFactKey, FlightOperationalFactState> _operationalFactStates = new();
    /// <summary>
    /// Records first-insertion order of keys, because snapshots list fact states in this order
    /// rather than in dictionary enumeration order.
    /// </summary>
    private readonly List<OperationalFactKey> _operationalFactOrder = new();
    private long _runtimeVersion = InitialRuntimeVersion;
    /// <summary>
    /// Next sequence numbers for route events and operational facts. Both start at 1 and stop
    /// before long.MaxValue: events throw, facts return false.
    /// </summary>
    private long _nextEventSequence = 1;
    private long _nextFactSequence = 1;
    /// <summary>
    /// Stopwatch tick that counts as zero elapsed. It is also the lowest capture time any snapshot
    /// reports.
    /// </summary>
    private long _routeStartTicks;
    /// <summary>
    /// One entry per plan leg, in plan order, built once by BuildLegTimings. All start, end and
    /// waypoint instants in it are active-elapsed TimeSpan ticks, not Stopwatch ticks.
    /// </summary>
    private readonly LegTiming[] _legTimings;
    /// <summary>
    /// Index into _legTimings of the leg whose completion can end the route. The constructor
    /// guarantees it is non-negative.
    /// </summary>
    private readonly int _terminalBoundaryLegIndex;
    private readonly bool _hasKnownDuration;
    /// <summary>
    /// TimeSpan ticks of the plan's planned duration, or 0 when the duration is unknown. Active
    /// elapsed time never exceeds it.
    /// </summary>
    private readonly long _plannedDurationTicks;
    /// <summary>
    /// Last committed raw Stopwatch capture. NormalizeAdvanceTicks floors every request against it,
    /// so it never moves backwards.
    /// </summary>
    private long _lastAdvancedTicks;
    /// <summary>
    /// Route progress in TimeSpan ticks, excluding time spent in holds. It stays 0 for plans
    /// without a known duration and is capped by the planned duration and any unreleased allowance.
    /// </summary>
    private long _activeElapsedTicks;
    /// <summary>
    /// Total length, in TimeSpan ticks, of holds that have ended, whether by exit or by
    /// cancellation. Snapshots add the still-open hold on top.
    /// </summary>
    private long _accumulatedPausedTicks;
    /// <summary>
    /// Sequence of the newest route event. It is 0 until the first event, and snapshots expose it
    /// as eventVersion.
    /// </summary>
    private long _eventVersion;
    /// <summary>
    /// Sequence of the newest committed fact. It is 0 until the first fact.
    /// </summary>
    private long _factVersion;
    /// <summary>
    /// Only the newest route event is kept; snapshots do not carry the whole history.
    /// </summary>
    private FlightRouteEvent? _lastRouteEvent;
    /// <summary>
    /// Set only when the newest event is RouteTerminalReached, so the event just before it (the
    /// terminal predecessor) is retained too.
    /// </summary>
    private FlightRouteEvent? _terminalPredecessorEvent;
    /// <summary>
    /// False until the first AdvanceToCore run, which emits RouteStarted.
    /// </summary>
    private bool _hasAdvanced;
    private bool _routeStarted;
    private bool _terminalBoundaryReached;
    /// <summary>
    /// Boundary cursor walked by ProcessBoundaries in a fixed order for each leg: enter the leg,
    /// reach each waypoint in order, then complete the leg and move to the next index.
    /// </summary>
    private int _nextLegIndex;
    private int _nextWaypointIndex;
    /// <summary>
    /// Whether LegEntered has already been emitted for the leg at _nextLegIndex.
    /// </summary>
    private bool _currentLegEntered;
    /// <summary>
    /// Non-null only during an explicit hold. While set, active elapsed time is frozen and
    /// boundaries are not processed.
    /// </summary>
    private ActiveHoldState? _activeHold;
    /// <summary>
    /// The current allowance. It is kept after release so a repeated release or re-arm of the same
    /// allowance can be recognised.
    /// </summary>
    private ActiveRouteAllowanceState? _activeAllowance;
    private readonly string _flightInstanceId;
    private readonly long _trafficSessionGeneration;

    /// <summary>
    /// Always replaced as a whole through Volatile.Write, never mutated in place.
    /// </summary>
    private FlightRuntimeSnapshot _currentSnapshot;
    /// <summary>
    /// Left at the enum default until a transition. Wherever it equals Scheduled, AdvanceToCore and
    /// BuildStateSnapshotCore treat or report it as Active.
    /// </summary>
    private FlightRouteLifecycle _routeLifecycle;
    private FlightConversationState _conversationState = FlightConversationState.NotStarted;
    private FlightConversationFailureReason _conversationFailureReason = FlightConversationFailureReason.None;
    private FlightRouteTerminalReason _terminalReason = FlightRouteTerminalReason.None;
    private FlightRouteCancellationReason _cancellationReason = FlightRouteCancellationReason.None;

    /// <summary>
    /// Defaults the flight instance to the plan's FlightIdentity and the session generation to 0.
    /// The null-conditional access lets a null scenario reach the main constructor, which throws
    /// ArgumentNullException.
    /// </summary>
    public FlightRouteCoordinator(
        BoundFlightScenario boundScenario,
        long routeStartTicks,
        ScriptTimeline? timeline = null)
        : this(boundScenario, routeStartTicks, timeline, boundScenario?.FlightPlan?.FlightIdentity, 0)
    {
    }

    /// <summary>
    /// Validates every input, precomputes leg timings and the terminal leg index, then publishes
    /// the version-1 snapshot. It throws before publishing anything if the scenario, plan, legs or
    /// terminal leg are unusable.
    /// </summary>
    public FlightRouteCoordinator(
        BoundFlightScenario boundScenario,
        long routeStartTicks,
        ScriptTimeline? timeline,
        string flightInstanceId,
        long trafficSessionGeneration = 0)
    {
        BoundScenario = boundScenario ?? throw new ArgumentNullException(nameof(boundScenario));
        if (routeStartTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(routeStartTicks));
        }
        if (trafficSessionGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trafficSessionGeneration));
        }

        // The timeline is only checked here against the scenario identity; the coordinator does
        // not keep it.
        if (timeline is not null && !timeline.Identity.Equals(BoundScenario.Identity))
        {
            throw new ArgumentException(
                "The timeline must match the bound scenario identity.",
                nameof(timeline));
        }

        FlightPlan plan = BoundScenario.FlightPlan
            ?? throw new ArgumentException(
                "The bound scenario must contain a flight plan.",
                nameof(boundScenario));
        // A null flightInstanceId falls back to the plan identity before RequireIdentity validates
        // it. The result is the identity that every allowance must match.
        _flightInstanceId = FlightRouteContractValidation.RequireIdentity(
            flightInstanceId ?? plan.FlightIdentity,
            nameof(flightInstanceId));
        _trafficSessionGeneration = trafficSessionGeneration;

        if (plan.Legs is null || plan.Legs.Count == 0)
        {
            throw new ArgumentException(
                "The bound scenario must contain at least one flight-plan leg.",
                nameof(boundScenario));
        }

        // Both clocks start at the route start, so the first advance measures its delta from the
        // moment the route started.
        _routeStartTicks = routeStartTicks;
        _lastAdvancedTicks = routeStartTicks;
        _hasKnownDuration = plan.PlannedDuration.HasValue;
        _plannedDurationTicks = plan.PlannedDuration?.Ticks ?? 0L;
        // Timings must exist before the terminal leg can be located, because the index is looked
        // up in _legTimings.
        _legTimings = BuildLegTimings(plan);
        FlightPlanLeg terminalBoundaryLeg = plan.FindTerminalBoundaryLeg()
            ?? throw new ArgumentException(
                "The bound scenario must contain a terminal-boundary leg.",
                nameof(boundScenario));
        // Matches on leg sequence plus ordinal id rather than on reference, so the terminal leg
        // returned by the plan is found among the timings built from the same legs.
        _terminalBoundaryLegIndex = Array.FindIndex(
            _legTimings,
            timing => timing.Leg.Sequence == terminalBoundaryLeg.Sequence &&
                string.Equals(timing.Leg.Id, terminalBoundaryLeg.Id, StringComparison.Ordinal));

        if (_terminalBoundaryLegIndex < 0)
        {
            throw new ArgumentException(
                "The terminal-boundary leg must belong to the bound plan.",
                nameof(boundScenario));
        }

        // The initial snapshot has zero progress and no events; RouteStarted only appears on the
        // first AdvanceTo.
        Volatile.Write(ref _currentSnapshot, CreatePureSnapshot(_routeStartTicks));
    }

    /// <summary>Gets the immutable script-to-plan identity captured at construction.</summary>
    public BoundFlightScenario BoundScenario { get; }

    /// <summary>Gets the exact verified plan instance retained by <see cref="BoundScenario"/>.</summary>
    public FlightPlan FlightPlan => BoundScenario.FlightPlan;

    /// <summary>Gets the immutable plan/scenario pair that every output snapshot must carry.</summary>
    public PlanScenarioIdentity Identity => BoundScenario.Identity;

    /// <summary>Gets the flight instance supplied by the caller or its plan fallback.</summary>
    public string FlightInstanceId => _flightInstanceId;

    /// <summary>Gets the session generation supplied by the caller.</summary>
    public long TrafficSessionGeneration => _trafficSessionGeneration;

    /// <summary>Gets the stopwatch-domain instant captured as monotonic runtime version 1.</summary>
    public long RouteStartTicks => _routeStartTicks;

    /// <summary>Gets the currently coherent bounded read-only coordinator snapshot.</summary>
    public FlightRuntimeSnapshot CurrentSnapshot => Volatile.Read(ref _currentSnapshot);

    /// <summary>Backward-compatible alias for <see cref="CurrentSnapshot"/>.</summary>
    public FlightRuntimeSnapshot Snapshot => CurrentSnapshot;

    /// <summary>
    /// Arms a route allowance that bounds active elapsed progress until it is released. Re-arming the same
    /// allowance returns the current snapshot unchanged.
    /// </summary>
    public FlightRuntimeSnapshot ArmRouteAllowance(FlightRouteAllowance allowance)
    {
        lock (_sync)
        {
            // Identity, duration and range checks throw before any lifecycle checks, so a
            // mismatched allowance fails even on a terminal route.
            ValidateAllowanceForCoordinator(allowance);
            if (IsTerminalLifecycle)
            {
                throw new InvalidOperationException(
                    "A terminal route cannot arm a route allowance.");
            }
            // An allowance cannot pull progress backwards. For example, with 30 s already
            // committed, an allowance of 20 s is rejected.
            if (allowance.MaximumActiveElapsed.Ticks < _activeElapsedTicks)
            {
                throw new InvalidOperationException(
                    "A route allowance cannot be armed behind the committed route position.");
            }
            // Re-arming a matching allowance returns early without a version bump. A different
            // allowance can replace the current one only after it has been released.
            if (_activeAllowance is { } existing)
            {
                if (existing.Allowance.Matches(allowance))
                {
                    return CurrentSnapshot;
                }
                if (!existing.IsReleased)
                {
                    throw new InvalidOperationException(
                        "An unreleased route allowance must be released before a replacement is armed.");
                }
            }

            // Arming does not advance time. The new cap applies from the next AdvanceTo, when
            // target elapsed time is clamped to MaximumActiveElapsed.
            _activeAllowance = ActiveRouteAllowanceState.CreateArmed(allowance);
            IncrementRuntimeVersion();
            return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
        }
    }

    /// <summary>
    /// ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException, so
    /// every validation failure in ArmRouteAllowance maps to false here.
    /// </summary>
    public bool TryArmRouteAllowance(FlightRouteAllowance allowance)
    {
        try
        {
            ArmRouteAllowance(allowance);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Revokes only the boundary described by the immutable allowance value.
    /// </summary>
    public bool TryReleaseRouteAllowance(FlightRouteAllowance allowance, long releasedAtTicks)
    {
        lock (_sync)
        {
            // Release only matches the allowance that is currently held; releasing some other
            // allowance value is refused.
            if (releasedAtTicks < 0 ||
                _activeAllowance is null ||
                !_activeAllowance.Allowance.Matches(allowance))
            {
                return false;
            }
            // A second release of the same allowance is idempotent: it returns true without
            // bumping the version.
            if (_activeAllowance.IsReleased)
            {
                return true;
            }
            if (IsTerminalLifecycle)
            {
                return false;
            }

            // Releasing lifts the cap but does not advance. Boundaries left pending at the old
            // limit are processed by the next AdvanceTo, even at an unchanged timestamp, because
            // HasPendingBoundaryAt then reports them. Time that passed while progress was capped
            // is not credited back.
            _activeAllowance = _activeAllowance.Release();
            IncrementRuntimeVersion();
            // Publishes the new state; the snapshot is not returned because this method reports
            // only success.
            BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
            return true;
        }
    }

    /// <summary>
    /// Advances active route elapsed time and process route boundaries earned by the requested timestamp.
    /// Non-increasing timestamps return the current snapshot and do not increment the version.
    /// </summary>
    public FlightRuntimeSnapshot AdvanceTo(long monotonicTicks)
    {
        lock (_sync)
        {
            // All advancing logic lives in AdvanceToCore, so the other public methods can reuse it
            // while already holding the lock.
            return AdvanceToCore(monotonicTicks);
        }
    }

    /// <summary>Freezes active route-elapsed progress with a canonical explicit-hold value.</summary>
    public FlightRuntimeSnapshot EnterHold(long monotonicTicks, string? reason = null)
    {
        // EnterHold and EnterExplicitHold behave identically.
        return EnterExplicitHold(monotonicTicks, reason);
    }

    /// <summary>Enters an explicit hold after advancing to the requested time.</summary>
    public FlightRuntimeSnapshot EnterExplicitHold(long monotonicTicks, string? reason = null)
    {
        lock (_sync)
        {
            // Advancing first freezes the hold at the progress earned up to the requested time.
            // That advance is kept even if the hold is then rejected below.
            AdvanceToCore(monotonicTicks);

            if (IsTerminalLifecycle || _activeHold is not null)
            {
                throw new InvalidOperationException(
                    "An explicit hold can only begin on an active route without another hold.");
            }

            // The version is bumped before the event is appended, so the ExplicitHoldEntered event
            // carries the new runtime version.
            IncrementRuntimeVersion();
            // The leg selection is captured now, and snapshots taken during the hold keep
            // reporting this leg and fraction.
            LegSelection selection = SelectLeg(_activeElapsedTicks);
            long occurredAtTicks = _lastAdvancedTicks;
            AppendRouteEvent(
                FlightRouteEventKind.ExplicitHoldEntered,
                occurredAtTicks,
                selection.Timing.Leg);
            // _lastRouteEvent is the ExplicitHoldEntered event appended just above, so its
            // sequence identifies the hold's entry event.
            _activeHold = ActiveHoldState.CreateExplicit(
                occurredAtTicks,
                _activeElapsedTicks,
                selection,
                _lastRouteEvent!.Sequence,
                FlightRouteContractValidation.Normalize(reason));
            _routeLifecycle = FlightRouteLifecycle.Holding;

            return BuildStateSnapshot(occurredAtTicks, _activeElapsedTicks);
        }
    }

    /// <summary>Boolean compatibility wrapper for entering an explicit hold.</summary>
    public bool TryEnterExplicitHold(long monotonicTicks, string? reason = null)
    {
        try
        {
            EnterExplicitHold(monotonicTicks, reason);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Releases an explicit hold and advances over boundaries enabled only by that release.</summary>
    public FlightRuntimeSnapshot ExitHold(long monotonicTicks)
    {
        // Routes through ExitExplicitHold, which takes the lock and calls ExitHoldCore.
        return ExitExplicitHold(monotonicTicks);
    }

    private FlightRuntimeSnapshot ExitHoldCore(long monotonicTicks)
    {
        lock (_sync)
        {
            // Checked before advancing so that a missing hold throws without moving the capture
            // clock.
            if (_activeHold is null)
            {
                throw new InvalidOperationException(
                    "There is no active route hold to exit.");
            }

            // While held, AdvanceToCore only moves the capture clock. Active elapsed time stays
            // frozen and _lastAdvancedTicks is moved forward, so the held interval is never
            // counted as route progress later.
            AdvanceToCore(monotonicTicks);
            // Checked again after advancing, because a hold that is no longer present cannot be
            // released.
            if (_activeHold is null)
            {
                throw new InvalidOperationException(
                    "The route hold expired or was cancelled before it could be released.");
            }
            if (IsTerminalLifecycle)
            {
                throw new InvalidOperationException(
                    "A terminal route cannot exit a hold.");
            }

            long occurredAtTicks = _lastAdvancedTicks;
            IncrementRuntimeVersion();
            ActiveHoldState hold = _activeHold!;
            // The hold length runs from its entry tick to the advanced capture time. For example,
            // exiting 2·Stopwatch.Frequency raw ticks after entry adds 20,000,000 TimeSpan ticks
            // (2 s) to the paused total.
            TimeSpan elapsed = GetHoldElapsed(occurredAtTicks, hold);
            _accumulatedPausedTicks = SaturatingAdd(
                _accumulatedPausedTicks,
                elapsed.Ticks);
            AppendRouteEvent(
                FlightRouteEventKind.ExplicitHoldExited,
                occurredAtTicks,
                hold.Selection.Timing.Leg);

            // Clearing the hold before ProcessBoundaries is required, because that loop does
            // nothing while _activeHold is set.
            _activeHold = null;
            _routeLifecycle = FlightRouteLifecycle.Active;

            if (_hasKnownDuration)
            {
                // A release can make a sampled-but-not-committed boundary due at the same instant.
                ProcessBoundaries(
                    _activeElapsedTicks,
                    _activeElapsedTicks,
                    occurredAtTicks,
                    occurredAtTicks);
            }

            return BuildStateSnapshot(occurredAtTicks, _activeElapsedTicks);
        }
    }

    /// <summary>Exits the active explicit hold.</summary>
    public FlightRuntimeSnapshot ExitExplicitHold(long monotonicTicks)
    {
        lock (_sync)
        {
            // Same precondition as ExitHoldCore, with a message naming the explicit hold; the
            // nested lock is reentrant.
            if (_activeHold is null)
            {
                throw new InvalidOperationException("There is no active explicit hold to exit.");
            }

            return ExitHoldCore(monotonicTicks);
        }
    }

    /// <summary>
    /// Commits an immutable business-script fact that is ordered after the current route position. Order and
    /// identity failures throw without mutating state; AdvanceTo may be used first to trigger route boundaries.
    /// </summary>
    public FlightRuntimeSnapshot CommitOperationalFact(
        FlightOperationalFactKind kind,
        long monotonicTicks,
        int? legSequence = null,
        string? waypointId = null)
    {
        lock (_sync)
        {
            // Advances first so that reachability and any terminal retry use the newest position.
            // That advance persists even when the commit then throws.
            AdvanceToCore(monotonicTicks);
            if (!TryCommitOperationalFactCore(
                    kind,
                    monotonicTicks,
                    legSequence,
                    waypointId,
                    out FlightRuntimeSnapshot snapshot))
            {
                throw new InvalidOperationException(
                    "The operational fact is invalid, duplicated, out of order, or not yet reachable.");
            }

            return snapshot;
        }
    }

    /// <summary>Boolean compatibility wrapper with no partial mutation on false.</summary>
    public bool TryCommitOperationalFact(
        FlightOperationalFactKind kind,
        long monotonicTicks,
        int? legSequence = null,
        string? waypointId = null)
    {
        lock (_sync)
        {
            // Unlike most Try methods this one has no catch. It relies on
            // TryCommitOperationalFactCore returning false for every rejected fact.
            AdvanceToCore(monotonicTicks);
            return TryCommitOperationalFactCore(
                kind,
                monotonicTicks,
                legSequence,
                waypointId,
                out _);
        }
    }

    /// <summary>Publishes an explicit service handoff or remote-to-remote completion on deterministic time.</summary>
    public FlightRuntimeSnapshot CommitTerminalBoundary(long monotonicTicks)
    {
        lock (_sync)
        {
            AdvanceToCore(monotonicTicks);
            // allowUnknownTiming: true only lets route families that need an explicit service
            // handoff pass the family gate. A plan without a known duration, or a terminal leg not
            // yet reached, still fails.
            if (!TryCommitTerminalBoundaryCore(
                    _lastAdvancedTicks,
                    allowUnknownTiming: true,
                    out FlightRuntimeSnapshot snapshot))
            {
                throw new InvalidOperationException(
                    "The route terminal boundary is not valid at the requested time.");
            }

            return snapshot;
        }
    }

    /// <summary>Boolean compatibility wrapper with no partial terminal mutation on false.</summary>
    public bool TryCommitTerminalBoundary(long monotonicTicks)
    {
        lock (_sync)
        {
            AdvanceToCore(monotonicTicks);
            return TryCommitTerminalBoundaryCore(
                _lastAdvancedTicks,
                allowUnknownTiming: true,
                out _);
        }
    }

    /// <summary>Cancels the route with the given reason after advancing to the requested time.</summary>
    public FlightRuntimeSnapshot Cancel(
        FlightRouteCancellationReason reason,
        long monotonicTicks)
    {
        lock (_sync)
        {
            // The reason is validated before any state check, so a bad reason throws even on a
            // finished route.
            FlightRouteContractValidation.RequireDefined(reason, nameof(reason));
            if (reason == FlightRouteCancellationReason.None)
            {
                throw new ArgumentException("A cancellation reason is required.", nameof(reason));
            }

            if (IsSuccessfulTerminal)
            {
                throw new InvalidOperationException(
                    "A successful terminal route cannot be cancelled.");
            }

            // Advancing can itself complete the route at its terminal leg, which is why the
            // successful-terminal check repeats afterwards.
            AdvanceToCore(monotonicTicks);
            if (IsSuccessfulTerminal)
            {
                throw new InvalidOperationException(
                    "A successful terminal route cannot be cancelled.");
            }

            // Cancelling an already cancelled route is idempotent. It republishes the state
            // without a version bump or a new event.
            if (_routeLifecycle == FlightRouteLifecycle.Cancelled)
            {
                return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
            }

            // The bump comes before CancelInternal, so the RouteCancelled event carries the new
            // version.
            IncrementRuntimeVersion();
            CancelInternal(reason, _lastAdvancedTicks);
            return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
        }
    }

    /// <summary>Backward-compatible alias for <see cref="Cancel"/>.</summary>
    public FlightRuntimeSnapshot CancelRoute(
        FlightRouteCancellationReason reason,
        long monotonicTicks)
    {
        return Cancel(reason, monotonicTicks);
    }

    /// <summary>Names the supported replacement cause without adding another cancellation vocabulary.</summary>
    public FlightRuntimeSnapshot CancelForRouteChange(long monotonicTicks)
    {
        // RouteChanged goes through the same Cancel path and is subject to the same terminal
        // rules.
        return Cancel(FlightRouteCancellationReason.RouteChanged, monotonicTicks);
    }

    /// <summary>
    /// Boolean compatibility wrapper. Returns false for invalid cancellation contracts or successful terminal
    /// routes; an already-cancelled route returns true.
    /// </summary>
    public bool TryCancel(FlightRouteCancellationReason reason, long monotonicTicks)
    {
        try
        {
            // The core throws only for an invalid reason. A successful terminal route yields false
            // without an exception.
            return TryCancelCore(reason, monotonicTicks);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private bool TryCancelCore(FlightRouteCancellationReason reason, long monotonicTicks)
    {
        // Mirrors Cancel, but reports a successful terminal as false and an already cancelled
        // route as true, instead of throwing or returning a snapshot.
        lock (_sync)
        {
            FlightRouteContractValidation.RequireDefined(reason, nameof(reason));
            if (reason == FlightRouteCancellationReason.None)
            {
                throw new ArgumentException("A cancellation reason is required.", nameof(reason));
            }
            if (IsSuccessfulTerminal)
            {
                return false;
            }

            AdvanceToCore(monotonicTicks);
            if (IsSuccessfulTerminal)
            {
                return false;
            }
            if (_routeLifecycle == FlightRouteLifecycle.Cancelled)
            {
                return true;
            }

            IncrementRuntimeVersion();
            CancelInternal(reason, _lastAdvancedTicks);
            BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
            return true;
        }
    }

    /// <summary>
    /// Advances time, then explicitly begins conversation. A failed conversation remains failed while the route
    /// continues. Starting on a terminal route is rejected.
    /// </summary>
    public FlightRuntimeSnapshot BeginConversation(long monotonicTicks)
    {
        lock (_sync)
        {
            // Advancing first means a route that reaches its terminal at this timestamp refuses
            // the conversation.
            AdvanceToCore(monotonicTicks);
            return BeginConversationCore();
        }
    }

    private FlightRuntimeSnapshot BeginConversationCore()
    {
        if (IsTerminalLifecycle)
        {
            throw new InvalidOperationException(
                "A terminal route cannot begin a conversation.");
        }
        // Only Failed blocks a restart. Beginning from Completed, or from an already Active
        // conversation, sets Active again and bumps the version.
        if (_conversationState == FlightConversationState.Failed)
        {
            throw new InvalidOperationException(
                "A failed conversation cannot be restarted.");
        }

        IncrementRuntimeVersion();
        _conversationState = FlightConversationState.Active;
        _conversationFailureReason = FlightConversationFailureReason.None;
        return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
    }

    /// <summary>
    /// Completes the active conversation without advancing time. A late completion after terminal arrival is
    /// ignored without changing the terminal version.
    /// </summary>
    public FlightRuntimeSnapshot CompleteConversation(long monotonicTicks)
    {
        lock (_sync)
        {
            // The timestamp is only validated, not used: completion never moves the clock.
            FlightRouteContractValidation.RequireNonNegative(monotonicTicks, nameof(monotonicTicks));
            // After a terminal or cancelled lifecycle, completion is ignored and the current state
            // is republished unchanged.
            if (IsTerminalLifecycle)
            {
                return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
            }
            if (_conversationState != FlightConversationState.Active)
            {
                throw new InvalidOperationException(
                    "There is no active conversation to complete.");
            }

            // Completion does not commit the terminal itself. TryCommitTerminalBoundaryCore reads
            // this state the next time it runs, and handoff terminals need Completed there.
            IncrementRuntimeVersion();
            _conversationState = FlightConversationState.Completed;
            _conversationFailureReason = FlightConversationFailureReason.None;
            return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
        }
    }

    public FlightRuntimeSnapshot FailConversation(
        FlightConversationFailureReason reason,
        long monotonicTicks)
    {
        lock (_sync)
        {
            FlightRouteContractValidation.RequireDefined(reason, nameof(reason));
            if (reason == FlightConversationFailureReason.None)
            {
                throw new ArgumentException(
                    "A conversation failure reason is required.",
                    nameof(reason));
            }

            // The route advances first. A terminal route keeps its conversation state but still
            // gets a fresh snapshot at the new capture time.
            AdvanceToCore(monotonicTicks);
            if (!IsTerminalLifecycle)
            {
                // The version is bumped even when MarkConversationFailed leaves a Completed or
                // already Failed conversation unchanged.
                IncrementRuntimeVersion();
                MarkConversationFailed(reason);
            }

            return BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
        }
    }

    public bool TryBeginConversation(long monotonicTicks)
    {
        try
        {
            lock (_sync)
            {
                AdvanceToCore(monotonicTicks);
                // The same conditions BeginConversationCore throws on are checked here first, so
                // the expected refusals return false without raising an exception.
                if (IsTerminalLifecycle || _conversationState == FlightConversationState.Failed)
                {
                    return false;
                }

                BeginConversationCore();
                return true;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool TryCompleteConversation(long monotonicTicks)
    {
        try
        {
            // Returns true also when a terminal route silently ignores the completion.
            CompleteConversation(monotonicTicks);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool TryFailConversation(
        FlightConversationFailureReason reason,
        long monotonicTicks)
    {
        try
        {
            FailConversation(reason, monotonicTicks);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the runtime version-1 snapshot at the requested stopwatch tick. Timestamps before construction
    /// are clamped to zero active elapsed time.
    /// </summary>
    private FlightRuntimeSnapshot CreatePureSnapshot(long monotonicTicks)
    {
        // Captures earlier than the route start are raised to the route start. The constructor
        // passes the route start itself, so the raw delta is 0 and progress starts at zero.
        long capturedAtTicks = ClampMonotonic(monotonicTicks, _routeStartTicks);
        long rawDeltaTicks = SaturatingDifference(capturedAtTicks, _routeStartTicks);
        LegSelection selection;
        TimeSpan activeElapsed;
        double? progressFraction;
        TimeSpan? remainingDuration;
        if (!_hasKnownDuration)
        {
            LegTiming firstLeg = _legTimings[0];
            // With an unknown plan duration, the first leg is reported with a fraction of 0, or
            // null when that leg's own duration is unknown too.
            selection = new LegSelection(firstLeg, 0, firstLeg.DurationTicks is null ? null : 0);
            activeElapsed = TimeSpan.Zero;
            progressFraction = null;
            remainingDuration = null;
        }
        else
        {
            // Stopwatch ticks are converted to TimeSpan ticks and then capped by the planned
            // duration and by any unreleased allowance.
            long activeElapsedTicks = Math.Min(StopwatchTicksToTimeSpanTicks(rawDeltaTicks), _plannedDurationTicks);
            activeElapsedTicks = ClampActiveElapsedToAllowance(activeElapsedTicks);
            selection = SelectLeg(activeElapsedTicks);
            activeElapsed = new TimeSpan(activeElapsedTicks);
            progressFraction = FlightProgressEstimator.CalculateEstimatedProgress(
                activeElapsed,
                FlightPlan.PlannedDuration,
                routeTerminal: false);
            remainingDuration = FlightPlan.PlannedDuration!.Value > activeElapsed
                ? FlightPlan.PlannedDuration.Value - activeElapsed
                : TimeSpan.Zero;
        }
        FlightRouteLegSample routeLeg = new(
            Identity,
            selection.Timing.Leg.Sequence,
            selection.Timing.Leg.Id,
            ToFlightPhase(selection.Timing.Leg.Phase),
            new TimeSpan(selection.LegElapsedTicks),
            selection.Timing.EffectiveDuration,
            selection.Fraction);

        FlightRouteSegmentSample? routeSegment = CreateSegmentSample(
            selection,
            _hasKnownDuration,
            out FlightRouteSegmentResolution segmentResolution);

        // Event and fact versions are null here rather than 0, which marks a snapshot that no
        // advance has touched yet.
        return new FlightRuntimeSnapshot(
            BoundScenario,
            capturedAtTicks,
            _routeStartTicks,
            runtimeVersion: InitialRuntimeVersion,
            FlightRouteLifecycle.Active,
            FlightConversationState.NotStarted,
            FlightRouteTerminalReason.None,
            FlightRouteCancellationReason.None,
            FlightConversationFailureReason.None,
            TimeSpan.Zero,
            activeElapsed,
            progressFraction,
            remainingDuration,
            ToFlightPhase(selection.Timing.Leg.Phase),
            routeLeg,
            routeSegment,
            activeHold: null,
            routeEvents: Array.Empty<FlightRouteEvent>(),
            operationalFacts: Array.Empty<FlightOperationalFactState>(),
            segmentResolution,
            flightInstanceId: _flightInstanceId,
            eventVersion: null,
            factVersion: null,
            activeAllowance: CreateActiveAllowanceSnapshot(activeElapsed.Ticks));
    }

    /// <summary>
    /// Advances elapsed time to the greatest Stopwatch instant not exceeding monotonicTicks and the current
    /// active-route floor. Holds freeze active elapsed time, while event capture time may still advance.
    /// </summary>
    private FlightRuntimeSnapshot AdvanceToCore(long monotonicTicks)
    {
        // Requests earlier than the last advance, or negative, are raised to the floor. For
        // example, with _lastAdvancedTicks at 1,000 a request for 900 is treated as 1,000.
        long requestedCaptureTicks = NormalizeAdvanceTicks(monotonicTicks);
        // Terminal routes only republish at the requested capture time. There is no version bump
        // and no progress.
        if (IsTerminalLifecycle)
        {
            return BuildStateSnapshot(requestedCaptureTicks, _activeElapsedTicks);
        }

        bool firstAdvance = !_hasAdvanced;
        long previousRawTicks = firstAdvance ? _routeStartTicks : _lastAdvancedTicks;
        long previousActiveTicks = _activeElapsedTicks;
        // After the first call, work is done only when the capture clock moves or a boundary is
        // already due at the current position, as after an allowance release.
        bool hasPendingBoundary = firstAdvance || HasPendingBoundaryAt(previousActiveTicks);
        bool movesCaptureClock = requestedCaptureTicks > previousRawTicks;
        // Repeated or older timestamps return here without a version bump, as the public AdvanceTo
        // promises.
        if (!firstAdvance && !movesCaptureClock && !hasPendingBoundary)
        {
            return BuildStateSnapshot(requestedCaptureTicks, _activeElapsedTicks);
        }

        _hasAdvanced = true;
        _routeLifecycle = _routeLifecycle == FlightRouteLifecycle.Scheduled
            ? FlightRouteLifecycle.Active
            : _routeLifecycle;
        // One bump per advancing call, so every event appended during this call shares the same
        // runtime version.
        IncrementRuntimeVersion();
        if (firstAdvance)
        {
            // RouteStarted is stamped at the route start tick, not at the requested time.
            EnsureRouteStarted(_routeStartTicks);
        }
        // During a hold only the capture clock moves, which keeps the held interval out of the
        // next raw delta.
        if (_activeHold is not null)
        {
            _lastAdvancedTicks = requestedCaptureTicks;
            return BuildStateSnapshot(requestedCaptureTicks, _activeElapsedTicks);
        }

        // Without a known duration active elapsed time stays 0. Only the first call enters the
        // first leg and checks for a usable anchor.
        if (!_hasKnownDuration)
        {
            if (firstAdvance)
            {
                ProcessUnknownInitialBoundaries(requestedCaptureTicks);
            }

            _lastAdvancedTicks = requestedCaptureTicks;
            return BuildStateSnapshot(requestedCaptureTicks, _activeElapsedTicks);
        }

        // For example, with a Stopwatch.Frequency of 1,000,000,000 a raw delta of 5,000,000 is 5
        // ms, which is 50,000 TimeSpan ticks.
        long rawElapsed = StopwatchTicksToTimeSpanTicks(
            SaturatingDifference(requestedCaptureTicks, previousRawTicks));
        // Time beyond the planned duration or the allowance limit is dropped, because
        // _lastAdvancedTicks still moves to the requested capture.
        long targetActiveTicks = SaturatingAdd(previousActiveTicks, rawElapsed);
        targetActiveTicks = Math.Min(targetActiveTicks, _plannedDurationTicks);
        targetActiveTicks = ClampActiveElapsedToAllowance(targetActiveTicks);
        // ProcessBoundaries rewrites _activeElapsedTicks to each boundary instant as it emits
        // events, so each event records that boundary's elapsed time. The target is restored
        // afterwards unless the route stopped, held or reached its terminal.
        _activeElapsedTicks = targetActiveTicks;
        ProcessBoundaries(
            targetActiveTicks,
            previousActiveTicks,
            previousRawTicks,
            requestedCaptureTicks);
        if (_activeHold is null && !_terminalBoundaryReached && !IsSuccessfulTerminal && _routeLifecycle != FlightRouteLifecycle.Cancelled)
        {
            _activeElapsedTicks = targetActiveTicks;
        }
        // The capture clock moves even when boundaries stopped progress, such as at an allowance
        // limit.
        _lastAdvancedTicks = requestedCaptureTicks;

        return BuildStateSnapshot(requestedCaptureTicks, _activeElapsedTicks);
    }

    /// <summary>
    /// Runs only once per coordinator and resets the boundary cursor to the first leg, first
    /// waypoint and not-yet-entered state.
    /// </summary>
    private void EnsureRouteStarted(long occurredAtTicks)
    {
        if (_routeStarted)
        {
            return;
        }

        _routeStarted = true;
        AppendRouteEvent(
            FlightRouteEventKind.RouteStarted,
            occurredAtTicks,
            leg: null);
        _nextLegIndex = 0;
        _nextWaypointIndex = 0;
        _currentLegEntered = false;
    }

    /// <summary>
    /// Used only on the first advance of a plan with unknown duration. It enters the current leg
    /// once and checks the first leg for a stationary anchor.
    /// </summary>
    private void ProcessUnknownInitialBoundaries(long occurredAtTicks)
    {
        if (_nextLegIndex >= _legTimings.Length)
        {
            return;
        }

        LegTiming timing = _legTimings[_nextLegIndex];
        if (!_currentLegEntered)
        {
            AppendRouteEvent(
                FlightRouteEventKind.LegEntered,
                occurredAtTicks,
                timing.Leg);
            _currentLegEntered = true;
        }

        // With unknown aggregate duration, CreateSegmentSample can only return a stationary
        // anchor. That anchor is a SystemArrival waypoint on an arrival leg, or a waypoint with a
        // known anchor body; if neither exists the route is cancelled with MissingSafeAnchor.
        if (_activeHold is null)
        {
            LegTiming firstTiming = _legTimings[0];
            long baseElapsedTicks = 0;
            if (CreateSegmentSample(
                    new LegSelection(firstTiming, baseElapsedTicks, firstTiming.DurationTicks is null ? null : 0),
                    isAggregateDurationKnown: false,
                    out FlightRouteSegmentResolution initialResolution) is null)
            {
                CancelInternal(FlightRouteCancellationReason.MissingSafeAnchor, occurredAtTicks);
            }
        }
    }

    /// <summary>
    /// Emits at most one boundary event per loop pass and stops at the first boundary beyond
    /// targetActiveTicks. For example, with a leg at [0 s, 60 s] with waypoints at 0 s and 60 s and
    /// a target of 70 s, it emits LegEntered, two WaypointReached events and LegCompleted, then
    /// enters the next leg if that leg starts by 70 s.
    /// </summary>
    private void ProcessBoundaries(
        long targetActiveTicks,
        long baseActiveTicks,
        long baseRawTicks,
        long capturedAtTicks)
    {
        while (!IsTerminalLifecycle &&
            !_terminalBoundaryReached &&
            _activeHold is null &&
            _nextLegIndex < _legTimings.Length &&
            !IsUnreleasedAllowanceAt(baseActiveTicks))
        {
            LegTiming timing = _legTimings[_nextLegIndex];
            if (!_currentLegEntered)
            {
                if (timing.StartTicks > targetActiveTicks)
                {
                    break;
                }

                _activeElapsedTicks = timing.StartTicks;
                AppendRouteEvent(
                    FlightRouteEventKind.LegEntered,
                    BoundaryRawTicks(timing.StartTicks, baseActiveTicks, baseRawTicks, capturedAtTicks),
                    timing.Leg);
                _currentLegEntered = true;
                if (IsUnreleasedAllowanceAt(_activeElapsedTicks))
                {
                    break;
                }
            }

            // All waypoints of a leg are reached before that leg can complete.
            if (_nextWaypointIndex < timing.Leg.Waypoints.Count)
            {
                long waypointActiveTicks = GetWaypointActiveTicks(timing, _nextWaypointIndex);
                if (waypointActiveTicks > targetActiveTicks)
                {
                    break;
                }

                _activeElapsedTicks = waypointActiveTicks;
                FlightPlanWaypoint waypoint = timing.Leg.Waypoints[_nextWaypointIndex];
                long waypointRawTicks = BoundaryRawTicks(
                    waypointActiveTicks,
                    baseActiveTicks,
                    baseRawTicks,
                    capturedAtTicks);
                AppendRouteEvent(
                    FlightRouteEventKind.WaypointReached,
                    waypointRawTicks,
                    timing.Leg,
                    waypoint.Id,
                    waypoint.Role);
                _nextWaypointIndex++;
                if (IsUnreleasedAllowanceAt(_activeElapsedTicks))
                {
                    break;
                }
            }
            else
            {
                // A leg with unknown duration has end equal to start, so it completes as soon as
                // its waypoints are done.
                if (timing.EndTicks > targetActiveTicks)
                {
                    break;
                }

                _activeElapsedTicks = timing.EndTicks;
                bool reachedTerminalBoundary = _nextLegIndex == _terminalBoundaryLegIndex;
                // At an allowance limit the terminal leg stays uncompleted, with no LegCompleted
                // event. Other legs emit LegCompleted first and stop at the check after it.
                if (reachedTerminalBoundary && IsUnreleasedAllowanceAt(timing.EndTicks))
                {
                    break;
                }
                long endRawTicks = BoundaryRawTicks(
                    timing.EndTicks,
                    baseActiveTicks,
                    baseRawTicks,
                    capturedAtTicks);
                AppendRouteEvent(
                    FlightRouteEventKind.LegCompleted,
                    endRawTicks,
                    timing.Leg);
                _nextLegIndex++;
                _nextWaypointIndex = 0;
                _currentLegEntered = false;
                if (IsUnreleasedAllowanceAt(_activeElapsedTicks))
                {
                    break;
                }

                // _terminalBoundaryReached is set even when the commit below fails, for example
                // for explicit-handoff families or an incomplete conversation.
                // CommitTerminalBoundary or a later fact can then finish the route.
                if (reachedTerminalBoundary)
                {
                    _terminalBoundaryReached = true;
                    // Only positive-duration or mapped zero-duration terminal legs commit here.
                    // The single-leg remote-to-remote shape is committed only by
                    // CommitTerminalBoundary or by a later fact.
                    if (timing.DurationTicks is > 0 || IsValidZeroDurationMappedTerminal(timing))
                    {
                        TryCommitTerminalBoundaryCore(
                            endRawTicks,
                            allowUnknownTiming: false,
                            out _);
                    }
                    break;
                }

                // No legs remain after this one, so the loop stops.
                if (_nextLegIndex >= _legTimings.Length)
                {
                    if (timing.DurationTicks is > 0 || IsValidZeroDurationMappedTerminal(timing))
                    {
                        TryCommitTerminalBoundaryCore(
                            endRawTicks,
                            allowUnknownTiming: false,
                            out _);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Applies the same next-step tests as ProcessBoundaries without changing anything.
    /// AdvanceToCore uses it to decide whether an unchanged timestamp still has work to do.
    /// </summary>
    private bool HasPendingBoundaryAt(long activeElapsedTicks)
    {
        if (!_hasKnownDuration || _terminalBoundaryReached || _activeHold is not null ||
            _nextLegIndex >= _legTimings.Length || IsUnreleasedAllowanceAt(activeElapsedTicks))
        {
            return false;
        }

        LegTiming timing = _legTimings[_nextLegIndex];
        if (!_currentLegEntered && timing.StartTicks <= activeElapsedTicks)
        {
            return true;
        }
        if (_nextWaypointIndex < timing.Leg.Waypoints.Count &&
            GetWaypointActiveTicks(timing, _nextWaypointIndex) <= activeElapsedTicks)
        {
            return true;
        }
        return _nextWaypointIndex >= timing.Leg.Waypoints.Count && timing.EndTicks <= activeElapsedTicks;
    }

    private void MarkConversationFailed(FlightConversationFailureReason reason)
    {
        // Completed and Failed are final for this method: the first failure reason is kept and a
        // finished conversation cannot be failed.
        if (_conversationState is FlightConversationState.Completed or FlightConversationState.Failed)
        {
            return;
        }

        _conversationState = FlightConversationState.Failed;
        _conversationFailureReason = reason;
    }

    private bool TryCommitOperationalFactCore(
        FlightOperationalFactKind kind,
        long monotonicTicks,
        int? legSequence,
        string? waypointId,
        out FlightRuntimeSnapshot snapshot)
    {
        // The out value is meaningful only when the method returns true.
        snapshot = default!;
        // Every rejection below returns before any mutation, which is what keeps
        // TryCommitOperationalFact free of partial changes.
        if (!Enum.IsDefined(kind) || IsTerminalLifecycle)
        {
            return false;
        }
        // Facts are accepted during an explicit hold. They are refused only when the lifecycle
        // says Holding but no hold state exists.
        if (_routeLifecycle == FlightRouteLifecycle.Holding && _activeHold is null)
        {
            return false;
        }

        string? normalizedWaypointId = FlightRouteContractValidation.Normalize(waypointId);
        // The location must already be reached. For example, a waypoint at 90 s is refused while
        // active elapsed time is 60 s. With unknown duration only locations at 0, or facts with no
        // location, qualify.
        if (!TryResolveFactLocation(
                legSequence,
                normalizedWaypointId,
                out int? resolvedLegSequence,
                out string? resolvedWaypointId,
                out long locationActiveTicks) ||
            locationActiveTicks > _activeElapsedTicks ||
            HasDuplicateFact(kind, resolvedLegSequence, resolvedWaypointId) ||
            !IsLegalFactOrder(kind, resolvedLegSequence, resolvedWaypointId))
        {
            return false;
        }

        var key = new OperationalFactKey(
            GetStartedFactKind(kind) ?? kind,
            resolvedLegSequence,
            resolvedWaypointId);
        bool addsNewState = !_operationalFactStates.ContainsKey(key);
        // The cap applies only to new keys, so completing started facts still works once 4,096
        // keys exist.
        if (addsNewState && _operationalFactStates.Count >= MaximumRetainedFactStates)
        {
            return false;
        }
        if (_nextFactSequence == long.MaxValue)
        {
            return false;
        }

        // Bumped before the fact is built so the fact carries the new runtime version; its
        // timestamp is the advanced capture time.
        IncrementRuntimeVersion();
        long sequence = _nextFactSequence++;
        var fact = new FlightOperationalFact(
            kind,
            Identity,
            sequence,
            _runtimeVersion,
            _lastAdvancedTicks,
            resolvedLegSequence,
            resolvedWaypointId);

        if (addsNewState)
        {
            _operationalFactStates.Add(key, new FlightOperationalFactState(fact, null));
            _operationalFactOrder.Add(key);
        }
        else
        {
            // The completing fact is attached to the existing state that its started fact created.
            _operationalFactStates[key] = _operationalFactStates[key].WithCompleted(fact);
        }
        _factVersion = sequence;

        // Once the terminal boundary has been reached, a later fact may complete the pending terminal in the
        // same version.
        if (_hasKnownDuration &&
            !IsTerminalLifecycle &&
            _terminalBoundaryReached)
        {
            TryCommitTerminalBoundaryCore(_lastAdvancedTicks, allowUnknownTiming: false, out _);
        }
        snapshot = BuildStateSnapshot(_lastAdvancedTicks, _activeElapsedTicks);
        return true;
    }

    private bool TryCommitTerminalBoundaryCore(
        long occurredAtTicks,
        bool allowUnknownTiming,
        out FlightRuntimeSnapshot snapshot)
    {
        snapshot = default!;
        // RouteStarted must exist, so the terminal can never be committed before the first
        // advance.
        if (IsTerminalLifecycle || _activeHold is not null || !_routeStarted)
        {
            return false;
        }
        if (FlightRouteContractValidation.RequiresExplicitServiceHandoff(FlightPlan.RouteFamily) &&
            !allowUnknownTiming)
        {
            // Route families that need an explicit service handoff are never completed by elapsed time alone.
            return false;
        }
        // Unknown-duration plans never reach a terminal through this method, whatever
        // allowUnknownTiming says.
        if (!_hasKnownDuration)
        {
            return false;
        }

        LegTiming terminalTiming = _legTimings[_terminalBoundaryLegIndex];
        bool zeroDurationRemoteToRemote = IsValidZeroDurationRemoteToRemoteTerminal(terminalTiming);
        // The terminal leg needs positive duration or one of the two recognised zero-duration
        // shapes. The boundary must also have been reached, with elapsed time at or past that
        // leg's end.
        if (_hasKnownDuration &&
            (terminalTiming.DurationTicks is not > 0 &&
                !zeroDurationRemoteToRemote &&
                !IsValidZeroDurationMappedTerminal(terminalTiming) ||
                !_terminalBoundaryReached ||
                _activeElapsedTicks < terminalTiming.EndTicks))
        {
            return false;
        }

        FlightPlanLeg terminalLeg = terminalTiming.Leg;
        FlightPlanWaypoint? terminalWaypoint = terminalLeg.Waypoints.LastOrDefault();
        // The predecessor event kind and the terminal reason both come from the route family, so
        // the same coordinator serves handoff and completion routes.
        FlightRouteEventKind predecessorKind = FlightRouteContractValidation.GetTerminalPredecessorEventKind(
            FlightPlan.RouteFamily);
        FlightRouteTerminalReason terminalReason = FlightRouteContractValidation.GetTerminalReason(
            FlightPlan.RouteFamily);
        // A handoff event needs a waypoint id and role, so a terminal leg without waypoints cannot
        // hand off.
        if (predecessorKind == FlightRouteEventKind.ServiceHandoffReached && terminalWaypoint is null)
        {
            return false;
        }
        if (predecessorKind == FlightRouteEventKind.ServiceHandoffReached &&
            _conversationState != FlightConversationState.Completed)
        {
            // A service handoff is not a success until the conversation has completed.
            return false;
        }

        // One version bump covers both appended events. Appending RouteTerminalReached records the
        // predecessor event so snapshots retain both.
        IncrementRuntimeVersion();
        if (predecessorKind == FlightRouteEventKind.ServiceHandoffReached)
        {
            AppendRouteEvent(
                predecessorKind,
                occurredAtTicks,
                terminalLeg,
                terminalWaypoint!.Id,
                terminalWaypoint.Role);
        }
        else
        {
            AppendRouteEvent(
                predecessorKind,
                occurredAtTicks,
                terminalLeg);
        }
        AppendRouteEvent(
            FlightRouteEventKind.RouteTerminalReached,
            occurredAtTicks,
            leg: null,
            waypointId: null,
            waypointRole: null,
            terminalReason: terminalReason);

        _terminalBoundaryReached = true;
        _terminalReason = terminalReason;
        _cancellationReason = FlightRouteCancellationReason.None;
        // The ServiceHandoff reason maps to TerminalHandoff and any other reason maps to
        // Completed. Both count as successful terminals for Cancel.
        _routeLifecycle = _terminalReason == FlightRouteTerminalReason.ServiceHandoff
            ? FlightRouteLifecycle.TerminalHandoff
            : FlightRouteLifecycle.Completed;
        if (_hasKnownDuration)
        {
            // Progress is pinned to the terminal leg's end, even when elapsed time had run past
            // it.
            _activeElapsedTicks = terminalTiming.EndTicks;
        }
        // A completed immutable contract cannot remain fail-closed.
        _activeAllowance = null;
        snapshot = BuildStateSnapshot(occurredAtTicks, _activeElapsedTicks);
        return true;
    }

    /// <summary>
    /// Recognizes only a single zero-duration outbound departure leg whose one waypoint is the system arrival
    /// on a remote-to-remote route. This deliberately does not mark other remote-to-remote plans.
    /// </summary>
    private bool IsValidZeroDurationRemoteToRemoteTerminal(LegTiming terminalTiming)
    {
        // DurationTicks != 0 also rejects a leg with unknown duration, because a null long? is
        // unequal to 0.
        if (FlightPlan.RouteFamily != FlightRouteFamily.RemoteToRemote ||
            _legTimings.Length != 1 ||
            _terminalBoundaryLegIndex != 0 ||
            terminalTiming.DurationTicks != 0 ||
            terminalTiming.Leg.Kind != FlightPlanLegKind.Outbound ||
            terminalTiming.Leg.Phase != FlightPlanPhase.Departure ||
            terminalTiming.Leg.Waypoints.Count != 1)
        {
            return false;
        }

        FlightPlanWaypoint waypoint = terminalTiming.Leg.Waypoints[0];
        return waypoint.Role == FlightPlanWaypointRole.SystemArrival;
    }

    /// <summary>
    /// Recognizes a mapped terminal leg whose waypoints all collapse to one terminal instant at the end of a
    /// nonzero planned duration.
    /// </summary>
    private bool IsValidZeroDurationMappedTerminal(LegTiming terminalTiming)
    {
        // WaypointActiveTicks is set only by full-route mapping in BuildLegTimings, so this shape
        // arises only for mapped plans. An example is a 3600 s plan whose terminal leg starts and
        // ends at 3600 s with route progress 1 at both ends.
        return _plannedDurationTicks > 0 &&
               terminalTiming.WaypointActiveTicks is not null &&
               terminalTiming.DurationTicks == 0L &&
               terminalTiming.StartTicks == _plannedDurationTicks &&
               terminalTiming.EndTicks == _plannedDurationTicks &&
               terminalTiming.RouteDistanceStartProgress == 1d &&
               terminalTiming.RouteDistanceEndProgress == 1d;
    }

    /// <summary>
    /// Records cancellation once. A successful terminal or an already-cancelled lifecycle is ignored. The
    /// caller increments the runtime version only when this method returns after a cancellation transition.
    /// </summary>
    private void CancelInternal(
        FlightRouteCancellationReason reason,
        long occurredAtTicks)
    {
        if (IsSuccessfulTerminal || _routeLifecycle == FlightRouteLifecycle.Cancelled)
        {
            return;
        }

        // An open hold is closed into the paused total at the cancellation time before it is
        // dropped.
        if (_activeHold is not null)
        {
            TimeSpan elapsed = GetHoldElapsed(occurredAtTicks, _activeHold);
            _accumulatedPausedTicks = SaturatingAdd(_accumulatedPausedTicks, elapsed.Ticks);
            _activeHold = null;
        }
        // Any allowance, released or not, is discarded, so the cancelled snapshot reports none.
        _activeAllowance = null;

        _routeLifecycle = FlightRouteLifecycle.Cancelled;
        _terminalReason = FlightRouteTerminalReason.None;
        _cancellationReason = reason;
        // Appending RouteCancelled also fails a conversation that is not yet Completed or Failed,
        // with reason RouteCancelled.
        AppendRouteEvent(
            FlightRouteEventKind.RouteCancelled,
            occurredAtTicks,
            leg: null,
            waypointId: null,
            waypointRole: null,
            terminalReason: FlightRouteTerminalReason.None,
            cancellationReason: reason);
    }

    /// <summary>
    /// Builds and atomically publishes a self-consistent state projection.
    /// Active-elapsed time is the sole progress, remaining-duration, phase, and active-leg authority on hold.
    /// Total pause remains an observable diagnostic.
    /// </summary>
    private FlightRuntimeSnapshot BuildStateSnapshot(
        long capturedAtTicks,
        long activeElapsedTicks)
    {
        FlightRuntimeSnapshot snapshot = BuildStateSnapshotCore(
            capturedAtTicks,
            activeElapsedTicks);
        // Readers of CurrentSnapshot see either the previous snapshot or this fully built one,
        // never a partial state.
        Volatile.Write(ref _currentSnapshot, snapshot);
        return snapshot;
    }

    private FlightRuntimeSnapshot BuildStateSnapshotCore(
        long capturedAtTicks,
        long activeElapsedTicks)
    {
        // The same clamps as AdvanceToCore apply, so a caller passing an out-of-range elapsed
        // value still gets a bounded snapshot.
        capturedAtTicks = ClampMonotonic(capturedAtTicks, _routeStartTicks);
        activeElapsedTicks = Math.Max(0L, activeElapsedTicks);
        if (_hasKnownDuration)
        {
            activeElapsedTicks = Math.Min(activeElapsedTicks, _plannedDurationTicks);
        }
        else
        {
            activeElapsedTicks = 0L;
        }
        activeElapsedTicks = ClampActiveElapsedToAllowance(activeElapsedTicks);

        // Selection priority: the frozen selection of a hold, then the full terminal leg once
        // reached, then the first leg for unknown duration, and otherwise the leg covering elapsed
        // time.
        LegSelection selection = _activeHold is not null
            ? _activeHold.Selection
            : _terminalBoundaryReached
                ? CreateTerminalBoundarySelection()
                : !_hasKnownDuration
                    ? new LegSelection(
                        _legTimings[0],
                        0,
                        _legTimings[0].DurationTicks is null ? null : 0)
                    : SelectLeg(activeElapsedTicks);
        FlightRouteLegSample routeLeg = new(
            Identity,
            selection.Timing.Leg.Sequence,
            selection.Timing.Leg.Id,
            ToFlightPhase(selection.Timing.Leg.Phase),
            new TimeSpan(selection.LegElapsedTicks),
            selection.Timing.EffectiveDuration,
            selection.Fraction);

        FlightRouteSegmentSample? routeSegment = CreateSegmentSample(
            selection,
            _hasKnownDuration,
            out FlightRouteSegmentResolution segmentResolution);

        FlightRouteHoldSnapshot? holdSnapshot = CreateActiveHoldSnapshot(capturedAtTicks);
        // The paused total includes the open hold measured up to this capture, so it grows between
        // calls while the hold lasts.
        TimeSpan accumulatedPaused = new(
            SaturatingAdd(
                _accumulatedPausedTicks,
                holdSnapshot?.Elapsed.Ticks ?? 0L));
        TimeSpan activeElapsed = new(activeElapsedTicks);
        // A successful terminal pins progress to 1 and remaining time to zero. A cancelled route
        // keeps the estimator's values at the position where it stopped.
        bool completedAtEnd = IsSuccessfulTerminal;
        double? progressFraction = !_hasKnownDuration
            ? null
            : completedAtEnd
                ? 1d
                : FlightProgressEstimator.CalculateEstimatedProgress(
                    activeElapsed,
                    FlightPlan.PlannedDuration,
                    routeTerminal: false);
        TimeSpan? remainingDuration = !_hasKnownDuration
            ? null
            : completedAtEnd
                ? TimeSpan.Zero
                : FlightPlan.PlannedDuration!.Value > activeElapsed
                    ? FlightPlan.PlannedDuration.Value - activeElapsed
                    : TimeSpan.Zero;
        // Holding and Completed override the leg phase. TerminalHandoff and Cancelled report the
        // phase of the selected leg.
        FlightPhase flightPhase = _routeLifecycle == FlightRouteLifecycle.Holding
            ? FlightPhase.Holding
            : _routeLifecycle == FlightRouteLifecycle.Completed
                ? FlightPhase.Completed
                : ToFlightPhase(selection.Timing.Leg.Phase);

        return new FlightRuntimeSnapshot(
            BoundScenario,
            capturedAtTicks,
            _routeStartTicks,
            _runtimeVersion,
            _routeLifecycle == FlightRouteLifecycle.Scheduled
                ? FlightRouteLifecycle.Active
                : _routeLifecycle,
            _conversationState,
            _terminalReason,
            _cancellationReason,
            _conversationFailureReason,
            accumulatedPaused,
            activeElapsed,
            progressFraction,
            remainingDuration,
            flightPhase,
            routeLeg,
            routeSegment,
            activeHold: holdSnapshot,
            routeEvents: CreateRetainedRouteEvents(),
            operationalFacts: CreateOperationalFactStates(),
            segmentResolution,
            flightInstanceId: _flightInstanceId,
            eventVersion: _eventVersion,
            factVersion: _factVersion,
            activeAllowance: CreateActiveAllowanceSnapshot(activeElapsedTicks));
    }

    private FlightRouteHoldSnapshot? CreateActiveHoldSnapshot(long capturedAtTicks)
    {
        if (_activeHold is null)
        {
            return null;
        }

        // Every hold this coordinator creates is explicit, so the kind is fixed.
        return new FlightRouteHoldSnapshot(
            Identity,
            FlightRouteHoldKind.Explicit,
            _activeHold.EnteredAtTicks,
            GetHoldElapsed(capturedAtTicks, _activeHold),
            _activeHold.Reason);
    }

    private FlightRouteAllowanceSnapshot? CreateActiveAllowanceSnapshot(long activeElapsedTicks)
    {
        if (_activeAllowance is null)
        {
            return null;
        }

        // For example, with a limit of 30 s, elapsed time of 30 s reports LimitReached and 29 s
        // reports Armed. A released allowance reports Released whatever the position.
        FlightRouteAllowanceState state = _activeAllowance.IsReleased
            ? FlightRouteAllowanceState.Released
            : activeElapsedTicks >= _activeAllowance.Allowance.MaximumActiveElapsed.Ticks
                ? FlightRouteAllowanceState.LimitReached
                : FlightRouteAllowanceState.Armed;
        return new FlightRouteAllowanceSnapshot(_activeAllowance.Allowance, state);
    }

    private long ClampActiveElapsedToAllowance(long activeElapsedTicks)
    {
        // Once released or absent, the allowance no longer bounds progress.
        if (_activeAllowance is null || _activeAllowance.IsReleased)
        {
            return activeElapsedTicks;
        }
        return Math.Min(activeElapsedTicks, _activeAllowance.Allowance.MaximumActiveElapsed.Ticks);
    }

    /// <summary>
    /// True exactly at the limit, so events at the limit instant are emitted before
    /// ProcessBoundaries stops, except the terminal leg's completion.
    /// </summary>
    private bool IsUnreleasedAllowanceAt(long activeElapsedTicks)
    {
        return _activeAllowance is not null &&
               !_activeAllowance.IsReleased &&
               activeElapsedTicks >= _activeAllowance.Allowance.MaximumActiveElapsed.Ticks;
    }

    /// <summary>
    /// Checks flight instance, plan/scenario identity and session generation, in that order, before
    /// the duration rules. A mismatch is an ArgumentException while an unknown duration is an
    /// InvalidOperationException.
    /// </summary>
    private void ValidateAllowanceForCoordinator(FlightRouteAllowance allowance)
    {
        if (allowance is null)
        {
            throw new ArgumentNullException(nameof(allowance));
        }
        if (!string.Equals(allowance.FlightInstanceId, _flightInstanceId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The route allowance flight identity does not match the coordinator.",
                nameof(allowance));
        }
        if (!Identity.Equals(allowance.Identity))
        {
            throw new ArgumentException(
                "The route allowance plan/scenario identity does not match the coordinator.",
                nameof(allowance));
        }
        if (allowance.TrafficSessionGeneration != _trafficSessionGeneration)
        {
            throw new ArgumentException(
                "The route allowance session identity does not match the coordinator.",
                nameof(allowance));
        }
        if (!_hasKnownDuration)
        {
            throw new InvalidOperationException(
                "A route allowance requires a known plan duration.");
        }
        if (allowance.MaximumActiveElapsed > FlightPlan.PlannedDuration!.Value)
        {
            throw new ArgumentOutOfRangeException(
                nameof(allowance),
                "The route allowance boundary cannot exceed the planned duration.");
        }
    }

    private static TimeSpan GetHoldElapsed(long capturedAtTicks, ActiveHoldState hold)
    {
        // Negative differences become zero, so a capture before the entry tick yields a
        // zero-length hold.
        return new TimeSpan(
            StopwatchTicksToTimeSpanTicks(
                SaturatingDifference(capturedAtTicks, hold.EnteredAtTicks)));
    }

    private long NormalizeAdvanceTicks(long monotonicTicks)
    {
        // The floor is the later of route start and last advance, which keeps captures monotonic
        // across calls.
        long floor = Math.Max(_routeStartTicks, _lastAdvancedTicks);
        return ClampMonotonic(monotonicTicks, floor);
    }

    private long BoundaryRawTicks(
        long boundaryActiveTicks,
        long baseActiveTicks,
        long baseRawTicks,
        long capturedAtTicks)
    {
        // A boundary at or before the base position happened by the base capture. For example,
        // after a hold exit both values equal the exit time.
        if (boundaryActiveTicks <= baseActiveTicks)
        {
            return Math.Min(baseRawTicks, capturedAtTicks);
        }

        // A linear map from active to raw time. With base 10 s at raw R, boundary 12 s and
        // Frequency 10,000,000, the boundary sits at R + 20,000,000. It is capped at the requested
        // capture.
        long rawDeltaTicks = TimeSpanTicksToStopwatchTicks(
            SaturatingDifference(boundaryActiveTicks, baseActiveTicks));
        return Math.Min(capturedAtTicks, SaturatingAdd(baseRawTicks, rawDeltaTicks));
    }

    private static long TimeSpanTicksToStopwatchTicks(long timeSpanTicks)
    {
        if (timeSpanTicks <= 0)
        {
            return 0;
        }

        long frequency = Stopwatch.Frequency;
        if (frequency <= 0)
        {
            return long.MaxValue;
        }

        // Whole seconds and the sub-second remainder are converted separately to avoid overflow.
        // For example, 15,000,000 TimeSpan ticks at Frequency 1,000,000 become 1,000,000 + 500,000
        // = 1,500,000 Stopwatch ticks.
        long wholeSeconds = timeSpanTicks / TimeSpan.TicksPerSecond;
        long remainder = timeSpanTicks % TimeSpan.TicksPerSecond;
        if (wholeSeconds > long.MaxValue / frequency)
        {
            return long.MaxValue;
        }

        long wholeTicks = wholeSeconds * frequency;
        long remainderTicks = (long)((decimal)remainder * frequency / TimeSpan.TicksPerSecond);
        return SaturatingAdd(wholeTicks, remainderTicks);
    }

    /// <summary>
    /// Identifies one fact state by started kind, leg and waypoint. Equality compares waypoint ids
    /// ordinally, and the hash uses the ordinal comparer so equal keys hash alike.
    /// </summary>
    private readonly record struct OperationalFactKey(
        FlightOperationalFactKind OperationKind,
        int? LegSequence,
        string? WaypointId)
    {
        public bool Equals(OperationalFactKey other)
        {
            return OperationKind == other.OperationKind &&
                LegSequence == other.LegSequence &&
                string.Equals(WaypointId, other.WaypointId, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                OperationKind,
                LegSequence,
                WaypointId is null ? 0 : StringComparer.Ordinal.GetHashCode(WaypointId));
        }
    }

    /// <summary>
    /// Immutable: Release returns a new instance flagged released. ArmRouteAllowance needs
    /// IsReleased to decide whether a replacement may be armed.
    /// </summary>
    private sealed class ActiveRouteAllowanceState
    {
        private ActiveRouteAllowanceState(
            FlightRouteAllowance allowance,
            bool isReleased)
        {
            Allowance = allowance;
            IsReleased = isReleased;
        }

        internal FlightRouteAllowance Allowance { get; }
        internal bool IsReleased { get; }

        internal static ActiveRouteAllowanceState CreateArmed(FlightRouteAllowance allowance)
        {
            return new ActiveRouteAllowanceState(allowance, false);
        }

        internal ActiveRouteAllowanceState Release()
        {
            return new ActiveRouteAllowanceState(Allowance, true);
        }
    }

    /// <summary>
    /// Immutable record of one explicit hold: its raw entry tick, frozen elapsed position, leg
    /// selection, entry event sequence and normalised reason.
    /// </summary>
    private sealed class ActiveHoldState
    {
        private ActiveHoldState(
            long enteredAtTicks,
            long activeElapsedTicks,
            LegSelection selection,
            long enteredEventSequence,
            string? reason)
        {
            EnteredAtTicks = enteredAtTicks;
            ActiveElapsedTicks = activeElapsedTicks;
            Selection = selection;
            EnteredEventSequence = enteredEventSequence;
            Reason = reason;
        }

        internal long EnteredAtTicks { get; }
        internal long ActiveElapsedTicks { get; }
        internal LegSelection Selection { get; }
        internal long EnteredEventSequence { get; }
        internal string? Reason { get; }

        internal static ActiveHoldState CreateExplicit(
            long enteredAtTicks,
            long activeElapsedTicks,
            LegSelection selection,
            long enteredEventSequence,
            string? reason)
        {
            return new ActiveHoldState(
                enteredAtTicks,
                activeElapsedTicks,
                selection,
                enteredEventSequence,
                reason);
        }
    }

    /// <summary>
    /// LegElapsedTicks and Fraction are linear within the leg. SegmentProgress may be eased or
    /// mapped to route distance and is what segment selection uses.
    /// </summary>
    private readonly struct LegSelection
    {
        internal LegSelection(
            LegTiming timing,
            long legElapsedTicks,
            double? fraction,
            double? segmentProgress = null)
        {
            Timing = timing;
            LegElapsedTicks = legElapsedTicks;
            Fraction = fraction;
            SegmentProgress = segmentProgress;
        }

        internal LegTiming Timing { get; }
        internal long LegElapsedTicks { get; }
        internal double? Fraction { get; }
        internal double? SegmentProgress { get; }
    }

    /// <summary>
    /// Precomputed timing for one leg in active-elapsed TimeSpan ticks. A null DurationTicks marks
    /// a leg of unknown length whose end equals its start.
    /// </summary>
    private sealed class LegTiming
    {
        internal LegTiming(
            FlightPlanLeg leg,
            long startTicks,
            long endTicks,
            long? durationTicks,
            SegmentTiming segmentTiming,
            long[]? waypointActiveTicks,
            double? routeDistanceStartProgress,
            double? routeDistanceEndProgress)
        {
            Leg = leg;
            StartTicks = startTicks;
            EndTicks = endTicks;
            DurationTicks = durationTicks;
            SegmentTiming = segmentTiming;
            SegmentStarts = segmentTiming.Starts;
            SegmentEnds = segmentTiming.Ends;
            UsesPhysicalLengths = segmentTiming.UsesPhysicalLengths;
            WaypointActiveTicks = waypointActiveTicks;
            RouteDistanceStartProgress = routeDistanceStartProgress;
            RouteDistanceEndProgress = routeDistanceEndProgress;
        }

        internal FlightPlanLeg Leg { get; }
        internal long StartTicks { get; }
        internal long EndTicks { get; }
        internal long? DurationTicks { get; }
        internal SegmentTiming SegmentTiming { get; }
        internal IReadOnlyList<double> SegmentStarts { get; }
        internal IReadOnlyList<double> SegmentEnds { get; }
        internal bool UsesPhysicalLengths { get; }
        internal TimeSpan? EffectiveDuration =>
            DurationTicks is null ? null : TimeSpan.FromTicks(DurationTicks.Value);
        internal long[]? WaypointActiveTicks { get; }
        internal double? RouteDistanceStartProgress { get; }
        internal double? RouteDistanceEndProgress { get; }
    }

    /// <summary>
    /// Thin wrapper over FlightRouteSegmentTiming. It keeps the segment start and end fractions,
    /// and their selection, together for a leg.
    /// </summary>
    private readonly struct SegmentTiming
    {
        internal static SegmentTiming Empty { get; } = new(FlightRouteSegmentTiming.Empty);

        internal SegmentTiming(FlightRouteSegmentTiming timing)
        {
            Timing = timing ?? throw new ArgumentNullException(nameof(timing));
        }

        internal IReadOnlyList<double> Starts => Timing.Starts;
        internal IReadOnlyList<double> Ends => Timing.Ends;
        internal bool UsesPhysicalLengths => Timing.UsesPhysicalLengths;

        internal bool TrySelect(
            double normalizedFraction,
            out int segmentIndex,
            out double localFraction)
        {
            return Timing.TrySelect(normalizedFraction, out segmentIndex, out localFraction);
        }

        internal bool TrySelectZeroDuration(out int segmentIndex, out double localFraction)
        {
            return Timing.TrySelectZeroDuration(out segmentIndex, out localFraction);
        }

        private FlightRouteSegmentTiming Timing { get; }
    }

    private LegSelection CreateSelectionForLeg(int legIndex, long activeElapsedTicks)
    {
        return CreateSelectionForTiming(_legTimings[legIndex], activeElapsedTicks);
    }

    private LegSelection CreateSelectionForTiming(LegTiming timing, long activeElapsedTicks)
    {
        // For example, a leg starting at 60 s with 120 s duration at elapsed 90 s gives a leg
        // elapsed of 30 s and a fraction of 0.25. Elapsed time outside the leg is clamped to its
        // ends.
        long legElapsedTicks = timing.DurationTicks is null
            ? 0
            : Math.Clamp(
                SaturatingDifference(activeElapsedTicks, timing.StartTicks),
                0,
                timing.DurationTicks.Value);
        double? fraction = timing.DurationTicks is null
            ? null
            : timing.DurationTicks.Value == 0
                ? 0d
                : ClampFraction(legElapsedTicks / (double)timing.DurationTicks.Value);
        double? easedFraction = fraction is null
            ? null
            : FlightProgressEstimator.EaseInOut(fraction.Value);
        double? segmentProgress = easedFraction;
        if (timing.RouteDistanceStartProgress is double start &&
            timing.RouteDistanceEndProgress is double end &&
            _plannedDurationTicks > 0)
        {
            // In mapped plans, global eased progress is rescaled into this leg's route-distance
            // span. For example, span 0.4 to 0.6 with global progress 0.5 gives 0.5.
            double globalEasedProgress = FlightProgressEstimator.EaseInOut(
                activeElapsedTicks / (double)_plannedDurationTicks);
            double span = end - start;
            segmentProgress = span > 0
                ? ClampFraction((globalEasedProgress - start) / span)
                : activeElapsedTicks >= timing.EndTicks ? 1d : 0d;

            // Trace the mapped timeline's waypoint boundaries so body lines are bounded exactly by
            // their own stations and a stationary hold never bleeds into the next authored segment.
            if (timing.WaypointActiveTicks is not null &&
                timing.SegmentEnds.Count == timing.WaypointActiveTicks.Length - 1)
            {
                // Once a waypoint's mapped instant has passed, progress is raised at least to the
                // end of the segment leading to it.
                for (int waypointIndex = 0; waypointIndex < timing.SegmentEnds.Count; waypointIndex++)
                {
                    if (activeElapsedTicks < timing.WaypointActiveTicks[waypointIndex + 1])
                    {
                        break;
                    }
                    segmentProgress = Math.Max(
                        segmentProgress.Value,
                        timing.SegmentEnds[waypointIndex]);
                }
            }
        }
        return new LegSelection(timing, legElapsedTicks, fraction, segmentProgress);
    }

    private long GetWaypointActiveTicks(LegTiming timing, int waypointIndex)
    {
        // Mapped instants take priority. Without them, the first waypoint and legs without
        // positive duration use the leg start, and the last waypoint uses the leg end.
        if (timing.WaypointActiveTicks is not null &&
            waypointIndex >= 0 &&
            waypointIndex < timing.WaypointActiveTicks.Length)
        {
            return timing.WaypointActiveTicks[waypointIndex];
        }

        if (waypointIndex <= 0 || timing.DurationTicks is not > 0)
        {
            return timing.StartTicks;
        }
        if (waypointIndex >= timing.Leg.Waypoints.Count - 1)
        {
            return timing.EndTicks;
        }

        // Segment end fractions are used when their count matches the waypoint gaps; otherwise
        // waypoints are evenly spaced. For example, waypoint 2 of 5 on a 100 s leg sits at 2/4,
        // which is start plus 50 s.
        double fraction = timing.SegmentEnds.Count == timing.Leg.Waypoints.Count - 1
            ? timing.SegmentEnds[waypointIndex - 1]
            : waypointIndex / (double)(timing.Leg.Waypoints.Count - 1);
        long offset = ScaleTicks(timing.DurationTicks.Value, fraction);
        return SaturatingAdd(timing.StartTicks, offset);
    }

    private static long ScaleTicks(long value, double fraction)
    {
        double clamped = ClampFraction(fraction);
        if (clamped <= 0 || value <= 0)
        {
            return 0;
        }
        if (clamped >= 1)
        {
            return value;
        }

        // Rounds half to even in decimal arithmetic: 5 ticks × 0.5 = 2.5 becomes 2. The result
        // stays within 0 and value.
        return (long)Math.Clamp(
            decimal.Round(value * (decimal)clamped, 0, MidpointRounding.ToEven),
            decimal.Zero,
            value);
    }

    private bool TryResolveFactLocation(
        int? legSequence,
        string? waypointId,
        out int? resolvedLegSequence,
        out string? resolvedWaypointId,
        out long locationActiveTicks)
    {
        resolvedLegSequence = legSequence;
        resolvedWaypointId = waypointId;
        locationActiveTicks = 0;

        // No waypoint and no leg means a route-level fact located at 0. A leg alone resolves to
        // that leg's start instant.
        if (waypointId is null)
        {
            if (!legSequence.HasValue)
            {
                return true;
            }

            LegTiming? matchingLeg = _legTimings.FirstOrDefault(
                candidate => candidate.Leg.Sequence == legSequence.Value);
            if (matchingLeg is null)
            {
                return false;
            }

            locationActiveTicks = matchingLeg.StartTicks;
            return true;
        }

        FlightPlanLeg? matchingPlanLeg = null;
        FlightPlanWaypoint? waypoint = null;
        foreach (FlightPlanLeg candidateLeg in FlightPlan.Legs!)
        {
            foreach (FlightPlanWaypoint candidateWaypoint in candidateLeg.Waypoints)
            {
                if (!string.Equals(candidateWaypoint.Id, waypointId, StringComparison.Ordinal))
                {
                    continue;
                }

                // Waypoint ids must be unique across the whole plan under ordinal comparison. An
                // id that appears twice cannot locate a fact.
                if (waypoint is not null)
                {
                    return false;
                }
                matchingPlanLeg = candidateLeg;
                waypoint = candidateWaypoint;
            }
        }

        // A supplied leg sequence must agree with the leg that owns the waypoint. When it is
        // omitted, the owning leg is filled in.
        if (matchingPlanLeg is null ||
            (legSequence.HasValue && matchingPlanLeg.Sequence != legSequence.Value))
        {
            return false;
        }

        int waypointIndex = 0;
        // Finds the waypoint's index by reference within its leg; it was found in that same list
        // just above.
        while (!ReferenceEquals(matchingPlanLeg.Waypoints[waypointIndex], waypoint))
        {
            waypointIndex++;
        }

        resolvedLegSequence = matchingPlanLeg.Sequence;
        locationActiveTicks = GetWaypointActiveTicks(
            _legTimings.First(timing => timing.Leg.Sequence == matchingPlanLeg.Sequence),
            waypointIndex);
        return true;
    }

    private bool HasDuplicateFact(
        FlightOperationalFactKind kind,
        int? legSequence,
        string? waypointId)
    {
        var key = new OperationalFactKey(
            GetStartedFactKind(kind) ?? kind,
            legSequence,
            waypointId);
        if (!_operationalFactStates.TryGetValue(key, out FlightOperationalFactState? state))
        {
            return false;
        }
        // For kinds with no started counterpart, a repeat of the started fact is the duplicate.
        // For completing kinds, an existing completion is.
        return GetStartedFactKind(kind) is null
            ? state.StartedFact is not null
            : state.CompletedFact is not null;
    }

    private bool IsLegalFactOrder(
        FlightOperationalFactKind kind,
        int? legSequence,
        string? waypointId)
    {
        FlightOperationalFactKind? startedKind = GetStartedFactKind(kind);
        if (startedKind is null)
        {
            return true;
        }

        var key = new OperationalFactKey(startedKind.Value, legSequence, waypointId);
        // A completing fact needs its started fact present and not yet completed at the same leg
        // and waypoint.
        return _operationalFactStates.TryGetValue(key, out FlightOperationalFactState? state) &&
            state.StartedFact is not null &&
            state.CompletedFact is null;
    }

    private static FlightOperationalFactKind? GetStartedFactKind(FlightOperationalFactKind kind)
    {
        return FlightRouteContractValidation.GetStartedFactKind(kind);
    }

    /// <summary>
    /// Cancelled counts as terminal for progress but not as successful, which is why Cancel treats
    /// the two sets differently.
    /// </summary>
    private bool IsTerminalLifecycle =>
        _routeLifecycle == FlightRouteLifecycle.TerminalHandoff ||
        _routeLifecycle == FlightRouteLifecycle.Completed ||
        _routeLifecycle == FlightRouteLifecycle.Cancelled;

    private bool IsSuccessfulTerminal =>
        _routeLifecycle == FlightRouteLifecycle.TerminalHandoff ||
        _routeLifecycle == FlightRouteLifecycle.Completed;

    private void IncrementRuntimeVersion()
    {
        // Saturates at long.MaxValue instead of wrapping, so versions never decrease.
        if (_runtimeVersion < long.MaxValue)
        {
            _runtimeVersion++;
        }
    }

    private void AppendRouteEvent(
        FlightRouteEventKind kind,
        long occurredAtTicks,
        FlightPlanLeg? leg,
        string? waypointId = null,
        FlightPlanWaypointRole? waypointRole = null,
        FlightRouteTerminalReason terminalReason = FlightRouteTerminalReason.None,
        FlightRouteCancellationReason cancellationReason = FlightRouteCancellationReason.None,
        TimeSpan? activeElapsed = null)
    {
        // Unlike fact sequences, running out of event sequences throws. That can abort a caller
        // partway through a transition.
        if (_nextEventSequence == long.MaxValue)
        {
            throw new InvalidOperationException(
                "The coordinator route-event sequence reached its maximum value.");
        }

        long sequence = _nextEventSequence++;
        // The event records the current _activeElapsedTicks, which is why boundary processing
        // moves that field to each boundary before appending. Negative times are stored as 0.
        var routeEvent = new FlightRouteEvent(
            kind,
            Identity,
            sequence,
            runtimeVersion: _runtimeVersion,
            occurredAtTicks: Math.Max(0, occurredAtTicks),
            legSequence: leg?.Sequence,
            legId: leg?.Id,
            waypointId: waypointId,
            waypointRole: waypointRole,
            terminalReason: terminalReason,
            cancellationReason: cancellationReason,
            activeElapsed: new TimeSpan(_activeElapsedTicks));
        _eventVersion = sequence;
        // Any non-terminal event clears the predecessor, so only a terminal snapshot carries two
        // events.
        _terminalPredecessorEvent = kind == FlightRouteEventKind.RouteTerminalReached
            ? _lastRouteEvent
            : null;
        _lastRouteEvent = routeEvent;
        if (kind == FlightRouteEventKind.RouteCancelled)
        {
            MarkConversationFailed(FlightConversationFailureReason.RouteCancelled);
        }
    }

    private IReadOnlyList<FlightRouteEvent> CreateRetainedRouteEvents()
    {
        if (_lastRouteEvent is null)
        {
            return Array.Empty<FlightRouteEvent>();
        }

        // Snapshots carry either the newest event alone or, after a terminal, its predecessor
        // followed by RouteTerminalReached.
        return _terminalPredecessorEvent is not null &&
            _lastRouteEvent.Kind == FlightRouteEventKind.RouteTerminalReached
                ? new[] { _terminalPredecessorEvent, _lastRouteEvent }
                : new[] { _lastRouteEvent };
    }

    private IReadOnlyList<FlightOperationalFactState> CreateOperationalFactStates()
    {
        if (_operationalFactOrder.Count == 0)
        {
            return Array.Empty<FlightOperationalFactState>();
        }

        // States are copied into a new array in insertion order, so a published snapshot does not
        // share the coordinator's list.
        var states = new FlightOperationalFactState[_operationalFactOrder.Count];
        for (int index = 0; index < _operationalFactOrder.Count; index++)
        {
            states[index] = _operationalFactStates[_operationalFactOrder[index]];
        }
        return states;
    }

    private LegSelection CreateTerminalBoundarySelection()
    {
        LegTiming terminalTiming = _legTimings[_terminalBoundaryLegIndex];
        // After the terminal boundary the terminal leg is reported fully flown, with segment
        // progress fixed at 1.
        long legElapsedTicks = terminalTiming.DurationTicks ?? 0L;
        double? fraction = terminalTiming.DurationTicks is null ? null : 1d;
        // A null fraction correctly reports an unknown generated span instead of falsely pinning progress.
        return new LegSelection(terminalTiming, legElapsedTicks, fraction, segmentProgress: 1d);
    }

    private LegSelection SelectLeg(long activeElapsedTicks)
    {
        for (int index = 0; index < _legTimings.Length; index++)
        {
            LegTiming timing = _legTimings[index];
            // DurationTicks is 0 excludes legs of unknown duration. For example, with legs A
            // [0,0], B [0,0] and C [0,50 s] at elapsed 0, leg B is selected.
            if (timing.DurationTicks is 0 && timing.StartTicks == activeElapsedTicks)
            {
                // A run of instantaneous legs can share one instant. Select the last one so its
                // complete state is available to the immediate handoff.
                int instantaneousIndex = index;
                while (instantaneousIndex + 1 < _legTimings.Length &&
                       _legTimings[instantaneousIndex + 1].DurationTicks is 0 &&
                       _legTimings[instantaneousIndex + 1].StartTicks == activeElapsedTicks)
                {
                    instantaneousIndex++;
                }
                return CreateSelectionForTiming(
                    _legTimings[instantaneousIndex],
                    activeElapsedTicks);
            }
        }
        // With an unknown duration _plannedDurationTicks is 0, so unless a zero-duration leg
        // starts at 0 this returns the last leg.
        if (activeElapsedTicks >= _plannedDurationTicks)
        {
            return CreateSelectionForTiming(_legTimings[^1], activeElapsedTicks);
        }
        foreach (LegTiming timing in _legTimings)
        {
            // Leg intervals are half-open, so at exactly a leg's end the next leg covering that
            // instant is chosen.
            if (timing.DurationTicks is > 0 &&
                activeElapsedTicks >= timing.StartTicks &&
                activeElapsedTicks < timing.EndTicks)
            {
                return CreateSelectionForTiming(timing, activeElapsedTicks);
            }
        }

        return CreateSelectionForTiming(_legTimings[^1], activeElapsedTicks);
    }

    private FlightRouteSegmentSample? CreateSegmentSample(
        LegSelection selection,
        bool isAggregateDurationKnown,
        out FlightRouteSegmentResolution resolution)
    {
        FlightPlanLeg leg = selection.Timing.Leg;
        IReadOnlyList<FlightPlanWaypoint>? waypoints = leg.Waypoints;
        // Only enroute-phase legs of kind InterBodyTransit or Enroute can yield a moving body-line
        // sample. Any other leg falls back to a stationary anchor.
        bool isTransitLeg =
            leg.Phase == FlightPlanPhase.Enroute &&
            leg.Kind is FlightPlanLegKind.InterBodyTransit or FlightPlanLegKind.Enroute;
        bool segmentTimingAvailable = selection.Timing.SegmentStarts.Count > 0;
        NavigationBodyIdentity? fromBodyIdentity = null;
        NavigationBodyIdentity? toBodyIdentity = null;
        int? segmentIndex = null;
        double? localFraction = null;
        NavigationBodyIdentity aggregateFrom = default;
        NavigationBodyIdentity aggregateTo = default;
        // The aggregate pair comes from the first waypoint with a known pair and is reported even
        // when a stationary fallback is chosen.
        bool hasBodyPair = waypoints is not null &&
                           waypoints.Count >= 2 &&
                           TryResolveBodyPair(waypoints, out aggregateFrom, out aggregateTo);
        if (hasBodyPair)
        {
            fromBodyIdentity = aggregateFrom;
            toBodyIdentity = aggregateTo;
        }

        FlightRouteSegmentResolutionReason reason;
        FlightRouteSegmentSample? sample;
        // The first failing condition, tested in this order, becomes the recorded resolution
        // reason.
        if (!isAggregateDurationKnown)
        {
            reason = FlightRouteSegmentResolutionReason.AggregateDurationUnknown;
        }
        else if (!isTransitLeg)
        {
            reason = FlightRouteSegmentResolutionReason.NonTransitLeg;
        }
        else if (waypoints is null || waypoints.Count < 2)
        {
            reason = FlightRouteSegmentResolutionReason.InsufficientWaypoints;
        }
        else if (!hasBodyPair)
        {
            reason = FlightRouteSegmentResolutionReason.MissingBodyPair;
        }
        else if (!TrySelectSegment(
                     selection.Timing,
                     selection.SegmentProgress ?? 0,
                     out int selectedSegmentIndex,
                     out double selectedLocalFraction))
        {
            reason = FlightRouteSegmentResolutionReason.SegmentTimingUnavailable;
        }
        else
        {
            segmentIndex = selectedSegmentIndex;
            localFraction = selectedLocalFraction;
            FlightPlanWaypoint fromWaypoint = waypoints[selectedSegmentIndex];
            FlightPlanWaypoint toWaypoint = waypoints[selectedSegmentIndex + 1];
            if (fromWaypoint is null || toWaypoint is null)
            {
                reason = FlightRouteSegmentResolutionReason.SegmentEndpointsUnavailable;
            }
            else if (!TryResolveBodyPair(waypoints, selectedSegmentIndex, out NavigationBodyIdentity localFrom, out NavigationBodyIdentity localTo))
            {
                fromBodyIdentity = null;
                toBodyIdentity = null;
                reason = FlightRouteSegmentResolutionReason.MissingBodyPair;
            }
            else
            {
                fromBodyIdentity = localFrom;
                toBodyIdentity = localTo;
                if (!fromWaypoint.HasAuthoritativePosition || !toWaypoint.HasAuthoritativePosition)
                {
                    reason = FlightRouteSegmentResolutionReason.IncompleteGeometry;
                }
                else
                {
                    bool haveMapFractions = TryGetRouteFractions(
                        waypoints,
                        selectedSegmentIndex,
                        out double startFraction,
                        out double endFraction);
                    // The sample is marked approximate for approximate legs, for evenly spaced
                    // fractions, and for segment timing not based on physical lengths.
                    bool usesApproximateEndpoints =
                        selection.Timing.Leg.IsApproximate ||
                        !haveMapFractions ||
                        !selection.Timing.UsesPhysicalLengths;
                    sample = FlightRouteSegmentSample.CreateBodyLine(
                        Identity,
                        leg.Sequence,
                        leg.Id,
                        selectedSegmentIndex,
                        leg.Id + ":" + fromWaypoint.Id + "->" + toWaypoint.Id,
                        fromWaypoint.Id,
                        fromWaypoint.Role,
                        toWaypoint.Id,
                        toWaypoint.Role,
                        localFrom,
                        localTo,
                        startFraction,
                        endFraction,
                        selectedLocalFraction,
                        usesApproximateEndpoints);
                    resolution = BuildSegmentResolution(
                        leg,
                        FlightRouteSegmentResolutionReason.BodyLineTransit,
                        isAggregateDurationKnown,
                        selection.Fraction,
                        segmentTimingAvailable,
                        selection.Timing.UsesPhysicalLengths,
                        segmentIndex,
                        localFraction,
                        fromBodyIdentity,
                        toBodyIdentity,
                        sample);
                    return sample;
                }
            }
        }

        // Only IncompleteGeometry allows the geometry fallback, which may choose a waypoint
        // without a known anchor body.
        sample = CreateStationarySample(
            selection,
            isAggregateDurationKnown,
            allowGeometryFallback: reason == FlightRouteSegmentResolutionReason.IncompleteGeometry);
        resolution = BuildSegmentResolution(
            leg,
            reason,
            isAggregateDurationKnown,
            selection.Fraction,
            segmentTimingAvailable,
            selection.Timing.UsesPhysicalLengths,
            segmentIndex,
            localFraction,
            fromBodyIdentity,
            toBodyIdentity,
            sample);
        return sample;
    }

    private FlightRouteSegmentResolution BuildSegmentResolution(
        FlightPlanLeg leg,
        FlightRouteSegmentResolutionReason reason,
        bool isAggregateDurationKnown,
        double? selectionFraction,
        bool segmentTimingAvailable,
        bool usesPhysicalLengths,
        int? segmentIndex,
        double? localFraction,
        NavigationBodyIdentity? fromBodyIdentity,
        NavigationBodyIdentity? toBodyIdentity,
        FlightRouteSegmentSample? sample)
    {
        return new FlightRouteSegmentResolution(
            Identity,
            FlightPlan.RouteFamily,
            reason,
            sample?.Kind,
            leg.Sequence,
            leg.Id,
            leg.Kind,
            leg.Phase,
            isAggregateDurationKnown,
            leg.PlannedDuration,
            selectionFraction,
            leg.Waypoints,
            fromBodyIdentity,
            toBodyIdentity,
            segmentTimingAvailable,
            usesPhysicalLengths,
            segmentIndex,
            localFraction,
            sample?.AnchorWaypointId,
            sample?.AnchorWaypointRole,
            sample?.AnchorBodyIdentity);
    }

    private FlightRouteSegmentSample? CreateStationarySample(
        LegSelection selection,
        bool isAggregateDurationKnown,
        bool allowGeometryFallback)
    {
        FlightPlanLeg leg = selection.Timing.Leg;
        FlightPlanWaypoint? anchorWaypoint = SelectStationaryAnchor(
            leg,
            isAggregateDurationKnown,
            selection.Fraction,
            allowGeometryFallback);
        // A null sample here is what ProcessUnknownInitialBoundaries treats as a missing safe
        // anchor.
        if (anchorWaypoint is null)
        {
            return null;
        }

        return FlightRouteSegmentSample.CreateStationary(
            Identity,
            leg.Sequence,
            leg.Id,
            anchorWaypoint.Id,
            anchorWaypoint.Role,
            anchorWaypoint.AnchorBodyIdentity,
            isApproximate: true);
    }

    private static FlightPlanWaypoint? SelectStationaryAnchor(
        FlightPlanLeg leg,
        bool isAggregateDurationKnown,
        double? legFraction,
        bool allowGeometryFallback = false)
    {
        IReadOnlyList<FlightPlanWaypoint> waypoints = leg.Waypoints;
        if (waypoints is null || waypoints.Count == 0)
        {
            return null;
        }

        // Arrival legs anchor to their SystemArrival waypoint when one exists, before any
        // anchor-body search.
        if (leg.Phase == FlightPlanPhase.Arrival || leg.Kind == FlightPlanLegKind.SystemArrival)
        {
            FlightPlanWaypoint? arrivalWaypoint = waypoints.FirstOrDefault(
                waypoint => waypoint?.Role == FlightPlanWaypointRole.SystemArrival);
            if (arrivalWaypoint is not null)
            {
                return arrivalWaypoint;
            }
        }

        (FlightPlanWaypoint waypoint, int index)[] anchorCandidates = waypoints
            .Select((waypoint, index) => (waypoint, index))
            .Where(candidate => candidate.waypoint?.AnchorBodyIdentity?.IsKnown == true)
            .ToArray();
        if (anchorCandidates.Length == 0)
        {
            if (!allowGeometryFallback)
            {
                return null;
            }
            if (!isAggregateDurationKnown ||
                leg.PlannedDuration is not { } planned ||
                planned <= TimeSpan.Zero ||
                legFraction is null)
            {
                return waypoints[0];
            }

            // Rounds away from zero. For example, fraction 0.625 over 5 waypoints gives 2.5, which
            // selects index 3.
            int fallbackIndex = (int)Math.Round(
                ClampFraction(legFraction.Value) * (waypoints.Count - 1),
                MidpointRounding.AwayFromZero);
            return waypoints[Math.Min(fallbackIndex, waypoints.Count - 1)];
        }

        // Without a usable leg fraction, the first waypoint with a known anchor body is used.
        if (!isAggregateDurationKnown ||
            leg.PlannedDuration is not { } plannedDuration ||
            plannedDuration <= TimeSpan.Zero ||
            legFraction is null)
        {
            return anchorCandidates[0].waypoint;
        }

        // Picks the candidate nearest the fraction's position, with ties going to the lower index.
        // For example, fraction 0.6 over 5 waypoints targets 2.4, so candidates 1 and 4 give index
        // 1.
        double targetIndex = legFraction.Value * (waypoints.Count - 1);
        return anchorCandidates
            .OrderBy(candidate => Math.Abs(candidate.index - targetIndex))
            .ThenBy(candidate => candidate.index)
            .Select(candidate => candidate.waypoint)
            .FirstOrDefault();
    }

    private static bool TrySelectSegment(
        LegTiming timing,
        double legFraction,
        out int segmentIndex,
        out double localFraction)
    {
        segmentIndex = 0;
        localFraction = 0;
        // A leg without segments, or of unknown length, has no segment to select.
        if (timing.SegmentStarts.Count == 0)
        {
            return false;
        }

        if (timing.DurationTicks is null)
        {
            return false;
        }

        // Zero-duration legs use the timing's own zero-duration choice, since a fraction of such a
        // leg carries no position.
        if (timing.DurationTicks.Value == 0)
        {
            return timing.SegmentTiming.TrySelectZeroDuration(out segmentIndex, out localFraction);
        }

        return timing.SegmentTiming.TrySelect(legFraction, out segmentIndex, out localFraction);
    }

    private static LegTiming[] BuildLegTimings(FlightPlan plan)
    {
        IReadOnlyList<FlightPlanLeg> legs = plan.Legs!;
        long[][]? mappedWaypointTicks = CreateMappedWaypointTicks(plan);
        bool usesFullRouteMapping = mappedWaypointTicks is not null;
        var timings = new LegTiming[legs.Count];
        long cursor = 0;
        for (int index = 0; index < legs.Count; index++)
        {
            FlightPlanLeg leg = legs[index] ?? throw new ArgumentException(
                "A flight-plan leg cannot be null.",
                nameof(plan));
            // The mapping is all-or-nothing, so either every leg uses mapped waypoint instants or
            // none does.
            long[]? waypointTicks = usesFullRouteMapping ? mappedWaypointTicks![index] : null;
            long startTicks;
            long endTicks;
            long? durationTicks;
            if (waypointTicks is not null)
            {
                startTicks = waypointTicks[0];
                endTicks = waypointTicks[^1];
                // Mapped legs span from their first to their last waypoint instant, and the cursor
                // follows the last one.
                durationTicks = Math.Max(0, SaturatingDifference(endTicks, startTicks));
                cursor = endTicks;
            }
            else
            {
                // Unmapped legs are laid end to end from the cursor. A leg of unknown duration has
                // zero width and does not move the cursor, so the next leg starts at the same
                // instant.
                startTicks = cursor;
                durationTicks = leg.PlannedDuration?.Ticks;
                endTicks = durationTicks is null ? startTicks : SaturatingAdd(startTicks, durationTicks.Value);
                if (durationTicks is not null)
                {
                    cursor = endTicks;
                }
            }

            double? routeDistanceStartProgress = null;
            double? routeDistanceEndProgress = null;
            // Route-distance progress is stored only for mapped plans. CreateSelectionForTiming
            // needs both ends to rescale progress.
            if (usesFullRouteMapping &&
                plan.TryGetWaypointRouteDistanceProgress(leg.Sequence, 0, out double startProgress) &&
                plan.TryGetWaypointRouteDistanceProgress(
                    leg.Sequence,
                    leg.Waypoints.Count - 1,
                    out double endProgress))
            {
                routeDistanceStartProgress = startProgress;
                routeDistanceEndProgress = endProgress;
            }

            timings[index] = new LegTiming(
                leg,
                startTicks,
                endTicks,
                durationTicks,
                BuildSegmentTiming(leg),
                waypointTicks,
                routeDistanceStartProgress,
                routeDistanceEndProgress);
        }
        return timings;
    }

    private static long[][]? CreateMappedWaypointTicks(FlightPlan plan)
    {
        // A null result makes BuildLegTimings fall back to per-leg planned durations.
        if (!plan.PlannedDuration.HasValue)
        {
            return null;
        }

        var mapped = new long[plan.Legs!.Count][];
        long previousTicks = 0L;
        for (int legIndex = 0; legIndex < plan.Legs.Count; legIndex++)
        {
            FlightPlanLeg? leg = plan.Legs[legIndex];
            // Any null or waypoint-less leg, missing progress, failed estimate, backwards instant
            // or instant past the planned duration abandons the whole mapping.
            if (leg is null || leg.Waypoints.Count == 0)
            {
                return null;
            }

            var values = new long[leg.Waypoints.Count];
            for (int waypointIndex = 0; waypointIndex < leg.Waypoints.Count; waypointIndex++)
            {
                if (!plan.TryGetWaypointRouteDistanceProgress(
                        leg.Sequence,
                        waypointIndex,
                        out double progress))
                {
                    return null;
                }

                TimeSpan? routeTime = FlightProgressEstimator.EstimateElapsedForDistanceProgress(
                    progress,
                    plan.PlannedDuration);
                if (routeTime is null ||
                    routeTime.Value.Ticks < previousTicks ||
                    routeTime.Value > plan.PlannedDuration.Value)
                {
                    return null;
                }

                values[waypointIndex] = routeTime.Value.Ticks;
                // previousTicks carries across legs, so waypoint instants must be non-decreasing
                // over the entire route, not only within one leg.
                previousTicks = routeTime.Value.Ticks;
            }
            mapped[legIndex] = values;
        }
        return mapped;
    }

    private static SegmentTiming BuildSegmentTiming(FlightPlanLeg leg)
    {
        return new SegmentTiming(FlightRouteSegmentTiming.Create(leg));
    }

    private static bool TryResolveBodyPair(
        IReadOnlyList<FlightPlanWaypoint> waypoints,
        out NavigationBodyIdentity fromBodyIdentity,
        out NavigationBodyIdentity toBodyIdentity)
    {
        fromBodyIdentity = default;
        toBodyIdentity = default;

        // Scan forward until the first waypoint with a known body pair supplies the sample key.
        foreach (FlightPlanWaypoint waypoint in waypoints)
        {
            if (TryGetBodyPair(waypoint, out fromBodyIdentity, out toBodyIdentity))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryResolveBodyPair(
        IReadOnlyList<FlightPlanWaypoint> waypoints,
        int segmentIndex,
        out NavigationBodyIdentity fromBodyIdentity,
        out NavigationBodyIdentity toBodyIdentity)
    {
        fromBodyIdentity = default;
        toBodyIdentity = default;

        // The segment's end waypoint is tried before its start waypoint, then the first pair found
        // on the whole leg.
        if (segmentIndex >= 0 && segmentIndex + 1 < waypoints.Count &&
            (TryGetBodyPair(waypoints[segmentIndex + 1], out fromBodyIdentity, out toBodyIdentity) ||
             TryGetBodyPair(waypoints[segmentIndex], out fromBodyIdentity, out toBodyIdentity)))
        {
            return true;
        }

        return TryResolveBodyPair(waypoints, out fromBodyIdentity, out toBodyIdentity);
    }

    private static bool TryGetBodyPair(
        FlightPlanWaypoint waypoint,
        out NavigationBodyIdentity fromBodyIdentity,
        out NavigationBodyIdentity toBodyIdentity)
    {
        fromBodyIdentity = default;
        toBodyIdentity = default;

        // Both identities must be present and known. A null waypoint yields no pair.
        if (waypoint?.FromBodyIdentity is { } from &&
            waypoint.ToBodyIdentity is { } to &&
            from.IsKnown &&
            to.IsKnown)
        {
            fromBodyIdentity = from;
            toBodyIdentity = to;
            return true;
        }
        return false;
    }

    private static bool TryGetRouteFractions(
        IReadOnlyList<FlightPlanWaypoint> waypoints,
        int segmentIndex,
        out double startFraction,
        out double endFraction)
    {
        bool hasNativeAnchors = true;
        double previousFraction = 0d;
        for (int index = 0; index < waypoints.Count; index++)
        {
            FlightPlanWaypoint waypoint = waypoints[index];
            // Native fractions count only when every waypoint has a finite, non-decreasing,
            // non-negative RouteFraction.
            if (waypoint is null ||
                waypoint.RouteFraction is not double routeFraction ||
                !double.IsFinite(routeFraction) ||
                routeFraction < previousFraction)
            {
                hasNativeAnchors = false;
                break;
            }
            previousFraction = routeFraction;
        }

        if (hasNativeAnchors)
        {
            startFraction = waypoints[segmentIndex].RouteFraction!.Value;
            endFraction = waypoints[segmentIndex + 1].RouteFraction!.Value;
            return true;
        }

        // Fallback spacing is even. For example, segment 1 of 4 waypoints spans 1/3 to 2/3, and
        // returning false marks the sample approximate.
        int lastSegmentIndex = waypoints.Count - 1;
        startFraction = segmentIndex / (double)lastSegmentIndex;
        endFraction = (segmentIndex + 1) / (double)lastSegmentIndex;
        return false;
    }

    private static FlightPhase ToFlightPhase(FlightPlanPhase phase)
    {
        // Plan phases map one-to-one onto flight phases. Any other value throws
        // ArgumentOutOfRangeException.
        return phase switch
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

    private static long StopwatchTicksToTimeSpanTicks(long stopwatchTicks)
    {
        if (stopwatchTicks <= 0)
        {
            return 0;
        }

        long frequency = Stopwatch.Frequency;
        if (frequency <= 0)
        {
            return TimeSpan.MaxValue.Ticks;
        }

        // For example, at Frequency 3,000,000 a value of 4,500,000 gives 1 whole second plus
        // 1,500,000 × 10,000,000 / 3,000,000 = 5,000,000, for a total of 15,000,000 TimeSpan
        // ticks.
        long wholeSeconds = stopwatchTicks / frequency;
        long remainder = stopwatchTicks % frequency;

        // Deliberately exact integer arithmetic: this eliminates consecutive-difference drift.
        long tenMillion = 10_000_000L;
        if (wholeSeconds > TimeSpan.MaxValue.Ticks / tenMillion)
        {
            return TimeSpan.MaxValue.Ticks;
        }

        long wholeTicks = wholeSeconds * tenMillion;
        long remainderTicks = (remainder * tenMillion) / frequency;
        return SaturatingAdd(wholeTicks, remainderTicks);
    }

    private static long ClampMonotonic(long requestedTicks, long floorTicks)
    {
        // Negative requests become 0 before the floor applies, so the result is never below
        // floorTicks.
        long requested = requestedTicks < 0 ? 0L : requestedTicks;
        return requested >= floorTicks ? requested : floorTicks;
    }

    private static long SaturatingDifference(long laterTicks, long earlierTicks)
    {
        // Never negative: a later value that is not greater yields 0. A difference that would
        // overflow saturates at long.MaxValue.
        if (laterTicks <= earlierTicks)
        {
            return 0L;
        }

        if (earlierTicks < 0 && laterTicks > long.MaxValue + earlierTicks)
        {
            return long.MaxValue;
        }

        return laterTicks - earlierTicks;
    }

    private static long SaturatingAdd(long leftTicks, long rightTicks)
    {
        // A non-positive right operand returns the left one unchanged, so this only ever adds.
        // Overflow saturates at long.MaxValue.
        if (rightTicks <= 0)
        {
            return leftTicks;
        }

        if (leftTicks >= long.MaxValue - rightTicks)
        {
            return long.MaxValue;
        }

        return leftTicks + rightTicks;
    }

    private static double ClampFraction(double value)
    {
        // NaN, infinities and non-positive values all become 0, and values of 1 or more become 1.
        if (!double.IsFinite(value) || value <= 0d)
        {
            return 0d;
        }

        return value >= 1d ? 1d : value;
    }
}
