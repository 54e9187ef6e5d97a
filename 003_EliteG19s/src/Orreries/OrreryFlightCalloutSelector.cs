/*
 * Picks and orders the flight markers that get callouts, writing them into a caller-supplied list
 * that is cleared first. With no limit, every non-null marker is copied and then sorted. With a
 * limit, each marker is inserted at its ranked place and the list is trimmed so it never exceeds
 * the limit. ComparePriority defines the ranking on both paths.
 */
using System;
using System.Collections.Generic;

namespace EliteG19s.Orreries {
    internal static class OrreryFlightCalloutSelector {
        internal static void SelectInto(
            IReadOnlyList<OrreryFlightMarker> projectedMarkers,
            string speakingFlightInstanceId,
            int? maximumCount,
            List<OrreryFlightMarker> destination
        ) {
            if (projectedMarkers == null) {
                throw new ArgumentNullException(nameof(projectedMarkers));
            }
            if (destination == null) {
                throw new ArgumentNullException(nameof(destination));
            }
            // Zero is allowed and leaves destination empty, because every insertion point is then
            // at or past the limit.
            if (maximumCount.HasValue && maximumCount.Value < 0) {
                throw new ArgumentOutOfRangeException(nameof(maximumCount));
            }
            destination.Clear();
            // A null, empty or whitespace id means speaking is read from each marker's IsSpeaking
            // flag instead of matched by id.
            bool hasSpeakingInstance = !string.IsNullOrWhiteSpace(speakingFlightInstanceId);
            if (!maximumCount.HasValue) {
                for (int i = 0; i < projectedMarkers.Count; i++) {
                    OrreryFlightMarker marker = projectedMarkers[i];
                    if (marker != null) {
                        destination.Add(marker);
                    }
                }
                destination.Sort((left, right) => ComparePriority(
                    left,
                    right,
                    speakingFlightInstanceId,
                    hasSpeakingInstance
                ));
                return;
            }
            int maximum = maximumCount.Value;
            for (int i = 0; i < projectedMarkers.Count; i++) {
                OrreryFlightMarker marker = projectedMarkers[i];
                if (marker == null) {
                    continue;
                }
                int insertAt = 0;
                // The scan stops at the first entry that ranks after this marker, so markers that
                // compare equal keep their input order.
                while (insertAt < destination.Count
                    && ComparePriority(marker, destination[insertAt], speakingFlightInstanceId, hasSpeakingInstance) >= 0) {
                    insertAt++;
                }
                // A marker that would land at or past the limit is skipped; otherwise it is
                // inserted and RemoveAt drops the entry pushed out. With a limit of 2 and list [A,
                // B], a higher-ranked C gives [C, A].
                if (insertAt >= maximum) {
                    continue;
                }
                destination.Insert(insertAt, marker);
                if (destination.Count > maximum) {
                    destination.RemoveAt(maximum);
                }
            }
        }

        private static int ComparePriority(
            OrreryFlightMarker left,
            OrreryFlightMarker right,
            string speakingFlightInstanceId,
            bool hasSpeakingInstance
        ) {
            bool leftSpeaking = hasSpeakingInstance
                ? string.Equals(left.Key.FlightInstanceId, speakingFlightInstanceId, StringComparison.Ordinal)
                : left.IsSpeaking;
            bool rightSpeaking = hasSpeakingInstance
                ? string.Equals(right.Key.FlightInstanceId, speakingFlightInstanceId, StringComparison.Ordinal)
                : right.IsSpeaking;
            // Negative means left comes first. Speaking markers rank first, then newer
            // CapturedAtTicks, then higher VisualizationVersion and higher RuntimeVersion, then
            // ascending ordinal FlightIdentity, PlanId and instance id. For two non-speaking
            // markers captured at 200 and 100 ticks, the one at 200 comes first.
            int result = rightSpeaking.CompareTo(leftSpeaking);
            if (result != 0) {
                return result;
            }
            result = right.CapturedAtTicks.CompareTo(left.CapturedAtTicks);
            if (result != 0) {
                return result;
            }
            result = right.VisualizationVersion.CompareTo(left.VisualizationVersion);
            if (result != 0) {
                return result;
            }
            result = right.RuntimeVersion.CompareTo(left.RuntimeVersion);
            if (result != 0) {
                return result;
            }
            result = StringComparer.Ordinal.Compare(left.FlightIdentity, right.FlightIdentity);
            if (result != 0) {
                return result;
            }
            result = StringComparer.Ordinal.Compare(left.PlanId, right.PlanId);
            if (result != 0) {
                return result;
            }
            return StringComparer.Ordinal.Compare(left.Key.FlightInstanceId, right.Key.FlightInstanceId);
        }
    }
}
