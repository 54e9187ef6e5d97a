/*
 * Adds TrafficManager's route-authority command executor, a lifecycle gate lease, a station skip
 * diagnostic record, and the population-based traffic target model. The executor sends each
 * command, by its concrete type, to a TrafficManager method; only cleanup and shutdown are
 * awaited. Flight added and removed commands are checked only against the manager's current
 * session generation. TrafficPopulationTargetModel.Calculate turns a population and a density into
 * a TrafficPopulationTarget, whose constructor enforces value ranges and keeps disabled targets
 * all zero. The model is static math over fixed calibration constants and shares no state with the
 * manager.
 */
#nullable enable
using SpaceTrafficControl.Navigation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
    public partial class TrafficManager : IDisposable
    {
        /// <summary>
        /// Adapts the manager to IRouteAuthorityCommandExecutor and reads its private session
        /// generation directly.
        /// </summary>
        private sealed class TrafficManagerRouteAuthorityCommandExecutor : IRouteAuthorityCommandExecutor
        {
            private readonly TrafficManager manager;

            internal TrafficManagerRouteAuthorityCommandExecutor(TrafficManager manager)
            {
                this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            }

            public async Task<RouteAuthorityCommandExecutionResult>
                ExecuteAsync(IRouteAuthorityCommand command)
            {
                // Type tests run in this order and the first match wins; each branch returns the
                // manager's result unchanged.
                if (command is RouteAuthorityRouteTickCommand routeTickCommand)
                {
                    return manager.ExecuteRouteHeartbeatTick(routeTickCommand);
                }

                if (command is RouteAuthorityTimelineMutationCommand timelineCommand)
                {
                    return manager.ExecuteTimelineMutation(timelineCommand);
                }

                if (command is RouteAuthoritySpeechDeliveryCommand speechCommand)
                {
                    return manager.ExecuteSpeechDelivery(speechCommand);
                }

                if (command is RouteAuthorityFlightCancellationCommand cancellationCommand)
                {
                    return manager.ExecuteFlightCancellation(cancellationCommand);
                }

                if (command is RouteAuthorityFlightAddedCommand flightAddedCommand)
                {
                    // Added and removed flights change no manager state here; the command only
                    // succeeds if it belongs to the current traffic session.
                    return ExecuteSessionOnly(
                        flightAddedCommand.Identity,
                        "flight-added-observed");
                }

                if (command is RouteAuthorityFlightRemovedCommand flightRemovedCommand)
                {
                    return ExecuteSessionOnly(
                        flightRemovedCommand.Identity,
                        "flight-removed-observed");
                }

                if (command is RouteAuthorityCreationCandidateCompletedCommand
                    creationCompletedCommand)
                {
                    return manager.ExecuteCreationCandidateCompleted(
                        creationCompletedCommand);
                }

                // Only cleanup and shutdown are asynchronous; ConfigureAwait(false) lets the
                // continuation run without the captured synchronization context.
                if (command is RouteAuthorityLifecycleCleanupCommand cleanupCommand)
                {
                    return await manager
                        .ExecuteLifecycleCleanupAsync(cleanupCommand)
                        .ConfigureAwait(false);
                }

                if (command is RouteAuthorityShutdownCommand shutdownCommand)
                {
                    return await manager
                        .ExecuteShutdownAsync(shutdownCommand)
                        .ConfigureAwait(false);
                }

                // Unknown command types, and a null command (whose Kind prints as empty), produce
                // a failed result instead of a thrown exception.
                return RouteAuthorityCommandExecutionResult.Failed(
                    new InvalidOperationException(
                        $"TrafficManager route heartbeat does not execute {command?.Kind} commands."));
            }

            /// <summary>
            /// A missing identity and a generation from an earlier session are both reported as
            /// stale rather than failed, so old commands are dropped quietly.
            /// </summary>
            private RouteAuthorityCommandExecutionResult ExecuteSessionOnly(
                RouteAuthorityCommandIdentity? identity, string detail)
            {
                if (identity is null)
                {
                    return RouteAuthorityCommandExecutionResult.IgnoredStale(
                        "route-authority-identity-missing");
                }

                // Interlocked.Read gives an untorn 64-bit read of the generation even on 32-bit
                // platforms while other threads may change it.
                return identity.TrafficSessionGeneration ==
                    Interlocked.Read(ref manager._trafficSessionGeneration)
                        ? RouteAuthorityCommandExecutionResult.Succeeded(detail)
                        : RouteAuthorityCommandExecutionResult.IgnoredStale(
                            "route-authority-session-generation-mismatch");
            }
        }

        /// <summary>
        /// Pairs the task that a holder waits on with the completion source that signals its own
        /// release.
        /// </summary>
        private sealed class LifecycleGateLease
        {
            private readonly Task previous;
            private readonly TaskCompletionSource<bool> release;

            internal LifecycleGateLease(
                Task previous, TaskCompletionSource<bool> release)
            {
                this.previous = previous;
                this.release = release;
            }

            /// <summary>
            /// Blocks the calling thread; if the previous task faulted, GetResult rethrows its
            /// exception directly instead of wrapping it in an AggregateException.
            /// </summary>
            internal void Wait() => previous.GetAwaiter().GetResult();

            internal Task WaitAsync() => previous;

            /// <summary>
            /// TrySetResult makes a repeated Release a no-op instead of throwing.
            /// </summary>
            internal void Release() => release.TrySetResult(true);
        }
        /// <summary>
        /// Readonly record struct, so two diagnostics with the same fields compare equal.
        /// </summary>
        private readonly record struct StationRouteSkipDiagnostic(
            string StationName,
            long StationId,
            bool IsPlanetary,
            NavigationDataQuality Quality,
            NavigationHostResolutionSource HostResolutionSource,
            string PositionState);
    }

    /// <summary>
    /// Population-derived traffic target with its admission bounds and
    /// spatial-selection chance.
    /// </summary>
    public sealed class TrafficPopulationTarget
    {
        /// <summary>
        /// Rejects a NaN, infinite or negative average, a negative or inverted admission range, and
        /// a chance outside 0 to 1.
        /// </summary>
        internal TrafficPopulationTarget(
            double averageTarget,
            int lowerAdmissionBound,
            int upperAdmissionBound,
            double populationChance,
            bool isEnabled)
        {
            if (!double.IsFinite(averageTarget) || averageTarget < 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(averageTarget));
            }

            if (lowerAdmissionBound < 0 || upperAdmissionBound < lowerAdmissionBound)
            {
                throw new ArgumentOutOfRangeException(nameof(lowerAdmissionBound));
            }

            if (!double.IsFinite(populationChance) || populationChance < 0d ||
                populationChance > 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(populationChance));
            }

            // A disabled target must be all zero, which is the shape of Disabled; an enabled
            // target may still carry zeros.
            if (!isEnabled &&
                (averageTarget != 0d || lowerAdmissionBound != 0 ||
                upperAdmissionBound != 0 || populationChance != 0d))
            {
                throw new ArgumentException(
                    "Disabled targets must not contain active traffic values.",
                    nameof(isEnabled));
            }

            AverageTarget = averageTarget;
            LowerAdmissionBound = lowerAdmissionBound;
            UpperAdmissionBound = upperAdmissionBound;
            PopulationChance = populationChance;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Average simultaneous traffic target, scaled by density.
        /// </summary>
        public double AverageTarget { get; }

        /// <summary>
        /// Lower admission bound after applying density to the lower band of the
        /// default-density target.
        /// </summary>
        public int LowerAdmissionBound { get; }

        /// <summary>
        /// Upper admission bound after applying density to the upper band of the
        /// default-density target; at least one.
        /// </summary>
        public int UpperAdmissionBound { get; }

        /// <summary>
        /// Population contribution to spatial selection, between zero and one.
        /// </summary>
        public double PopulationChance { get; }
        /// <summary>
        /// Calculate sets this true for every positive population with a valid density, even when
        /// the average target is zero.
        /// </summary>
        public bool IsEnabled { get; }

        /// <summary>
        /// Explicit assignment value for systems whose population contribution is zero.
        /// </summary>
        public static TrafficPopulationTarget Disabled { get; } =
            new(0d, 0, 0, 0d, false);
    }

    /// <summary>
    /// Pure system-scope target calculation: a log-population fit gives the
    /// default-density target, a 0.9x lower and 1.25x upper band give the admission
    /// bounds, both scaled by a capped density, and a power law gives the
    /// population chance.
    /// </summary>
    public static class TrafficPopulationTargetModel
    {
        /// <summary>
        /// Density above 5 is capped to 5 before scaling; the anchors place an average target of
        /// 2.5 at the lower population and 15 at the upper.
        /// </summary>
        public const double MaximumDensity = 5;
        public const double LowerPopulationCalibrationAnchor = 38_060_956;
        public const double LowerAverageTargetCalibrationAnchor = 2.5;
        public const double UpperPopulationCalibrationAnchor = 18_320_926_115;
        public const double UpperAverageTargetCalibrationAnchor = 15;
        public const double PopulationChanceLowerPopulationAnchor = 10_000;
        public const double PopulationChanceLowerAnchor = 0.03;
        public const double PopulationChanceUpperPopulationAnchor = 18_320_926_115;
        public const double PopulationChanceUpperAnchor = 0.1;
        public const double LowerAdmissionMultiplier = 0.9;
        public const double UpperAdmissionMultiplier = 1.25;

        private static readonly double populationTargetLogSlope =
            CalculatePopulationTargetLogSlope();

        /// <summary>
        /// The 12.5 numerator is the gap between the 15 and 2.5 target anchors, so the fitted line
        /// passes through both anchor points; the slope is about 4.66 targets per tenfold rise in
        /// population.
        /// </summary>
        private static double CalculatePopulationTargetLogSlope() =>
            12.5 / (Math.Log10(UpperPopulationCalibrationAnchor) -
                Math.Log10(LowerPopulationCalibrationAnchor));

        private static readonly double populationChancePower =
            CalculatePopulationChancePower();

        /// <summary>
        /// Solves 0.03 × (P/10,000)^k = 0.1 at the upper population: k = ln(3.333)/ln(1,832,092.6)
        /// ≈ 0.0835.
        /// </summary>
        private static double CalculatePopulationChancePower() =>
            Math.Log(PopulationChanceUpperAnchor / PopulationChanceLowerAnchor) /
            Math.Log(PopulationChanceUpperPopulationAnchor / PopulationChanceLowerPopulationAnchor);

        public static TrafficPopulationTarget Calculate(
            long? population,
            double density = 1)
        {
            // The pattern `is not > 0` covers null, zero and negative populations; NaN, infinite,
            // zero or negative density also yields Disabled, so infinite density is rejected, not
            // capped.
            if (population is not > 0 || !double.IsFinite(density) || density <= 0)
            {
                return TrafficPopulationTarget.Disabled;
            }

            var effectiveDensity = Math.Min(density, MaximumDensity);
            var averageTarget = CalculateDefaultDensityTarget(population.Value);
            // Band bounds are rounded to integers first and then scaled by density. Example:
            // population 1e9 gives an average of about 9.115, so floor(8.20) = 8 and ceil(11.39) =
            // 12; at density 2 these become 16 and 24, with an average of about 18.23.
            var lowerAdmissionBound = (int)Math.Floor(
                averageTarget * LowerAdmissionMultiplier);
            var upperAdmissionBound = (int)Math.Ceiling(
                averageTarget * UpperAdmissionMultiplier);
            var lowerAdmission = (int)Math.Floor(
                lowerAdmissionBound * effectiveDensity);
            // Below roughly 11 million people the average clamps to 0 and both bands are 0, yet
            // the upper admission is still raised to 1.
            var upperAdmission = Math.Max(
                1,
                (int)Math.Ceiling(upperAdmissionBound * effectiveDensity));

            // Density scales the average linearly and leaves the population chance untouched.
            var runtimeAverageTarget = averageTarget * effectiveDensity;
            var populationChance = CalculatePopulationChance(population.Value);

            return new TrafficPopulationTarget(
                runtimeAverageTarget,
                lowerAdmission,
                upperAdmission,
                populationChance,
                true);
        }

        private static double CalculateDefaultDensityTarget(long population)
        {
            var logPopulation = Math.Log10(population);
            // Linear in log10 of population, anchored at the lower calibration point; example:
            // log10(1e9) = 9 gives 2.5 + 4.66 × (9 − 7.58) ≈ 9.12.
            var target = LowerAverageTargetCalibrationAnchor +
                populationTargetLogSlope * (logPopulation -
                    Math.Log10(LowerPopulationCalibrationAnchor));

            // Without this clamp, populations below about 11 million would give a negative target,
            // which the constructor rejects.
            return Math.Max(0d, target);
        }

        private static double CalculatePopulationChance(long population)
        {
            // The division is in double because the anchor is a double, so there is no integer
            // truncation; example: 1e9 people gives 1e5, and 0.03 × 1e5^0.0835 ≈ 0.078.
            var relativePopulation = population /
                PopulationChanceLowerPopulationAnchor;
            var chance = PopulationChanceLowerAnchor *
                Math.Pow(relativePopulation, populationChancePower);

            if (double.IsNaN(chance))
            {
                return 0d;
            }

            // Keeps the value within the 0 to 1 range the constructor requires; even at the
            // largest long population the power law gives only about 0.53, and one person gives
            // about 0.014.
            return Math.Clamp(chance, 0d, 1d);
        }
    }
}
