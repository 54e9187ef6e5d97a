/*
 * Splits a URI query into a dictionary of unescaped names and values whose keys ignore case.
 */
namespace EliteG19s.Utilities
{
    public static class HttpUtilities
    {
        /// <summary>Name/value pairs of a URI query ("?a=1&amp;b=2"); names and values are unescaped.</summary>
        public static IDictionary<string, string> ParseQueryString(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string name = Unescape(eq < 0 ? part : part.Substring(0, eq));
                // A name without '=' maps to an empty string, and a repeated name keeps its last
                // value: "a=1&A=2" gives a → "2".
                result[name] = eq < 0 ? string.Empty : Unescape(part.Substring(eq + 1));
            }
            return result;
        }

        /// <summary>
        /// '+' becomes a space before percent-decoding, so "a+b%2B" reads "a b+".
        /// </summary>
        private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
