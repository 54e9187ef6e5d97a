/*
 * Decides, one sample at a time, whether an orrery camera in the Auto or Optimal preset should
 * move out or back in. Evaluate turns each body's projected disk into fractional clearances from
 * the four viewport edges and compares them with the previous sample. It proposes a Widen when a
 * disk inside the edge band is closing on an edge, or a Tighten after every disk has stayed
 * outside the band for the dwell time. Proposals are two-phase: the caller resolves and commits a
 * widening with ResolveWideningFactor and CommitWidening, or confirms a tightening with
 * CompleteTightening. Committed widenings are stacked, so each tightening undoes the latest one.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries;

/// <summary>
/// Applies bounded, opt-in camera corrections to selected orrery candidates.
/// This class is deliberately deterministic and has no ownership of timers,
/// configuration files, or rendering resources.
/// </summary>
internal sealed class OrreryAdaptiveFramingPolicy
{
    /// <summary>
    /// Fraction of viewport width or height that counts as the edge band; a clearance at or below
    /// it puts a disk inside the band.
    /// </summary>
    internal const float EdgeBandRatio = 0.1f;
    /// <summary>
    /// Upper bound on a single widening step; the room left before the maximum distance caps it
    /// further.
    /// </summary>
    internal const float NormalWideningFactor = 1.1f;
    /// <summary>
    /// Seconds every disk must stay outside the edge band, counted from the start of the all-clear
    /// run, before a tightening is proposed.
    /// </summary>
    internal const int ClearStateDwellSeconds = 10;
    /// <summary>
    /// Cap on committed widenings held at once; once it is reached, no further Widen is proposed or
    /// committed.
    /// </summary>
    internal const int MaximumWideningSteps = 128;

    /// <summary>
    /// Clearances from the last accepted sample, keyed by body ordinal, used to detect movement
    /// toward an edge and changes in the candidate set.
    /// </summary>
    private readonly Dictionary<int, EdgeClearance> previousClearances = new();
    private readonly Dictionary<int, EdgeClearance> currentClearances = new();
    /// <summary>
    /// Committed widening factors in order; tightening divides by the last entry and removes it, so
    /// widenings are undone last-in first-out.
    /// </summary>
    private readonly List<float> wideningFactors = new();

    private bool hasPreviousSample;
    private bool hasAllClearStart;
    /// <summary>
    /// Set when a proposed tightening was out of range or failed the caller's check; it blocks
    /// further tightening until the all-clear run restarts or a widening is committed.
    /// </summary>
    private bool tighteningRejected;
    /// <summary>
    /// Pending flags mark a proposal awaiting CommitWidening, CancelPendingWidening or
    /// CompleteTightening; while one is set, that kind of proposal is not repeated.
    /// </summary>
    private bool tighteningPending;
    private bool wideningPending;
    /// <summary>
    /// Blocks widening until a fresh all-clear run begins, the candidate set changes or Reset runs.
    /// </summary>
    private bool wideningSuppressed;
    private long allClearStartTicks;
    /// <summary>
    /// Largest factor the pending widening may commit; it is 1 whenever nothing is pending.
    /// </summary>
    private float pendingMaximumWideningFactor;

    internal int WideningStepCount => wideningFactors.Count;
    /// <summary>
    /// True while an all-clear run is timing toward a tightening that is still allowed.
    /// </summary>
    internal bool HasPendingClearStateDwell =>
        hasAllClearStart && wideningFactors.Count > 0 && !tighteningRejected && !tighteningPending;
    /// <summary>
    /// Returns 1, the identity factor, when the stack is empty.
    /// </summary>
    internal float LastWideningFactor =>
        wideningFactors.Count > 0 ? wideningFactors[wideningFactors.Count - 1] : 1f;

    public OrreryAdaptiveFramingPolicy()
    {
    }

    /// <summary>
    /// Clears everything, including the widening stack and suppression, unlike ResetTracking.
    /// </summary>
    internal void Reset()
    {
        previousClearances.Clear();
        currentClearances.Clear();
        wideningFactors.Clear();
        hasPreviousSample = false;
        hasAllClearStart = false;
        tighteningRejected = false;
        tighteningPending = false;
        wideningPending = false;
        wideningSuppressed = false;
        allClearStartTicks = 0L;
        pendingMaximumWideningFactor = 1f;
    }

    /// <summary>
    /// Called once per sample with the current camera distance and its allowed range. Returns None,
    /// a Widen naming the moving body, or a Tighten with body ordinal -1. At most one proposal is
    /// returned per call, and widening is checked first.
    /// </summary>
    internal OrreryAdaptiveFramingDecision Evaluate(
        OrreryFramingPreset preset,
        long nowTicks,
        long ticksPerSecond,
        OrreryViewport viewport,
        float currentDistance,
        float minimumDistance,
        float maximumDistance,
        IReadOnlyList<OrreryAdaptiveProjectedDisk> disks)
    {
        // Any other preset turns adaptive framing off and drops all accumulated state.
        if (preset != OrreryFramingPreset.Auto &&
            preset != OrreryFramingPreset.Optimal)
        {
            Reset();
            return OrreryAdaptiveFramingDecision.None;
        }

        if (disks == null || disks.Count == 0)
        {
            Reset();
            return OrreryAdaptiveFramingDecision.None;
        }

        // ResetTracking here keeps the widening stack and suppression, so a bad frame does not
        // lose the record of widenings still to be undone.
        if (ticksPerSecond <= 0 ||
            !viewport.IsFinite ||
            viewport.Width <= 0f ||
            viewport.Height <= 0f ||
            !IsFinitePositive(currentDistance) ||
            !IsFinitePositive(minimumDistance) ||
            !IsFinitePositive(maximumDistance) ||
            minimumDistance > maximumDistance)
        {
            // Invalid samples discard sequence data; they must not advance
            // hysteresis counters or permit a later correction.
            ResetTracking();
            return OrreryAdaptiveFramingDecision.None;
        }

        currentClearances.Clear();
        for (int i = 0; i < disks.Count; i++)
        {
            OrreryAdaptiveProjectedDisk disk = disks[i];
            // A duplicate ordinal or a non-finite disk invalidates the whole sample, not just that
            // disk.
            if (!disk.IsFinite || currentClearances.ContainsKey(disk.BodyOrdinal))
            {
                ResetTracking();
                return OrreryAdaptiveFramingDecision.None;
            }

            currentClearances.Add(
                disk.BodyOrdinal,
                EdgeClearance.FromDisk(disk, viewport.Width, viewport.Height));
        }

        // A different set of body ordinals discards the stack: widenings made for the old set are
        // forgotten rather than undone. Clearing hasPreviousSample means no body can count as
        // moving on this sample.
        bool candidateSetChanged = hasPreviousSample && !HasSameCandidateSet(previousClearances, currentClearances);
        if (candidateSetChanged)
        {
            wideningFactors.Clear();
            hasAllClearStart = false;
            tighteningRejected = false;
            tighteningPending = false;
            wideningPending = false;
            wideningSuppressed = false;
            hasPreviousSample = false;
        }

        int movingBodyOrdinal = -1;
        bool allDisksOutsideEdgeBand = true;
        foreach (KeyValuePair<int, EdgeClearance> pair in currentClearances)
        {
            EdgeClearance current = pair.Value;
            allDisksOutsideEdgeBand &= current.IsOutsideEdgeBand;

            // Only the first moving body found during enumeration is reported.
            if (movingBodyOrdinal < 0 &&
                hasPreviousSample &&
                previousClearances.TryGetValue(pair.Key, out EdgeClearance previous) &&
                current.IsMovingTowardEdge(previous))
            {
                movingBodyOrdinal = pair.Key;
            }
        }

        OrreryAdaptiveFramingDecision decision = OrreryAdaptiveFramingDecision.None;
        // Any disk inside the band ends the all-clear run, together with any rejection or pending
        // tightening tied to it.
        if (!allDisksOutsideEdgeBand)
        {
            hasAllClearStart = false;
            tighteningRejected = false;
            tighteningPending = false;
        }
        else if (!hasAllClearStart)
        {
            // A new all-clear run starts timing now and lifts widening suppression.
            hasAllClearStart = true;
            allClearStartTicks = nowTicks;
            tighteningRejected = false;
            wideningSuppressed = false;
        }

        // A moving body implies some disk is in the band, so the tighten branch below cannot run
        // on the same sample.
        if (movingBodyOrdinal >= 0 && !wideningPending && !wideningSuppressed &&
            wideningFactors.Count < MaximumWideningSteps)
        {
            // Example: current 100 and maximum 105 give an available 1.05, so the proposal is
            // 1.05; at the maximum the factor is 1 and nothing is proposed.
            float availableFactor = maximumDistance / currentDistance;
            float proposedWideningFactor = Math.Min(
                NormalWideningFactor,
                availableFactor);
            if (IsFinitePositive(proposedWideningFactor) && proposedWideningFactor > 1f)
            {
                wideningPending = true;
                pendingMaximumWideningFactor = proposedWideningFactor;
                decision = new OrreryAdaptiveFramingDecision(
                    OrreryAdaptiveFramingAction.Widen,
                    movingBodyOrdinal,
                    proposedWideningFactor);
            }
        }
        else if (allDisksOutsideEdgeBand &&
                 wideningFactors.Count > 0 &&
                 hasAllClearStart &&
                 !tighteningRejected &&
                 !tighteningPending &&
                 nowTicks >= allClearStartTicks &&
                 nowTicks - allClearStartTicks >= ticksPerSecond * ClearStateDwellSeconds)
        {
            // Example: a last widening of 1.1 at distance 110 proposes 110 / 1.1 = 100; if that
            // falls outside the distance range, tightening is rejected until the run restarts.
            float tighteningFactor = 1f / LastWideningFactor;
            float proposedDistance = currentDistance * tighteningFactor;
            if (IsFinitePositive(tighteningFactor) &&
                IsFinitePositive(proposedDistance) &&
                proposedDistance >= minimumDistance &&
                proposedDistance <= maximumDistance)
            {
                tighteningPending = true;
                decision = new OrreryAdaptiveFramingDecision(
                    OrreryAdaptiveFramingAction.Tighten,
                    -1,
                    tighteningFactor);
            }
            else
            {
                tighteningRejected = true;
            }
        }

        // Every sample that reaches this point becomes the previous sample, whether or not a
        // decision was made.
        StoreCurrentClearances();
        return decision;
    }

    /// <summary>
    /// Uses the pending limit itself as the caller's cap.
    /// </summary>
    internal float ResolveWideningFactor(
        OrreryAdaptiveFramingDecision decision,
        float minimumOrbitFitFactor)
    {
        return ResolveWideningFactor(decision, minimumOrbitFitFactor, pendingMaximumWideningFactor);
    }

    /// <summary>
    /// Returns 1 when no widening is pending or the decision is not a valid Widen. Otherwise an
    /// orbit-fit factor strictly between 1 and the pending limit is preferred, capped by both the
    /// pending limit and maximumAllowedFactor. Example: pending 1.1, fit 1.04, cap 1.2 gives 1.04;
    /// fit 1.3 gives 1.1; cap 1.02 gives 1.02.
    /// </summary>
    internal float ResolveWideningFactor(
        OrreryAdaptiveFramingDecision decision,
        float minimumOrbitFitFactor,
        float maximumAllowedFactor)
    {
        if (!wideningPending ||
            decision.Action != OrreryAdaptiveFramingAction.Widen ||
            !IsFinitePositive(decision.DistanceFactor) ||
            !IsFinitePositive(maximumAllowedFactor))
        {
            return 1f;
        }

        float requestedFactor =
            IsFinitePositive(minimumOrbitFitFactor) &&
            minimumOrbitFitFactor > 1f &&
            minimumOrbitFitFactor < pendingMaximumWideningFactor
                ? minimumOrbitFitFactor
                : pendingMaximumWideningFactor;

        return Math.Min(
            requestedFactor,
            Math.Min(pendingMaximumWideningFactor, maximumAllowedFactor));
    }

    /// <summary>
    /// Accepts only a factor above 1 and no larger than the pending limit; either way the pending
    /// widening is cleared. On success the all-clear run restarts, so tightening needs a fresh
    /// dwell.
    /// </summary>
    internal bool CommitWidening(float distanceFactor)
    {
        if (!wideningPending ||
            !IsFinitePositive(distanceFactor) ||
            distanceFactor <= 1f ||
            distanceFactor > pendingMaximumWideningFactor ||
            wideningFactors.Count >= MaximumWideningSteps)
        {
            wideningPending = false;
            pendingMaximumWideningFactor = 1f;
            return false;
        }

        wideningFactors.Add(distanceFactor);
        wideningPending = false;
        pendingMaximumWideningFactor = 1f;
        hasAllClearStart = false;
        tighteningRejected = false;
        return true;
    }

    internal void CancelPendingWidening()
    {
        wideningPending = false;
        pendingMaximumWideningFactor = 1f;
    }

    /// <summary>
    /// Drops the pending widening and blocks new ones until suppression is lifted.
    /// </summary>
    internal void SuppressWideningUntilClear()
    {
        CancelPendingWidening();
        wideningSuppressed = true;
    }

    /// <summary>
    /// The caller reports whether the tightened pose keeps every disk clear. Success pops the last
    /// widening and restarts the all-clear run; failure blocks further tightening until that run
    /// restarts.
    /// </summary>
    internal bool CompleteTightening(bool proposedPoseKeepsAllDisksClear)
    {
        if (!tighteningPending || wideningFactors.Count == 0)
        {
            return false;
        }

        tighteningPending = false;
        if (!proposedPoseKeepsAllDisksClear)
        {
            tighteningRejected = true;
            return false;
        }

        wideningFactors.RemoveAt(wideningFactors.Count - 1);
        hasAllClearStart = false;
        tighteningRejected = false;
        return true;
    }

    /// <summary>
    /// The fit factor wins only when it lies strictly between 1 and normalFactor; otherwise
    /// normalFactor is returned unchanged, even if it is invalid.
    /// </summary>
    internal static float ResolveWideningFactor(float normalFactor, float minimumOrbitFitFactor)
    {
        if (!IsFinitePositive(normalFactor) ||
            !IsFinitePositive(minimumOrbitFitFactor) ||
            minimumOrbitFitFactor <= 1f ||
            minimumOrbitFitFactor >= normalFactor)
        {
            return normalFactor;
        }

        return minimumOrbitFitFactor;
    }

    /// <summary>
    /// Keeps the direction from target to position and sets the length to the pose's Distance times
    /// the factor, clamped to the range. Example: distance 100, factor 1.1 and maximum 105 give
    /// 105. Invalid input, or a camera sitting on its target, returns the pose unchanged.
    /// </summary>
    internal static OrreryCameraPose ScaleCameraDistance(
        OrreryCameraPose currentPose,
        float distanceFactor,
        float minimumDistance,
        float maximumDistance)
    {
        if (!currentPose.IsFinite ||
            !IsFinitePositive(distanceFactor) ||
            !IsFinitePositive(minimumDistance) ||
            !IsFinitePositive(maximumDistance) ||
            minimumDistance > maximumDistance)
        {
            return currentPose;
        }

        Vector3 offset = currentPose.Position - currentPose.Target;
        float offsetLength = offset.Length();
        if (!FiniteValueHelper.IsFinitePositive(offsetLength))
        {
            return currentPose;
        }

        float distance = Math.Max(
            minimumDistance,
            Math.Min(maximumDistance, currentPose.Distance * distanceFactor));
        Vector3 position = currentPose.Target + (offset / offsetLength) * distance;
        return new OrreryCameraPose(position, currentPose.Target, distance);
    }

    /// <summary>
    /// Stateless check against the same edge band that Evaluate uses; an invalid viewport, an empty
    /// list or any non-finite disk gives false.
    /// </summary>
    internal static bool AreAllDisksClear(
        OrreryViewport viewport,
        IReadOnlyList<OrreryAdaptiveProjectedDisk> disks)
    {
        if (!viewport.IsFinite ||
            viewport.Width <= 0f ||
            viewport.Height <= 0f ||
            disks == null ||
            disks.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < disks.Count; i++)
        {
            OrreryAdaptiveProjectedDisk disk = disks[i];
            if (!disk.IsFinite ||
                !EdgeClearance.FromDisk(disk, viewport.Width, viewport.Height).IsOutsideEdgeBand)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Equal counts plus every previous key being present in current means the two key sets are
    /// equal.
    /// </summary>
    private static bool HasSameCandidateSet(
        Dictionary<int, EdgeClearance> previous,
        Dictionary<int, EdgeClearance> current)
    {
        if (previous.Count != current.Count)
        {
            return false;
        }

        foreach (int ordinal in previous.Keys)
        {
            if (!current.ContainsKey(ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private void StoreCurrentClearances()
    {
        previousClearances.Clear();
        foreach (KeyValuePair<int, EdgeClearance> pair in currentClearances)
        {
            previousClearances.Add(pair.Key, pair.Value);
        }
        hasPreviousSample = true;
    }

    /// <summary>
    /// Drops sample history and pending proposals but keeps the widening stack and suppression.
    /// </summary>
    private void ResetTracking()
    {
        previousClearances.Clear();
        currentClearances.Clear();
        hasPreviousSample = false;
        hasAllClearStart = false;
        tighteningRejected = false;
        tighteningPending = false;
        wideningPending = false;
        pendingMaximumWideningFactor = 1f;
    }

    private static bool IsFinitePositive(float value)
    {
        return FiniteValueHelper.IsFinitePositive(value);
    }

    /// <summary>
    /// Distance from a disk's rim to each viewport side as a fraction of that side's dimension; it
    /// is negative when the disk crosses the side.
    /// </summary>
    private readonly struct EdgeClearance
    {
        private EdgeClearance(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        private float Left { get; }
        private float Right { get; }
        private float Top { get; }
        private float Bottom { get; }
        internal bool IsOutsideEdgeBand =>
            Left > EdgeBandRatio &&
            Right > EdgeBandRatio &&
            Top > EdgeBandRatio &&
            Bottom > EdgeBandRatio;

        /// <summary>
        /// True when any side is within the band and has shrunk since the previous sample; a disk
        /// resting in the band without closing in does not count.
        /// </summary>
        internal bool IsMovingTowardEdge(EdgeClearance previous)
        {
            return (Left <= EdgeBandRatio && Left < previous.Left) ||
                   (Right <= EdgeBandRatio && Right < previous.Right) ||
                   (Top <= EdgeBandRatio && Top < previous.Top) ||
                   (Bottom <= EdgeBandRatio && Bottom < previous.Bottom);
        }

        /// <summary>
        /// Example: width 200, CenterX 30 and radius 15 give a left clearance of (30 - 15) / 200 =
        /// 0.075, which is inside the band. Top and bottom use CenterY and height in the same way.
        /// </summary>
        internal static EdgeClearance FromDisk(
            OrreryAdaptiveProjectedDisk disk,
            float width,
            float height)
        {
            return new EdgeClearance(
                (disk.CenterX - disk.Radius) / width,
                (width - disk.CenterX - disk.Radius) / width,
                (disk.CenterY - disk.Radius) / height,
                (height - disk.CenterY - disk.Radius) / height);
        }
    }
}
