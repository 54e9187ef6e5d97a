using System;
using System.Linq;
using EDDBInfo.Models.Spansh;

namespace EDDBInfo;

/// <summary>
/// Extension methods for StarSystemDataSource
/// </summary>
public static class StarSystemDataSourceExtensions
{
    /// <summary>
    /// Determines if the source is authoritative (from Spansh data)
    /// </summary>
    public static bool IsAuthoritative(this StarSystemDataSource source)
    {
        // Only service answers count; nav-route and generated fallbacks and Unknown return false.
        return source == StarSystemDataSource.Spansh || 
               source == StarSystemDataSource.EDSM;
    }
    
    /// <summary>
    /// Determines if the source can be persisted to database
    /// </summary>
    public static bool CanPersist(this StarSystemDataSource source)
    {
        // Persistence follows authority exactly, so changing IsAuthoritative also changes what
        // gets stored.
        return source.IsAuthoritative();
    }
}

/// <summary>
/// Calculates data quality scores for star system comparison
/// </summary>
public static class StarSystemDataQuality
{
    /// <summary>
    /// Calculates a quality score based on data completeness
    /// Higher scores indicate more complete/reliable data
    /// </summary>
    public static long Calculate(StarSystem? system)
    {
        // A null system scores 0, the same as a system with no fields filled in.
        if (system == null) return 0;
        
        // Count populated fields - these are the ones that actually matter
        // We now prioritize body and station count as the primary quality factors
        var bodyCount = system.Bodies?.Count(b => b != null) ?? 0;
        // Null entries are not counted in any collection, and a null collection counts as zero.
        var stationCount = system.GetAllStations()?.Count(s => s != null) ?? 0;
        var factionCount = system.Factions?.Count(f => f != null) ?? 0;
        
        // Secondary quality indicators (boolean presence)
        var hasName = !string.IsNullOrWhiteSpace(system.Name) ? 1 : 0;
        var hasCoords = system.Coords != null ? 1 : 0;
        // Population only needs to be present, so a population of 0 still earns the point.
        var hasPopulation = system.Population.HasValue ? 1 : 0;
        var hasGovernment = !string.IsNullOrWhiteSpace(system.Government) ? 1 : 0;
        var hasEconomy = !string.IsNullOrWhiteSpace(system.PrimaryEconomy) ? 1 : 0;
        var hasSecurity = !string.IsNullOrWhiteSpace(system.Security) ? 1 : 0;
        var hasAllegiance = !string.IsNullOrWhiteSpace(system.Allegiance) ? 1 : 0;
        
        // Calculate weighted score - bodies are most important, then stations, then factions
        // This ensures we pick the system with MORE stations/bodies, not just any system
        var score = 
            bodyCount * 1000000L +           // 1M points per body (most important)
            stationCount * 1000L +            // 1K points per station (second most important)
            factionCount * 10L +              // 10 points per faction (less important)
            hasName +                         // 1 point for name
            hasCoords +                       // 1 point for coords
            hasPopulation +                   // 1 point for population data
            hasGovernment +                   // 1 point for government data
            hasEconomy +                      // 1 point for economy data
            hasSecurity +                     // 1 point for security data
            hasAllegiance;                    // 1 point for allegiance
        
        
        // The weights let one extra body outweigh any realistic number of stations, and one
        // station outweigh up to 99 factions. Example: 3 bodies, 2 stations, 5 factions and all 7
        // flags set gives 3,000,000 + 2,000 + 50 + 7 = 3,002,057. The ordering only holds while
        // there are fewer than 1000 stations and fewer than 100 factions.
        return score;
    }
}
