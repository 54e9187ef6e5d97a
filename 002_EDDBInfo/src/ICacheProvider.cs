/*
 * Declares the cache contract: star systems keyed by id64 and nearby-system lists keyed by a
 * caller-chosen string, each read taking a time-to-live, plus a synchronous radius query over
 * populated systems.
 */
using EDDBInfo.Models.Spansh;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EDDBInfo
{
    public interface ICacheProvider
    {
        Task<StarSystem?> GetCachedStarSystemAsync(long id64, TimeSpan ttl);
        Task SetCachedStarSystemAsync(long id64, StarSystem system);

        Task<List<StarSystem>?> GetCachedNearbySystemsAsync(string cacheKey, TimeSpan ttl);
        Task SetCachedNearbySystemsAsync(string cacheKey, IEnumerable<StarSystem> systems);

        /// <summary>
        /// Returns populated systems within maxDistanceLy of the given coordinates.
        /// </summary>
        IEnumerable<PopulatedSystemRecord> GetPopulatedSystemsNearby(
            decimal x, decimal y, decimal z, double maxDistanceLy);
    }
}
