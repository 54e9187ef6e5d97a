/*
 * Declares a star-system info provider that can also build an orrery for a system, and the sources
 * an orrery update can come from.
 */
using EDDBInfo.Models.Spansh;

namespace EliteG19s.Orreries
{
    public interface IOrreryProvider : EDDBInfo.IStarSystemInfoProvider
    {
        OrrerySystem GetOrrerySystem(StarSystem system, bool isUsePrefetched);
    }

    public enum OrreryUpdateSource
    {
        /// <summary>
        /// As the first member, this is the enum's default value.
        /// </summary>
        Unknown,
        InitialConstruction,
        Provider,
        Memory,
        LiveScan,
        LiveBarycentre
    }
}
