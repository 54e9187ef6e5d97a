/*
 * Masks token, code and state values in log text, in both URL query parameters and JSON string
 * fields, and keeps the key so the log still shows which value was hidden.
 */
using System.Text.RegularExpressions;

namespace EliteG19s
{
    internal static class WebView2LogSanitizer
    {
        private static readonly Regex QuerySecretPattern = new(
            @"([?&](?:access_token|refresh_token|token|code|state)=)[^&#\s]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex JsonSecretPattern = new(
            @"(""(?:accessToken|refreshToken|token|code|state|access_token|refresh_token)""\s*:\s*"")[^""]*("")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string SanitizeForLog(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Example: "?code=abc&x=1" becomes "?code=REDACTED&x=1", and the required ? or &
            // before the name leaves names such as zipcode untouched.
            value = QuerySecretPattern.Replace(value, "$1REDACTED");
            value = JsonSecretPattern.Replace(value, "$1REDACTED$2");
            return value;
        }
    }
}
