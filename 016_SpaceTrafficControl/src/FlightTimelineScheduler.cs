/*
 * Drives one flight's scripted timeline by polling. Each Advance call takes a single lock and
 * looks at the outstanding work in a fixed order: a pending failure command first, then speech
 * work, then a BeginEntry mutation, then non-speech work. Only when none of these claims the call
 * does it submit a new BeginEntry through the traffic manager. A finished begin uses the entry's
 * completion mode to pick the follow-up: either run an executable element and then a
 * CompleteNonSpeechEntry mutation, or run a speech sequence of waiting-for-mike, spoken delivery,
 * an optional mike-granted mark and a delivery submission. Task results are read with
 * GetAwaiter().GetResult() only after IsCompleted is true, so Advance does not wait on them. Any
 * thrown or unexpected result goes to SubmitFailure. NotifyMikeGranted can arrive between polls
 * and works on the same locked state.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SpaceTrafficControl;

/// <summary>
/// A flight-local cooperative mutation token. It never coordinates independent flights.
/// </summary>
internal sealed class FlightTimelineScheduler
    : IDisposable
{
    /// <summary>
    /// Guards every mutable field. Advance, NotifyMikeGranted, Dispose and the test and task
    /// getters take it, and the private Observe, Start and Submit helpers rely on their caller
    /// already holding it.
    /// </summary>
    private readonly object sync = new object();

    private readonly TrafficManager trafficManager;

    private readonly Flight flight;

    /// <summary>
    /// Counts the Advance calls still to be swallowed before the timeline is touched; each eligible
    /// call decrements it by one and returns false. For example, a value of 2 makes the first two
    /// calls on an active flight do nothing else.
    /// </summary>
    private int initialStaggerCyclesRemaining;

    /// <summary>
    /// Pending BeginEntry mutation. The beginEntry field below records which entry it was submitted
    /// for, so ObserveBegin can reject a result once the flight has moved to another entry.
    /// </summary>
    private Task<RouteAuthorityCommandCompletion>? beginTask;

    private ScriptTimelineEntry? beginEntry;

    /// <summary>
    /// Runs the executable element of an entry whose completion mode is None. When it finishes,
    /// nonSpeechCompletionTask carries the CompleteNonSpeechEntry mutation.
    /// </summary>
    private Task? nonSpeechExecutionTask;

    private ScriptTimelineEntry? nonSpeechEntry;

    private Task<RouteAuthorityCommandCompletion>? nonSpeechCompletionTask;

    /// <summary>
    /// Non-null while a speech entry is in progress. While it is set, Advance handles only failures
    /// and this work.
    /// </summary>
    private SpeechWork? speechWork;

    /// <summary>
    /// The single outstanding FailScript mutation. While it is pending, Advance reports activity
    /// but starts nothing else.
    /// </summary>
    private Task<RouteAuthorityCommandCompletion>? failureTask;

    private bool disposed;

    internal FlightTimelineScheduler(
        TrafficManager trafficManager,
        Flight flight,
        int initialStaggerCycles = 0)
    {
        // Zero means the first eligible Advance may already begin the timeline.
        if (initialStaggerCycles < 0)
            throw new ArgumentOutOfRangeException(nameof(initialStaggerCycles));

        this.trafficManager = trafficManager
            ?? throw new ArgumentNullException(nameof(trafficManager));
        this.flight = flight ?? throw new ArgumentNullException(nameof(flight));
        initialStaggerCyclesRemaining = initialStaggerCycles;
    }

    internal Flight Flight => flight;

    internal int InitialStaggerCyclesRemainingForTests
    {
        get
        {
            // Read under the lock because Advance decrements the counter.
            lock (sync)
                return initialStaggerCyclesRemaining;
        }
    }

    /// <summary>
    /// Returns the first unfinished task in a fixed priority: failure, begin, non-speech execution,
    /// non-speech completion, then the speech stages. When nothing is running, including after
    /// Dispose, it returns an already completed task.
    /// </summary>
    internal Task CurrentTask
    {
        get
        {
            lock (sync)
            {
                if (failureTask is not null && !failureTask.IsCompleted)
                    return failureTask;

                if (beginTask is not null && !beginTask.IsCompleted)
                    return beginTask;

                if (nonSpeechExecutionTask is not null && !nonSpeechExecutionTask.IsCompleted)
                    return nonSpeechExecutionTask;

                if (nonSpeechCompletionTask is not null && !nonSpeechCompletionTask.IsCompleted)
                    return nonSpeechCompletionTask;

                // Only the first unfinished speech stage is returned; finished stages are skipped.
                SpeechWork? currentSpeech = speechWork;
                if (currentSpeech is not null)
                {
                    if (currentSpeech.WaitingMutationTask is not null &&
                        !currentSpeech.WaitingMutationTask.IsCompleted)
                    {
                        return currentSpeech.WaitingMutationTask;
                    }

                    if (currentSpeech.MikeGrantedMutationTask is not null &&
                        !currentSpeech.MikeGrantedMutationTask.IsCompleted)
                    {
                        return currentSpeech.MikeGrantedMutationTask;
                    }

                    if (currentSpeech.DeliveryTask is not null &&
                        !currentSpeech.DeliveryTask.IsCompleted)
                    {
                        return currentSpeech.DeliveryTask;
                    }

                    if (currentSpeech.DeliveryMutationTask is not null &&
                        !currentSpeech.DeliveryMutationTask.IsCompleted)
                    {
                        return currentSpeech.DeliveryMutationTask;
                    }
                }

                return Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Returns true when this call observed pending or finished work or submitted something. It
    /// returns false when disposed, when the flight is inactive, when the call is swallowed by the
    /// stagger, or when no entry could be begun. Negative ticks throw.
    /// </summary>
    internal bool Advance(long ticks, bool isAdditionalInterference)
    {
        if (ticks < 0L)
            throw new ArgumentOutOfRangeException(nameof(ticks));

        FlightStatus schedulingSnapshot;
        lock (sync)
        {
            if (disposed || !flight.IsActiveState)
                return false;

            if (initialStaggerCyclesRemaining > 0)
            {
                initialStaggerCyclesRemaining -= 1;

                // The initial stagger only delays this flight by one cycle;
                // it does not prepare or advance the scripted timeline.
                return false;
            }

            // Called on every non-staggered Advance, even when a pending task then returns early.
            // The snapshot's TimelineProgress gates new begins, and the snapshot is later handed
            // to a non-speech element.
            schedulingSnapshot = flight.PrepareTimelineScheduling(ticks, isAdditionalInterference);
            // The early returns below report false, meaning nothing was begun.
            bool submitted = false;

            // Order matters: a pending or just-finished failure command takes the whole call, so
            // no other work is observed or started alongside it.
            if (ObserveFailure(ticks))
                return true;

            // While speech work exists, the begin and non-speech paths are not consulted.
            if (speechWork is not null)
                return submitted || ObserveSpeechWork(ticks);

            if (ObserveBegin(ticks, schedulingSnapshot))
                return true;

            if (ObserveNonSpeech(ticks))
                return true;

            // A new entry starts only for an active flight that is not retaining its presentation,
            // whose progress is not Pending, and whose current entry is waiting in
            // PendingPlayback.
            if (!flight.IsActiveState || flight.IsPresentationRetained)
                return submitted;

            if (schedulingSnapshot.TimelineProgress == ScriptTimelineProgressResult.Pending)
                return submitted;

            ScriptTimelineEntry? entry = flight.CurrentTimelineEntry;
            if (entry is null)
                return submitted;

            if (flight.TimelineRuntimeState != ScriptTimelineRuntimeState.PendingPlayback)
                return submitted;

            // Travel entries start without the route check; every other kind also needs its route
            // ready.
            if (entry.EntryKind != ScriptTimelineEntryKind.Travel
                && !flight.IsCurrentTimelineEntryRouteReady())
            {
                return submitted;
            }

            try
            {
                // beginEntry is set before submitting so the result can be matched to this entry.
                // If submission throws, it is cleared, FailScript is submitted instead, and the
                // call still returns true.
                beginEntry = entry;
                beginTask = trafficManager.SubmitTimelineMutationAsync(
                    flight,
                    RouteAuthorityTimelineMutationKind.BeginEntry,
                    ticks);
            }
            catch (Exception exception)
            {
                beginEntry = null;
                SubmitFailure(ticks, exception, "timeline-begin-submit");
            }

            return true;
        }
    }

    /// <summary>
    /// Records a mike grant only for required speech whose correlation id matches exactly
    /// (ordinal), and only once per speech work. Null requests, negative ticks, a disposed
    /// scheduler, mismatched ids and duplicate grants are ignored. The mark is submitted right
    /// away, stamped with the grant time, not on the next Advance.
    /// </summary>
    internal void NotifyMikeGranted(
        FlightMikeRequest request,
        long grantedAtTicks)
    {
        if (request is null || grantedAtTicks < 0L)
            return;

        lock (sync)
        {
            if (disposed ||
                speechWork is not { IsRequired: true } work ||
                !string.Equals(
                    request.RequestCorrelationId,
                    work.RequestCorrelationId,
                    StringComparison.Ordinal) ||
                work.MikeGrantedMutationTask is not null)
            {
                return;
            }

            try
            {
                work.MikeGrantedMutationTask =
                    trafficManager.SubmitTimelineMutationAsync(
                        flight,
                        RouteAuthorityTimelineMutationKind.MarkSpeechGranted,
                        grantedAtTicks);
            }
            catch (Exception exception)
            {
                SubmitFailure(grantedAtTicks, exception, "timeline-mike-submit");
            }
        }
    }

    /// <summary>
    /// Drops every tracked task without cancelling or awaiting it, so those results are never
    /// observed. Afterwards Advance and NotifyMikeGranted return without acting, and repeated calls
    /// do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
                return;

            disposed = true;
            beginTask = null;
            beginEntry = null;
            nonSpeechExecutionTask = null;
            nonSpeechEntry = null;
            nonSpeechCompletionTask = null;
            speechWork = null;
            failureTask = null;
        }
    }

    /// <summary>
    /// Returns false only when no failure command exists; otherwise it returns true so Advance
    /// stops here. A command that throws, or one ending in any state other than Executed or
    /// IgnoredStale, deactivates the flight. In every finished case the task is cleared, so a later
    /// failure can be submitted.
    /// </summary>
    private bool ObserveFailure(long ticks)
    {
        if (failureTask is null)
            return false;

        if (!failureTask.IsCompleted)
            return true;

        RouteAuthorityCommandCompletion completion;
        try
        {
            completion = failureTask.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "FlightTimelineScheduler: failure command failed for "
                + flight.FlightInstanceId + ": " + exception.Message);
            Trace.TraceInformation(exception.ToString());
            StcDebugFlightDiagnostics.LogRuntimeFailure(
                flight,
                exception,
                "timeline-failure-observation");
            flight.DeactivateFromAuthority();
            failureTask = null;
            return true;
        }

        if (completion.State != RouteAuthorityCommandCompletionState.IgnoredStale &&
            completion.State != RouteAuthorityCommandCompletionState.Executed)
        {
            flight.DeactivateFromAuthority();
        }

        failureTask = null;
        return true;
    }

    /// <summary>
    /// Consumes a finished BeginEntry result. Stale results are dropped quietly. Unsuccessful
    /// results, and results for an entry that is no longer the flight's current one (compared by
    /// reference), submit FailScript. Otherwise the completion mode picks the follow-up:
    /// SpeechDelivery starts speech work, None runs the element, Timer needs nothing more here, and
    /// any other mode fails the script.
    /// </summary>
    private bool ObserveBegin(long ticks, FlightStatus schedulingSnapshot)
    {
        if (beginTask is null)
            return false;

        if (!beginTask.IsCompleted)
            return true;

        RouteAuthorityCommandCompletion beginCompletion;
        ScriptTimelineEntry? entry;
        try
        {
            beginCompletion = beginTask.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            beginTask = null;
            SubmitFailure(ticks, exception, "timeline-begin");
            return true;
        }

        // Both fields are cleared before branching, so a later Advance can submit a new begin
        // whatever happens below.
        entry = beginEntry;
        beginTask = null;
        beginEntry = null;

        if (beginCompletion.State == RouteAuthorityCommandCompletionState.IgnoredStale)
            return true;
        if (!beginCompletion.Succeeded)
        {
            SubmitFailure(ticks);
            return true;
        }

        if (entry is null || !ReferenceEquals(entry, flight.CurrentTimelineEntry))
        {
            SubmitFailure(ticks);
            return true;
        }

        switch (entry.CompletionMode)
        {
            case ScriptTimelineCompletionMode.SpeechDelivery:
                // ConversationStarted and the snapshot flag may be null; only an explicit true
                // counts.
                StartSpeechWork(
                    entry,
                    ticks,
                    beginCompletion.ConversationStarted == true,
                    schedulingSnapshot?.IsAdditionalInterference == true);
                break;

            case ScriptTimelineCompletionMode.None:
                StartNonSpeechWork(entry, schedulingSnapshot, ticks);
                break;

            case ScriptTimelineCompletionMode.Timer:
                break;

            default:
                SubmitFailure(ticks);
                break;
        }

        return true;
    }

    /// <summary>
    /// Works in two phases. First it waits for the executable element; when that finishes without
    /// throwing, it submits CompleteNonSpeechEntry at this tick. Then it waits for that mutation
    /// and requires success with progress Advanced. A missing progress value counts as not advanced
    /// and fails the script, while a stale result is simply dropped.
    /// </summary>
    private bool ObserveNonSpeech(long ticks)
    {
        if (nonSpeechExecutionTask is not null)
        {
            if (!nonSpeechExecutionTask.IsCompleted)
                return true;

            try
            {
                nonSpeechExecutionTask.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                nonSpeechExecutionTask = null;
                nonSpeechEntry = null;
                SubmitFailure(ticks, exception, "timeline-nonspeech");
                return true;
            }

            // Cleared before submitting, so the next call moves to the completion phase, or finds
            // nothing if submission throws.
            nonSpeechExecutionTask = null;
            try
            {
                nonSpeechCompletionTask = trafficManager.SubmitTimelineMutationAsync(
                    flight,
                    RouteAuthorityTimelineMutationKind.CompleteNonSpeechEntry,
                    ticks);
            }
            catch (Exception exception)
            {
                nonSpeechEntry = null;
                SubmitFailure(ticks, exception, "timeline-nonspeech-submit");
            }

            return true;
        }

        if (nonSpeechCompletionTask is null)
            return false;

        if (!nonSpeechCompletionTask.IsCompleted)
            return true;

        RouteAuthorityCommandCompletion completion;
        try
        {
            completion = nonSpeechCompletionTask.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            nonSpeechCompletionTask = null;
            nonSpeechEntry = null;
            SubmitFailure(ticks, exception, "timeline-nonspeech-completion");
            return true;
        }

        nonSpeechCompletionTask = null;
        nonSpeechEntry = null;

        if (completion.State == RouteAuthorityCommandCompletionState.IgnoredStale)
            return true;
        if (!completion.Succeeded ||
            completion.TimelineProgress.GetValueOrDefault() != ScriptTimelineProgressResult.Advanced)
        {
            SubmitFailure(ticks);
        }

        return true;
    }

    /// <summary>
    /// Steps through one speech entry and returns true at the first stage still running: the
    /// waiting-for-mike submission, the spoken delivery, a pending mike-grant mark, then the
    /// delivery submission and its result. Every outcome of the delivery submission clears the
    /// work. A Failed progress is accepted without a further FailScript, but any other progress
    /// that is not Advanced submits one.
    /// </summary>
    private bool ObserveSpeechWork(long ticks)
    {
        SpeechWork? work = speechWork;
        if (work is null)
            return false;

        if (work.WaitingMutationTask is not null)
        {
            if (!work.WaitingMutationTask.IsCompleted)
                return true;

            RouteAuthorityCommandCompletion waitingCompletion;
            try
            {
                waitingCompletion = work.WaitingMutationTask.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                work.WaitingMutationTask = null;
                SubmitFailure(ticks, exception, "timeline-speech-wait");
                return true;
            }

            work.WaitingMutationTask = null;
            if (waitingCompletion.State == RouteAuthorityCommandCompletionState.IgnoredStale)
                return true;
            if (!waitingCompletion.Succeeded)
            {
                SubmitFailure(ticks);
                return true;
            }
        }

        if (work.Delivery is null)
        {
            // DeliveryTask is assigned before speechWork in StartSpeechWork, so it is non-null
            // here.
            if (!work.DeliveryTask!.IsCompleted)
                return true;

            try
            {
                // A null or partly filled result is normalized. A thrown exception becomes a
                // Failed delivery completed at this tick, so the flow goes on to submit it instead
                // of stalling.
                work.Delivery = NormalizeDelivery(work, work.DeliveryTask.GetAwaiter().GetResult());
            }
            catch (Exception exception)
            {
                work.Delivery = CreateFailureDelivery(
                    work,
                    "speech-delivery-task-failed=" + exception.GetType().Name,
                    ticks);
                Trace.TraceWarning(
                    "FlightTimelineScheduler: speech delivery task failed for "
                    + flight.FlightInstanceId + ": " + exception.Message);
                Trace.TraceInformation(exception.ToString());
                StcDebugFlightDiagnostics.LogRuntimeFailure(
                    flight, exception, "speech-delivery", work.Entry);
            }
        }

        // A completed task can still report a pending delivery; the scheduler keeps waiting.
        if (work.Delivery.IsPending)
            return true;

        // Only a delivered outcome waits for the mike-grant mark; any other finished outcome goes
        // straight to submission.
        if (work.Delivery.IsDelivered &&
            work.MikeGrantedMutationTask is not null &&
            !work.MikeGrantedMutationTask.IsCompleted)
        {
            return true;
        }

        if (work.DeliveryMutationTask is null)
        {
            // The completion time is never earlier than when the speech started;
            // GetCompletionTicks shows how it is chosen.
            long completionTicks = GetCompletionTicks(
                work.Delivery,
                work.StartedAtTicks,
                ticks);
            work.DeliveryMutationTask = trafficManager.SubmitSpeechDeliveryAsync(
                flight,
                work.Delivery,
                completionTicks,
                work.IsRequired,
                work.ConversationStarted);
            return true;
        }

        if (!work.DeliveryMutationTask.IsCompleted)
            return true;

        RouteAuthorityCommandCompletion completion;
        try
        {
            completion = work.DeliveryMutationTask.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            speechWork = null;
            SubmitFailure(ticks, exception, "timeline-speech-delivery");
            return true;
        }

        if (completion.State == RouteAuthorityCommandCompletionState.IgnoredStale)
        {
            speechWork = null;
            return true;
        }

        if (!completion.Succeeded)
        {
            speechWork = null;
            SubmitFailure(ticks);
            return true;
        }

        if (completion.TimelineProgress.GetValueOrDefault() == ScriptTimelineProgressResult.Failed)
        {
            speechWork = null;
            return true;
        }

        if (completion.TimelineProgress.GetValueOrDefault() != ScriptTimelineProgressResult.Advanced)
        {
            speechWork = null;
            SubmitFailure(ticks);
            return true;
        }

        speechWork = null;
        return true;
    }

    /// <summary>
    /// A null task from Execute is treated as already finished, so the next Advance goes straight
    /// to the completion mutation. A missing snapshot is replaced by a default FlightStatus.
    /// </summary>
    private void StartNonSpeechWork(
        ScriptTimelineEntry entry,
        FlightStatus? schedulingSnapshot,
        long ticks)
    {
        nonSpeechEntry = entry;
        try
        {
            nonSpeechExecutionTask = entry.ExecutableElement.Execute(
                flight,
                trafficManager,
                schedulingSnapshot ?? new FlightStatus());
            if (nonSpeechExecutionTask is null)
                nonSpeechExecutionTask = Task.CompletedTask;
        }
        catch (Exception exception)
        {
            nonSpeechEntry = null;
            SubmitFailure(ticks, exception, "timeline-nonspeech-start");
        }
    }

    private void StartSpeechWork(
        ScriptTimelineEntry entry,
        long ticks,
        bool conversationStarted,
        bool isAdditionalInterference)
    {
        // Speech counts as required unless the selected script's category is Flavor; a flight with
        // no selected script counts as required.
        bool isRequired = flight.SelectedScript?.Category.GetValueOrDefault() != ScriptCategory.Flavor;
        string requestCorrelationId = flight.CreateSpeechDiagnosticCorrelationId();
        var work = new SpeechWork
        {
            Entry = entry,
            RequestCorrelationId = requestCorrelationId,
            StepCorrelationId = flight.CurrentTimelineCueId,
            IsRequired = isRequired,
            ConversationStarted = conversationStarted,
            StartedAtTicks = ticks,
        };

        // The waiting-for-mike result is submitted with no completion time before speaking starts.
        // Both calls share requestCorrelationId, so NotifyMikeGranted and the delivery result can
        // be matched to this work.
        SpeechDeliveryResult waiting = SpeechDeliveryResult.WaitingForMike(
            requestCorrelationId,
            flight.FlightInstanceId,
            flight.CurrentPlanId,
            flight.CurrentScenarioSignature,
            flight.CurrentTimelineCueId,
            flight.CurrentTimelineStepId,
            flight.CurrentTimelineStepOrder,
            "waiting-for-mike");

        try
        {
            work.WaitingMutationTask = trafficManager.SubmitSpeechDeliveryAsync(
                flight,
                waiting,
                null,
                isRequired,
                conversationStarted);

            work.DeliveryTask = trafficManager.SpeakTimelineLineAsync(
                flight,
                entry.ScriptLine!,
                isAdditionalInterference,
                requestCorrelationId);
            // Assigned only after both calls return. If either throws, no work is kept and
            // FailScript is submitted, but a waiting submission already made is not withdrawn.
            speechWork = work;
        }
        catch (Exception exception)
        {
            SubmitFailure(ticks, exception, "timeline-speech-start");
        }
    }

    /// <summary>
    /// The exception is logged under its source even when a failure is already pending. Only the
    /// first failure submits FailScript, with negative ticks clamped to zero. If that submission
    /// itself throws, the flight is deactivated directly.
    /// </summary>
    private void SubmitFailure(
        long ticks,
        Exception? failureException = null,
        string source = "timeline-scheduler")
    {
        if (failureException is not null)
            StcDebugFlightDiagnostics.LogRuntimeFailure(flight, failureException, source);

        if (failureTask is not null)
            return;

        try
        {
            failureTask = trafficManager.SubmitTimelineMutationAsync(
                flight,
                RouteAuthorityTimelineMutationKind.FailScript,
                Math.Max(0L, ticks));
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "FlightTimelineScheduler: could not submit failure for "
                + flight.FlightInstanceId + ": " + exception.Message);
            Trace.TraceInformation(exception.ToString());
            StcDebugFlightDiagnostics.LogRuntimeFailure(
                flight,
                exception,
                "timeline-failure-submit");
            flight.DeactivateFromAuthority();
        }
    }

    /// <summary>
    /// Fills each missing identifying field from the speech work or the flight's current values and
    /// keeps the outcome, timings, durations and detail unchanged. A null delivery becomes a Failed
    /// result stamped at the current Stopwatch timestamp.
    /// </summary>
    private SpeechDeliveryResult NormalizeDelivery(
        SpeechWork work,
        SpeechDeliveryResult? delivery)
    {
        if (delivery is null)
        {
            delivery = CreateFailureDelivery(
                work,
                "speech-result-missing",
                Stopwatch.GetTimestamp());
        }

        SpeechDeliveryOutcome outcome = delivery.Outcome;
        string requestCorrelationId = delivery.RequestCorrelationId ?? work.RequestCorrelationId;
        string flightInstanceId = delivery.FlightInstanceId ?? flight.FlightInstanceId;
        string planId = delivery.PlanId ?? flight.CurrentPlanId;
        string scenarioSignature = delivery.ScenarioSignature ?? flight.CurrentScenarioSignature;
        string stepCorrelationId = delivery.StepCorrelationId ?? work.StepCorrelationId;
        string? stepId = delivery.StepId ?? work.Entry.StepId;
        int stepOrder = delivery.StepOrder ?? work.Entry.Order;

        return new SpeechDeliveryResult(
            outcome,
            requestCorrelationId,
            flightInstanceId,
            planId,
            scenarioSignature,
            stepCorrelationId,
            stepId,
            stepOrder,
            delivery.EnqueuedAtTicks,
            delivery.StartedAtTicks,
            delivery.PlaybackStartedAtTicks,
            delivery.CompletedAtTicks,
            delivery.ExpectedDuration,
            delivery.ObservedDuration,
            delivery.Detail);
    }

    /// <summary>
    /// The completion time is raised to the work's start when it is earlier. For example, a start
    /// of 1000 with a given 900 yields 1000.
    /// </summary>
    private SpeechDeliveryResult CreateFailureDelivery(
        SpeechWork work,
        string detail,
        long completedAtTicks)
    {
        return new SpeechDeliveryResult(
            SpeechDeliveryOutcome.Failed,
            work.RequestCorrelationId,
            flight.FlightInstanceId,
            flight.CurrentPlanId,
            flight.CurrentScenarioSignature,
            work.StepCorrelationId,
            work.Entry.StepId,
            work.Entry.Order,
            completedAtTicks: Math.Max(completedAtTicks, work.StartedAtTicks),
            detail: detail);
    }

    /// <summary>
    /// Uses the delivery's own completion time when it is present and at least minimumTicks.
    /// Otherwise it takes the largest of minimumTicks, observedTicks and the current timestamp. For
    /// example, minimum 500, reported 400, observed 700 and timestamp 650 yield 700.
    /// </summary>
    private static long GetCompletionTicks(
        SpeechDeliveryResult? delivery,
        long minimumTicks,
        long observedTicks)
    {
        if (delivery?.CompletedAtTicks is long completedAtTicks &&
            completedAtTicks >= minimumTicks)
        {
            return completedAtTicks;
        }

        return Math.Max(
            minimumTicks,
            Math.Max(observedTicks, Stopwatch.GetTimestamp()));
    }

    /// <summary>
    /// Per-entry speech state. Init-only identity fields are fixed at start, and the settable task
    /// fields fill in as stages advance, always under the scheduler's lock.
    /// </summary>
    private sealed class SpeechWork
    {
        internal required ScriptTimelineEntry Entry { get; init; }

        internal required string RequestCorrelationId { get; init; }

        internal required string StepCorrelationId { get; init; }

        internal required bool IsRequired { get; init; }

        internal required bool ConversationStarted { get; init; }

        internal required long StartedAtTicks { get; init; }

        internal Task<RouteAuthorityCommandCompletion>? WaitingMutationTask { get; set; }

        internal Task<SpeechDeliveryResult>? DeliveryTask { get; set; }

        internal Task<RouteAuthorityCommandCompletion>? MikeGrantedMutationTask { get; set; }

        /// <summary>
        /// Null until the delivery task is observed; then it holds the normalized or failure result
        /// that gets submitted.
        /// </summary>
        internal SpeechDeliveryResult? Delivery { get; set; }

        internal Task<RouteAuthorityCommandCompletion>? DeliveryMutationTask { get; set; }
    }
}
