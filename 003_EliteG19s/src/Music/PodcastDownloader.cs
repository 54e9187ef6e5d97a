/*
 * Downloads one podcast episode's audio to a local file and resumes from the bytes already in that
 * file with an HTTP Range request. StartDownload streams the body in 8 KB chunks and updates the
 * byte counters that the read-only properties expose. It calls the progress callback after every
 * chunk and fires the stream-ready callback once enough bytes are on disk to play. When the body
 * has been read to its end, it sets the completion flags and the episode's IsDownloaded flag. The
 * two event-args classes carry the same progress and readiness data to subscribers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Utilities;

namespace EliteG19s.Music
{
    public class PodcastDownloader : IDisposable
    {
        private readonly PodcastEpisode episode;
        private readonly string localPath;
        /// <summary>
        /// Owned source behind Cancel; StartDownload links it with the caller's token, so either
        /// one can stop the transfer.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        private bool isComplete;
        private bool isStreamReady;
        /// <summary>
        /// Expected file size: the bytes already on disk plus the response's Content-Length, or 0
        /// when neither is known.
        /// </summary>
        private long totalBytes;
        private long downloadedBytes;

        public bool IsComplete => isComplete;
        public bool IsStreamReady => isStreamReady;
        public long TotalBytes => totalBytes;
        public long DownloadedBytes => downloadedBytes;
        /// <summary>
        /// Percent from 0 to 100; returns 0 while the total is unknown, so there is no division by
        /// zero.
        /// </summary>
        public double ProgressPercentage => totalBytes > 0 ? ((double)downloadedBytes / totalBytes) * 100 : 0;


        /// <summary>
        /// 1,048,576 bytes; once the file holds this many, it is marked playable while the rest
        /// still downloads.
        /// </summary>
        public long MinimumStreamBytes => 1024*1024; // iTunes says podcasts should be about 1MB per minute

        public PodcastDownloader(PodcastEpisode episode, string localPath)
        {
            this.episode = episode;
            this.localPath = localPath;
            this.cancellationSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancellation through Cancel or externalToken surfaces as OperationCanceledException and
        /// leaves the partial file in place, so the next call resumes from its length.
        /// </summary>
        public async Task StartDownload(CancellationToken externalToken, Action<double> onProgress, Action onStreamReady)
        {
            var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationSource.Token, externalToken);
            var token = combinedSource.Token;

            try
            {
                // The current file length is the resume offset; a missing file means starting at
                // byte 0.
                long existingLength = 0;

                if (File.Exists(localPath))
                {
                    var fi = new FileInfo(localPath);
                    existingLength = fi.Length;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, episode.Url);
                if (existingLength > 0)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingLength, null);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk rather than buffered in memory.
                using (var response = await HttpHelper.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // 416 Range Not Satisfiable means the resource is already fully and correctly downloaded
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        isComplete = true;
                        isStreamReady = true;
                        episode.IsDownloaded = true;
                        return;
                    }

                    response.EnsureSuccessStatusCode();

                    long contentLength = response.Content.Headers.ContentLength ?? 0;

                    // Server ignored the range and is sending a fresh file with 200 OK
                    if (existingLength > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Resetting the offset switches the file mode below to Create, so the
                        // fresh full body replaces the partial file instead of being appended
                        // after it.
                        existingLength = 0;
                    }

                    // Example: 2 MB on disk and a 206 reply with Content-Length 3 MB give
                    // totalBytes 5 MB, and progress starts at 40%.
                    totalBytes = existingLength + contentLength;
                    downloadedBytes = existingLength;

                    // A resumed file already past the threshold is playable before any new bytes
                    // arrive.
                    if (existingLength > MinimumStreamBytes)
                    {
                        isStreamReady = true;
                        onStreamReady?.Invoke();
                    }

                    FileMode fileMode = existingLength > 0 ? FileMode.Append : FileMode.Create;

                    using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    using (var fs = new FileStream(localPath, fileMode, FileAccess.Write, FileShare.Read, 8192, useAsync: true))
                    {
                        var buffer = new byte[8192];
                        int read;
                        // Local copy of the readiness flag, so onStreamReady fires at most once
                        // per call, and not at all if it already fired above.
                        bool streamReadyFired = isStreamReady;

                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await fs.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                            downloadedBytes += read;
                            onProgress?.Invoke(ProgressPercentage);

                            if (!streamReadyFired && downloadedBytes >= MinimumStreamBytes)
                            {
                                isStreamReady = true;
                                streamReadyFired = true;
                                onStreamReady?.Invoke();
                            }

                            // Stops between chunks; the completion flags below then stay unset.
                            if (token.IsCancellationRequested)
                                break;
                        }

                        if (!token.IsCancellationRequested)
                        {
                            isComplete = true;
                            isStreamReady = true;
                            episode.IsDownloaded = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, without logging and without clearing the
                // episode's downloaded flag.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged and clear IsDownloaded, unless cancellation was also
                // requested; the exception is rethrown either way.
                if (!token.IsCancellationRequested)
                {
                    System.Diagnostics.Trace.TraceError($"Error downloading {episode.Title}: {ex.Message}");
                    episode.IsDownloaded = false;
                }
                throw;
            }
            finally
            {
                // The linked source lives for one call only; the owned cancellationSource lives
                // until Dispose.
                combinedSource.Dispose();
            }
        }

        /// <summary>
        /// Sets the finished state without any network access, for a file that is already fully on
        /// disk.
        /// </summary>
        public void MarkComplete()
        {
            isComplete = true;
            isStreamReady = true;
            episode.IsDownloaded = true;
        }

        public void Cancel()
        {
            cancellationSource?.Cancel();
        }

        /// <summary>
        /// Disposes only the owned cancellation source; the file and the HTTP client are left
        /// alone.
        /// </summary>
        public void Dispose()
        {
            cancellationSource?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Carries an episode and its download percentage, 0 to 100, for progress events.
    /// </summary>
    public class PodcastDownloadProgressEventArgs : EventArgs
    {
        public PodcastEpisode Episode { get; }
        public double ProgressPercentage { get; }

        public PodcastDownloadProgressEventArgs(PodcastEpisode episode, double progressPercentage)
        {
            Episode = episode;
            ProgressPercentage = progressPercentage;
        }
    }

    /// <summary>
    /// Carries the episode whose file has just become playable.
    /// </summary>
    public class PodcastStreamReadyEventArgs : EventArgs
    {
        public PodcastEpisode Episode { get; }

        public PodcastStreamReadyEventArgs(PodcastEpisode episode)
        {
            Episode = episode;
        }
    }
}
