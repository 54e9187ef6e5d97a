/*
 * Tracks one flight's position in an ordered script timeline: which entry is active, when it
 * started in Stopwatch ticks, and which speech request it is bound to. Callers supply tick
 * readings and speech delivery results. Timer entries finish through TryCompleteTimedEntry or
 * CompleteCurrentRouteTargetEntry, speech entries through BeginSpeechDelivery, MarkSpeechGranted
 * and ApplySpeechDelivery, and condition-free entries through CompleteCurrentNonSpeechEntry; each
 * of these ends in AdvanceCurrentEntry, which clears the per-entry fields. StartAtRouteElapsed
 * moves the cursor for recovery and leaves an elapsed offset that the next BeginCurrentEntry uses
 * to backdate the start. Completed, Failed and Cancelled are terminal for the progress methods,
 * but StartAtRouteElapsed resets any state to Ready.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace SpaceTrafficControl
{
    /// <summary>Cursor state for one prepared script timeline.</summary>
    public sealed class ScriptTimelineRuntime
    {
        /// <summary>
        /// Forms the prefix of ExpectedStepCorrelationId and must equal the FlightInstanceId of
        /// every matching delivery.
        /// </summary>
        private readonly string flightInstanceId;
        /// <summary>
        /// Index into Timeline. The value -1 means no entry (empty timeline, failed or cancelled)
        /// and Timeline.Count means finished; ActiveEntryOrder reports both as null.
        /// </summary>
        private int activeEntryOrder;
        /// <summary>
        /// Null until the active entry is begun. The ??= assignments keep the first start, so
        /// repeated begin calls don't push the due time back.
        /// </summary>
        private long? activeEntryStartedAtTicks;
        /// <summary>
        /// Latched from the first pending delivery of the current entry, after which deliveries
        /// with another request id stop matching. Cleared on every advance, failure, cancel or
        /// recovery.
        /// </summary>
        private string activeSpeechRequestCorrelationId;
        /// <summary>
        /// Offset left by StartAtRouteElapsed and consumed once by the next BeginCurrentEntry.
        /// </summary>
        private TimeSpan? initialEntryElapsed;

        public ScriptTimelineRuntime(ScriptTimeline timeline, string flightInstanceId)
        {
            Timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
            this.flightInstanceId = FlightRouteContractValidation.RequireIdentity(flightInstanceId,
                nameof(flightInstanceId));
            // An empty timeline starts Completed with order -1, so every progress method ignores
            // it from the start.
            activeEntryOrder = timeline.Count == 0 ? -1 : 0;
            State = timeline.Count == 0
                ? ScriptTimelineRuntimeState.Completed
                : ScriptTimelineRuntimeState.Ready;
        }

        public ScriptTimeline Timeline { get; }
        public string FlightInstanceId => flightInstanceId;
        public ScriptTimelineRuntimeState State { get; private set; }

        public ScriptTimelineEntry ActiveEntry => ActiveEntryOrder is int order ? Timeline[order] : null;
        public int? ActiveEntryOrder
        {
            get
            {
                // This bounds check turns both -1 and the past-the-end index reached after
                // completion into null.
                return activeEntryOrder >= 0 && activeEntryOrder < Timeline.Count ? activeEntryOrder : null;
            }
        }

        public long? ActiveEntryStartedAtTicks => activeEntryStartedAtTicks;
        /// <summary>
        /// Start plus the entry's resolved duration in Stopwatch ticks, saturating at
        /// long.MaxValue. For example, a start of 1,000 and a 2-second duration at a frequency of
        /// 10,000,000 gives 20,001,000. Null when the entry is not started, is not a timer entry,
        /// or has no timing.
        /// </summary>
        public long? ActiveEntryDueAtTicks
        {
            get
            {
                if (activeEntryStartedAtTicks is not long startedAt ||
                    ActiveEntry?.CompletionMode != ScriptTimelineCompletionMode.Timer ||
                    ActiveEntry.Timing == null)
                {
                    return null;
                }

                return AddTicks(startedAt, ToStopwatchTicks(ActiveEntry.Timing.ResolvedDuration));
            }
        }

        public SpeechDeliveryResult LastSpeechDelivery { get; private set; }
        internal string ActiveRequestCorrelationId => activeSpeechRequestCorrelationId;

        /// <summary>
        /// For flight "F7" and entry order 3 this yields "F7:step:3"; the invariant culture keeps
        /// the digits the same on every machine.
        /// </summary>
        internal string ExpectedStepCorrelationId =>
            ActiveEntry is { } entry
                ? flightInstanceId + ":step:" + entry.Order.ToString(CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// Starts the active entry's clock. Returns false with no change when there is no entry or
        /// the runtime is terminal; only timer entries change State.
        /// </summary>
        internal bool BeginCurrentEntry(long ticks)
        {
            RequireTicks(ticks);
            if (ActiveEntry == null || IsTerminal)
            {
                return false;
            }

            long start = ticks;
            // After recovery the start is pushed back by the elapsed offset so the entry is
            // already partway through. At ticks 10,000 with an offset worth 4,000 ticks the start
            // becomes 6,000; an offset worth 12,000 ticks clamps the start to 0 rather than going
            // negative.
            if (initialEntryElapsed is { } suppliedElapsed &&
                suppliedElapsed > TimeSpan.Zero)
            {
                long duration = ToStopwatchTicks(suppliedElapsed);
                start = duration >= ticks
                    ? 0L
                    : ticks - duration;
            }

            activeEntryStartedAtTicks ??= start;
            // Cleared even when a start already existed, so an offset applies to at most one
            // begin.
            initialEntryElapsed = null;
            if (ActiveEntry.CompletionMode == ScriptTimelineCompletionMode.Timer)
            {
                State = ScriptTimelineRuntimeState.TimedEntryActive;
            }

            return true;
        }

        /// <summary>
        /// Places recovery at the first route-target waypoint reached after the observed
        /// route progress, preserving earlier entries while continuing future speech.
        /// </summary>
        internal bool StartAtRouteElapsed(TimeSpan routeElapsed)
        {
            if (routeElapsed < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(routeElapsed));
            }

            if (Timeline.Count == 0)
            {
                return false;
            }

            // First pass: recoveryOrder becomes the first travel entry whose cumulative nominal
            // duration is past routeElapsed. lastTargetOrder becomes the last travel entry with
            // such timing and is used when routeElapsed is beyond all of them.
            int lastTargetOrder = -1;
            int recoveryOrder = -1;
            for (int order = 0; order < Timeline.Count; order++)
            {
                ScriptTimelineEntry candidate = Timeline[order];
                if (candidate.EntryKind == ScriptTimelineEntryKind.Travel &&
                    candidate.Timing?.CumulativeNominalDuration is TimeSpan cumulative)
                {
                    lastTargetOrder = order;
                    if (recoveryOrder < 0 && cumulative > routeElapsed)
                    {
                        recoveryOrder = order;
                    }
                }
            }

            recoveryOrder = recoveryOrder >= 0 ? recoveryOrder : lastTargetOrder;
            // No travel entry carries cumulative timing, so the cursor is left untouched.
            if (recoveryOrder < 0)
            {
                return false;
            }

            // Second pass finds the cumulative duration reached at the last travel entry before
            // the recovery entry, that is, the route time already accounted for.
            TimeSpan previousCompleted = TimeSpan.Zero;
            for (int order = 0; order < recoveryOrder; order++)
            {
                ScriptTimelineEntry candidate = Timeline[order];
                if (candidate.EntryKind == ScriptTimelineEntryKind.Travel &&
                    candidate.Timing?.CumulativeNominalDuration is TimeSpan cumulative)
                {
                    previousCompleted = cumulative;
                }
            }

            activeEntryOrder = recoveryOrder;
            activeEntryStartedAtTicks = null;
            activeSpeechRequestCorrelationId = null;
            // Worked example: travel entries at orders 1, 3 and 5 with cumulative 60 s, 150 s and
            // 300 s, and routeElapsed 100 s, pick order 3, previousCompleted 60 s and an offset of
            // 40 s. A routeElapsed of 400 s picks order 5 with an offset of 250 s, which the next
            // step clamps to that entry's resolved duration.
            initialEntryElapsed = routeElapsed > previousCompleted
                ? routeElapsed - previousCompleted
                : TimeSpan.Zero;
            if (Timeline[recoveryOrder].Timing?.ResolvedDuration is TimeSpan duration &&
                initialEntryElapsed > duration)
            {
                initialEntryElapsed = duration;
            }
            LastSpeechDelivery = null;
            // State is set without checking IsTerminal, so this also revives a completed, failed
            // or cancelled runtime.
            State = ScriptTimelineRuntimeState.Ready;
            return true;
        }

        /// <summary>
        /// Starts the clock for a speech entry if it isn't already running and moves to Speaking.
        /// Non-speech entries and terminal states return false.
        /// </summary>
        internal bool BeginSpeechDelivery(long ticks)
        {
            RequireTicks(ticks);
            if (ActiveEntry?.CompletionMode != ScriptTimelineCompletionMode.SpeechDelivery ||
                IsTerminal)
            {
                return false;
            }

            activeEntryStartedAtTicks ??= ticks;
            State = ScriptTimelineRuntimeState.Speaking;
            return true;
        }

        internal bool MarkSpeechGranted()
        {
            if (ActiveEntry?.CompletionMode != ScriptTimelineCompletionMode.SpeechDelivery || IsTerminal)
            {
                return false;
            }

            // A grant only promotes WaitingForMike. From Ready it returns false, because speech
            // delivery has not been begun.
            if (State == ScriptTimelineRuntimeState.WaitingForMike)
            {
                State = ScriptTimelineRuntimeState.Speaking;
            }

            return State == ScriptTimelineRuntimeState.Speaking;
        }

        /// <summary>
        /// Matches only when flight, plan, scenario signature, step correlation id, step id and
        /// order all equal the active speech entry's, compared ordinally. The request id is checked
        /// only once one is latched, which lets the first pending delivery set it.
        /// </summary>
        internal bool MatchesSpeechDelivery(SpeechDeliveryResult delivery)
        {
            ScriptTimelineEntry active = ActiveEntry;
            return delivery != null && active != null &&
                active.CompletionMode == ScriptTimelineCompletionMode.SpeechDelivery &&
                string.Equals(delivery.FlightInstanceId, flightInstanceId, StringComparison.Ordinal) &&
                string.Equals(delivery.PlanId, Timeline.PlanId, StringComparison.Ordinal) &&
                string.Equals(delivery.ScenarioSignature, Timeline.ScenarioSignature, StringComparison.Ordinal) &&
                string.Equals(delivery.StepCorrelationId, ExpectedStepCorrelationId, StringComparison.Ordinal) &&
                string.Equals(delivery.StepId, active.StepId, StringComparison.Ordinal) &&
                delivery.StepOrder == active.Order &&
                (string.IsNullOrWhiteSpace(activeSpeechRequestCorrelationId) ||
                    string.Equals(delivery.RequestCorrelationId, activeSpeechRequestCorrelationId,
                        StringComparison.Ordinal));
        }

        internal ScriptTimelineProgressResult ApplySpeechDelivery(SpeechDeliveryResult delivery,
            bool isRequired)
        {
            if (!MatchesSpeechDelivery(delivery))
            {
                return ScriptTimelineProgressResult.Ignored;
            }

            // Recorded before the outcome checks, so a failing delivery also stays visible here;
            // only StartAtRouteElapsed clears it.
            LastSpeechDelivery = delivery;
            if (delivery.IsPending && string.IsNullOrWhiteSpace(activeSpeechRequestCorrelationId))
            {
                activeSpeechRequestCorrelationId = delivery.RequestCorrelationId;
            }
            // A delivered result must yield committed completion ticks relative to the entry start
            // (0 if never begun). If it can't, the runtime fails instead of advancing.
            if (delivery.IsDelivered &&
                !delivery.TryGetCommittedCompletionTicks(
                    activeEntryStartedAtTicks ?? 0L,
                    out _))
            {
                Fail();
                return ScriptTimelineProgressResult.Failed;
            }

            if (delivery.IsPending)
            {
                State = ScriptTimelineRuntimeState.WaitingForMike;
                return ScriptTimelineProgressResult.Pending;
            }

            // An optional entry also advances on an explicit policy skip. Any other outcome that
            // is neither pending nor delivered, or a skip of a required entry, fails the runtime
            // with the same resets as Fail.
            if (delivery.IsDelivered ||
                (!isRequired &&
                    delivery.Outcome == SpeechDeliveryOutcome.SkippedByExplicitPolicy))
            {
                return AdvanceCurrentEntry();
            }

            State = ScriptTimelineRuntimeState.Failed;
            activeEntryOrder = -1;
            activeEntryStartedAtTicks = null;
            activeSpeechRequestCorrelationId = null;
            initialEntryElapsed = null;
            return ScriptTimelineProgressResult.Failed;
        }

        internal ScriptTimelineProgressResult TryCompleteTimedEntry(long ticks)
        {
            RequireTicks(ticks);
            if (ActiveEntry?.CompletionMode != ScriptTimelineCompletionMode.Timer || IsTerminal)
            {
                return ScriptTimelineProgressResult.Ignored;
            }

            // Begins the entry first, so the first poll both starts the clock and checks the due
            // time.
            BeginCurrentEntry(ticks);
            // With no Timing the due time is null and this lifted comparison is false, so the
            // entry advances on the first poll.
            if (ActiveEntryDueAtTicks > ticks)
            {
                return ScriptTimelineProgressResult.Pending;
            }

            return AdvanceCurrentEntry();
        }

        /// <summary>
        /// Completes a timer entry bound to a route target waypoint at once, regardless of its due
        /// time.
        /// </summary>
        internal ScriptTimelineProgressResult CompleteCurrentRouteTargetEntry()
        {
            if (ActiveEntry?.CompletionMode != ScriptTimelineCompletionMode.Timer ||
                ActiveEntry.RouteTargetWaypoint == null ||
                IsTerminal)
            {
                return ScriptTimelineProgressResult.Ignored;
            }

            return AdvanceCurrentEntry();
        }

        internal ScriptTimelineProgressResult CompleteCurrentNonSpeechEntry()
        {
            if (ActiveEntry == null ||
                IsTerminal ||
                ActiveEntry.CompletionMode != ScriptTimelineCompletionMode.None)
            {
                return ScriptTimelineProgressResult.Ignored;
            }

            return AdvanceCurrentEntry();
        }

        /// <summary>
        /// Failed and Cancelled clear the cursor the same way, and neither overwrites a terminal
        /// state already reached.
        /// </summary>
        internal void Fail()
        {
            if (IsTerminal)
            {
                return;
            }

            State = ScriptTimelineRuntimeState.Failed;
            activeEntryOrder = -1;
            activeEntryStartedAtTicks = null;
            activeSpeechRequestCorrelationId = null;
            initialEntryElapsed = null;
        }

        internal void Cancel()
        {
            if (IsTerminal)
            {
                return;
            }

            State = ScriptTimelineRuntimeState.Cancelled;
            activeEntryOrder = -1;
            activeEntryStartedAtTicks = null;
            activeSpeechRequestCorrelationId = null;
            initialEntryElapsed = null;
        }

        /// <summary>
        /// Moving past the last entry leaves activeEntryOrder equal to Timeline.Count and State
        /// Completed. For example, with 3 entries, advancing from order 2 gives 3 and Completed.
        /// </summary>
        private ScriptTimelineProgressResult AdvanceCurrentEntry()
        {
            if (ActiveEntry == null || IsTerminal)
            {
                return ScriptTimelineProgressResult.Ignored;
            }

            activeEntryOrder++;
            activeEntryStartedAtTicks = null;
            activeSpeechRequestCorrelationId = null;
            initialEntryElapsed = null;
            State = activeEntryOrder < Timeline.Count
                ? ScriptTimelineRuntimeState.Ready
                : ScriptTimelineRuntimeState.Completed;
            return ScriptTimelineProgressResult.Advanced;
        }

        private bool IsTerminal =>
            State == ScriptTimelineRuntimeState.Completed ||
            State == ScriptTimelineRuntimeState.Failed ||
            State == ScriptTimelineRuntimeState.Cancelled;

        /// <summary>
        /// Rounds up so a converted duration is never shorter than requested, and saturates at
        /// long.MaxValue; zero or negative durations give 0. For example, 0.5 s at a frequency of 3
        /// gives ceil(1.5) = 2.
        /// </summary>
        private static long ToStopwatchTicks(TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
            {
                return 0L;
            }

            double ticks = duration.TotalSeconds * Stopwatch.Frequency;
            return ticks >= long.MaxValue ? long.MaxValue : (long)Math.Ceiling(ticks);
        }

        /// <summary>
        /// Saturating add. Starts come from ticks that RequireTicks kept non-negative, or from 0,
        /// so the subtraction cannot overflow.
        /// </summary>
        private static long AddTicks(long start, long duration)
        {
            return duration <= long.MaxValue - start ? start + duration : long.MaxValue;
        }

        private static void RequireTicks(long ticks)
        {
            if (ticks < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ticks));
            }
        }
    }

}
