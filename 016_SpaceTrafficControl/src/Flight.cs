/*
 * Models one simulated traffic flight from creation through retirement. The creation paths run in
 * a fixed order: construct, Initialize (call sign and pilot voice), SelectRouteInputs (departure
 * and destination), build a plan from matching scripts, then TryActivateResolvedScenario, which
 * creates the route coordinator, timeline runtime, flavor sidecar and goodbye retention exactly
 * once. After activation, the TrafficManager drives the flight through the *FromAuthority methods
 * and polls PrepareTimelineScheduling on each tick. Cancellation requests go back through the
 * manager, and every deactivation path ends in DeactivateFromAuthority, which clears local speech
 * and mike state.
 */
using EDDBInfo.Models.Spansh;
using SpaceTrafficControl.AudioFilters;
using System.Diagnostics;

namespace SpaceTrafficControl;

/// <summary>
/// Holds one flight's identity, voice, route coordinator and script timeline state. Dispose
/// releases only the pilot actor.
/// </summary>
public class Flight : IDisposable
{
    /// <summary>
    /// Shared by every Flight and incremented atomically in CreateFlightInstanceId, so the first
    /// generated id is "flight:1" and ids do not repeat within a process run.
    /// </summary>
    private static long nextFlightInstanceNumber;

    // Grace period after a terminal or cancelled route event before a
    // finished timeline is dropped.
    private static readonly long TerminalSpeechGracePeriodTicks =
        Stopwatch.Frequency * 60;
    /// <summary>
    /// Per-flight counter for speech diagnostic ids, producing values such as "flight:3:speech:1",
    /// "flight:3:speech:2".
    /// </summary>
    private long nextSpeechDiagnosticNumber;
    /// <summary>
    /// Never null after construction, because the constructor throws on a null manager.
    /// </summary>
    protected readonly TrafficManager trafficManager;
    /// <summary>
    /// Assigned only by TryActivateResolvedScenario. Before then, the timeline-derived properties
    /// below return null and TimelineRuntimeState reports Cancelled.
    /// </summary>
    private ScriptTimelineRuntime? timelineRuntime;
    /// <summary>
    /// Last route sample time recorded by AdvanceRoute or by a mid-pass activation. Cancellation
    /// and the terminal grace check prefer it over the snapshot's own capture time.
    /// </summary>
    private long? lastRouteSampleTicks;
    /// <summary>
    /// Records whether the route coordinator accepted a conversation start for the current entry.
    /// Handoff uses it to decide whether to complete or fail the conversation, and it is reset
    /// after each handoff, failure and deactivation.
    /// </summary>
    private bool conversationStartedForActiveEntry;
    /// <summary>
    /// Raw activity flag. IsActive layers the terminal-route and goodbye-retention rules on top of
    /// it.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Seeded from the plan's deterministic seed at activation. Until then, placeholder picks fall
    /// back to Random.
    /// </summary>
    private Random? scriptResolutionRandom;
    private FlavorSidecar? flavorSidecar;
    /// <summary>
    /// Optional flavor speech task. It is polled for completion in ObserveFlavorDelivery and never
    /// awaited.
    /// </summary>
    private Task<SpeechDeliveryResult>? flavorDeliveryTask;
    private GoodbyeRetention? goodbyeRetention;
    /// <summary>
    /// Optional goodbye speech task, polled the same way by ObserveGoodbyeDelivery.
    /// </summary>
    private Task<SpeechDeliveryResult>? goodbyeDeliveryTask;
    /// <summary>
    /// Snapshot frozen when goodbye retention begins, so the retained flight keeps presenting its
    /// final route state.
    /// </summary>
    private FlightRuntimeSnapshot? retainedPresentationSnapshot;
    private readonly System.Globalization.CultureInfo language;
    /// <summary>
    /// Non-null only on the recurring path. When present, its values take precedence over the live
    /// TrafficManager values in every stage.
    /// </summary>
    private readonly RecurringFlightCreationRequest? creationRequest;
    /// <summary>
    /// Guards Dispose so the pilot is disposed at most once.
    /// </summary>
    private bool disposedValue;

    /// <summary>
    /// Assigned by Initialize. It reads as null until Initialize succeeds.
    /// </summary>
    public Actor Pilot { get; set; } = null!;
    public CallSign CallSign { get; set; } = null!;
    /// <summary>
    /// The departure and destination stations are assigned by SelectRouteInputs and read as null
    /// before it succeeds.
    /// </summary>
    public StationTraffic DepartureStation { get; set; } = null!;
    public StationTraffic DestinationStation { get; set; } = null!;
    /// <summary>
    /// Set only by a successful TryActivateResolvedScenario. SelectRouteInputs clears it again.
    /// </summary>
    public FlightPlan? FlightPlan { get; protected set; }
    public ResolvedScriptScenario? ResolvedScenario { get; private set; }
    public ScriptTimeline? Timeline { get; private set; }
    // Exact ordered identity of the active timeline step, separate from the
    // cue id used by speech diagnostics.
    internal ScriptTimelineEntry? CurrentTimelineEntry => timelineRuntime?.ActiveEntry;

    /// <summary>
    /// The runtime's expected step correlation id. Required mike requests and authority commands
    /// must carry this exact value.
    /// </summary>
    internal string? CurrentTimelineCueId =>
        timelineRuntime?.ExpectedStepCorrelationId;

    internal string? CurrentTimelineStepId => CurrentTimelineEntry?.StepId;

    internal int? CurrentTimelineStepOrder => CurrentTimelineEntry?.Order;

    /// <summary>
    /// Barrier identity for required speech only. For cue "c", step "s" and order 4 it yields
    /// "speech-barrier:c:s:4", with the order formatted in the invariant culture so every locale
    /// produces the same text.
    /// </summary>
    internal string? CurrentTimelineBarrierId
    {
        get
        {
            // Flavor scripts, non-speech entries and a missing active entry have no barrier.
            if (!IsCurrentRequiredSpeechEntry ||
                CurrentTimelineStepOrder is not int stepOrder)
            {
                return null;
            }

            return string.Concat(
                "speech-barrier:",
                CurrentTimelineCueId,
                ":",
                CurrentTimelineStepId,
                ":",
                stepOrder.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Appends ":release" to the barrier id, for example "speech-barrier:c:s:4:release", and is
    /// null whenever the id is null.
    /// </summary>
    internal string? CurrentTimelineBarrierToken
    {
        get
        {
            var identity = CurrentTimelineBarrierId;
            return identity == null ? null : $"{identity}:release";
        }
    }

    /// <summary>
    /// Required speech is a SpeechDelivery entry in a flight whose selected script is absent or not
    /// Flavor. A null script category is compared as the enum's default value.
    /// </summary>
    private bool IsCurrentRequiredSpeechEntry =>
        CurrentTimelineEntry?.CompletionMode ==
            ScriptTimelineCompletionMode.SpeechDelivery &&
        (SelectedScript is not { } script ||
         script.Category.GetValueOrDefault() != ScriptCategory.Flavor);

    internal string? CurrentTimelineRequestCorrelationId =>
        timelineRuntime?.ActiveRequestCorrelationId;

    internal bool CurrentTimelineConversationStarted =>
        conversationStartedForActiveEntry;

    /// <summary>
    /// True only while an entry is active and the runtime has not reached Completed, Failed or
    /// Cancelled.
    /// </summary>
    internal bool IsConversationActive =>
        timelineRuntime?.ActiveEntry != null &&
        timelineRuntime.State is not (
            ScriptTimelineRuntimeState.Completed or
            ScriptTimelineRuntimeState.Failed or
            ScriptTimelineRuntimeState.Cancelled);

    /// <summary>
    /// An unactivated flight reports Cancelled, so callers see it as ended rather than pending.
    /// </summary>
    internal ScriptTimelineRuntimeState TimelineRuntimeState =>
        timelineRuntime?.State ?? ScriptTimelineRuntimeState.Cancelled;

    public BoundFlightScenario? BoundScenario { get; private set; }

    // Canonical runtime state remains publishable after the timeline has
    // retired, so handoff never discards the flight's route anchor or timing.
    public FlightRouteCoordinator? RouteCoordinator { get; private set; }

    /// <summary>
    /// RuntimeSnapshot and CurrentSnapshot both read the coordinator's latest snapshot, which stays
    /// readable after deactivation because the coordinator is kept.
    /// </summary>
    public FlightRuntimeSnapshot? CurrentSnapshot => RouteCoordinator?.CurrentSnapshot;
    public FlightRuntimeSnapshot? RuntimeSnapshot => CurrentSnapshot;
    /// <summary>
    /// The goodbye accessors report inactive or null values when no retention object exists, as is
    /// the case before activation.
    /// </summary>
    internal bool IsPresentationRetained => goodbyeRetention?.IsPresentationRetained == true;
    internal GoodbyeRetentionState GoodbyeRetentionState =>
        goodbyeRetention?.State ?? GoodbyeRetentionState.Inactive;
    internal long? GoodbyeNormalRetentionDeadlineTicks =>
        goodbyeRetention?.NormalRetentionDeadlineTicks;
    internal long? GoodbyePostSpeechRetentionDeadlineTicks =>
        goodbyeRetention?.PostSpeechRetentionDeadlineTicks;
    internal FlightRuntimeSnapshot? RetainedPresentationSnapshot =>
        retainedPresentationSnapshot;

    /// <summary>
    /// Uses Interlocked so flights created concurrently receive distinct numbers. Recurring
    /// requests can supply their own id instead.
    /// </summary>
    internal static string CreateFlightInstanceId()
    {
        return "flight:" + Interlocked.Increment(ref nextFlightInstanceNumber).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string FlightInstanceId { get; }
    /// <summary>
    /// Null until a timeline runtime exists.
    /// </summary>
    internal PlanScenarioIdentity? CurrentPlanScenarioIdentity =>
        timelineRuntime?.Timeline.Identity;
    /// <summary>
    /// Falls back from the running timeline's identity to the plan and then to the route snapshot,
    /// so an id is still available after the timeline stops.
    /// </summary>
    internal string? CurrentPlanId =>
        CurrentPlanScenarioIdentity?.PlanId ??
        FlightPlan?.PlanId ??
        RouteCoordinator?.CurrentSnapshot?.PlanId;
    /// <summary>
    /// Resolves the scenario signature through the same fallback chain as CurrentPlanId.
    /// </summary>
    internal string? CurrentScenarioSignature =>
        CurrentPlanScenarioIdentity?.ScenarioSignature ??
        ResolvedScenario?.ScenarioSignature ??
        RouteCoordinator?.CurrentSnapshot?.ScenarioSignature;

    /// <summary>
    /// Rejects results for an inactive flight as well as results the runtime does not recognise as
    /// its own delivery.
    /// </summary>
    internal bool IsCurrentSpeechResult(SpeechDeliveryResult result) =>
        IsActive && timelineRuntime?.MatchesSpeechDelivery(result) == true;

    /// <summary>
    /// A request belongs to this flight only if the flight instance id, plan id and scenario
    /// signature all match ordinally and the flight is active with a running timeline.
    /// </summary>
    internal bool IsCurrentMikeRequest(FlightMikeRequest request)
    {
        var identity = CurrentPlanScenarioIdentity;
        if (request == null ||
            !IsActive ||
            identity == null ||
            !string.Equals(request.FlightInstanceId, FlightInstanceId, StringComparison.Ordinal) ||
            !string.Equals(request.PlanId, identity.PlanId, StringComparison.Ordinal) ||
            !string.Equals(request.ScenarioSignature, identity.ScenarioSignature, StringComparison.Ordinal))
        {
            return false;
        }

        // Optional requests belong to the flavor sidecar or to goodbye retention, and either one
        // may claim it.
        if (!request.IsRequired)
        {
            return flavorSidecar?.IsCurrentRequest(request) == true ||
                goodbyeRetention?.IsCurrentRequest(request) == true;
        }

        // Required requests must match the current cue, step id and step order. The request
        // correlation id is compared only when the runtime has recorded one.
        return string.Equals(request.StepCorrelationId, CurrentTimelineCueId, StringComparison.Ordinal) &&
            string.Equals(request.StepId, CurrentTimelineStepId, StringComparison.Ordinal) &&
            request.StepOrder == CurrentTimelineStepOrder &&
            (string.IsNullOrWhiteSpace(CurrentTimelineRequestCorrelationId) ||
             string.Equals(request.RequestCorrelationId, CurrentTimelineRequestCorrelationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Diagnostic ids are scoped by the flight instance id, so counters from different flights
    /// cannot collide.
    /// </summary>
    internal string CreateSpeechDiagnosticCorrelationId()
    {
        return FlightInstanceId + ":speech:" + Interlocked.Increment(ref nextSpeechDiagnosticNumber).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public StarSystem? CurrentSystem { get; set; }

    // Runtime validity is an Active Live Traffic tenure, not Flight ownership in a live collection.
    public bool IsActive
    {
        // Evaluated in order: a cleared flag returns false; a missing or non-terminal route
        // returns true; a terminal route with no active entry depends on goodbye retention;
        // otherwise DropExpiredTerminalSpeech decides. That last call can deactivate the flight,
        // so reading this property may have a side effect.
        get
        {
            if (!isActive)
            {
                return false;
            }

            var runtime = RouteCoordinator?.CurrentSnapshot;
            if (runtime == null || !runtime.IsRouteTerminal)
            {
                return true;
            }

            if (timelineRuntime?.ActiveEntry == null)
            {
                return IsPresentationRetained;
            }

            // Bound a completed final pass until required handoff has been processed.
            return !DropExpiredTerminalSpeech(runtime);
        }
        // Writes only the raw flag and bypasses the cleanup that DeactivateFromAuthority performs.
        internal set { isActive = value; }
    }

    // Provider-local cleanup must invalidate activity even after a route terminal anchor was committed.
    internal bool IsActiveState => isActive;

    /// <summary>
    /// Chooses between local and authority deactivation. An already terminal or cancelled route, or
    /// a flight without a coordinator, plan id or signature, is deactivated locally. Otherwise the
    /// manager is asked to cancel with TrafficDeactivated.
    /// </summary>
    internal void Deactivate()
    {
        if (RouteCoordinator?.CurrentSnapshot?.RouteLifecycle is
            FlightRouteLifecycle.Terminal or FlightRouteLifecycle.Cancelled)
        {
            DeactivateFromAuthority();
            return;
        }

        if (RouteCoordinator == null ||
            string.IsNullOrWhiteSpace(CurrentPlanId) ||
            string.IsNullOrWhiteSpace(CurrentScenarioSignature))
        {
            DeactivateFromAuthority();
            return;
        }

        // The cancellation time falls back from the last sample to the snapshot's capture time and
        // then to 0.
        var completion = trafficManager.RequestFlightCancellation(
            this,
            FlightRouteCancellationReason.TrafficDeactivated,
            lastRouteSampleTicks ?? RouteCoordinator.CurrentSnapshot?.CapturedAtTicks ?? 0);
        // A Deferred or IgnoredStale answer leaves the flight active, so the authority can settle
        // it later or the request is treated as outdated.
        if (completion.State != RouteAuthorityCommandCompletionState.Deferred &&
            completion.State != RouteAuthorityCommandCompletionState.IgnoredStale)
        {
            DeactivateFromAuthority();
        }
    }

    /// <summary>
    /// Order matters. The retained goodbye request is cancelled first so its mike request id can
    /// still be read, then the timeline is cancelled, the conversation flag is cleared, every mike
    /// request for this flight is removed, and the raw flag drops last.
    /// </summary>
    internal void DeactivateFromAuthority()
    {
        var retainedRequestCorrelationId = goodbyeRetention?.Cancel();
        if (!string.IsNullOrWhiteSpace(retainedRequestCorrelationId))
        {
            trafficManager?.CancelMikeRequest(retainedRequestCorrelationId);
        }

        timelineRuntime?.Cancel();
        conversationStartedForActiveEntry = false;
        trafficManager?.RemoveFlightMikeRequests(FlightInstanceId);
        isActive = false;
    }

    /// <summary>
    /// Validates before acting: ticks must be non-negative, and the reason must be a defined,
    /// non-None value, which rejects integers cast into the enum. It then follows the same
    /// authority routing as Deactivate, using the caller's reason and time.
    /// </summary>
    internal void CancelForLifecycle(FlightRouteCancellationReason reason, long ticks)
    {
        if (ticks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }

        if (!Enum.IsDefined(typeof(FlightRouteCancellationReason), reason) ||
            reason == FlightRouteCancellationReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (RouteCoordinator == null ||
            string.IsNullOrWhiteSpace(CurrentPlanId) ||
            string.IsNullOrWhiteSpace(CurrentScenarioSignature))
        {
            DeactivateFromAuthority();
            return;
        }

        var completion = trafficManager.RequestFlightCancellation(this, reason, ticks);
        if (completion.State != RouteAuthorityCommandCompletionState.Deferred &&
            completion.State != RouteAuthorityCommandCompletionState.IgnoredStale)
        {
            DeactivateFromAuthority();
        }
    }

    /// <summary>
    /// Used when the caller already acts as the route authority. After the same validation, the
    /// coordinator cancels directly and local deactivation follows whether or not TryCancel
    /// succeeds.
    /// </summary>
    internal void CancelForLifecycleFromAuthority(FlightRouteCancellationReason reason, long ticks)
    {
        if (ticks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }

        if (!Enum.IsDefined(typeof(FlightRouteCancellationReason), reason) ||
            reason == FlightRouteCancellationReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        RouteCoordinator?.TryCancel(reason, ticks);
        DeactivateFromAuthority();
    }

    /// <summary>
    /// Looks at the latest RouteTerminalReached or RouteCancelled event. For example, with a grace
    /// of 600,000,000 ticks, an event at 1,000 and a current time of 600,001,001, the gap of
    /// 600,000,001 exceeds the grace, so the flight is deactivated unless required terminal speech
    /// is still pending.
    /// </summary>
    private bool DropExpiredTerminalSpeech(
        FlightRuntimeSnapshot? runtime,
        long? capturedAtTicks = null)
    {
        var terminalRouteEvent = runtime?.RouteEvents?.LastOrDefault(
                routeEvent => routeEvent.Kind == FlightRouteEventKind.RouteTerminalReached ||
                              routeEvent.Kind == FlightRouteEventKind.RouteCancelled);
        // An explicit time wins, then the last route sample, then the snapshot capture time, then
        // 0.
        var currentTicks = capturedAtTicks ??
                           lastRouteSampleTicks ??
                           runtime?.CapturedAtTicks ??
                           0;
        var graceTicks = GetTerminalTimelineGracePeriodTicks(runtime);

        // The flight is kept when there is no terminal event, the event is still within grace, or
        // required speech remains unresolved.
        if (terminalRouteEvent == null ||
            currentTicks - terminalRouteEvent.OccurredAtTicks <= graceTicks ||
            HasUnresolvedRequiredTerminalSpeech(runtime))
        {
            return false;
        }

        Deactivate();
        return true;
    }

    /// <summary>
    /// Holds a terminal or cancelled flight open past its grace while its active entry is required
    /// speech, so required handoff is not cut off.
    /// </summary>
    private bool HasUnresolvedRequiredTerminalSpeech(FlightRuntimeSnapshot? runtime)
    {
        return runtime?.RouteLifecycle is FlightRouteLifecycle.Terminal or FlightRouteLifecycle.Cancelled &&
               timelineRuntime?.ActiveEntry?.CompletionMode ==
                   ScriptTimelineCompletionMode.SpeechDelivery &&
               IsCurrentRequiredSpeechEntry;
    }

    /// <summary>
    /// Starts from the fixed 60-second grace and extends it by the maximum duration of each entry
    /// ordered after the last reached travel target. For example, if travel order 3 is reached and
    /// entries 4 and 5 allow 10 s and 20 s, the grace becomes 90 s in stopwatch ticks.
    /// </summary>
    private long GetTerminalTimelineGracePeriodTicks(FlightRuntimeSnapshot? runtime)
    {
        var graceTicks = TerminalSpeechGracePeriodTicks;

        if (runtime == null || Timeline == null)
        {
            return graceTicks;
        }

        // DefaultIfEmpty(-1) lets Max run on an empty set and marks the case where no travel
        // target has been reached.
        var finalKnownTerminalOrder = Timeline.Entries
            .Where(
                entry => entry.EntryKind == ScriptTimelineEntryKind.Travel &&
                         entry.RouteTargetWaypoint != null &&
                         runtime.HasReachedWaypoint(
                             entry.RouteTargetWaypoint,
                             entry.RouteTargetLegSequence,
                             entry.RouteTargetWaypointIndex))
            .Select(entry => entry.Order)
            .DefaultIfEmpty(-1)
            .Max();

        if (finalKnownTerminalOrder < 0)
        {
            return graceTicks;
        }

        // Entries without timing add nothing. Each addition saturates at long.MaxValue instead of
        // overflowing.
        foreach (var entry in Timeline.Entries)
        {
            if (entry.Order > finalKnownTerminalOrder &&
                entry.Timing != null)
            {
                graceTicks = AddStopwatchTicks(
                    graceTicks,
                    ToStopwatchTicks(entry.Timing.MaximumDuration));
            }
        }

        return graceTicks;
    }
    /// <summary>
    /// Per-flight cache of placeholder values. The first resolution of each placeholder is kept for
    /// the flight's lifetime.
    /// </summary>
    private readonly Dictionary<ScriptLinePlaceholders, string?> _placeholders = new();

    /// <summary>
    /// Comes from the request seed on the recurring path, otherwise from the manager's shared
    /// FlightRandom, or from a fixed Random(0) when the manager has none.
    /// </summary>
    public Random Random { get; private set; }
    public string SquawkCode { get; set; } = null!;
    public string GreekSymbol { get; set; } = null!;

    internal bool IsEmergencyAllowed { get; private set; }

    internal TrafficManager TrafficManager => trafficManager;
    public Script SelectedScript { get; private set; } = null!;

    /// <summary>
    /// Public creation path. The flight starts at the beginning of its route.
    /// </summary>
    public static Task<Flight?> Create(TrafficManager trafficManager, bool isEmergencyAllowed = true)
        => CreateCore(trafficManager, isEmergencyAllowed, false);

    /// <summary>
    /// Population path. The flight is activated part-way along its route.
    /// </summary>
    internal static Task<Flight?> CreateForInitialPopulation(TrafficManager trafficManager)
        => CreateCore(trafficManager, true, true);

    /// <summary>
    /// Runs the creation stages in order and returns null when the system is ineligible,
    /// initialization fails, no route inputs can be chosen, no plan is built or activation fails.
    /// Any exception is logged and also turned into null.
    /// </summary>
    private static async Task<Flight?> CreateCore(
        TrafficManager trafficManager,
        bool isEmergencyAllowed,
        bool startAtRandomRoutePosition)
    {
        if (trafficManager == null || !TrafficEligibility.IsOrdinaryTrafficEligible(trafficManager.CurrentSystem))
        {
            return null;
        }

        try
        {
            var flight = new Flight(trafficManager, isEmergencyAllowed);

            if (!await flight.Initialize())
            {
                return null;
            }

            if (!flight.SelectRouteInputs())
            {
                flight.Dispose();
                return null;
            }

            // The plan seed is drawn from the flight's Random after route selection, so identical
            // Random state produces the same seed.
            var randomSeed = flight.Random.Next();
            // The live path builds the route graph from the manager's current navigation snapshot,
            // world revision and system graph.
            var routeGraph = trafficManager.CreateRouteNavigationGraph(
                trafficManager.CurrentNavigationSnapshot,
                trafficManager.CurrentWorldRevision,
                flight.DepartureStation,
                flight.DestinationStation,
                trafficManager.CurrentSystemNavigationGraph);

            // The call-sign label falls back from flight code to name to the literal "flight". The
            // phonetic form falls back to the flight code.
            var creation = new FlightPlanBuilder().BuildFromScripts(
                flight.SelectMatchingScripts(),
                randomSeed,
                flight.CallSign?.FlightCode ?? flight.CallSign?.Name ?? "flight",
                flight.CallSign?.Phonetic ?? flight.CallSign?.FlightCode,
                flight.CurrentSystem,
                flight.DepartureStation,
                flight.DestinationStation,
                routeGraph,
                trafficManager.CurrentWorldRevision,
                FlightPlanRequirements.None,
                new ScriptSelectionPolicy
                {
                    SecurityBucket = trafficManager.CurrentSecurityBucket
                });

            // A flight created for the initial population starts part-way
            // along its route.
            TimeSpan? initialRouteElapsed = startAtRandomRoutePosition
                ? flight.SelectInitialRouteElapsed(creation)
                : null;

            // SelectInitialRouteElapsed tolerates a null creation, so the null check here still
            // covers that case.
            if (creation == null ||
                !flight.TryActivateResolvedScenario(creation, initialRouteElapsed))
            {
                flight.Dispose();
                return null;
            }

            // Script selection metrics are recorded only once activation has succeeded.
            trafficManager.ScriptSelectionMetrics.Record(creation.Selection.Selection);

            if (flight.SelectedScript != null && flight.SelectedScript.Labels.Contains("#emergency"))
            {
                // Emergent change to sound higher
                flight.Pilot.PitchChange = 0.05f;
                flight.Pilot.RateChange = 0.30f;
            }

            return flight;
        }
        catch (Exception caught)
        {
            // The message is logged as an error and the stack trace as information before null is
            // returned.
            Trace.TraceError($"Error creating flight: {caught.Message}");
            Trace.TraceInformation(caught.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Recurring counterpart of CreateCore. Null arguments throw, every input comes from the
    /// request's captured snapshot, cancellation is checked between stages, and any exception
    /// disposes the flight before being rethrown. The flight always starts at the route's
    /// beginning.
    /// </summary>
    internal static async Task<Flight?> CreateRecurring(
        TrafficManager trafficManager,
        RecurringFlightCreationRequest request)
    {
        if (trafficManager == null)
        {
            throw new ArgumentNullException(nameof(trafficManager));
        }

        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Checked before anything is constructed, and again after each stage below.
        request.CancellationToken.ThrowIfCancellationRequested();

        if (!TrafficEligibility.IsOrdinaryTrafficEligible(request.CurrentSystem))
        {
            return null;
        }

        // Passing the request to the constructor makes later stages read its language, seed,
        // stations and scripts.
        var flight = new Flight(trafficManager, request.IsEmergencyAllowed, request);
        try
        {
            if (!await flight.Initialize())
            {
                flight.Dispose();
                return null;
            }

            request.CancellationToken.ThrowIfCancellationRequested();

            if (!flight.SelectRouteInputs())
            {
                flight.Dispose();
                return null;
            }

            request.CancellationToken.ThrowIfCancellationRequested();

            var randomSeed = flight.Random.Next();
            // Uses the request's navigation snapshot, revision and system graph, not the manager's
            // live values.
            var routeGraph = trafficManager.CreateRouteNavigationGraph(
                request.NavigationSnapshot,
                request.WorldRevision,
                flight.DepartureStation,
                flight.DestinationStation,
                request.SystemNavigationGraph);
            // SelectMatchingScripts can throw a RecurringFlightCapabilityException here for a
            // remote-to-remote selection whose arrival boundary is unavailable.
            var creation = new FlightPlanBuilder().BuildFromScripts(
                flight.SelectMatchingScripts(),
                randomSeed,
                flight.CallSign?.FlightCode ?? flight.CallSign?.Name ?? "flight",
                flight.CallSign?.Phonetic ?? flight.CallSign?.FlightCode,
                request.CurrentSystem,
                flight.DepartureStation,
                flight.DestinationStation,
                routeGraph,
                request.WorldRevision,
                FlightPlanRequirements.None,
                new ScriptSelectionPolicy { SecurityBucket = request.SecurityBucket });

            if (creation == null || !flight.TryActivateResolvedScenario(creation))
            {
                flight.Dispose();
                return null;
            }

            trafficManager.ScriptSelectionMetrics.Record(creation.Selection.Selection);

            if (flight.SelectedScript != null && flight.SelectedScript.Labels.Contains("#emergency"))
            {
                flight.Pilot.PitchChange = 0.05f;
                flight.Pilot.RateChange = 0.30f;
            }

            // A cancellation arriving after successful activation still throws, so the catch below
            // disposes the otherwise finished flight.
            request.CancellationToken.ThrowIfCancellationRequested();
            return flight;
        }
        catch
        {
            // The flight is disposed, then the original exception is rethrown with its stack
            // intact.
            flight.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Live-path constructor with no recurring request.
    /// </summary>
    public Flight(TrafficManager trafficManager, bool isEmergencyAllowed)
        : this(trafficManager, isEmergencyAllowed, null)
    {
    }

    /// <summary>
    /// Picks language, Random, current system and instance id from the request when one is given,
    /// otherwise from the manager or a freshly generated id.
    /// </summary>
    internal Flight(
        TrafficManager trafficManager,
        bool isEmergencyAllowed,
        RecurringFlightCreationRequest? request)
    {
        if (trafficManager == null)
        {
            throw new ArgumentNullException(nameof(trafficManager));
        }

        this.trafficManager = trafficManager;
        this.creationRequest = request;
        this.IsEmergencyAllowed = isEmergencyAllowed;
        this.language = request?.Language ?? trafficManager.Language;
        // A request seed makes the flight's random choices reproducible. Random(0) gives a fixed
        // sequence when the manager has no shared generator.
        this.Random = request is null
            ? trafficManager.FlightRandom ?? new Random(0)
            : new Random(request.RandomSeed);
        this.CurrentSystem = request?.CurrentSystem ?? trafficManager.CurrentSystem;
        this.FlightInstanceId = request?.FlightInstanceId ?? CreateFlightInstanceId();
    }

    // Script stable keys provide room-local namespace and are intentionally
    // distinct from the globally unique runtime FlightInstanceId.
    internal Dictionary<object, object> State { get; } = new();

    /// <summary>
    /// Generates the call sign, computes the radio quality, creates the pilot actor and names it
    /// after the flight code. It returns false on an ineligible system or any call-sign error.
    /// </summary>
    public async Task<bool> Initialize()
    {
        if (!TrafficEligibility.IsOrdinaryTrafficEligible(CurrentSystem))
        {
            return false;
        }

        try
        {
            CallSign = GenerateCallSign();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error generating call sign: " + ex.Message);
            Trace.TraceInformation(ex.StackTrace);
            return false;
        }

        var initialStation = DepartureStation ?? DestinationStation;
        // When no station is set, the existing 0.8 value is used as the quality.
        var quality = 0.8; // local-to-local default

        if (initialStation != null)
        {
            // With a station, quality is 1 minus the distance divided by 1,000,000, where that
            // ratio is clamped between 0.25 and 1, so the result lies between 0 and 0.75. For
            // example, 400,000 gives 0.6, 100 gives 0.75, and 2,000,000 gives 0. A missing
            // distance gives 0.75.
            quality = initialStation.DistanceToStar.HasValue
                ? 1.0 - Math.Min(1.0, Math.Max(0.25, initialStation.DistanceToStar.Value / 1_000_000.0))
                : 0.75;
        }

        // Voice options and allegiance come from the request when present, otherwise from the
        // manager.
        var voiceOptions = creationRequest?.CreateVoiceOptions() ?? trafficManager.Options?.VoiceOptions;
        var systemAllegiance = creationRequest?.Allegiance ?? trafficManager.CurrentSystem?.Allegiance;
        Pilot = await RandomActor.Create(trafficManager, SpeechType.Traffic,
            CallSign.Name, Random, language, systemAllegiance, voiceOptions);

        // Use complete FlightCode as callsign id
        Pilot.Name = CallSign.FlightCode;
        // The walkie-talkie settings draw from the same Random stream as the rest of the flight.
        Pilot.WalkieTalkieOptions = new WalkieTalkieOptions(quality, Random);

        return true;
    }

    /// <summary>
    /// Throws InvalidOperationException when a prerequisite is missing. Initialize catches these
    /// and returns false. The request's generator takes precedence over the manager's.
    /// </summary>
    protected virtual CallSign GenerateCallSign()
    {
        if (trafficManager == null)
        {
            throw new InvalidOperationException("TrafficManager is not initialized in Flight.");
        }
        var callSignGenerator = creationRequest?.CallSignGenerator ?? trafficManager.CallSignGenerator;

        if (callSignGenerator == null)
        {
            throw new InvalidOperationException("CallSignGenerator is not initialized in TrafficManager.");
        }

        if (Random == null)
        {
            throw new InvalidOperationException("Random is not initialized in Flight.");
        }

        if (language == null)
        {
            throw new InvalidOperationException("Language is not initialized in Flight.");
        }

        return callSignGenerator.Generate(Random, language);
    }

    /// <summary>
    /// Chooses departure and destination endpoints, then a Greek symbol and squawk code. It returns
    /// false when the system is ineligible, listening is off or unsatisfied, no world revision
    /// exists, or no distinct endpoint pair can be found. FlightPlan is cleared first.
    /// </summary>
    protected virtual bool SelectRouteInputs()
    {
        FlightPlan = null;

        bool isListening = creationRequest?.IsListening ?? trafficManager.IsListening;
        // The live path has no separate listening condition, so it defaults to satisfied.
        var listeningConditionSatisfied =
            creationRequest?.ListeningConditionSatisfied ?? true;
        var regionalStations = creationRequest?.RegionalStations ?? trafficManager.RegionalStations;
        var localStations = creationRequest?.LocalStations ?? trafficManager.LocalStations;
        var nonLocalSystems = creationRequest?.NonLocalSystems ?? trafficManager.NonLocalSystems;

        if (!TrafficEligibility.IsOrdinaryTrafficEligible(CurrentSystem) ||
            !isListening ||
            !listeningConditionSatisfied)
        {
            return false;
        }

        var endpointRevision = creationRequest?.WorldRevision ??
                               trafficManager.CurrentWorldRevision;
        if (endpointRevision == null)
        {
            return false;
        }

        // Null and ineligible systems are dropped, and each remaining system becomes a remote
        // endpoint tied to the current world revision.
        var remoteStationSystems = nonLocalSystems
            .Where(system => system != null && TrafficEligibility.IsOrdinaryTrafficEligible(system))
            .Select(system => StationTraffic.CreateRemoteSystemEndpoint(
                system,
                endpointRevision,
                language))
            .ToArray();

        var hasOnlineStations = localStations.Any();

        var hasAnyStations = remoteStationSystems.Length > 0;
        var hasStations = regionalStations.Any() || hasOnlineStations || remoteStationSystems.Length >= 2;

        // Without local stations, at least two remote endpoints are needed so departure and
        // destination can differ.
        if (!hasOnlineStations && remoteStationSystems.Length < 2)
        {
            return false;
        }

        if (!hasOnlineStations && !hasStations)
        {
            return false;
        }

        if (!hasAnyStations && !hasOnlineStations)
        {
            return false;
        }

        var probLocalDestination = 0.75;
        var probLocalDeparture = 0.75;

        // The departure is local when local stations exist and either no remote endpoints exist or
        // a 0.75 roll succeeds. For example, with both kinds available, a roll of 0.8 selects a
        // remote departure.
        IReadOnlyList<StationTraffic> departurePool = hasOnlineStations &&
            (!hasAnyStations || Random.NextDouble() < probLocalDeparture)
                ? localStations
                : remoteStationSystems;

        if (departurePool.Count == 0)
        {
            return false;
        }

        DepartureStation = departurePool[Random.Next(departurePool.Count)];

        // The destination uses its own independent 0.75 roll, so local-to-local and
        // remote-to-remote pairs are both possible.
        var useLocalDestination = hasOnlineStations &&
            (!hasAnyStations || Random.NextDouble() < probLocalDestination);

        IReadOnlyList<StationTraffic> candidateDestinationPool = useLocalDestination
            ? localStations
            : remoteStationSystems;

        // Excludes the departure itself and any endpoint in the departure's system, unless that
        // system is the current one. Two remote endpoints in the same system are rejected, while
        // local stations in the current system stay selectable.
        var destinationCandidates = candidateDestinationPool
            .Where(station => !station.Equals(DepartureStation))
            .Where(station => !IsSameSystemIdentity(station.System, DepartureStation.System) ||
                              IsSameSystemIdentity(station.System, CurrentSystem))
            .ToArray();

        if (destinationCandidates.Length == 0)
        {
            // Fallback to the other list if none found
            destinationCandidates = (useLocalDestination ? remoteStationSystems : localStations)
                .Where(station => !station.Equals(DepartureStation))
                .Where(station => !IsSameSystemIdentity(station.System, DepartureStation.System) ||
                                  IsSameSystemIdentity(station.System, CurrentSystem))
                .ToArray();
        }

        // Both pools failed the filters, so no route can be formed.
        if (destinationCandidates.Length == 0)
        {
            return false;
        }

        DestinationStation = destinationCandidates[Random.Next(destinationCandidates.Length)];
        // The Greek symbol is drawn through the script resolution stream, which before activation
        // is the flight's own Random.
        GreekSymbol = GetRandomPlaceholder(trafficManager.GetLocalizedResourceValues("GreekAlphabet"));
        // The squawk number is drawn from 1000 to 7999, because the upper bound is exclusive, and
        // is then spelled out phonetically in trafficManager.Language.
        SquawkCode = EliteG19s.Utilities.NATOPhoneticAlphabet.TranslateWord(Random.Next(1000, 8000).ToString(), trafficManager.Language);

        return DepartureStation != null && DestinationStation != null;
    }

    // Compare current-system traffic by stable ids rather than reference
    // identity, so complementary endpoint copies remain mutually selectable.
    private static bool IsSameSystemIdentity(StarSystem? left, StarSystem? right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        // When neither system has a positive Id64, their whitespace-normalized names are compared
        // case-insensitively, so "  Sol   Prime " matches "sol prime".
        if (left.Id64 <= 0 && right.Id64 <= 0)
        {
            return string.Equals(
                NormalizeSystemIdentity(left.Name),
                NormalizeSystemIdentity(right.Name),
                StringComparison.OrdinalIgnoreCase);
        }

        // If only one side has a positive id, the pair never matches.
        return left.Id64 > 0 && right.Id64 > 0 && left.Id64 == right.Id64;
    }
    /// <summary>
    /// Splitting on a null separator splits on any whitespace and drops empty entries, so runs of
    /// spaces collapse to one. Null becomes an empty string.
    /// </summary>
    private static string NormalizeSystemIdentity(string? value) =>
        string.Join(" ", (value ?? string.Empty)
            .Trim()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns the scripts whose Matches accepts this flight in the current system. On the
    /// recurring path, a remote-to-remote pair whose matching set includes a RemoteToRemote script
    /// throws if the current system has no exact arrival boundary. The live path does not throw
    /// here.
    /// </summary>
    protected virtual IEnumerable<Script> SelectMatchingScripts()
    {
        if (!TrafficEligibility.IsOrdinaryTrafficEligible(CurrentSystem))
        {
            return Enumerable.Empty<Script>();
        }

        var matchingScripts = (creationRequest?.Scripts ?? trafficManager.Scripts)
            .Where(s => s.Matches(this, CurrentSystem))
            .ToArray();

        if (creationRequest != null && IsRemoteToRemoteSelection())
        {
            var selectedRemoteToRemoteScript = matchingScripts.Any(
                script => script.RouteMetadata?.RouteFamily == FlightRouteFamily.RemoteToRemote);
            if (selectedRemoteToRemoteScript &&
                !HasExactCurrentSystemArrival())
            {
                throw CreateRemoteToRemoteBoundaryUnavailableException(
                    matchingScripts,
                    GetCurrentNavigationIdentity(),
                    creationRequest.WorldRevision,
                    creationRequest.SystemNavigationGraph,
                    DepartureStation,
                    DestinationStation);
            }
        }

        return matchingScripts;
    }

    /// <summary>
    /// Builds a capability error that lists up to eight RemoteToRemote script sources, ordered by
    /// source line and then ordinal source name, and attaches a formatted route resolution
    /// explaining the unavailable boundary.
    /// </summary>
    internal static RecurringFlightCapabilityException CreateRemoteToRemoteBoundaryUnavailableException(
        IEnumerable<Script> matchingScripts,
        Navigation.NavigationSystemIdentity? currentSystemIdentity,
        Navigation.WorldRevision? worldRevision,
        Navigation.SystemNavigationGraph? systemNavigationGraph,
        StationTraffic? departureStation,
        StationTraffic? destinationStation)
    {
        var sources = (matchingScripts ?? Enumerable.Empty<Script>())
            .Where(script => script?.RouteMetadata?.RouteFamily == FlightRouteFamily.RemoteToRemote)
            .OrderBy(script => script.SourceLineNumber)
            .ThenBy(script => script.SourceName, StringComparer.Ordinal)
            .Take(8)
            .Select(FormatScriptSource)
            .ToArray();

        // A missing system identity is replaced by NavigationSystemIdentity.Empty so the
        // resolution can still be formatted for the log.
        var resolution = FlightPlanRouteResolution.Create(
            FlightRouteFamily.RemoteToRemote,
            FlightPlanRouteResolutionReason.SystemArrivalBoundaryUnavailable,
            false,
            currentSystemIdentity ?? Navigation.NavigationSystemIdentity.Empty,
            worldRevision,
            systemNavigationGraph,
            departureStation,
            destinationStation);

        return new RecurringFlightCapabilityException(
            "remote-to-remote-boundary-unavailable",
            sources,
            resolution.FormatForLog());
    }

    /// <summary>
    /// True only when both endpoints have systems and neither is the current system.
    /// </summary>
    private bool IsRemoteToRemoteSelection() =>
        DepartureStation?.System != null &&
        DestinationStation?.System != null &&
        !IsSameSystemIdentity(DepartureStation.System, CurrentSystem) &&
        !IsSameSystemIdentity(DestinationStation.System, CurrentSystem);

    private bool HasExactCurrentSystemArrival() =>
        HasExactCurrentSystemArrivalBoundary(
            GetCurrentNavigationIdentity(),
            creationRequest?.SystemNavigationGraph,
            creationRequest?.WorldRevision);

    /// <summary>
    /// An exact boundary requires a non-null, operational graph for the same system identity and
    /// world revision that also yields an exact system arrival waypoint.
    /// </summary>
    internal static bool HasExactCurrentSystemArrivalBoundary(
        Navigation.NavigationSystemIdentity? currentSystemIdentity,
        Navigation.SystemNavigationGraph? graph,
        Navigation.WorldRevision? revision)
    {
        return graph != null && revision != null && graph.IsOperational &&
            graph.SystemIdentity == currentSystemIdentity &&
            graph.WorldRevision == revision &&
            graph.FindExactSystemArrivalWaypoint() != null;
    }

    /// <summary>
    /// A non-positive Id64 becomes null, which leaves the identity to rely on the name.
    /// </summary>
    private Navigation.NavigationSystemIdentity GetCurrentNavigationIdentity() =>
        new(
            CurrentSystem?.Id64 > 0 ? CurrentSystem.Id64 : null,
            CurrentSystem?.Name);

    /// <summary>
    /// Formats a source as "name:line", for example "routes.txt:12". A blank name becomes
    /// "&lt;unknown&gt;", and non-positive line numbers are omitted.
    /// </summary>
    private static string FormatScriptSource(Script script)
    {
        var source = string.IsNullOrWhiteSpace(script.SourceName)
            ? "<unknown>"
            : script.SourceName.Trim();
        return script.SourceLineNumber > 0
            ? source + ":" + script.SourceLineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : source;
    }

    // Routes and scenarios are supplied by the authority after planner approval.
    internal bool TryActivateResolvedScenario(
        FlightPlanCreationResult? creation,
        TimeSpan? initialRouteElapsed = null)
    {
        // Activation happens once. Missing creation parts, or any existing plan, scenario,
        // binding, coordinator or runtime, make it refuse.
        if (creation == null || creation.Plan == null || creation.Scenario == null ||
            creation.Timeline == null || FlightPlan != null || ResolvedScenario != null ||
            BoundScenario != null || RouteCoordinator != null || timelineRuntime != null)
        {
            return false;
        }

        // A supplied elapsed time must be non-negative and no greater than the planned duration. A
        // plan without a planned duration sets no upper bound.
        if (initialRouteElapsed.HasValue)
        {
            var elapsed = initialRouteElapsed.Value;
            if (elapsed < TimeSpan.Zero ||
                (creation.Plan.PlannedDuration is TimeSpan plannedDuration &&
                 elapsed > plannedDuration))
            {
                return false;
            }
        }

        try
        {
            // Scheduler sessions are Stopwatch-based, independent of DateTime offsets.
            // A random existing-pass start subtracts only its bounded nominal
            // assumed elapsed time.
            var schedulerTicks = Stopwatch.GetTimestamp();
            // A mid-pass start back-dates the route start. For example, with a frequency of
            // 10,000,000 and 30 s elapsed, 300,000,000 ticks are subtracted, clamped at 0.
            var startedAtTicks = initialRouteElapsed is { } assumedElapsed
                ? SubtractStopwatchTicks(schedulerTicks, assumedElapsed)
                : schedulerTicks;
            // Uses the binding supplied with the creation result when there is one, otherwise
            // binds plan and scenario now.
            var boundScenario = creation.BoundScenario ?? BoundFlightScenario.Bind(
                creation.Plan,
                creation.Scenario);
            var routeCoordinator = new FlightRouteCoordinator(
                boundScenario,
                startedAtTicks,
                creation.Timeline,
                FlightInstanceId,
                trafficManager.TrafficSessionGenerationForTests);
            // The script resolution stream is reseeded and the cached line texts are cleared, so
            // resolved text belongs to this plan.
            scriptResolutionRandom = new Random(creation.DeterministicSeed);
            lock (scriptLineTextLock)
            {
                resolvedScriptLineTexts.Clear();
            }

            // The plan properties are assigned before the runtime starts. If the mid-pass start
            // below fails, they stay set, which makes any later activation attempt refuse.
            FlightPlan = creation.Plan;
            ResolvedScenario = creation.Scenario;
            Timeline = creation.Timeline;
            BoundScenario = boundScenario;
            RouteCoordinator = routeCoordinator;
            SelectedScript = creation.Script;
            var runtime = new ScriptTimelineRuntime(Timeline, FlightInstanceId);
            // StartAtRouteElapsed positions the timeline at the assumed elapsed time and may
            // reject it.
            if (initialRouteElapsed is { } collectionElapsed &&
                !runtime.StartAtRouteElapsed(collectionElapsed))
            {
                return false;
            }
            timelineRuntime = runtime;
            // Flavor shares the same deterministic seed as the governing
            // navigation plan but uses a distinct, independently resolved stream.
            flavorSidecar = new FlavorSidecar(
                trafficManager.FlavorResources,
                FlavorRandomStream.Create(
                    creation.DeterministicSeed,
                    FlightInstanceId,
                    creation.Plan.PlanId,
                    creation.Scenario.ScenarioSignature),
                clock: trafficManager.FlavorClock,
                conditionContextFactory: () => trafficManager.BuildScriptConditionContext(CurrentSystem));
            // The extra "goodbye" discriminator gives goodbye speech a random stream separate from
            // flavor, even though both share the same seed and identity.
            goodbyeRetention = new GoodbyeRetention(
                trafficManager.FlavorResources,
                FlavorRandomStream.Create(
                    creation.DeterministicSeed,
                    FlightInstanceId,
                    creation.Plan.PlanId,
                    creation.Scenario.ScenarioSignature,
                    "goodbye"),
                trafficManager.GoodbyeRetentionTimingPolicyForTests,
                trafficManager.FlavorClock,
                () => trafficManager.BuildScriptConditionContext(CurrentSystem));
            // Clears any per-activation speech tasks and retained snapshot.
            flavorDeliveryTask = null;
            goodbyeDeliveryTask = null;
            retainedPresentationSnapshot = null;
            // A mid-pass entry commits its nominal anchor immediately.
            if (initialRouteElapsed.HasValue)
            {
                // Advancing to the current time commits the back-dated progress and records it as
                // the last route sample.
                routeCoordinator.AdvanceTo(schedulerTicks);
                lastRouteSampleTicks = schedulerTicks;
            }
            // The flight is active only if the runtime has an entry to run.
            isActive = timelineRuntime.ActiveEntry != null;
            return isActive;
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
    /// Runs the live creation stages on an existing instance. Unlike CreateCore, failures return
    /// false without disposing the flight, it never starts mid-route and it applies no emergency
    /// voice change.
    /// </summary>
    internal async Task<bool> InitializeAndActivateResolvedScenario()
    {
        if (!await Initialize() || !SelectRouteInputs())
        {
            return false;
        }

        var randomSeed = Random.Next();
        var routeGraph = trafficManager.CreateRouteNavigationGraph(
            trafficManager.CurrentNavigationSnapshot,
            trafficManager.CurrentWorldRevision,
            DepartureStation,
            DestinationStation,
            trafficManager.CurrentSystemNavigationGraph);
        var creation = new FlightPlanBuilder().BuildFromScripts(
            SelectMatchingScripts(),
            randomSeed,
            CallSign?.FlightCode ?? CallSign?.Name ?? "flight",
            CallSign?.Phonetic ?? CallSign?.FlightCode,
            CurrentSystem,
            DepartureStation,
            DestinationStation,
            routeGraph,
            trafficManager.CurrentWorldRevision,
            FlightPlanRequirements.None,
            new ScriptSelectionPolicy
            {
                SecurityBucket = trafficManager.CurrentSecurityBucket
            });

        if (creation == null || !TryActivateResolvedScenario(creation))
        {
            return false;
        }

        trafficManager.ScriptSelectionMetrics.Record(creation.Selection.Selection);
        return true;
    }

    // Select a random elapsed anchor within the final travel step and the
    // planned duration.
    private TimeSpan? SelectInitialRouteElapsed(FlightPlanCreationResult? creation)
    {
        // Requires a positive planned duration. The limit is the last travel entry's cumulative
        // nominal duration, capped by the planned duration. For example, with 10 min planned, 8
        // min of travel and a roll of 0.25, the start is 2 min along.
        if (creation?.Plan?.PlannedDuration is not TimeSpan plannedDuration ||
            plannedDuration <= TimeSpan.Zero)
        {
            return null;
        }

        TimeSpan? finalTravelDuration = null;
        // Later travel entries overwrite earlier ones, so the last timed travel entry in list
        // order sets the limit.
        foreach (var entry in creation.Timeline.Entries)
        {
            if (entry.EntryKind == ScriptTimelineEntryKind.Travel &&
                entry.Timing?.CumulativeNominalDuration is TimeSpan cumulative)
            {
                finalTravelDuration = cumulative;
            }
        }

        if (finalTravelDuration == null)
        {
            return null;
        }

        var elapsedLimit = finalTravelDuration.Value <= plannedDuration
            ? finalTravelDuration.Value
            : plannedDuration;
        // A zero limit still yields a mid-pass activation, positioned at elapsed zero.
        if (elapsedLimit <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Clamp keeps rounding of the scaled value inside 0 to the limit.
        return new TimeSpan(Math.Clamp(
            (long)(elapsedLimit.Ticks * Random.NextDouble()),
            0,
            elapsedLimit.Ticks));
    }

    /// <summary>
    /// Clamps at 0 when the elapsed time is longer than the timestamp.
    /// </summary>
    private static long SubtractStopwatchTicks(long timestamp, TimeSpan elapsed)
    {
        var ticks = ToStopwatchTicks(elapsed);
        return ticks < timestamp ? timestamp - ticks : 0;
    }

    /// <summary>
    /// Converts 100-nanosecond TimeSpan ticks to stopwatch ticks using decimal arithmetic, rounding
    /// up and saturating at long.MaxValue. With a frequency of 3,000,000, one TimeSpan tick becomes
    /// 0.3 and rounds to 1. Non-positive durations give 0.
    /// </summary>
    private static long ToStopwatchTicks(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return 0;
        }

        var stopwatchTicks = duration.Ticks * (decimal)Stopwatch.Frequency / 10_000_000m;
        return stopwatchTicks >= long.MaxValue ? long.MaxValue : (long)Math.Ceiling(stopwatchTicks);
    }

    private FlightRuntimeSnapshot? GetRuntimeSnapshot()
    {
        return RouteCoordinator?.CurrentSnapshot;
    }
    /// <summary>
    /// Routes cancellation through the manager. Deferred and IgnoredStale answers return the
    /// current snapshot with the flight still active. Any other answer deactivates it, and the
    /// coordinator's snapshot is still returned afterwards. Without a coordinator, the flight is
    /// deactivated locally and null is returned.
    /// </summary>
    public FlightRuntimeSnapshot? Cancel(FlightRouteCancellationReason reason, long ticks)
    {
        if (RouteCoordinator == null)
        {
            DeactivateFromAuthority();
            return null;
        }

        var completion = trafficManager.RequestFlightCancellation(this, reason, ticks);
        if (completion.State == RouteAuthorityCommandCompletionState.Deferred)
        {
            return RouteCoordinator.CurrentSnapshot;
        }

        if (completion.State == RouteAuthorityCommandCompletionState.IgnoredStale)
        {
            return RouteCoordinator.CurrentSnapshot;
        }

        DeactivateFromAuthority();
        return RouteCoordinator.CurrentSnapshot;
    }

    /// <summary>
    /// Authority-side cancel. The coordinator cancels directly, local state is cleared, and the
    /// coordinator's returned snapshot is passed back.
    /// </summary>
    internal FlightRuntimeSnapshot? CancelFromAuthority(
        FlightRouteCancellationReason reason,
        long ticks)
    {
        if (RouteCoordinator == null)
        {
            DeactivateFromAuthority();
            return null;
        }

        var runtime = RouteCoordinator.Cancel(reason, ticks);
        DeactivateFromAuthority();
        return runtime;
    }

    /// <summary>
    /// Without a coordinator, Deactivate takes its local path and null is returned. Otherwise the
    /// captured time is stored for later grace and cancellation calculations.
    /// </summary>
    internal virtual FlightRuntimeSnapshot? AdvanceRoute(long ticks)
    {
        if (RouteCoordinator == null)
        {
            Deactivate();
            return null;
        }

        var runtime = RouteCoordinator.AdvanceTo(ticks);
        lastRouteSampleTicks = runtime.CapturedAtTicks;
        return runtime;
    }

    /// <summary>
    /// Checks the command against this flight in stages. The flight id and plan-scenario identity
    /// must always match. The cue is checked only when required, and the barrier id and token only
    /// when the barrier is required. Step id and step order are checked only when the command
    /// carries them. A command with null barrier fields matches a flight whose current entry has no
    /// barrier.
    /// </summary>
    internal bool MatchesRouteAuthorityIdentity(
        RouteAuthorityCommandIdentity identity,
        bool requireCurrentCue,
        bool requireCurrentBarrier = false)
    {
        var scenarioIdentity = CurrentPlanScenarioIdentity;
        if (identity == null || scenarioIdentity == null ||
            !string.Equals(
                identity.FlightInstanceId,
                FlightInstanceId,
                StringComparison.Ordinal) ||
            identity.PlanScenarioIdentity != scenarioIdentity)
        {
            return false;
        }

        if (requireCurrentCue &&
            !string.Equals(
                identity.CueId,
                CurrentTimelineCueId,
                StringComparison.Ordinal))
        {
            return false;
        }

        if (requireCurrentBarrier &&
            (!string.Equals(
                 identity.BarrierId,
                 CurrentTimelineBarrierId,
                 StringComparison.Ordinal) ||
             !string.Equals(
                 identity.BarrierToken,
                 CurrentTimelineBarrierToken,
                 StringComparison.Ordinal)))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(identity.StepId) &&
            !string.Equals(
                identity.StepId,
                CurrentTimelineStepId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return !identity.StepOrder.HasValue ||
            identity.StepOrder == CurrentTimelineStepOrder;
    }

    /// <summary>
    /// Entries that are not required speech need no reservation and succeed. A missing coordinator
    /// fails. A terminal or cancelled route succeeds without arming. Otherwise the coordinator
    /// decides whether the allowance built from the current entry is accepted.
    /// </summary>
    internal bool TryArmCurrentRequiredSpeechAllowance()
    {
        if (!IsCurrentRequiredSpeechEntry)
        {
            return true;
        }

        if (RouteCoordinator == null)
        {
            return false;
        }

        if (RouteCoordinator.CurrentSnapshot?.RouteLifecycle is
            FlightRouteLifecycle.Terminal or FlightRouteLifecycle.Cancelled)
        {
            // Terminal speech has no future schedulable pass to reserve.
            return true;
        }

        return RouteCoordinator.TryArmRouteAllowance(
            CreateCurrentRequiredSpeechAllowance());
    }

    /// <summary>
    /// Builds the reservation for the current required speech step and throws when any identity
    /// part is missing. The requested arrival is the current active elapsed time, or for a
    /// route-targeted entry the plan's estimate to that waypoint, whichever is later. For example,
    /// with 120 s active and a 90 s estimate, it requests 120 s; with a 300 s estimate, it requests
    /// 300 s.
    /// </summary>
    private FlightRouteAllowance? CreateCurrentRequiredSpeechAllowance()
    {
        if (!IsCurrentRequiredSpeechEntry)
        {
            return null;
        }

        if (RouteCoordinator == null ||
            CurrentPlanScenarioIdentity == null ||
            CurrentTimelineStepOrder is not int stepSequence ||
            string.IsNullOrWhiteSpace(CurrentTimelineBarrierId) ||
            string.IsNullOrWhiteSpace(CurrentTimelineBarrierToken))
        {
            throw new InvalidOperationException(
                "A required speech entry is missing its route-allowance identity.");
        }

        var runtime = RouteCoordinator.CurrentSnapshot ??
                      throw new InvalidOperationException(
                          "A required speech entry is missing its committed route snapshot.");
        var requestedArrivalElapsed = runtime.ActiveElapsed;

        // Not null here, because IsCurrentRequiredSpeechEntry above required an active entry.
        var entry = CurrentTimelineEntry;
        if (entry.RouteTargetWaypoint != null)
        {
            if (entry.RouteTargetLegSequence is not int targetLegSequence ||
                entry.RouteTargetWaypointIndex is not int targetWaypointIndex)
            {
                throw new InvalidOperationException(
                    "A route-targeted speech entry is missing its exact plan location.");
            }

            var targetElapsed = FlightPlan.EstimateElapsedToWaypoint(
                entry.RouteTargetWaypoint,
                targetLegSequence,
                targetWaypointIndex);
            if (targetElapsed == null)
            {
                throw new InvalidOperationException(
                    "A route-targeted speech entry has no exact elapsed plan location.");
            }

            requestedArrivalElapsed = targetElapsed.Value;
            if (requestedArrivalElapsed < runtime.ActiveElapsed)
            {
                requestedArrivalElapsed = runtime.ActiveElapsed;
            }
        }

        return new FlightRouteAllowance(
            FlightInstanceId,
            CurrentPlanScenarioIdentity,
            CurrentTimelineCueId,
            CurrentTimelineStepId,
            stepSequence,
            CurrentTimelineBarrierId,
            CurrentTimelineBarrierToken,
            RouteCoordinator.TrafficSessionGeneration,
            requestedArrivalElapsed);
    }

    /// <summary>
    /// An entry with no route target is always ready. A targeted entry is ready only when the
    /// snapshot confirms that exact waypoint, leg sequence and index. A missing snapshot counts as
    /// not ready.
    /// </summary>
    internal bool IsCurrentTimelineEntryRouteReady()
    {
        var entry = timelineRuntime?.ActiveEntry;
        var target = entry?.RouteTargetWaypoint;
        return target == null ||
            RouteCoordinator?.CurrentSnapshot?.HasReachedWaypoint(
                target,
                entry.RouteTargetLegSequence,
                entry.RouteTargetWaypointIndex) == true;
    }

    // Traffic owns this authority call. Missing runtime/timeline preconditions
    // are invariant failures so provider-local timers cannot mask them.
    internal bool BeginTimelineEntryFromAuthority(long ticks)
    {
        // The required allowance is armed before the entry starts, so required speech has its
        // route reservation in place first. The conversation start result is stored only after the
        // entry, and for speech the delivery, have both begun.
        if (timelineRuntime?.ActiveEntry == null ||
            timelineRuntime.State == ScriptTimelineRuntimeState.Completed)
        {
            throw new InvalidOperationException(
                "The active timeline entry could not be started.");
        }

        if (!TryArmCurrentRequiredSpeechAllowance())
        {
            throw new InvalidOperationException(
                "The required speech route allowance could not be armed.");
        }

        // A missing or refusing coordinator does not stop the entry from starting. It only records
        // that no conversation began.
        var conversationStarted = RouteCoordinator != null &&
                                  RouteCoordinator.TryBeginConversation(ticks);

        if (!timelineRuntime.BeginCurrentEntry(ticks))
        {
            throw new InvalidOperationException(
                "The active timeline entry could not be started.");
        }

        if (timelineRuntime.ActiveEntry.CompletionMode ==
                ScriptTimelineCompletionMode.SpeechDelivery &&
            !timelineRuntime.BeginSpeechDelivery(ticks))
        {
            throw new InvalidOperationException(
                "The active speech timeline entry could not be started.");
        }

        conversationStartedForActiveEntry = conversationStarted;
        return conversationStarted;
    }

    /// <summary>
    /// Ticks are validated but not forwarded. The result is false when no runtime exists.
    /// </summary>
    internal bool MarkSpeechGrantedFromAuthority(long ticks)
    {
        if (ticks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }

        return timelineRuntime?.MarkSpeechGranted() == true;
    }

    /// <summary>
    /// Handles only Timer-mode entries in TimedEntryActive. A targeted travel entry completes on
    /// arrival whatever its due time. Other entries complete once their due time is at or before
    /// ticks. An Advanced result hands off without a terminal boundary commit, and a failed handoff
    /// is reported as Failed.
    /// </summary>
    internal ScriptTimelineProgressResult CompleteDueTimelineEntryFromAuthority(long ticks)
    {
        if (timelineRuntime?.ActiveEntry?.CompletionMode !=
                ScriptTimelineCompletionMode.Timer ||
            timelineRuntime.State != ScriptTimelineRuntimeState.TimedEntryActive)
        {
            return ScriptTimelineProgressResult.Ignored;
        }

        var entry = timelineRuntime.ActiveEntry;
        if (!IsCurrentTimelineEntryRouteReady())
        {
            return ScriptTimelineProgressResult.Pending;
        }

        var progress = entry.EntryKind == ScriptTimelineEntryKind.Travel &&
                       entry.RouteTargetWaypoint != null
            ? timelineRuntime.CompleteCurrentRouteTargetEntry()
            : timelineRuntime.ActiveEntryDueAtTicks is
                { } dueAt && dueAt <= ticks
                ? timelineRuntime.TryCompleteTimedEntry(ticks)
                : ScriptTimelineProgressResult.Pending;
        if (progress != ScriptTimelineProgressResult.Advanced)
        {
            return progress;
        }

        return CompleteTimelineHandoffFromAuthority(
                ticks,
                conversationStartedForActiveEntry,
                false)
            ? progress
            : ScriptTimelineProgressResult.Failed;
    }

    /// <summary>
    /// Returns Ignored when no runtime exists. An Advanced result hands off the same way as a timed
    /// entry.
    /// </summary>
    internal ScriptTimelineProgressResult CompleteNonSpeechEntryFromAuthority(long ticks)
    {
        var progress = timelineRuntime?.CompleteCurrentNonSpeechEntry() ??
                       ScriptTimelineProgressResult.Ignored;
        if (progress != ScriptTimelineProgressResult.Advanced)
        {
            return progress;
        }

        return CompleteTimelineHandoffFromAuthority(
                ticks,
                conversationStartedForActiveEntry,
                false)
            ? progress
            : ScriptTimelineProgressResult.Failed;
    }

    /// <summary>
    /// Pending deliveries pass straight to the runtime and update the conversation flag. A finished
    /// delivery needs a completion time from the argument or the delivery itself, otherwise this
    /// throws. A delivered result is restamped to that authority time.
    /// </summary>
    internal ScriptTimelineProgressResult ApplySpeechDeliveryFromAuthority(
        SpeechDeliveryResult delivery,
        bool isRequired,
        long? completionTicks,
        bool conversationStarted)
    {
        if (delivery == null)
        {
            throw new ArgumentNullException(nameof(delivery));
        }

        if (delivery.IsPending)
        {
            var progress = timelineRuntime!.ApplySpeechDelivery(delivery, isRequired);
            conversationStartedForActiveEntry = conversationStarted;
            return progress;
        }

        var authorityTicks = completionTicks ??
                             delivery.CompletedAtTicks ??
                             throw new InvalidOperationException(
                                 "A terminal speech delivery is missing its monotonic completion timestamp.");

        var scheduledDelivery = delivery;
        if (delivery.IsDelivered &&
            delivery.CompletedAtTicks != authorityTicks)
        {
            scheduledDelivery = delivery.WithOutcome(
                delivery.Outcome,
                delivery.Detail,
                authorityTicks);
        }

        // The route allowance exists only for required speech that this
        // runtime accepted. Optional flavor and non-required audio never
        // reserve future step-arrival time.
        FlightRouteAllowance? routeAllowance = null;
        var runtime = RouteCoordinator?.CurrentSnapshot;
        // On a terminal or cancelled route, no allowance can be published or released, so the
        // active-allowance check is skipped and the handoff treats the result as a successful
        // terminal.
        var routePublicationUnavailable =
            runtime?.RouteLifecycle is
            FlightRouteLifecycle.Terminal or FlightRouteLifecycle.Cancelled;
        // A delivered required line must have a matching, unreleased active allowance while the
        // route is still live. Otherwise this throws.
        if (isRequired && scheduledDelivery.IsDelivered)
        {
            routeAllowance = CreateCurrentRequiredSpeechAllowance();
            var activeAllowance = runtime?.ActiveAllowance;
            if (routeAllowance == null ||
                (!routePublicationUnavailable &&
                 (activeAllowance == null ||
                  activeAllowance.IsReleased ||
                  !activeAllowance.Allowance.Matches(routeAllowance))))
            {
                throw new InvalidOperationException(
                    "A successful required speech delivery is missing its active route allowance.");
            }
        }

        // An optional failure is rewritten as a policy skip, with detail
        // "optional-flavor-speech-skipped-after-" followed by the original outcome, so it cannot
        // fail the timeline.
        if (!isRequired && scheduledDelivery.IsRequiredFailure)
        {
            scheduledDelivery = scheduledDelivery.WithOutcome(
                SpeechDeliveryOutcome.SkippedByExplicitPolicy,
                "optional-flavor-speech-skipped-after-" +
                    scheduledDelivery.Outcome.ToString(),
                authorityTicks);
        }

        var timelineProgress = timelineRuntime!.ApplySpeechDelivery(
            scheduledDelivery,
            isRequired);
        if (timelineProgress != ScriptTimelineProgressResult.Advanced)
        {
            // A Failed timeline result tears down the conversation and route immediately. Other
            // non-advanced results are only returned.
            if (timelineProgress == ScriptTimelineProgressResult.Failed)
            {
                FailSpeechFromAuthority(authorityTicks);
            }

            return timelineProgress;
        }

        // The conversation is completed only if it started and the line was delivered. A terminal
        // boundary commit is allowed only for delivered required speech.
        if (!CompleteTimelineHandoffFromAuthority(
                authorityTicks,
                conversationStarted && scheduledDelivery.IsDelivered,
                isRequired && scheduledDelivery.IsDelivered,
                routeAllowance,
                routePublicationUnavailable))
        {
            return ScriptTimelineProgressResult.Failed;
        }

        return timelineProgress;
    }

    /// <summary>
    /// Fails the runtime first, then the conversation if it had started, then cancels the route
    /// with SpeechDeliveryFailed, and finally clears local state.
    /// </summary>
    internal void FailScriptFromAuthority(long ticks)
    {
        timelineRuntime?.Fail();

        if (conversationStartedForActiveEntry)
        {
            RouteCoordinator?.TryFailConversation(
                FlightConversationFailureReason.ScriptExecutionFailed,
                ticks);
        }

        RouteCoordinator?.TryCancel(
            FlightRouteCancellationReason.SpeechDeliveryFailed,
            ticks);
        conversationStartedForActiveEntry = false;
        DeactivateFromAuthority();
    }

    /// <summary>
    /// Same teardown as FailScriptFromAuthority except that the runtime is not failed explicitly.
    /// DeactivateFromAuthority cancels it instead.
    /// </summary>
    private void FailSpeechFromAuthority(long ticks)
    {
        if (conversationStartedForActiveEntry)
        {
            RouteCoordinator?.TryFailConversation(
                FlightConversationFailureReason.ScriptExecutionFailed,
                ticks);
        }

        RouteCoordinator?.TryCancel(
            FlightRouteCancellationReason.SpeechDeliveryFailed,
            ticks);
        conversationStartedForActiveEntry = false;
        DeactivateFromAuthority();
    }

    /// <summary>
    /// The allowance is released before the conversation completes, unless the route is already
    /// terminal. If the release fails, speech fails. A completed timeline that needed a terminal
    /// boundary but whose handoff was rejected also fails. Otherwise the flag is cleared, and a
    /// completed timeline enters goodbye retention.
    /// </summary>
    private bool CompleteTimelineHandoffFromAuthority(
        long ticks,
        bool shouldCompleteConversation,
        bool mayCommitTerminalBoundary,
        FlightRouteAllowance? routeAllowance = null,
        bool isSuccessfulTerminal = false)
    {
        if (routeAllowance != null && !isSuccessfulTerminal &&
            !RouteCoordinator!.TryReleaseRouteAllowance(routeAllowance, ticks))
        {
            FailSpeechFromAuthority(ticks);
            return false;
        }

        var routeHandoffAccepted = CompleteConversationFromAuthority(
            ticks,
            shouldCompleteConversation,
            mayCommitTerminalBoundary);
        if (mayCommitTerminalBoundary &&
            RequiresTerminalBoundaryCommit() &&
            timelineRuntime?.State == ScriptTimelineRuntimeState.Completed &&
            !routeHandoffAccepted)
        {
            FailSpeechFromAuthority(ticks);
            return false;
        }

        conversationStartedForActiveEntry = false;
        if (timelineRuntime?.State == ScriptTimelineRuntimeState.Completed)
        {
            BeginGoodbyeRetention(ticks);
        }

        return true;
    }

    /// <summary>
    /// Returns false when completion is not requested or no coordinator exists. An accepted handoff
    /// on a completed timeline must also commit the terminal boundary for the route families that
    /// need it, and a failed commit returns false.
    /// </summary>
    private bool CompleteConversationFromAuthority(
        long ticks,
        bool shouldComplete,
        bool mayCommitTerminalBoundary = false)
    {
        if (!shouldComplete || RouteCoordinator == null)
        {
            return false;
        }

        var routeHandoffAccepted = RouteCoordinator.TryCompleteConversation(ticks);
        // Terminal completion alone reaches the plan-specified boundary activity.
        var requiresTerminalBoundary = RequiresTerminalBoundaryCommit();
        if (routeHandoffAccepted &&
            mayCommitTerminalBoundary &&
            timelineRuntime?.State == ScriptTimelineRuntimeState.Completed &&
            requiresTerminalBoundary &&
            !RouteCoordinator.TryCommitTerminalBoundary(ticks))
        {
            return false;
        }
        return routeHandoffAccepted;
    }

    /// <summary>
    /// Only ToRemote, Local and RemoteToRemote plans commit a terminal boundary.
    /// </summary>
    private bool RequiresTerminalBoundaryCommit()
    {
        return FlightPlan?.RouteFamily is
            FlightRouteFamily.ToRemote or
            FlightRouteFamily.Local or
            FlightRouteFamily.RemoteToRemote;
    }

    /// <summary>
    /// Per-tick poll, checked in order: goodbye retention short-circuits everything; a missing
    /// runtime or an expired terminal route deactivates; no active entry may cancel for unknown
    /// timing; then flavor is observed, windowed and possibly started; and finally timed, flavor or
    /// mike waits are reported as Pending.
    /// </summary>
    internal FlightStatus PrepareTimelineScheduling(
        long ticks,
        bool isAdditionalInterference)
    {
        if (ticks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }

        var runtime = RouteCoordinator?.CurrentSnapshot;
        var status = new FlightStatus
        {
            RuntimeSnapshot = runtime,
            IsAdditionalInterference = isAdditionalInterference
        };

        // A retained terminal view is independent of route scheduling data.
        if (goodbyeRetention?.IsPresentationRetained == true)
        {
            ProcessGoodbyeRetention(ticks, status);
            // The frozen snapshot is preferred. If retention ended during processing, progress
            // keeps its default value.
            status.RuntimeSnapshot = retainedPresentationSnapshot ?? runtime;
            if (goodbyeRetention.IsPresentationRetained)
            {
                // The retained flight keeps its presentation while it may
                // still transmit optional goodbye audio.
                status.TimelineProgress = ScriptTimelineProgressResult.Pending;
            }

            return status;
        }

        if (RouteCoordinator == null ||
            timelineRuntime == null ||
            runtime == null ||
            (runtime.IsRouteTerminal &&
             (timelineRuntime.ActiveEntry == null ||
              DropExpiredTerminalSpeech(runtime, ticks))))
        {
            // DropExpiredTerminalSpeech may already have deactivated the flight. Deactivate then
            // runs again on that terminal route.
            Deactivate();
            return status;
        }

        if (timelineRuntime.ActiveEntry == null)
        {
            // An unknown-timing plan with nothing left to run is cancelled here. Deactivation
            // follows only once the resulting snapshot is missing or terminal.
            runtime = CancelUnknownTimingIfConversationEnded(ticks, runtime);
            if (runtime == null || runtime.IsRouteTerminal)
            {
                Deactivate();
            }

            status.RuntimeSnapshot = runtime;
            return status;
        }

        // Observing the finished delivery first frees the sidecar before the window is checked or
        // a new opportunity is claimed.
        ObserveFlavorDelivery();
        CloseExpiredFlavorWindow(ticks);
        var activeEntry = timelineRuntime?.ActiveEntry;
        // Flavor windows exist only for entries with a typed event and known start and due times.
        // The window spans exactly that interval.
        if (activeEntry?.TypedEvent != null &&
            timelineRuntime!.ActiveEntryStartedAtTicks is { } windowStart &&
            timelineRuntime.ActiveEntryDueAtTicks is { } windowEnd)
        {
            EnsureFlavorWindow(activeEntry, windowStart, windowEnd);
            TryStartFlavorOpportunity(ticks, status);
        }

        // A flavor transmission still under way holds a non-typed entry in Pending, so progress
        // waits for it.
        if (flavorSidecar?.HasStartedTransmission == true &&
            timelineRuntime?.ActiveEntry?.TypedEvent == null)
        {
            status.TimelineProgress = ScriptTimelineProgressResult.Pending;
            status.RuntimeSnapshot = RouteCoordinator?.CurrentSnapshot;
            return status;
        }

        // A timed entry is Pending until its due time is reached.
        if (timelineRuntime?.State == ScriptTimelineRuntimeState.TimedEntryActive &&
            timelineRuntime.ActiveEntryDueAtTicks is { } dueAt &&
            dueAt > ticks)
        {
            status.TimelineProgress = ScriptTimelineProgressResult.Pending;
            status.RuntimeSnapshot = RouteCoordinator?.CurrentSnapshot;
            return status;
        }

        // WaitingForMike is an active speech presentation state; report its
        // last delivery so Traffic can follow an already-accepted request.
        if (timelineRuntime?.State == ScriptTimelineRuntimeState.WaitingForMike)
        {
            status.SpeechDelivery = timelineRuntime.LastSpeechDelivery;
            status.TimelineProgress = ScriptTimelineProgressResult.Pending;
        }

        status.RuntimeSnapshot = RouteCoordinator?.CurrentSnapshot;
        return status;
    }

    private FlightRuntimeSnapshot? CancelUnknownTimingIfConversationEnded(
        long ticks,
        FlightRuntimeSnapshot? runtime = null)
    {
        // A plan without a planned duration is cancelled once its timeline
        // has no active entry left.
        if (timelineRuntime?.ActiveEntry != null ||
            RouteCoordinator == null ||
            FlightPlan == null ||
            FlightPlan.PlannedDuration != null)
        {
            return runtime ?? RouteCoordinator?.CurrentSnapshot;
        }

        runtime ??= RouteCoordinator.CurrentSnapshot;
        if (runtime == null || runtime.IsRouteTerminal)
        {
            return runtime;
        }

        // Cancel goes through the manager. A Deferred or IgnoredStale answer returns the live,
        // non-terminal snapshot, so the caller does not deactivate yet.
        return Cancel(FlightRouteCancellationReason.TimingUnavailable, ticks);
    }

    /// <summary>
    /// Starts retention at most once. Without a current snapshot, there is nothing to present and
    /// retention does not begin.
    /// </summary>
    private void BeginGoodbyeRetention(long completionTicks)
    {
        if (goodbyeRetention == null ||
            goodbyeRetention.IsPresentationRetained ||
            RouteCoordinator == null)
        {
            return;
        }

        // Keep the presentation snapshot for the retained goodbye window.
        retainedPresentationSnapshot = RouteCoordinator.CurrentSnapshot;
        if (retainedPresentationSnapshot == null)
        {
            return;
        }

        goodbyeRetention.Begin(completionTicks);
    }

    /// <summary>
    /// Observes any finished goodbye speech, closes the normal window when it expires and cancels
    /// its pending mike request, tries a new goodbye opportunity, and on retirement cancels the
    /// last request and deactivates.
    /// </summary>
    private void ProcessGoodbyeRetention(long ticks, FlightStatus status)
    {
        ObserveGoodbyeDelivery(ticks);
        if (goodbyeRetention == null || !goodbyeRetention.IsPresentationRetained)
        {
            return;
        }

        if (goodbyeRetention.IsNormalRetentionExpired(ticks))
        {
            var requestCorrelationId = goodbyeRetention.CloseNormalRetention();
            if (!string.IsNullOrWhiteSpace(requestCorrelationId))
            {
                trafficManager.CancelMikeRequest(requestCorrelationId!);
            }
        }

        TryStartGoodbyeOpportunity(ticks, status);

        if (goodbyeRetention.ShouldRetire(ticks))
        {
            var requestCorrelationId = goodbyeRetention.Retire();
            if (!string.IsNullOrWhiteSpace(requestCorrelationId))
            {
                trafficManager.CancelMikeRequest(requestCorrelationId!);
            }

            DeactivateFromAuthority();
        }
    }

    private void TryStartGoodbyeOpportunity(long ticks, FlightStatus status)
    {
        if (goodbyeRetention == null)
        {
            return;
        }

        // An opportunity is claimed only in light of pending required requests and whether the
        // mike is free, so goodbye speech does not compete with required speech.
        var resource = goodbyeRetention.TryClaimOpportunity(
            ticks,
            trafficManager.HasPendingRequiredMikeRequests,
            !trafficManager.HasActiveMikeLease);
        if (resource == null)
        {
            return;
        }

        // ScriptActors.Pilot maps to this flight's pilot. Any other speaker must exist in the
        // manager's actor table.
        Actor? speaker = resource.Speaker == ScriptActors.Pilot
            ? Pilot
            : trafficManager.Actors.TryGetValue(resource.Speaker, out var named)
                ? named
                : null;
        if (speaker == null)
        {
            goodbyeRetention.MarkSubmissionFailed();
            return;
        }

        var diagnosticCorrelationId = CreateSpeechDiagnosticCorrelationId();
        try
        {
            // The request is registered before submission, so a grant arriving immediately is
            // recognised. One diagnostic id serves both correlation arguments.
            goodbyeRetention.RegisterRequest(diagnosticCorrelationId);
            goodbyeDeliveryTask = trafficManager.SpeakOptionalGoodbye(
                this,
                speaker!,
                resource.Text,
                resource.Subtitles,
                trafficManager.Options!.UseSoundEffects,
                status?.IsAdditionalInterference == true,
                diagnosticCorrelationId,
                diagnosticCorrelationId,
                "goodbye");
        }
        catch (Exception caught)
        {
            // A failed submission is marked so retention can move on, and the exception is logged
            // rather than rethrown.
            goodbyeRetention.MarkSubmissionFailed();
            Trace.TraceWarning(
                $"Flight {FlightInstanceId}: goodbye submission failed: {caught.Message}");
            Trace.TraceInformation(caught.ToString());
        }
    }

    /// <summary>
    /// Polls the goodbye task and clears the field before reading it, so each result is observed
    /// exactly once. Cancellation yields a null delivery. A delivery that retention rejects is
    /// marked as a failed submission.
    /// </summary>
    private void ObserveGoodbyeDelivery(long observedAtTicks)
    {
        if (goodbyeDeliveryTask == null || !goodbyeDeliveryTask.IsCompleted)
        {
            return;
        }

        var task = goodbyeDeliveryTask;
        goodbyeDeliveryTask = null;
        SpeechDeliveryResult? delivery = null;
        try
        {
            delivery = task.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation settles through the request result when possible.
        }
        catch (Exception caught)
        {
            Trace.TraceWarning(
                $"Flight {FlightInstanceId}: goodbye delivery failed: {caught.Message}");
            Trace.TraceInformation(caught.ToString());
        }

        if (goodbyeRetention?.ObserveDelivery(delivery, observedAtTicks) != true)
        {
            goodbyeRetention?.MarkSubmissionFailed();
        }
    }

    /// <summary>
    /// Opens the window with the entry's key, theme, context, step id, order and start and end
    /// times. Its correlation id has the form "flight:7:step:3".
    /// </summary>
    private void EnsureFlavorWindow(
        ScriptTimelineEntry? entry,
        long startTicks,
        long endTicks)
    {
        if (flavorSidecar == null || entry?.TypedEvent == null)
        {
            return;
        }

        flavorSidecar.Activate(new FlavorEventWindow(
            entry.StableKey,
            entry.FlavorTheme,
            entry.FlavorContext,
            GetTimelineEntryCorrelationId(entry),
            entry.StepId,
            entry.Order,
            startTicks,
            endTicks));
    }

    /// <summary>
    /// Same single-observation pattern as the goodbye task. A completed attempt that the sidecar
    /// does not accept, including cancellation or an exception, skips the current transmission.
    /// </summary>
    private void ObserveFlavorDelivery()
    {
        if (flavorDeliveryTask == null || !flavorDeliveryTask.IsCompleted)
        {
            return;
        }

        var task = flavorDeliveryTask;
        flavorDeliveryTask = null;
        SpeechDeliveryResult? delivery = null;
        try
        {
            delivery = task.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is routine for optional conversation speech.
        }
        catch (Exception caught)
        {
            Trace.TraceWarning(
                $"Flight {FlightInstanceId}: optional flavor delivery failed: {caught.Message}");
            Trace.TraceInformation(caught.ToString());
        }

        // An unobserved but completed attempt is skipped.
        if (flavorSidecar?.ObserveDelivery(delivery) != true)
        {
            flavorSidecar?.SkipCurrentTransmission();
        }
    }

    private void CloseExpiredFlavorWindow(long ticks)
    {
        // Closes the window and cancels its pending request once the sidecar reports that the
        // window has expired.
        if (flavorSidecar?.IsWindowExpired(ticks) == true)
        {
            CloseFlavorWindow();
        }
    }

    private void CloseFlavorWindow()
    {
        var requestCorrelationId = flavorSidecar?.CloseWindow();
        if (!string.IsNullOrWhiteSpace(requestCorrelationId))
        {
            // Flavor is a low-priority extra; drop its pending request.
            trafficManager.CancelMikeRequest(requestCorrelationId!);
        }
    }

    /// <summary>
    /// Claims a flavor opportunity under the same required-request and mike-lease gating as goodbye
    /// speech. It resolves the speaker, registers and submits, and marks the submission failed when
    /// the speaker is missing or submission throws.
    /// </summary>
    private void TryStartFlavorOpportunity(long ticks, FlightStatus status)
    {
        if (flavorSidecar == null)
        {
            return;
        }

        var resource = flavorSidecar.TryClaimOpportunity(
            ticks,
            trafficManager.HasPendingRequiredMikeRequests,
            !trafficManager.HasActiveMikeLease);
        if (resource == null)
        {
            return;
        }

        Actor? speaker = resource.Speaker == ScriptActors.Pilot
            ? Pilot
            : trafficManager.Actors.TryGetValue(resource.Speaker, out var named)
                ? named
                : null;
        if (speaker == null)
        {
            flavorSidecar.MarkSubmissionFailed();
            return;
        }

        var diagnosticCorrelationId = CreateSpeechDiagnosticCorrelationId();
        try
        {
            // Register locally before the scheduler can possibly grant.
            flavorSidecar.RegisterRequest(diagnosticCorrelationId);
            flavorDeliveryTask = trafficManager.SpeakOptionalFlavor(
                this,
                speaker!,
                resource.Text,
                resource.Subtitles,
                trafficManager.Options!.UseSoundEffects,
                status?.IsAdditionalInterference == true,
                diagnosticCorrelationId);
        }
        catch (Exception caught)
        {
            flavorSidecar.MarkSubmissionFailed();
            Trace.TraceWarning(
                $"Flight {FlightInstanceId}: optional flavor submission failed: {caught.Message}");
            Trace.TraceInformation(caught.ToString());
        }
    }

    /// <summary>
    /// A null request or a required request is ignored, since IsRequired != false covers both. Each
    /// optional owner receives the grant and decides whether it is its own.
    /// </summary>
    internal void NotifyOptionalMikeGranted(
        FlightMikeRequest request,
        long grantedAtTicks)
    {
        if (request?.IsRequired != false)
        {
            return;
        }

        flavorSidecar?.MarkMikeGranted(request);
        goodbyeRetention?.MarkMikeGranted(request, grantedAtTicks);
    }

    private static long CapturePostAwaitFailureTicks(long schedulerTicks)
    {
        var current = Stopwatch.GetTimestamp();
        return current >= schedulerTicks ? current : schedulerTicks;
    }
    /// <summary>
    /// Adds a positive delta, saturating at long.MaxValue. For example, long.MaxValue - 5 plus 10
    /// gives long.MaxValue. Non-positive deltas leave ticks unchanged.
    /// </summary>
    private static long AddStopwatchTicks(long ticks, long delta)
    {
        if (delta <= 0)
        {
            return ticks;
        }

        return ticks >= long.MaxValue - delta ? long.MaxValue : ticks + delta;
    }
    /// <summary>
    /// Keyed by ScriptLine instance, cleared on activation, and guarded by scriptLineTextLock.
    /// </summary>
    private readonly Dictionary<ScriptLine, (string? Text, string? Subtitles)> resolvedScriptLineTexts = new();
    private readonly object scriptLineTextLock = new();

    // Resolved text is cached per line so every use of a line yields the same text.
    internal (string? Text, string? Subtitles) GetResolvedScriptLineText(
        ScriptLine line,
        Func<(string? Text, string? Subtitles)> textGenerator)
    {
        // The generator runs inside the lock, so concurrent callers for the same line wait and
        // receive the first result. A generator that throws caches nothing.
        if (line == null)
        {
            throw new ArgumentNullException(nameof(line));
        }

        if (textGenerator == null)
        {
            throw new ArgumentNullException(nameof(textGenerator));
        }

        lock (scriptLineTextLock)
        {
            if (!resolvedScriptLineTexts.TryGetValue(line, out var resolved))
            {
                resolved = textGenerator();
                resolvedScriptLineTexts[line] = resolved;
            }

            return resolved;
        }
    }

    public string? GetFlightPlaceholder(
        ScriptLinePlaceholders placeholder,
        Func<Random, string?> textGenerator)
    {
        // The first value is stored even when it is null. TryGetValue then finds the key, so a
        // null placeholder is never regenerated.
        if (!_placeholders.TryGetValue(placeholder, out var context))
        {
            // Placeholders use the script resolution stream, not the flavor
            // or goodbye streams.
            context = textGenerator(GetScriptResolutionRandom());
            _placeholders[placeholder] = context;
        }
        return context;
    }

    internal string GetRandomPlaceholder(string key)
    {
        // Looks up the values for the key through the manager and picks one with the same stream
        // as the list overload.
        return GetRandomPlaceholder(trafficManager.GetPlaceholders(key));
    }

    internal string GetRandomPlaceholder(IReadOnlyList<string>? values)
    {
        // A null or empty list yields an empty string. Otherwise each value has an equal chance of
        // being picked.
        if (values == null || values.Count == 0)
            return string.Empty;
        return values[GetScriptResolutionRandom().Next(values.Count)];
    }

    private Random GetScriptResolutionRandom()
    {
        // Before activation this falls back to the flight's main Random.
        return scriptResolutionRandom ?? Random;
    }

    /// <summary>
    /// Builds ids such as "flight:7:step:3", and returns null for a null entry.
    /// </summary>
    private string? GetTimelineEntryCorrelationId(ScriptTimelineEntry? entry)
        => entry != null
            ? FlightInstanceId + ":step:" + entry.Order.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Compares case-insensitively against the manager's current controlling faction. The argument
    /// must not be null, and a missing faction or state returns false.
    /// </summary>
    public bool IsFactionState(string state)
    {
        var faction = trafficManager.CurrentSystem?.ControllingFaction;
        return state.Equals(faction?.State, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Standard dispose pattern. Disposing releases only the pilot. A call with disposing false
    /// only marks the flight as disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (Pilot != null)
                {
                    Pilot.Dispose();
                }
            }

            disposedValue = true;
        }
    }

    /// <summary>
    /// Runs the managed dispose path once and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
