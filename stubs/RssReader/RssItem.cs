// Stand-in for the RssReader library's feed item (library not served): one article of an RSS or Atom feed.
using System.Globalization;

namespace RssReader
{
    public class RssItem
    {
        public string Title { get; set; }
        /// <summary>Plain text, one paragraph per line.</summary>
        public string Text { get; set; }
        /// <summary>Publication date as shown, e.g. "09 Jan 3311"; the feed's own text when it is no date.</summary>
        public string Date { get; set; }
        public Uri Link { get; set; }
        public CultureInfo Language { get; set; }
    }
}
