/*
 * Runs a state machine that allows one optional flavor transmission attempt per activated event
 * window. Activate resolves a resource pool for the window's theme and context and samples an
 * eligibility deadline. TryClaimOpportunity then makes a single attempt once that deadline passes,
 * choosing a random resource whose conditions hold at that moment. The caller registers the
 * resulting request, reports the mike grant and the delivery outcome, or skips it. CloseWindow
 * ends the window and hands back the correlation id of a request that is still queued.
 */
using System;
using System.Collections.Generic;

namespace SpaceTrafficControl;

internal sealed class FlavorSidecar
{
    private readonly FlavorResourceCatalog catalog;
    private readonly FlavorRandomStream random;
    private readonly FlavorSidecarTimingPolicy timingPolicy;
    private readonly IFlavorClock clock;
    private readonly Func<ScriptConditionContext> conditionContextFactory;

    private FlavorEventWindow activeWindow;
    /// <summary>
    /// Stays null until a window with a non-empty pool is activated. It is the earliest tick at
    /// which TryClaimOpportunity may attempt.
    /// </summary>
    private long? eligibilityDeadlineTicks;
    private string requestCorrelationId;
    private FlavorResource selectedResource;
    private bool windowClosed;
    /// <summary>
    /// Set on the first attempt past the deadline, whatever that attempt's outcome, so each
    /// activation gets at most one try.
    /// </summary>
    private bool opportunityAttempted;
    /// <summary>
    /// Starts out empty rather than null, so ResolvedPool can be read before any activation.
    /// </summary>
    private IReadOnlyList<FlavorResource> resolvedPool = Array.Empty<FlavorResource>();

    internal FlavorSidecar(
        FlavorResourceCatalog catalog,
        FlavorRandomStream random,
        FlavorSidecarTimingPolicy timingPolicy = null,
        IFlavorClock clock = null,
        Func<ScriptConditionContext> conditionContextFactory = null)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.random = random ?? throw new ArgumentNullException(nameof(random));
        this.timingPolicy = timingPolicy ?? FlavorSidecarTimingPolicy.Default;
        this.clock = clock ?? SystemFlavorClock.Instance;
        // The default context is built at each claim attempt, so conditions see the clock's UTC
        // time at that moment rather than at construction.
        this.conditionContextFactory = conditionContextFactory ?? new Func<ScriptConditionContext>(
            () => new ScriptConditionContext(this.clock.UtcNow));
    }

    internal FlavorSidecarState State { get; private set; }

    internal FlavorEventWindow ActiveWindow => activeWindow;

    internal IReadOnlyList<FlavorResource> ResolvedPool => resolvedPool;

    internal long? EligibilityDeadlineTicks => eligibilityDeadlineTicks;

    internal FlavorResource SelectedResource => selectedResource;

    internal string CurrentRequestCorrelationId => requestCorrelationId;

    internal bool OpportunityAttempted => opportunityAttempted;

    /// <summary>
    /// Speaking is excluded here because HasStartedTransmission covers it. Activate refuses to
    /// replace the window while either property is true.
    /// </summary>
    internal bool HasPendingRequest =>
        State == FlavorSidecarState.OpportunityClaimed ||
        State == FlavorSidecarState.Queued;

    internal bool HasStartedTransmission => State == FlavorSidecarState.Speaking;

    internal bool IsWindowClosed => windowClosed;

    internal void Activate(FlavorEventWindow window)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // Reactivating the same event id does nothing. Repeated calls for one event therefore
        // neither reset the attempt nor resample the deadline.
        if (activeWindow != null &&
            string.Equals(activeWindow.EventId, window.EventId, StringComparison.Ordinal))
        {
            return;
        }

        // If a request is in flight or on air, the incoming window is dropped rather than
        // replacing the current one.
        if (HasPendingRequest || HasStartedTransmission)
        {
            return;
        }

        activeWindow = window;
        // This two-argument resolve only decides whether the window has a pool at all. The claim
        // resolves again, this time with a condition context.
        resolvedPool = catalog.Resolve(window.Theme, window.Context);
        eligibilityDeadlineTicks = null;
        requestCorrelationId = null;
        selectedResource = null;
        windowClosed = false;
        opportunityAttempted = false;

        if (resolvedPool.Count == 0)
        {
            State = FlavorSidecarState.NoPool;
            return;
        }

        eligibilityDeadlineTicks = random.SampleDeadlineTicks(
            window.StartTicks,
            timingPolicy.MinimumDelay,
            timingPolicy.MaximumDelay);
        // Example: StartTicks 1000 and EndTicks 5000 with a sampled deadline of 6000 give
        // OpportunityMissed at once, while a deadline of 3000 gives WaitingForEligibility.
        State = eligibilityDeadlineTicks.Value < window.EndTicks
            ? FlavorSidecarState.WaitingForEligibility
            : FlavorSidecarState.OpportunityMissed;
    }

    /// <summary>
    /// A request matches only when its correlation id and its step's correlation id, step id and
    /// order all equal the current values. It must also arrive while a request is claimed, queued
    /// or speaking, so a late request for an earlier window or step is rejected.
    /// </summary>
    internal bool IsCurrentRequest(FlightMikeRequest request)
    {
        return request != null &&
               !string.IsNullOrWhiteSpace(requestCorrelationId) &&
               string.Equals(request.RequestCorrelationId, requestCorrelationId, StringComparison.Ordinal) &&
               string.Equals(
                   request.StepCorrelationId,
                   activeWindow?.StepCorrelationId,
                   StringComparison.Ordinal) &&
               string.Equals(request.StepId, activeWindow?.StepId, StringComparison.Ordinal) &&
               request.StepOrder == activeWindow?.StepOrder &&
               (State == FlavorSidecarState.OpportunityClaimed ||
                State == FlavorSidecarState.Queued ||
                State == FlavorSidecarState.Speaking);
    }

    internal FlavorResource TryClaimOpportunity(
        long ticks,
        bool requiredSpeechPending,
        bool safeMikeOpportunity)
    {
        if (ticks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ticks));
        }

        // Wrong state, a spent attempt, or a missing deadline or window returns null without
        // touching any state.
        if (State != FlavorSidecarState.WaitingForEligibility ||
            opportunityAttempted ||
            !eligibilityDeadlineTicks.HasValue ||
            activeWindow == null)
        {
            return null;
        }

        // Before the deadline nothing changes, so callers can poll on every tick.
        if (ticks < eligibilityDeadlineTicks.Value)
        {
            return null;
        }

        // From this point the single attempt is spent, even if it fails below.
        opportunityAttempted = true;
        // Any blocker at the moment of the attempt misses the window for good rather than retrying
        // later. The blockers are a closed window, the end tick reached, required speech pending,
        // or no safe mike slot.
        if (windowClosed ||
            ticks >= activeWindow.EndTicks ||
            requiredSpeechPending ||
            !safeMikeOpportunity)
        {
            State = FlavorSidecarState.OpportunityMissed;
            return null;
        }

        // Resolving again with a fresh condition context keeps only resources whose conditions
        // hold now. If none remain, the opportunity is missed.
        IReadOnlyList<FlavorResource> eligible = catalog.Resolve(
            activeWindow.Theme,
            activeWindow.Context,
            conditionContextFactory());
        if (eligible.Count == 0)
        {
            State = FlavorSidecarState.OpportunityMissed;
            return null;
        }

        selectedResource = eligible[random.NextIndex(eligible.Count)];
        State = FlavorSidecarState.OpportunityClaimed;
        return selectedResource;
    }

    /// <summary>
    /// A claim must come first. The trimmed id becomes the key that IsCurrentRequest matches and
    /// CloseWindow returns.
    /// </summary>
    internal void RegisterRequest(string correlationId)
    {
        if (State != FlavorSidecarState.OpportunityClaimed)
        {
            throw new InvalidOperationException(
                "A flavor request can only be registered after one opportunity is claimed.");
        }

        if (string.IsNullOrWhiteSpace(correlationId))
        {
            throw new ArgumentException(
                "A flavor request correlation is required.",
                nameof(correlationId));
        }

        requestCorrelationId = correlationId.Trim();
        State = FlavorSidecarState.Queued;
    }

    /// <summary>
    /// Only a claimed or queued request becomes Skipped; in any other state the call does nothing.
    /// </summary>
    internal void MarkSubmissionFailed()
    {
        if (State == FlavorSidecarState.OpportunityClaimed ||
            State == FlavorSidecarState.Queued)
        {
            State = FlavorSidecarState.Skipped;
        }
    }

    /// <summary>
    /// A stale or foreign request returns false and leaves the state unchanged.
    /// </summary>
    internal bool MarkMikeGranted(FlightMikeRequest request)
    {
        if (!IsCurrentRequest(request))
        {
            return false;
        }

        State = FlavorSidecarState.Speaking;
        return true;
    }

    /// <summary>
    /// Any claimed, queued or speaking state accepts a result, even before a grant. A null result,
    /// or one not delivered, counts as DeliveryFailed. The method returns false when nothing is in
    /// flight.
    /// </summary>
    internal bool ObserveDelivery(SpeechDeliveryResult result)
    {
        if (State != FlavorSidecarState.OpportunityClaimed &&
            State != FlavorSidecarState.Queued &&
            State != FlavorSidecarState.Speaking)
        {
            return false;
        }

        State = result?.IsDelivered == true
            ? FlavorSidecarState.Delivered
            : FlavorSidecarState.DeliveryFailed;
        return true;
    }

    internal void SkipCurrentTransmission()
    {
        if (State == FlavorSidecarState.OpportunityClaimed ||
            State == FlavorSidecarState.Queued ||
            State == FlavorSidecarState.Speaking)
        {
            State = FlavorSidecarState.Skipped;
        }
    }

    /// <summary>
    /// Uses the same end-exclusive rule as the claim: at ticks equal to EndTicks the window already
    /// counts as expired.
    /// </summary>
    internal bool IsWindowExpired(long ticks)
    {
        return activeWindow != null && ticks >= activeWindow.EndTicks;
    }

    /// <summary>
    /// Repeat calls, or a call with no window, return null and change nothing.
    /// </summary>
    internal string CloseWindow()
    {
        if (activeWindow == null || windowClosed)
        {
            return null;
        }

        windowClosed = true;
        // Only a queued request has an id to return, because RegisterRequest sets it. A claimed
        // but unregistered request is skipped with null.
        if (State == FlavorSidecarState.Queued)
        {
            string correlationId = requestCorrelationId;
            State = FlavorSidecarState.Skipped;
            return correlationId;
        }

        if (State == FlavorSidecarState.OpportunityClaimed)
        {
            State = FlavorSidecarState.Skipped;
            return null;
        }

        // Speaking, Delivered, DeliveryFailed and other states are left as they are; only the
        // closed flag changes.
        if (State == FlavorSidecarState.WaitingForEligibility)
        {
            State = FlavorSidecarState.OpportunityMissed;
        }

        return null;
    }
}
