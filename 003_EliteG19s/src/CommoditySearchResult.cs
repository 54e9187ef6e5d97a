/*
 * Carries one commodity search row as mutable public fields with no behaviour of its own, so
 * callers fill and read it directly.
 */
namespace EliteG19s
{
    // ════════════════════════════════════════════════════════════════════════
    // Result model
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>One row returned by a commodity search.</summary>
    public class CommoditySearchResult
    {
        public string StationName;
        public string SystemName;
        /// <summary>
        /// Price is stored as a whole number, so any fractional amount must be rounded before
        /// assignment.
        /// </summary>
        public int    Price;
        public double DistanceLy;
        public string CommodityName;
        public bool   IsBuying;
    }

}
