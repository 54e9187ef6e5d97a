/*
 * Holds the result of a fuel analysis over a plotted route and turns it into text. Each hop is a
 * LegInfo in LegDetails, and TotalFuelRequired is derived from those legs rather than stored. The
 * remaining fields record where fuel runs out and where the ship could refuel, with -1 meaning
 * "none" for the index fields. The text helpers build a debug dump, a fuel-stop line and a short
 * ticker line. HasEqualResult compares only the fuel verdict and the three key systems, so two
 * analyses with different leg figures can still count as equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EDDBInfo.Models.Spansh;

namespace EliteG19s
{
    public class NavRouteAnalysis
    {
        public StarSystem? StartSystem { get; set; }
        public StarSystem? DestinationSystem { get; set; }        
        /// <summary>
        /// Defaults to true, so an analysis whose legs were never evaluated reads as having enough
        /// fuel; NavigationRouteSnapshot asks for a refuel stop only when this is explicitly false.
        /// </summary>
        public bool EnoughFuelForRoute { get; set; } = true;
        public double FuelLevelAtDestinationPercentage { get; set; }
        public string? LastReachableSystem { get; set; }
        /// <summary>
        /// -1 marks that no reachable system was found; NavigationRouteSnapshot checks for a value
        /// of at least 0 and below the route length before using it as a route index.
        /// </summary>
        public int LastReachableIndex { get; set; } = -1;
        public int JumpsPossible { get; set; }
        
        public StarSystem? LastScoopableSystem { get; set; }
        public string? LastScoopableStar { get; set; }
        /// <summary>
        /// -1 means no scoopable star on the route. GetLastFuelStopText and
        /// NavigationRouteSnapshot.CreateRefuelStop also read this index as the number of jumps to
        /// that star.
        /// </summary>
        public int LastScoopableIndex { get; set; } = -1;
        
        public string? PreferredRefuelStation { get; set; }
        public StarSystem? PreferredRefuelSystem { get; set; }
        public double? PreferredRefuelDistanceLs { get; set; }
        public int JumpsToPreferredRefuelStation { get; set; }
        public double RemainingFuelAfterLast { get; set; }
        public double TotalFuelAvailable { get; set; }
        /// <summary>
        /// Negative consumption is clamped to 0 before summing. For example, legs consuming 1.2,
        /// 2.0 and -0.4 tons give 3.2, not 2.8.
        /// </summary>
        public double TotalFuelRequired => LegDetails.Sum(leg => Math.Max(0, leg.FuelConsumed));
        public double TotalFuelCapacity { get; set; }


        /// <summary>
        /// Get-only, so callers fill this list in place rather than replace it; its Count is also
        /// used as the number of jumps remaining.
        /// </summary>
        public List<LegInfo> LegDetails { get; } = new List<LegInfo>();

        /// <summary>
        /// Multi-line debug dump of every field and leg; null values print as empty text.
        /// </summary>
        public string GetAnalysisAsString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Total Fuel Available: {TotalFuelAvailable}");
            sb.AppendLine($"Total Fuel Capacity: {TotalFuelCapacity}");
            sb.AppendLine($"Enough fuel for route: {EnoughFuelForRoute}");
            sb.AppendLine($"Last Reachable Index: {LastReachableIndex}");
            sb.AppendLine($"Jumps Possible: {JumpsPossible}");
            sb.AppendLine($"Last Scoopable Index: {LastScoopableIndex}");
            sb.AppendLine($"Last Scoopable System: {LastScoopableSystem}");
            sb.AppendLine($"Last Scoopable Star: {LastScoopableStar}");
            sb.AppendLine($"Preferred Refuel Station: {PreferredRefuelStation}");
            sb.AppendLine($"Preferred Refuel System: {PreferredRefuelSystem}");
            sb.AppendLine($"Preferred Refuel Distance (LS): {PreferredRefuelDistanceLs}");
            sb.AppendLine($"Remaining Fuel After Last: {RemainingFuelAfterLast}");

            sb.AppendLine("Leg Details:");
            foreach (var leg in LegDetails)
            {
                sb.AppendLine($"  From {leg.FromIndex} ({leg.FromSystem}) to {leg.ToIndex} ({leg.ToSystem}):");
                sb.AppendLine($"    Distance (LY): {leg.DistanceLy}");
                sb.AppendLine($"    Ship Mass (Tons): {leg.ShipMassTons}");
                sb.AppendLine($"    Fuel Before (Tons): {leg.FuelBefore}");
                sb.AppendLine($"    Fuel Consumed (Tons): {leg.FuelConsumed}");
                sb.AppendLine($"    Fuel After (Tons): {leg.FuelAfter}");                
                sb.AppendLine($"    To System Scoopable: {leg.ToSystemScoopable}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds up to two parts joined by " | ": the scoopable star (index 1 gives "1 jump away",
        /// 3 gives "3 jumps away") and the station, which needs both a station name and a system.
        /// If neither part applies, it returns a fixed fallback sentence.
        /// </summary>
        internal string GetLastFuelStopText()
        {
            string lastFuelStopDescription = "";
            if (LastScoopableIndex >= 0 && LastScoopableSystem != null)
            {
                lastFuelStopDescription = $"Last scoopable star: {LastScoopableSystem.Name} ({LastScoopableIndex} jump{(LastScoopableIndex == 1 ? "" : "s")} away)";
            }
            if (!string.IsNullOrEmpty(PreferredRefuelStation) && PreferredRefuelSystem != null)
            {
                if (!string.IsNullOrEmpty(lastFuelStopDescription))
                    lastFuelStopDescription += " | ";
                lastFuelStopDescription += $"Refuel at station {PreferredRefuelStation} in {PreferredRefuelSystem.Name} ({JumpsToPreferredRefuelStation} jump{(JumpsToPreferredRefuelStation == 1 ? "" : "s")} away)";
            }
            return !string.IsNullOrEmpty(lastFuelStopDescription)
                ? lastFuelStopDescription
                : "No fuel stops available on route";
        }

        /// <summary>
        /// With three legs and 3.2 t needed, this yields "3 jumps remaining • 3.2t fuel to "
        /// followed by the destination name, or "destination" when none is set.
        /// </summary>
        internal string GetRouteSummaryText() => GetTickerStatusText() + " to " + (DestinationSystem?.Name ?? "destination");

        internal string GetTickerStatusText()
        {
            var jumpsText = $"{LegDetails.Count} jump{(LegDetails.Count == 1 ? "" : "s")} remaining";
            // The invariant culture keeps a dot as the decimal separator in every locale. "0.#"
            // keeps at most one decimal and drops a trailing ".0", so 4.0 prints as "4".
            var fuelText = TotalFuelRequired.ToString("0.#", CultureInfo.InvariantCulture) + "t fuel";

            return jumpsText + " • " + fuelText;
        }

        /// <summary>
        /// Only EnoughFuelForRoute and the last reachable, last scoopable and preferred refuel
        /// systems take part; leg figures, fuel totals and station names are ignored. A null
        /// argument is never equal.
        /// </summary>
        internal bool HasEqualResult(NavRouteAnalysis analysis)
        {
            if (analysis == null) return false;
            if (EnoughFuelForRoute != analysis.EnoughFuelForRoute)
                return false;
            // Each three-part test treats null/null as a match and one-sided null as a mismatch.
            // When both are set it defers to Equals: if this side is null, the third clause
            // evaluates to null, which is not == true.
            if (LastReachableSystem != null && analysis.LastReachableSystem == null ||
                analysis.LastReachableSystem != null && LastReachableSystem == null ||
                !LastReachableSystem?.Equals(analysis.LastReachableSystem) == true)
                return false;
            if (LastScoopableSystem != null && analysis.LastScoopableSystem == null ||
                analysis.LastScoopableSystem != null && LastScoopableSystem == null ||
                !LastScoopableSystem?.Equals(analysis.LastScoopableSystem) == true)
                return false;
            if (PreferredRefuelSystem != null && analysis.PreferredRefuelSystem == null ||
                analysis.PreferredRefuelSystem != null && PreferredRefuelSystem == null ||
                !PreferredRefuelSystem?.Equals(analysis.PreferredRefuelSystem) == true)
                return false;
            return true;
        }
    }

    /// <summary>
    /// One hop of the route. The fuel figures are stored as given and are not checked here to add
    /// up (FuelBefore - FuelConsumed vs FuelAfter).
    /// </summary>
    public class LegInfo
    {
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }

        public string? FromSystem { get; set; }
        public string? ToSystem { get; set; }
        public double DistanceLy { get; set; }
        public double ShipMassTons { get; set; }
        public double FuelBefore { get; set; }
        public double FuelConsumed { get; set; }
        public double FuelAfter { get; set; }        
        public bool ToSystemScoopable { get; set; }
    }
}
