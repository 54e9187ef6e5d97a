using EliteJournalReader;
using EliteJournalReader.Events;

using System.Linq;

namespace EliteG19s.Exobiology
{
    /// <summary>
    /// Pure-function predictor that maps a surface/orbital scan to the set
    /// of exobiology genera that could plausibly be present on the body.
    /// </summary>
    internal static partial class ExobiologyPredictor
    {
        /// <summary>
        /// Standard gravity, used to turn journal m/s² into g.
        /// </summary>
        private const double EarthGravity = 9.80665;    // m/s²

        /// <summary>
        /// Returns predictions for a scanned body. <paramref name="governingStarClasses"/>
        /// is the primary star (and any companions for the system) — used by
        /// rules that require particular star classes. Pass null or empty if unknown.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ExobioPrediction> Predict(
            ScanEvent.ScanEventArgs scan,
            System.Collections.Generic.IEnumerable<string> governingStarClasses)
        {
            // Never returns null, so callers can enumerate the result directly.
            if (scan == null) return System.Array.Empty<ExobioPrediction>();

            // A null star list becomes an empty set rather than skipping star checks.
            var starSet = governingStarClasses != null
                ? new System.Collections.Generic.HashSet<string>(governingStarClasses, System.StringComparer.OrdinalIgnoreCase)
                : new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            var results = new System.Collections.Generic.List<ExobioPrediction>();
            // Results keep rule order, and a body may match any number of rules.
            foreach (GenusRule rule in Rules)
            {
                if (rule.Matches(scan, starSet))
                    results.Add(rule.Prediction);
            }
            return results;
        }

        /// <summary>
        /// Built once when the type initializes. An exception from BuildRules surfaces as
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<GenusRule> Rules = BuildRules();

        /// <summary>
        /// Helper that resolves a predicted genus by its Codex code and throws
        /// if the value range isn't in the centralized table. Keeps
        /// rule definitions compact (no duplicated min/max literals at each
        /// construction site) and fails loudly instead of emitting broken
        /// predictions.
        /// </summary>
        private static ExobioPrediction CreatePrediction(string genusCodex, string genusLocalised)
        {
            // The canonical codex is stored, so predictions use the same key form as observed
            // genera.
            if (!ExobiologyValues.TryResolveGenusCodex(genusCodex, out string canonical) ||
                !ExobiologyValues.TryGetGenusValueRange(canonical, out long min, out long max))
            {
                throw new System.InvalidOperationException(
                    $"No centralized value range is configured for predicted genus '{genusCodex}'.");
            }
            return new ExobioPrediction(canonical, genusLocalised, min, max);
        }

        /// <summary>
        /// Describes a single predicted genus and the conditions under which it
        /// should be listed. All constraint properties are optional; an
        /// unconstrained rule matches any body it's invoked against.
        /// </summary>
        private sealed class GenusRule
        {
            public ExobioPrediction Prediction { get; }

            // Constraint sets.
            private readonly System.Collections.Generic.HashSet<string> _planetClasses;
            private readonly System.Collections.Generic.HashSet<EliteJournalReader.AtmosphereClass> _atmospheres;
            private readonly double? _minTempK;
            private readonly double? _maxTempK;
            private readonly double? _maxGravityG;
            private readonly bool? _requiresVolcanism;
            private readonly System.Collections.Generic.HashSet<string> _requiredStarClasses;

            /// <summary>
            /// Each null or empty constraint means "no constraint", so a rule with none matches
            /// every body.
            /// </summary>
            public GenusRule(
                ExobioPrediction prediction,
                string[] planetClasses = null,
                AtmosphereClass[] atmospheres = null,
                double? minTempK = null,
                double? maxTempK = null,
                double? maxGravityG = null,
                bool? requiresVolcanism = null,
                string[] requiredStarClasses = null)
            {
                Prediction = prediction;

                // Planet-class lookups are case-insensitive.
                _planetClasses = planetClasses != null
                    ? new System.Collections.Generic.HashSet<string>(planetClasses, System.StringComparer.OrdinalIgnoreCase)
                    : new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

                _atmospheres = atmospheres != null
                    ? new System.Collections.Generic.HashSet<AtmosphereClass>(atmospheres)
                    : new System.Collections.Generic.HashSet<AtmosphereClass>();

                _minTempK = minTempK;
                _maxTempK = maxTempK;
                _maxGravityG = maxGravityG;
                _requiresVolcanism = requiresVolcanism;

                _requiredStarClasses = requiredStarClasses != null
                    ? new System.Collections.Generic.HashSet<string>(requiredStarClasses, System.StringComparer.OrdinalIgnoreCase)
                    : new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }

            public bool Matches(ScanEvent.ScanEventArgs scan, System.Collections.Generic.HashSet<string> starClasses)
            {
                if (_planetClasses.Count > 0)
                {
                    // A null planet class is compared as an empty string, so it fails any
                    // non-empty class list.
                    if (!_planetClasses.Contains(scan.PlanetClass ?? string.Empty))
                        return false;
                }

                if (_atmospheres.Count > 0 && !_atmospheres.Contains(scan.AtmosphereType))
                    return false;

                if (_minTempK.HasValue)
                {
                    // A rule with a temperature bound rejects bodies whose scan has no
                    // temperature. Both bounds are inclusive.
                    if (!scan.SurfaceTemperature.HasValue || scan.SurfaceTemperature.Value < _minTempK.Value)
                        return false;
                }

                if (_maxTempK.HasValue)
                {
                    if (!scan.SurfaceTemperature.HasValue || scan.SurfaceTemperature.Value > _maxTempK.Value)
                        return false;
                }

                if (_maxGravityG.HasValue)
                {
                    if (scan.SurfaceGravity.HasValue)
                    {
                        // SurfaceGravity is in m/s², so divide by standard gravity to get g, e.g.
                        // 2.94 / 9.80665 ≈ 0.30 g. Unlike temperature, a missing gravity value
                        // lets the rule pass.
                        double g = scan.SurfaceGravity.Value / EarthGravity;
                        if (g > _maxGravityG.Value) return false;
                    }
                }

                if (_requiresVolcanism.HasValue)
                {
                    // journal emits "Volcanism" as a free-text string:
                    // "" / "None" / "No volcanism" when absent.
                    bool hasVolcanism = !string.IsNullOrWhiteSpace(scan.Volcanism) &&
                        !scan.Volcanism.Equals("None", System.StringComparison.OrdinalIgnoreCase) &&
                        !scan.Volcanism.Equals("No volcanism", System.StringComparison.OrdinalIgnoreCase);

                    // With true, the rule only matches bodies with volcanism. With false, it
                    // excludes them. With null, volcanism is ignored.
                    if (_requiresVolcanism.Value && !hasVolcanism) return false;
                    if (!_requiresVolcanism.Value && hasVolcanism) return false;
                }

                // Star-class constraint: at least one governing star must be
                // one of the required classes.
                if (_requiredStarClasses.Count > 0)
                {
                    // Contains uses the rule's case-insensitive set. An empty starSet never
                    // satisfies a rule that requires star classes.
                    if (!starClasses.Any(s => _requiredStarClasses.Contains(s)))
                        return false;
                }

                return true;
            }
        }
    }
}
