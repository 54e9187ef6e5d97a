/*
 * Immutable value types that describe what the right panel shows: an article identity, a news
 * headline with optional article text, and a media playback snapshot. Each trims text and turns
 * blank strings into null, so input that differs only in whitespace compares equal. Equality is
 * ordinal and field by field. LargeStatusRightPanelState relies on these comparisons to decide
 * whether a page's content changed, and on IsUsable and IsAvailable to decide which pages exist.
 */
using System;
using System.Globalization;
using System.Linq;
using AudioStreamer;

namespace EliteG19s.Screens.Status
{
    internal sealed class ArticleIdentity : IEquatable<ArticleIdentity>
    {
        /// <summary>
        /// When the key is blank the URL doubles as the key. Example: key null and url " abc "
        /// gives Url "abc" and Key "abc".
        /// </summary>
        public ArticleIdentity(string key, string url = null)
        {
            Url = Normalize(url);
            Key = Normalize(key);
            if (string.IsNullOrWhiteSpace(Key))
            {
                Key = Url;
            }
        }

        public string Key { get; }

        public string Url { get; }

        /// <summary>
        /// Normalize returns either null or a trimmed non-blank string, so this is true exactly
        /// when Key is not null.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(Key);

        /// <summary>
        /// Key and Url are both set from the URL, so this equals what Create returns for a
        /// non-blank URL.
        /// </summary>
        public static ArticleIdentity FromUrl(string url)
            => new(url, url);

        /// <summary>
        /// A non-blank URL wins. Otherwise the key joins title and date with "|", and string.Join
        /// writes null parts as empty. Example: title " Hello " and no date give "Hello|". With
        /// both missing the key is "|", which IsValid still accepts.
        /// </summary>
        public static ArticleIdentity Create(string url, string title, string date)
        {
            var normalizedUrl = Normalize(url);
            if (!string.IsNullOrWhiteSpace(normalizedUrl))
            {
                return new ArticleIdentity(normalizedUrl, normalizedUrl);
            }

            var normalizedIdentityParts = new[] { Normalize(title), Normalize(date) };
            var fallbackKey = string.Join(
                "|",
                normalizedIdentityParts);
            return new ArticleIdentity(fallbackKey);
        }

        /// <summary>
        /// Both Key and Url must match ordinally. A key-only identity therefore differs from one
        /// with the same key plus a URL.
        /// </summary>
        public bool Equals(ArticleIdentity other)
            => other != null
               && string.Equals(Key, other.Key, StringComparison.Ordinal)
               && string.Equals(Url, other.Url, StringComparison.Ordinal);

        public override bool Equals(object obj)
            => Equals(obj as ArticleIdentity);

        public override int GetHashCode()
            => HashCode.Combine(Key, Url);

        private static string Normalize(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal sealed class NewsHeadlineSnapshot : IEquatable<NewsHeadlineSnapshot>
    {
        public NewsHeadlineSnapshot(
            string title,
            string date,
            ArticleIdentity article)
            : this(title, date, article, null, null)
        {
        }

        public NewsHeadlineSnapshot(
            string title,
            string date,
            ArticleIdentity article,
            string articleText,
            string articleLanguageName)
        {
            Title = Normalize(title);
            Date = Normalize(date);
            // The article may be null. IsUsable is then false, and the state drops the headline.
            Article = article;
            // Stored as given, without trimming, so whitespace differences in the text affect
            // equality.
            ArticleText = articleText;
            // Defaults to "en" when the language name is blank.
            ArticleLanguageName = Normalize(articleLanguageName) is { Length: > 0 } normalizedLanguage
                ? normalizedLanguage
                : "en";
        }

        public NewsHeadlineSnapshot(
            string title,
            string date,
            string articleKey,
            string articleUrl = null)
            : this(title, date, new ArticleIdentity(articleKey, articleUrl))
        {
        }

        public static NewsHeadlineSnapshot FromArticle(string title, string date, string url)
            => new(title, date, ArticleIdentity.Create(url, title, date));

        /// <summary>
        /// A null item still produces a snapshot, one with no title and no article, which IsUsable
        /// rejects.
        /// </summary>
        public static NewsHeadlineSnapshot FromRssItem(RssReader.RssItem item)
            => item is null
                ? new NewsHeadlineSnapshot(null, null, (ArticleIdentity)null)
                : new NewsHeadlineSnapshot(
                    item.Title,
                    item.Date,
                    ArticleIdentity.Create(item.Link?.AbsoluteUri, item.Title, item.Date),
                    item.Text,
                    item.Language?.Name);

        public string Title { get; }

        public string Date { get; }

        public ArticleIdentity Article { get; }

        public string ArticleText { get; }

        public string ArticleLanguageName { get; }

        public bool IsUsable =>
            !string.IsNullOrWhiteSpace(Title)
            && Article is not null && Article.IsValid;

        /// <summary>
        /// Returns null unless the headline is usable and has article text. An unparsable or
        /// missing URL just leaves Link null. CultureInfo.GetCultureInfo throws for a name that is
        /// not a known culture.
        /// </summary>
        internal RssReader.RssItem ToRssItem()
        {
            if (!IsUsable || string.IsNullOrWhiteSpace(ArticleText))
            {
                return null;
            }

            Uri link = null;
            if (Uri.TryCreate(Article.Url, UriKind.Absolute, out var parsedLink))
            {
                link = parsedLink;
            }

            return new RssReader.RssItem
            {
                Title = Title,
                Date = Date,
                Text = ArticleText,
                Link = link,
                Language = CultureInfo.GetCultureInfo(ArticleLanguageName)
            };
        }

        public bool Equals(NewsHeadlineSnapshot other)
            => other != null
               && string.Equals(Title, other.Title, StringComparison.Ordinal)
               && string.Equals(Date, other.Date, StringComparison.Ordinal)
               && Equals(Article, other.Article)
               && string.Equals(ArticleText, other.ArticleText, StringComparison.Ordinal)
               && string.Equals(ArticleLanguageName, other.ArticleLanguageName, StringComparison.Ordinal);

        public override bool Equals(object obj)
            => Equals(obj as NewsHeadlineSnapshot);

        public override int GetHashCode()
            => HashCode.Combine(Title, Date, Article, ArticleText, ArticleLanguageName);

        private static string Normalize(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal sealed class MediaSnapshot : IEquatable<MediaSnapshot>
    {
        public MediaSnapshot(
            bool isPlaying,
            string title,
            string artist,
            string source,
            TimeSpan? currentTime = null,
            TimeSpan? duration = null,
            string album = null,
            string chapter = null,
            bool hasArtwork = false,
            long mediaVersion = 0)
        {
            IsPlaying = isPlaying;
            Title = Normalize(title);
            Artist = Normalize(artist);
            Source = Normalize(source);
            Album = Normalize(album);
            Chapter = Normalize(chapter);
            CurrentTime = currentTime;
            Duration = duration;
            HasArtwork = hasArtwork;
            MediaVersion = mediaVersion;
        }

        public static MediaSnapshot Empty { get; } = new(false, null, null, null);

        /// <summary>
        /// A null provider yields the shared Empty instance. The title prefers metadata, then the
        /// current song, then the current title.
        /// </summary>
        public static MediaSnapshot Capture(AudioProvider provider)
            => provider is null
                ? Empty
                : new MediaSnapshot(
                    provider.IsPlaying,
                    provider.Metadata?.Title ?? provider.CurrentSong ?? provider.CurrentTitle,
                    provider.CurrentArtist,
                    provider.Source,
                    provider.CurrentTime,
                    provider.CurrentDuration,
                    provider.CurrentAlbum,
                    provider.CurrentChapter?.Title,
                    provider.CurrentArt is not null,
                    provider.MediaVersion);

        public bool IsPlaying { get; }

        public string Title { get; }

        public string Artist { get; }

        public string Source { get; }

        public string Album { get; }

        public string Chapter { get; }

        public TimeSpan? CurrentTime { get; }

        public TimeSpan? Duration { get; }

        public bool HasArtwork { get; }

        public long MediaVersion { get; }

        /// <summary>
        /// Requires playback plus at least one of artwork, title, chapter, artist or source. The
        /// media page exists only when this is true.
        /// </summary>
        public bool IsAvailable => IsPlaying && HasUsableMetadata;

        public bool HasUsableMetadata =>
            HasArtwork
            || !string.IsNullOrWhiteSpace(Title)
            || !string.IsNullOrWhiteSpace(Chapter)
            || !string.IsNullOrWhiteSpace(Artist)
            || !string.IsNullOrWhiteSpace(Source);

        /// <summary>
        /// Leaves out CurrentTime, Duration and MediaVersion. CanPreserveSelectedPageState uses
        /// this so that progress ticks alone do not rebuild the media page scene.
        /// </summary>
        internal bool DisplayContentEquals(MediaSnapshot other)
            => other != null
               && IsPlaying == other.IsPlaying
               && string.Equals(Title, other.Title, StringComparison.Ordinal)
               && string.Equals(Artist, other.Artist, StringComparison.Ordinal)
               && string.Equals(Source, other.Source, StringComparison.Ordinal)
               && string.Equals(Album, other.Album, StringComparison.Ordinal)
               && string.Equals(Chapter, other.Chapter, StringComparison.Ordinal)
               && HasArtwork == other.HasArtwork;

        public bool Equals(MediaSnapshot other)
            => other != null
               && IsPlaying == other.IsPlaying
               && string.Equals(Title, other.Title, StringComparison.Ordinal)
               && string.Equals(Artist, other.Artist, StringComparison.Ordinal)
               && string.Equals(Source, other.Source, StringComparison.Ordinal)
               && string.Equals(Album, other.Album, StringComparison.Ordinal)
               && string.Equals(Chapter, other.Chapter, StringComparison.Ordinal)
               && CurrentTime == other.CurrentTime
               && Duration == other.Duration
               && HasArtwork == other.HasArtwork
               && MediaVersion == other.MediaVersion;

        public override bool Equals(object obj)
            => Equals(obj as MediaSnapshot);

        /// <summary>
        /// HashCode.Combine takes at most eight values, so the first eight fields are combined
        /// first and that result is combined with the last two.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(
                HashCode.Combine(
                    IsPlaying,
                    Title,
                    Artist,
                    Source,
                    Album,
                    Chapter,
                    CurrentTime,
                    Duration),
                HasArtwork,
                MediaVersion);

        private static string Normalize(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
