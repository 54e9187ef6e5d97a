using System;
using System.Collections.Generic;
using System.Linq;

using EliteG19s.GPS;

namespace EliteG19s.Exobiology
{
    /// <summary>
    /// Exobiology state of one body: signal count, predicted and observed genera and the current 3-sample cycle.
    /// Written by ExobiologyState under its lock.
    /// </summary>
    internal sealed class ExobiologyBodyState
    {
        internal const int SamplesPerSpecies = 3;

        public ExobiologyBodyState(int bodyId, string bodyName, int signalCount)
        {
            BodyId = bodyId;
            BodyName = bodyName;
            SignalCount = signalCount;
        }

        public int BodyId { get; }
        public string BodyName { get; }
        public int SignalCount { get; set; }
        public IReadOnlyList<ExobioPrediction> PredictedGenera { get; set; } = Array.Empty<ExobioPrediction>();
        public IReadOnlyList<string> ObservedGenusCodexes { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> UnknownObservedGenusCodexes { get; set; } = Array.Empty<string>();
        public IReadOnlyDictionary<string, string> ObservedGenusLocalisedNames { get; set; } = new Dictionary<string, string>();
        public int ScanCount { get; set; }
        public string LastScannedGenus { get; set; }
        public string LastScannedVariant { get; set; }
        public string LastScannedVariantLocalised { get; set; }
        public Position LastScannedCoordinates { get; set; } = Position.UNKNOWN;

        /// <summary>
        /// "A 1 (3): Bacterium 1m-8.4m, Stratum 1.4m-19m · Tussock Catena 2/3": the body name without the system
        /// name, the signal count, the observed genera (else the predicted ones) with their value range, and the
        /// running sample cycle.
        /// </summary>
        public string ToTickerSegment(string systemName)
        {
            string name = BodyName ?? string.Empty;
            if (!string.IsNullOrEmpty(systemName) && name.StartsWith(systemName, StringComparison.OrdinalIgnoreCase) && name.Length > systemName.Length)
                name = name.Substring(systemName.Length).Trim();

            IEnumerable<string> genera = ObservedGenusCodexes.Count > 0
                ? ObservedGenusCodexes.Select(codex => WithRange(ObservedGenusLocalisedNames.TryGetValue(codex, out string local) ? local : codex, codex))
                : (PredictedGenera ?? Array.Empty<ExobioPrediction>()).Select(p => $"{p.GenusLocalised} {ExobiologyValues.FormatValue(p.MinValue)}-{ExobiologyValues.FormatValue(p.MaxValue)}");
            string text = $"{name} ({SignalCount}): {string.Join(", ", genera)}";
            if (ScanCount > 0)
                text += $" · {LastScannedVariantLocalised ?? LastScannedVariant} {ScanCount}/{SamplesPerSpecies}";
            return text;
        }

        private static string WithRange(string name, string codex) =>
            ExobiologyValues.TryGetGenusValueRange(codex, out long minimum, out long maximum)
                ? $"{name} {ExobiologyValues.FormatValue(minimum)}-{ExobiologyValues.FormatValue(maximum)}"
                : name;
    }
}
