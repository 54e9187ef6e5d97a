/*
 * Decides whether an incoming flight-visualization snapshot may be rendered, based on the last
 * snapshot recorded for the same flight instance and for the same flight identity.
 * TryAuthorizeSnapshot only reads that history, under the lock. ObserveSnapshot is what writes it,
 * storing each snapshot with a flag saying whether it was stale into both dictionaries. Once a
 * flight's last record is stale, a replacement must keep the same instance and plan and be
 * strictly newer in both capture time and runtime version; otherwise only a step backwards within
 * the same plan is refused. A separate render-request timestamp, kept outside the lock, drives the
 * freshness test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SpaceTrafficControl;

#nullable enable

namespace EliteG19s.Orreries
{
    /// <summary>
    /// Serializes orrery access to flight-visualization snapshots.
    /// A rendered snapshot cannot replace a newer snapshot from the same flight.
    /// </summary>
    internal sealed class OrreryFlightSnapshotAuthority
    {
        internal const string StaleSnapshotOmissionReason = "stale-snapshot";
        /// <summary>
        /// These recovery reasons and SnapshotNotNewerReason are the strings TryAuthorizeSnapshot
        /// hands back through rejectionReason, so callers can compare them ordinally.
        /// </summary>
        internal const string SnapshotRecoveryPlanMismatchReason =
            "snapshot-recovery-plan-mismatch";
        internal const string SnapshotRecoveryInstanceMismatchReason =
            "snapshot-recovery-instance-mismatch";
        internal const string SnapshotRecoveryRuntimeNotNewerReason =
            "snapshot-recovery-runtime-not-newer";
        internal const string SnapshotNotNewerReason = "snapshot-not-newer";
        /// <summary>
        /// Each of the two dictionaries is capped at this count on its own.
        /// </summary>
        internal const int MaximumTrackedFlights = 64;

        /// <summary>
        /// Written and read with Volatile rather than under the lock, so freshness checks never
        /// wait on authorization.
        /// </summary>
        private long renderRequestedTicks;
        /// <summary>
        /// Increases on every observed snapshot and orders entries for eviction; both dictionaries
        /// share it because the same state object goes into each.
        /// </summary>
        private long nextSequence;
        private readonly object sync = new();
        /// <summary>
        /// Keyed by FlightInstanceId, or by FlightIdentity when the instance id is blank.
        /// </summary>
        private readonly Dictionary<string, SnapshotAuthorityState> lastByFlightInstance =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by FlightIdentity, falling back to the instance key, so a new instance of a flight
        /// still finds the identity's earlier record here.
        /// </summary>
        private readonly Dictionary<string, SnapshotAuthorityState> lastByFlightIdentity =
            new(StringComparer.Ordinal);

        internal OrreryFlightSnapshotAuthority(long renderRequestedTicks = 0)
        {
            // Routed through the setter so a negative starting value throws exactly as a later
            // update would.
            SetRenderRequestedTicks(renderRequestedTicks);
        }

        /// <summary>
        /// Half a second in Stopwatch ticks, since Frequency is ticks per second; at 10,000,000 per
        /// second the window is 5,000,000 ticks.
        /// </summary>
        internal static long SnapshotFreshnessWindowTicks => Stopwatch.Frequency / 2;

        internal static bool IsSnapshotFresh(long renderRequestedTicks, long capturedAtTicks)
        {
            // A capture stamped after the render request counts as not fresh rather than as zero
            // age.
            if (renderRequestedTicks < capturedAtTicks)
            {
                return false;
            }

            // With a 5,000,000-tick window, request 12,000,000 and capture 8,000,000 give age
            // 4,000,000 and pass; capture 7,000,000 gives exactly 5,000,000 and fails because the
            // bound is exclusive.
            return renderRequestedTicks - capturedAtTicks < SnapshotFreshnessWindowTicks;
        }

        internal static bool IsNewerRecoverySnapshot(
            string expectedFlightInstanceId,
            string expectedPlanId,
            long expectedCapturedAtTicks,
            long expectedRuntimeVersion,
            string candidateFlightInstanceId,
            string candidatePlanId,
            long candidateCapturedAtTicks,
            long candidateRuntimeVersion)
        {
            // Equal capture ticks or equal runtime versions fail, so previous (100, v3) against
            // candidate (150, v3) is not newer.
            return string.Equals(
                    expectedFlightInstanceId,
                    candidateFlightInstanceId,
                    StringComparison.Ordinal) &&
                string.Equals(expectedPlanId, candidatePlanId, StringComparison.Ordinal) &&
                candidateCapturedAtTicks > expectedCapturedAtTicks &&
                candidateRuntimeVersion > expectedRuntimeVersion;
        }

        internal void SetRenderRequestedTicks(long ticks)
        {
            if (ticks < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ticks));
            }

            Volatile.Write(ref renderRequestedTicks, ticks);
        }

        internal bool IsSnapshotFresh(FlightVisualizationSnapshot snapshot)
        {
            // A null snapshot is reported as not fresh instead of throwing.
            return snapshot != null &&
                IsSnapshotFresh(Volatile.Read(ref renderRequestedTicks), snapshot.CapturedAtTicks);
        }

        internal bool TryAuthorizeSnapshot(FlightVisualizationSnapshot snapshot, out string? rejectionReason)
        {
            // Acceptance leaves the reason null; a refusal sets one string and returns false.
            rejectionReason = null;
            if (snapshot == null)
            {
                rejectionReason = "missing-snapshot";
                return false;
            }

            lock (sync)
            {
                // A blank instance id falls back to the identity, and when both are blank every
                // such snapshot shares the "<unknown>" slot.
                string instanceKey = NormalizeKey(snapshot.FlightInstanceId, snapshot.FlightIdentity);
                if (lastByFlightInstance.TryGetValue(instanceKey, out SnapshotAuthorityState? previous))
                {
                    // A stale record puts the flight in recovery: the candidate must match the
                    // plan and beat both stored values.
                    if (previous.IsStale)
                    {
                        if (!string.Equals(previous.PlanId, snapshot.PlanId, StringComparison.Ordinal))
                        {
                            rejectionReason = SnapshotRecoveryPlanMismatchReason;
                            return false;
                        }

                        // The helper also compares the raw instance ids, which can differ even
                        // when the keys matched through the identity fallback.
                        if (!IsNewerRecoverySnapshot(previous, snapshot))
                        {
                            rejectionReason = SnapshotRecoveryRuntimeNotNewerReason;
                            return false;
                        }
                    }
                    else if (string.Equals(previous.PlanId, snapshot.PlanId, StringComparison.Ordinal) &&
                             (snapshot.CapturedAtTicks < previous.CapturedAtTicks ||
                              snapshot.RuntimeVersion < previous.RuntimeVersion))
                    {
                        // Reached for a non-stale record with the same plan when the candidate is
                        // older in capture time or runtime version; previous (200, v5) lets (200,
                        // v5) through but refuses (210, v4), and a different plan passes
                        // regardless.
                        rejectionReason = SnapshotNotNewerReason;
                        return false;
                    }
                }

                // Falls back to the instance key rather than the raw instance id, so a snapshot
                // with neither id lands on "<unknown>" in both maps.
                string identityKey = NormalizeKey(snapshot.FlightIdentity, instanceKey);
                // Only a stale identity record constrains the candidate; a non-stale one sets no
                // limit here.
                if (lastByFlightIdentity.TryGetValue(identityKey, out SnapshotAuthorityState? previousIdentity) &&
                    previousIdentity.IsStale)
                {
                    // A stale identity record holds recovery to the instance it was recorded with,
                    // until a later ObserveSnapshot for that identity replaces it.
                    if (!string.Equals(
                            previousIdentity.FlightInstanceId,
                            snapshot.FlightInstanceId,
                            StringComparison.Ordinal))
                    {
                        rejectionReason = SnapshotRecoveryInstanceMismatchReason;
                        return false;
                    }

                    if (!string.Equals(
                            previousIdentity.PlanId,
                            snapshot.PlanId,
                            StringComparison.Ordinal))
                    {
                        rejectionReason = SnapshotRecoveryPlanMismatchReason;
                        return false;
                    }

                    if (!IsNewerRecoverySnapshot(previousIdentity, snapshot))
                    {
                        rejectionReason = SnapshotRecoveryRuntimeNotNewerReason;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Records the snapshot whether or not it was authorized; the caller's isStale flag decides
        /// whether later candidates face the recovery rules.
        /// </summary>
        internal void ObserveSnapshot(FlightVisualizationSnapshot? snapshot, bool isStale)
        {
            if (snapshot == null)
            {
                return;
            }

            lock (sync)
            {
                // Pre-increment, so the first sequence after construction or Clear is 1.
                var state = new SnapshotAuthorityState(snapshot, isStale, ++nextSequence);
                string instanceKey = NormalizeKey(snapshot.FlightInstanceId, snapshot.FlightIdentity);
                string identityKey = NormalizeKey(snapshot.FlightIdentity, instanceKey);
                lastByFlightInstance[instanceKey] = state;
                lastByFlightIdentity[identityKey] = state;
                // Each map is trimmed separately; several instances can share one identity key, so
                // the two maps can hold different flights.
                TrimOldest(lastByFlightInstance);
                TrimOldest(lastByFlightIdentity);
            }
        }

        /// <summary>
        /// Forgets all recorded history but leaves the render-request timestamp as it was.
        /// </summary>
        internal void Clear()
        {
            lock (sync)
            {
                lastByFlightInstance.Clear();
                lastByFlightIdentity.Clear();
                nextSequence = 0;
            }
        }

        private static bool IsNewerRecoverySnapshot(
            SnapshotAuthorityState previous,
            FlightVisualizationSnapshot candidate)
        {
            return IsNewerRecoverySnapshot(
                previous.FlightInstanceId,
                previous.PlanId,
                previous.CapturedAtTicks,
                previous.RuntimeVersion,
                candidate.FlightInstanceId,
                candidate.PlanId,
                candidate.CapturedAtTicks,
                candidate.RuntimeVersion);
        }

        /// <summary>
        /// Holds the values read from a snapshot when it was observed, with its stale flag and
        /// eviction sequence.
        /// </summary>
        private sealed class SnapshotAuthorityState
        {
            internal SnapshotAuthorityState(FlightVisualizationSnapshot snapshot, bool isStale, long sequence)
            {
                FlightInstanceId = snapshot.FlightInstanceId;
                FlightIdentity = snapshot.FlightIdentity;
                PlanId = snapshot.PlanId;
                CapturedAtTicks = snapshot.CapturedAtTicks;
                RuntimeVersion = snapshot.RuntimeVersion;
                IsStale = isStale;
                Sequence = sequence;
            }

            internal string FlightInstanceId { get; }
            internal string FlightIdentity { get; }
            internal string PlanId { get; }
            internal long CapturedAtTicks { get; }
            internal long RuntimeVersion { get; }
            internal bool IsStale { get; }
            internal long Sequence { get; }
        }

        /// <summary>
        /// Every pass sorts the whole map to find the lowest sequence; ObserveSnapshot adds at most
        /// one key per map, so one pass usually suffices.
        /// </summary>
        private static void TrimOldest(Dictionary<string, SnapshotAuthorityState> states)
        {
            while (states.Count > MaximumTrackedFlights)
            {
                string oldest = states
                    .OrderBy(pair => pair.Value.Sequence)
                    .Select(pair => pair.Key)
                    .First();
                states.Remove(oldest);
            }
        }

        /// <summary>
        /// Whitespace counts as missing: value " " with fallback "abc" gives "abc", and two blanks
        /// give "&lt;unknown&gt;".
        /// </summary>
        private static string NormalizeKey(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.IsNullOrWhiteSpace(fallback) ? "<unknown>" : fallback;
            }

            return value;
        }
    }
}
