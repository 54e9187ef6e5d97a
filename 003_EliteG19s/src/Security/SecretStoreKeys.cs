/*
 * Supplies the fixed key strings used to look up secrets, plus keys built per memory from its
 * commander name, platform and beta flag. Secrets for different accounts therefore land under
 * different keys.
 */
using EliteG19s.Memories;

namespace EliteG19s.Security
{
    internal static class SecretStoreKeys
    {
        public const string OptionsHueAppKey = "options/philips-hue/app-key";
        public const string OptionsHueEntertainmentKey = "options/philips-hue/entertainment-key";
        public const string OptionsSpotifyToken = "options/spotify/token";
        public const string OptionsMqttPassword = "options/mqtt/password";
        public const string OptionsCameraPassword = "options/camera/password";

        public static string MemoryCompanionAuthorization(MemoryKey key)
        {
            return BuildMemoryKey(key, "companion-api");
        }

        public static string MemoryEdsmApiKey(MemoryKey key)
        {
            return BuildMemoryKey(key, "edsm-api-key");
        }

        public static string MemoryInaraApiKey(MemoryKey key)
        {
            return BuildMemoryKey(key, "inara-api-key");
        }

        private static string BuildMemoryKey(MemoryKey key, string suffix)
        {
            if (key == null)
            {
                throw new System.ArgumentNullException(nameof(key));
            }

            // Example: commander "A B" on platform "PC" outside beta gives
            // memory/A%20B/PC/live/edsm-api-key. Escaping also turns a slash inside a name into
            // %2F, so it cannot add a segment.
            return $"memory/{EscapeSegment(key.CommanderName)}/{EscapeSegment(key.Platform)}/{(key.IsBetaAccount ? "beta" : "live")}/{suffix}";
        }

        private static string EscapeSegment(string value)
        {
            // Null becomes an empty segment rather than throwing, which leaves a doubled slash in
            // the key.
            return System.Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}
