using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;

namespace EDDBInfo
{
    /// <summary>
    /// Abstraction for retrieving system and nearby system data from various sources (Spansh, EDSM, navroute fallback, or generated).
    /// </summary>
    public interface IStarSystemInfoProvider
    {
        /// <summary>
        /// Retrieve a single star system by id (SystemAddress) or name, optionally providing coordinates or star class.
        /// </summary>
        Task<EDDBInfo.Models.Spansh.StarSystem?> RetrieveStarSystem(long? id64, string? name, CancellationToken token, StarPosition? coords = null, string? starClass = null);

        /// <summary>
        /// Retrieve nearby systems based on the provided current system. Implementations may use id64, coords or name to fetch nearby systems.
        /// </summary>
        Task<IReadOnlyList<EDDBInfo.Models.Spansh.StarSystem>> RetrieveNearbyStarSystems(EDDBInfo.Models.Spansh.StarSystem? currentSystem, double maxFlightDistanceLy, CancellationToken token);
    }

    /// <summary>
    /// Values follow declaration order and Unknown is 0, so an unset source reads as Unknown.
    /// Inserting a member renumbers every member after it.
    /// </summary>
    public enum StarSystemDataSource
    {
        Unknown,
        Spansh,
        EDSM,
        NavRouteFallback,
        GeneratedFallback
    }
}
