namespace EliteG19s
{
    /// <summary>
    /// Which stations go to the outside services (EDDN, EDSM): market IDs below 128000000 and stations named
    /// by an unlocalised placeholder ("$...", e.g. a temporary construction operation) are left out.
    /// </summary>
    public static class ExternalUploadStationPolicy
    {
        public const long MinimumMarketId = 128000000;

        public static bool ShouldUploadForMarketId(long? marketId) => marketId >= MinimumMarketId;

        public static long? NormalizeMarketId(long? marketId) => marketId > 0 ? marketId : null;

        public static bool IsTemporaryOperationStationName(string name) => name?.TrimStart().StartsWith("$") == true;

        /// <summary>The trimmed name, or null when it is blank or a temporary placeholder.</summary>
        public static string NormalizeStationName(string name) =>
            string.IsNullOrWhiteSpace(name) || IsTemporaryOperationStationName(name) ? null : name.Trim();

        /// <summary>The journal's station name, the localised one only when the former is blank.</summary>
        public static string ResolveStationName(string name, string localisedName) =>
            NormalizeStationName(string.IsNullOrWhiteSpace(name) ? localisedName : name);
    }
}
