/*
 * Plays one audio track, from a local file or a URI, through NAudio's MediaFoundationReader on a
 * dedicated long-running task, with volume, seeking, pause/resume, skipping and track metadata.
 * Play first normalizes the path, checks that a local file exists and reads metadata (TagLib
 * first, then the Windows Shell property system), including ID3v2 or MP4 chapters. PlayLoop owns
 * the reader and output device while it runs. It polls the volatile playbackState, a skip queue
 * and the chapter list at most every 250 ms and turns the state into Play/Pause calls on the
 * output. Stop cancels the loop and waits up to a second, while a natural end raises OnTrackEnded
 * after the loop's task has finished. Position or CurrentTime set while nothing is playing are
 * stored and applied when the next loop opens the reader.
 */
using AudioStreamer;
using EliteG19s.Utilities;
using Microsoft.WindowsAPICodePack.Shell;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TagLib;
using Path = System.IO.Path;

namespace EliteG19s.Music;

public class MediaFoundationTrackPlayer : IDisposable
{
    /// <summary>
    /// Local file path or absolute URI string; PrepareLocalTrack rewrites it on each Play, and
    /// PlayLoop opens whatever it holds.
    /// </summary>
    private string path;
    /// <summary>
    /// Skip enqueues from any thread and PlayLoop drains it on each pass; requests made while no
    /// loop runs stay queued for the next Play.
    /// </summary>
    private readonly ConcurrentQueue<int> skipRequests = new ConcurrentQueue<int>();
    private Task? playTask = null;
    private System.Threading.CancellationTokenSource? playCancellation = null;
    /// <summary>
    /// Volatile because caller threads (Pause, Resume, Stop, Play) and the playback thread,
    /// including the PlaybackStopped handler, all write it.
    /// </summary>
    private volatile PlaybackState playbackState = PlaybackState.Stopped;
    /// <summary>
    /// Non-null only while PlayLoop has a reader open; Position and CurrentTime use this to choose
    /// between a live seek and a deferred start offset.
    /// </summary>
    private MediaFoundationReader? mf = null;
    private bool disposedValue;
    /// <summary>
    /// Rebuilt by each PlayLoop around the new reader, so the Volume setter can only reach the
    /// current one.
    /// </summary>
    private VolumeWaveProvider16? volumeProvider;
    private IAudioDeviceManager _audioDeviceManager;
    private float _volume;
    private readonly bool skipMetadataRetrieval;

    public float Volume
    {
        get => _volume;
        set
        {
            // Stored first so a later PlayLoop starts its new provider at this volume.
            _volume = value;
            if (volumeProvider != null)
            {
                volumeProvider.Volume = _volume;
            }
        }
    }
    /// <summary>
    /// Replaced by PrepareLocalTrack for local files unless metadata retrieval is skipped, so
    /// constructor-supplied values may not survive Play.
    /// </summary>
    public AudioMetadata Metadata { get; private set; }
    public event EventHandler? OnTrackEnded = null;
    public event EventHandler? OnTrackStopped = null;
    public event EventHandler? OnTrackError = null;

    /// <summary>
    /// Raised when playback crosses into a new chapter (during playback). The event provides the new chapter.
    /// </summary>
    public event EventHandler<ChapterChangedEventArgs>? OnChapterChanged = null;

    /// <summary>
    /// Deferred start offset used by PlayLoop: a positive initialTime wins, otherwise
    /// initialPosition (a byte offset, 0 by default) is applied.
    /// </summary>
    private TimeSpan initialTime = TimeSpan.Zero;
    private long initialPosition = 0;

    public bool IsPlaying => playbackState == PlaybackState.Playing;
    public long? Position
    {
        // Byte position in the decoded stream of the live reader; null when nothing is playing.
        get => mf?.Position;
        set
        {
            // Assigning null is ignored.
            if (value.HasValue)
            {
                if (mf != null)
                {
                    mf.Position = value.Value;
                } else
                {
                    initialPosition = value.Value;
                    // Clears the time so that PlayLoop applies this byte offset instead.
                    initialTime = TimeSpan.Zero;
                }
            }
        }
    }
    public string Path { get => path; }
    public TimeSpan? CurrentTime
    {
        get => mf?.CurrentTime;
        set
        {
            if (value.HasValue)
            {
                if (mf != null)
                {
                    mf.CurrentTime = value.Value;
                } else
                {
                    initialTime = value.Value;
                    // Clears the byte offset; PlayLoop prefers a positive initialTime anyway.
                    initialPosition = 0;
                }
            }
        }
    }
    /// <summary>
    /// Comes from the Shell duration property, so it stays null for streamed URIs or when the
    /// property is missing.
    /// </summary>
    public TimeSpan? CurrentDuration { get; private set; }

    public MediaFoundationTrackPlayer(string path, IAudioDeviceManager audioDeviceManager)
    {
        _audioDeviceManager = audioDeviceManager;
        // A null path becomes "", so the title falls back to an empty string.
        this.path = path ?? "";
        Metadata = new AudioMetadata
        {
            Station = "Music",
            Title = System.IO.Path.GetFileNameWithoutExtension(this.path)
        };
    }

    /// <summary>
    /// Create a player for a local file but provide a metadata override
    /// </summary>
    /// <param name="skipMetadataRetrieval">If true, skip reading/generating metadata; only fetch duration.</param>
    public MediaFoundationTrackPlayer(string path, IAudioDeviceManager audioDeviceManager, AudioMetadata metadataOverride, bool skipMetadataRetrieval = false)
    {
        _audioDeviceManager = audioDeviceManager;
        this.path = path ?? "";
        this.skipMetadataRetrieval = skipMetadataRetrieval;
        // A null override falls back to the same file-name-based metadata as the first
        // constructor.
        Metadata = metadataOverride ?? new AudioMetadata
        {
            Station = "Music",
            Title = System.IO.Path.GetFileNameWithoutExtension(this.path)
        };
    }
    public MediaFoundationTrackPlayer(Uri uri, string? artist, string? title, Bitmap? coverArt, IAudioDeviceManager audioDeviceManager)
    {
        _audioDeviceManager = audioDeviceManager;
        this.path = uri?.AbsoluteUri ?? "";
        Metadata = new AudioMetadata
        {
            Station = "Music",
            Artist = artist,
            Title = title ?? System.IO.Path.GetFileNameWithoutExtension(path),
            CoverArt = coverArt
        };
    }

    /// <summary>
    /// Normalizes the path, checks existence and loads metadata; Play calls it every time, even
    /// while a loop is already running.
    /// </summary>
    private void PrepareLocalTrack(string path)
    {
        // remove .\ from the start of the filename
        path = path.Replace(".\\", "");
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            // Non-file URIs are streamed as given and keep the metadata passed to the constructor.
            if (!uri.IsFile)
            {
                this.path = path;
                return;
            }
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = uri.LocalPath;
            }
        }
        // Stored before the existence check so metadata readers and PlayLoop use the normalized
        // form.
        this.path = path;
        // Runs on every Play. A local file that is missing makes Play throw FileNotFoundException.
        if (!System.IO.File.Exists(path))
        {
            throw new FileNotFoundException("File not found", path);
        }


        // With skipping on, Metadata keeps the constructor's value and only CurrentDuration is
        // refreshed.
        if (!skipMetadataRetrieval)
        {
            RetrieveMetadata();
        } else {
            // Minimal retrieval: only get duration to keep MF path fast.
            CurrentDuration = GetDurationFromProperties(path);
        }
    }

    /// <summary>
    /// Builds a fresh AudioMetadata from TagLib tags, with performers first, then album artists,
    /// and the file name as title. Chapter and cover-art failures are logged without losing the
    /// rest, while any other failure falls back to the Shell reader.
    /// </summary>
    private void RetrieveMetadata()
    {
        try
        {
            using var file = TagLib.File.Create(path);
            string title = file.Tag.Title;
            string? artist = file.Tag.JoinedPerformers;
            if (string.IsNullOrEmpty(artist))
            {
                artist = file.Tag.JoinedAlbumArtists;
            }
            string? album = file.Tag.Album;
            CurrentDuration = GetDurationFromProperties(path);
            if (string.IsNullOrEmpty(title))
            {
                title = System.IO.Path.GetFileNameWithoutExtension(path);
            }

            Metadata = new AudioMetadata
            {
                Station = "Music",
                Title = title,
                Artist = artist,
                Album = album
            };

            // Try to extract chapters (if present in tags)
            try
            {
                var chaptersEnum = ExtractChaptersFromTagFile(file);
                if (chaptersEnum != null)
                {
                    Metadata.Chapters = new List<AudioChapter>(chaptersEnum);
                }
            }
            catch (Exception ex) {
                Trace.TraceInformation(ex.ToString());
            }

            TagLib.IPicture[] pictures = file.Tag.Pictures;
            Bitmap? bitmap = null;
            if (pictures != null)
            {
                // Stops at the first picture that decodes into a Bitmap; pictures that fail are
                // logged and the next is tried.
                for (int i = 0; i < pictures.Length && bitmap == null; i++)
                {
                    try
                    {

                        var picture = pictures[i];
                        ByteVector data = picture.Data;
                        {
                            using MemoryStream stream = new(data.Data);
                            // Copying into a new Bitmap detaches the image from the MemoryStream,
                            // which GDI+ would otherwise need to keep open after the block
                            // disposes it.
                            bitmap = new Bitmap(Image.FromStream(stream));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }
                }
            }



            // Stays null when the file has no pictures or none decode.
            Metadata.CoverArt = bitmap;
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());

            RetrieveMetadataFromShell();
        }
    }
    /// <summary>
    /// Fallback using the Windows property system. Title is replaced only when null, but artist
    /// also when empty. If anything here throws, the metadata is reduced to the file-name title and
    /// CurrentDuration is left unchanged.
    /// </summary>
    private void RetrieveMetadataFromShell()
    {
        try
        {
            ShellFile shell = ShellFile.FromFilePath(path);

            string? title = shell.Properties.System.Title.Value;
            if (title == null)
            {
                title = System.IO.Path.GetFileNameWithoutExtension(path);
            }
            string? artist = shell.Properties.System.Music.DisplayArtist.Value;
            if (string.IsNullOrEmpty(artist))
            {
                artist = shell.Properties.System.Music.AlbumArtist.Value;
            }
            string? album = shell.Properties.System.Music.AlbumTitle.Value;

            ulong? duration = shell.Properties.System.Media.Duration.Value;
            if (duration.HasValue)
            {
                // The Shell reports duration in 100-nanosecond units: 1,800,000,000 / 10000 =
                // 180,000 ms, i.e. 3 minutes.
                CurrentDuration = TimeSpan.FromMilliseconds(duration.Value / 10000.0);
            }
            Bitmap? bitmap;
            try
            {
                // ThumbnailOnly refuses icon substitutes, so files without a real thumbnail throw
                // here and end up with no cover art.
                shell.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
                bitmap = shell.Thumbnail.LargeBitmap;

            }
            catch
            {
                bitmap = null;

            }
            Metadata = new AudioMetadata
            {
                Station = "Music",
                Album = album,
                Artist = artist,
                Title = title,
                CoverArt = bitmap,
            };

        }
        catch
        {
            Metadata = new AudioMetadata
            {
                Station = "Music",
                Title = System.IO.Path.GetFileNameWithoutExtension(path),
            };
        }
    }

    /// <summary>
    /// Attempt to extract embedded chapters/table-of-contents using TagLib# for ID3v2 (MP3) style chapters.
    /// Returns null if no chapters found or parsing fails.
    /// </summary>
    private IEnumerable<AudioChapter>? ExtractChaptersFromTagFile(TagLib.File file)
    {
        // Chapters are collected in ID3v2 frame order; each frame is handled in its own try so one
        // bad frame does not drop the others.
        var chaptersList = new List<AudioChapter>();
        try
        {
            // TagLib#: look for ID3v2 tag which may contain CHAP and/or CTOC frames
            if (file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3)
            {
                var frames = id3.GetFrames().ToList();
                // Counts chapter frames only and is passed to the title helper as the chapter's
                // ordinal.
                int index = 0;
                foreach (var frame in frames)
                {
                    try
                    {
                        if (frame is TagLib.Id3v2.ChapterFrame chapterFrame)
                        {
                            // Map to the cross-platform AudioChapter model
                            var ch = new AudioChapter
                            {
                                Id = chapterFrame.Id,
                                // Convert uint (unsigned) to long?
                                StartMilliseconds = chapterFrame.StartMilliseconds,
                                EndMilliseconds = chapterFrame.EndMilliseconds,
                                StartByteOffset = chapterFrame.StartByteOffset,
                                EndByteOffset = chapterFrame.EndByteOffset,
                            };

                            // Defaults
                            ch.Title = null;

                            // Use helper to extract a human-readable title (TIT2 or fallback placeholders)
                            string? chosenTitle = null;
                            try
                            {
                                chosenTitle = TagLibHelpers.ExtractChapterTitle(chapterFrame, id3, index);
                                ch.Title = chosenTitle;
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceInformation(ex.ToString());
                            }

                            // Extract embedded artwork if present and persist it to the cache so consumers don't need the TagLib File open
                            try
                            {
                                var bmp = TagLibHelpers.ExtractChapterArtwork(chapterFrame);
                                if (bmp != null)
                                {
                                    // Persist to cache directory and store path on the AudioChapter
                                    string cacheDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? ".", "chapter_art_cache");
                                    string fileNameToken = ch.Id ?? $"chapter_{chaptersList.Count + 1}";
                                    string savedPath = TagLibHelpers.SaveBitmapToCache(bmp, cacheDir, fileNameToken);
                                    ch.ArtworkCachePath = savedPath;
                                    // remove in-memory reference to Image to avoid holding file-related objects
                                    try { bmp.Dispose(); } catch { }
                                    ch.Artwork = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceInformation(ex.ToString());
                            }

                            // Extract URL if present
                            try
                            {
                                ch.Url = TagLibHelpers.ExtractChapterUrl(chapterFrame);
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceInformation(ex.ToString());
                            }

                            // Ensure Title is set. If none found, prefer the reliable ID if present; otherwise use a deterministic placeholder.
                            if (string.IsNullOrEmpty(ch.Title))
                            {
                                // For a chapter with no Id and no title that is the third added,
                                // this yields "Chapter 3".
                                ch.Title = !string.IsNullOrEmpty(ch.Id) ? ch.Id : $"Chapter {chaptersList.Count + 1}";
                            }

                            chaptersList.Add(ch);
                            index++;
                        }
                        else if (frame is TagLib.Id3v2.TableOfContentsFrame toc)
                        {
                            // Table of Contents (optional): inspect child chapter ids and ensure chapters entries exist
                            foreach (var childId in toc.ChapterIds ?? new List<string>())
                            {
                                // Table-of-contents children not yet seen get placeholder entries
                                // with no times; PlayLoop's lookup treats their missing start as
                                // 0.
                                if (!chaptersList.Exists(c => c.Id == childId))
                                {
                                    var ch = new AudioChapter { Id = childId, Title = childId };
                                    chaptersList.Add(ch);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(ex.ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }

        // If nothing found yet, try mp4 parsing (AAC / m4a / m4b)
        if (chaptersList.Count == 0)
        {
            try
            {
                // The MP4 reader opens the file by path instead of using the TagLib object and is
                // tried only when ID3v2 produced nothing.
                var mp4 = EliteG19s.Music.Mp4ChapterReader.TryRead(path);
                if (mp4 != null)
                {
                    chaptersList.AddRange(mp4);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        // Returns null instead of an empty list, so RetrieveMetadata leaves Metadata.Chapters
        // unset.
        return chaptersList.Count > 0 ? chaptersList : null;
    }

    public void Play()
    {
        // Runs before the running-task check, so Play can throw FileNotFoundException and reload
        // Metadata even when it only resumes.
        PrepareLocalTrack(this.Path);

        // A loop still running is reused: Play then only restores the Playing state, which the
        // loop applies on its next pass.
        if (playTask != null && !playTask.IsCompleted)
        {
            if (playbackState != PlaybackState.Playing)
                playbackState = PlaybackState.Playing;
            return;
        }

        playCancellation = new();
        // Capture cancellation token locally to avoid CS8602 null-check race
        var token = playCancellation.Token;
        {
            // Set before the task starts so IsPlaying reports true at once.
            playbackState = PlaybackState.Playing;
            // Start a synchronous long-running task so playback runs on its own thread
            playTask = Task.Factory.StartNew(() => PlayLoop(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
    public void Pause()
    {
        // Only flags the state; PlayLoop pauses the output within one polling interval (at most
        // 250 ms).
        playbackState = PlaybackState.Paused;
    }

    public void Resume()
    {
        playbackState = PlaybackState.Playing;
    }

    /// <summary>
    /// Runs on the thread pool so callers are not blocked while waiting for the loop.
    /// </summary>
    public async Task Stop()
    {
        await Task.Run(() =>
        {
            // Set before cancelling so the PlaybackStopped handler sees Canceled, keeps
            // isNaturalEnd false and OnTrackEnded is not raised.
            playbackState = PlaybackState.Canceled;
            playCancellation?.Cancel();
            if (playTask != null && !playTask.IsCompleted)
            {
                try
                {
                    // Waits at most one second; the fields below are reset even if the loop is
                    // still finishing.
                    playTask.Wait(1000);
                }
                catch
                {
                    // Ignore wait failures during shutdown/stop
                }
            }

            playCancellation?.Dispose();
            playCancellation = null;
            playTask = null;
            // Raised on every Stop, including when nothing was playing.
            OnTrackStopped?.Invoke(this, EventArgs.Empty);
        });
    }

    public void Skip(int seconds)
    {
        // Seconds may be positive or negative and are passed unchanged to the reader's Skip.
        skipRequests.Enqueue(seconds);

    }

    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused,
        Canceled,
    }


    /// <summary>
    /// Body of the playback thread: opens reader and output, applies the start offset, then polls
    /// until the output stops, Stop cancels or an error occurs.
    /// </summary>
    private void PlayLoop(System.Threading.CancellationToken token)
    {
        var isNaturalEnd = false;
        try
        {
            playbackState = PlaybackState.Playing;

            // The local mf shadows the field inside this try block and is disposed when the method
            // leaves it; the field is set so the public seek properties reach the live reader.
            using var mf = this.mf = new MediaFoundationReader(path);

            volumeProvider = new(mf)
            {
                Volume = this.Volume
            };

            using var output = _audioDeviceManager.CreatePreferredOrDefaultOutput();
            try
            {
                output.Init(volumeProvider);


                // A natural end of the stream arrives here; it counts as natural unless Stop had
                // already set Canceled.
                output.PlaybackStopped += (s, e) =>
                {
                    isNaturalEnd = playbackState != PlaybackState.Canceled;
                    playbackState = PlaybackState.Stopped;
                };

                // The field can be cleared by Dispose from another thread between opening and
                // seeking.
                if (this.mf == null)
                {
                    return;
                }

                // The stored offset is not cleared here, so later Play calls reuse it unless it is
                // changed.
                if (initialTime > TimeSpan.Zero)
                {
                    this.mf.CurrentTime = initialTime;
                }
                else
                {
                    this.mf.Position = initialPosition;
                }
                // Also exits when the PlaybackStopped handler sets Stopped or when Dispose clears
                // the field.
                while (this.mf != null && playbackState != PlaybackState.Stopped && playbackState != PlaybackState.Canceled && !token.IsCancellationRequested)
                {
                    if (playbackState == PlaybackState.Playing && output.PlaybackState != NAudio.Wave.PlaybackState.Playing)
                        output.Play();
                    if (playbackState == PlaybackState.Paused && output.PlaybackState == NAudio.Wave.PlaybackState.Playing)
                        output.Pause();

                    // Drains every pending skip on this pass; a failed seek is logged and playback
                    // continues.
                    while (skipRequests.TryDequeue(out int secondsToSkip))
                    {
                        try
                        {
                            this.mf.Skip(secondsToSkip);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError($"Error seeking in music player: {ex.GetErrorMessage()}");
                        }
                    }

                    // Check for chapter boundary crossing and emit event when chapter changes
                    if (Metadata?.Chapters != null && Metadata.Chapters.Count > 0)
                    {
                        var nowMs = (long)mf.CurrentTime.TotalMilliseconds;
                        // With chapters [0, 60000) and [60000, open end), nowMs 75000 fails the
                        // first end check and matches the second.
                        var current = Metadata.Chapters.FirstOrDefault(c => (c.StartMilliseconds ?? 0) <= nowMs && (!c.EndMilliseconds.HasValue || nowMs < c.EndMilliseconds.Value));
                        if (current != null)
                        {
                            // Raised on every pass for the chapter containing the current time,
                            // not only when it differs from the previous pass.
                            OnChapterChanged?.Invoke(this, new ChapterChangedEventArgs(current));
                        }
                    }

                    // Dynamic delay: sleep until close to end but at most 250ms to keep controls responsive
                    var remaining = (int)(mf.TotalTime - mf.CurrentTime).TotalMilliseconds;
                    // 5000 ms left gives 250, 180 ms left gives 180, and at or past the end it
                    // polls every 100 ms until PlaybackStopped arrives.
                    var delay = remaining <= 0 ? 100 : Math.Min(250, remaining);
                    try
                    {
                        // On cancellation Wait throws an AggregateException holding a
                        // TaskCanceledException, which is handled by the AggregateException
                        // handler below.
                        Task.Delay(delay, token).Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        break; // Exit loop promptly on cancellation
                    }
                }
            }
            catch (AggregateException ex)
            {
                //  Ignore cancellation exceptions since they're expected when the device is changed.
                if (ex.InnerExceptions == null || !ex.InnerExceptions.Any(x => x is OperationCanceledException))
                {
                    Trace.TraceError($"Error in music player: {ex.GetErrorMessage()}");
                    OnTrackError?.Invoke(this, EventArgs.Empty);
                }
                return;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error in music player: {ex.GetErrorMessage()}");
                OnTrackError?.Invoke(this, EventArgs.Empty);
                return;
            }
            finally
            {
                try
                {
                    // Stops the device before the using declarations dispose the output and the
                    // reader.
                    output.Stop();
                }
                catch
                {
                    // Ignore output stop failures during shutdown
                }
            }
        }
        finally
        {
            // The try-block local is out of scope here, so this clears the field and the seek
            // properties go back to storing deferred offsets.
            mf = null;
            playbackState = PlaybackState.Stopped;
            if (isNaturalEnd)
            {
                //is natural end
                // Raised once this task has completed, so a handler calling Play starts a new loop.
                var endingTask = playTask;
                _ = Task.Run(() =>
                {
                    // This waits for the current task, so the handler runs only after PlayLoop has
                    // returned.
                    try { endingTask?.Wait(); } catch { }
                    OnTrackEnded?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }
    /// <summary>
    /// Reads the Shell duration (100-nanosecond units) for any path; returns null when the property
    /// is missing or the Shell call throws, logging the exception.
    /// </summary>
    public static System.TimeSpan? GetDurationFromProperties(string path)
    {
        try
        {
            ShellFile shell = ShellFile.FromFilePath(path);

            ulong? duration = shell.Properties.System.Media.Duration.Value;
            if (duration.HasValue)
            {
                return TimeSpan.FromMilliseconds(duration.Value / 10000.0);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
        }
        return null;
    }
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Disposes the reader and cancels the token without waiting for the loop to exit.
                mf?.Dispose();
                mf = null;
                playCancellation?.Cancel();
                playCancellation?.Dispose();
                playCancellation = null;
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        // Calling this again does nothing, because Dispose(bool) checks disposedValue first.
        GC.SuppressFinalize(this);
    }
}
