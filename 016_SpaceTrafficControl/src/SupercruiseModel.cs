/*
 * Turns a distance in light seconds into an estimated supercruise time by interpolating over a
 * table of distance and duration anchors on a logarithmic distance scale. Estimate then adds
 * per-leg overhead and a bounded uncertainty to form a flight timing estimate. Estimate calls
 * EstimateSupercruise unless the leg is an intrasystem arrival, and it derives the uncertainty
 * from the summed duration. A separate static helper decides whether an unpopulated system without
 * stations can take traffic, and whether a script is labelled for such a system and spoken only by
 * the pilot, by walking the script's element graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDDBInfo.Models.Spansh;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Estimates supercruise and flight timing from a distance in light seconds.
    /// </summary>
    public sealed class SupercruiseDurationModel
    {
        public const string FuelRatsCalibrationVersion = "fuel-rats-v1";
        public const string UniversalAssumptionVersion = "universal-baseline-v2";
        /// <summary>
        /// Distances beyond the last anchor are extrapolated only up to this cap, so every farther
        /// target gets the same time as this distance.
        /// </summary>
        public const double MaximumExtrapolationDistanceLightSeconds = 30_000_000d;
        public const double DurationUncertaintyFraction = 0.2d;
        public const int MinimumUncertaintySeconds = 5;
        public const int MaximumUncertaintySeconds = 900;
        public const string FuelRatsTravelTimesSourceUrl =
            "https://confluence.fuelrats.com/spaces/FRKB/pages/7635281/Supercruise+Travel+Times";

        /// <summary>
        /// A shared instance built from the built-in anchor table and a default overhead model.
        /// </summary>
        private static readonly SupercruiseDurationModel defaultModel = new();

        public SupercruiseDurationModel(
            SupercruiseCalibrationProfile? profile = null,
            FlightTimingOverheadModel? overheadModel = null)
        {
            // Null arguments fall back to defaults, so Profile and OverheadModel are never null
            // after construction.
            Profile = profile ?? CreateFuelRatsProfile();
            OverheadModel = overheadModel ?? new FlightTimingOverheadModel();
        }

        public static SupercruiseDurationModel Default => defaultModel;

        public SupercruiseCalibrationProfile Profile { get; }

        public FlightTimingOverheadModel OverheadModel { get; }

        public string CalibrationProfileVersion => Profile.Version;

        public string AssumptionVersion => Profile.AssumptionVersion;

        /// <summary>
        /// Returns null for a missing, NaN, infinite or negative distance, and zero for zero. The
        /// profile's anchors must be sorted by ascending distance and hold at least two entries,
        /// because this method reads the first, the last and the second-to-last anchor.
        /// </summary>
        public TimeSpan? EstimateSupercruise(double? distanceLightSeconds)
        {
            if (!distanceLightSeconds.HasValue)
            {
                return null;
            }

            var destinationDistance = distanceLightSeconds.Value;
            if (!double.IsFinite(destinationDistance) || destinationDistance < 0d)
            {
                return null;
            }

            if (destinationDistance == 0d)
            {
                return TimeSpan.Zero;
            }

            var anchors = Profile.Anchors;
            var firstAnchor = anchors[0];
            var lastAnchor = anchors[^1];
            double estimatedSeconds;

            // Below the first anchor, time scales linearly from zero. For example, 500 ls against
            // the 1,000 ls / 60 s anchor gives 30 s.
            if (destinationDistance <= firstAnchor.DistanceLightSeconds)
            {
                estimatedSeconds = firstAnchor.Duration.TotalSeconds * destinationDistance
                    / firstAnchor.DistanceLightSeconds;
            }
            else if (destinationDistance <= lastAnchor.DistanceLightSeconds)
            {
                // The search starts at 1 because the distance already exceeds the first anchor.
                // The loop always stops in range because the distance is at most the last anchor's
                // distance.
                var upperIndex = 1;
                while (anchors[upperIndex].DistanceLightSeconds < destinationDistance)
                {
                    upperIndex++;
                }

                var lower = anchors[upperIndex - 1];
                var upper = anchors[upperIndex];
                // This is the position between the two anchors in log distance. For example,
                // 30,000 ls lies between 10,000 ls (170 s) and 100,000 ls (385 s), so the fraction
                // is log 3 / log 10 ≈ 0.477, and the time is 170 + 215 × 0.477 ≈ 273 s.
                var logarithmicFraction =
                    (Math.Log(destinationDistance) - Math.Log(lower.DistanceLightSeconds)) /
                    (Math.Log(upper.DistanceLightSeconds) - Math.Log(lower.DistanceLightSeconds));
                estimatedSeconds = Interpolate(
                    lower.Duration.TotalSeconds,
                    upper.Duration.TotalSeconds,
                    logarithmicFraction);
            }
            else
            {
                var penultimateAnchor = anchors[^2];
                var clampedDistance = Math.Min(
                    destinationDistance,
                    Profile.MaximumExtrapolationDistanceLightSeconds);
                // The last segment's slope, in seconds per unit of natural-log distance, is
                // carried onward. With the default anchors it is 1,205 / ln 3 ≈ 1,097, so the
                // 30,000,000 ls cap gives 2,370 + 1,097 × ln 10 ≈ 4,896 s.
                var lastSegmentSlope =
                    (lastAnchor.Duration.TotalSeconds - penultimateAnchor.Duration.TotalSeconds) /
                    (Math.Log(lastAnchor.DistanceLightSeconds) - Math.Log(penultimateAnchor.DistanceLightSeconds));
                estimatedSeconds = lastAnchor.Duration.TotalSeconds +
                    lastSegmentSlope * (Math.Log(clampedDistance) - Math.Log(lastAnchor.DistanceLightSeconds));
            }

            // Clamps at zero, so a profile whose durations fall with distance cannot yield a
            // negative time.
            return TimeSpan.FromSeconds(Math.Max(0d, estimatedSeconds));
        }

        public FlightTimingEstimate Estimate(
            double? distanceLightSeconds,
            FlightPlanLegKind legKind,
            FlightPlanPhase phase,
            PortRouteBundle? routeBundle = null,
            bool includeEmergencyResponse = false,
            bool includeDocking = false)
        {
            // Arrival legs skip supercruise, so their distance is ignored and never causes a null
            // result.
            var isIntrasystemArrival = legKind is FlightPlanLegKind.IntrasystemBodyApproach
                or FlightPlanLegKind.SystemArrival;
            var travel = isIntrasystemArrival
                ? TimeSpan.Zero
                : EstimateSupercruise(distanceLightSeconds);
            if (!travel.HasValue)
            {
                // An unusable distance leaves every part of the estimate null rather than partly
                // filled.
                return new FlightTimingEstimate(null, null, null, null);
            }

            // Arrival legs use a fixed 15 s overhead instead of the overhead model, so
            // includeDocking and the route bundle have no effect for them. An emergency response
            // raises this to 75 s.
            var overhead = isIntrasystemArrival
                ? TimeSpan.FromSeconds(15)
                : OverheadModel.GetOverhead(
                    legKind,
                    phase,
                    routeBundle,
                    includeEmergencyResponse,
                    includeDocking);
            if (isIntrasystemArrival && includeEmergencyResponse)
            {
                overhead += TimeSpan.FromSeconds(60);
            }
            var duration = travel.Value + overhead;
            // Uncertainty comes from the total duration, overhead included, not from the travel
            // time alone.
            var uncertainty = CalculateUncertainty(duration);

            return new FlightTimingEstimate(travel, overhead, duration, uncertainty);
        }

        private static SupercruiseCalibrationProfile CreateFuelRatsProfile()
        {
            // These anchors must stay in ascending distance order with at least two entries,
            // because EstimateSupercruise depends on both.
            var anchors = new[]
            {
                new SupercruiseCalibrationAnchor(1_000d, TimeSpan.FromSeconds(60)),
                new SupercruiseCalibrationAnchor(10_000d, TimeSpan.FromSeconds(170)),
                new SupercruiseCalibrationAnchor(100_000d, TimeSpan.FromSeconds(385)),
                new SupercruiseCalibrationAnchor(300_000d, TimeSpan.FromSeconds(612)),
                new SupercruiseCalibrationAnchor(1_000_000d, TimeSpan.FromSeconds(1_165)),
                new SupercruiseCalibrationAnchor(3_000_000d, TimeSpan.FromSeconds(2_370)),
            };

            return new SupercruiseCalibrationProfile(
                FuelRatsCalibrationVersion,
                UniversalAssumptionVersion,
                anchors,
                MaximumExtrapolationDistanceLightSeconds,
                FuelRatsTravelTimesSourceUrl,
                new DateTime(2026, 8, 28, 0, 0, 0, DateTimeKind.Utc));
        }

        private static double Interpolate(double lower, double upper, double fraction)
        {
            return lower + (upper - lower) * fraction;
        }

        private static TimeSpan CalculateUncertainty(TimeSpan plannedDuration)
        {
            if (plannedDuration <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            // Takes 20% of the duration, bounded to the range 5–900 s. For example, 600 s gives
            // 120 s, 10 s gives 5 s, and 6,000 s gives 900 s.
            var uncertaintySeconds = Math.Clamp(
                plannedDuration.TotalSeconds * DurationUncertaintyFraction,
                MinimumUncertaintySeconds,
                MaximumUncertaintySeconds);
            return TimeSpan.FromSeconds(uncertaintySeconds);
        }
    }

    public static class TrafficEligibility
    {
        public static bool IsOrdinaryTrafficEligible(StarSystem? system)
        {
            // This is true only when the population has a value above zero. A null system, or a
            // null or zero population, gives false.
            return system?.Population is > 0;
        }

        public static bool IsControllerFreeEmptySystemEligible(StarSystem? system)
        {
            // The system must exist, be unpopulated, and have GetAllStations return either null or
            // an empty sequence.
            return system is not null &&
                !IsOrdinaryTrafficEligible(system) &&
                (system.GetAllStations() is not { } stations ||
                !stations.Any());
        }

        public static bool IsControllerFreeEmptySystemScriptEligible(Script? script, StarSystem? system)
        {
            // The script needs the "#emptySystem" label and must not carry "#nonEmptySystem", even
            // alongside it. Matching is ordinal, so case matters.
            if (!IsControllerFreeEmptySystemEligible(system) ||
                script is null ||
                !script.Labels.Contains("#emptySystem", StringComparer.Ordinal) ||
                script.Labels.Contains("#nonEmptySystem", StringComparer.Ordinal))
            {
                return false;
            }

            var actors = EnumerateActors(script.FirstElement).ToArray();
            // A script with no lines at all is rejected, since All would otherwise be vacuously
            // true.
            return actors.Length > 0 && actors.All(actor => actor == ScriptActors.Pilot);
        }

        /// <summary>
        /// Walks the element graph depth-first with an explicit stack, and the visited set keeps
        /// cycles from looping forever. The order in which actors come out does not matter, because
        /// the caller only tests them with All.
        /// </summary>
        private static IEnumerable<ScriptActors> EnumerateActors(ScriptElement? firstElement)
        {
            if (firstElement is null)
            {
                yield break;
            }

            var pending = new Stack<ScriptElement>();
            var visited = new HashSet<ScriptElement>();
            pending.Push(firstElement);

            while (pending.Count > 0)
            {
                var element = pending.Pop();
                if (!visited.Add(element))
                {
                    continue;
                }

                switch (element)
                {
                    case ScriptLine line:
                        yield return line.ActorType;
                        break;
                    case ScriptAlternativeLines alternative:
                        // Alternative lines are pushed rather than yielded directly, so each one
                        // is yielded when popped and its own successor is followed.
                        foreach (var line in alternative.Lines)
                        {
                            if (line is not null)
                            {
                                pending.Push(line);
                            }
                        }
                        break;
                    case ScriptRandom random:
                        foreach (var branch in random.Branches)
                        {
                            if (branch.FirstElement is not null)
                            {
                                pending.Push(branch.FirstElement);
                            }
                        }
                        break;
                }

                // Every element's successor is followed, including after alternatives and random
                // branches, so lines after a branch point are counted too.
                if (element.NextElement is not null)
                {
                    pending.Push(element.NextElement);
                }
            }
        }
    }
}
