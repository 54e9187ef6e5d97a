namespace EliteG19s
{
    /// <summary>
    /// Shared detection for Thargoid SRV entries (AdventurerCraft).
    /// </summary>
    internal static class ShipIdentifier
    {
        /// <summary>
        /// Thargoid SRV loader entry shipType values (e.g. *_srv) and short buggy shipType.
        /// </summary>
        internal static bool IsSrv(string shipName)
        {
            // Null, empty or whitespace names are never treated as SRVs.
            if (string.IsNullOrWhiteSpace(shipName))
                return false;
            // The matching ignores case: the exact name "TestBuggy", any name containing "_SRV",
            // or a name with the prefix "MEV_".
            return shipName.Equals("TestBuggy", System.StringComparison.OrdinalIgnoreCase)
                || shipName.Contains("_SRV", System.StringComparison.OrdinalIgnoreCase)
                || shipName.StartsWith("MEV_", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
