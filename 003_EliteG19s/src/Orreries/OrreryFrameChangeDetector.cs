/*
 * Decides on each sample whether the orrery frame would look different from the last published
 * frame, and how soon the next full check is worth doing. Bodies become entries: those in the
 * advancement list are moved forward in time by SampleAndAdvance, and those in the active list
 * contribute a quantized key to the signature; a body in both lists gets one entry. A full sample
 * fills the candidate signature and compares it key by key with the accepted one.
 * AcceptPublishedFrame then swaps the two buffers, while Invalidate or MarkPublicationFailed make
 * the next sample report a forced change.
 */
using System.Collections.Generic;
using System.Numerics;
using SharpDX;

using SysVector3 = System.Numerics.Vector3;

#nullable enable

namespace EliteG19s.Orreries
{
    internal sealed class OrreryFrameChangeDetector
    {
        /// <summary>
        /// Advancement bodies come first, then active bodies missing from that list; only the first
        /// entryCount slots are filled, since a shared body is added once.
        /// </summary>
        private readonly OrreryFrameEntry[] entries;
        private readonly int entryCount;
        private readonly int activeEntryCount;

        /// <summary>
        /// Uses one list for both roles, so every body is advanced and keyed.
        /// </summary>
        internal OrreryFrameChangeDetector(IReadOnlyList<OrreryDrawBody> activeBodies,
            long initialNextPotentialVisualChangeTicks = long.MinValue)
            : this(activeBodies, activeBodies, initialNextPotentialVisualChangeTicks)
        {
        }

        internal OrreryFrameChangeDetector(IReadOnlyList<OrreryDrawBody> activeBodies,
            IReadOnlyList<OrreryDrawBody> advancementBodies,
            long initialNextPotentialVisualChangeTicks = long.MinValue)
        {
            // A null list counts as empty.
            int activeCount = activeBodies?.Count ?? 0;
            int advancementCount = advancementBodies?.Count ?? 0;
            activeEntryCount = activeCount;
            entries = new OrreryFrameEntry[advancementCount + activeCount];
            int count = 0;
            for (int i = 0; i < advancementCount; i++)
            {
                OrreryDrawBody body = advancementBodies![i];
                // Matching is by reference; an advancement-only body gets KeyIndex -1, so it is
                // advanced but never keyed, and its ordinal 0 is never read.
                int activeIndex = FindReferenceIndex(activeBodies, body);
                entries[count++] = new OrreryFrameEntry(
                    body,
                    (uint)(activeIndex < 0 ? 0 : activeIndex),
                    activeIndex);
            }

            for (int i = 0; i < activeCount; i++)
            {
                OrreryDrawBody body = activeBodies![i];
                if (FindReferenceIndex(advancementBodies, body) >= 0)
                {
                    continue;
                }

                // Ordinal and key slot are both the active-list position, so keys stay in
                // active-list order whatever the entry order.
                entries[count++] = new OrreryFrameEntry(body, (uint)i, i);
            }

            entryCount = count;
            // Both signatures are sized to the active count and then reused by swapping, never
            // reallocated.
            acceptedSignature = new OrreryFrameSignature(activeCount);
            candidateSignature = new OrreryFrameSignature(activeCount);
            // The default long.MinValue sets no deadline, so the first sample is never held back.
            nextPotentialVisualChangeTicks = initialNextPotentialVisualChangeTicks;
        }

        internal int ActiveEntryCount => activeEntryCount;

        private OrreryFrameSignature acceptedSignature;
        private OrreryFrameSignature candidateSignature;

        private bool hasAcceptedSignature;
        /// <summary>
        /// Set when a full sample has written a candidate that AcceptPublishedFrame has not yet
        /// taken.
        /// </summary>
        private bool candidateReady;
        /// <summary>
        /// Set while a reported change awaits acceptance; it keeps later samples from answering
        /// Equal.
        /// </summary>
        private bool pendingPublication;
        private bool hasSampledClock;
        private long lastSampleTicks;
        private long nextPotentialVisualChangeTicks;
        /// <summary>
        /// Starts true so the very first sample reports ForcedChanged.
        /// </summary>
        private bool forcedInvalidation = true;

        internal bool HasAcceptedSignature => hasAcceptedSignature;
        internal long NextPotentialVisualChangeTicks => nextPotentialVisualChangeTicks;
        internal OrreryFrameSignatureCounters Counters => default;

        /// <summary>
        /// Recomputes keys without moving any body in time.
        /// </summary>
        internal OrreryFrameChangeResult Sample(
            long nowTicks,
            in OrreryFrameHeader header,
            in OrreryFrameProjection projection,
            long conservativeNextPotentialVisualChangeTicks = long.MinValue)
        {
            return SampleCore(
                nowTicks,
                header,
                projection,
                advanceBodies: false,
                conservativeNextPotentialVisualChangeTicks);
        }

        /// <summary>
        /// Advances every entry's body to nowTicks, but only when the early deadline check does not
        /// return first.
        /// </summary>
        internal OrreryFrameChangeResult SampleAndAdvance(
            long nowTicks,
            in OrreryFrameHeader header,
            in OrreryFrameProjection projection,
            long conservativeNextPotentialVisualChangeTicks = long.MinValue)
        {
            return SampleCore(
                nowTicks,
                header,
                projection,
                advanceBodies: true,
                conservativeNextPotentialVisualChangeTicks);
        }

        private OrreryFrameChangeResult SampleCore(
            long nowTicks,
            in OrreryFrameHeader header,
            in OrreryFrameProjection projection,
            bool advanceBodies,
            long conservativeNextPotentialVisualChangeTicks)
        {
            // A clock moving backwards forces a change, since the deadline and accepted keys
            // belong to a later time.
            bool timestampMovedBackwards = hasSampledClock && nowTicks < lastSampleTicks;
            lastSampleTicks = nowTicks;
            hasSampledClock = true;
            if (timestampMovedBackwards)
            {
                forcedInvalidation = true;
            }

            bool headerChanged = hasAcceptedSignature && acceptedSignature.Header != header;
            bool forcedChanged = forcedInvalidation || !hasAcceptedSignature || headerChanged;
            bool previousCandidateWasPending = pendingPublication;

            // Returns Equal without advancing or projecting anything; with a deadline of 1500,
            // samples at 1200 stop here and one at 1500 runs the full check.
            if (!forcedChanged &&
                !previousCandidateWasPending &&
                nowTicks < nextPotentialVisualChangeTicks)
            {
                return OrreryFrameChangeResult.Equal;
            }

            // The candidate is scratch space, overwritten on every full sample.
            candidateSignature.Header = header;
            bool candidateMatchesAccepted = hasAcceptedSignature &&
                !forcedChanged &&
                !headerChanged;

            for (int i = 0; i < entryCount; i++)
            {
                OrreryFrameEntry entry = entries[i];
                if (advanceBodies)
                {
                    // Every entry is advanced, including those that carry no key.
                    entry.Body?.AdvanceAbsoluteTo(nowTicks);
                }

                if (!entry.IncludedInSignature)
                {
                    continue;
                }

                OrreryFrameEntryKey key = OrreryFrameSignature.CreateEntryKey(
                    entry.Body,
                    entry.StableOrdinal,
                    in projection);
                candidateSignature.Keys[entry.KeyIndex] = key;
                // After the first mismatch the loop still writes the remaining keys, so the
                // candidate is complete for publication.
                if (candidateMatchesAccepted && key != acceptedSignature.Keys[entry.KeyIndex])
                {
                    candidateMatchesAccepted = false;
                }
            }

            // A change still awaiting publication keeps being reported even if the frame has come
            // back to match the accepted one.
            if (candidateMatchesAccepted && !forcedChanged && !headerChanged && !previousCandidateWasPending)
            {
                pendingPublication = false;
                nextPotentialVisualChangeTicks = ResolveDeadline(nowTicks, conservativeNextPotentialVisualChangeTicks);
                return OrreryFrameChangeResult.Equal;
            }

            // Setting the deadline to now together with the pending flag makes every later sample
            // run the full check until a frame is accepted.
            pendingPublication = true;
            candidateReady = true;
            nextPotentialVisualChangeTicks = nowTicks;
            // ForcedChanged covers the first frame, invalidation, a clock rewind or a header
            // change; Changed means only body keys differ.
            return forcedChanged || headerChanged
                ? OrreryFrameChangeResult.ForcedChanged
                : OrreryFrameChangeResult.Changed;
        }

        internal void AcceptPublishedFrame(
            long nowTicks,
            long conservativeNextPotentialVisualChangeTicks = long.MinValue)
        {
            // Without a fresh candidate there is nothing to promote, so accepted state stays as it
            // was.
            if (!candidateReady)
            {
                return;
            }

            // Swapping lets the published candidate become the baseline while the old accepted
            // array becomes the next scratch buffer.
            OrreryFrameSignature previous = acceptedSignature;
            acceptedSignature = candidateSignature;
            candidateSignature = previous;
            hasAcceptedSignature = true;
            candidateReady = false;
            pendingPublication = false;
            forcedInvalidation = false;
            // Acceptance counts as a clock sample, so a later sample stamped before nowTicks
            // forces invalidation.
            lastSampleTicks = nowTicks;
            hasSampledClock = true;
            nextPotentialVisualChangeTicks = ResolveDeadline(
                nowTicks,
                conservativeNextPotentialVisualChangeTicks);
        }

        /// <summary>
        /// Leaves candidateReady as it is; since forced and pending both bypass the deadline check,
        /// the next sample rebuilds the candidate anyway.
        /// </summary>
        internal void Invalidate()
        {
            forcedInvalidation = true;
            pendingPublication = true;
            nextPotentialVisualChangeTicks = long.MinValue;
        }

        internal void MarkPublicationFailed()
        {
            Invalidate();
        }

        /// <summary>
        /// The index follows active-list order; an out-of-range index throws from the array access.
        /// </summary>
        internal OrreryFrameEntryKey GetAcceptedKey(int index)
        {
            return acceptedSignature.GetKey(index);
        }

        internal OrreryFrameEntryKey GetCandidateKey(int index)
        {
            return candidateSignature.GetKey(index);
        }

        internal OrreryFrameSignature GetAcceptedSignatureForTesting()
        {
            return acceptedSignature;
        }

        internal OrreryFrameSignature GetCandidateSignatureForTesting()
        {
            return candidateSignature;
        }

        internal void ResetCounters()
        {
        }

        /// <summary>
        /// Now 1000 with request 800 or long.MinValue gives 1000, and request 1500 gives 1500; the
        /// deadline check only skips samples strictly before the result.
        /// </summary>
        private static long ResolveDeadline(long nowTicks, long requestedDeadline)
        {
            if (requestedDeadline == long.MinValue || requestedDeadline < nowTicks)
            {
                return nowTicks;
            }

            return requestedDeadline;
        }

        /// <summary>
        /// Compares references, so two bodies with equal contents stay distinct, and the first
        /// match wins.
        /// </summary>
        private static int FindReferenceIndex(
            IReadOnlyList<OrreryDrawBody>? bodies,
            OrreryDrawBody candidate)
        {
            if (bodies == null)
            {
                return -1;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                if (ReferenceEquals(bodies[i], candidate))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A negative KeyIndex marks an entry that is only advanced.
        /// </summary>
        private readonly struct OrreryFrameEntry
        {
            internal OrreryFrameEntry(OrreryDrawBody body, uint stableOrdinal, int keyIndex)
            {
                Body = body;
                StableOrdinal = stableOrdinal;
                KeyIndex = keyIndex;
            }

            internal OrreryDrawBody Body { get; }
            internal uint StableOrdinal { get; }
            internal int KeyIndex { get; }
            internal bool IncludedInSignature => KeyIndex >= 0;
        }
    }

    /// <summary>
    /// Every metric reads zero.
    /// </summary>
    internal readonly struct OrreryFrameSignatureCounters
    {
        internal long ActiveSamples => 0;
        internal long FastGateEarlyOuts => 0;
        internal long DetailedChecks => 0;
        internal long EqualSignatures => 0;
        internal long ChangedSignatures => 0;
        internal long ForcedInvalidations => 0;
        internal long ActiveEntries => 0;
        internal long EntriesVisited => 0;
        internal long Projections => 0;
        internal long FastGateTicks => 0;
        internal long DetailedSignatureTicks => 0;
        internal long AdvanceTicks => 0;
        internal long SignatureTicks => 0;
        internal long DrawTicks => 0;
        internal long ProjectionPreparationTicks => 0;
        internal long DrawObjectCollectionAndSortTicks => 0;
        internal long DrawSubmissionTicks => 0;
        internal long CopyPublicationTicks => 0;
        internal long PublishedFrames => 0;
        internal long DetailedAdvanceAndSignatureTicks => 0;
        internal double EqualToChangedRatio => 0;
        internal double EqualSampleRatio => 0;

        internal OrreryFrameSignatureCounters WithRenderMetrics(
            long drawTicks,
            long projectionPreparationTicks,
            long drawObjectCollectionAndSortTicks,
            long drawSubmissionTicks,
            long copyPublicationTicks)
        {
            // The arguments are not stored; the value comes back as it was.
            return this;
        }
    }
}
