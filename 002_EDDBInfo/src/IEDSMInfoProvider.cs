/*
 * Declares the EDSM lookup contract: resolving a system name to its id64, fetching a system by
 * id64 or name, and listing nearby systems around an origin id64 and position within a light-year
 * radius, all cancellable.
 */
using EDDBInfo.Models.Edsm;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EDDBInfo
{
    /// <summary>
    /// Provider for EDSM lookups (systems and nearby systems).
    /// </summary>
    public interface IEDSMInfoProvider
    {
        Task<long> RetrieveStarSystemId(string systemName, CancellationToken token);
        Task<StarSystem> RetrieveStarSystemById64(long systemId64, CancellationToken token);
        Task<StarSystem> RetrieveStarSystem(string systemName, CancellationToken token);
        Task<IEnumerable<NearbySystem>> RetrieveNearbyStarSystemIds(long originId64, StarPosition coords, double distanceLy, CancellationToken token);
    }
}
