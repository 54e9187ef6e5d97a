using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using EDDBInfo.Spansh;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;
using StarPosition = EDDBInfo.Models.Edsm.StarPosition;

namespace EDDBInfo
{
    /// <summary>
    /// Retrieves star system information from multiple sources (Spansh first, EDSM fallback).
    /// </summary>
    public class StarSystemInfoProvider : IStarSystemInfoProvider
    {
        /// <summary>
        /// Time (in ms) to wait for a Spansh response before considering the EDSM response as a fallback.
        /// </summary>
        private const int SPANSH_RESPONSE_THRESHOLD_MS = 3000;
        
        /// <summary>
        /// Total query timeout (in ms) before giving up on system data lookup.
        /// </summary>
        private const int TOTAL_QUERY_TIMEOUT_MS = 15000;
        
        /// <summary>Spansh provider instance (injected or created for backward compatibility)</summary>
        private readonly ISpanshInfoProvider spansh;
        
        /// <summary>EDSM provider instance (injected or created for backward compatibility)</summary>
        private readonly IEDSMInfoProvider edsm;
        
        /// <summary>Cache provider for performance and offline support (injected)</summary>
        private readonly ICacheProvider cacheProvider;

        /// <summary>Logical recent/remote system cache retention for nearby traffic lookups.</summary>
        public static readonly TimeSpan NearbyTrafficCacheTtl = TimeSpan.FromDays(7);

        /// <summary>Compatibility alias for older callers expecting the former nearby-cache retention constant.</summary>
        public static readonly TimeSpan StarSystemCacheRetention = NearbyTrafficCacheTtl;

        /// <summary>
        /// How long cached active-system data is considered valid before re-fetch from API.
        /// </summary>
        public static readonly TimeSpan ActiveSystemCacheTtl = TimeSpan.FromHours(2);

        /// <summary>Compatibility alias for older callers expecting the active-system freshness constant.</summary>
        public static readonly TimeSpan StarSystemCacheTtl = ActiveSystemCacheTtl;
        public static readonly TimeSpan NameToId64CacheTtl = TimeSpan.FromDays(7);
        
        /// <summary>
        /// Last-access-tracked name->id64 index. Keeps recent resolutions while staying
        /// bounded: entries beyond the capacity or older than the retention rotate out.
        /// </summary>
        private sealed class TimedNameToId64Cache
        {
            /// <summary>
            /// LastAccessUtc is refreshed on every hit. Retention therefore measures time since
            /// last use, not since insertion.
            /// </summary>
            private sealed class CacheEntry
            {
                public long Value { get; init; }
                public DateTime LastAccessUtc { get; set; }
            }

            private readonly Dictionary<string, CacheEntry> entries;
            private readonly int capacity;
            private readonly TimeSpan retention;
            private readonly object sync = new();

            public TimedNameToId64Cache(int capacity, TimeSpan retention)
            {
                // The capacity is clamped to at least 1, so a zero or negative argument still
                // yields a one-entry cache.
                this.capacity = Math.Max(1, capacity);
                this.retention = retention;
                // Names are matched case-insensitively, so "Sol" and "SOL" share one entry.
                entries = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            }

            public bool TryGetValue(string name, out long id64)
            {
                id64 = 0;
                if (string.IsNullOrWhiteSpace(name))
                    return false;

                lock (sync)
                {
                    PruneLocked(DateTime.UtcNow);
                    if (!entries.TryGetValue(name, out var entry))
                        return false;

                    entry.LastAccessUtc = DateTime.UtcNow;
                    id64 = entry.Value;
                    return true;
                }
            }

            public void Set(string name, long id64)
            {
                // Blank names and id64 values of zero or below are never stored, so a failed
                // resolution is not remembered.
                if (string.IsNullOrWhiteSpace(name) || id64 <= 0)
                    return;

                lock (sync)
                {
                    entries[name] = new CacheEntry
                    {
                        Value = id64,
                        LastAccessUtc = DateTime.UtcNow
                    };
                    // Expired entries are pruned first, so eviction by age only removes live
                    // entries. Each eviction scans every entry, which is O(n) per removed item.
                    // Normally one entry goes per Set.
                    PruneLocked(DateTime.UtcNow);
                    while (entries.Count > capacity)
                    {
                        var oldest = entries
                            .OrderBy(kvp => kvp.Value.LastAccessUtc)
                            .First();
                        entries.Remove(oldest.Key);
                    }
                }
            }

            private void PruneLocked(DateTime nowUtc)
            {
                var cutoff = nowUtc - retention;
                foreach (var key in entries
                    .Where(kvp => kvp.Value.LastAccessUtc < cutoff)
                    .Select(kvp => kvp.Key)
                    .ToArray())
                {
                    entries.Remove(key);
                }
            }
        }
        
        // Cache for name → id64 resolutions — bounded + last-access TTL.
        private readonly TimedNameToId64Cache _nameToId64Cache;
        private readonly NavRouteSystemCache navRouteSystemCache;
        
        /// <summary>
        /// Constructor for StarSystemInfoProvider - provides dependency injection with fallback support.
        /// </summary>
        /// <param name="userAgent">User agent string for HTTP requests</param>
        /// <param name="cacheProvider">Cache provider for performance and offline support</param>
        public StarSystemInfoProvider(string userAgent, ICacheProvider cacheProvider, NavRouteSystemCache navRouteSystemCache = null)
            : this(new SpanshInfoProvider(userAgent), new EDSMInfoProvider(userAgent), cacheProvider, navRouteSystemCache)
        {
        }
        
        /// <summary>
        /// Constructor for StarSystemInfoProvider - provides dependency injection for API providers and cache provider.
        /// </summary>
        /// <param name="spanshProvider">Spansh info provider instance</param>
        /// <param name="edsmProvider">EDSM info provider instance</param>
        /// <param name="cacheProvider">Cache provider for performance and offline support (required)</param>
        public StarSystemInfoProvider(ISpanshInfoProvider spanshProvider, IEDSMInfoProvider edsmProvider, ICacheProvider cacheProvider = null, NavRouteSystemCache navRouteSystemCache = null, int nameToId64CacheCapacity = 1024, TimeSpan? nameToId64CacheRetention = null)
        {
            this.spansh = spanshProvider ?? throw new ArgumentNullException(nameof(spanshProvider));
            this.edsm = edsmProvider ?? throw new ArgumentNullException(nameof(edsmProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.navRouteSystemCache = navRouteSystemCache;
            _nameToId64Cache = new TimedNameToId64Cache(nameToId64CacheCapacity, nameToId64CacheRetention ?? NameToId64CacheTtl);
        }

        /// <summary>
        /// These settings are not referenced in the methods shown.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
        
        /// <summary>
        /// Retrieves the star systems near the given system. Uses the cached nearby list when
        /// available, otherwise the local populated-systems database, falling back to an EDSM
        /// query when the database has no results. Each system is then resolved individually
        /// and the resulting list is cached.
        /// </summary>
        public async Task<IReadOnlyList<StarSystem>> RetrieveNearbyStarSystems(StarSystem currentSystem, double maxFlightDistanceLy, CancellationToken token)
        {
            try
            {
                if (currentSystem == null || currentSystem.Id64 <= 0)
                    return Array.Empty<StarSystem>();
                
                if (token.IsCancellationRequested)
                    return Array.Empty<StarSystem>();

                // Check cache first for nearby systems data
                string cacheKey = $"nearby:id64_{currentSystem.Id64}_{maxFlightDistanceLy}";
                if (cacheProvider != null)
                {
                    var cachedSystems = await cacheProvider.GetCachedNearbySystemsAsync(cacheKey, NearbyTrafficCacheTtl).ConfigureAwait(false);
                    if (cachedSystems != null)
                        return cachedSystems;
                }

                // Try populated_systems database first
                var records = cacheProvider.GetPopulatedSystemsNearby(
                    currentSystem.Coords.X, currentSystem.Coords.Y, currentSystem.Coords.Z,
                    maxFlightDistanceLy) ?? Array.Empty<PopulatedSystemRecord>();
                
                var nearbySystems = records.Select(r => new EDDBInfo.Models.Edsm.NearbySystem
                {
                    Id64 = r.Id64,
                    Coords = new EDDBInfo.Models.Edsm.StarPosition(r.X, r.Y, r.Z)
                }).ToList();

                List<StarSystem> results = new();
                bool edsmFailed = false;
                
                // If database returned no results, fall back to EDSM network query
                if (nearbySystems.Count == 0)
                {
                    // The EDSM query runs only when the local database returned no rows, so a
                    // stale but non-empty local list is used as is.
                    try
                    {
                        var edsmNearby = await edsm.RetrieveNearbyStarSystemIds(currentSystem.Id64, currentSystem.Coords, maxFlightDistanceLy, token).ConfigureAwait(false);
                        nearbySystems = edsmNearby?.ToList() ?? new List<EDDBInfo.Models.Edsm.NearbySystem>();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceWarning($"[StarSystemInfo] EDSM nearby systems lookup failed: {ex.Message}. Falling back to populated_systems database.");
                        edsmFailed = true;
                    }
                }
                
                // If EDSM answered but found nothing, return the empty list
                if (nearbySystems.Count == 0 && !edsmFailed)
                {
                    // Cache empty results too so we don't keep retrying every jump
                    if (cacheProvider != null)
                        await cacheProvider.SetCachedNearbySystemsAsync(cacheKey, results).ConfigureAwait(false);
                    return results;
                }

                // Process systems
                foreach (var system in nearbySystems)
                {
                    if (token.IsCancellationRequested)
                        break;
                    
                    // This id64 is always skipped in nearby results.
                    if (system.Id64 == 4099286239595)
                        continue;

                    StarSystem ss = null;
                    try
                    {
                        // Use the main retrieval method which handles partial data fallback
                        ss = await RetrieveStarSystemCore(system.Id64, system.Name, token, NearbyTrafficCacheTtl).ConfigureAwait(false);
                    }
                    catch
                    {
                        System.Diagnostics.Trace.TraceInformation($"Spansh lookup failed for Id64={system.Id64}.");
                    }
                    
                    if (ss != null)
                        results.Add(ss);
                    ss = null;
                }
                
                // Cache the results for future use
                if (cacheProvider != null)
                    await cacheProvider.SetCachedNearbySystemsAsync(cacheKey, results).ConfigureAwait(false);
                
                return results;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Error retrieving nearby star systems: {ex.Message}");
                return Array.Empty<StarSystem>();
            }
        }

        /// <summary>
        /// Explicitly refresh the current/latest observed system from Spansh only.
        /// This is intentionally separate from the normal RetrieveStarSystem path:
        /// it never falls back to EDSM.
        /// </summary>
        public async Task<StarSystem> RetrieveLatestStarSystemFromSpansh(long? id64, string name, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return null;

            // Non-positive id64 values are treated as absent, so name resolution is tried instead.
            long? lookupId64 = id64.HasValue && id64.Value > 0 ? id64.Value : null;
            if (!lookupId64.HasValue && !string.IsNullOrWhiteSpace(name))
            {
                if (_nameToId64Cache.TryGetValue(name, out var cachedId64))
                {
                    lookupId64 = cachedId64;
                }
                else
                {
                    try
                    {
                        var resolvedId64 = await edsm.RetrieveStarSystemId(name, token).ConfigureAwait(false);
                        if (resolvedId64 > 0)
                        {
                            lookupId64 = resolvedId64;
                            _nameToId64Cache.Set(name, resolvedId64);
                        }
                    }
                    catch (Exception)
                    {
                        // Spansh refreshes are best-effort; leave the id64 unresolved.
                    }
                }
            }

            if (!lookupId64.HasValue || lookupId64.Value <= 0)
                return null;

            try
            {
                var system = await spansh.RetrieveStarSystemById64(lookupId64.Value, token).ConfigureAwait(false);
                if (system == null)
                    return null;

                system.DataSource = StarSystemDataSource.Spansh;
                system.UpdateLinks();
                // A refresh overwrites the cached bundle for this id64 and resets its freshness
                // for both cache TTLs.
                if (cacheProvider != null && system.Id64 > 0)
                    await cacheProvider.SetCachedStarSystemAsync(system.Id64, system).ConfigureAwait(false);
                return system;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[StarSystemInfo] Spansh refresh failed for id64={lookupId64.Value}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Explicit Spansh-only market refresh. Returns the station topology/market
        /// snapshot of the system without accepting EDSM/nav-route fallback data.
        /// </summary>
        public async Task<IReadOnlyList<Station>> RetrieveLatestStationMarketDataFromSpansh(long? id64, string name, CancellationToken token)
        {
            var system = await RetrieveLatestStarSystemFromSpansh(id64, name, token).ConfigureAwait(false);
            return system?.StationTopologySnapshot ?? Array.Empty<Station>();
        }

        /// <summary>
        /// Retrieves a single StarSystem by id64 or name.
        /// 
        /// A cached entry within the active-system TTL is returned directly. Otherwise
        /// Spansh and EDSM are queried (EDSM only after SPANSH_RESPONSE_THRESHOLD_MS unless
        /// Spansh has answered without data), within a TOTAL_QUERY_TIMEOUT_MS overall timeout.
        /// When neither provider answers, the locally cached NavRoute data or a basic
        /// reconstruction from the supplied coords and starClass is returned.
        /// </summary>
        public Task<StarSystem> RetrieveStarSystem(long? id64, string name, CancellationToken token, StarPosition coords = null, string starClass = null)
            => RetrieveStarSystemCore(id64, name, token, ActiveSystemCacheTtl, coords, starClass);

        private async Task<StarSystem> RetrieveStarSystemCore(long? id64, string name, CancellationToken token, TimeSpan cacheTtl, StarPosition coords = null, string starClass = null)
        {
            if (token.IsCancellationRequested)
                return null;

            // Preserve caller-supplied names exactly; no trimming or normalization.
            var lookupName = name ?? string.Empty;
            TimeSpan effectiveCacheTtl = cacheTtl;

            // Return a cached bundle when the id64 is already known
            if (cacheProvider != null && id64.HasValue && id64.Value > 0)
            {
                var cachedSystem = await cacheProvider.GetCachedStarSystemAsync(id64.Value, effectiveCacheTtl).ConfigureAwait(false);
                if (cachedSystem != null)
                {
                    return cachedSystem;
                }
            }
            
            // If still no id64 but have a name, try to resolve it once and remember the resolution
            if (!id64.HasValue && !string.IsNullOrEmpty(name))
            {
                if (_nameToId64Cache.TryGetValue(name, out var cachedId64))
                {
                    id64 = cachedId64;
                }
                else
                {
                    try
                    {
                        var resolvedId64 = await edsm.RetrieveStarSystemId(name, token).ConfigureAwait(false);
                        if (resolvedId64 > 0)
                        {
                            id64 = resolvedId64;
                            _nameToId64Cache.Set(name, resolvedId64);
                        }
                    }
                    catch (Exception)
                    {
                        // Network/EDSM unavailable: leave id64 null; the lookup continues by name.
                    }
                }
            }
            
            // Re-check cache: name→id64 resolution can reveal a cached bundle for this
            // exact system keyed by Id64.
            if (cacheProvider != null && id64.HasValue && id64.Value > 0)
            {
                var cachedSystem = await cacheProvider.GetCachedStarSystemAsync(id64.Value, effectiveCacheTtl).ConfigureAwait(false);
                if (cachedSystem != null)
                {
                    return cachedSystem;
                }
            }

            // Overall timeout for all provider queries
            using var overallCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            overallCts.CancelAfter(TOTAL_QUERY_TIMEOUT_MS);

            StarSystem result = null;
            StarSystemDataSource resultSource = StarSystemDataSource.Unknown;
            CancellationTokenSource spanshCts = null;
            CancellationTokenSource edsmCts = null;

            try
            {
                // Memoized EDSM lookup so the EDSM mapper never runs twice when
                // falling back after a Spansh attempt.
                object edsmTaskLock = new();
                Task<StarSystem> edsmMappedTask = null;
                // Both the threshold leg and the direct fallbacks go through this accessor. The
                // first caller's token is captured, and later callers reuse the same task even if
                // they pass a different token. This keeps the EDSM system query and mapper to one
                // run per lookup.
                Task<StarSystem> GetEdsmTask(CancellationToken edsmToken) { lock (edsmTaskLock) { return edsmMappedTask ??= TryEdsmLookup(edsmToken); } }

                async Task<(StarSystem, StarSystemDataSource)> QuerySpansh(long systemId, CancellationToken spanshToken)
                {
                    try
                    {
                        var sp = await spansh.RetrieveStarSystemById64(systemId, spanshToken).ConfigureAwait(false);
                        if (sp != null)
                        {
                            sp.DataSource = StarSystemDataSource.Spansh;
                            return (sp, StarSystemDataSource.Spansh);
                        }
                    }
                    catch (OperationCanceledException) when (spanshToken.IsCancellationRequested)
                    {
                        // Spansh timeout/cancel - EDSM can still win.
                        return (null, StarSystemDataSource.Unknown);
                    }
                    catch (Exception)
                    {
                        // Spansh failed; never fabricate system data on this path.
                    }
                    return (null, StarSystemDataSource.Unknown);
                }

                async Task<StarSystem> TryEdsmLookup(CancellationToken edsmToken)
                {
                    if (edsmToken.IsCancellationRequested)
                        return null;

                    try
                    {
                        bool hasLookupName = !string.IsNullOrWhiteSpace(lookupName);
                        EDDBInfo.Models.Edsm.StarSystem edsmSystem;
                        // A non-blank name takes precedence over id64 for the EDSM query. The EDSM
                        // provider is passed to the mapper only when the lookup was by name.
                        if (hasLookupName)
                            edsmSystem = await edsm.RetrieveStarSystem(lookupName, edsmToken).ConfigureAwait(false);
                        else if (id64.HasValue && id64.Value > 0)
                            edsmSystem = await edsm.RetrieveStarSystemById64(id64.Value, edsmToken).ConfigureAwait(false);
                        else
                            edsmSystem = null;

                        if (edsmSystem != null)
                        {
                            var mapped = await EdsmToSpanshMapper.Map(edsmSystem, hasLookupName ? edsm : null, edsmToken).ConfigureAwait(false);
                            if (mapped != null)
                                mapped.DataSource = StarSystemDataSource.EDSM;
                            return mapped;
                        }
                    }
                    catch (OperationCanceledException) when (edsmToken.IsCancellationRequested)
                    {
                        return null;
                    }
                    catch (Exception)
                    {
                    }
                    return null;
                }

                // Asks EDSM only once Spansh has passed the response threshold or
                // answered without data.
                async Task<(StarSystem, StarSystemDataSource)> QueryEdsmAfterThreshold(Task<(StarSystem, StarSystemDataSource)> spanshTask, CancellationToken edsmToken)
                {
                    // If edsmToken is cancelled during the delay, the Task.Delay faults with a
                    // cancellation exception. The exception propagates out of this leg rather than
                    // returning an empty tuple.
                    var thresholdTask = Task.Delay(SPANSH_RESPONSE_THRESHOLD_MS, edsmToken);
                    var completed = await Task.WhenAny(spanshTask, thresholdTask).ConfigureAwait(false);
                    // If Spansh returns data before the threshold, this leg yields nothing. An
                    // empty Spansh answer before the threshold lets EDSM run at once, without
                    // waiting the full delay.
                    if (completed == spanshTask)
                    {
                        var spanshResult = await spanshTask.ConfigureAwait(false);
                        if (spanshResult.Item1 != null)
                            return (null, StarSystemDataSource.Unknown);
                    }

                    if (edsmToken.IsCancellationRequested)
                        return (null, StarSystemDataSource.Unknown);

                    var edsmResult = await GetEdsmTask(edsmToken).ConfigureAwait(false);
                    if (edsmResult != null)
                        return (edsmResult, StarSystemDataSource.EDSM);

                    return (null, StarSystemDataSource.Unknown);
                }

                // Any id64 value, even zero or negative, takes the two-leg path. Without an id64,
                // only EDSM is asked, by name.
                if (id64.HasValue)
                {
                    spanshCts = CancellationTokenSource.CreateLinkedTokenSource(overallCts.Token);
                    edsmCts = CancellationTokenSource.CreateLinkedTokenSource(overallCts.Token);

                    var spanshTask = QuerySpansh(id64.Value, spanshCts.Token);
                    var edsmTask = QueryEdsmAfterThreshold(spanshTask, edsmCts.Token);
                    // This never-ending delay acts only as a timeout signal, completing when the
                    // overall source is cancelled after 15000 ms or by the caller.
                    var cancelTask = Task.Delay(Timeout.Infinite, overallCts.Token);

                    // Spansh is authoritative; EDSM only answers after the Spansh
                    // response threshold or when Spansh returned no data.
                    var completedFirst = await Task.WhenAny(spanshTask, edsmTask, cancelTask).ConfigureAwait(false);

                    if (completedFirst != cancelTask)
                    {
                        // completedFirst here is either spanshTask or edsmTask. The cast holds
                        // because cancelTask has already been excluded.
                        var winner = await ((Task<(StarSystem, StarSystemDataSource)>)completedFirst).ConfigureAwait(false);
                        if (winner.Item1 != null)
                        {
                            // One leg already produced usable data; stop EDSM when Spansh won.
                            result = winner.Item1;
                            resultSource = winner.Item2;
                            // An EDSM win leaves Spansh running. Its token is only cancelled in
                            // the finally block when the method returns.
                            if (resultSource == StarSystemDataSource.Spansh)
                                edsmCts.Cancel();
                        }
                        else if (completedFirst == spanshTask)
                        {
                            // Spansh returned no data: ask EDSM directly.
                            var edsmResult = await GetEdsmTask(edsmCts.Token).ConfigureAwait(false);
                            if (edsmResult != null)
                            {
                                result = edsmResult;
                                resultSource = StarSystemDataSource.EDSM;
                            }
                        }
                        
                        // EDSM finished first without data: wait for Spansh.
                        if (result == null && completedFirst == edsmTask && !spanshTask.IsCompleted)
                        {
                            try
                            {
                                // cancelTask completes as cancelled rather than successfully.
                                // WhenAny still returns it as the completed task, so this wait
                                // ends at the overall timeout.
                                var completedSpansh = await Task.WhenAny(spanshTask, cancelTask).ConfigureAwait(false);
                                if (completedSpansh == spanshTask)
                                {
                                    var spanshWinner = await spanshTask.ConfigureAwait(false);
                                    if (spanshWinner.Item1 != null)
                                    {
                                        result = spanshWinner.Item1;
                                        resultSource = spanshWinner.Item2;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Second-chance: whichever leg finished first had no data — use the
                        // other leg if it has already completed.
                        if (result == null)
                        {
                            var otherTask = completedFirst == spanshTask ? edsmTask : spanshTask;
                            if (otherTask.IsCompleted)
                            {
                                var otherWinner = await otherTask.ConfigureAwait(false);
                                if (otherWinner.Item1 != null)
                                {
                                    result = otherWinner.Item1;
                                    resultSource = otherWinner.Item2;
                                }
                            }
                        }

                        // Still nothing: wait for the EDSM leg if it is pending.
                        if (result == null && !edsmTask.IsCompleted)
                        {
                            try
                            {
                                var completedEdsm = await Task.WhenAny(edsmTask, cancelTask).ConfigureAwait(false);
                                if (completedEdsm == edsmTask)
                                {
                                    var edsmWinner = await edsmTask.ConfigureAwait(false);
                                    if (edsmWinner.Item1 != null)
                                    {
                                        result = edsmWinner.Item1;
                                        resultSource = edsmWinner.Item2;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Name fallback via the memoized EDSM lookup
                        if (result == null && !string.IsNullOrEmpty(lookupName))
                        {
                            var edsmResult = await GetEdsmTask(edsmCts.Token).ConfigureAwait(false);
                            if (edsmResult != null)
                            {
                                result = edsmResult;
                                resultSource = StarSystemDataSource.EDSM;
                            }
                        }
                    }
                }
                else
                {
                    // No id64 - query EDSM by name only
                    edsmCts = CancellationTokenSource.CreateLinkedTokenSource(overallCts.Token);
                    result = await TryEdsmLookup(edsmCts.Token).ConfigureAwait(false);
                    if (result != null)
                        resultSource = StarSystemDataSource.EDSM;
                }

                // If EDSM/Spansh produced nothing, consult the locally cached NavRoute for the
                // system coordinates and ID64 before reconstructing a basic system.
                if (result == null && navRouteSystemCache != null)
                {
                    if (navRouteSystemCache.TryGetCachedSystem(id64, lookupName, out var cachedId64, out var cachedName, out var cachedCoords, out var cachedClass))
                    {
                        result = NavRouteSystemCache.CreateBasicStarSystem(cachedId64, cachedName, cachedCoords, cachedClass);
                        result.DataSource = StarSystemDataSource.NavRouteFallback;
                        resultSource = StarSystemDataSource.NavRouteFallback;
                    }
                }

                // Reconstruction fallback: never leave the UI with nothing when we at least
                // have a system identity (name or non-zero id64).
                if (result == null && (!string.IsNullOrEmpty(lookupName) || (id64.HasValue && id64.Value > 0)))
                {
                    var c = coords;
                    var sc = starClass;
                    result = NavRouteSystemCache.CreateBasicStarSystem(id64 ?? 0, lookupName, c, sc);
                    result.DataSource = StarSystemDataSource.GeneratedFallback;
                    resultSource = StarSystemDataSource.GeneratedFallback;
                }

                if (result != null && !resultSource.IsAuthoritative())
                {
                    string lookupDescription = string.IsNullOrWhiteSpace(lookupName) && id64.HasValue && id64.Value > 0
                        ? $"Id64={id64.Value}"
                        : $"Name='{lookupName}'";
                    System.Diagnostics.Trace.TraceWarning(
                        $"[StarSystemInfo] Using {resultSource} for Id64={result.Id64}, {lookupDescription}; " +
                        "authoritative system data was unavailable.");
                }

                // Only authoritative EDSM/Spansh results are cached; NavRouteFallback and
                // GeneratedFallback results are never cached.
                if (result != null && cacheProvider != null && result.Id64 > 0
                    && resultSource.IsAuthoritative())
                {
                    await cacheProvider.SetCachedStarSystemAsync(result.Id64, result).ConfigureAwait(false);
                }

                return result;
            }
            finally
            {
                spanshCts?.Cancel();
                spanshCts?.Dispose();
                edsmCts?.Cancel();
                edsmCts?.Dispose();
            }
        }
    }
}
