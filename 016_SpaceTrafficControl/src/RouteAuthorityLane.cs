/*
 * Defines the validated command objects for route-authority operations, their result and
 * completion records, and a lane that runs those commands one at a time on a background task.
 * Submit admits each command synchronously under one lock and assigns it a sequence number. It
 * queues a work item and releases a semaphore. ConsumeAsync dequeues items in FIFO order and
 * passes each to the executor, and ExecuteAsync turns the outcome into a completion on the
 * submitter's task. Cleanup and shutdown commands switch the lane to Stopping, reject the queued
 * work, and are the last commands a run admits. StopAsync waits for the consumer to retire,
 * Restart needs that consumer to have finished, and Dispose stops the lane before it disposes the
 * semaphore.
 */
using System.Diagnostics;

namespace SpaceTrafficControl;

/// <summary>
/// The validated command requesting one authority-owned timeline mutation.
/// Execution remains in the later process coordinator.
/// </summary>
internal sealed class RouteAuthorityTimelineMutationCommand : RouteAuthorityCommand
{
    internal RouteAuthorityTimelineMutationCommand(
        RouteAuthorityCommandIdentity identity,
        RouteAuthorityTimelineMutationKind mutation,
        long monotonicTicks)
        : base(RouteAuthorityCommandKind.TimelineMutation, identity)
    {
        // Enum.IsDefined rejects integers cast into the enum that match no declared member, so an
        // out-of-range mutation kind fails here rather than in the executor.
        if (!Enum.IsDefined(mutation))
        {
            throw new ArgumentOutOfRangeException(nameof(mutation));
        }

        // A timeline mutation needs all three identities. Whitespace-only strings count as
        // missing, so a cue id of "  " is rejected.
        if (identity.PlanScenarioIdentity == null
            || string.IsNullOrWhiteSpace(identity.FlightInstanceId)
            || string.IsNullOrWhiteSpace(identity.CueId))
        {
            throw new ArgumentException(
                "A timeline mutation requires flight, plan, and cue identities.",
                nameof(identity));
        }

        // Zero ticks are accepted; only negative timestamps are refused.
        if (monotonicTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(monotonicTicks));
        }

        Mutation = mutation;
        MonotonicTicks = monotonicTicks;
    }

    public RouteAuthorityTimelineMutationKind Mutation { get; }
    public long MonotonicTicks { get; }
}

/// <summary>
/// The validated command requesting cancellation of one live flight's route.
/// It does not execute the flight's cancellation cue path directly.
/// </summary>
internal sealed class RouteAuthorityFlightCancellationCommand : RouteAuthorityCommand
{
    /// <summary>
    /// Unlike a timeline mutation, cancellation needs no cue id, only the flight and plan
    /// identities.
    /// </summary>
    internal RouteAuthorityFlightCancellationCommand(
        RouteAuthorityCommandIdentity identity,
        FlightRouteCancellationReason reason,
        long monotonicTicks)
        : base(RouteAuthorityCommandKind.FlightCancellation, identity)
    {
        if (identity.PlanScenarioIdentity == null
            || string.IsNullOrWhiteSpace(identity.FlightInstanceId))
        {
            throw new ArgumentException(
                "Flight cancellation requires a flight and plan identity.", nameof(identity));
        }

        // None is a declared member, so Enum.IsDefined accepts it; it is refused separately so
        // that every cancellation carries a concrete reason.
        if (!Enum.IsDefined(reason) || reason == FlightRouteCancellationReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (monotonicTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(monotonicTicks));
        }

        Reason = reason;
        MonotonicTicks = monotonicTicks;
    }

    public FlightRouteCancellationReason Reason { get; }
    public long MonotonicTicks { get; }
}

/// <summary>
/// Registration currently known about a flight before it has a committed route.
/// </summary>
internal sealed class RouteAuthorityFlightRegistration
{
    internal RouteAuthorityFlightRegistration(RouteAuthorityCommandIdentity identity)
    {
        // The null-conditional makes a null identity fail with this ArgumentException instead of a
        // NullReferenceException.
        if (identity?.PlanScenarioIdentity == null
            || string.IsNullOrWhiteSpace(identity.FlightInstanceId))
        {
            throw new ArgumentException(
                "A flight registration requires a flight and plan identity.", nameof(identity));
        }

        Identity = identity;
    }

    public RouteAuthorityCommandIdentity Identity { get; }
}

/// <summary>
/// Requests process-owned registration after public callback path validation.
/// </summary>
internal sealed class RouteAuthorityFlightAddedCommand : RouteAuthorityCommand
{
    /// <summary>
    /// The base constructor needs the identity before the body can run, so the null check on
    /// registration is done inline in the base argument with a throw expression.
    /// </summary>
    internal RouteAuthorityFlightAddedCommand(RouteAuthorityFlightRegistration registration)
        : base(RouteAuthorityCommandKind.FlightAdded, registration?.Identity ?? throw new ArgumentNullException(nameof(registration)))
        => Registration = registration;

    public RouteAuthorityFlightRegistration Registration { get; }
}

/// <summary>
/// Requests process-owned removal of one previously registered flight.
/// It does not dispose native route or playback resources directly.
/// </summary>
internal sealed class RouteAuthorityFlightRemovedCommand : RouteAuthorityCommand
{
    /// <summary>
    /// Removal applies the same identity checks as cancellation but takes no reason or timestamp.
    /// </summary>
    internal RouteAuthorityFlightRemovedCommand(RouteAuthorityCommandIdentity identity)
        : base(RouteAuthorityCommandKind.FlightRemoved, identity)
    {
        if (identity.PlanScenarioIdentity == null
            || string.IsNullOrWhiteSpace(identity.FlightInstanceId))
        {
            throw new ArgumentException(
                "Flight removal requires a flight and plan identity.", nameof(identity));
        }
    }
}

/// <summary>
/// Immutable outcome of the future bounded creation adapter.
/// Route-sampling exceptions can therefore never unwind the planner coordinator.
/// </summary>
internal sealed class RouteAuthorityCreationResult
{
    internal RouteAuthorityCreationResult(
        RouteAuthorityCommandIdentity identity,
        IRouteAuthorityCreationCandidate? candidate = null,
        Exception? error = null,
        RouteAuthorityCommandIdentity? requestIdentity = null)
    {
        // Every result must name a flight instance, even a failed one.
        if (identity == null || string.IsNullOrWhiteSpace(identity.FlightInstanceId))
        {
            throw new ArgumentException(
                "A creation result requires a flight instance identity.", nameof(identity));
        }

        // A plan and scenario identity is required only when a candidate is present, so a failure
        // can still be reported for a flight whose plan was never resolved.
        if (candidate != null && identity.PlanScenarioIdentity == null)
        {
            throw new ArgumentException(
                "A successful creation result requires a plan and scenario identity.",
                nameof(identity));
        }

        // At least one of candidate and error must be set. Both may be set, and then Succeeded is
        // false.
        if (candidate == null && error == null)
        {
            throw new ArgumentException(
                "A creation result must contain a candidate or an error.", nameof(candidate));
        }

        // The request identity is optional, but if one is given it must name a flight.
        if (requestIdentity != null && string.IsNullOrWhiteSpace(requestIdentity.FlightInstanceId))
        {
            throw new ArgumentException(
                "A creation request identity requires a flight instance identity.",
                nameof(requestIdentity));
        }

        Identity = identity;
        Candidate = candidate;
        Error = error;
        RequestIdentity = requestIdentity;
    }

    public RouteAuthorityCommandIdentity Identity { get; }
    public RouteAuthorityCommandIdentity? RequestIdentity { get; }
    public IRouteAuthorityCreationCandidate? Candidate { get; }
    public Exception? Error { get; }
    /// <summary>
    /// Success needs a candidate and no error, so a result that carries both still counts as
    /// failed.
    /// </summary>
    public bool Succeeded => Candidate != null && Error == null;
}

/// <summary>
/// Carries one completed off-lane creation attempt back through normal admission.
/// </summary>
internal sealed class RouteAuthorityCreationCandidateCompletedCommand : RouteAuthorityCommand
{
    /// <summary>
    /// The null check on result is done inline for the same reason as in the flight-added command:
    /// the base call needs the identity first.
    /// </summary>
    internal RouteAuthorityCreationCandidateCompletedCommand(RouteAuthorityCreationResult result)
        : base(RouteAuthorityCommandKind.CreationCandidateCompleted, result?.Identity ?? throw new ArgumentNullException(nameof(result)))
        => Result = result;

    public RouteAuthorityCreationResult Result { get; }
}

/// <summary>
/// The validated command requesting that all live-flight state be cleaned up.
/// Execution remains in the later process coordinator.
/// </summary>
internal sealed class RouteAuthorityLifecycleCleanupCommand : RouteAuthorityCommand
{
    /// <summary>
    /// Cleanup uses a session-scoped identity built from the traffic session generation rather than
    /// a flight identity. The lane treats it as a lifecycle boundary.
    /// </summary>
    internal RouteAuthorityLifecycleCleanupCommand(
        long trafficSessionGeneration,
        RouteAuthorityCleanupReason reason,
        long monotonicTicks)
        : base(
            RouteAuthorityCommandKind.LifecycleCleanup,
            RouteAuthorityCommandIdentity.ForSession(trafficSessionGeneration))
    {
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (monotonicTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(monotonicTicks));
        }

        Reason = reason;
        MonotonicTicks = monotonicTicks;
    }

    public RouteAuthorityCleanupReason Reason { get; }
    public long MonotonicTicks { get; }
}

/// <summary>
/// The validated command requesting coordinator shutdown.
/// Execution remains in the later process coordinator.
/// </summary>
internal sealed class RouteAuthorityShutdownCommand : RouteAuthorityCommand
{
    internal RouteAuthorityShutdownCommand(
        long trafficSessionGeneration,
        RouteAuthorityShutdownReason reason,
        long monotonicTicks)
        : base(
            RouteAuthorityCommandKind.Shutdown,
            RouteAuthorityCommandIdentity.ForSession(trafficSessionGeneration))
    {
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (monotonicTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(monotonicTicks));
        }

        Reason = reason;
        MonotonicTicks = monotonicTicks;
    }

    public RouteAuthorityShutdownReason Reason { get; }
    public long MonotonicTicks { get; }
}

/// <summary>
/// Immutable result returned by the operation-specific future executor.
/// </summary>
internal sealed class RouteAuthorityCommandExecutionResult
{
    /// <summary>
    /// The constructor is private and accepts only four states. An executor therefore cannot report
    /// a rejection or coalesced state; the lane creates those itself.
    /// </summary>
    private RouteAuthorityCommandExecutionResult(
        RouteAuthorityCommandCompletionState state,
        string? detail,
        Exception? error,
        ScriptTimelineProgressResult? timelineProgress,
        bool? conversationStarted)
    {
        if (state != RouteAuthorityCommandCompletionState.Succeeded
            && state != RouteAuthorityCommandCompletionState.Failed
            && state != RouteAuthorityCommandCompletionState.IgnoredStale
            && state != RouteAuthorityCommandCompletionState.Cancelled)
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }

        State = state;
        // Blank detail becomes null and other detail is trimmed, so "  timeout " is stored as
        // "timeout".
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        Error = error;
        TimelineProgress = timelineProgress;
        ConversationStarted = conversationStarted;
    }


    /// <summary>
    /// Success carries optional timeline progress and a conversation flag; its error is always
    /// null.
    /// </summary>
    internal static RouteAuthorityCommandExecutionResult Succeeded(
        string? detail = null,
        ScriptTimelineProgressResult? timelineProgress = null,
        bool? conversationStarted = null)
    {
        return new RouteAuthorityCommandExecutionResult(
            RouteAuthorityCommandCompletionState.Succeeded,
            detail,
            null,
            timelineProgress,
            conversationStarted);
    }


    /// <summary>
    /// A failure must carry an exception. Null throws before any instance is built, so every Failed
    /// result the lane sees has an Error.
    /// </summary>
    internal static RouteAuthorityCommandExecutionResult Failed(
        Exception error,
        string? detail = null)
    {
        return new RouteAuthorityCommandExecutionResult(
            RouteAuthorityCommandCompletionState.Failed,
            detail,
            error ?? throw new ArgumentNullException(nameof(error)),
            timelineProgress: null,
            conversationStarted: null);
    }


    /// <summary>
    /// The detail parameter is required, but the constructor still turns a blank string into null.
    /// </summary>
    internal static RouteAuthorityCommandExecutionResult IgnoredStale(string detail)
    {
        return new RouteAuthorityCommandExecutionResult(
            RouteAuthorityCommandCompletionState.IgnoredStale,
            detail,
            null,
            timelineProgress: null,
            conversationStarted: null);
    }


    /// <summary>
    /// Cancelled may carry the cancellation exception. ExecuteAsync passes its
    /// OperationCanceledException here, and unlike Failed it is not added to the observed failures.
    /// </summary>
    internal static RouteAuthorityCommandExecutionResult Cancelled(
        string? detail = null,
        Exception? error = null)
    {
        return new RouteAuthorityCommandExecutionResult(
            RouteAuthorityCommandCompletionState.Cancelled,
            detail,
            error,
            timelineProgress: null,
            conversationStarted: null);
    }

    public RouteAuthorityCommandCompletionState State { get; }
    public string? Detail { get; }
    public Exception? Error { get; }
    public ScriptTimelineProgressResult? TimelineProgress { get; }
    public bool? ConversationStarted { get; }
}

/// <summary>
/// Immutable result returned to the caller that submitted a command.
/// </summary>
internal sealed class RouteAuthorityCommandCompletion
{
    /// <summary>
    /// The state is not checked here, because this type also carries the admission-rejection and
    /// Coalesced states that the lane produces without the executor.
    /// </summary>
    internal RouteAuthorityCommandCompletion(
        IRouteAuthorityCommand command,
        RouteAuthorityCommandCompletionState state,
        string? detail = null,
        Exception? error = null,
        ScriptTimelineProgressResult? timelineProgress = null,
        bool? conversationStarted = null)
    {
        Command = command ?? throw new ArgumentNullException(nameof(command));
        State = state;
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        Error = error;
        TimelineProgress = timelineProgress;
        ConversationStarted = conversationStarted;
    }

    public IRouteAuthorityCommand Command { get; }
    public RouteAuthorityCommandCompletionState State { get; }
    public string? Detail { get; }
    public Exception? Error { get; }
    public ScriptTimelineProgressResult? TimelineProgress { get; }
    public bool? ConversationStarted { get; }
    /// <summary>
    /// Only Succeeded counts. IgnoredStale, Cancelled, Coalesced and every rejection report false.
    /// </summary>
    public bool Succeeded => State == RouteAuthorityCommandCompletionState.Succeeded;
}

/// <summary>
/// Immediate admission result including the caller-owned completion task.
/// </summary>
internal sealed class RouteAuthoritySubmission
{
    /// <summary>
    /// Accepted submissions carry sequences from 1 upward; rejected ones carry 0.
    /// </summary>
    internal RouteAuthoritySubmission(
        IRouteAuthorityCommand command,
        RouteAuthorityAdmissionState admission,
        Task<RouteAuthorityCommandCompletion> completion,
        long sequence)
    {
        Command = command ?? throw new ArgumentNullException(nameof(command));
        Admission = admission;
        Completion = completion ?? throw new ArgumentNullException(nameof(completion));
        Sequence = sequence;
    }

    public IRouteAuthorityCommand Command { get; }
    public RouteAuthorityAdmissionState Admission { get; }
    public Task<RouteAuthorityCommandCompletion> Completion { get; }
    public long Sequence { get; }
}

/// <summary>
/// Bounded observable record of a failure isolated by the route-authority lane.
/// </summary>
internal sealed class RouteAuthorityCommandFailure
{
    internal RouteAuthorityCommandFailure(IRouteAuthorityCommand command, Exception error)
    {
        Command = command ?? throw new ArgumentNullException(nameof(command));
        Error = error ?? throw new ArgumentNullException(nameof(error));
        // The value is a raw Stopwatch timestamp, not DateTime ticks. Compare it with other
        // Stopwatch.GetTimestamp values and convert it with Stopwatch.Frequency.
        ObservedAtTicks = Stopwatch.GetTimestamp();
    }

    public IRouteAuthorityCommand Command { get; }
    public Exception Error { get; }
    public long ObservedAtTicks { get; }
}

/// <summary>
/// Dedicated bounded FIFO consumer. Synchronous admission never awaits execution.
/// </summary>
internal sealed class RouteAuthorityLane : IDisposable
{
    /// <summary>
    /// Only the newest 32 failures are kept; RecordFailure drops the oldest beyond this cap.
    /// </summary>
    private const int MaximumObservedFailures = 32;

    /// <summary>
    /// Command and CompletionSource are settable so that a queued route tick can be replaced in
    /// place, keeping its queue position and its original Sequence.
    /// </summary>
    private sealed class WorkItem
    {
        internal WorkItem(
            IRouteAuthorityCommand command,
            TaskCompletionSource<RouteAuthorityCommandCompletion> completionSource,
            long sequence,
            bool isRouteTick)
        {
            Command = command;
            CompletionSource = completionSource;
            Sequence = sequence;
            IsRouteTick = isRouteTick;
        }

        internal IRouteAuthorityCommand Command { get; set; }
        internal TaskCompletionSource<RouteAuthorityCommandCompletion> CompletionSource { get; set; }
        internal long Sequence { get; }
        internal bool IsRouteTick { get; }
    }

    /// <summary>
    /// All access to the queue, the failure history, the state fields and pendingRouteTick happens
    /// under sync.
    /// </summary>
    private readonly Queue<WorkItem> queue = new();
    private readonly Queue<RouteAuthorityCommandFailure> observedFailures = new();
    /// <summary>
    /// The semaphore is released once per enqueued item, and once more by the first StopAsync of a
    /// run to wake the consumer so it can exit.
    /// </summary>
    private readonly SemaphoreSlim workSignal = new(0);
    private readonly IRouteAuthorityCommandExecutor executor;
    private readonly int maximumQueuedCommands;
    private Task? consumerTask;
    private Task? stopTask;
    /// <summary>
    /// Holds the route tick that is still waiting in the queue. It is cleared when that tick is
    /// dequeued, when queued work is rejected, or on Restart.
    /// </summary>
    private WorkItem? pendingRouteTick;
    private RouteAuthorityLaneState state;
    private long nextSequence;
    /// <summary>
    /// Ensures that at most one cleanup or shutdown command is admitted per run. Restart resets it.
    /// </summary>
    private bool lifecycleBoundaryAdmitted;
    private bool signalDisposed;
    private readonly object sync = new();

    /// <summary>
    /// The consumer starts at once. The capacity must be positive and limits only non-boundary
    /// commands.
    /// </summary>
    internal RouteAuthorityLane(
        IRouteAuthorityCommandExecutor executor,
        int maximumQueuedCommands = 256)
    {
        this.executor = executor ?? throw new ArgumentNullException(nameof(executor));
        if (maximumQueuedCommands <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumQueuedCommands));
        }

        this.maximumQueuedCommands = maximumQueuedCommands;
        consumerTask = Task.Run(ConsumeAsync);
    }

    internal RouteAuthorityLaneState State
    {
        get
        {
            lock (sync)
            {
                return state;
            }
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the consumer keeps
    /// recording failures.
    /// </summary>
    internal IReadOnlyList<RouteAuthorityCommandFailure> ObservedFailures
    {
        get
        {
            lock (sync)
            {
                return new List<RouteAuthorityCommandFailure>(observedFailures).AsReadOnly();
            }
        }
    }

    /// <summary>
    /// Admission never waits on execution. Every path returns at once with a submission whose task
    /// is either already completed, for rejections, or completed later by the consumer.
    /// </summary>
    internal RouteAuthoritySubmission Submit(IRouteAuthorityCommand command)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        // RunContinuationsAsynchronously keeps callers' await continuations from running inline
        // inside TrySetResult, which happens under the lock or on the consumer.
        var completion = new TaskCompletionSource<RouteAuthorityCommandCompletion>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var lifecycleBoundary = IsLifecycleBoundary(command);

        lock (sync)
        {
            if (state == RouteAuthorityLaneState.Disposed)
            {
                return CreateRejectedSubmission(
                    command,
                    RouteAuthorityAdmissionState.RejectedDisposed,
                    RouteAuthorityCommandCompletionState.RejectedDisposed,
                    completion);
            }

            // The first boundary submitted while Running switches the lane to Stopping and rejects
            // the queued ordinary work. The boundary itself is still admitted further down.
            if (lifecycleBoundary && state == RouteAuthorityLaneState.Running)
            {
                state = RouteAuthorityLaneState.Stopping;
                RejectQueuedCommandsUnderLock();
            }

            // Once Stopping, every ordinary command is refused, and so is a second boundary after
            // one has already been admitted.
            if (state == RouteAuthorityLaneState.Stopping
                && (!lifecycleBoundary || lifecycleBoundaryAdmitted))
            {
                return CreateRejectedSubmission(
                    command,
                    RouteAuthorityAdmissionState.RejectedStopping,
                    RouteAuthorityCommandCompletionState.RejectedStopping,
                    completion);
            }

            // A boundary is also refused after StopAsync has run (stopTask is set), or if the lane
            // is in any state other than Stopping at this point.
            if (lifecycleBoundary && (state != RouteAuthorityLaneState.Stopping || stopTask != null))
            {
                return CreateRejectedSubmission(
                    command,
                    RouteAuthorityAdmissionState.RejectedStopping,
                    RouteAuthorityCommandCompletionState.RejectedStopping,
                    completion);
            }

            // Every accepted command, including a coalesced tick, gets a new sequence number.
            // Rejected commands consume none.
            var sequence = ++nextSequence;
            // Example: tick A is queued as item 5 and tick B arrives as 6. A's task completes as
            // Coalesced, and item 5 now runs B in A's place; B's submission reports 6. No new item
            // is queued, so there is no extra release and no capacity check.
            if (!lifecycleBoundary && command is RouteAuthorityRouteTickCommand
                && pendingRouteTick != null)
            {
                // Route positions are absolute. Replacing the pending tick drops
                // stale intermediate work without silently dropping any admitted
                // non-tick operation or allowing unbounded growth.
                var old = pendingRouteTick;
                old.CompletionSource.TrySetResult(new RouteAuthorityCommandCompletion(
                    old.Command,
                    RouteAuthorityCommandCompletionState.Coalesced,
                    "replaced-by-newer-route-tick"));
                old.Command = command;
                old.CompletionSource = completion;
                return new RouteAuthoritySubmission(
                    command, RouteAuthorityAdmissionState.Accepted, completion.Task, sequence);
            }

            // Boundaries skip the capacity check so that cleanup or shutdown can always be queued.
            // With the default 256, a 257th ordinary command is rejected while 256 items are
            // waiting.
            if (!lifecycleBoundary && queue.Count >= maximumQueuedCommands)
            {
                return CreateRejectedSubmission(
                    command,
                    RouteAuthorityAdmissionState.RejectedCapacity,
                    RouteAuthorityCommandCompletionState.RejectedCapacity,
                    completion);
            }

            // Only non-boundary route ticks are marked, which makes them the only items eligible
            // for later replacement.
            var item = new WorkItem(
                command, completion, sequence, !lifecycleBoundary && command is RouteAuthorityRouteTickCommand);
            queue.Enqueue(item);
            if (item.IsRouteTick)
            {
                pendingRouteTick = item;
            }

            if (lifecycleBoundary)
            {
                lifecycleBoundaryAdmitted = true;
            }

            // One release per enqueued item lets the consumer dequeue exactly this item.
            workSignal.Release();
            return new RouteAuthoritySubmission(
                command, RouteAuthorityAdmissionState.Accepted, completion.Task, sequence);
        }
    }

    private static bool IsLifecycleBoundary(IRouteAuthorityCommand command)
    {
        // Only these two command types stop the lane from inside Submit.
        return command is RouteAuthorityLifecycleCleanupCommand
            || command is RouteAuthorityShutdownCommand;
    }

    /// <summary>
    /// Repeated calls return the same stopTask. After disposal the call completes at once.
    /// </summary>
    internal Task StopAsync()
    {
        lock (sync)
        {
            if (state == RouteAuthorityLaneState.Disposed)
            {
                return Task.CompletedTask;
            }

            // Queued ordinary work is rejected, but a retained boundary stays queued. The consumer
            // exits only once the queue is empty, so that boundary still runs before stopTask
            // completes.
            state = RouteAuthorityLaneState.Stopping;
            RejectQueuedCommandsUnderLock();
            if (stopTask == null)
            {
                // The consumer must still wake once to retire the lane.
                workSignal.Release();
                // AwaitConsumerAsync reads consumerTask before its first await, so it tracks the
                // consumer of the current run.
                stopTask = AwaitConsumerAsync();
            }

            return stopTask;
        }
    }

    // Restores a lifecycle-stopped lane for the next traffic run. It is never used
    // after disposal and refuses to start while the prior consumer is still retiring.
    internal void Restart()
    {
        lock (sync)
        {
            // Restart throws after disposal rather than reviving the lane.
            if (state == RouteAuthorityLaneState.Disposed)
            {
                throw new ObjectDisposedException(nameof(RouteAuthorityLane));
            }

            // A running lane needs no restart, so the call does nothing.
            if (state == RouteAuthorityLaneState.Running)
            {
                return;
            }

            // Restarting before the previous consumer has finished could leave two consumers
            // draining one queue; both checks refuse that.
            if (stopTask != null && !stopTask.IsCompleted)
            {
                throw new InvalidOperationException(
                    "The route-authority lane cannot restart before its consumer has stopped.");
            }

            if (consumerTask != null && !consumerTask.IsCompleted)
            {
                throw new InvalidOperationException(
                    "The route-authority lane consumer is still running.");
            }

            // Clears the per-run stop state so the next run can again admit one boundary and a
            // fresh pending tick.
            state = RouteAuthorityLaneState.Running;
            stopTask = null;
            lifecycleBoundaryAdmitted = false;
            pendingRouteTick = null;
            consumerTask = Task.Run(ConsumeAsync);
        }
    }

    public void Dispose()
    {
        // Blocks until the consumer has drained and exited. Only after that are the state and the
        // semaphore torn down.
        StopAsync().GetAwaiter().GetResult();

        bool disposeSignal;
        lock (sync)
        {
            if (state == RouteAuthorityLaneState.Disposed)
            {
                return;
            }

            state = RouteAuthorityLaneState.Disposed;
            // signalDisposed guards against disposing the semaphore twice. The Dispose call itself
            // runs outside the lock.
            disposeSignal = !signalDisposed;
            signalDisposed = true;
        }

        if (disposeSignal)
        {
            workSignal.Dispose();
        }
    }

    private async Task AwaitConsumerAsync()
    {
        await consumerTask!.ConfigureAwait(false);
    }

    private async Task ConsumeAsync()
    {
        try
        {
            while (true)
            {
                await workSignal.WaitAsync().ConfigureAwait(false);
                WorkItem? item;
                lock (sync)
                {
                    // An empty queue after a wake means either a stop or a spare release, such as
                    // a StopAsync wake left over before a Restart.
                    if (queue.Count == 0)
                    {
                        if (state == RouteAuthorityLaneState.Stopping
                            || state == RouteAuthorityLaneState.Disposed)
                        {
                            return;
                        }

                        // In Running, a spare release is simply consumed and the loop waits again.
                        continue;
                    }

                    item = queue.Dequeue();
                    // Clearing the marker once its tick leaves the queue means a later tick is
                    // queued as new work instead of replacing one that is already executing.
                    if (ReferenceEquals(pendingRouteTick, item))
                    {
                        pendingRouteTick = null;
                    }
                }

                // Execution runs outside the lock, so Submit keeps admitting and coalescing work
                // while a command executes.
                await ExecuteAsync(item).ConfigureAwait(false);

                lock (sync)
                {
                    // After a command finishes, a drained queue in a stopping state ends the
                    // consumer without waiting for another release.
                    if (queue.Count == 0
                        && (state == RouteAuthorityLaneState.Stopping
                            || state == RouteAuthorityLaneState.Disposed))
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // ExecuteAsync absorbs executor exceptions, so this handles failures in the loop
            // itself. Queued items are completed as Failed with that exception.
            Trace.TraceError($"RouteAuthorityLane: consumer failed: {ex.Message}");
            Trace.TraceInformation(ex.ToString());
            lock (sync)
            {
                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    item.CompletionSource.TrySetResult(new RouteAuthorityCommandCompletion(
                        item.Command,
                        RouteAuthorityCommandCompletionState.Failed,
                        "route-authority-consumer-failed",
                        ex));
                }

                pendingRouteTick = null;
            }
        }
    }

    private async Task ExecuteAsync(WorkItem item)
    {
        RouteAuthorityCommandExecutionResult execution;
        try
        {
            // A null executor result is treated as plain success.
            execution = await executor.ExecuteAsync(item.Command).ConfigureAwait(false)
                ?? RouteAuthorityCommandExecutionResult.Succeeded();
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation becomes a Cancelled completion and is kept out of the failure history.
            execution = RouteAuthorityCommandExecutionResult.Cancelled(
                "route-authority-command-cancelled", ex);
        }
        catch (Exception ex)
        {
            execution = RouteAuthorityCommandExecutionResult.Failed(ex);
        }

        // Only Failed results are recorded and traced. The Failed factory guarantees an error, and
        // the Error check is the condition for recording.
        if (execution.State == RouteAuthorityCommandCompletionState.Failed && execution.Error != null)
        {
            RecordFailure(item.Command, execution.Error);
            Trace.TraceError(
                $"RouteAuthorityLane: {item.Command.Kind} command failed: {execution.Error.Message}");
            Trace.TraceInformation(execution.Error.ToString());
        }

        // The failure is recorded before the caller's task completes, so code awaiting the
        // completion can already see it in ObservedFailures.
        item.CompletionSource.TrySetResult(new RouteAuthorityCommandCompletion(
            item.Command,
            execution.State,
            execution.Detail,
            execution.Error,
            execution.TimelineProgress,
            execution.ConversationStarted));
    }

    private void RecordFailure(IRouteAuthorityCommand command, Exception exception)
    {
        lock (sync)
        {
            observedFailures.Enqueue(new RouteAuthorityCommandFailure(command, exception));
            // Example: when a 33rd failure is added, the oldest one is dropped, leaving the newest
            // 32.
            while (observedFailures.Count > MaximumObservedFailures)
            {
                observedFailures.Dequeue();
            }
        }
    }

    private void RejectQueuedCommandsUnderLock()
    {
        // Ordinary items are completed as RejectedStopping. The first boundary found is set aside
        // and put back alone, so it still executes.
        WorkItem? boundary = null;
        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            if (IsLifecycleBoundary(item.Command))
            {
                boundary ??= item;
                continue;
            }

            item.CompletionSource.TrySetResult(new RouteAuthorityCommandCompletion(
                item.Command,
                RouteAuthorityCommandCompletionState.RejectedStopping,
                "route-authority-lane-stopping"));
        }

        if (boundary != null)
        {
            queue.Enqueue(boundary);
        }

        // Any pending tick was among the rejected items, so the marker must not point at it any
        // longer.
        pendingRouteTick = null;
    }

    /// <summary>
    /// Builds a rejection with its task already completed and sequence 0, so callers can await
    /// every submission the same way.
    /// </summary>
    private static RouteAuthoritySubmission CreateRejectedSubmission(
        IRouteAuthorityCommand command,
        RouteAuthorityAdmissionState admission,
        RouteAuthorityCommandCompletionState completionState,
        TaskCompletionSource<RouteAuthorityCommandCompletion> completionSource)
    {
        completionSource.TrySetResult(new RouteAuthorityCommandCompletion(
            command,
            completionState,
            "route-authority-command-not-admitted"));
        return new RouteAuthoritySubmission(command, admission, completionSource.Task, sequence: 0);
    }
}
