// Stand-in for the RssReader library's feed manager (library not served): fetches an RSS 2.0/1.0 or Atom feed
// over HTTP(S) or from a file:// URL, parses it with System.Xml and hands the items out in turn.
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RssReader
{
    public class RssFeedManager
    {
        private static readonly HttpClient Client = CreateClient();
        private readonly Uri url;
        private readonly object itemsLock = new();
        private int nextIndex;

        public RssFeedManager(Uri url)
        {
            this.url = url ?? throw new ArgumentNullException(nameof(url));
        }

        public List<RssItem> RssItems { get; private set; } = new();

        /// <summary>The next item, starting over after the last; null while the feed has none.</summary>
        public RssItem NextItem()
        {
            lock (itemsLock)
            {
                var items = RssItems;
                if (items.Count == 0) return null;
                return items[nextIndex++ % items.Count];
            }
        }

        /// <summary>Fetches and parses the feed; on failure it throws and the previous items stay.</summary>
        public async Task UpdateFeedAsync()
        {
            using var stream = url.IsFile
                ? File.OpenRead(url.LocalPath)
                : await Client.GetStreamAsync(url).ConfigureAwait(false);
            var items = Parse(XDocument.Load(stream));
            lock (itemsLock)
            {
                RssItems = items;
                nextIndex = 0;
            }
        }

        internal static List<RssItem> Parse(XDocument document)
        {
            var root = document.Root ?? throw new InvalidDataException("The feed is empty.");
            var channel = root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel") ?? root;
            var language = ToCulture(Child(channel, "language") ?? (string)root.Attribute(XNamespace.Xml + "lang"));

            return root.Descendants()
                .Where(e => e.Name.LocalName is "item" or "entry")
                .Select(e => new RssItem
                {
                    Title = ToPlainText(Child(e, "title")),
                    Text = ToPlainText(Child(e, "encoded") ?? Child(e, "description") ?? Child(e, "content") ?? Child(e, "summary")),
                    Date = ToDisplayDate(Child(e, "pubDate") ?? Child(e, "date") ?? Child(e, "published") ?? Child(e, "updated")),
                    Link = ToLink(e),
                    Language = e.Attribute(XNamespace.Xml + "lang") is { } lang ? ToCulture(lang.Value) : language,
                })
                .ToList();
        }

        private static string Child(XElement element, string localName)
            => element.Elements().FirstOrDefault(c => c.Name.LocalName == localName)?.Value;

        private static Uri ToLink(XElement item)
        {
            var links = item.Elements().Where(c => c.Name.LocalName == "link").ToList();
            var atom = links.FirstOrDefault(l => (string)l.Attribute("href") != null && ((string)l.Attribute("rel") ?? "alternate") == "alternate");
            var text = atom != null ? (string)atom.Attribute("href") : links.FirstOrDefault()?.Value?.Trim();
            return Uri.TryCreate(text, UriKind.Absolute, out var link) ? link : null;
        }

        private static CultureInfo ToCulture(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return CultureInfo.GetCultureInfo("en");
            try { return CultureInfo.GetCultureInfo(name.Trim()); }
            catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo("en"); }
        }

        private static string ToDisplayDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Trim();
            // RFC 822 dates may end in a zone name that DateTimeOffset does not read.
            var parseable = Regex.Replace(text, @"\s(GMT|UT|UTC|Z)$", " +0000");
            return DateTimeOffset.TryParse(parseable, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
                ? date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                : text;
        }

        /// <summary>HTML (as feeds put it in descriptions) to plain text: one paragraph per line.</summary>
        private static string ToPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return string.Empty;
            var text = Regex.Replace(html, @"<\s*(br|/p|/div|/li|/h\d)\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
            var lines = text.Split('\n')
                .Select(l => Regex.Replace(l, @"\s+", " ").Trim())
                .Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EliteG19s-RssReader/1.0");
            return client;
        }
    }
}
