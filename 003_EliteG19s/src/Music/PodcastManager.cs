/*
 * Fetches podcast RSS feeds and rewrites their dates and layout before SyndicationFeed loads them.
 * Each item with an audio or video link becomes an episode, keeping the downloaded flag, local
 * path and chapters that MemoryManager holds from the previous fetch. DownloadFeed runs one at a
 * time behind downloadMutex, saves cover art into the feed's cache folder and stores the result
 * back in MemoryManager. StartStreamingDownload hands out one PodcastDownloader per local file
 * path, kept in activeDownloads under a static per-path lock, and relays its callbacks as the
 * DownloadProgress and StreamReady events. CleanupOldEpisodes deletes the files of episodes last
 * played over a month ago.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Syndication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Net.NetworkInformation;
using EliteG19s.Utilities;
using EliteG19s.Memories;

namespace EliteG19s.Music
{
	public class PodcastManager : IDisposable
	{
		private bool disposedValue;

		private EliteG19sOptions options;
		readonly MemoryManager memoryManager;
        /// <summary>
        /// Raised from the download callback after every chunk written, on the thread running the
        /// download, not necessarily the caller's.
        /// </summary>
        public event EventHandler<PodcastDownloadProgressEventArgs>? DownloadProgress;
        /// <summary>
        /// Raised at most once per download start, when the file first holds enough bytes to play.
        /// </summary>
        public event EventHandler<PodcastStreamReadyEventArgs>? StreamReady;
        /// <summary>
        /// Downloaders keyed by local file path; entries stay after a download finishes, so a later
        /// request for the same path gets the same instance until Dispose clears the map.
        /// </summary>
        private readonly Dictionary<string, PodcastDownloader> activeDownloads = new();
        /// <summary>
        /// Starts signaled and resets itself when a waiter takes it, so it admits one DownloadFeed
        /// at a time; every path that takes it must call Set again.
        /// </summary>
        private AutoResetEvent downloadMutex = new AutoResetEvent(true);
        public string MusicCacheFolder { get; private set; }
        public PodcastEpisode CurrentEpisode { get; set; }
        /// <summary>
        /// Shared by all instances; keys compare case-insensitively, so paths that differ only in
        /// letter case share one lock object.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tried after the default parse with invariant culture: a full or abbreviated weekday
        /// name, then day, month abbreviation, year, time and zone offset.
        /// </summary>
        private readonly string[] alternativeDateTimeFormats = new[]
        {
			"dddd, dd MMM yyyy HH:mm:ss K",
			"ddd, dd MMM yyyy HH:mm:ss K",
			};

        /// <summary>
        /// options and memoryManager must not be null; the cache folder is stored as given and its
        /// subfolders are created later.
        /// </summary>
        public PodcastManager(string musicCacheFolder, EliteG19sOptions options, MemoryManager memoryManager)
        {
            MusicCacheFolder = musicCacheFolder;
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
		}

        /// <summary>
        /// Returns null for a null URI or when cancelled while waiting for the gate; otherwise it
        /// returns the podcast, which after a failure may be only partly updated or just the cached
        /// copy.
        /// </summary>
        public async Task<Podcast> DownloadFeed(Uri feedUri, CancellationToken cancellationToken)
        {
            if (feedUri == null)
                return null;

            // Limit to 1 download at a time
            bool acquired = false;
            // Polls every 500 ms, so a cancellation request is noticed even while another feed
            // download holds the gate.
            while (!(acquired = downloadMutex.WaitOne(500)) && !cancellationToken.IsCancellationRequested) { }
            // The wait loop can end on cancellation with or without owning the handle, so return
            // before reaching the finally, releasing the handle only when it was taken.
            if (cancellationToken.IsCancellationRequested)
            {
                if (acquired)
                    downloadMutex.Set();
                return null;
            }

            Podcast pc = memoryManager.GetPodcast(feedUri.ToString());
            if (pc != null)
            {
                // Cached copies younger than three hours are returned without network access; for
                // example, one fetched 2 hours ago is reused and one fetched 4 hours ago is
                // refetched.
                if (pc.LastDownloaded.AddHours(3) > DateTime.UtcNow)
                {
                    // This early return sits before the try, so the finally below does not release
                    // the gate for it.
                    downloadMutex.Set();
                    return pc;
                }
            }
            else
                pc = new Podcast(feedUri);

            try
            {
                // ResponseContentRead buffers the whole feed before it is read as one string.
                var response = await HttpHelper.Client.GetAsync(feedUri, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                string feed = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                // Normalize dates...
                feed = NormalizePublishDates(feed);

                // Recreate the XmlReader from the UTF-8 bytes
                byte[] utf8DataBytes = Encoding.UTF8.GetBytes(feed);
                // The normalized text is re-encoded to UTF-8 bytes for the reader;
                // XDocument.ToString emits no XML declaration that could name another encoding.
                using (var ms = new MemoryStream(utf8DataBytes))
                {
                    using (var reader = XmlReader.Create(ms))
                    {
                        SyndicationFeed feedReader = SyndicationFeed.Load(reader);
                        
                        pc.Title = feedReader.Title?.Text;
                        pc.LastDownloaded = DateTime.UtcNow;

                        // Ensure cache folder exists right at the start of the podcast processing
                        if (string.IsNullOrWhiteSpace(pc.CacheFolder) || !Directory.Exists(pc.CacheFolder))
                        {
                            // Invalid file-name characters are removed and trailing dots trimmed;
                            // on Windows the title "News: Daily?" gives the folder "News Daily". A
                            // null title falls back to the feed's host name.
                            var safeName = string.Concat((pc.Title ?? feedUri.Host).Split(Path.GetInvalidFileNameChars())).TrimEnd('.');
                            pc.CacheFolder = Path.Combine(MusicCacheFolder, safeName);
                            // Creation errors are ignored here; StartStreamingDownload tries to
                            // create the folder again before writing episodes.
                            try { Directory.CreateDirectory(pc.CacheFolder); } catch { }
                        }

                        // Download Podcast Artwork if it doesn't already exist
                        try
                        {
                            // Artwork source order: the feed's parsed image, then the itunes:image
                            // href, then the media:thumbnail url, each used only when the one
                            // before gave nothing.
                            string artUrlStr = feedReader.ImageUrl?.ToString();

                            if (string.IsNullOrWhiteSpace(artUrlStr))
                            {
                                var doc = XDocument.Parse(feed);
                                XNamespace itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
                                XNamespace media = "http://search.yahoo.com/mrss/";

                                // Falls back to the document root when there is no channel
                                // element, searching its descendants either way.
                                var channel = doc.Descendants("channel").FirstOrDefault() ?? doc.Root;

                                // Check <itunes:image href="..." />
                                var itunesImage = channel.Descendants(itunes + "image").FirstOrDefault();
                                if (itunesImage != null)
                                    artUrlStr = itunesImage.Attribute("href")?.Value;

                                // Check <media:thumbnail url="..." />
                                if (string.IsNullOrWhiteSpace(artUrlStr))
                                {
                                    var mediaThumb = channel.Descendants(media + "thumbnail").FirstOrDefault();
                                    if (mediaThumb != null)
                                        artUrlStr = mediaThumb.Attribute("url")?.Value;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(artUrlStr))
                            {
                                // A relative or malformed URL throws here; the catch below only
                                // logs it and leaves CoverArtPath unchanged.
                                Uri artUri = new Uri(artUrlStr);

                                // A URL path ending in "/art/cover.jpg" gives "cover.jpg"; one
                                // ending in "/" gives an empty name and falls back to "cover" plus
                                // the path's extension, which is then empty too.
                                string fileName = Path.GetFileName(artUri.LocalPath);
                                if (string.IsNullOrWhiteSpace(fileName))
                                {
                                    string ext = Path.GetExtension(artUri.AbsolutePath);
                                    fileName = "cover" + ext;
                                }

                                string localPath = Path.Combine(pc.CacheFolder, fileName);
                                // An existing file with this name is reused without downloading.
                                if (!File.Exists(localPath))
                                {
                                    using (var artResponse = await HttpHelper.Client.GetAsync(artUri, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false))
                                    {
                                        artResponse.EnsureSuccessStatusCode();
                                        using (var stream = await artResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                                        using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
                                        {
                                            await stream.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                                        }
                                    }
                                }
                                pc.CoverArtPath = localPath;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Artwork failures are logged and the episodes are still processed.
                            Trace.TraceWarning("Failed to download podcast artwork: " + ex.Message);
                        }

						// Keep downloaded flag from existing podcast data if it exists
						var existingEpisodesMap = (pc.Episodes)?.ToDictionary(e => e.Url.ToString()) ?? new Dictionary<string, PodcastEpisode>();
                        // Episodes are rebuilt from the current feed, so episodes that have left
                        // the feed drop out of the stored podcast.
                        var episodes = new List<PodcastEpisode>();

                        // Caps concurrent JSON chapter downloads at five; everything else in each
                        // item is processed at once.
                        var semaphore = new SemaphoreSlim(5);
                        try
                        {
                            // Each async lambda starts when Task.WhenAll enumerates the query, so
                            // all items proceed concurrently.
                            var tasks = feedReader.Items.Select(async item =>
                            {
                                // The first link with an audio/ or video/ media type is the
                                // episode's file; items without one yield null and are dropped
                                // below.
                                var mediaUrl = item.Links.FirstOrDefault(l => l.MediaType != null && (l.MediaType.StartsWith("audio/") || l.MediaType.StartsWith("video/")))?.Uri;
                                if (mediaUrl == null) return null;

                                var ep = new PodcastEpisode
                                {
                                    Feed = pc,
                                    Title = item.Title?.Text,
                                    Date = item.PublishDate,
                                    Url = mediaUrl,
                                    IsDownloaded = false
                                };

                                // Matching on the media URL string carries over the downloaded
                                // flag and local path; an episode whose URL changed starts fresh.
                                existingEpisodesMap.TryGetValue(mediaUrl.ToString(), out var existingEp);
                                if (existingEp != null)
                                {
                                    ep.IsDownloaded = existingEp.IsDownloaded;
                                    ep.LocalPath = existingEp.LocalPath;
                                }
                                // The previous episode is passed in so its cached JSON chapters
                                // can be reused without a refetch.
                                ep.Chapters = await ExtractChaptersAsync(item, existingEp, cancellationToken, semaphore).ConfigureAwait(false);

                                return ep;
                            });

                            // WhenAll keeps the results in feed order, whatever order the tasks
                            // finish in.
                            var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                            episodes = results.Where(x => x != null).ToList();
                        }
                        finally
                        {
                            // Disposed only after WhenAll, once every chapter fetch has released
                            // its slot.
                            semaphore.Dispose();
                        }
                        
                        pc.Episodes = episodes;

                        // Store the updated feed
                        memoryManager.UpdatePodcastFeed(pc);

						// Reads back the stored copy so the caller gets MemoryManager's version;
						// if none comes back, the podcast built here is returned.
						var resultPodcast = memoryManager.GetPodcast(pc.Url.ToString());
						if (resultPodcast != null)
							pc = resultPodcast;
					}
				}

				return pc;
            }
            catch (Exception ex)
            {
				// Any failure, including parse errors and cancellation, is logged and the podcast
				// is returned instead of thrown.
				Trace.TraceError($"Error downloading feed {feedUri}: {ex.Message}");
				return pc; // return partially updated podcast
            }
            finally
            {
                // Releases the gate for every path that reached the try.
                downloadMutex.Set();
            }
        }

        /// <summary>
        /// Completes synchronously: the returned task already holds the downloader, or null when
        /// episode is null or starting failed. A new download keeps running after return, and
        /// callers follow it through DownloadProgress, StreamReady and the downloader's properties.
        /// </summary>
        public Task<PodcastDownloader?> StartStreamingDownload(PodcastEpisode episode, CancellationToken token)
        {
            if (episode == null)
                return Task.FromResult<PodcastDownloader?>(null);

			// A local path is assigned once and kept on the episode, so later calls reuse the same
			// file and registration.
			if (string.IsNullOrWhiteSpace(episode.LocalPath))
				episode.LocalPath = BuildSafeLocalPath(episode);

			// Per-file lock so writers to the same path are serialized
			var lockObj = fileLocks.GetOrAdd(episode.LocalPath, _ => new object());

			// Create or retrieve downloader under the lock
			PodcastDownloader? downloader = null;
			// Wherever these two locks are nested, the per-file lock comes first and the map
			// second, which keeps the order consistent.
			lock (lockObj) lock (activeDownloads)
            {
                // A registered downloader is returned whether it is still running or finished, so
                // two requests for one file never start two writers.
                if (activeDownloads.TryGetValue(episode.LocalPath, out var existing))
                {
                    return Task.FromResult<PodcastDownloader?>(existing);
                }

                // A file on disk is not enough on its own; unless the episode is also flagged
                // downloaded, a new download resumes the partial file.
                if (File.Exists(episode.LocalPath) && episode.IsDownloaded)
                {
                    var existingDownload = new PodcastDownloader(episode, episode.LocalPath);

                    existingDownload.MarkComplete();

                    activeDownloads[episode.LocalPath] = existingDownload;

                    return Task.FromResult<PodcastDownloader?>(existingDownload);
                }

                // Start new download
                try { Directory.CreateDirectory(episode.Feed.CacheFolder); }
                catch (Exception ex)
                {
                    // A failed folder creation is only logged, and the download is still
                    // attempted.
                    Trace.TraceInformation(ex.ToString());
                }

                downloader = new PodcastDownloader(episode, episode.LocalPath);
                // Registered inside the locks before starting, so a concurrent call for the same
                // path gets this instance.
                activeDownloads[episode.LocalPath] = downloader;
            }

            try
            {
                // Called outside the locks; the callbacks turn each progress report and the
                // stream-ready signal into this manager's events for the episode.
                downloader.StartDownload(
                    token,
                    progress => DownloadProgress?.Invoke(this, new PodcastDownloadProgressEventArgs(episode, progress)),
                    () => StreamReady?.Invoke(this, new PodcastStreamReadyEventArgs(episode)));

                return Task.FromResult<PodcastDownloader?>(downloader);
            }
            catch (Exception ex)
            {
                // Clean up on failure so later attempts can retry
                try { lock (lockObj) lock (activeDownloads) { activeDownloads.Remove(episode.LocalPath); } } catch { }
                // Also drops the path's lock entry, so a retry starts with a clean registration.
                fileLocks.TryRemove(episode.LocalPath, out _);

                Trace.TraceError($"Error starting streaming download for {episode.Title}: {ex.GetErrorMessage()}");

                return Task.FromResult<PodcastDownloader?>(null);
            }
        }

		/// <summary>
		/// Builds cacheFolder/name.ext for an episode; throws ArgumentNullException when the
		/// episode or its feed is null.
		/// </summary>
		private static string BuildSafeLocalPath(PodcastEpisode episode)
		{
			if (episode == null || episode.Feed == null)
				throw new ArgumentNullException(nameof(episode));

			string baseFolder = episode.Feed.CacheFolder ?? string.Empty;

			// Try to use the feed cache folder if it is a valid long path, otherwise fallback to default music cache path inside appdata.
			try
			{
				// Invalid path characters are stripped and the folder created; an empty
				// CacheFolder skips this step and leaves a bare file name relative to the working
				// directory.
				if (!string.IsNullOrWhiteSpace(baseFolder))
				{
					baseFolder = string.Concat(baseFolder.Split(Path.GetInvalidPathChars()));
					Directory.CreateDirectory(baseFolder);
				}
			}
			catch
			{
				// Fallback when the folder can't be created: the per-user application data folder,
				// then the temp folder.
				try
				{
					var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
					baseFolder = Path.Combine(appData, "EliteG19s", "MusicCache");
					Directory.CreateDirectory(baseFolder);
				}
				catch
				{
					baseFolder = Path.GetTempPath(); // final fallback
				}
			}

			// Prepare filename: prefer episode title or URL segment
			var candidate = episode.Title ?? episode.Url?.Segments?.LastOrDefault();
			// When neither the title nor the URL segment gives a name, a random GUID is used.
			if (string.IsNullOrWhiteSpace(candidate))
				candidate = Guid.NewGuid().ToString();

			var invalidChars = Path.GetInvalidFileNameChars();
			// On Windows, the title "Ep 1: Intro" with a URL path ending in ".m4a" gives "Ep 1
			// Intro.m4a"; with no extension in the URL it gives "Ep 1 Intro.mp3".
			var safe = string.Concat(candidate.Split(invalidChars));
			// Avoid empty or leading dot names
			if (string.IsNullOrWhiteSpace(safe) || safe.Length > 200 || safe.StartsWith("."))
				safe = Guid.NewGuid().ToString();

			// The extension always comes from the URL path, never from the title.
			var extension = Path.GetExtension(episode.Url?.AbsolutePath);
			safe = safe + (string.IsNullOrEmpty(extension) ? ".mp3" : extension);

			return Path.Combine(baseFolder, safe);
		}

		/// <summary>
		/// Reads the itunes:duration extension; returns null when it is absent, empty or
		/// unparsable, or when reading it throws.
		/// </summary>
		private TimeSpan? ParseDuration(SyndicationItem item)
		{
			try
			{
				var durationExt = item.ElementExtensions
					.FirstOrDefault(e => e.OuterName == "duration" &&
										 e.OuterNamespace == "http://www.itunes.com/dtds/podcast-1.0.dtd");

				if (durationExt != null)
				{
					var value = durationExt.GetObject<string>();
					if (!string.IsNullOrWhiteSpace(value))
					{
						// Try TimeSpan.Parse (works for "HH:mm:ss" or "mm:ss")
						if (TimeSpan.TryParse(value, out var ts))
						{
							return ts;
						}

						// Try numeric seconds (iTunes allows pure seconds)
						if (long.TryParse(value, out var seconds))
						{
							return TimeSpan.FromSeconds(seconds);
						}

						// Try HH:mm:ss manually (fallback)
						var parts = value.Split(':');
						// Reached when TimeSpan.TryParse rejects out-of-range parts. "75:30" fails
						// there as 75 hours but gives 75 minutes 30 seconds here, that is 1:15:30;
						// "1:75:00" gives 2:15:00.
						if (parts.Length == 3 &&
							int.TryParse(parts[0], out int h) &&
							int.TryParse(parts[1], out int m) &&
							int.TryParse(parts[2], out int s))
						{
							return new TimeSpan(h, m, s);
						}
						else if (parts.Length == 2 &&
							int.TryParse(parts[0], out int mm) &&
							int.TryParse(parts[1], out int ss))
						{
							return new TimeSpan(0, mm, ss);
						}
					}
				}
			}
			catch(Exception e)
			{
                Trace.TraceInformation(e.ToString());
            }

            return null; // unknown
		}

		/// <summary>
		/// Rewrites the feed XML before DownloadFeed loads it: pubDate values in RFC 1123 form, no
		/// loose text directly inside items, and channel children sorted by name. Malformed XML
		/// makes XDocument.Parse throw to the caller.
		/// </summary>
		private string NormalizePublishDates(string xml)
		{
			// Remove leading junk (BOM or stray text before <?xml or <rss)
			int firstAngle = xml.IndexOf('<');
			if (firstAngle < 0) return xml; // no tags found - unlikely
			xml = xml.Substring(firstAngle); // skip junk before first <

			// Now normalize dates
			var doc = XDocument.Parse(xml);

			// === Normalize <pubDate> elements ===
			foreach (var pubDate in doc.Descendants("pubDate"))
			{
				string dateStr = pubDate.Value;

				// Parsing tries the current culture's default formats first, then the invariant
				// weekday formats, then the text after the first comma.
				bool parsed = DateTimeOffset.TryParse(dateStr, out DateTimeOffset date);
				if (!parsed)
					parsed = DateTimeOffset.TryParseExact(dateStr, alternativeDateTimeFormats,
						CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

				// If we failed, see if remove the weekday (in-case it was incorrect) and try again
				if (!parsed)
				{
					var commaIndex = dateStr.IndexOf(',');
					// For "Thursday, ..." the comma is at index 8, and the substring from index 10
					// drops the weekday and the space after it.
					if (commaIndex > 0 && commaIndex < dateStr.Length - 2)
					{
						var newDateStr = dateStr.Substring(commaIndex + 2);
						parsed = DateTimeOffset.TryParse(newDateStr, out date);
					}
					if (!parsed)
					{
						Trace.TraceError("Unable to parse xml feed date in format '" + dateStr + "'.");
						// An unparsable date is written as DateTimeOffset.MinValue rather than
						// kept, so every pubDate ends in a parsable form.
						date = DateTimeOffset.MinValue;
					}
				}

				// "R" writes the RFC 1123 pattern in UTC with a GMT suffix, so every value has one
				// shape.
				pubDate.Value = date.ToString("R", CultureInfo.InvariantCulture);
			}

			// === Remove whitespace text nodes inside <item> elements ===
			foreach (var item in doc.Descendants("item"))
			{
				// Copied to an array first, because removing nodes while enumerating Nodes() would
				// change the sequence being walked. Only text directly under an item is removed,
				// CDATA included since it derives from XText; text inside child elements stays.
				var nodes = item.Nodes().ToArray();
				foreach (var node in nodes)
				{
					if (node is XText) // Remove formatting whitespace
						node.Remove();
				}
			}

			// === Reorder <channel> children alphabetically ===
			var rss = doc.Element("rss");
			var channel = rss?.Element("channel");
			if (channel != null)
			{
				// The channel is rebuilt from its child elements only, so its attributes and any
				// text or comment nodes directly inside it are not carried over. OrderBy is
				// stable, so items keep their feed order among themselves.
				channel.Remove(); // Remove the whole channel from the tree
				rss.Add(new XElement("channel", channel.Elements().OrderBy(e => e.Name.LocalName)));
			}

			xml = doc.ToString();

			return xml;
		}

		/// <summary>
		/// Deletes the files of episodes last played more than one calendar month before today;
		/// episodes never played, whose LastPlayed is the default value, are kept. An episode
		/// played 40 days ago is deleted and one played 20 days ago is kept. A failed delete is
		/// logged and the loop goes on.
		/// </summary>
		internal void CleanupOldEpisodes(List<Podcast> podcasts)
		{
			// Cleanup old podcasts
			foreach (var podcast in podcasts)
			{
				if (podcast.Episodes != null)
				{
					foreach (var episode in podcast.Episodes.Where(e => { return e.LastPlayed != default(DateTime) && e.LastPlayed.AddMonths(1) < DateTime.Today; }))
					{
						try
						{
							if (!string.IsNullOrEmpty(episode.Path) && File.Exists(episode.Path))
							{
								File.Delete(episode.Path);
							}
						}
						catch { Trace.TraceWarning("Failed to delete old podcast: '%" + episode.Path + "'"); }
					}
				}
			}
		}

        /// <summary>
        /// disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state here - do NOT dispose the shared HttpClient (HttpHelper.Client)
                    foreach (var d in activeDownloads.Values)
                    {
                        // Disposes each downloader's own cancellation source.
                        d?.Dispose();
                    }
                    activeDownloads.Clear();

                    downloadMutex?.Dispose();
                    downloadMutex = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Returns chapters from inline Podlove XML when present, otherwise from a JSON chapters
        /// file named in the item, reusing existingEp's chapters instead of refetching. Returns an
        /// empty list when neither source gives anything. Errors are logged rather than thrown,
        /// except cancellation of the semaphore wait.
        /// </summary>
        private async Task<List<CachedChapter>> ExtractChaptersAsync(SyndicationItem item, PodcastEpisode existingEp, CancellationToken token, SemaphoreSlim semaphore)
        {
            var chapters = new List<CachedChapter>();

            // Try to extract XML chapters first ("simple-chapters" format)
            try
            {
                foreach (var ext in item.ElementExtensions)
                {
                    if (ext.OuterName == "chapters" && ext.OuterNamespace == "http://podlove.org/simple-chapters")
                    {
                        // An element whose type mentions json only points to a file, so it is left
                        // for the JSON step below.
                        string type = ext.GetObject<XElement>().Attribute("type")?.Value;

                        if (string.IsNullOrEmpty(type) || !type.Contains("json"))
                        {
                            using (XmlReader r = ext.GetReader())
                            {
                                XDocument xmlDoc = XDocument.Load(r);
                                if (xmlDoc.Root != null)
                                {
                                    foreach (var child in xmlDoc.Root.Elements())
                                    {
                                        if (child.Name.LocalName == "chapter")
                                        {
                                            var startStr = child.Attribute("start")?.Value;
                                            var title = child.Attribute("title")?.Value;
                                            var href = child.Attribute("href")?.Value;
                                            var image = child.Attribute("image")?.Value;

                                            // Start values go through TimeSpan.TryParse, so
                                            // "00:01:30.500" gives 90,500 ms; chapters with a
                                            // missing or unparsable start are skipped.
                                            if (!string.IsNullOrEmpty(startStr) && TimeSpan.TryParse(startStr, out TimeSpan ts))
                                            {
                                                chapters.Add(new CachedChapter
                                                {
                                                    Title = title,
                                                    StartMilliseconds = (long)ts.TotalMilliseconds,
                                                    Url = href,
                                                    ImageUrl = image
                                                });
                                            }
                                        }
                                    }
                                    // Moves on to later extensions, so chapters from several XML
                                    // blocks collect into one list.
                                    continue; 
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error extracting XML chapters for " + item.Title?.Text + ": " + ex.Message);
            }


            // Inline chapters win, and no URL lookup or download happens.
            if (chapters.Count > 0) 
            {
                return chapters;
            }
            string jsonUrl = null;

            try
            {
                // The first qualifying chapters element in extension order supplies the URL,
                // whichever of the two namespaces it uses.
                foreach (var ext in item.ElementExtensions)
                {
                    // Prefer Podcast Index namespace
                    if (ext.OuterName == "chapters" && ext.OuterNamespace == "https://podcastindex.org/namespace/1.0")
                    {
                        var element = ext.GetObject<XElement>();
                        var type = element.Attribute("type")?.Value;

                        // Podcast Index elements count only when their type contains json, and the
                        // URL comes from url, whereas Podlove elements use href.
                        if (!(type?.Contains("json") == true))
                            continue;

                        jsonUrl = element.Attribute("url")?.Value;
                        break;
                    }
                    // Fallback to Podlove namespace
                    if (ext.OuterName == "chapters" && ext.OuterNamespace == "http://podlove.org/simple-chapters")
                    {
                        var element = ext.GetObject<XElement>();
                        var type = element.Attribute("type")?.Value;

                        if (type?.Contains("json") == true)
                        {
                            jsonUrl = element.Attribute("href")?.Value;
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Trace.TraceInformation(e.ToString());
            }

            // Only fetch if no chapters are cached - otherwise preserve existing data
            if (!string.IsNullOrEmpty(jsonUrl) )
            {
                // Cached chapters from the previous fetch are reused whenever a JSON URL is
                // present.
                if (existingEp != null && existingEp.Chapters != null && existingEp.Chapters.Count > 0)
                {
                    // Preserve existing chapters - don't overwrite with empty list
                    return existingEp.Chapters;
                }

                // Waits outside the try, so a cancelled wait, which holds no slot, never reaches
                // Release.
                await semaphore.WaitAsync(token);

                try
                {
                    string json = await HttpHelper.Client.GetStringAsync(jsonUrl).ConfigureAwait(false);
                var jsonObj = JObject.Parse(json);

                // Only a top-level chapters array is read; any other shape gives no chapters.
                if (jsonObj["chapters"] is JArray chapterArray)
                {
                    foreach (var ch in chapterArray)
                    {
                        var title = ch["title"]?.ToString();
                        // startTime is in seconds, and a missing value counts as 0; 90.5 becomes
                        // 90,500 ms.
                        var startTime = ch["startTime"]?.ToObject<double>() ?? 0;
                        var url = ch["url"]?.ToString();
                        // The image comes from img, or from image when img is missing.
                        var imageUrl = ch["img"]?.ToString() ?? ch["image"]?.ToString();

                        chapters.Add(new CachedChapter
                        {
                            Title = title,
                            StartMilliseconds = (long)(startTime * 1000),
                            Url = url,
                            ImageUrl = imageUrl
                        });
                    }
                }
                }
                catch (Exception ex)
                {
                    // Chapters added before a failure are kept and returned.
                    Trace.TraceWarning("Error downloading/parsing JSON chapters for " + item.Title?.Text + ": " + ex.Message);
                }
                finally
                {
                    // Always frees the slot for the other episodes' fetches.
                    semaphore.Release();
                }
            }

            return chapters;
        }
    }
}
