/*
 * Plays audio through one track player at a time, fed from three kinds of source: a queue of local
 * music files built from selected folders or an m3u playlist, podcast episodes played from disk or
 * while they download, and audiobooks made of one or more files that may carry chapters. Audiobook
 * titles and authors are resolved from file tags, then folder names, then an Open Library search;
 * results are cached per source id for 30 days and saved through the screen manager's memory
 * manager. The trackPlayer, the musicFiles queue and its current node are guarded by _lock, while
 * the audiobook dictionaries use _audiobookStateLock. Whether currentAudiobookId or
 * podcastManager.CurrentEpisode is set decides how next, previous, shuffle and position saving
 * behave. Positions are saved by a 30-second timer and on pause, stop and dispose. The nested
 * MusicAudioProvider passes on-screen controls such as next, skip and shuffle back into the
 * player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EliteG19s.Animations;
using EliteG19s.Utilities;
using Newtonsoft.Json;

namespace EliteG19s.Music
{
    /// <summary>
    /// Singleton instance of a music player
    /// </summary>
    public class MusicPlayer : IDisposable
    {
        /// <summary>
        /// Represents details of a music folder, useful for remembering what music was playing previously
        /// </summary>
        private Dictionary<string, MusicFolder> musicFolders = [];
        /// <summary>
        /// Last file and position for each audiobook id, matched without regard to case; entries
        /// are written by SaveAudiobookPlaybackState, and LoadCachedInfo replaces the whole
        /// dictionary at startup.
        /// </summary>
        private Dictionary<string, AudiobookPlaybackState> audiobookPlaybackStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written next to audiobookResolvedMetadata with the same id, holding only the resolved
        /// Title of each entry.
        /// </summary>
        private Dictionary<string, string> audiobookDisplayTitles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In-memory result of metadata resolution per source id; an entry with a non-blank Title
        /// makes later calls return at once, with no tag reads or network lookups.
        /// </summary>
        private Dictionary<string, AudiobookResolvedMetadata> audiobookResolvedMetadata = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache records loaded from the memory manager and rewritten by PersistResolvedMetadata;
        /// an entry counts as fresh for AudiobookMetadataCacheLifetime after its LastRefreshedUtc.
        /// </summary>
        private Dictionary<string, CachedAudiobookMetadata> audiobookMetadataCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guarded by _lock rather than _audiobookStateLock. GetAudiobooks replaces the whole map
        /// on each scan, and PlayAudiobook overwrites one entry with a copy whose file list holds
        /// only existing files, so that TryNavigateToAdjacentAudiobookFile indexes the same list
        /// that playback used.
        /// </summary>
        private Dictionary<string, AudiobookSource> audiobookSourcesById = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matched as lowercase substrings against the normalized author rather than as whole
        /// words; any hit makes IsLowConfidenceAuthor return true.
        /// </summary>
        private static readonly string[] AuthorNoiseTokens =
        [
            "albumwrap",
            "audiobook",
            "audio book",
            "chapter",
            "complete",
            "full",
            "entire",
            "narrated",
            "narrator",
            "track",
            "part",
            "disc",
            "blah"
        ];

        /// <summary>
        /// Used by IsLowConfidenceTitle, where a hit counts only if the title also has four or
        /// fewer letter runs, so a long title that merely contains one of these words is still
        /// trusted.
        /// </summary>
        private static readonly string[] TitleNoiseTokens =
        [
            "chapter",
            "prologue",
            "epilogue",
            "interlude",
            "track",
            "part",
            "disc"
        ];

        /// <summary>
        /// Read by IsFresh: a cache record refreshed within the last 30 days is merged as-is, and
        /// an older one lets the lookup run again when the local metadata is weak.
        /// </summary>
        private static readonly TimeSpan AudiobookMetadataCacheLifetime = TimeSpan.FromDays(30);
        /// <summary>
        /// Subtracted from an audiobook's position when it is stored, so resuming replays the last
        /// half-minute; a stored position of 45,000 ms is saved as 15,000 ms.
        /// </summary>
        private static readonly TimeSpan AudiobookResumeRewind = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Placeholder author that IsLowConfidenceAuthor always rejects; PersistResolvedMetadata
        /// and BuildAuthorSortKey map weak authors to it, so unresolved books end up in a single
        /// group.
        /// </summary>
        private const string UnknownAuthor = "Unknown Author";
        /// <summary>
        /// Caps how many existing audiobook files are opened with TagLib for each title or author
        /// resolution, which bounds disk reads for books with many tracks.
        /// </summary>
        private const int MetadataSampleFileCount = 8;
        /// <summary>
        /// Guards trackPlayer, musicFiles, current, audiobookSourcesById and playbackSessionId;
        /// Monitor locks are re-entrant, so nested calls such as CurrentPath inside a locked block
        /// do not deadlock on the same thread.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Kept apart from _lock so that metadata and resume-state access does not wait on playback
        /// work; no shown code holds both locks at once.
        /// </summary>
        private readonly object _audiobookStateLock = new();

        /// <summary>
        /// Music queue in play order; AddAllFiles and ParseAndPlayPlaylist rebuild it, and it is
        /// cleared whenever an audiobook, podcast episode, stream or downloaded URL starts.
        /// </summary>
        private readonly LinkedList<string> musicFiles = [];
        /// <summary>
        /// Node of the queue entry playing now, or null; PlayNext, PlayPrevious and the provider's
        /// cross-track Skip move it, and AddAllFiles re-points it after a reorder.
        /// </summary>
        LinkedListNode<string> current;
        /// <summary>
        /// Created in the constructor with a back-reference to this player; it is handed to
        /// ScreenManager.SetAudioProvider each time playback starts so the display follows this
        /// source.
        /// </summary>
        private readonly MusicAudioProvider audioProvider;
        private List<Podcast> podcasts = [];
        /// <summary>
        /// The one active track player; it is swapped under _lock by both LoadTrack overloads and
        /// set to null by Stop and Dispose, and readers copy it under the lock before using it.
        /// </summary>
        private MediaFoundationTrackPlayer trackPlayer;
        /// <summary>
        /// Cancelled and replaced, not reset, because a CancellationTokenSource cannot be reused
        /// after Cancel; Stop, PlayNext and new URL or episode playback each do this to abort
        /// pending MP3 downloads.
        /// </summary>
        private CancellationTokenSource downloadCanceler = new();
        /// <summary>
        /// Token passed to podcast streaming downloads; Play(episode) replaces it only when it is
        /// null or already cancelled, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource podcastDownloadCanceler = new();
        /// <summary>
        /// Incremented each time either LoadTrack overload installs a new player, so
        /// ResumeAfterGameEvent can tell a new track from repeated resumes of the same one.
        /// </summary>
        private int playbackSessionId;
        /// <summary>
        /// Starts at -1, which differs from any session id set by LoadTrack, so the first
        /// game-event resume of a track always rewinds.
        /// </summary>
        private int lastGameEventRewindPlaybackSessionId = -1;
        private DateTime lastGameEventRewindUtc = DateTime.MinValue;
        /// <summary>
        /// Rewinds after game events on the same session are applied at most once every five
        /// seconds.
        /// </summary>
        private static readonly TimeSpan GameEventResumeRewindDebounce = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The chapter handler attached to the current player, kept so LoadTrack can detach it from
        /// the outgoing player after the swap.
        /// </summary>
        private EventHandler<ChapterChangedEventArgs> playerChapterHandler;
        private readonly PodcastManager podcastManager;
        /// <summary>
        /// Set to DataFolder/MusicCache in the constructor; the podcast manager works in it, and
        /// DownloadMp3 stores files in its "mp3" subfolder.
        /// </summary>
        private readonly string musicCacheFolder;
        private readonly AudiobookScanner audiobookScanner = new();

        /// <summary>
        /// Gets a value indicating whether shuffle is active.
        /// </summary>
        public bool IsShuffle
        {
            // The provider reports false while an audiobook is active, so this getter does too;
            // AddAllFiles reads it to choose random or sorted order.
            get { return audioProvider.IsShuffle; }
            set
            {
                // While an audiobook is loaded the request is ignored, and any shuffle left on is
                // switched off so the book's files keep their order.
                if (!string.IsNullOrWhiteSpace(currentAudiobookId))
                {
                    if (audioProvider.IsShuffle)
                    {
                        audioProvider.IsShuffle = false;
                    }

                    return;
                }

                audioProvider.IsShuffle = value;
                // Re-sorts the existing queue in the new order; a copy is passed because
                // AddAllFiles clears musicFiles before refilling it.
                AddAllFiles([.. musicFiles]);
            }
        }

        /// <summary>
        /// Index into the active audiobook's PlayableFiles, or -1 outside audiobook mode; when it
        /// is negative during navigation, it is rebuilt from the playing file's path.
        /// </summary>
        int currentAudiobookFileIndex = -1;

        /// <summary>
        /// Event that is raised when the play state changes.
        /// </summary>
        public event EventHandler<PlayStateChangedEventArgs> PlayStateChanged;

        /// <summary>
        /// Maps subfolder names, plus "." for the default folder's own top-level files, to a
        /// selected flag; ProcessDir treats a name that is missing as selected, while IsSelected
        /// reports it as not selected.
        /// </summary>
        private readonly Dictionary<string, bool> selectedFolder = [];

        /// <summary>
        /// Compared without regard to case against Path.GetExtension, which includes the leading
        /// dot.
        /// </summary>
        private readonly string[] knownExtensions = [
            ".mp3", ".flac", ".wav", ".mpa", ".mp2", ".ogg", ".m4a", ".m4b"
        ];

        /// <summary>
        /// Screen manager
        /// </summary>
        public ScreenManager ScreenManager { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MusicPlayer"/> class.
        /// </summary>
        /// <param name="screenManager"></param>
        public MusicPlayer(ScreenManager screenManager)
        {
            // The podcast manager and audio provider must exist before LoadCachedInfo runs, since
            // it calls CleanupOldEpisodes on the manager; the timer is created last and first
            // fires 30 seconds later, then every 30 seconds on a thread-pool thread.
            ScreenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));
            musicCacheFolder = Path.Combine(screenManager.Options.DataFolder, "MusicCache");
            podcastManager = new PodcastManager(musicCacheFolder, screenManager.Options, screenManager.MemoryManager);
            audioProvider = new MusicAudioProvider(this);
            LoadCachedInfo();
            autoSaveTimer = new System.Threading.Timer(s => StoreCurrentPosition(), null, 30000, 30000);
        }

        /// <summary>
        /// Gets the path to the current song.
        /// </summary>
        public string CurrentPath
        {
            // The path, time, duration and playing flag below are all read under _lock and return
            // null (or false) when no player is loaded.
            get { lock (_lock) { return trackPlayer?.Path; } }
        }

        /// <summary>
        /// Gets the current time position within the track.
        /// </summary>
        public TimeSpan? CurrentTime
        {
            get { lock (_lock) { return trackPlayer?.CurrentTime; } }
        }

        /// <summary>
        /// Gets the total duration of the current track.
        /// </summary>
        public TimeSpan? CurrentDuration
        {
            get { lock (_lock) { return trackPlayer?.CurrentDuration; } }
        }

        /// <summary>
        /// Gets a value indicating whether the current track is playing.
        /// </summary>
        public bool IsPlaying
        {
            get { lock (_lock) { return trackPlayer?.IsPlaying ?? false; } }
        }

        /// <summary>
        /// Gets the path to the audiobook cache folder.
        /// </summary>
        public string AudiobookFolder
        {
            // Read from options on every access, so a changed setting takes effect on the next
            // scan.
            get { return ScreenManager.Options.Music.AudiobookFolder; }
        }

        /// <summary>
        /// Marks the root entry selected without touching the other flags, then rebuilds the queue;
        /// it loads files only and does not start playback.
        /// </summary>
        private void LoadFromMusicFolder()
        {
            string mainFolder = ScreenManager.Options.Music.DefaultFolder;
            selectedFolder["."] = true;
            RefreshFiles(mainFolder);
        }

        /// <summary>
        /// Plays music from the default music folder.
        /// </summary>
        internal void PlayFromMusicFolder(Display display)
        {
            try
            {
                LoadFromMusicFolder();

                string mainFolder = ScreenManager.Options.Music.DefaultFolder;
                // musicFolders is keyed by the exact folder path as stored, and the saved position
                // is in milliseconds as written by StoreCurrentPosition.
                if (musicFolders.TryGetValue(mainFolder, out MusicFolder folder) && !string.IsNullOrEmpty(folder?.CurrentlyPlaying))
                {
                    string song = folder.CurrentlyPlaying;
                    if (!string.IsNullOrEmpty(song) && File.Exists(song))
                    {
                        long position = folder.CurrentlyPlayingPosition ?? 0L;
                        // Playback runs without being awaited, so the visualizer switch below does
                        // not wait for the file to load.
                        Play(song, position).FireAndForget();
                        ShowAudioVisualizer(display);
                        return;
                    }
                }

                // Play the next song as the CurrentlyPlaying is not set, or returns file not found.
                PlayNext();
                // PlayNext without a current node starts from the first queued file; with an empty
                // queue nothing plays, but the visualizer may still be shown.
                ShowAudioVisualizer(display);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error playing from music folder: " + ex.GetErrorMessage());
            }
        }

        internal void ShowAudioVisualizer(Display display)
        {
            // Switches screens only when the option is on, no visualization screen is already
            // active, and a display is given.
            if (!ScreenManager.Options.Music.AutoShowVisualization) return;

            var screens = ScreenManager.FindScreens<IAudioVisualizationScreen>();
            if (screens.Any(s => s.IsActive)) return;

            if (display != null)
            {
                ScreenManager.SwitchScreen(display, "AudioVisualization");
            }
        }

        /// <summary>
        /// Select or de-select specified folder in music options.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="isSelected"></param>
        public void SelectFolder(string folderName, bool isSelected)
        {
            try
            {
                // Changing a selection rebuilds the queue at once but does not start, stop or skip
                // playback.
                selectedFolder[folderName] = isSelected;

                string mainFolder = ScreenManager.Options.Music.DefaultFolder;
                RefreshFiles(mainFolder);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error playing from music folder: " + ex.GetErrorMessage());
            }
        }

        /// <summary>
        /// Gets a list of music folders in the default music folder
        /// </summary>
        public IEnumerable<string> GetFolders()
        {
            // Returns bare folder names, which are the same keys used in selectedFolder; a missing
            // default folder or an enumeration error yields an empty list, not an exception.
            string mainFolder = ScreenManager.Options.Music.DefaultFolder;
            try
            {
                if (!Directory.Exists(mainFolder))
                    return [];

                // Sorting the full paths orders by name, because every entry shares the same
                // parent.
                return Directory.GetDirectories(mainFolder)
                    .Select(x => x)
                    .OrderBy(x => x)
                    .Select(x => Path.GetFileName(x));
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.TraceWarning($"Access denied while enumerating folders in {mainFolder}: {e.Message}");
                return [];
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error enumerating folders in {mainFolder}: {ex.Message}");
                return [];
            }
        }

        /// <summary>
        /// Select all music folders in music options
        /// </summary>
        public void SelectAll()
        {
            // Adds every current subfolder as selected but leaves the root "." flag as it was;
            // folders removed from disk keep their old entries.
            foreach (var folder in GetFolders())
            {
                selectedFolder[folder] = true;
            }
            string mainFolder = ScreenManager.Options.Music.DefaultFolder;
            RefreshFiles(mainFolder);
        }

        /// <summary>
        /// Deselect all music folders in music options
        /// </summary>
        public void SelectNone()
        {
            // "." is added back as false so the root-level files stay deselected.
            selectedFolder.Clear();
            selectedFolder["."] = false;
            string mainFolder = ScreenManager.Options.Music.DefaultFolder;
            RefreshFiles(mainFolder);
        }

        /// <summary>
        /// Gets the available root-level audiobook sources.
        /// </summary>
        public IReadOnlyList<AudiobookSource> GetAudiobooks()
        {
            // Rescans the folder on every call, which is needed before any per-id lookups because
            // this refreshes audiobookSourcesById; with no folder configured it returns an empty
            // list and leaves the map unchanged.
            var folder = AudiobookFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return [];
            }

            var sources = audiobookScanner.Scan(folder);
            lock (_lock)
            {
                audiobookSourcesById = sources.ToDictionary(source => source.Id, source => source, StringComparer.OrdinalIgnoreCase);
            }

            return sources;
        }

        /// <summary>
        /// Returns the stored position in milliseconds, already reduced by the resume rewind when
        /// it was saved, or 0 for a blank path or an id with no state.
        /// </summary>
        public long GetAudiobookPosition(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0;
            }

            lock (_audiobookStateLock)
            {
                return audiobookPlaybackStates.TryGetValue(path, out var state) ? state.Position : 0;
            }
        }

        /// <summary>
        /// Resolves each book's metadata one after another, which can mean a network lookup per
        /// book on first use, and then reads only the in-memory results. Groups are keyed by
        /// normalized display name and ordered by the smallest sort key among their members; for
        /// example, "Ann Lee" sorts under "Lee, Ann", and all unresolved books fall into one
        /// "Unknown Author" group.
        /// </summary>
        public async Task<IReadOnlyList<IGrouping<string, AudiobookSource>>> GetAudiobooksGroupedByAuthorAsync(CancellationToken cancellationToken)
        {
            var audiobooks = GetAudiobooks();
            if (audiobooks.Count == 0)
            {
                return [];
            }

            foreach (var audiobook in audiobooks)
            {
                await GetAudiobookResolvedMetadataAsync(audiobook, cancellationToken).ConfigureAwait(false);
            }

            return audiobooks
                .GroupBy(source => NormalizeAuthorDisplayName(GetCachedResolvedMetadata(source).AuthorDisplayName))
                .OrderBy(group => group.Min(source => GetCachedResolvedMetadata(source).AuthorSortKey), StringComparer.OrdinalIgnoreCase)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Thin wrapper over the shared resolution path; the result is cached, so repeated calls
        /// for the same id cost nothing after the first.
        /// </summary>
        public async Task<string> GetAudiobookDisplayTitleAsync(AudiobookSource source, CancellationToken cancellationToken)
        {
            var metadata = await GetAudiobookResolvedMetadataAsync(source, cancellationToken).ConfigureAwait(false);
            return metadata.Title;
        }

        public async Task<string> GetAudiobookAuthorAsync(AudiobookSource source, CancellationToken cancellationToken)
        {
            var metadata = await GetAudiobookResolvedMetadataAsync(source, cancellationToken).ConfigureAwait(false);
            return metadata.AuthorDisplayName;
        }

        /// <summary>
        /// Synchronous and offline: it uses an already-resolved title when there is one, and
        /// otherwise builds the title from local tags and names without storing it.
        /// </summary>
        public string GetAudiobookDisplayTitle(AudiobookSource source)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.Id))
            {
                return string.Empty;
            }

            lock (_audiobookStateLock)
            {
                if (audiobookResolvedMetadata.TryGetValue(source.Id, out var resolved) &&
                    !string.IsNullOrWhiteSpace(resolved?.Title))
                {
                    return resolved.Title;
                }
            }

            return BuildLocalResolvedMetadata(source).Title;
        }

        /// <summary>
        /// Resolution order: an in-memory result with a title is returned as is; otherwise local
        /// metadata is built and merged with a fresh cache record, or an Open Library lookup is
        /// made when the local author or title is weak, or the local result is persisted as it
        /// stands. The final value is stored in memory, so each id is resolved once per run.
        /// </summary>
        private async Task<AudiobookResolvedMetadata> GetAudiobookResolvedMetadataAsync(AudiobookSource source, CancellationToken cancellationToken)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.Id))
            {
                // A null source or blank id gets an empty title and the placeholder author, so
                // callers can group or display it without null checks.
                return new AudiobookResolvedMetadata
                {
                    Title = string.Empty,
                    AuthorDisplayName = UnknownAuthor,
                    AuthorSortKey = UnknownAuthor
                };
            }

            CachedAudiobookMetadata cachedMetadata = null;
            lock (_audiobookStateLock)
            {
                if (audiobookResolvedMetadata.TryGetValue(source.Id, out var existingResolved) &&
                    !string.IsNullOrWhiteSpace(existingResolved?.Title))
                {
                    return existingResolved;
                }

                // Only the cache lookup happens under the lock; the work below runs outside it and
                // can overlap with another call for the same id, in which case the last writer
                // wins.
                audiobookMetadataCache.TryGetValue(source.Id, out cachedMetadata);
            }

            // Built even when a fresh cache record exists, because MergeResolvedMetadata prefers
            // the local value whenever the cached one is weak.
            AudiobookResolvedMetadata localMetadata = BuildLocalResolvedMetadata(source);
            AudiobookResolvedMetadata finalMetadata = localMetadata;

            if (IsFresh(cachedMetadata))
            {
                finalMetadata = MergeResolvedMetadata(localMetadata, cachedMetadata);
            }
            else if (ShouldEnrich(localMetadata))
            {
                // Returns a record even when the search fails or finds nothing good enough, since
                // TryFetchAndCacheAudiobookMetadataAsync falls back to persisting the local
                // metadata.
                var fetchedMetadata = await TryFetchAndCacheAudiobookMetadataAsync(source, localMetadata, cancellationToken).ConfigureAwait(false);
                if (fetchedMetadata != null)
                {
                    finalMetadata = MergeResolvedMetadata(localMetadata, fetchedMetadata);
                }
            }
            else
            {
                // Confident local metadata still gets a cache record, marked as not looked up, so
                // later runs find it fresh and skip the lookup decision.
                PersistResolvedMetadata(
                    source,
                    localMetadata,
                    AudiobookMetadataSource.Local,
                    lookupAttempted: false,
                    matchedQuery: null);
            }

            lock (_audiobookStateLock)
            {
                // Both maps are written together under one lock so readers never see a title
                // without its resolved entry.
                audiobookResolvedMetadata[source.Id] = finalMetadata;
                audiobookDisplayTitles[source.Id] = finalMetadata.Title;
            }

            return finalMetadata;
        }

        /// <summary>
        /// Used while grouping, after the async pass has filled audiobookResolvedMetadata; when an
        /// entry is missing, it falls back to rebuilding from local tags instead of going to the
        /// network.
        /// </summary>
        private AudiobookResolvedMetadata GetCachedResolvedMetadata(AudiobookSource source)
        {
            lock (_audiobookStateLock)
            {
                if (source != null &&
                    audiobookResolvedMetadata.TryGetValue(source.Id, out var resolved) &&
                    resolved != null)
                {
                    return resolved;
                }
            }

            return BuildLocalResolvedMetadata(source);
        }

        /// <summary>
        /// Combines ResolveLocalTitle and ResolveLocalAuthor and derives the sort key from the
        /// chosen author, so an author of "Unknown Author" also sorts as "Unknown Author".
        /// </summary>
        private AudiobookResolvedMetadata BuildLocalResolvedMetadata(AudiobookSource source)
        {
            string title = ResolveLocalTitle(source);
            string authorDisplayName = ResolveLocalAuthor(source);

            return new AudiobookResolvedMetadata
            {
                Title = title,
                AuthorDisplayName = authorDisplayName,
                AuthorSortKey = BuildAuthorSortKey(authorDisplayName)
            };
        }

        /// <summary>
        /// Order of preference: the playing track's own metadata title when this source is the
        /// active audiobook; then a vote over album tags (plus title tags for single-file books)
        /// from up to eight files; then the book folder's name or the first file's name.
        /// </summary>
        private string ResolveLocalTitle(AudiobookSource source)
        {
            try
            {
                lock (_lock)
                {
                    if (currentAudiobookId != null &&
                        source != null &&
                        currentAudiobookId.Equals(source.Id, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(trackPlayer?.Metadata?.Title))
                    {
                        // The loaded player's metadata already reflects the file on air, so no tag
                        // files need to be opened.
                        return trackPlayer.Metadata.Title;
                    }
                }

                if (source == null)
                {
                    return string.Empty;
                }

                var filePaths = GetMetadataSampleFiles(source, MetadataSampleFileCount);
                var candidates = new List<string>();
                foreach (var filePath in filePaths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)))
                {
                    // Each file is opened and disposed in turn; an exception from any one of them
                    // abandons the whole vote and drops to the name fallback below.
                    using var tagFile = TagLib.File.Create(filePath);
                    var albumTitle = FirstNonEmpty(tagFile.Tag.Album);
                    if (!string.IsNullOrWhiteSpace(albumTitle))
                    {
                        candidates.Add(NormalizeTitleDisplayName(albumTitle));
                    }

                    // In a single-file book the file's own title tag names the book, while in a
                    // folder each file's title is usually a chapter, so titles are collected only
                    // for single files.
                    if (source.SourceType == AudiobookSourceType.SingleFile)
                    {
                        var metadataTitle = FirstNonEmpty(tagFile.Tag.Title);
                        if (!string.IsNullOrWhiteSpace(metadataTitle))
                        {
                            candidates.Add(NormalizeTitleDisplayName(metadataTitle));
                        }
                    }
                }

                // Example: the candidates "Dark Harbor", "Dark Harbor" and "Chapter 1" give "Dark
                // Harbor", because "Chapter 1" is a noise word with one letter run and so ranks
                // below the confident entry.
                var selectedTitle = SelectBestMetadataCandidate(candidates, IsLowConfidenceTitle);
                if (!string.IsNullOrWhiteSpace(selectedTitle))
                {
                    return selectedTitle;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }

            // Fallback: derive title from root folder naming
            if (source?.SourceType == AudiobookSourceType.Folder) 
                return Path.GetFileName(source.RootPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A single-file book falls back to its first file's name without extension; a null
            // source yields an empty string.
            return Path.GetFileNameWithoutExtension(source?.PlayableFiles?.FirstOrDefault() ?? source?.RootPath ?? string.Empty);
        }

        /// <summary>
        /// Tag preference per file is the first album artist, then the first performer, then the
        /// joined forms; weak names are dropped before the vote, then folder names are tried, and
        /// "Unknown Author" is the last resort.
        /// </summary>
        private string ResolveLocalAuthor(AudiobookSource source)
        {
            try
            {
                var filePaths = GetMetadataSampleFiles(source, MetadataSampleFileCount);
                var candidates = new List<string>();
                foreach (var filePath in filePaths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)))
                {
                    using var tagFile = TagLib.File.Create(filePath);
                    var rawAuthor = FirstNonEmpty(
                        tagFile.Tag.AlbumArtists?.FirstOrDefault(),
                        tagFile.Tag.Performers?.FirstOrDefault(),
                        tagFile.Tag.JoinedAlbumArtists,
                        tagFile.Tag.JoinedPerformers);
                    if (string.IsNullOrWhiteSpace(rawAuthor))
                    {
                        continue;
                    }

                    // Normalizing before the vote makes "j k smith" and "J.K. Smith" count as one
                    // candidate.
                    var normalizedAuthor = NormalizeAuthorDisplayName(rawAuthor);
                    if (!IsLowConfidenceAuthor(normalizedAuthor))
                    {
                        candidates.Add(normalizedAuthor);
                    }
                }

                // Candidates here already passed the confidence check, so the vote is decided by
                // frequency and then length.
                var selectedAuthor = SelectBestMetadataCandidate(candidates, IsLowConfidenceAuthor);
                if (!string.IsNullOrWhiteSpace(selectedAuthor))
                {
                    return selectedAuthor;
                }
            }
            catch ( Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }

            // Reached when tags are missing, unreadable or all weak.
            var inferredAuthor = TryInferAuthorFromFolders(source);
            if (!string.IsNullOrWhiteSpace(inferredAuthor))
            {
                return NormalizeAuthorDisplayName(inferredAuthor);
            }

            return UnknownAuthor;
        }

        /// <summary>
        /// Looks at the parent and grandparent of the book's directory, then, for folder books, the
        /// book folder's own name; for a single file the directory is the file's folder, so only
        /// the folders above it are checked. Each name is tried first as a whole author name and
        /// then for a packed-initials pattern, and the first hit wins.
        /// </summary>
        private string TryInferAuthorFromFolders(AudiobookSource source)
        {
            if (source == null)
            {
                return null;
            }

            var rootDirectory = source.SourceType == AudiobookSourceType.Folder
                ? source.RootPath
                : Path.GetDirectoryName(source.RootPath);

            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                return null;
            }

            var candidateSegments = new List<string>();
            // GetParent returns null at a drive root, and the null-conditional checks below then
            // skip those segments.
            var parent = Directory.GetParent(rootDirectory);
            if (!string.IsNullOrWhiteSpace(parent?.Name))
            {
                candidateSegments.Add(parent.Name);
            }

            if (!string.IsNullOrWhiteSpace(parent?.Parent?.Name))
            {
                candidateSegments.Add(parent.Parent.Name);
            }

            if (source.SourceType == AudiobookSourceType.Folder)
            {
                var titleFolderName = Path.GetFileName(rootDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(titleFolderName))
                {
                    candidateSegments.Add(titleFolderName);
                }
            }

            // Example: for Library/Ann Lee/Dark Harbor/, the parent "Ann Lee" has two words and is
            // returned before the book folder name is tried.
            foreach (var segment in candidateSegments)
            {
                if (LooksLikeAuthorFolder(segment))
                {
                    return NormalizeAuthorDisplayName(segment);
                }

                var inferred = TryExtractAuthorFromCompositeName(segment);
                if (!string.IsNullOrWhiteSpace(inferred))
                {
                    return inferred;
                }
            }

            return null;
        }

        /// <summary>
        /// A name counts as an author folder when it is not weak and either contains a comma, as in
        /// "Lee, Ann", or has two to five space-separated parts after normalization.
        /// </summary>
        private static bool LooksLikeAuthorFolder(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            var normalized = NormalizeAuthorDisplayName(folderName);
            if (IsLowConfidenceAuthor(normalized))
            {
                return false;
            }

            if (normalized.Contains(",", StringComparison.Ordinal))
            {
                return true;
            }

            var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length is >= 2 and <= 5;
        }

        /// <summary>
        /// Turns separators . _ - into spaces and looks for a word made of two or more capitals
        /// followed by a capitalized word. Example: "JKSmith" matches as "JK" plus "Smith" after
        /// backtracking and becomes "J.K. Smith", which is returned if it passes the confidence
        /// check.
        /// </summary>
        internal static string TryExtractAuthorFromCompositeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = Regex.Replace(value, @"[._-]+", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

            var match = Regex.Match(normalized, @"\b([A-Z]{2,})([A-Z][a-z]+)\b");
            if (match.Success)
            {
                // Joining the capitals with dots and adding one more dot produces initials in the
                // same form NormalizeAuthorDisplayName gives.
                var author = $"{string.Join(".", match.Groups[1].Value.ToCharArray())}. {match.Groups[2].Value}";
                var normalizedAuthor = NormalizeAuthorDisplayName(author);
                if (!IsLowConfidenceAuthor(normalizedAuthor))
                {
                    return normalizedAuthor;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs each query in order, skips responses with a failing status or no docs, and scores
        /// every returned document against the local metadata; only a best score of at least 60
        /// replaces the local values. Every path ends in PersistResolvedMetadata, so a fresh cache
        /// record is written whether the lookup succeeds or not.
        /// </summary>
        private async Task<CachedAudiobookMetadata> TryFetchAndCacheAudiobookMetadataAsync(
            AudiobookSource source,
            AudiobookResolvedMetadata localMetadata,
            CancellationToken cancellationToken)
        {
            // No queries are built only when the title and the source's root name are both blank.
            var lookupQueries = BuildLookupQueries(source, localMetadata).ToList();
            if (lookupQueries.Count == 0)
            {
                return PersistResolvedMetadata(source, localMetadata, AudiobookMetadataSource.Local, lookupAttempted: false, matchedQuery: null);
            }

            try
            {
                OpenLibraryWorkDocument bestDocument = null;
                var bestScore = int.MinValue;
                string bestQuery = null;

                foreach (var lookup in lookupQueries)
                {
                    // Uses the shared HttpClient and buffers each whole response before parsing,
                    // since results are capped at ten documents per query.
                    using var response = await HttpHelper.Client.GetAsync(lookup.Url, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var searchResponse = JsonConvert.DeserializeObject<OpenLibrarySearchResponse>(responseJson);
                    if (searchResponse?.Docs == null)
                    {
                        continue;
                    }

                    foreach (var document in searchResponse.Docs)
                    {
                        // The strict comparison keeps the earlier document on a tie, which favours
                        // the title-and-author query because it runs first.
                        var score = ScoreOpenLibraryDocument(document, localMetadata, source);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestDocument = document;
                            bestQuery = lookup.QueryDescription;
                        }
                    }
                }

                // Example: an exact title alone scores 80 and passes; a title that only contains
                // the other (55) passes when the document lists an author and the local one is
                // weak (55 + 10 = 65); half the title words (20) with no author match fails.
                if (bestDocument == null || bestScore < 60)
                {
                    // A failed match is persisted as local with lookupAttempted set, so the record
                    // stays fresh for 30 days and the search is not repeated on each run.
                    return PersistResolvedMetadata(source, localMetadata, AudiobookMetadataSource.Local, lookupAttempted: true, matchedQuery: lookupQueries.FirstOrDefault().QueryDescription);
                }

                // Takes the document's first author, falling back to the local author and then the
                // placeholder, and keeps the local author if the remote one is weak.
                var resolvedAuthor = NormalizeAuthorDisplayName(FirstNonEmpty(bestDocument.Author_Name?.FirstOrDefault(), localMetadata.AuthorDisplayName, UnknownAuthor));
                if (IsLowConfidenceAuthor(resolvedAuthor))
                {
                    resolvedAuthor = NormalizeAuthorDisplayName(localMetadata.AuthorDisplayName);
                }

                // The same fallback applies to the title: a weak remote title gives way to the
                // local one.
                var resolvedTitle = NormalizeTitleDisplayName(FirstNonEmpty(bestDocument.Title, localMetadata.Title));
                if (IsLowConfidenceTitle(resolvedTitle))
                {
                    resolvedTitle = NormalizeTitleDisplayName(localMetadata.Title);
                }

                var resolvedMetadata = new AudiobookResolvedMetadata
                {
                    Title = resolvedTitle,
                    AuthorDisplayName = resolvedAuthor,
                    AuthorSortKey = BuildAuthorSortKey(resolvedAuthor)
                };

                return PersistResolvedMetadata(
                    source,
                    resolvedMetadata,
                    AudiobookMetadataSource.OpenLibrary,
                    lookupAttempted: true,
                    matchedQuery: bestQuery);
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
                // Network, parsing and cancellation errors all land here and are persisted like a
                // failed match, including the cancellation case.
                return PersistResolvedMetadata(source, localMetadata, AudiobookMetadataSource.Local, lookupAttempted: true, matchedQuery: lookupQueries.FirstOrDefault().QueryDescription);
            }
        }

        /// <summary>
        /// Normalizes the author, replacing a weak one with "Unknown Author", stamps the record
        /// with the current UTC time, stores it in the in-memory cache and saves it through the
        /// memory manager; it returns null only for a null source or metadata.
        /// </summary>
        private CachedAudiobookMetadata PersistResolvedMetadata(
            AudiobookSource source,
            AudiobookResolvedMetadata metadata,
            AudiobookMetadataSource sourceType,
            bool lookupAttempted,
            string matchedQuery)
        {
            if (source == null || metadata == null)
            {
                return null;
            }

            var authorDisplayName = NormalizeAuthorDisplayName(metadata.AuthorDisplayName);
            if (IsLowConfidenceAuthor(authorDisplayName))
            {
                authorDisplayName = UnknownAuthor;
            }

            var cachedMetadata = new CachedAudiobookMetadata
            {
                Id = source.Id,
                Title = metadata.Title,
                AuthorDisplayName = authorDisplayName,
                AuthorSortKey = BuildAuthorSortKey(authorDisplayName),
                MatchedQuery = matchedQuery,
                Source = sourceType,
                LookupAttempted = lookupAttempted,
                LastRefreshedUtc = DateTime.UtcNow
            };

            lock (_audiobookStateLock)
            {
                audiobookMetadataCache[source.Id] = cachedMetadata;
            }

            ScreenManager.MemoryManager.SaveCachedAudiobookMetadata(cachedMetadata);
            return cachedMetadata;
        }

        /// <summary>
        /// Combines local and cached values field by field, with the cached value winning wherever
        /// it is confident, and rebuilds the sort key from the chosen author.
        /// </summary>
        private static AudiobookResolvedMetadata MergeResolvedMetadata(
            AudiobookResolvedMetadata localMetadata,
            CachedAudiobookMetadata cachedMetadata)
        {
            var localAuthor = NormalizeAuthorDisplayName(localMetadata?.AuthorDisplayName);
            var cachedAuthor = NormalizeAuthorDisplayName(cachedMetadata?.AuthorDisplayName);
            var finalAuthor = ChoosePreferredAuthor(localAuthor, cachedAuthor);

            return new AudiobookResolvedMetadata
            {
                Title = ChoosePreferredTitle(localMetadata?.Title, cachedMetadata?.Title),
                AuthorDisplayName = finalAuthor,
                AuthorSortKey = BuildAuthorSortKey(finalAuthor)
            };
        }

        /// <summary>
        /// Cached wins when confident, then local when confident; when both are weak the first
        /// non-blank one is used, local first, and an empty string when both are blank.
        /// </summary>
        private static string ChoosePreferredTitle(string localTitle, string cachedTitle)
        {
            var normalizedLocalTitle = NormalizeTitleDisplayName(localTitle);
            var normalizedCachedTitle = NormalizeTitleDisplayName(cachedTitle);
            var localIsLowConfidence = IsLowConfidenceTitle(normalizedLocalTitle);
            var cachedIsLowConfidence = IsLowConfidenceTitle(normalizedCachedTitle);

            if (!cachedIsLowConfidence)
            {
                return normalizedCachedTitle;
            }

            if (!localIsLowConfidence)
            {
                return normalizedLocalTitle;
            }

            return FirstNonEmpty(normalizedLocalTitle, normalizedCachedTitle, string.Empty);
        }

        /// <summary>
        /// Same rule as ChoosePreferredTitle; because normalization turns blank input into "Unknown
        /// Author", the last branch returns the local value.
        /// </summary>
        private static string ChoosePreferredAuthor(string localAuthor, string cachedAuthor)
        {
            var localIsLowConfidence = IsLowConfidenceAuthor(localAuthor);
            var cachedIsLowConfidence = IsLowConfidenceAuthor(cachedAuthor);

            if (!cachedIsLowConfidence)
            {
                return cachedAuthor;
            }

            if (!localIsLowConfidence)
            {
                return localAuthor;
            }

            return FirstNonEmpty(localAuthor, cachedAuthor, UnknownAuthor);
        }

        /// <summary>
        /// Example: a record refreshed 10 days ago is fresh; one refreshed 31 days ago is stale and
        /// triggers a new lookup if the local metadata is weak.
        /// </summary>
        private static bool IsFresh(CachedAudiobookMetadata metadata)
        {
            return metadata != null && metadata.LastRefreshedUtc > DateTime.UtcNow - AudiobookMetadataCacheLifetime;
        }

        /// <summary>
        /// Enrichment is needed when either the author or the title is weak; a null metadata never
        /// triggers it.
        /// </summary>
        private static bool ShouldEnrich(AudiobookResolvedMetadata metadata)
        {
            return metadata != null && (IsLowConfidenceAuthor(metadata.AuthorDisplayName) || IsLowConfidenceTitle(metadata.Title));
        }

        /// <summary>
        /// Collapses whitespace, removes spaces before commas, merges runs of single letters (with
        /// or without a dot) into dotted initials, and spells two- to four-capital tokens as
        /// initials. Example: "j  r r Smith" becomes "J.R.R. Smith", and "JK Smith" becomes "J.K.
        /// Smith"; blank input becomes "Unknown Author".
        /// </summary>
        internal static string NormalizeAuthorDisplayName(string author)
        {
            if (string.IsNullOrWhiteSpace(author))
            {
                return UnknownAuthor;
            }

            var normalized = Regex.Replace(author.Trim(), @"\s+", " ");
            normalized = normalized.Replace(" ,", ",").Trim();

            var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return normalized;
            }

            var normalizedParts = new List<string>(parts.Length);
            for (var i = 0; i < parts.Length; i++)
            {
                var current = parts[i].Trim();
                if (Regex.IsMatch(current, @"^[A-Za-z]\.?$"))
                {
                    var initials = new List<char> { char.ToUpperInvariant(current[0]) };
                    var cursor = i + 1;
                    while (cursor < parts.Length && Regex.IsMatch(parts[cursor], @"^[A-Za-z]\.?$"))
                    {
                        initials.Add(char.ToUpperInvariant(parts[cursor][0]));
                        cursor++;
                    }

                    normalizedParts.Add(string.Join(".", initials) + ".");
                    // Moves the index to the last initial consumed, so the loop's increment
                    // resumes at the first part after the run.
                    i = cursor - 1;
                    continue;
                }

                if (Regex.IsMatch(current, @"^[A-Z]{2,4}$"))
                {
                    normalizedParts.Add(string.Join(".", current.ToCharArray()) + ".");
                    continue;
                }

                normalizedParts.Add(current);
            }

            return string.Join(" ", normalizedParts);
        }

        /// <summary>
        /// Only collapses whitespace and removes spaces before commas; letter case and punctuation
        /// are left as they are, and blank input becomes an empty string.
        /// </summary>
        internal static string NormalizeTitleDisplayName(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            var normalized = Regex.Replace(title.Trim(), @"\s+", " ");
            normalized = normalized.Replace(" ,", ",").Trim();
            return normalized;
        }

        /// <summary>
        /// Produces "Last, Given" for grouping order: names that already contain a comma, and
        /// one-word names, come back unchanged, and a trailing Jr/Sr/II/III/IV stays with the given
        /// names. Example: "Ann Lee Jr." gives "Lee, Ann Jr."; weak authors give "Unknown Author".
        /// </summary>
        internal static string BuildAuthorSortKey(string author)
        {
            if (IsLowConfidenceAuthor(author))
            {
                return UnknownAuthor;
            }

            var normalized = NormalizeAuthorDisplayName(author);
            if (normalized.Contains(",", StringComparison.Ordinal))
            {
                return normalized;
            }

            var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return normalized;
            }

            var suffixTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Jr",
                "Jr.",
                "Sr",
                "Sr.",
                "II",
                "III",
                "IV"
            };

            // A suffix is recognised only when there are at least three parts, so a two-part name
            // always splits into one given name and one last name.
            string suffix = suffixTokens.Contains(parts[^1]) && parts.Length > 2
                ? parts[^1]
                : null;
            var nameParts = suffix != null
                ? parts.Take(parts.Length - 2).ToArray()
                : parts.Take(parts.Length - 1).ToArray();
            var lastName = suffix != null
                ? parts[^2]
                : parts[^1];
            var givenName = string.Join(" ", nameParts);
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                givenName = $"{givenName} {suffix}".Trim();
            }

            return string.IsNullOrWhiteSpace(givenName)
                ? normalized
                : $"{lastName}, {givenName}";
        }

        /// <summary>
        /// Weak means blank, the placeholder, containing a noise token, fewer than two or more than
        /// six letter runs, or more than three runs of two letters or fewer. Example: "Ann Lee" has
        /// two runs and passes; a single name has one run and fails; "J.R.R. Smith" has four runs,
        /// three of them short, and passes.
        /// </summary>
        internal static bool IsLowConfidenceAuthor(string author)
        {
            if (string.IsNullOrWhiteSpace(author))
            {
                return true;
            }

            var normalized = NormalizeAuthorDisplayName(author);
            if (string.Equals(normalized, UnknownAuthor, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var lowercase = normalized.ToLowerInvariant();
            if (AuthorNoiseTokens.Any(token => lowercase.Contains(token, StringComparison.Ordinal)))
            {
                return true;
            }

            // Dotted initials split into separate letter runs here, which is why the short-run
            // limit allows up to three.
            var words = Regex.Matches(normalized, @"[A-Za-z]+").Cast<Match>().Select(match => match.Value).ToList();
            var wordCount = words.Count;
            if (wordCount < 2 || wordCount > 6)
            {
                return true;
            }

            // Reject strings that look like corrupted or multi-author noise rather than a person name.
            if (words.Count(word => word.Length <= 2) > 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Weak means blank, shorter than three characters, or containing a noise word with four or
        /// fewer letter runs. Example: "Chapter 01" is weak, while "The Last Chapter of the War"
        /// has six runs and is kept.
        /// </summary>
        internal static bool IsLowConfidenceTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return true;
            }

            var normalized = NormalizeTitleDisplayName(title);
            if (normalized.Length < 3)
            {
                return true;
            }

            var lowercase = normalized.ToLowerInvariant();
            if (TitleNoiseTokens.Any(token => lowercase.Contains(token, StringComparison.Ordinal)) &&
                Regex.Matches(normalized, @"[A-Za-z]+").Count <= 4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes existing files in the source's own order, at least one even if maxCount is zero or
        /// negative, and returns a list so the existence checks run only once.
        /// </summary>
        private static IEnumerable<string> GetMetadataSampleFiles(AudiobookSource source, int maxCount)
        {
            if (source?.PlayableFiles == null || source.PlayableFiles.Count == 0)
            {
                return [];
            }

            return source.PlayableFiles
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Take(Math.Max(1, maxCount))
                .ToList();
        }

        /// <summary>
        /// Groups values without regard to case, keeping the first spelling seen, then ranks
        /// confident groups first, then by count, then by length. Example: "Ann Lee", "ann lee",
        /// "Lee, Ann" gives "Ann Lee" with a count of two; if every group is weak, the top weak one
        /// is returned; with no non-blank values, null.
        /// </summary>
        internal static string SelectBestMetadataCandidate(IEnumerable<string> rawValues, Func<string, bool> isLowConfidence)
        {
            if (rawValues == null)
            {
                return null;
            }

            var cleanedValues = rawValues
                .Select(value => value?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            if (cleanedValues.Count == 0)
            {
                return null;
            }

            var ranked = cleanedValues
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    Value = group.First(),
                    Count = group.Count(),
                    LowConfidence = isLowConfidence(group.First()),
                    Length = group.First().Length
                })
                .OrderBy(item => item.LowConfidence)
                .ThenByDescending(item => item.Count)
                .ThenByDescending(item => item.Length)
                .ToList();

            return ranked.FirstOrDefault(item => !item.LowConfidence)?.Value ?? ranked[0].Value;
        }

        /// <summary>
        /// Uses the local title as the search text, falling back to the root folder or file name;
        /// it yields a title-and-author query first only when the author is confident, and always a
        /// title-only query. Each asks for title, author names, key and first publish year, up to
        /// ten results, with values escaped by Uri.EscapeDataString.
        /// </summary>
        private static IEnumerable<OpenLibraryLookup> BuildLookupQueries(AudiobookSource source, AudiobookResolvedMetadata localMetadata)
        {
            var query = NormalizeTitleDisplayName(localMetadata?.Title);
            if (string.IsNullOrWhiteSpace(query))
            {
                query = source?.SourceType == AudiobookSourceType.Folder
                    ? NormalizeTitleDisplayName(Path.GetFileName(source?.RootPath))
                    : NormalizeTitleDisplayName(Path.GetFileNameWithoutExtension(source?.RootPath));
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                yield break;
            }

            const string searchFields = "title,author_name,key,first_publish_year";
            var lookups = new List<OpenLibraryLookup>();

            var authorName = NormalizeAuthorDisplayName(localMetadata?.AuthorDisplayName);
            if (!IsLowConfidenceAuthor(authorName))
            {
                var titleAndAuthorQuery = $"https://openlibrary.org/search.json?title={Uri.EscapeDataString(query)}&author={Uri.EscapeDataString(authorName)}&fields={searchFields}&limit=10";
                lookups.Add(new OpenLibraryLookup
                {
                    Url = titleAndAuthorQuery,
                    QueryDescription = $"title+author:{query}|{authorName}"
                });
            }

            var titleOnlyQuery = $"https://openlibrary.org/search.json?title={Uri.EscapeDataString(query)}&fields={searchFields}&limit=10";
            lookups.Add(new OpenLibraryLookup
            {
                Url = titleOnlyQuery,
                QueryDescription = $"title:{query}"
            });

            // The list is built in full before anything is yielded, and the caller copies the
            // results with ToList, so the queries are made only once.
            foreach (var lookup in lookups)
            {
                yield return lookup;
            }
        }

        /// <summary>
        /// Scores on normalized text: a title that matches exactly gives 80, one containing the
        /// other 55, otherwise 40 × word overlap; a confident local author adds 45 for an exact
        /// match or 30 × overlap, and a weak one adds 10 whenever the document has an author; the
        /// source name adds 15 × overlap with the document title. Example: "Dark Harbor" by "Ann
        /// Lee" against the same title and author, from a folder named "Dark Harbor", scores 80 +
        /// 45 + 15 = 140.
        /// </summary>
        private static int ScoreOpenLibraryDocument(
            OpenLibraryWorkDocument document,
            AudiobookResolvedMetadata localMetadata,
            AudiobookSource source)
        {
            if (document == null)
            {
                return int.MinValue;
            }

            var localTitle = NormalizeComparableText(localMetadata?.Title);
            var localAuthor = NormalizeComparableText(localMetadata?.AuthorDisplayName);
            var documentTitle = NormalizeComparableText(document.Title);
            var documentAuthor = NormalizeComparableText(document.Author_Name?.FirstOrDefault());

            var score = 0;
            if (!string.IsNullOrWhiteSpace(localTitle) && !string.IsNullOrWhiteSpace(documentTitle))
            {
                if (string.Equals(localTitle, documentTitle, StringComparison.Ordinal))
                {
                    score += 80;
                }
                else if (localTitle.Contains(documentTitle, StringComparison.Ordinal) ||
                         documentTitle.Contains(localTitle, StringComparison.Ordinal))
                {
                    score += 55;
                }
                else
                {
                    // The cast truncates, so a half overlap adds 20 and a one-third overlap adds
                    // 13.
                    score += (int)(40 * TokenOverlap(localTitle, documentTitle));
                }
            }

            if (!IsLowConfidenceAuthor(localMetadata?.AuthorDisplayName) && !string.IsNullOrWhiteSpace(documentAuthor))
            {
                if (string.Equals(localAuthor, documentAuthor, StringComparison.Ordinal))
                {
                    score += 45;
                }
                else
                {
                    score += (int)(30 * TokenOverlap(localAuthor, documentAuthor));
                }
            }
            else if (!string.IsNullOrWhiteSpace(documentAuthor))
            {
                score += 10;
            }

            var sourceFileName = source?.SourceType == AudiobookSourceType.Folder
                ? Path.GetFileName(source?.RootPath)
                : Path.GetFileNameWithoutExtension(source?.RootPath);
            var normalizedSourceName = NormalizeComparableText(sourceFileName);
            if (!string.IsNullOrWhiteSpace(normalizedSourceName) && !string.IsNullOrWhiteSpace(documentTitle))
            {
                score += (int)(15 * TokenOverlap(normalizedSourceName, documentTitle));
            }

            return score;
        }

        /// <summary>
        /// Lowercases the text and turns every character other than a–z, 0–9 and space into a
        /// space, so accented letters are dropped too. Example: "Dark-Harbor: A Novel" becomes
        /// "dark harbor a novel".
        /// </summary>
        private static string NormalizeComparableText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var lowercase = value.ToLowerInvariant();
            lowercase = Regex.Replace(lowercase, @"[^a-z0-9 ]", " ");
            lowercase = Regex.Replace(lowercase, @"\s+", " ").Trim();
            return lowercase;
        }

        /// <summary>
        /// Counts the distinct words two strings share, divided by the larger word count. Example:
        /// "dark harbor" against "the dark harbor" gives 2 / 3 ≈ 0.67.
        /// </summary>
        private static double TokenOverlap(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return 0;
            }

            var leftTokens = left.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            var rightTokens = right.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            if (leftTokens.Count == 0 || rightTokens.Count == 0)
            {
                return 0;
            }

            var overlap = leftTokens.Intersect(rightTokens).Count();
            var denominator = Math.Max(leftTokens.Count, rightTokens.Count);
            return denominator > 0 ? (double)overlap / denominator : 0;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or null when there is none, which lets
        /// callers chain fallbacks such as document author, local author and placeholder.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        }
        
        /// <summary>
        /// Rebuilds the whole queue under _lock: the root folder's own files without recursion when
        /// "." is selected, then each selected subfolder with recursion. If the root folder does
        /// not exist, the queue is left as it was.
        /// </summary>
        private void RefreshFiles(string folder)
        {
            if (Directory.Exists(folder))
            {
                lock (_lock)
                {
                    var allFiles = new List<string>();
                    if (selectedFolder.TryGetValue(".", out bool rootSelected) && rootSelected)
                    {
                        // scan music folder, don't go into sub-folders
                        ProcessDir(folder, allFiles, false);
                    }

                    // The "." key is left out of this list, so the root is not scanned a second
                    // time recursively by way of Path.Combine.
                    var selectedDirs = selectedFolder.Where(kv => kv.Value && kv.Key != ".").Select(kv => kv.Key);
                    foreach (var dir in selectedDirs)
                    {
                        // ProcessDir checks the flag again by the folder's last path segment,
                        // which is the same key used here.
                        var di = Path.Combine(folder, dir);
                        ProcessDir(di, allFiles, true);
                    }

                    AddAllFiles(allFiles);
                }
            }
        }

        /// <summary>
        /// Clears the queue and refills it in random or sorted order, moving current to the new
        /// node with the same path so Next continues from the playing track after a reorder. With
        /// duplicate paths, current ends on the last copy. The random order is seeded from a new
        /// GUID's hash on each call.
        /// </summary>
        private void AddAllFiles(List<string> allFiles)
        {
            lock (_lock)
            {
                musicFiles.Clear();
                Random rnd = new Random(Guid.NewGuid().GetHashCode());
                var items = IsShuffle
                    ? allFiles.OrderBy(x => rnd.Next())
                    : allFiles.OrderBy(x => x);
                foreach (var s in items)
                {
                    var node = musicFiles.AddLast(s);
                    if (current != null && current.Value.Equals(s, StringComparison.Ordinal))
                    {
                        // advance current so if the queue is modified,
                        // the next song will be selected
                        current = node;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the folder's own name in selectedFolder, so a folder with no entry is scanned;
        /// for the root call this is the root folder's name, not ".".
        /// </summary>
        private void ProcessDir(string dir, List<string> allFiles, bool isRecursive)
        {
            var dirInfo = Path.GetFileName(dir);
            if (!selectedFolder.TryGetValue(dirInfo, out bool selectedValue))
            {
                selectedValue = true;
            }

            if (selectedValue)
            {
                AddFilesFromFolderRecursively(dir, allFiles, isRecursive);
            }
        }

        /// <summary>
        /// Plays music from a user-selected playlist.
        /// </summary>
        internal void SelectPlaylist(Display display)
        {
            // OpenFileDialog needs a single-threaded apartment, so the dialog runs on its own STA
            // thread; the warning popup stays up while the dialog is open and is hidden in finally
            // even when parsing fails.
            Thread t = new Thread(() =>
            {
                try
                {
                    ScreenManager.ShowMessage<PopupWarningAnimation, PopupWarningAnimation.Mono>(Array.Empty<object>());

                    OpenFileDialog ofd = new()
                    {
                        Filter = "Playlists (*.m3u)|*.m3u|All files (*.*)|*.*",
                        RestoreDirectory = true,
                        Title = "Select playlist"
                    };
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        string playlist = ofd.FileName;
                        ParseAndPlayPlaylist(playlist, display);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("SelectPlaylist: " + ex.GetErrorMessage());
                }
                finally
                {
                    ScreenManager.HideMessage(true);
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Saves the old position, then replaces the queue with every line that is not blank and
        /// does not start with '#', joined to the playlist folder. It resumes the remembered file
        /// and position for that folder when the file is still listed; otherwise it registers the
        /// folder and starts from the top. Listed files are not checked here; LoadTrack skips files
        /// that do not exist.
        /// </summary>
        internal void ParseAndPlayPlaylist(string m3uPath, Display display)
        {
            lock (_lock)
            {
                StoreCurrentPosition();
                musicFiles.Clear();
                string playlistFolder = Path.GetDirectoryName(m3uPath);
                using (StreamReader sr = new StreamReader(m3uPath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line) && line[0] != '#')
                        {
                            // Path.Combine returns the second path unchanged when it is rooted, so
                            // absolute entries stay as written.
                            var location = Path.Combine(playlistFolder, line);
                            var node = musicFiles.AddLast(location);
                            if (current != null && current.Value.Equals(location, StringComparison.Ordinal))
                                current = node;
                        }
                    }
                }

                // let's try and remember this from last time, and restore from there
                if (musicFolders.TryGetValue(playlistFolder, out MusicFolder folder))
                {
                    // attempt to restore state from previous session
                    var node = musicFiles.Find(folder.CurrentlyPlaying);
                    // LinkedList.Find uses exact, case-sensitive equality, so an entry that
                    // differs only in case is not restored.
                    if (node != null)
                    {
                        current = node;
                        long position = folder.CurrentlyPlayingPosition ?? 0L;
                        if (position > 0)
                        {
                            Play(current.Value, position).FireAndForget();
                        }
                        else
                        {
                            Play(current.Value).FireAndForget();
                        }
                        ShowAudioVisualizer(display);
                        return;
                    }
                }
                else
                {
                    // remember this to an album folder for next time
                    musicFolders[playlistFolder] = new MusicFolder { Id = playlistFolder };
                }
            }

            // can't find the file, or playlist has changed, start anew.
            PlayNext();
            // Runs outside the lock; PlayNext takes _lock itself.
            ShowAudioVisualizer(display);
        }

        /// <summary>
        /// Plays music from a specified music folder.
        /// </summary>
        public void PlayFromMusicFolder(string folderName)
        {
            // Queues one folder recursively, ignoring selectedFolder, and holds _lock for the
            // whole restore so no other queue change can interleave. Unlike the display overload,
            // it does not show the visualizer.
            lock (_lock)
            {
                try
                {
                    StoreCurrentPosition();

                    var allFiles = new List<string>();
                    // A missing folder adds nothing, and the empty queue then makes PlayNext play
                    // nothing.
                    AddFilesFromFolderRecursively(folderName, allFiles, true);
                    AddAllFiles(allFiles);

                    // let's try and remember this from last time, and restore from there
                    if (musicFolders.TryGetValue(folderName, out MusicFolder folder))
                    {
                        // attempt to restore state from previous session
                        var node = musicFiles.Find(folder.CurrentlyPlaying);
                        if (node != null)
                        {
                            current = node;
                            long position = folder.CurrentlyPlayingPosition ?? 0L;
                            if (position > 0)
                            {
                                Play(current.Value, position).FireAndForget();
                            }
                            else
                            {
                                Play(current.Value).FireAndForget();
                            }
                            return;
                        }
                    }
                    else
                    {
                        // remember this to an album folder for next time
                        musicFolders[folderName] = new MusicFolder { Id = folderName };
                    }

                    // can't find the file, or playlist has changed, start anew.
                    PlayNext();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error playing a music folder (" + folderName + "): " + ex.GetErrorMessage());
                    Trace.TraceInformation(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, taking each folder's files
        /// before pushing its subfolders. A folder whose files cannot be listed is skipped together
        /// with everything below it, while a folder whose subfolders cannot be listed still keeps
        /// its own files. Order does not matter here, since AddAllFiles sorts or shuffles
        /// afterwards.
        /// </summary>
        private void AddFilesFromFolderRecursively(string path, List<string> allFiles, bool isRecursive)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            if (!isRecursive)
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        // The extension match ignores case, so names like ".MP3" are included.
                        if (knownExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                        {
                            allFiles.Add(file);
                        }
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Trace.TraceWarning($"Access denied while enumerating files in {path}: {e.Message}");
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Error enumerating files in {path}: {e.Message}");
                }
                return;
            }

            var stack = new Stack<string>();
            stack.Push(path);
            while (stack.Count > 0)
            {
                // This local shadows the current field; it is only the folder being scanned.
                var current = stack.Pop();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(current, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        if (knownExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                        {
                            allFiles.Add(file);
                        }
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Trace.TraceWarning($"Access denied while enumerating files in {current}: {e.Message}");
                    continue; // skip this folder
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Error enumerating files in {current}: {e.Message}");
                    continue;
                }

                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(current))
                    {
                        stack.Push(sub);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Trace.TraceWarning($"Access denied while enumerating directories in {current}: {e.Message}");
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Error enumerating directories in {current}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Expects the caller to hold _lock and raises the event on the thread pool, so handlers
        /// that take the lock cannot deadlock against that caller.
        /// </summary>
        private void RaisePlayStateChangedLocked()
        {
            bool isPlaying = trackPlayer?.IsPlaying ?? false;
            var handler = PlayStateChanged;
            
            // RUN ASYNC to prevent deadlocks (e.g. service callbacks queries IsPlaying while holding lock)
            Task.Run(() => handler?.Invoke(this, new PlayStateChangedEventArgs(isPlaying)));
        }

        /// <summary>
        /// Takes a snapshot of the state under the lock and raises the event after releasing it, so
        /// handlers such as the provider's IsPlaying setter can read back into the player.
        /// </summary>
        private void RaisePlayStateChanged()
        {
            bool isPlaying;
            lock (_lock)
            {
                isPlaying = trackPlayer?.IsPlaying ?? false;
            }
            PlayStateChanged?.Invoke(this, new PlayStateChangedEventArgs(isPlaying));
        }

        /// <summary>
        /// Starts or resumes playback of the current track or loads from folder if empty/stopped.
        /// </summary>
        public void Play()
        {
            // With a loaded player, resumes it when it has a position or plays it from the start;
            // without one, loads the default folder if the queue is empty and starts the next
            // queued file.
            MediaFoundationTrackPlayer currentPlayer;
            lock (_lock) { currentPlayer = trackPlayer; }

            if (currentPlayer != null)
            {
                var metadata = currentPlayer.Metadata;
                // The provider is re-registered and refreshed before playback so the display shows
                // this track even if another source was active.
                ScreenManager.SetAudioProvider(audioProvider);
                audioProvider.UpdateInfo(metadata);

                if (currentPlayer.Position == 0)
                {
                    currentPlayer.Play();
                }
                else
                {
                    // looks like we previously were paused, so just resume
                    currentPlayer.Resume();
                }
                RaisePlayStateChanged();
            }
            else
            {
                if (musicFiles == null || musicFiles.Count == 0)
                {
                    // try and load a song from the music folder
                    LoadFromMusicFolder();
                }

                // play or resume playback if there are songs in the queue
                if (musicFiles.Any())
                    PlayNext();
            }
        }

        /// <summary>
        /// Play if one or more music folders, or playlist(s), is selected in options, otherwise stop.
        /// </summary>
        public void PlayIfAnySelected()
        {
            // Any true flag counts, including the root "." entry.
            if (selectedFolder.Values.Any(b => b))
            {
                Play();
            }
            else
            {
                // stop any previously playing song
                Stop().FireAndForget();
            }
        }

        /// <summary>
        /// Order of preference: the next chapter in the current file, the next file of the active
        /// audiobook, then (outside audiobooks) the next podcast episode, then the next queued
        /// file, wrapping to the first.
        /// </summary>
        private void PlayNext()
        {
            // Applies to any loaded track with chapter start times, not only audiobooks.
            if (TryNavigateToAdjacentChapter(1))
            {
                return;
            }

            if (TryNavigateToAdjacentAudiobookFile(1))
            {
                return;
            }

            // At the last audiobook file with no later chapter, Next does nothing rather than
            // falling through to music or podcasts.
            if (!string.IsNullOrWhiteSpace(currentAudiobookId))
            {
                return;
            }

            lock (_lock)
            {
                // Cancels any pending URL download so it cannot start playing over the track
                // chosen here.
                downloadCanceler.Cancel();
                downloadCanceler = new CancellationTokenSource();
                
                if (podcastManager.CurrentEpisode != null)
                {
                    // Null at either end of the feed, and Play(PodcastEpisode) returns at once for
                    // null, so playback stays where it is.
                    var nextEp = GetNextEpisode(1);
                    Play(nextEp).FireAndForget();
                    return;
                }

                if (current == null || current.Next == null)
                {
                    current = musicFiles.First; // start from the beginning
                }
                else
                {
                    current = current.Next;
                }
                // An empty queue leaves current null and nothing plays.
                if (current == null) return;
            }
            Play(current.Value).FireAndForget();
        }

        /// <summary>
        /// Finds the current episode in its feed and steps by delta; a result outside the list
        /// gives null. Requires CurrentEpisode to be set. If the episode object is not in the list,
        /// IndexOf gives -1, so +1 selects the first episode.
        /// </summary>
        internal PodcastEpisode GetNextEpisode(int delta)
        {
            var podcast = podcastManager.CurrentEpisode.Feed;
            var index = podcast.Episodes.IndexOf(podcastManager.CurrentEpisode);
            index += delta;
            if (index < 0 || index >= podcast.Episodes.Count)
            {
                return null;
            }
            return podcast.Episodes[index];
        }

        /// <summary>
        /// Mirrors PlayNext in reverse: previous chapter, previous audiobook file, previous
        /// episode, then the previous queued file, wrapping to the last.
        /// </summary>
        private void PlayPrevious()
        {
            if (TryNavigateToAdjacentChapter(-1))
            {
                return;
            }

            if (TryNavigateToAdjacentAudiobookFile(-1))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentAudiobookId))
            {
                return;
            }

            lock (_lock)
            {
                if (podcastManager.CurrentEpisode != null)
                {
                    var previousEp = GetNextEpisode(-1);
                    Play(previousEp).FireAndForget();
                    return;
                }

                if (current == null || current.Previous == null)
                {
                    current = musicFiles.Last; // start from the end
                }
                else
                {
                    current = current.Previous;
                }
                if (current == null) return;
            }
            Play(current.Value).FireAndForget();
        }

        /// <summary>
        /// Seeks within the loaded player to the adjacent chapter's start, refreshes the chapter
        /// display, and saves the position at once so the jump survives a restart; it returns false
        /// when there are no chapters, at either end, or when the seek throws, letting callers move
        /// on to file or queue navigation.
        /// </summary>
        private bool TryNavigateToAdjacentChapter(int direction)
        {
            var player = trackPlayer;
            if (player == null)
            {
                return false;
            }

            var targetChapter = direction > 0
                ? GetNextChapterStartMs(player)
                : GetPreviousChapterStartMs(player);
            if (targetChapter == null)
            {
                return false;
            }

            try
            {
                player.CurrentTime = TimeSpan.FromMilliseconds(targetChapter.Value);
                UpdateChapterForPlayer(player, targetChapter.Value);
                StoreCurrentPosition(player);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Builds a new player, wires its events, seeks to the start position in milliseconds, then
        /// swaps it in under _lock and bumps the session id; the old player is stopped and disposed
        /// after the swap, outside the lock. A null or missing path returns early and leaves the
        /// old player in place. It does not start playback; callers call Play afterwards.
        /// </summary>
        private async Task LoadTrack(string path, long position = 0, AudioMetadata metadataOverride = null)
        {
            // The chapter is cleared first so the display does not show the previous track's
            // chapter while the new one loads.
            audioProvider?.SetCurrentChapter(null);
            if (path == null || !File.Exists(path))
            {
                return;
            }
            // Cleared for every file load; PlayLocalEpisode sets the episode again after this
            // returns.
            podcastManager.CurrentEpisode = null;

            MediaFoundationTrackPlayer newPlayer = null;
            
            // The override constructor is used by PlayLocalEpisode so episodes show the feed's
            // title, cover art and chapters instead of the file's own tags.
            if (metadataOverride != null)
            {
                newPlayer = new MediaFoundationTrackPlayer(path, ScreenManager.AudioDeviceManager, metadataOverride, true)
                {
                    Volume = audioProvider.Volume
                };
            }
            else
            {
                // Load metadata from local file
                newPlayer = new MediaFoundationTrackPlayer(path, ScreenManager.AudioDeviceManager)
                {
                    Volume = audioProvider.Volume
                };
            }

            // An error on this player triggers a full Stop on the thread pool, with any exception
            // from it ignored.
            newPlayer.OnTrackEnded += OnTrackEnded;
            newPlayer.OnTrackStopped += (s, e) => podcastManager.CurrentEpisode = null;
            newPlayer.OnTrackError += (s, e) => Task.Run(async () => { try { await Stop(); } catch { } });
            
            // Captures newPlayer, so chapter changes update the display for this player even after
            // a later load swaps in another.
            var handler = new EventHandler<ChapterChangedEventArgs>((s, e) =>
            {
                try
                {
                    UpdateChapterForPlayer(newPlayer, e?.Chapter);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            });
            newPlayer.OnChapterChanged += handler;

            // The seek happens before the swap and before Play, so playback starts at the restored
            // point; a failed seek is logged and the track starts from its beginning.
            if (position > 0)
            {
                try
                {
                    newPlayer.CurrentTime = TimeSpan.FromMilliseconds(position);
                    try
                    {
                        UpdateChapterForPlayer(newPlayer, position);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }
                }
                catch (Exception ex) 
                { 
                    Trace.TraceInformation(ex.ToString());
                }
            }

            MediaFoundationTrackPlayer old;
            EventHandler<ChapterChangedEventArgs> oldHandler;
            lock (_lock)
            {
                old = trackPlayer;
                trackPlayer = newPlayer;
                playbackSessionId++;
                oldHandler = playerChapterHandler;
                playerChapterHandler = handler;
            }
            
            // Cleanup outside lock
            if (old != null)
            {
                // Each cleanup step has its own try so a failure in one still lets the others run.
                try { await old.Stop(); } catch { }
                try { old.Dispose(); } catch { }
                try
                {
                    if (oldHandler != null)
                    {
                        old.OnChapterChanged -= oldHandler;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Synchronous variant for network streams: it clears podcast and audiobook state, swaps in
        /// a URI-based player and blocks on the old player's Stop. It attaches no chapter handler,
        /// and it returns false if the player cannot be created, leaving the old player in place.
        /// </summary>
        private bool LoadTrack(Uri uri, string artist, string title, System.Drawing.Bitmap coverArt)
        {
            try
            {
                podcastManager.CurrentEpisode = null; // this is a generic track, not a podcast
                currentAudiobookId = null; // this is not an audiobook
                currentAudiobookFileIndex = -1;
                var newPlayer = new MediaFoundationTrackPlayer(uri, artist, title, coverArt, ScreenManager.AudioDeviceManager) 
                { 
                    Volume = audioProvider.Volume 
                };
                newPlayer.OnTrackEnded += OnTrackEnded;
                newPlayer.OnTrackStopped += (s, e) => podcastManager.CurrentEpisode = null;
                newPlayer.OnTrackError += (s, e) => Task.Run(async () => { try { await Stop(); } catch { } });

                MediaFoundationTrackPlayer old;
                lock (_lock)
                {
                    old = trackPlayer;
                    trackPlayer = newPlayer;
                    playbackSessionId++;
                }
                if (old != null)
                {
                    try { old.Stop().GetAwaiter().GetResult(); } catch { }
                    try { old.Dispose(); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error creating MediaFoundationTrackPlayer for url " + uri.AbsoluteUri + ": " + ex.GetErrorMessage());
                Trace.TraceInformation(ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// In audiobook mode the music queue and current node are dropped before loading; otherwise
        /// the audiobook id and index are cleared first. Load errors are logged, not thrown.
        /// </summary>
        private async Task Play(string path, long startPosition = 0, bool isAudiobook = false, string audiobookId = null)
        {
            try
            {
                if (isAudiobook)
                {
                    lock (_lock)
                    {
                        musicFiles.Clear();
                        current = null;
                    }
                }
                else
                {
                    currentAudiobookId = null;
                    currentAudiobookFileIndex = -1;
                }
                await LoadTrack(path, startPosition);

                // Set only after LoadTrack completes; when no id is given, the file path serves as
                // the id, which is how single-file books are recognised later.
                currentAudiobookId = isAudiobook ? audiobookId ?? path : null;
                // Entering an audiobook forces shuffle off, so Next follows chapter and file
                // order.
                if (isAudiobook && audioProvider.IsShuffle)
                {
                    audioProvider.IsShuffle = false;
                }
                
                MediaFoundationTrackPlayer p;
                lock (_lock) { p = trackPlayer; }
                p?.Play();
                RaisePlayStateChanged();
                UpdateInfo();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error playing music file '" + path + "': " + ex.GetErrorMessage());
            }
        }

        /// <summary>
        /// Pushes the loaded player's metadata, or null when there is none, to the provider and
        /// makes the provider the screen manager's active source.
        /// </summary>
        private void UpdateInfo()
        {
            AudioMetadata md;
            lock (_lock) { md = trackPlayer?.Metadata; }
            ScreenManager.SetAudioProvider(audioProvider);
            audioProvider.UpdateInfo(md);
        }

        /// <summary>
        /// Thin wrapper over GetAdjacentChapterStartMs; the previous-chapter one below does the
        /// same with -1.
        /// </summary>
        private long? GetNextChapterStartMs(MediaFoundationTrackPlayer player)
        {
            return GetAdjacentChapterStartMs(player, 1);
        }

        private long? GetPreviousChapterStartMs(MediaFoundationTrackPlayer player)
        {
            return GetAdjacentChapterStartMs(player, -1);
        }

        /// <summary>
        /// Chapters without a start time are ignored; the active chapter is the last one starting
        /// at or before the position, or the first chapter when the position is earlier than all of
        /// them. Example: chapters at 0, 60,000 and 120,000 ms with position 90,000 pick the one at
        /// 60,000.
        /// </summary>
        private void UpdateChapterForPlayer(MediaFoundationTrackPlayer player, long positionMs)
        {
            if (player == null)
            {
                return;
            }

            var chapters = player.Metadata?.Chapters;
            if (chapters == null || chapters.Count == 0)
            {
                UpdateChapterForPlayer(player, null);
                return;
            }

            var orderedChapters = chapters
                .Where(c => c.StartMilliseconds.HasValue)
                .OrderBy(c => c.StartMilliseconds.Value)
                .ToList();
            if (orderedChapters.Count == 0)
            {
                UpdateChapterForPlayer(player, null);
                return;
            }

            var index = orderedChapters.FindLastIndex(c => c.StartMilliseconds.Value <= positionMs);
            AudioChapter activeChapter = null;
            if (index >= 0 && index < orderedChapters.Count)
            {
                activeChapter = orderedChapters[index];
            }
            else
            {
                activeChapter = orderedChapters.FirstOrDefault();
            }

            UpdateChapterForPlayer(player, activeChapter);
        }

        /// <summary>
        /// Sets the provider's chapter, and for a non-null chapter whose cached artwork file
        /// exists, loads it as the track's cover art before refreshing the display; a null chapter
        /// only clears the provider's chapter.
        /// </summary>
        private void UpdateChapterForPlayer(MediaFoundationTrackPlayer player, AudioChapter chapter)
        {
            audioProvider?.SetCurrentChapter(chapter);

            if (chapter != null)
            {
                try
                {
                    var md = player?.Metadata;
                    if (md != null)
                    {
                        if (!string.IsNullOrEmpty(chapter.ArtworkCachePath) && File.Exists(chapter.ArtworkCachePath))
                        {
                            var b = new System.Drawing.Bitmap(chapter.ArtworkCachePath);
                            md.CoverArt = b;
                        }
                        audioProvider.UpdateInfo(md);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Finds the chapter containing the current time, or the first one when playback is before
        /// all of them, and returns the start of the chapter one step away, or null past either
        /// end. Example: chapters at 0, 60,000 and 120,000 ms with playback at 65,000 give 120,000
        /// for next and 0 for previous.
        /// </summary>
        private long? GetAdjacentChapterStartMs(MediaFoundationTrackPlayer player, int direction)
        {
            if (player == null || player.CurrentTime == null)
            {
                return null;
            }

            var chapters = player.Metadata?.Chapters;
            if (chapters == null || chapters.Count == 0)
            {
                return null;
            }

            var orderedChapters = chapters
                .Where(c => c.StartMilliseconds.HasValue)
                .OrderBy(c => c.StartMilliseconds.Value)
                .ToList();
            if (orderedChapters.Count == 0)
            {
                return null;
            }

            var nowMs = (long)(player.CurrentTime?.TotalMilliseconds ?? 0);
            var currentIndex = orderedChapters.FindLastIndex(c => c.StartMilliseconds.Value <= nowMs);
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            var targetIndex = currentIndex + (direction > 0 ? 1 : -1);
            return targetIndex >= 0 && targetIndex < orderedChapters.Count
                ? orderedChapters[targetIndex].StartMilliseconds
                : null;
        }
        
        /// <summary>
        /// Clears audiobook state, renews the podcast canceler only when it is already used up, and
        /// stops any player (which also cancels pending downloads). It shows the episode title at
        /// once, then plays the downloaded file or streams it while downloading.
        /// </summary>
        internal async Task Play(PodcastEpisode episode)
        {
            if (episode == null) return;
            currentAudiobookId = null;
            currentAudiobookFileIndex = -1;

            if (podcastDownloadCanceler == null || podcastDownloadCanceler.IsCancellationRequested)
            {
                podcastDownloadCanceler?.Dispose();
                podcastDownloadCanceler = new CancellationTokenSource();
            }

            if (trackPlayer != null)
            {
                await Stop();
                RaisePlayStateChanged();
            }
            else
            {
                downloadCanceler.Cancel();
                downloadCanceler = new CancellationTokenSource();
            }

            var metadata = new AudioMetadata
            {
                Title = episode.Title,
                Artist = episode.Feed?.Title,
            };

            ScreenManager.SetAudioProvider(audioProvider);
            audioProvider.UpdateInfo(metadata);

            // Both checks are needed: the flag alone could be stale if the file was removed, and a
            // file that exists may still be partly downloaded.
            if (System.IO.File.Exists(episode.LocalPath) && episode.IsDownloaded)
            {
                await PlayLocalEpisode(episode);
            }
            else
            {
                await PlayStreamingEpisode(episode);
            }
        }

        /// <summary>
        /// Wraps a single file as an audiobook source whose id is its path, matching what
        /// IsPlayingAudiobook and GetAudiobookPosition expect.
        /// </summary>
        internal async Task PlayAudiobook(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var pseudoSource = new AudiobookSource
            {
                Id = path,
                SourceType = AudiobookSourceType.SingleFile,
                RootPath = path,
                PlayableFiles = [path]
            };

            await PlayAudiobook(pseudoSource);
        }

        /// <summary>
        /// Keeps only files that exist and, when AutoResume is on, restores the saved file (matched
        /// without regard to case) and position; otherwise it starts the first file at zero.
        /// Example: a saved state of file two at 120,000 starts file two at 119,940.
        /// </summary>
        internal async Task PlayAudiobook(AudiobookSource source)
        {
            if (source == null)
            {
                return;
            }

            var playableFiles = source.PlayableFiles?.Where(File.Exists).ToList();
            if (playableFiles == null || playableFiles.Count == 0)
            {
                return;
            }

            var selectedIndex = 0;
            var startPosition = 0L;
            if (ScreenManager?.Options?.Music?.AutoResume == true)
            {
                AudiobookPlaybackState playbackState;
                lock (_audiobookStateLock)
                {
                    playbackState = audiobookPlaybackStates.TryGetValue(source.Id, out var state) ? state : null;
                }

                // The saved value already had the 30-second rewind applied when it was stored;
                // this subtracts a further 60 from it.
                startPosition = Math.Max(0, (playbackState?.Position ?? 0) - 60);

                if (!string.IsNullOrWhiteSpace(playbackState?.CurrentFile))
                {
                    var restoredIndex = playableFiles.FindIndex(file => file.Equals(playbackState.CurrentFile, StringComparison.OrdinalIgnoreCase));
                    if (restoredIndex >= 0)
                    {
                        selectedIndex = restoredIndex;
                    }
                }
            }

            currentAudiobookFileIndex = selectedIndex;
            lock (_lock)
            {
                // Stores the filtered file list under the source id so later next/previous file
                // indexes line up with the index chosen here.
                audiobookSourcesById[source.Id] = new AudiobookSource
                {
                    Id = source.Id,
                    SourceType = source.SourceType,
                    RootPath = source.RootPath,
                    PlayableFiles = playableFiles
                };
            }

            ScreenManager.SetAudioProvider(audioProvider);
            await Play(playableFiles[selectedIndex], startPosition, true, source.Id);
        }

        /// <summary>
        /// Returns false outside audiobook mode, for an unknown source, or when the target index is
        /// past either end, so callers can fall back; otherwise it updates the index under the lock
        /// and starts the target file from zero without waiting. Example: with three files at index
        /// 2, direction +1 gives 3, which is out of range, so it returns false.
        /// </summary>
        private bool TryNavigateToAdjacentAudiobookFile(int direction)
        {
            AudiobookSource source = null;
            int targetIndex;

            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(currentAudiobookId))
                {
                    return false;
                }

                if (!audiobookSourcesById.TryGetValue(currentAudiobookId, out source) ||
                    source?.PlayableFiles == null ||
                    source.PlayableFiles.Count == 0)
                {
                    return false;
                }

                // Rebuilds a lost index from the playing file's path, defaulting to the first file
                // when the path is not in the list.
                if (currentAudiobookFileIndex < 0)
                {
                    var currentPath = trackPlayer?.Path;
                    currentAudiobookFileIndex = source.PlayableFiles
                        .ToList()
                        .FindIndex(path => path.Equals(currentPath, StringComparison.OrdinalIgnoreCase));
                    if (currentAudiobookFileIndex < 0)
                    {
                        currentAudiobookFileIndex = 0;
                    }
                }

                targetIndex = currentAudiobookFileIndex + direction;
                if (targetIndex < 0 || targetIndex >= source.PlayableFiles.Count)
                {
                    return false;
                }

                currentAudiobookFileIndex = targetIndex;
            }

            Play(source.PlayableFiles[targetIndex], 0, true, source.Id).FireAndForget();
            return true;
        }

        /// <summary>
        /// A start position of zero means use the episode's saved position; CurrentEpisode is
        /// assigned after LoadTrack because LoadTrack clears it.
        /// </summary>
        private async Task PlayLocalEpisode(PodcastEpisode episode, long startPosition = 0)
        {
            lock (_lock)
            {
                musicFiles.Clear();
            }
            var metadata = GetEpisodeMetadata(episode);
            if (startPosition == 0)
            {
                // resume from saved position if none specified, with rewind
                if (episode.Position is not null and > 0)
                {
                    startPosition = Math.Max(0, episode.Position.Value - 30);
                }
            }
            await LoadTrack(episode.LocalPath, startPosition, metadata);
            podcastManager.CurrentEpisode = episode;
            podcastManager.CurrentEpisode.LastPlayed = DateTime.UtcNow;
            lock (_lock)
            {
                trackPlayer?.Play();
            }
            RaisePlayStateChanged();
            UpdateInfo();
        }

        /// <summary>
        /// Builds the episode's display metadata from its feed title, cached cover image and
        /// chapters; a failure part way through leaves whatever was set before it.
        /// </summary>
        private AudioMetadata GetEpisodeMetadata(PodcastEpisode episode)
        {
            var metadata = new AudioMetadata
            {
                Title = episode.Title,
                Artist = episode.Feed?.Title,
            };

            try
            {
                if (!string.IsNullOrWhiteSpace(episode.Feed?.CoverArtPath) && File.Exists(episode.Feed.CoverArtPath))
                {
                    metadata.CoverArt = new Bitmap(episode.Feed.CoverArtPath);
                }

                if (episode.Chapters != null && episode.Chapters.Count > 0)
                {
                    metadata.Chapters = episode.Chapters.Select(c => new AudioChapter
                    {
                        Title = c.Title,
                        StartMilliseconds = c.StartMilliseconds,
                        Url = c.Url,
                        ArtworkCachePath = c.ImageCachePath
                    }).ToList();
                }
            }
            catch
            {
                Trace.TraceInformation("Failed to load podcast metadata or cover art.");
            }
            return metadata;
        }

        /// <summary>
        /// With AutoResume on, the start point comes from the saved position. A background task
        /// polls every 500 ms, showing download progress until CanPlayPosition allows playback from
        /// the partial file; it stops polling when the download completes or either canceler fires,
        /// plays the file if the download finished first, and refreshes the display once playback
        /// and download are both done.
        /// </summary>
        private async Task PlayStreamingEpisode(PodcastEpisode episode)
        {
            long startPosition = 0;
            if (ScreenManager?.Options?.Music?.AutoResume == true)
            {
                if (episode.Position.HasValue)
                {
                    startPosition = Math.Max(0, episode.Position.Value - 30);
                }
            }

            var downloader = await podcastManager.StartStreamingDownload(episode, podcastDownloadCanceler.Token);
            // A null downloader leaves a failure title on the display and no player running.
            if (downloader == null)
            {
                var errorMetadata = new AudioMetadata
                {
                    Title = $"Failed to start download for '{episode.Title}'",
                    Artist = episode.Feed?.Title
                };
                audioProvider.UpdateInfo(errorMetadata);
                return;
            }

            bool hasStartedPlayback = false;
            var _ = Task.Run(async () =>
            {
                var metadata = new AudioMetadata
                {
                    Title = episode.Title,
                    Artist = episode.Feed?.Title
                };
                if (episode.Chapters != null && episode.Chapters.Count > 0)
                {
                    metadata.Chapters = episode.Chapters.Select(c => new AudioChapter
                    {
                        Title = c.Title,
                        StartMilliseconds = c.StartMilliseconds,
                        Url = c.Url,
                        ArtworkCachePath = c.ImageCachePath
                    }).ToList();
                }

                while (!podcastDownloadCanceler.IsCancellationRequested && !downloader.IsComplete)
                {
                    if (downloadCanceler.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    if (!hasStartedPlayback)
                    {
                        metadata.Title = $"Downloading '{episode.Title}': {downloader.ProgressPercentage:F1}%";
                        audioProvider.UpdateInfo(metadata);

                        if (CanPlayPosition(episode, downloader, startPosition))
                        {
                            hasStartedPlayback = true;
                            // Pass the user's original start position to LoadTrack/MediaFoundationTrackPlayer
                            await PlayLocalEpisode(episode, startPosition);
                        }
                    }
                    
                    await Task.Delay(500);
                }

                if (downloader.IsComplete && !hasStartedPlayback)
                {
                    await PlayLocalEpisode(episode, startPosition);
                }
                
                if (hasStartedPlayback && downloader.IsComplete)
                {
                    UpdateInfo();
                }
            });
        }

        /// <summary>
        /// Requires the file and a ready stream; a zero start can play at once. Otherwise it
        /// estimates the bytes needed from the average bytes per millisecond, falling back to 16
        /// (128 kbit/s) when the total size is unknown, and adds 1 MiB. Example: 60,000,000 bytes
        /// over 3,600,000 ms is about 16.7 bytes/ms, so resuming at 1,200,000 ms needs just over 21
        /// MB. With no known duration it waits for 10 MiB.
        /// </summary>
        private bool CanPlayPosition(PodcastEpisode episode, PodcastDownloader downloader, long startPosition)
        {
            if (!File.Exists(episode.LocalPath)) return false;
            if (!downloader.IsStreamReady) return false;

            if (startPosition == 0) return true;

            if (episode.Duration.HasValue && episode.Duration.Value.TotalMilliseconds > 0)
            {
                double bytesPerMs;
                if (downloader.TotalBytes > 0)
                {
                    bytesPerMs = downloader.TotalBytes / episode.Duration.Value.TotalMilliseconds;
                }
                else
                {
                    bytesPerMs = 16.0; 
                }

                long estimatedBytesNeeded = (long)(startPosition * bytesPerMs);
                long safetyBufferBytes = 1024 * 1024; // 1MB extra as buffer

                return downloader.DownloadedBytes > (estimatedBytesNeeded + safetyBufferBytes);
            }
            
            return downloader.DownloadedBytes > 10 * 1024 * 1024;
        }

        /// <summary>
        /// Stream a file (MP3 or one supported by NAudio)
        /// </summary>
        public async Task<bool> StreamMp3(string url, string artist, string title, Func<bool> repeatFunc)
        {
            // A string that does not parse as an absolute URI returns false without touching
            // playback.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return await StreamMp3(uri, artist, title, repeatFunc);
            }
            return false;
        }

        /// <summary>
        /// Stream a file (MP3 or one supported by NAudio)
        /// </summary>
        public async Task<bool> StreamMp3(Uri url, string artist, string title, Func<bool> repeatFunc)
        {
            // Stops current playback, empties the queue, loads a stream player and starts it,
            // returning whether it reports playing afterwards. A repeat callback, when given, is
            // asked at track end whether to restart the same stream.
            try
            {
                if (url == null) return false;
                bool isActive;
                lock (_lock) { isActive = trackPlayer != null; }
                if (isActive)
                {
                    await Stop();
                }

                musicFiles.Clear();
                System.Drawing.Bitmap coverArt = null;
                if (!LoadTrack(url, artist, title, coverArt))
                {
                    return false;
                }

                MediaFoundationTrackPlayer p;
                lock (_lock) { p = trackPlayer; }
                if (repeatFunc != null && p != null)
                {
                    // Added alongside the OnTrackEnded handler that LoadTrack attaches, so both
                    // run when the stream ends.
                    p.OnTrackEnded += (s, e) =>
                    {
                        if (repeatFunc())
                        {
                            StreamMp3(url, artist, title, repeatFunc).FireAndForget();
                        }
                    };
                }

                MediaFoundationTrackPlayer p2;
                lock (_lock) { p2 = trackPlayer; }
                p2?.Play();
                RaisePlayStateChanged();
                UpdateInfo();

                lock (_lock)
                {
                    return trackPlayer?.IsPlaying ?? false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError($"MusicPlayer: Error streaming url '{url}': {e.GetErrorMessage()}");
                return false;
            }
        }

        /// <summary>
        /// Stream a file
        /// </summary>
        public async Task StreamMusic(Uri url, Func<bool> repeatFunc)
        {
            // Falls back to downloading the whole file when streaming fails or does not report
            // playing.
            if (!await StreamMp3(url, null, null, repeatFunc))
            {
                await PlayMp3Url(url, repeatFunc);
            }
        }

        /// <summary>
        /// Play an MP3 URL (download then play)
        /// </summary>
        public async Task PlayMp3Url(Uri url, Func<bool> repeatFunc)
        {
            // Downloads the file into the cache with progress in the title, then plays it like a
            // local file. The repeat handler restarts only while the provider still shows this
            // download's metadata, which keeps it from replaying after another source has taken
            // over.
            try
            {
                if (url == null) return;
                bool isActive;
                lock (_lock) { isActive = trackPlayer != null; }
                if (isActive)
                {
                    await Stop();
                }
                else
                {
                    downloadCanceler.Cancel();
                    downloadCanceler = new CancellationTokenSource();
                }

                // The last URL segment is used only in the progress text; DownloadMp3 derives the
                // cache name separately.
                var filename = url.Segments.Last();
                var metadata = new AudioMetadata
                {
                    Title = $"Downloading " + filename + "... Please wait...",
                };

                ScreenManager.SetAudioProvider(audioProvider);
                audioProvider.UpdateInfo(metadata);
                // A null path means the download was cancelled or failed, and then nothing is
                // played.
                var path = await DownloadMp3(url, (percentage) =>
                {
                    metadata.Title = $"Downloading {filename}... {percentage}%";
                    audioProvider.UpdateInfo(metadata);
                }, downloadCanceler.Token);

                if (path != null)
                {
                    musicFiles.Clear();
                    await LoadTrack(path);
                    
                    if (repeatFunc != null)
                    {
                        MediaFoundationTrackPlayer p;
                        lock (_lock) { p = trackPlayer; }
                        if (p != null)
                        {
                            p.OnTrackEnded += (s, e) =>
                            {
                                if (ScreenManager.AudioProvider.Metadata.Equals(metadata))
                                {
                                    if (repeatFunc())
                                    {
                                        PlayMp3Url(url, repeatFunc).FireAndForget();
                                    }
                                }
                            };
                        }
                    }

                    MediaFoundationTrackPlayer p2;
                    lock (_lock) { p2 = trackPlayer; }
                    p2?.Play();
                    RaisePlayStateChanged();
                    UpdateInfo();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error playing url '{url}': {ex.GetErrorMessage()}");
            }
        }

        /// <summary>
        /// Caches under musicCacheFolder/mp3 by the URL's file name and reuses an existing file
        /// without downloading again. It copies in 8 KB chunks, reporting a percentage only when
        /// Content-Length is known; on cancellation or error it deletes the partial file and
        /// returns null.
        /// </summary>
        private async Task<string> DownloadMp3(Uri uri, Action<int> onProgressUpdate, CancellationToken token)
        {
            var filename = Path.GetFileName(uri.AbsoluteUri);
            var localPath = Path.Combine(musicCacheFolder, "mp3", filename);
            
            if (File.Exists(localPath))
            {
                return token.IsCancellationRequested ? null : localPath;
            }

            string result = null;
            try
            {
                Directory.CreateDirectory(Path.Combine(musicCacheFolder, "mp3"));

                using var response = await HttpHelper.Client.GetAsync(
                    uri,
                    HttpCompletionOption.ResponseHeadersRead,
                    token).ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                var contentLength = response.Content.Headers.ContentLength ?? -1L;

                using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var fs = new FileStream(
                    localPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read,
                    bufferSize: 8192,
                    useAsync: true);

                byte[] buffer = new byte[8192];
                int read;
                long totalRead = 0;

                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    totalRead += read;

                    if (contentLength > 0)
                    {
                        // Multiplying in long keeps large sizes from overflowing; example:
                        // 1,000,000 of 4,000,000 bytes reports 25.
                        int percentage = (int)(totalRead * 100 / contentLength);
                        onProgressUpdate?.Invoke(percentage);
                    }

                    if (token.IsCancellationRequested)
                        break;
                }

                result = token.IsCancellationRequested ? null : localPath;
            }
            catch (OperationCanceledException)
            {
                result = null;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error downloading url " + uri.AbsoluteUri + ": " + ex.GetErrorMessage());
                result = null;
            }

            if (result == null)
            {
                try { File.Delete(localPath); } catch { }
            }
            return result;
        }

        /// <summary>
        /// A finished podcast episode has its saved position reset to zero before PlayNext moves to
        /// the next episode. A finished audiobook file advances to the next one, and after the last
        /// file it stops and saves a state with no file at position zero, so the book restarts from
        /// the beginning next time. Anything else advances the queue.
        /// </summary>
        private void OnTrackEnded(object sender, EventArgs args)
        {
            var trackPath = trackPlayer?.Path ?? CurrentPath;
            
            if (podcastManager.CurrentEpisode != null)
            {
                trackPath = podcastManager.CurrentEpisode.Url?.AbsoluteUri;
                podcastManager.CurrentEpisode.Position = 0;
                // reset the saved position to the start when the episode ends
                ScreenManager.MemoryManager.SavePodcastEpisode(podcastManager.CurrentEpisode);
            }
            else if (!string.IsNullOrWhiteSpace(currentAudiobookId))
            {
                if (TryNavigateToAdjacentAudiobookFile(1))
                {
                    return;
                }

                var completedAudiobookId = currentAudiobookId;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Stop();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }

                    // Runs after Stop, whose own save would otherwise leave the end-of-book
                    // position as the resume point.
                    SaveAudiobookPlaybackState(completedAudiobookId, null, 0, DateTime.UtcNow);
                    currentAudiobookId = null;
                    currentAudiobookFileIndex = -1;
                });
                return;
            }

            PlayNext();
        }

        /// <summary>
        /// Pause playback of the current music.
        /// </summary>
        public void Pause()
        {
            // Acts as a toggle: a playing track is paused and its position saved, and a paused
            // track plays again.
            MediaFoundationTrackPlayer p;
            lock (_lock) { p = trackPlayer; }
            if (p != null)
            {
                if (p.IsPlaying)
                {
                    p.Pause();
                    StoreCurrentPosition();
                }
                else
                {
                    p.Play();
                }
            }
            RaisePlayStateChanged();
        }

        /// <summary>
        /// Resume the current music.
        /// </summary>
        public void Resume()
        {
            Resume(true);
        }

        /// <summary>
        /// For audiobooks and podcasts, asks Resume for a 10-second rewind only on the first resume
        /// of a new track or when at least five seconds have passed since the last one. Example:
        /// two resumes two seconds apart on the same track rewind once.
        /// </summary>
        internal void ResumeAfterGameEvent()
        {
            var rewindForContext = false;
            lock (_lock)
            {
                if (trackPlayer != null &&
                    (currentAudiobookId != null || podcastManager.CurrentEpisode != null))
                {
                    var now = DateTime.UtcNow;
                    rewindForContext = playbackSessionId != lastGameEventRewindPlaybackSessionId ||
                                       now - lastGameEventRewindUtc >= GameEventResumeRewindDebounce;
                    if (rewindForContext)
                    {
                        lastGameEventRewindPlaybackSessionId = playbackSessionId;
                        lastGameEventRewindUtc = now;
                    }
                }
            }

            Resume(rewindForContext);
        }

        /// <summary>
        /// Rewinds only for audiobooks or podcasts; a failed skip is logged and playback still
        /// resumes.
        /// </summary>
        private void Resume(bool rewindForContext)
        {
            MediaFoundationTrackPlayer p;
            lock (_lock) { p = trackPlayer; }
            if (p != null)
            {
                if (rewindForContext && (currentAudiobookId != null || podcastManager.CurrentEpisode != null))
                {
                    try
                    {
                        p.Skip(-10);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Failed to skip back 10 seconds on current audio file: " + ex.Message);
                        Trace.TraceInformation(ex.ToString());
                    }
                }
                p.Play();
            }
            RaisePlayStateChanged();
        }

        /// <summary>
        /// Stop the current music, throwing away the current playback position.
        /// If resumed play music from the beginning.
        /// </summary>
        public async Task Stop()
        {
            // cancel any pending download
            downloadCanceler.Cancel();
            // The player is taken out and its position saved under the lock, so no other call can
            // start using it while it is being stopped.
            downloadCanceler = new CancellationTokenSource();

            MediaFoundationTrackPlayer toStop;
            lock (_lock) 
            { 
                toStop = trackPlayer; 
                try { StoreCurrentPosition(toStop); } catch { }
                trackPlayer = null; 
                currentAudiobookId = null;
                currentAudiobookFileIndex = -1;
            }

            if (toStop != null)
            {
                // Detached first so stopping does not fire the end-of-track logic and advance to
                // another file.
                toStop.OnTrackEnded -= OnTrackEnded;
                await toStop.Stop();
                RaisePlayStateChanged();
                try { toStop.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Load cached/saved information about the music.
        /// </summary>
        private void LoadCachedInfo()
        {
            // Loads folders, audiobook states, metadata cache and podcasts through the memory
            // manager; a duplicate id makes ToDictionary throw, which skips the rest of the load
            // and leaves the defaults in place.
            try
            {
                var folders = ScreenManager.MemoryManager.GetMusicFolders();
                // This dictionary uses the default comparer, so folder paths match
                // case-sensitively, unlike the audiobook maps.
                musicFolders = folders.ToDictionary(k => k.Id, v => v);

                var audiobookStates = ScreenManager.MemoryManager.GetAudiobookPlaybackStates();
                var loadedAudiobookStates = audiobookStates.ToDictionary(k => k.Id, v => v, StringComparer.OrdinalIgnoreCase);

                var cachedAudiobookMetadata = ScreenManager.MemoryManager.GetCachedAudiobookMetadata();
                var loadedAudiobookMetadata = cachedAudiobookMetadata.ToDictionary(k => k.Id, v => v, StringComparer.OrdinalIgnoreCase);

                lock (_audiobookStateLock)
                {
                    audiobookPlaybackStates = loadedAudiobookStates;
                    audiobookMetadataCache = loadedAudiobookMetadata;
                }

                var podcastList = ScreenManager.MemoryManager.GetPodcasts();
                podcasts = [.. podcastList];
                
                // Cleanup old episodes to conserve disk space
                podcastManager.CleanupOldEpisodes(podcasts);
            }
            catch (Exception ex)
            {
                Trace.TraceError("MusicPlayer.LoadCachedInfo failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Save information about the current playing position.
        /// </summary>
        public void SaveCachedInfo()
        {
            // Public entry point for saving; errors are logged instead of reaching the caller.
            try
            {
                StoreCurrentPosition();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while saving cached info: " + ex.GetErrorMessage());
            }
        }

        /// <summary>
        /// Saves in one of three ways by mode: a podcast episode stores its millisecond position
        /// and last-played time, with missing ids filled from its URLs; an audiobook stores its
        /// file and a position rewound by 30 seconds; music stores path and position on the nearest
        /// registered folder. The override lets Stop and Dispose save a player that has already
        /// been taken out of trackPlayer.
        /// </summary>
        private void StoreCurrentPosition(MediaFoundationTrackPlayer playerOverride = null)
        {
            try
            {
                if (podcastManager.CurrentEpisode != null)
                {
                    lock (_lock)
                    {
                        var p = playerOverride ?? trackPlayer;
                        podcastManager.CurrentEpisode.Position = (long?)(p?.CurrentTime?.TotalMilliseconds ?? 0);
                    }
                    
                    podcastManager.CurrentEpisode.LastPlayed = DateTime.UtcNow;

                    var ep = podcastManager.CurrentEpisode;
                    if (ep.Feed != null)
                    {
                        if (string.IsNullOrEmpty(ep.Id) && ep.Url != null) ep.Id = ep.Url.ToString();
                        if (string.IsNullOrEmpty(ep.PodcastId) && ep.Feed.Url != null) ep.PodcastId = ep.Feed.Url.ToString();
                        
                        ScreenManager.MemoryManager.SavePodcastEpisode(ep);
                    }
                    else if (podcastManager.CurrentEpisode.Feed != null)
                    {
                        ScreenManager.MemoryManager.SavePodcast(podcastManager.CurrentEpisode.Feed);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(currentAudiobookId))
                {
                    long positionMs;
                    string currentFile;
                    lock (_lock)
                    {
                        var p = playerOverride ?? trackPlayer;
                        positionMs = (long?)(p?.CurrentTime?.TotalMilliseconds ?? 0) ?? 0;
                        currentFile = p?.Path;
                    }

                    // Example: 45,000 ms is saved as 15,000 ms, and anything under 30,000 ms is
                    // saved as 0.
                    var adjustedPosition = Math.Max(0, positionMs - (long)AudiobookResumeRewind.TotalMilliseconds);
                    SaveAudiobookPlaybackState(currentAudiobookId, currentFile, adjustedPosition, DateTime.UtcNow);
                }
                else
                {
                    string trackPath = null;
                    
                    TimeSpan? currentTime = null;
                    lock (_lock)
                    {
                        var p = playerOverride ?? trackPlayer;
                        // CurrentPath takes _lock again, which Monitor allows on the same thread.
                        trackPath = p?.Path ?? CurrentPath;
                    }
                    lock (_lock)
                    {
                        var p = playerOverride ?? trackPlayer;
                        currentTime = p?.CurrentTime;
                    }

                    if (!string.IsNullOrEmpty(trackPath))
                    {
                        long positionMs = (long)(currentTime?.TotalMilliseconds ?? 0);

                        // Only save state if the file still exists on disk.
                        if (File.Exists(trackPath))
                        {
                            // Files outside every registered folder are not saved.
                            var fi = FindMusicFolderForFile(trackPath);
                            if (fi != null)
                            {
                                fi.CurrentlyPlaying = trackPath;
                                fi.CurrentlyPlayingPosition = positionMs;
                                fi.LastPlayed = DateTime.UtcNow;
                                ScreenManager.MemoryManager.SaveMusicFolder(fi);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("MusicPlayer.StoreCurrentPosition failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks up from the file's directory to the root and returns the first registered folder.
        /// Example: Music/Album/CD1/x.mp3 resolves to the entry for Music/Album when that is the
        /// nearest registered one.
        /// </summary>
        private MusicFolder FindMusicFolderForFile(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                while (dir != null)
                {
                    if (musicFolders.TryGetValue(dir, out MusicFolder folder))
                    {
                        return folder;
                    }
                    dir = Directory.GetParent(dir)?.FullName;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Clamps negative positions to zero, updates memory under the state lock, then persists; a
        /// blank id saves nothing.
        /// </summary>
        private void SaveAudiobookPlaybackState(string audiobookId, string currentFile, long position, DateTime lastPlayed)
        {
            if (string.IsNullOrWhiteSpace(audiobookId))
            {
                return;
            }

            var state = new AudiobookPlaybackState
            {
                Id = audiobookId,
                CurrentFile = currentFile,
                Position = Math.Max(0, position),
                LastPlayed = lastPlayed
            };

            lock (_audiobookStateLock)
            {
                audiobookPlaybackStates[audiobookId] = state;
            }

            ScreenManager.MemoryManager.SaveAudiobookPlaybackState(state);
        }

        /// <summary>
        /// Download the podcast feed from the user supplied URL.
        /// </summary>
        /// <param name="url">URL provided by the user.</param>
        public async Task<Podcast> GetPodcastFeed(Uri url, CancellationToken cancellationToken)
        {
            // Passes straight through to the podcast manager.
            return await podcastManager.DownloadFeed(url, cancellationToken);
        }

        /// <summary>
        /// Relative seek on the loaded player; negative values move back.
        /// </summary>
        private void Skip(int seconds)
        {
            MediaFoundationTrackPlayer p;
            lock (_lock) { p = trackPlayer; }
            if (p != null)
            {
                p.Skip(seconds);
            }
        }

        /// <summary>
        /// Called by the provider's volume override; the new volume applies to the current player
        /// only, and LoadTrack copies the provider's volume into each new one.
        /// </summary>
        private void UpdateVolume(float value)
        {
            MediaFoundationTrackPlayer p;
            lock (_lock) { p = trackPlayer; }
            if (p != null)
            {
                p.Volume = value;
            }
        }

        /// <summary>
        /// Is the direcory being checked in Options.
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public bool IsSelected(string folderName)
        {
            // Names not in the map report false, even though ProcessDir scans such folders.
            return selectedFolder.ContainsKey(folderName) ? selectedFolder[folderName] : false;
        }

        internal bool IsPlayingEpisode(PodcastEpisode episode)
        {
            // Compares by reference, so only the same episode object counts, not an equal copy.
            return IsPlaying && ReferenceEquals(podcastManager.CurrentEpisode, episode);
        }

        internal bool IsPlayingAudiobook(string path)
        {
            // The id is the file path for single-file books and the source id for folder books.
            return IsPlaying && !string.IsNullOrWhiteSpace(currentAudiobookId) && currentAudiobookId.Equals(path, StringComparison.OrdinalIgnoreCase);
        }

        private bool disposedValue;
        /// <summary>
        /// Non-null means audiobook mode: it turns off shuffle, changes next/previous, decides how
        /// positions are saved and relabels the provider's source.
        /// </summary>
        private string currentAudiobookId;
        private System.Threading.Timer autoSaveTimer;

        /// <summary>
        /// Disposes
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Takes the player out under the lock, saves and disposes it, then disposes the
            // manager, timer and cancelers; later calls do nothing once disposedValue is set.
            if (!disposedValue)
            {
                if (disposing)
                {
                    MediaFoundationTrackPlayer p = null;
                    lock (_lock)
                    {
                        p = trackPlayer;
                        trackPlayer = null;
                    }
                    try { StoreCurrentPosition(p);
                    }
                    catch { }
                    try { p?.Dispose(); } catch { }

                    podcastManager?.Dispose();
                    autoSaveTimer?.Dispose();

                    downloadCanceler?.Dispose();
                    downloadCanceler = null;
                    podcastDownloadCanceler?.Cancel();
                    podcastDownloadCanceler?.Dispose();
                    podcastDownloadCanceler = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes
        /// </summary>
        public void Dispose()
        {
            // Suppresses finalization; there is no finalizer here, so this has no effect unless a
            // subclass adds one.
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// One search request: the URL to fetch and a short description that is stored as
        /// MatchedQuery in the cache.
        /// </summary>
        private sealed class OpenLibraryLookup
        {
            public string Url { get; init; }
            public string QueryDescription { get; init; }
        }

        /// <summary>
        /// Adapter between the app's audio-provider controls and this player, holding a
        /// back-reference so it can call the outer class's private methods and read its mode
        /// fields.
        /// </summary>
        internal class MusicAudioProvider : AudioProvider
        {
            private readonly MusicPlayer player;

            /// <summary>
            /// The player is updated before the base class records the new volume.
            /// </summary>
            protected override void UpdateVolume(float newVolume)
            {
                player.UpdateVolume(newVolume);
                base.UpdateVolume(newVolume);
            }

            /// <summary>
            /// Title as displayed in the OLED footer.
            /// </summary>
            public override string ShortTitle
            {
                // Podcasts show the episode title with the chapter in brackets, other tracks show
                // the chapter title alone, and without a chapter the song or title is shown.
                get
                {
                    if (player.podcastManager.CurrentEpisode != null)
                    {
                        if (CurrentChapter != null && !string.IsNullOrWhiteSpace(CurrentChapter.Title))
                        {
                            return player.podcastManager.CurrentEpisode.Title + " (" + CurrentChapter.Title + ")";
                        }
                        return player.podcastManager.CurrentEpisode.Title;
                    }
                    
                    if (CurrentChapter != null && !string.IsNullOrWhiteSpace(CurrentChapter.Title))
                    {
                        return CurrentChapter.Title;
                    }
                    
                    return CurrentSong ?? CurrentTitle;
                }
            }

            /// <summary>
            /// Labels the source "Audiobook" while one is active and otherwise defers to the base
            /// label.
            /// </summary>
            public override string Source
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(player.currentAudiobookId))
                    {
                        return base.Source;
                    }

                    return "Audiobook";
                }
            }

            /// <summary>
            /// Audiobooks scroll the footer at half speed.
            /// </summary>
            public override double FooterScrollSpeedMultiplier
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(player.currentAudiobookId))
                    {
                        return 1;
                    }

                    return 0.5;
                }
            }

            public override TimeSpan? CurrentTime
            {
                get
                {
                    return player.CurrentTime;
                }
            }

            public override TimeSpan? CurrentDuration
            {
                get
                {
                    return player.CurrentDuration;
                }
            }

            /// <summary>
            /// Reads and writes as false while an audiobook is active, so shuffle can never turn on
            /// mid-book.
            /// </summary>
            public override bool IsShuffle
            {
                get
                {
                    return string.IsNullOrWhiteSpace(player.currentAudiobookId) ? base.IsShuffle : false;
                }

                set
                {
                    base.IsShuffle = string.IsNullOrWhiteSpace(player.currentAudiobookId) ? value : false;
                }
            }

            /// <summary>
            /// Mirrors every play-state change into the base IsPlaying so the display follows
            /// playback.
            /// </summary>
            public MusicAudioProvider(MusicPlayer mp) : base("Music", mp.ScreenManager)
            {
                player = mp;
                player.PlayStateChanged += (s, e) => IsPlaying = e.IsPlaying;
            }

            /// <summary>
            /// Start next track.
            /// </summary>
            public override void Next()
            {
                // Uses the same chapter, file, episode and queue order as PlayNext.
                player.PlayNext();
            }

            /// <summary>
            /// Pause current track.
            /// </summary>
            public override void TogglePause()
            {
                player.Pause();
            }

            /// <summary>
            /// Resume paused track
            /// </summary>
            public override void Resume()
            {
                player.Resume();
            }

            /// <summary>
            /// Routes to the debounced rewind, unlike Resume, which always rewinds for audiobooks
            /// and podcasts.
            /// </summary>
            protected override void ResumeAfterGameEvent()
            {
                player.ResumeAfterGameEvent();
            }

            /// <summary>
            /// Skip to the previous track.
            /// </summary>
            public override void Previous()
            {
                player.PlayPrevious();
            }

            /// <summary>
            /// Ignored during an audiobook; otherwise it flips shuffle, which reorders the queue.
            /// </summary>
            public override void Shuffle()
            {
                if (!string.IsNullOrWhiteSpace(player.currentAudiobookId))
                {
                    return;
                }

                player.IsShuffle = !player.IsShuffle;
            }

            /// <summary>
            /// Stop playback.
            /// </summary>
            public override void StopPlayback()
            {
                player.Stop().FireAndForget();
            }

            /// <summary>
            /// SkipBack and SkipForward share one path, with the sign showing the direction.
            /// </summary>
            public override void SkipBack(int seconds)
            {
                Skip(-seconds);
            }

            public override void SkipForward(int seconds)
            {
                Skip(seconds);
            }

            /// <summary>
            /// For podcasts, or when no queue entry is current, this is a plain relative seek.
            /// Otherwise a skip past either end of the track carries over into neighbouring queued
            /// files using their durations. Example: at 5 s, skipping back 30 s onto a 200 s
            /// previous track lands at 175 s; at 190 s of 200 s, skipping forward 30 s lands 20 s
            /// into the next track.
            /// </summary>
            private void Skip(int delta)
            {
                if (player.podcastManager.CurrentEpisode != null || player.current == null)
                {
                    // podcast, keep it simple
                    player.Skip(delta);
                    return;
                }

                double now = player.CurrentTime?.TotalSeconds ?? 0;
                double length = player.CurrentDuration?.TotalSeconds ?? 0;
                int newPos = (int)now + delta;
                string path = null;
                
                if (newPos < 0 && delta < 0)
                {
                    // skip back to a previous track or restart current.
                    while (newPos < 0 && player.current != null)
                    {
                        if (player.current.Previous != null)
                        {
                            player.current = player.current.Previous;
                            path = player.current.Value;
                            var d = MediaFoundationTrackPlayer.GetDurationFromProperties(path);
                            // A neighbour with no readable duration is entered at its start.
                            newPos = d.HasValue ? newPos + (int)d.Value.TotalSeconds : 0;
                        }
                        else
                        {
                            newPos = 0;
                        }
                    }
                }
                else if (newPos > length && delta > 0)
                {
                    // skip forward to the next track.
                    while (newPos > length && player.current != null)
                    {
                        player.current = player.current.Next;
                        if (player.current == null) break;
                        newPos = newPos - (int)length;
                        path = player.current.Value;
                        var d = MediaFoundationTrackPlayer.GetDurationFromProperties(path);
                        // An unknown duration makes the length effectively infinite, which ends
                        // the loop on that track.
                        length = d?.TotalSeconds ?? double.MaxValue;
                    }
                }

                // No crossing happened, so the seek stays within the current track.
                if (path == null)
                {
                    player.Skip(delta);
                    return;
                }
                else if (player.current == null)
                {
                    // Forward past the end of the queue leaves current null, and the loaded player
                    // is resumed instead of changing track.
                    player.Play();
                    return;
                }

                // After Play loads the target from its start, the relative Skip puts playback at
                // newPos.
                _ = Task.Run(async () =>
                {
                    await player.Play(path);
                    player.Skip(newPos);
                });
            }
        }
    }
}
