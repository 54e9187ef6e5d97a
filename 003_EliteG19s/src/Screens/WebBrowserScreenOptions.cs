/*
 * Names the web app a browser screen should run plus that app's own options. Two selections are
 * equal when the names match exactly and the options match by their own Equals, with two null
 * options counting as equal.
 */
namespace EliteG19s.Screens
{
    public class WebBrowserScreenOptions
    {
        public string WebAppName { get; set; }

        public object WebAppOptions { get; set; }

        public override bool Equals(object obj) => Equals(obj as WebBrowserScreenOptions);
        public bool Equals(WebBrowserScreenOptions that)
        {
            if (that is null)
            {
                return false;
            }
            return WebAppName == that.WebAppName &&
                (WebAppOptions?.Equals(that.WebAppOptions) ?? that.WebAppOptions is null);
        }
        public override int GetHashCode() => (23 * (31 + (WebAppName?.GetHashCode() ?? 0))) * (31 + (WebAppOptions?.GetHashCode() ?? 0));
    }
}
