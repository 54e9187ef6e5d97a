using EDDBInfo.Models.Spansh;

namespace EDDBInfo.Spansh
{
    public static class StationTypeHelper
    {
        /// <summary>
        /// Returns true if the station is a surface/planetary station (outpost, settlement,
        /// planetary port, crater port, etc.). Returns false otherwise.
        /// </summary>
        public static bool IsPlanetary(Station s)
        {
            // A null station or an empty Type counts as not planetary.
            if (s == null || string.IsNullOrEmpty(s.Type)) return false;
            // Case-insensitive substring test, so "Crater Port" and "Planetary Outpost" both
            // match.
            var t = s.Type.ToLowerInvariant();
            if (t.Contains("planetary") || t.Contains("outpost") || t.Contains("settlement") || t.Contains("surface") || t.Contains("crater"))
                return true;

            return false;
        }
    }
}
