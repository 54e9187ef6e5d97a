/*
 * Caches orrery models per star system in front of a star-system info provider, and passes that
 * provider's retrieval calls through unchanged. A request turns the system into a cache key. It
 * then takes or creates an entry under one shared lock, and builds or updates that entry's orrery
 * under the entry's own lock, so model work on one system does not block another. Results are
 * written back only if the entry is still the one in the dictionary. Update results reach
 * subscribers after the entry lock is released. Entries holding an orrery are pruned after 20 idle
 * minutes, and beyond six the least recently used go first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EDDBInfo;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries
{
    public sealed class CachedOrreryProvider : IOrreryProvider, IStarSystemInfoProvider
    {
        /// <summary>
        /// Limit checked after each commit; entries still waiting for their first orrery count
        /// toward it but are never picked for removal, so the count can stay above six.
        /// </summary>
        private const int MaxCachedOrrerySystems = 6;

        /// <summary>
        /// Idle time after which an entry with a built orrery is pruned; entries without one are
        /// kept whatever their age.
        /// </summary>
        private static readonly TimeSpan OrreryCacheRetention = TimeSpan.FromMinutes(20);

        private readonly IStarSystemInfoProvider infoProvider;

        /// <summary>
        /// Optional hook run on a system before it is built into a new orrery or applied as an
        /// update to an existing one.
        /// </summary>
        private readonly Action<StarSystem>? prepareSystem;

        /// <summary>
        /// Source of the time used for access stamps, pruning and trimming; falls back to
        /// DateTime.UtcNow when none is passed.
        /// </summary>
        private readonly Func<DateTime> cacheClock;

        /// <summary>
        /// Membership is guarded by orreryLock, while the work on each entry's orrery is guarded by
        /// that entry's UpdateGate.
        /// </summary>
        private readonly Dictionary<OrreryCacheKey, OrreryCacheEntry> orrerySystems = [];
        private readonly object orreryLock = new();

        public CachedOrreryProvider(
            IStarSystemInfoProvider infoProvider,
            Action<StarSystem>? prepareSystem = null,
            Func<DateTime>? cacheClock = null)
        {
            this.infoProvider = infoProvider;
            this.prepareSystem = prepareSystem;
            this.cacheClock = cacheClock ?? (static () => DateTime.UtcNow);
        }

        /// <summary>
        /// Raised only when an update is applied to an orrery already in the cache; building a new
        /// orrery raises nothing.
        /// </summary>
        public event EventHandler<OrreryUpdateAppliedEventArgs>? UpdateApplied;

        public Task<StarSystem?> RetrieveStarSystem(
            long? id64,
            string name,
            CancellationToken token,
            StarPosition? coords = null,
            string? starClass = null)
        {
            // With no provider the caller gets a completed task holding null.
            return infoProvider?.RetrieveStarSystem(id64, name, token, coords, starClass) ?? Task.FromResult<StarSystem?>(null);
        }

        public Task<IReadOnlyList<StarSystem>> RetrieveNearbyStarSystems(
            StarSystem? currentSystem,
            double maxFlightDistanceLy,
            CancellationToken token)
        {
            // With no provider the caller gets a completed task holding an empty list.
            return infoProvider?.RetrieveNearbyStarSystems(currentSystem, maxFlightDistanceLy, token) ?? Task.FromResult<IReadOnlyList<StarSystem>>(Array.Empty<StarSystem>());
        }

        public OrrerySystem? GetOrrerySystem(StarSystem? system, bool isUsePrefetched)
        {
            // Unknown lets ResolveOrreryUpdateSource choose the source from isUsePrefetched.
            return GetOrrerySystem(system, isUsePrefetched, OrreryUpdateSource.Unknown);
        }

        public OrrerySystem? GetOrrerySystem(
            StarSystem? system,
            bool isUsePrefetched,
            OrreryUpdateSource requestedSource)
        {
            if (system == null)
            {
                return null;
            }

            OrreryCacheKey cacheKey = OrreryCacheKey.FromSystem(system);
            OrreryCacheEntry? cacheEntry = null;

            try
            {
                cacheEntry = GetOrCreateOrreryCacheEntry(cacheKey);
                // A null entry means the key is invalid, so the orrery is built and returned
                // without being cached.
                if (cacheEntry == null)
                {
                    return BuildOrrerySystem(system);
                }

                OrreryUpdateResult? updateResult = null;
                OrrerySystem? result;

                // Only one thread per system can mutate its orrery while other systems remain hot.
                lock (cacheEntry.UpdateGate)
                {
                    // The first caller to take the gate on a fresh entry builds the orrery;
                    // callers that were waiting on the same gate then find it set and take the
                    // update path.
                    if (cacheEntry.Orrery == null)
                    {
                        OrrerySystem pendingOrrery = BuildOrrerySystem(system);
                        CommitOrreryCacheEntry(
                            cacheKey,
                            cacheEntry,
                            pendingOrrery,
                            pendingOrrery.ModelIdentity,
                            pendingOrrery.ModelUpdateVersion);
                        // A first build is returned without publishing an update.
                        return pendingOrrery;
                    }

                    OrrerySystem existing = cacheEntry.Orrery;
                    OrreryModelIdentity incomingIdentity = OrreryModelIdentity.Capture(system);

                    // Prefetched data with an unchanged identity returns the cached model and only
                    // refreshes its access time; without isUsePrefetched the update is applied
                    // even when the identity matches.
                    if (isUsePrefetched && cacheEntry.ModelIdentity == incomingIdentity)
                    {
                        TouchOrreryCacheEntry(cacheKey, cacheEntry);
                        return existing;
                    }

                    prepareSystem?.Invoke(system);
                    updateResult = existing.ApplySystemUpdate(
                        system,
                        ResolveOrreryUpdateSource(requestedSource, isUsePrefetched));

                    // The identity stored here is what the next prefetched request compares
                    // against.
                    CommitOrreryCacheEntry(
                        cacheKey,
                        cacheEntry,
                        existing,
                        updateResult.ModelIdentity,
                        updateResult.ModelUpdateVersion);
                    result = existing;
                }

                // Runs after the entry lock is released, so subscribers execute without holding
                // it.
                PublishUpdate(updateResult);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception while creating orrery: " + ex.GetErrorMessage());
                // The error is traced and null returned; only an entry that never received an
                // orrery is removed, so one whose update threw keeps its earlier orrery.
                RemovePendingOrreryCacheEntry(cacheKey, cacheEntry);
            }

            return null;
        }

        /// <summary>
        /// Lookup only: it never creates or builds. It returns null for a null or invalid system, a
        /// missing entry or one still without an orrery, and on a hit it refreshes the access time.
        /// </summary>
        public OrrerySystem? GetCurrentOrrerySystem(StarSystem? currentSystem)
        {
            lock (orreryLock)
            {
                DateTime nowUtc = cacheClock();
                PruneOrreryCacheLocked(nowUtc);

                OrreryCacheKey cacheKey = OrreryCacheKey.FromSystem(currentSystem);
                if (!IsValidOrreryCacheKey(cacheKey) ||
                    !orrerySystems.TryGetValue(cacheKey, out var cacheEntry) ||
                    cacheEntry.Orrery == null)
                {
                    return null;
                }

                cacheEntry.LastAccessUtc = nowUtc;
                return cacheEntry.Orrery;
            }
        }

        /// <summary>
        /// Threads already holding an entry then find it gone from the dictionary, so their later
        /// commits and touches do nothing.
        /// </summary>
        public void Clear()
        {
            lock (orreryLock)
            {
                orrerySystems.Clear();
            }
        }

        /// <summary>
        /// A positive Id64 alone identifies the system; the name is used only otherwise. Example:
        /// Id64 42 named "Sol " gives (42, null), and Id64 0 named " Sol " gives (0, "Sol").
        /// </summary>
        private readonly record struct OrreryCacheKey(long Id64, string? Name)
        {
            public static OrreryCacheKey FromSystem(StarSystem? system)
            {
                if (system == null)
                {
                    // The default key (0, null) fails IsValidOrreryCacheKey, so a null system is
                    // never cached.
                    return default;
                }

                return new OrreryCacheKey(system.Id64, system.Id64 > 0 ? null : system.Name?.Trim());
            }
        }

        private sealed class OrreryCacheEntry
        {
            public OrrerySystem? Orrery { get; set; }

            public object UpdateGate { get; } = new();

            public OrreryModelIdentity ModelIdentity { get; set; }

            public long ModelUpdateVersion { get; set; }

            public DateTime LastAccessUtc { get; set; }
        }

        /// <summary>
        /// Stale entries are pruned before the lookup. A new entry starts without an orrery and
        /// stays that way until a commit fills it.
        /// </summary>
        private OrreryCacheEntry? GetOrCreateOrreryCacheEntry(OrreryCacheKey cacheKey)
        {
            if (!IsValidOrreryCacheKey(cacheKey))
            {
                return null;
            }

            lock (orreryLock)
            {
                DateTime nowUtc = cacheClock();
                PruneOrreryCacheLocked(nowUtc);

                if (orrerySystems.TryGetValue(cacheKey, out var cacheEntry))
                {
                    cacheEntry.LastAccessUtc = nowUtc;
                    return cacheEntry;
                }

                OrreryCacheEntry createdEntry = new()
                {
                    LastAccessUtc = nowUtc,
                };

                orrerySystems[cacheKey] = createdEntry;
                return createdEntry;
            }
        }

        private void CommitOrreryCacheEntry(
            OrreryCacheKey cacheKey,
            OrreryCacheEntry cacheEntry,
            OrrerySystem orrery,
            OrreryModelIdentity modelIdentity,
            long modelUpdateVersion)
        {
            lock (orreryLock)
            {
                // Skipped when the entry was pruned, trimmed, cleared or replaced after it was
                // fetched; the caller still returns its orrery, but it is not cached.
                if (!orrerySystems.TryGetValue(cacheKey, out var existingEntry) || !ReferenceEquals(existingEntry, cacheEntry))
                {
                    return;
                }

                cacheEntry.Orrery = orrery;
                cacheEntry.ModelIdentity = modelIdentity;
                cacheEntry.ModelUpdateVersion = modelUpdateVersion;
                cacheEntry.LastAccessUtc = cacheClock();
                // Trimming follows the commit because only entries that hold an orrery can be
                // removed.
                TrimOrreryCacheLocked();
            }
        }

        private void TouchOrreryCacheEntry(OrreryCacheKey cacheKey, OrreryCacheEntry cacheEntry)
        {
            lock (orreryLock)
            {
                if (orrerySystems.TryGetValue(cacheKey, out var existingEntry) && ReferenceEquals(existingEntry, cacheEntry))
                {
                    cacheEntry.LastAccessUtc = cacheClock();
                }
            }
        }

        private void RemovePendingOrreryCacheEntry(OrreryCacheKey cacheKey, OrreryCacheEntry? cacheEntry)
        {
            // An entry that already holds an orrery is kept after a failed update.
            if (cacheEntry?.Orrery != null)
            {
                return;
            }

            lock (orreryLock)
            {
                // Checked again under the lock, since another thread may have committed or
                // replaced the entry meanwhile.
                if (orrerySystems.TryGetValue(cacheKey, out var existingEntry) &&
                    ReferenceEquals(existingEntry, cacheEntry) &&
                    cacheEntry.Orrery == null)
                {
                    orrerySystems.Remove(cacheKey);
                }
            }
        }

        private OrrerySystem BuildOrrerySystem(StarSystem system)
        {
            prepareSystem?.Invoke(system);
            return new OrrerySystem(system);
        }

        private void PublishUpdate(OrreryUpdateResult? updateResult)
        {
            if (updateResult == null)
            {
                return;
            }

            OrreryUpdateAppliedEventArgs eventArgs = new OrreryUpdateAppliedEventArgs(updateResult);
            EventHandler<OrreryUpdateAppliedEventArgs>? updateApplied = UpdateApplied;
            if (updateApplied == null)
            {
                return;
            }

            // Each subscriber runs on its own, so one that throws is logged and the rest still
            // run; the delegate read into a local above fixes the subscriber list for this call.
            foreach (EventHandler<OrreryUpdateAppliedEventArgs> subscriber in updateApplied.GetInvocationList().Cast<EventHandler<OrreryUpdateAppliedEventArgs>>())
            {
                try
                {
                    subscriber(this, eventArgs);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"Error while invoking Orrery update handler: {ex.Message}");
                    Trace.TraceInformation(ex.ToString());
                }
            }
        }

        private static OrreryUpdateSource ResolveOrreryUpdateSource(
            OrreryUpdateSource requestedSource,
            bool isUsePrefetched)
        {
            // Example: Unknown with isUsePrefetched true gives Provider, and with false gives
            // LiveScan; any other requested source is kept.
            if (requestedSource == OrreryUpdateSource.Unknown)
            {
                return isUsePrefetched ? OrreryUpdateSource.Provider : OrreryUpdateSource.LiveScan;
            }

            return requestedSource;
        }

        private void PruneOrreryCacheLocked(DateTime nowUtc)
        {
            // Keys are collected into an array first because the dictionary cannot be changed
            // while it is being enumerated.
            OrreryCacheKey[] staleKeys = orrerySystems
                .Where(kvp => kvp.Value.Orrery != null && nowUtc - kvp.Value.LastAccessUtc > OrreryCacheRetention)
                .Select(kvp => kvp.Key)
                .ToArray();

            foreach (OrreryCacheKey key in staleKeys)
            {
                orrerySystems.Remove(key);
            }
        }

        private void TrimOrreryCacheLocked()
        {
            if (orrerySystems.Count <= MaxCachedOrrerySystems)
            {
                return;
            }

            // Example: eight entries, one still pending, gives Take(2), which removes the two
            // oldest built entries and leaves six.
            OrreryCacheKey[] keysToRemove = orrerySystems
                .Where(kvp => kvp.Value.Orrery != null)
                .OrderBy(kvp => kvp.Value.LastAccessUtc)
                .Take(orrerySystems.Count - MaxCachedOrrerySystems)
                .Select(kvp => kvp.Key)
                .ToArray();

            foreach (OrreryCacheKey key in keysToRemove)
            {
                orrerySystems.Remove(key);
            }
        }

        private static bool IsValidOrreryCacheKey(OrreryCacheKey key)
        {
            // A key is valid with a positive Id64 or a name that is not blank.
            return key.Id64 > 0 || !string.IsNullOrWhiteSpace(key.Name);
        }
    }
}
