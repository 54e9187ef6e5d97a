/*
 * Keeps star systems seen in navigation routes in memory so they can be found again by system
 * address or by name. Systems with a positive address go into an address-keyed store with a name
 * index. Systems without one go into a name-only fallback store. Every store and lookup runs under
 * one lock, first drops entries older than the retention period, and refreshes the timestamp of
 * any hit. After each store batch, the least recently seen entries are evicted down to capacity.
 * CreateBasicStarSystem turns cached values into a placeholder system with empty collections.
 */
using EliteJournalReader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDDBInfo;

/// <summary>
/// Cache for NavRoute systems to avoid redundant API calls
/// </summary>
public class NavRouteSystemCache
{
    private const int DefaultCapacity = 512;
    private static readonly TimeSpan DefaultRetention = TimeSpan.FromHours(12);
    private readonly int _capacity;
    private readonly TimeSpan _retention;
    
    private readonly object _cacheLock = new();
    /// <summary>
    /// Primary store, holding only records whose SystemAddress is greater than zero.
    /// </summary>
    private readonly Dictionary<long, RouteElementData> _cacheById64 = new();
    /// <summary>
    /// Name index into the primary store. An entry may briefly point to an evicted address, which
    /// is why lookups check both dictionaries.
    /// </summary>
    private readonly Dictionary<string, long> _nameToId64 = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Also receives negative addresses, since only positive ones count as present.
    /// </summary>
    private readonly Dictionary<string, RouteElementData> _cacheByNameOnly = new(StringComparer.OrdinalIgnoreCase); // Fallback for when id64 is 0

    public NavRouteSystemCache(int capacity = DefaultCapacity, TimeSpan? retention = null)
    {
        // A capacity of zero or below becomes 1; for example, -5 gives 1.
        _capacity = Math.Max(1, capacity);
        _retention = retention ?? DefaultRetention;
    }

    public void StoreSystems(RouteElement[] route)
    {
        // A null route returns early, so no pruning happens either.
        if (route == null) return;
        
        lock (_cacheLock)
        {
            var now = DateTime.UtcNow;
            // Pruning before inserting means trimming later only evicts live entries.
            PruneLocked(now);

            foreach (var elem in route)
            {
                // Whitespace-only names pass this check and are stored under the empty key once
                // trimmed.
                if (elem == null || string.IsNullOrEmpty(elem.StarSystem)) continue;
                
                // Create StarPosition from NavRouteInfo if available
                EDDBInfo.Models.Edsm.StarPosition? coords = null;
                if (elem.StarPos != null)
                {
                    // If building the coordinates fails, the record is still stored, only without
                    // coordinates.
                    try
                    {
                        coords = new EDDBInfo.Models.Edsm.StarPosition
                        {
                            X = elem.StarPos.X,
                            Y = elem.StarPos.Y,
                            Z = elem.StarPos.Z
                        };
                    }
                    catch
                    {
                        coords = null;
                    }
                }
                
                // Every record in one batch gets the same timestamp.
                var record = new RouteElementData
                {
                    Id64 = elem.SystemAddress,
                    SystemName = elem.StarSystem,
                    Coords = coords,
                    StarClass = elem.StarClass,
                    LastSeenUtc = now
                };
                
                // The trimmed name is the key and matches case-insensitively, so "Sol " and "sol"
                // share one entry, while SystemName keeps the untrimmed text.
                var normalizedName = elem.StarSystem.Trim();
        
                // Prefer ID64 cache when available
                if (elem.SystemAddress > 0)
                {
                    // A later element with the same address overwrites the earlier one. Removing
                    // the name-only entry stops a lookup from returning a stale fallback record
                    // for that name.
                    _cacheById64[elem.SystemAddress] = record;
                    _nameToId64[normalizedName] = elem.SystemAddress;
                    _cacheByNameOnly.Remove(normalizedName);
                }
                else
                {
                    // Only use name-only cache when no ID64 available
                    _cacheByNameOnly[normalizedName] = record;
                }
            }

            // Trimming runs once per batch. Ties in timestamp are removed in dictionary
            // enumeration order, so when a route exceeds capacity, route order does not decide
            // which of its systems survive.
            TrimToCapacityLocked();
        }
    }

    public bool TryGetCachedSystem(
        long? id64, 
        string? name, 
        out long cachedId64, 
        out string? cachedName, 
        out EDDBInfo.Models.Edsm.StarPosition? cachedCoords,
        out string? cachedStarClass)
    {
        // The outputs are set first so that a false result leaves zeros and nulls.
        cachedId64 = 0;
        cachedName = null;
        cachedCoords = null;
        cachedStarClass = null;
        
        lock (_cacheLock)
        {
            var now = DateTime.UtcNow;
            PruneLocked(now);

            // A null or non-positive id64 skips this path and falls through to the name lookup.
            if (id64.HasValue && id64.Value > 0 && _cacheById64.TryGetValue(id64.Value, out var byId64))
            {
                // The record is a class instance, so this updates the stored entry, giving a
                // sliding expiry and protecting it from eviction.
                byId64.LastSeenUtc = now;
                cachedId64 = byId64.Id64;
                cachedName = byId64.SystemName;
                cachedCoords = byId64.Coords;
                cachedStarClass = byId64.StarClass;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                var normalized = name.Trim();

                // Both the index entry and the record must exist; a dangling index entry falls
                // through to the fallback store.
                if (_nameToId64.TryGetValue(normalized, out var id64ForName) && _cacheById64.TryGetValue(id64ForName, out var byName64))
                {
                    byName64.LastSeenUtc = now;
                    cachedId64 = byName64.Id64;
                    cachedName = byName64.SystemName;
                    cachedCoords = byName64.Coords;
                    cachedStarClass = byName64.StarClass;
                    return true;
                }

                if (_cacheByNameOnly.TryGetValue(normalized, out var byNameOnly))
                {
                    byNameOnly.LastSeenUtc = now;
                    cachedId64 = byNameOnly.Id64;
                    cachedName = byNameOnly.SystemName;
                    cachedCoords = byNameOnly.Coords;
                    cachedStarClass = byNameOnly.StarClass;
                    return true;
                }
            }
        }

        // Also reached when the address misses and the name is null or blank.
        return false;
    }

    /// Create a minimal StarSystem from NavRouteInfo data (used when fetch fails but we have cached data)
    public static EDDBInfo.Models.Spansh.StarSystem CreateBasicStarSystem(long id64, string name, EDDBInfo.Models.Edsm.StarPosition? coords, string? starClass)
    {
        // Collections start empty rather than null, so callers can enumerate them without checks.
        var system = new EDDBInfo.Models.Spansh.StarSystem
        {
            Id64 = id64,
            Name = name,
            Coords = coords,
            Bodies = new List<EDDBInfo.Models.Spansh.Body>(),
            Stations = new List<EDDBInfo.Models.Spansh.Station>(),
            Factions = new List<EDDBInfo.Models.Spansh.Faction>(),
            Powers = new List<string>(),
            Timestamps = new Dictionary<string, DateTime>()
        };
        
        // Add star class to main star if available
        if (!string.IsNullOrEmpty(starClass))
        {
            // A star body is added only when a class is known; it reuses the system address and
            // takes BodyId 0.
            var mainStar = new EDDBInfo.Models.Spansh.Body
            {
                Id64 = id64,
                BodyId = 0,
                Name = name + " (Main Star)",
                Type = "Star",
                SpectralClass = starClass,
                MainStar = true
            };
            system.Bodies.Add(mainStar);
        }
        
        return system;
    }

    /// Clear the cache
    public void Clear()
    {
        lock (_cacheLock)
        {
            _cacheById64.Clear();
            _nameToId64.Clear();
            _cacheByNameOnly.Clear();
        }
    }

    private void PruneLocked(DateTime nowUtc)
    {
        // With the 12-hour default and a time of 20:00, the cutoff is 08:00. Entries last seen
        // exactly at 08:00 are kept.
        var cutoff = nowUtc - _retention;

        // Keys are copied to an array first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var id64 in _cacheById64.Where(kvp => kvp.Value.LastSeenUtc < cutoff).Select(kvp => kvp.Key).ToArray())
        {
            _cacheById64.Remove(id64);
        }

        foreach (var name in _cacheByNameOnly.Where(kvp => kvp.Value.LastSeenUtc < cutoff).Select(kvp => kvp.Key).ToArray())
        {
            _cacheByNameOnly.Remove(name);
        }

        // Drops name entries whose address record has just expired.
        foreach (var name in _nameToId64.Where(kvp => !_cacheById64.ContainsKey(kvp.Value)).Select(kvp => kvp.Key).ToArray())
        {
            _nameToId64.Remove(name);
        }
    }

    private void TrimToCapacityLocked()
    {
        if (_cacheById64.Count > _capacity)
        {
            // Evicts the oldest first; with capacity 512 and 520 entries, the 8 least recently
            // seen go.
            foreach (var id64 in _cacheById64.OrderBy(kvp => kvp.Value.LastSeenUtc).Take(_cacheById64.Count - _capacity).Select(kvp => kvp.Key).ToArray())
            {
                _cacheById64.Remove(id64);
            }
        }

        // Each store has its own limit, so together they can hold up to twice the capacity.
        if (_cacheByNameOnly.Count > _capacity)
        {
            foreach (var name in _cacheByNameOnly.OrderBy(kvp => kvp.Value.LastSeenUtc).Take(_cacheByNameOnly.Count - _capacity).Select(kvp => kvp.Key).ToArray())
            {
                _cacheByNameOnly.Remove(name);
            }
        }

        // Removes name entries left dangling by the eviction above.
        foreach (var name in _nameToId64.Where(kvp => !_cacheById64.ContainsKey(kvp.Value)).Select(kvp => kvp.Key).ToArray())
        {
            _nameToId64.Remove(name);
        }
    }

    /// <summary>
    /// Mutable, so lookups can refresh LastSeenUtc in place.
    /// </summary>
    private class RouteElementData
    {
        public long Id64 { get; set; }
        public string SystemName { get; set; } = null!;
        public EDDBInfo.Models.Edsm.StarPosition? Coords { get; set; }
        public string? StarClass { get; set; }
        /// <summary>
        /// Drives both expiry by retention and eviction order.
        /// </summary>
        public DateTime LastSeenUtc { get; set; }
    }
}
