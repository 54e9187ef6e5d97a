/*
 * Turns a FontAwesome value into a one-character string by casting it to its char code.
 */
using System.Globalization;

namespace EliteG19s.Fonts
{
    public static class FontAwesomeExtensions
    {
        public static string AsString(this FontAwesome fa)
        {
            return ((char)fa).ToString(CultureInfo.InvariantCulture);
        }
    }
}
