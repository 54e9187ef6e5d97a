using EDDBInfo.Models.Spansh;
using System.Threading;
using System.Threading.Tasks;

namespace EDDBInfo
{
    /// <summary>
    /// Provider for Spansh lookups (systems).
    /// </summary>
    public interface ISpanshInfoProvider
    {
        /// <summary>
        /// Gets StarSystem information from Spansh by id (SystemAddress).
        /// </summary>
        Task<StarSystem> RetrieveStarSystemById64(long id64, CancellationToken token);
    }
}
