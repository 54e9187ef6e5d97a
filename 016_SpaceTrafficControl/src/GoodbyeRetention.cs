/*
 * Tracks one optional goodbye transmission through a one-way state machine and decides how long
 * the presentation is kept afterwards. Begin samples a normal retention deadline and then draws
 * once against the policy's selection probability to decide whether a goodbye is Selected.
 * TryClaimOpportunity picks a resource, RegisterRequest queues it under a correlation id,
 * MarkMikeGranted starts Speaking, and ObserveDelivery moves either to PostSpeechRetention with a
 * second sampled deadline or to Skipped. ShouldRetire compares the tick against the post-speech
 * deadline when one exists, otherwise against the normal one. Retire and Cancel end in Retired and
 * hand back any correlation id still outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
    internal sealed class GoodbyeRetention
    {
        private readonly FlavorResourceCatalog catalog;
        private readonly FlavorRandomStream random;
        private readonly GoodbyeRetentionTimingPolicy timingPolicy;
        private readonly IFlavorClock clock;
        private readonly Func<ScriptConditionContext> conditionContextFactory;
        /// <summary>
        /// Tick at which the mike was granted; ObserveDelivery treats a delivery with no recorded
        /// start, or one completing before it, as Skipped.
        /// </summary>
        private long? transmissionStartedAtTicks;
        /// <summary>
        /// Makes CloseNormalRetention act only on its first call.
        /// </summary>
        private bool normalRetentionClosed;

        internal GoodbyeRetention(
            FlavorResourceCatalog catalog,
            FlavorRandomStream random,
            GoodbyeRetentionTimingPolicy timingPolicy = null,
            IFlavorClock clock = null,
            Func<ScriptConditionContext> conditionContextFactory = null)
        {
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.random = random ?? throw new ArgumentNullException(nameof(random));
            this.timingPolicy = timingPolicy ?? GoodbyeRetentionTimingPolicy.Default;
            this.clock = clock ?? SystemFlavorClock.Instance;
            // The default context is built from the clock at each claim attempt, so script
            // conditions see the time of the claim rather than the time of construction.
            this.conditionContextFactory = conditionContextFactory
                ?? (() => new ScriptConditionContext(this.clock.UtcNow));
        }

        internal GoodbyeRetentionState State { get; private set; }
        internal IReadOnlyList<FlavorResource> ResolvedPool { get; private set; } = Array.Empty<FlavorResource>();
        internal FlavorResource SelectedResource { get; private set; }
        internal long? NormalRetentionDeadlineTicks { get; private set; }
        internal long? PostSpeechRetentionDeadlineTicks { get; private set; }
        internal string CurrentRequestCorrelationId { get; private set; }
        internal bool IsGoodbyeSelected => State is GoodbyeRetentionState.Selected
            or GoodbyeRetentionState.OpportunityClaimed
            or GoodbyeRetentionState.Queued
            or GoodbyeRetentionState.Speaking
            or GoodbyeRetentionState.PostSpeechRetention;
        /// <summary>
        /// True from Begin until retirement, including NoGoodbye and Skipped, so ShouldRetire still
        /// waits for a deadline when no goodbye is spoken.
        /// </summary>
        internal bool IsPresentationRetained => State != GoodbyeRetentionState.NotSelected
            && State != GoodbyeRetentionState.Retired;
        internal bool HasPendingRequest => State is GoodbyeRetentionState.OpportunityClaimed or GoodbyeRetentionState.Queued;
        internal bool HasStartedTransmission => State == GoodbyeRetentionState.Speaking;

        internal void Begin(long completionTicks)
        {
            if (completionTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(completionTicks));
            // Begin runs once; any later call leaves the drawn deadline and the selection decision
            // untouched.
            if (State != GoodbyeRetentionState.NotSelected)
                return;

            // The normal deadline is sampled even when no goodbye follows, which gives a NoGoodbye
            // outcome a deadline for ShouldRetire.
            NormalRetentionDeadlineTicks = random.SampleDeadlineTicks(
                completionTicks,
                timingPolicy.NormalMinimum,
                timingPolicy.NormalMaximum);
            ResolvedPool = catalog.Resolve("goodbye");
            // Example: with a SelectionProbability of 0.3, a draw of 0.45 gives NoGoodbye and a
            // draw of 0.12 gives Selected; an empty pool gives NoGoodbye without drawing at all.
            if (ResolvedPool.Count == 0 || random.NextUnitDouble() >= timingPolicy.SelectionProbability)
            {
                State = GoodbyeRetentionState.NoGoodbye;
                return;
            }
            State = GoodbyeRetentionState.Selected;
        }

        internal FlavorResource TryClaimOpportunity(
            long ticks,
            bool requiredSpeechPending,
            bool safeMikeOpportunity)
        {
            if (ticks < 0)
                throw new ArgumentOutOfRangeException(nameof(ticks));
            // An opportunity is only taken while Selected and strictly before the normal deadline,
            // with no required speech waiting and the caller reporting a safe mike slot; with a
            // deadline of 5000, ticks of 5000 and later are rejected.
            if (State != GoodbyeRetentionState.Selected
                || !NormalRetentionDeadlineTicks.HasValue
                || ticks >= NormalRetentionDeadlineTicks.Value
                || requiredSpeechPending
                || !safeMikeOpportunity)
            {
                return null;
            }

            // Re-resolving with the condition context can leave fewer resources than ResolvedPool;
            // an empty result keeps the state Selected, so a later tick may try again.
            var eligible = catalog.Resolve("goodbye", null, conditionContextFactory());
            if (eligible.Count == 0)
                return null;
            // Picks one eligible resource by random index and claims the single opportunity, so
            // further calls return null.
            SelectedResource = eligible[random.NextIndex(eligible.Count)];
            State = GoodbyeRetentionState.OpportunityClaimed;
            return SelectedResource;
        }

        internal void RegisterRequest(string correlationId)
        {
            if (State != GoodbyeRetentionState.OpportunityClaimed)
                throw new InvalidOperationException("A goodbye request can only be registered after its one opportunity is claimed.");
            if (string.IsNullOrWhiteSpace(correlationId))
                throw new ArgumentException("A goodbye request correlation is required.", nameof(correlationId));
            // Stored trimmed, and IsCurrentRequest compares ordinally against this trimmed value.
            CurrentRequestCorrelationId = correlationId.Trim();
            State = GoodbyeRetentionState.Queued;
        }

        internal void MarkSubmissionFailed()
        {
            // Only a request not yet granted the mike is skipped here; Speaking and later states
            // are left for ObserveDelivery.
            if (State is GoodbyeRetentionState.OpportunityClaimed or GoodbyeRetentionState.Queued)
                State = GoodbyeRetentionState.Skipped;
        }

        internal bool IsCurrentRequest(FlightMikeRequest request)
        {
            // A request matches only when both its request and step correlation ids equal the
            // stored id, it is the goodbye step at order 0, and the state is still claimed, queued
            // or speaking.
            return request is not null
                && !string.IsNullOrWhiteSpace(CurrentRequestCorrelationId)
                && string.Equals(request.RequestCorrelationId, CurrentRequestCorrelationId, StringComparison.Ordinal)
                && string.Equals(request.StepCorrelationId, CurrentRequestCorrelationId, StringComparison.Ordinal)
                && string.Equals(request.StepId, "goodbye", StringComparison.Ordinal)
                && request.StepOrder == 0
                && State is GoodbyeRetentionState.OpportunityClaimed or GoodbyeRetentionState.Queued or GoodbyeRetentionState.Speaking;
        }

        internal bool MarkMikeGranted(FlightMikeRequest request, long grantedAtTicks)
        {
            if (grantedAtTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(grantedAtTicks));
            if (!IsCurrentRequest(request))
                return false;
            // The grant tick becomes the lower bound that ObserveDelivery checks the delivery's
            // completion against.
            transmissionStartedAtTicks = grantedAtTicks;
            State = GoodbyeRetentionState.Speaking;
            return true;
        }

        internal bool ObserveDelivery(SpeechDeliveryResult result, long observedAtTicks)
        {
            if (observedAtTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(observedAtTicks));
            // Results arriving outside the pending or speaking states are ignored and reported as
            // not handled.
            if (State is not GoodbyeRetentionState.OpportunityClaimed
                and not GoodbyeRetentionState.Queued
                and not GoodbyeRetentionState.Speaking)
            {
                return false;
            }

            if (result?.IsDelivered == true)
            {
                // A missing completion tick falls back to the observation tick. Example: with the
                // mike granted at 2000, a completion at 1800 gives Skipped, while one at 2600
                // samples the post-speech deadline from 2600.
                var completionTicks = result.CompletedAtTicks ?? observedAtTicks;
                if (!transmissionStartedAtTicks.HasValue || completionTicks < transmissionStartedAtTicks.Value)
                {
                    State = GoodbyeRetentionState.Skipped;
                    return true;
                }
                PostSpeechRetentionDeadlineTicks = random.SampleDeadlineTicks(
                    completionTicks,
                    timingPolicy.PostSpeechMinimum,
                    timingPolicy.PostSpeechMaximum);
                State = GoodbyeRetentionState.PostSpeechRetention;
            }
            else
            {
                // Any undelivered or null result ends the goodbye as Skipped.
                State = GoodbyeRetentionState.Skipped;
            }
            return true;
        }

        internal bool IsNormalRetentionExpired(long ticks)
        {
            if (ticks < 0)
                throw new ArgumentOutOfRangeException(nameof(ticks));
            return NormalRetentionDeadlineTicks.HasValue && ticks >= NormalRetentionDeadlineTicks.Value;
        }

        /// <summary>
        /// Closes the normal retention window once: a goodbye already claimed or under way keeps
        /// its state, while NoGoodbye or an unclaimed Selected goodbye becomes Skipped; it returns
        /// null on each path.
        /// </summary>
        internal string CloseNormalRetention()
        {
            if (normalRetentionClosed)
                return null;
            normalRetentionClosed = true;
            if (State is GoodbyeRetentionState.OpportunityClaimed
                or GoodbyeRetentionState.Queued
                or GoodbyeRetentionState.Speaking
                or GoodbyeRetentionState.PostSpeechRetention)
            {
                return null;
            }
            if (State is GoodbyeRetentionState.NoGoodbye
                or GoodbyeRetentionState.Selected)
            {
                State = GoodbyeRetentionState.Skipped;
            }
            return null;
        }

        internal bool ShouldRetire(long ticks)
        {
            if (ticks < 0)
                throw new ArgumentOutOfRangeException(nameof(ticks));
            // Nothing retires before Begin, after retirement, or while a request is pending or
            // speaking, whatever the tick.
            if (!IsPresentationRetained
                || State is GoodbyeRetentionState.OpportunityClaimed
                    or GoodbyeRetentionState.Queued
                    or GoodbyeRetentionState.Speaking)
            {
                return false;
            }
            // The post-speech deadline replaces the normal one once it is set; for example, a
            // normal deadline of 4000 and a post-speech deadline of 9000 keep the presentation
            // until tick 9000.
            long? deadline = PostSpeechRetentionDeadlineTicks ?? NormalRetentionDeadlineTicks;
            return deadline.HasValue && ticks >= deadline.Value;
        }

        internal string Retire()
        {
            // Only a claimed or queued request's correlation is returned as abandoned; Cancel also
            // returns it while Speaking.
            var abandonedCorrelation = HasPendingRequest
                ? CurrentRequestCorrelationId
                : null;
            CurrentRequestCorrelationId = null;
            State = GoodbyeRetentionState.Retired;
            return abandonedCorrelation;
        }

        internal string Cancel()
        {
            // Cancel after Retired returns null and changes nothing; Retire has no such guard.
            if (State == GoodbyeRetentionState.Retired)
                return null;
            var abandonedCorrelation = HasPendingRequest || HasStartedTransmission
                ? CurrentRequestCorrelationId
                : null;
            CurrentRequestCorrelationId = null;
            State = GoodbyeRetentionState.Retired;
            return abandonedCorrelation;
        }
    }
}
