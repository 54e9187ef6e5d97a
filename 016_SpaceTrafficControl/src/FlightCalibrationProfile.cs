/*
 * Holds a validated supercruise calibration: a list of distance and duration anchor points plus
 * version labels, an extrapolation distance limit, a source string and a UTC verification time.
 * Both constructors check every argument before assigning anything, so a constructed instance
 * always has at least two anchors, strictly increasing on both axes, and a limit no shorter than
 * the last anchor's distance. Invalid input throws instead of being corrected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// One calibration point: a positive, finite distance in light seconds paired with a strictly
/// positive duration.
/// </summary>
public readonly record struct SupercruiseCalibrationAnchor
{
    public SupercruiseCalibrationAnchor(double distanceLightSeconds, TimeSpan duration)
    {
        // IsFinite is needed because NaN compares false with "<= 0" and would otherwise pass;
        // infinities are rejected here too.
        if (!double.IsFinite(distanceLightSeconds) || distanceLightSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(distanceLightSeconds));
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));
        DistanceLightSeconds = distanceLightSeconds;
        Duration = duration;
    }

    public double DistanceLightSeconds { get; }
    public TimeSpan Duration { get; }
}

public sealed class SupercruiseCalibrationProfile
{
    public SupercruiseCalibrationProfile(
        string version,
        string assumptionVersion,
        IEnumerable<SupercruiseCalibrationAnchor> anchors,
        double maximumExtrapolationDistanceLightSeconds,
        string sourceUrl,
        DateTime sourceVerifiedUtc)
    {
        if (string.IsNullOrWhiteSpace(version))
            throw new ArgumentException("A calibration profile version is required.", nameof(version));
        if (string.IsNullOrWhiteSpace(assumptionVersion))
            throw new ArgumentException("An assumption version is required.", nameof(assumptionVersion));
        if (!double.IsFinite(maximumExtrapolationDistanceLightSeconds) || maximumExtrapolationDistanceLightSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumExtrapolationDistanceLightSeconds));
        if (string.IsNullOrWhiteSpace(sourceUrl))
            throw new ArgumentException("A calibration source URL is required.", nameof(sourceUrl));
        if (sourceVerifiedUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The calibration verification date must be UTC.", nameof(sourceVerifiedUtc));

        // ToArray takes a single snapshot, so the checks and the stored list see the same items.
        // Input order is kept as given, not sorted, so callers must pass anchors already in
        // ascending order.
        var orderedAnchors = (anchors ?? throw new ArgumentNullException(nameof(anchors))).ToArray();
        if (orderedAnchors.Length < 2)
            throw new ArgumentException("At least two calibration anchors are required.", nameof(anchors));
        // Each anchor is compared with its predecessor. For example, (100 ls, 60 s) then (1000 ls,
        // 120 s) passes, but (1000 ls, 50 s) as the second anchor throws because the duration
        // fell, and repeating a distance throws because equality is rejected.
        for (var i = 1; i < orderedAnchors.Length; i++)
        {
            if (orderedAnchors[i].DistanceLightSeconds <= orderedAnchors[i - 1].DistanceLightSeconds)
                throw new ArgumentException("Calibration distances must be strictly increasing.", nameof(anchors));
            if (orderedAnchors[i].Duration <= orderedAnchors[i - 1].Duration)
                throw new ArgumentException("Calibration durations must be strictly increasing.", nameof(anchors));
        }
        // A limit equal to the final anchor's distance is accepted; only a smaller limit throws.
        if (maximumExtrapolationDistanceLightSeconds < orderedAnchors[^1].DistanceLightSeconds)
            throw new ArgumentException("The extrapolation limit must include the final calibration anchor.", nameof(maximumExtrapolationDistanceLightSeconds));

        // Trimming happens after the whitespace checks, so stored strings are never empty.
        Version = version.Trim();
        AssumptionVersion = assumptionVersion.Trim();
        // Only this read-only wrapper of the snapshot array is exposed, so the anchor list cannot
        // be changed through Anchors.
        Anchors = new ReadOnlyCollection<SupercruiseCalibrationAnchor>(orderedAnchors);
        MaximumExtrapolationDistanceLightSeconds = maximumExtrapolationDistanceLightSeconds;
        SourceUrl = sourceUrl.Trim();
        SourceVerifiedUtc = sourceVerifiedUtc;
    }

    public string Version { get; }
    public string AssumptionVersion { get; }
    public IReadOnlyList<SupercruiseCalibrationAnchor> Anchors { get; }
    public double MaximumExtrapolationDistanceLightSeconds { get; }
    public string SourceUrl { get; }
    public DateTime SourceVerifiedUtc { get; }
}
