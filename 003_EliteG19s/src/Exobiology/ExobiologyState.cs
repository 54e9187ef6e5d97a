using System;
using System.Collections.Generic;
using System.Linq;

using EliteG19s.GPS;

using EDDBInfo.Models.Spansh;

namespace EliteG19s.Exobiology
{
    /// <summary>
    /// Thread-safe per-system state tracker for the exobiology ticker.
    /// Tracks which bodies have exobiology signals, what genera could be
    /// predicted, what genera have been observed, and the progress
    /// of the current 3-scan species-confirmation cycle.
    /// </summary>
    internal sealed class ExobiologyState
    {
        /// <summary>
        /// Stays 0 until the first Reset, so updates before that only match address 0.
        /// </summary>
        public long   SystemAddress { get; private set; } = 0;
        public string SystemName    { get; private set; }

        /// <summary>
        /// True when at least one body in the current system is tracked.
        /// </summary>
        public bool SystemHasPredictions { get { lock (_lock) { return _bodies.Count > 0; } } }

        // Cached ticker string written under _lock, read lock-free by the render thread.
        private volatile string _cachedTickerText = null;
        internal string CachedTickerText => _cachedTickerText;

        private readonly object _lock = new();
        private readonly Dictionary<int, ExobiologyBodyState> _bodies = [];

        /// <summary>Snapshot of all tracked body states.</summary>
        public IReadOnlyDictionary<int, ExobiologyBodyState> Bodies
        {
            // Copies the dictionary under the lock. The body state objects themselves are shared,
            // not copied.
            get { lock (_lock) { return new Dictionary<int, ExobiologyBodyState>(_bodies); } }
        }

        /// <summary>
        /// Clears state for a new system: sets the system address and name,
        /// drops all per-body state and the cached ticker text.
        /// </summary>
        public void Reset(long systemAddress, string systemName)
        {
            lock (_lock)
            {
                SystemAddress = systemAddress;
                SystemName = systemName;
                _bodies.Clear();
                // Cleared with the bodies so the render thread never shows the previous system.
                _cachedTickerText = null;
            }
        }

        /// <summary>
        /// Returns true if the supplied system address matches the currently
        /// tracked one.
        /// </summary>
        public bool IsCurrentSystem(long systemAddress)
        {
            lock (_lock) { return SystemAddress == systemAddress; }
        }

        /// <summary>
        /// Registers or updates a body with its signal count and predicted genera.
        /// Returns false if the system has changed.
        /// </summary>
        public bool UpdateBody(long systemAddress, int bodyId, string bodyName, int signalCount,
            IReadOnlyList<ExobioPrediction> predictions)
        {
            lock (_lock)
            {
                // Events queued for a previous system are dropped instead of creating bodies in
                // the new one.
                if (SystemAddress != systemAddress) return false;

                // The body name is taken only when the entry is created. Later calls do not rename
                // it.
                if (!_bodies.TryGetValue(bodyId, out var bodyState))
                {
                    bodyState = new ExobiologyBodyState(bodyId, bodyName, signalCount);
                    _bodies[bodyId] = bodyState;
                }

                bodyState.SignalCount = signalCount;

                // Predictions replace the earlier list rather than adding to it.
                bodyState.PredictedGenera = predictions;

                // Rebuilt inside the lock so the cached text matches the state it describes.
                _cachedTickerText = GetTickerText();
                return true;
            }
        }

        /// <summary>
        /// Same as the full overload, but without localised names.
        /// </summary>
        public bool UpdateObservedGenera(long systemAddress, int bodyId, string bodyName,
            int signalCount, IEnumerable<string> observedGenusCodexes)
        { return UpdateObservedGenera(systemAddress, bodyId, bodyName, signalCount, observedGenusCodexes, null); }
        public bool UpdateObservedGenera(long systemAddress, int bodyId, string bodyName,
            int signalCount, IEnumerable<string> observedGenusCodexes, IEnumerable<string> observedGenusLocalisedNames)
        {
            lock (_lock)
            {
                if (SystemAddress != systemAddress) return false;

                if (!_bodies.TryGetValue(bodyId, out var bodyState))
                {
                    bodyState = new ExobiologyBodyState(bodyId, bodyName, signalCount);
                    _bodies[bodyId] = bodyState;
                }

                var localisedNames = observedGenusLocalisedNames?.ToArray();
                var codexes = new List<string>();
                var unknownCodexes = new List<string>();
                var localisedByCodex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int index = 0;
                // index follows the position in the codex input and advances even for blank or
                // duplicate entries. This keeps localised names aligned by position. The first
                // occurrence's name wins.
                foreach (string codex in observedGenusCodexes ?? Enumerable.Empty<string>())
                {
                    string trimmed = codex?.Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        index++;
                        continue;
                    }

                    // Codexes that cannot be resolved are kept as trimmed text, so they still
                    // count as observed.
                    if (!ExobiologyValues.TryResolveGenusCodex(trimmed, out string canonical))
                        canonical = trimmed;

                    if (seen.Add(canonical))
                    {
                        codexes.Add(canonical);
                        if (localisedNames != null && index < localisedNames.Length && !string.IsNullOrWhiteSpace(localisedNames[index]))
                            localisedByCodex[canonical] = localisedNames[index];
                        // Canonical codexes with no value range are also listed separately.
                        if (!ExobiologyValues.TryGetGenusValueRange(canonical, out _, out _))
                            unknownCodexes.Add(canonical);
                    }
                    index++;
                }

                // Observed lists are replaced wholesale on each call, not merged with earlier
                // ones.
                bodyState.SignalCount = signalCount;

                bodyState.ObservedGenusCodexes = codexes;
                bodyState.UnknownObservedGenusCodexes = unknownCodexes;
                bodyState.ObservedGenusLocalisedNames = localisedByCodex;

                _cachedTickerText = GetTickerText();
                return true;
            }
        }

        /// <summary>
        /// Records a confirmed DSS sample on a body within the current 3-scan
        /// cycle. If the same variant is scanned repeatedly the count increments;
        /// a different variant resets the cycle to 1.
        /// Returns -1 if the system has changed since the event was queued.
        /// </summary>
        public int RecordSample(long systemAddress, int bodyId, string bodyName,
            string genus, string variant, string variantLocalised, Position scanPosition)
        {
            lock (_lock)
            {
                // -1 cannot clash with a real count, which is always at least 1.
                if (SystemAddress != systemAddress) return -1;

                if (!_bodies.TryGetValue(bodyId, out var bodyState))
                {
                    bodyState = new ExobiologyBodyState(bodyId, bodyName, 0);
                    _bodies[bodyId] = bodyState;
                }

                // The comparison is ordinal and case-sensitive. A ScanCount of 0 always restarts
                // at 1, even for the same variant. E.g. A, A, B gives 1, 2, 1.
                if (bodyState.ScanCount == 0 || variant != bodyState.LastScannedVariant)
                    bodyState.ScanCount = 1;
                else
                    bodyState.ScanCount++;

                bodyState.LastScannedGenus = genus;
                bodyState.LastScannedVariant = variant;
                // Falls back to the raw variant so there is always something to speak.
                bodyState.LastScannedVariantLocalised = variantLocalised ?? variant;
                bodyState.LastScannedCoordinates = scanPosition;

                _cachedTickerText = GetTickerText();
                return bodyState.ScanCount;
            }
        }

        /// <summary>
        /// Confirms species on a body and resets scan-cycle fields.
        /// Creates the body state if it isn't tracked yet.
        /// </summary>
        public bool ConfirmSpecies(long systemAddress, int bodyId, string bodyName)
        {
            lock (_lock)
            {
                if (SystemAddress != systemAddress) return false;

                if (!_bodies.TryGetValue(bodyId, out var bodyState))
                {
                    bodyState = new ExobiologyBodyState(bodyId, bodyName, 0);
                    _bodies[bodyId] = bodyState;
                }

                // A zero count makes the next RecordSample start a fresh cycle at 1.
                bodyState.ScanCount = 0;
                bodyState.LastScannedGenus = null;
                bodyState.LastScannedVariant = null;
                bodyState.LastScannedVariantLocalised = null;
                // UNKNOWN coordinates stop CheckMovedFarEnough from warning for this body.
                bodyState.LastScannedCoordinates = Position.UNKNOWN;

                _cachedTickerText = GetTickerText();
                return true;
            }
        }

        /// <summary>
        /// Checks whether the commander has moved far enough from the
        /// last sample spot on the body to take the next sample.
        /// Returns true (and consumes the variant) only when all conditions are met:
        ///   • a species sample has been scanned on this body,
        ///   • the commander is on foot or in an SRV and the position is known,
        ///   • the variant has not already been consumed,
        ///   • distance ≥ the genus colony range (500 m if unknown) from the sample coordinates.
        /// <paramref name="variant"/> is set to the localised variant
        /// name on success so the caller can speak it without re-reading state.
        /// </summary>
        internal bool CheckMovedFarEnough(Body closestBody, bool isOnFoot, bool isInSrv, bool isInVessel,
            Position currentPosition, out string variant, out double requiredDistance)
        {
            variant = null;
            // Set before any early return, so callers always get a defined distance.
            requiredDistance = 500.0;
            // The name check runs before taking the lock, so a null body never touches state.
            if (closestBody is null || string.IsNullOrEmpty(closestBody.Name)) return false;
            lock (_lock)
            {
                // Only meaningful on foot or SRV (not vessel) with a fix
                if ((!isOnFoot & !isInSrv) || isInVessel) return false;
                if (currentPosition == Position.UNKNOWN) return false;

                // The new entry makes SystemHasPredictions true. The cached ticker text is not
                // rebuilt here.
                if (!_bodies.TryGetValue(closestBody.BodyId, out var bodyState))
                {
                    // Not in ExobiologyState - create now
                    bodyState = new ExobiologyBodyState(closestBody.BodyId, closestBody.Name, 0);
                    _bodies[closestBody.BodyId] = bodyState;
                }
                // Coordinates are cleared after a warning and by ConfirmSpecies. After that this
                // returns false until the next RecordSample.
                if (bodyState.LastScannedCoordinates == Position.UNKNOWN || string.IsNullOrEmpty(bodyState.LastScannedVariant)) return false; // No species scanned - nothing to warn about

                // Get the minimum safe distance for the scanned genus, falling back to the default if not found.
                if (!ExobiologyValues.TryGetColonyRange(bodyState.LastScannedGenus, out requiredDistance))
                    requiredDistance = 500.0;

                // Compared in the same units as the colony range, whose default is 500 m.
                double distance = GPSUtil.CalculateDistance(closestBody, currentPosition, bodyState.LastScannedCoordinates);
                if (distance >= requiredDistance)
                {
                    var cleanVariant = bodyState.LastScannedVariantLocalised ?? bodyState.LastScannedVariant;
                    // Clear coordinates so we don't warn again until next scan
                    bodyState.LastScannedCoordinates = Position.UNKNOWN;
                    variant = cleanVariant;
                    return true;
                }
            }

            return false;
        }

        // -----------------------------------------------------------------------
        // Ticker text
        // -----------------------------------------------------------------------

        private string GetTickerText()
        {
            // Reads _bodies unlocked, so call it only while holding _lock.
            if (_bodies.Count == 0) return null;

            // Sorted by body name so the ticker order stays stable between updates.
            var segments = _bodies.Values
                .OrderBy(b => b.BodyName)
                .Select(b => b.ToTickerSegment(SystemName ?? string.Empty));

            return string.Join("   ", segments);
        }
    }
}
