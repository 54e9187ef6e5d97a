/*
 * Selects one script from a candidate set for a given security area and tallies the results.
 * ScriptSelector.Select sorts candidates into category pools, then tries them in a fixed order: a
 * security or emergency script (with a chance set by the area's security bucket), a mission script
 * (with the policy's chance), an ordinary script, any mission script, and finally an easter egg if
 * the policy allows. Within a pool, each script rolls its own probability before one survivor is
 * chosen uniformly. Sample repeats Select with one seeded Random, and ScriptSelectionMetrics
 * counts live selections across threads. The timing, timing-policy and timeline-entry types reject
 * inconsistent durations and entry shapes in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Thread-safe tally of selections. Counters are updated with Interlocked on per-slot array
    /// entries, while the set of distinct ordinary-traffic signatures is guarded by its own lock.
    /// </summary>
    public sealed class ScriptSelectionMetrics
    {
        /// <summary>
        /// One counter slot per ScriptCategory value, addressed by the value cast to int.
        /// </summary>
        private readonly long[] categoryCounts = new long[Enum.GetValues<ScriptCategory>().Length];
        private readonly long[] securityBucketCounts = new long[Enum.GetValues<ScriptSecurityBucket>().Length];
        /// <summary>
        /// Guards normalSignatures only; the counter arrays never take this lock.
        /// </summary>
        private readonly object diversityLock = new();
        /// <summary>
        /// Ordinal comparison makes signatures that differ only in case count as distinct.
        /// </summary>
        private readonly HashSet<string> normalSignatures = new(StringComparer.Ordinal);

        public long Selections => categoryCounts.Sum();

        /// <summary>
        /// Normal and Flavor together; Mission and EasterEgg belong to neither this total nor
        /// AbnormalSelections.
        /// </summary>
        public long OrdinarySelections =>
            GetCount(ScriptCategory.Normal) + GetCount(ScriptCategory.Flavor);

        public long AbnormalSelections =>
            GetCount(ScriptCategory.Security) + GetCount(ScriptCategory.Emergency);

        /// <summary>
        /// With no selections this returns 0.0 instead of dividing by zero; for example, 3 abnormal
        /// out of 12 selections gives 0.25.
        /// </summary>
        public double AbnormalShare =>
            Selections == 0 ? 0.0 : (double)AbnormalSelections / Selections;

        public int NormalDiversityCount
        {
            get
            {
                lock (diversityLock)
                {
                    return normalSignatures.Count;
                }
            }
        }

        /// <summary>
        /// Null results are ignored, so a failed Select can be passed in without a check.
        /// </summary>
        public void Record(ScriptSelectionResult selection)
        {
            if (selection == null)
            {
                return;
            }

            Interlocked.Increment(ref categoryCounts[(int)selection.Category]);
            Interlocked.Increment(ref securityBucketCounts[(int)selection.SecurityBucket]);

            // Only ordinary traffic feeds the diversity set; a repeated signature leaves
            // NormalDiversityCount unchanged.
            if (selection.IsOrdinaryTraffic)
            {
                lock (diversityLock)
                {
                    normalSignatures.Add(selection.Script.CanonicalSignature);
                }
            }
        }

        public long GetCount(ScriptCategory category) =>
            Interlocked.Read(ref categoryCounts[(int)category]);

        /// <summary>
        /// Any value outside the four named buckets reads the Other slot, the same mapping the
        /// selector uses when it records a result's bucket.
        /// </summary>
        public long GetSecurityBucketCount(ScriptSecurityBucket securityBucket)
        {
            var normalized = securityBucket is ScriptSecurityBucket.High
                or ScriptSecurityBucket.Medium
                or ScriptSecurityBucket.Low
                or ScriptSecurityBucket.Other
                    ? securityBucket
                    : ScriptSecurityBucket.Other;
            return Interlocked.Read(ref securityBucketCounts[(int)normalized]);
        }

        /// <summary>
        /// Each entry comes from its own Interlocked read, so the dictionary is assembled slot by
        /// slot.
        /// </summary>
        public IReadOnlyDictionary<ScriptCategory, long> GetCategoryCounts() =>
            Enum.GetValues<ScriptCategory>().ToDictionary(category => category, GetCount);

        public IReadOnlyDictionary<ScriptSecurityBucket, long> GetSecurityBucketCounts() =>
            Enum.GetValues<ScriptSecurityBucket>()
                .ToDictionary(securityBucket => securityBucket, GetSecurityBucketCount);

        /// <summary>
        /// Zeroes every category and bucket slot, then clears the signature set under its lock.
        /// </summary>
        public void Reset()
        {
            foreach (var category in Enum.GetValues<ScriptCategory>())
            {
                Interlocked.Exchange(ref categoryCounts[(int)category], 0);
            }

            foreach (var securityBucket in Enum.GetValues<ScriptSecurityBucket>())
            {
                Interlocked.Exchange(ref securityBucketCounts[(int)securityBucket], 0);
            }

            lock (diversityLock)
            {
                normalSignatures.Clear();
            }
        }
    }

    public static class ScriptSelector
    {
        /// <summary>
        /// Also serves as the abnormal chance for the Medium security bucket.
        /// </summary>
        public const double DefaultMandatorySelectionProbability = 0.10;

        /// <summary>
        /// Returns null when no pool produces a script. The order of the steps below sets both
        /// priority and the sequence of random draws, so reordering them changes the results Sample
        /// produces for a given seed.
        /// </summary>
        public static ScriptSelectionResult? Select(
            IEnumerable<Script> candidates,
            Random random,
            ScriptSelectionPolicy policy = null)
        {
            if (random == null)
            {
                throw new ArgumentNullException(nameof(random));
            }

            // A null policy falls back to a default-constructed one; a null candidate sequence
            // becomes empty pools inside Partition.
            policy ??= new ScriptSelectionPolicy();
            var normalizedBucket = NormalizeBucket(policy.SecurityBucket);
            // Pools are built with the normalized bucket, so Security scripts are dropped entirely
            // in areas without a security service.
            var pools = Partition(candidates, normalizedBucket);

            // Abnormal traffic gets first claim; for example, a High bucket passes this roll 5% of
            // the time.
            var abnormal = TrySelectAbnormal(
                pools,
                GetAbnormalSelectionProbability(normalizedBucket),
                random);
            if (abnormal != null)
            {
                return CreateResult(abnormal, normalizedBucket);
            }

            // Mission scripts are tried next, gated by the policy's probability, before ordinary
            // traffic is considered.
            var mission = TrySelectMandatory(
                pools.Mission,
                policy.MissionSelectionProbability,
                random);
            if (mission != null)
            {
                return CreateResult(mission, normalizedBucket);
            }

            // This can still return null when every Normal and Flavor script fails its own
            // probability roll.
            var ordinary = SelectOrdinary(pools.NormalAndFlavor, random);
            if (ordinary != null)
            {
                return CreateResult(ordinary, normalizedBucket);
            }

            // Fallback that ignores the mission probability gate, though each mission script still
            // makes its own roll.
            var fallbackMission = SelectEligible(pools.Mission, random);
            if (fallbackMission != null)
            {
                return CreateResult(fallbackMission, normalizedBucket);
            }

            // Easter eggs are reached only when every earlier step produced nothing.
            if (policy.IncludeEasterEggs)
            {
                var easterEgg = SelectEligible(pools.EasterEgg, random);
                if (easterEgg != null)
                {
                    return CreateResult(easterEgg, normalizedBucket);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs Select attempts times with one Random seeded from seed, so identical inputs replay
        /// the same draws and give the same report.
        /// </summary>
        public static ScriptSelectionReport Sample(
            IEnumerable<Script> candidates,
            int attempts,
            int seed,
            ScriptSelectionPolicy policy = null)
        {
            // Negative counts throw; zero attempts yield a report with every count at zero.
            if (attempts < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(attempts));
            }

            // Materialized once, with nulls removed, so the candidate sequence is enumerated a
            // single time rather than once per attempt.
            var materialized = (candidates ?? Enumerable.Empty<Script>())
                .Where(script => script != null)
                .ToArray();
            policy ??= new ScriptSelectionPolicy();
            var normalizedBucket = NormalizeBucket(policy.SecurityBucket);
            var random = new Random(seed);
            // Every category starts at zero, so the report lists categories that were never
            // chosen.
            var categoryCounts = Enum.GetValues<ScriptCategory>()
                .ToDictionary(category => category, _ => 0);
            var normalSignatures = new HashSet<string>(StringComparer.Ordinal);
            var successfulSelections = 0;
            var ordinarySelections = 0;
            var abnormalSelections = 0;

            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var selection = Select(materialized, random, policy);
                // Attempts with no result still count toward attempts but not toward
                // successfulSelections.
                if (selection == null)
                {
                    continue;
                }

                successfulSelections++;
                categoryCounts[selection.Category]++;
                // A result that is neither ordinary nor abnormal is counted only in
                // successfulSelections and categoryCounts.
                if (selection.IsOrdinaryTraffic)
                {
                    ordinarySelections++;
                    normalSignatures.Add(selection.Script.CanonicalSignature);
                }
                else if (selection.IsAbnormalTraffic)
                {
                    abnormalSelections++;
                }
            }

            return new ScriptSelectionReport(
                attempts,
                successfulSelections,
                ordinarySelections,
                abnormalSelections,
                normalSignatures.Count,
                categoryCounts,
                normalizedBucket);
        }

        /// <summary>
        /// A null script maps to the enum's default (zero) value rather than throwing.
        /// </summary>
        public static ScriptCategory GetEffectiveCategory(Script script) =>
            script?.Category ?? default(ScriptCategory);

        /// <summary>
        /// Any bucket outside High, Medium and Low normalizes to Other and gets the largest chance:
        /// High 0.05, Medium 0.10, Low 0.15, otherwise 0.20.
        /// </summary>
        public static double GetAbnormalSelectionProbability(
            ScriptSecurityBucket securityBucket) =>
            NormalizeBucket(securityBucket) switch
            {
                ScriptSecurityBucket.High => 0.05,
                ScriptSecurityBucket.Medium => DefaultMandatorySelectionProbability,
                ScriptSecurityBucket.Low => 0.15,
                _ => 0.20
            };

        /// <summary>
        /// The result records the normalized bucket, never the raw policy value.
        /// </summary>
        private static ScriptSelectionResult CreateResult(
            Script script,
            ScriptSecurityBucket securityBucket) =>
            new(script, GetEffectiveCategory(script), securityBucket);

        /// <summary>
        /// Splits candidates into per-category lists while keeping their input order. Null entries,
        /// and categories not named in the switch, are skipped.
        /// </summary>
        private static ScriptPools Partition(
            IEnumerable<Script> candidates,
            ScriptSecurityBucket securityBucket)
        {
            var pools = new ScriptPools();
            foreach (var script in candidates ?? Enumerable.Empty<Script>())
            {
                if (script == null)
                {
                    continue;
                }

                switch (GetEffectiveCategory(script))
                {
                    case ScriptCategory.Normal:
                    case ScriptCategory.Flavor:
                        pools.NormalAndFlavor.Add(script);
                        break;
                    case ScriptCategory.Security:
                        // In Other areas no security service exists, so Security scripts never
                        // enter a pool and abnormal traffic can only be Emergency.
                        if (HasSecurityService(securityBucket))
                        {
                            pools.Security.Add(script);
                        }
                        break;
                    case ScriptCategory.Emergency:
                        pools.Emergency.Add(script);
                        break;
                    case ScriptCategory.Mission:
                        pools.Mission.Add(script);
                        break;
                    case ScriptCategory.EasterEgg:
                        pools.EasterEgg.Add(script);
                        break;
                }
            }

            return pools;
        }

        /// <summary>
        /// Returns null without consuming any random draw when both abnormal pools are empty.
        /// Otherwise one draw decides whether abnormal traffic happens at all, and every script in
        /// both pools then makes its own roll.
        /// </summary>
        private static Script TrySelectAbnormal(
            ScriptPools pools,
            double probability,
            Random random)
        {
            if (pools.Security.Count == 0 && pools.Emergency.Count == 0)
            {
                return null;
            }

            // The clamped chance is compared with a [0, 1) draw, so 0 never passes and 1 always
            // does.
            if (random.NextDouble() >= ClampProbability(probability))
            {
                return null;
            }

            var eligibleSecurity = GetEligible(pools.Security, random);
            var eligibleEmergency = GetEligible(pools.Emergency, random);

            // If only one family has survivors, that family is used directly without a coin flip.
            if (eligibleSecurity.Count == 0)
            {
                return SelectFromEligible(eligibleEmergency, random);
            }

            if (eligibleEmergency.Count == 0)
            {
                return SelectFromEligible(eligibleSecurity, random);
            }

            // Pick the abnormal family first, then a script within that family.
            return SelectFromEligible(
                random.NextDouble() < 0.5 ? eligibleSecurity : eligibleEmergency,
                random);
        }

        /// <summary>
        /// Short-circuiting on an empty pool skips the gate draw, so empty mission pools leave the
        /// random sequence untouched.
        /// </summary>
        private static Script TrySelectMandatory(
            IReadOnlyList<Script> pool,
            double probability,
            Random random)
        {
            if (pool.Count == 0 || random.NextDouble() >= ClampProbability(probability))
            {
                return null;
            }

            return SelectEligible(pool, random);
        }

        /// <summary>
        /// Ordinary selection applies no gate probability; only the per-script rolls limit it.
        /// </summary>
        private static Script SelectOrdinary(
            IReadOnlyList<Script> normalAndFlavor,
            Random random) =>
            SelectEligible(normalAndFlavor, random);

        /// <summary>
        /// Two-stage pick: independent per-script rolls, then a uniform choice among the survivors.
        /// </summary>
        private static Script SelectEligible(IReadOnlyList<Script> pool, Random random)
        {
            var eligible = GetEligible(pool, random);
            return SelectFromEligible(eligible, random);
        }

        // Every match first makes its individual roll. Only the eligible subset is
        // sampled uniformly afterwards, avoiding priority or row-order bias.
        private static List<Script> GetEligible(IReadOnlyList<Script> pool, Random random)
        {
            // Capacity is sized to the pool because at most every script can qualify.
            var eligible = new List<Script>(pool?.Count ?? 0);
            if (pool == null)
            {
                return eligible;
            }

            foreach (var script in pool)
            {
                // At 1.0 or above, a script is always eligible and consumes no draw. At 0.0 or
                // below, or NaN, it is never eligible. In between it takes one draw: with 0.3, it
                // qualifies when the draw is below 0.3.
                var probability = script.Probability;
                if (probability >= 1.0 || (probability > 0.0 && random.NextDouble() < probability))
                {
                    eligible.Add(script);
                }
            }

            return eligible;
        }

        /// <summary>
        /// Returns null for a null or empty list; otherwise each eligible script has an equal
        /// 1/Count chance.
        /// </summary>
        private static Script SelectFromEligible(
            IReadOnlyList<Script> eligible,
            Random random)
        {
            if (eligible == null || eligible.Count == 0)
            {
                return null;
            }

            return eligible[random.Next(eligible.Count)];
        }

        // Only high, medium and low security areas have a security service;
        // other and unrecognised values have none.
        private static bool HasSecurityService(ScriptSecurityBucket securityBucket) =>
            NormalizeBucket(securityBucket) is ScriptSecurityBucket.High
                or ScriptSecurityBucket.Medium
                or ScriptSecurityBucket.Low;

        /// <summary>
        /// Maps undefined bucket values to Other, so all bucket-driven lookups have exactly four
        /// cases.
        /// </summary>
        private static ScriptSecurityBucket NormalizeBucket(ScriptSecurityBucket securityBucket) =>
            securityBucket is ScriptSecurityBucket.High
                or ScriptSecurityBucket.Medium
                or ScriptSecurityBucket.Low
                or ScriptSecurityBucket.Other
                    ? securityBucket
                    : ScriptSecurityBucket.Other;

        /// <summary>
        /// NaN becomes 0.0 and out-of-range values are clamped: 1.5 becomes 1.0 and -0.2 becomes
        /// 0.0.
        /// </summary>
        private static double ClampProbability(double probability) =>
            double.IsNaN(probability) ? 0.0 : Math.Clamp(probability, 0.0, 1.0);

        /// <summary>
        /// Fresh per Select call; its lists are filled only by Partition.
        /// </summary>
        private sealed class ScriptPools
        {
            public List<Script> NormalAndFlavor { get; } = new();

            public List<Script> Security { get; } = new();

            public List<Script> Emergency { get; } = new();

            public List<Script> Mission { get; } = new();

            public List<Script> EasterEgg { get; } = new();
        }
    }

    /// <summary>
    /// Immutable duration record for a timeline entry. The constructor enforces non-negative
    /// values, minimum ≤ nominal ≤ maximum, a resolved value within that range, and the same rules
    /// again for the optional cumulative set.
    /// </summary>
    public sealed class ScriptTimelineTiming
    {
        internal ScriptTimelineTiming(
            TimeSpan nominalDuration,
            TimeSpan minimumDuration,
            TimeSpan maximumDuration,
            TimeSpan resolvedDuration,
            string source,
            TimeSpan? cumulativeNominalDuration = null,
            TimeSpan? cumulativeMinimumDuration = null,
            TimeSpan? cumulativeMaximumDuration = null,
            TimeSpan? cumulativeResolvedDuration = null,
            double? routePosition = null)
        {
            NominalDuration = RequireDuration(nominalDuration, nameof(nominalDuration));
            MinimumDuration = RequireDuration(minimumDuration, nameof(minimumDuration));
            MaximumDuration = RequireDuration(maximumDuration, nameof(maximumDuration));
            ResolvedDuration = RequireDuration(resolvedDuration, nameof(resolvedDuration));
            // The range must hold before the resolved value is checked against it; for example, 10
            // s/20 s/30 s (min/nominal/max) with a resolved value of 35 s fails only at the second
            // check.
            if (MinimumDuration > NominalDuration || NominalDuration > MaximumDuration)
            {
                throw new ArgumentException(
                    "A timing range must contain its nominal duration.",
                    nameof(nominalDuration));
            }
            if (ResolvedDuration < MinimumDuration || ResolvedDuration > MaximumDuration)
            {
                throw new ArgumentException(
                    "The resolved duration must remain inside its configured range.",
                    nameof(resolvedDuration));
            }
            // Cumulative values are all-or-nothing; supplying only a cumulative nominal duration
            // throws here.
            var hasAnyCumulativeTiming =
                cumulativeNominalDuration.HasValue ||
                cumulativeMinimumDuration.HasValue ||
                cumulativeMaximumDuration.HasValue ||
                cumulativeResolvedDuration.HasValue;
            if (hasAnyCumulativeTiming && !(
                cumulativeNominalDuration.HasValue &&
                cumulativeMinimumDuration.HasValue &&
                cumulativeMaximumDuration.HasValue &&
                cumulativeResolvedDuration.HasValue))
            {
                throw new ArgumentException(
                    "Cumulative timing values must be supplied together.",
                    nameof(cumulativeNominalDuration));
            }
            if (hasAnyCumulativeTiming)
            {
                CumulativeNominalDuration = RequireDuration(
                    cumulativeNominalDuration.Value,
                    nameof(cumulativeNominalDuration));
                CumulativeMinimumDuration = RequireDuration(
                    cumulativeMinimumDuration.Value,
                    nameof(cumulativeMinimumDuration));
                CumulativeMaximumDuration = RequireDuration(
                    cumulativeMaximumDuration.Value,
                    nameof(cumulativeMaximumDuration));
                CumulativeResolvedDuration = RequireDuration(
                    cumulativeResolvedDuration.Value,
                    nameof(cumulativeResolvedDuration));
                if (CumulativeMinimumDuration > CumulativeNominalDuration ||
                    CumulativeNominalDuration > CumulativeMaximumDuration)
                {
                    throw new ArgumentException(
                        "A cumulative timing range must contain its nominal duration.",
                        nameof(cumulativeNominalDuration));
                }
                if (CumulativeResolvedDuration < CumulativeMinimumDuration ||
                    CumulativeResolvedDuration > CumulativeMaximumDuration)
                {
                    throw new ArgumentException(
                        "The cumulative resolved duration must remain inside its configured range.",
                        nameof(cumulativeResolvedDuration));
                }
            }
            else if (routePosition.HasValue)
            {
                throw new ArgumentException(
                    "A route position requires cumulative timing.",
                    nameof(routePosition));
            }
            if (routePosition.HasValue)
            {
                // Must be a finite fraction in [0, 1]; NaN and infinities fail the IsFinite test.
                if (!double.IsFinite(routePosition.Value) ||
                    routePosition.Value < 0.0 || routePosition.Value > 1.0)
                {
                    throw new ArgumentOutOfRangeException(nameof(routePosition));
                }
            }
            RoutePosition = routePosition;
            // Source is checked last, so a duration error is reported before an identity error.
            Source = FlightRouteContractValidation.RequireIdentity(source, nameof(source));
        }

        public TimeSpan NominalDuration { get; }
        public TimeSpan MinimumDuration { get; }
        public TimeSpan MaximumDuration { get; }
        public TimeSpan ResolvedDuration { get; }
        public TimeSpan? CumulativeNominalDuration { get; }
        public TimeSpan? CumulativeMinimumDuration { get; }
        public TimeSpan? CumulativeMaximumDuration { get; }
        public TimeSpan? CumulativeResolvedDuration { get; }
        public double? RoutePosition { get; }
        public string Source { get; }

        /// <summary>
        /// Zero is allowed; only negative durations are rejected.
        /// </summary>
        private static TimeSpan RequireDuration(TimeSpan duration, string parameterName)
        {
            if (duration < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
            return duration;
        }
    }

    /// <summary>
    /// Hold and operation duration ranges used as timing defaults; each nominal value must sit
    /// inside its own range.
    /// </summary>
    public sealed class ScriptTimelineTimingPolicy
    {
        /// <summary>
        /// Holds default to 30 s nominal within 30–120 s; operations default to 15 s nominal within
        /// 15–30 s.
        /// </summary>
        public static ScriptTimelineTimingPolicy Default { get; } = new(
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(120),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30));

        public ScriptTimelineTimingPolicy(
            TimeSpan holdNominalDuration,
            TimeSpan holdMinimumDuration,
            TimeSpan holdMaximumDuration,
            TimeSpan operationNominalDuration,
            TimeSpan operationMinimumDuration,
            TimeSpan operationMaximumDuration)
        {
            HoldNominalDuration = RequireRange(
                holdNominalDuration,
                holdMinimumDuration,
                holdMaximumDuration,
                nameof(holdNominalDuration));
            // Minimum and maximum are stored only after RequireRange has accepted the triple.
            HoldMinimumDuration = holdMinimumDuration;
            HoldMaximumDuration = holdMaximumDuration;
            OperationNominalDuration = RequireRange(
                operationNominalDuration,
                operationMinimumDuration,
                operationMaximumDuration,
                nameof(operationNominalDuration));
            OperationMinimumDuration = operationMinimumDuration;
            OperationMaximumDuration = operationMaximumDuration;
        }

        public TimeSpan HoldNominalDuration { get; }
        public TimeSpan HoldMinimumDuration { get; }
        public TimeSpan HoldMaximumDuration { get; }
        public TimeSpan OperationNominalDuration { get; }
        public TimeSpan OperationMinimumDuration { get; }
        public TimeSpan OperationMaximumDuration { get; }

        /// <summary>
        /// Checks minimum ≥ 0, maximum ≥ minimum, and nominal within them. A negative nominal is
        /// ruled out implicitly by the first check.
        /// </summary>
        private static TimeSpan RequireRange(
            TimeSpan nominal,
            TimeSpan minimum,
            TimeSpan maximum,
            string parameterName)
        {
            if (minimum < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(minimum));
            }
            if (maximum < minimum)
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }
            if (nominal < minimum || nominal > maximum)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
            return nominal;
        }
    }

    /// <summary>
    /// One resolved, executable step of a selected script path. ValidateShape ties together the
    /// element type, entry kind, completion mode, timing, typed-event binding and route target.
    /// </summary>
    public sealed class ScriptTimelineEntry
    {
        internal ScriptTimelineEntry(
            PlanScenarioIdentity identity,
            string scriptId,
            string chosenPathId,
            ResolvedScriptStepDescriptor step,
            ScriptElement executableElement,
            ScriptTimelineEntryKind entryKind,
            ScriptTimelineCompletionMode completionMode,
            ScriptTypedEvent? typedEvent,
            ScriptTimelineTiming? timing,
            BoundScriptTypedEvent? typedEventBinding,
            ScenarioWaypointLocation? routeTargetLocation)
        {
            Identity = identity ??
                throw new ArgumentNullException(nameof(identity));
            // The script id is only normalized, while the chosen path id must pass the identity
            // check.
            ScriptId = FlightRouteContractValidation.Normalize(scriptId);
            ChosenPathId = FlightRouteContractValidation.RequireIdentity(chosenPathId, nameof(chosenPathId));
            Step = step ?? throw new ArgumentNullException(nameof(step));
            ExecutableElement = executableElement ??
                throw new ArgumentNullException(nameof(executableElement));
            // Random and alternative-line containers must already be resolved to one concrete
            // element before an entry is built.
            if (executableElement is ScriptRandom || executableElement is ScriptAlternativeLines)
            {
                throw new ArgumentException(
                    "A timeline entry cannot contain an unresolved structural script container.",
                    nameof(executableElement));
            }
            // IsDefined rejects integers cast into the enums that name no declared member.
            if (!Enum.IsDefined(entryKind))
            {
                throw new ArgumentOutOfRangeException(nameof(entryKind));
            }
            if (!Enum.IsDefined(completionMode))
            {
                throw new ArgumentOutOfRangeException(nameof(completionMode));
            }
            EntryKind = entryKind;
            CompletionMode = completionMode;
            TypedEvent = typedEvent;
            Timing = timing;
            TypedEventBinding = typedEventBinding;
            RouteTargetLocation = routeTargetLocation;
            // The waypoint is taken from the location, so the two can never disagree.
            RouteTargetWaypoint = routeTargetLocation?.Waypoint;
            // Runs last because it reads the properties assigned above.
            ValidateShape();
        }

        public PlanScenarioIdentity Identity { get; }
        public string PlanId => Identity.PlanId;
        public string ScenarioSignature => Identity.ScenarioSignature;
        public string ScriptId { get; }
        public string ChosenPathId { get; }
        public ResolvedScriptStepDescriptor Step { get; }
        public int Order => Step.Order;
        public string StepId => Step.StepId;
        public string Kind => Step.Kind;
        public string StableKey => Step.StableKey;
        public ScriptTimelineEntryKind EntryKind { get; }
        public ScriptTimelineCompletionMode CompletionMode { get; }
        public ScriptTypedEvent? TypedEvent { get; }
        public ScriptTimelineTiming? Timing { get; }
        public BoundScriptTypedEvent? TypedEventBinding { get; }
        /// <summary>
        /// Alias of TypedEventBinding; both return the same object.
        /// </summary>
        public BoundScriptTypedEvent? TypedTargetBinding => TypedEventBinding;
        public FlightPlanWaypoint? RouteTargetWaypoint { get; }
        public string RouteTargetWaypointId => RouteTargetWaypoint?.Id;
        internal ScenarioWaypointLocation? RouteTargetLocation { get; }
        internal int? RouteTargetLegSequence => RouteTargetLocation?.Leg.Sequence;
        internal int? RouteTargetWaypointIndex => RouteTargetLocation?.WaypointIndex;
        public string FlavorTheme => TypedEvent?.FlavorTheme;
        public string FlavorContext => TypedEvent?.FlavorContext;
        public TimeSpan? ResolvedDuration => Timing?.ResolvedDuration;
        /// <summary>
        /// Null whenever the executable element is not a ScriptLine.
        /// </summary>
        public ScriptLine ScriptLine => ExecutableElement as ScriptLine;
        internal ScriptElement ExecutableElement { get; }

        /// <summary>
        /// Three shapes are accepted: typed events, script lines, and other structural elements.
        /// Each branch returns or throws before the next is considered.
        /// </summary>
        private void ValidateShape()
        {
            if (TypedEvent != null)
            {
                // Reference equality is required; an equal but separate event instance is
                // rejected.
                if (!(ExecutableElement is ScriptTypedEvent selected) ||
                    !ReferenceEquals(selected, TypedEvent))
                {
                    throw new ArgumentException(
                        "Typed-event metadata must reference the selected executable event.",
                        nameof(TypedEvent));
                }
                // The binding must point to the same event instance and agree on plan identity,
                // order and step id.
                if (TypedEventBinding == null ||
                    !ReferenceEquals(TypedEventBinding.TypedEvent, TypedEvent) ||
                    !Identity.Equals(TypedEventBinding.Identity) ||
                    TypedEventBinding.Order != Order ||
                    !string.Equals(TypedEventBinding.StepId, StepId, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "Typed-event entries must retain their immutable selected-plan binding.",
                        nameof(TypedEventBinding));
                }
                // Only Travel, Hold and Inspection are mapped; any other typed-event kind throws.
                ScriptTimelineEntryKind expectedKind = TypedEvent.Kind switch
                {
                    ScriptTypedEventKind.Travel => ScriptTimelineEntryKind.Travel,
                    ScriptTypedEventKind.Hold => ScriptTimelineEntryKind.Hold,
                    ScriptTypedEventKind.Inspection => ScriptTimelineEntryKind.Inspection,
                    _ => throw new ArgumentOutOfRangeException(nameof(TypedEvent))
                };
                if (EntryKind != expectedKind || CompletionMode != ScriptTimelineCompletionMode.Timer)
                {
                    throw new ArgumentException(
                        "Typed events must be timer-based entries matching their event kind.",
                        nameof(EntryKind));
                }
                if (Timing == null)
                {
                    throw new ArgumentException(
                        "Typed events require immutable timing metadata.",
                        nameof(Timing));
                }
                // Reference equality means a null waypoint passes only when the binding's target
                // is also null.
                if ((TypedEvent.Kind == ScriptTypedEventKind.Travel ||
                        TypedEvent.Kind == ScriptTypedEventKind.Hold) &&
                    !ReferenceEquals(RouteTargetWaypoint, TypedEventBinding.TargetWaypoint))
                {
                    throw new ArgumentException(
                        "Travel and contextual hold entries must retain their immutable bound location.",
                        nameof(RouteTargetWaypoint));
                }
                if (TypedEvent.Kind is not ScriptTypedEventKind.Travel and
                    not ScriptTypedEventKind.Hold &&
                    RouteTargetWaypoint != null)
                {
                    throw new ArgumentException(
                        "Only travel and hold entries may carry a typed-event route-start target.",
                        nameof(RouteTargetWaypoint));
                }
                return;
            }
            // From here on there is no typed event, so a leftover binding is inconsistent.
            if (TypedEventBinding != null)
            {
                throw new ArgumentException(
                    "Non-typed timeline entries cannot carry a typed-event binding.",
                    nameof(TypedEventBinding));
            }
            // Speech lines may carry a route target but never timing.
            if (ExecutableElement is ScriptLine)
            {
                if (EntryKind != ScriptTimelineEntryKind.Speech ||
                    CompletionMode != ScriptTimelineCompletionMode.SpeechDelivery ||
                    Timing != null)
                {
                    throw new ArgumentException(
                        "Script lines must be speech-delivery entries without operation timing.",
                        nameof(EntryKind));
                }
                return;
            }
            if (RouteTargetWaypoint != null)
            {
                throw new ArgumentException(
                    "Only speech and hold entries may carry a route-start target.",
                    nameof(RouteTargetWaypoint));
            }
            if (CompletionMode == ScriptTimelineCompletionMode.Timer && Timing == null)
            {
                throw new ArgumentException(
                    "Timer-based entries require immutable timing metadata.",
                    nameof(Timing));
            }
            // Remaining elements may not use the Speech kind, speech delivery, or any timing
            // metadata.
            if (EntryKind == ScriptTimelineEntryKind.Speech ||
                CompletionMode == ScriptTimelineCompletionMode.SpeechDelivery ||
                Timing != null)
            {
                throw new ArgumentException(
                    "Non-speech structural entries cannot carry speech or operation metadata.",
                    nameof(EntryKind));
            }
        }
    }
}
