/*
 * Connects to an HTTP MJPEG source on a background task and turns the response body into bitmaps
 * delivered through NewFrame, reporting connection and decode failures through VideoSourceError.
 * Start launches ReadLoopAsync once, and SignalToStop cancels it, waits up to two seconds, then
 * disposes the shared HttpClient. The loop appends each chunk it reads to a MemoryStream and scans
 * that data. It looks for multipart boundary markers taken from the Content-Type header, or for
 * JPEG start and end markers when no boundary is declared, and drops consumed bytes between
 * passes. Events are raised on the loop's thread-pool thread, not on the caller's thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;

namespace EliteG19s
{
    // Lightweight, async MJPEG client. Exposes NewFrame(Bitmap) and VideoSourceError(Exception).
    internal class MJPEGStream
    {
        /// <summary>
        /// One HttpClient serves this instance for its whole life; SignalToStop disposes it.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        private readonly string url;
        /// <summary>
        /// cts doubles as the running flag: it is non-null from Start until SignalToStop clears it,
        /// so a second Start in between does nothing.
        /// </summary>
        private CancellationTokenSource cts;
        private Task loopTask;

        public event EventHandler<NewFrameEventArgs> NewFrame;
        public event EventHandler<VideoSourceErrorEventArgs> VideoSourceError;

        public MJPEGStream(string url)
        {
            this.url = url ?? throw new ArgumentNullException(nameof(url));
        }

        public void Start()
        {
            if (cts != null) return;
            cts = new CancellationTokenSource();
            // Task.Run moves the whole read loop, including the connect, off the caller's thread,
            // so Start returns immediately.
            loopTask = Task.Run(() => ReadLoopAsync(cts.Token));
        }

        public void SignalToStop()
        {
            try
            {
                // Cancelling aborts a pending GetAsync or ReadAsync, which surfaces in the loop as
                // OperationCanceledException and is swallowed there; the Wait below bounds how
                // long the caller blocks, and any exception it throws is ignored.
                cts?.Cancel();
                // Give the loop a bit of time to exit gracefully
                loopTask?.Wait(2000);
            }
            catch
            {
            }
            finally
            {
                // Clearing the fields in finally resets the running state even if Cancel or Wait
                // throws.
                cts = null;
                loopTask = null;
                try { client.Dispose(); } catch { }
            }
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                // ResponseHeadersRead makes GetAsync return once headers arrive; without it the
                // client would try to buffer the endless multipart body before returning.
                using (var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // A non-success status throws here and is reported once through
                    // VideoSourceError by the outer catch.
                    resp.EnsureSuccessStatusCode();
                    using (var stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        string boundary = null;
                        try
                        {
                            // Example: a Content-Type of multipart/x-mixed-replace;
                            // boundary="frame" yields --frame after quote removal and the prefix
                            // below, which is the delimiter form used inside the body.
                            var contentType = resp.Content.Headers.ContentType?.ToString();
                            if (!string.IsNullOrEmpty(contentType))
                            {
                                int idx = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
                                if (idx >= 0)
                                {
                                    boundary = contentType.Substring(idx + "boundary=".Length).Trim();
                                    // remove possible quotes
                                    if (boundary.Length >= 2 && boundary[0] == '"' && boundary[boundary.Length - 1] == '"')
                                        boundary = boundary.Substring(1, boundary.Length - 2);
                                    if (!boundary.StartsWith("--")) boundary = "--" + boundary;
                                }
                            }
                        }
                        catch { }

                        // A null boundaryBytes selects the JPEG marker scan further down.
                        byte[] boundaryBytes = boundary != null ? System.Text.Encoding.ASCII.GetBytes(boundary) : null;
                        byte[] crlfcrlf = System.Text.Encoding.ASCII.GetBytes("\r\n\r\n");

                        // Each read goes through this 16 KB buffer and is appended to ms, which
                        // accumulates across reads until whole frames are present.
                        var buffer = new byte[16 * 1024];
                        using (var ms = new MemoryStream())
                        {
                            while (!token.IsCancellationRequested)
                            {
                                int read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                                // A zero-byte read means the server closed the stream; it is
                                // reported once by the outer catch and ends the loop.
                                if (read <= 0)
                                {
                                    throw new EndOfStreamException("MJPEG stream closed by server.");
                                }

                                ms.Write(buffer, 0, read);
                                // GetBuffer returns the stream's internal array without copying,
                                // so it can be longer than the data; length bounds every scan
                                // below.
                                var accumulated = ms.GetBuffer();
                                int length = (int)ms.Length;

                                if (boundaryBytes != null)
                                {
                                    // boundary-aware extraction: find boundary occurrences
                                    int boundaryIndex = IndexOf(accumulated, 0, length, boundaryBytes);
                                    // A part counts as complete only once a later boundary has
                                    // arrived; each pass handles the span between two consecutive
                                    // boundaries, then advances to the second one.
                                    while (boundaryIndex >= 0)
                                    {
                                        int searchStart = boundaryIndex + boundaryBytes.Length;
                                        int nextBoundaryIndex = IndexOf(accumulated, searchStart, length - searchStart, boundaryBytes);
                                        if (nextBoundaryIndex < 0)
                                            break; // wait for more data

                                        // headers start right after the boundary
                                        int afterBoundary = boundaryIndex + boundaryBytes.Length;

                                        // find header/body separator \r\n\r\n after boundaryIndex
                                        int headerSep = IndexOf(accumulated, afterBoundary, nextBoundaryIndex - afterBoundary, crlfcrlf);
                                        // A part whose headers have no blank-line separator inside
                                        // the span is skipped without any report.
                                        if (headerSep >= 0)
                                        {
                                            // Example: a boundary at 0 with length 7, a CRLFCRLF
                                            // at 40 and the next boundary at 5000 give bodyStart
                                            // 44 and bodyLength 4956; the line break before the
                                            // next boundary stays in the body.
                                            int bodyStart = headerSep + crlfcrlf.Length;
                                            int bodyEnd = nextBoundaryIndex; // part up to next boundary
                                            int bodyLength = bodyEnd - bodyStart;
                                            if (bodyLength > 0)
                                            {
                                                // This stream wraps the slice of accumulated in
                                                // place instead of copying it.
                                                using (var ms2 = new MemoryStream(accumulated, bodyStart, bodyLength, writable: false))
                                                {
                                                    try
                                                    {
                                                        // GDI+ needs a Bitmap's source stream to stay open
                                                        // for the bitmap's lifetime, so the decoded image is
                                                        // copied into a stream-independent Bitmap before ms2
                                                        // and img are disposed; this code does not dispose
                                                        // the copy, leaving that to NewFrame handlers.
                                                        using (var img = new Bitmap(ms2))
                                                        {
                                                            var copy = new Bitmap(img);
                                                            NewFrame?.Invoke(this, new NewFrameEventArgs(copy));
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A part that fails to decode is reported and
                                                        // skipped, and the loop keeps reading.
                                                        VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
                                                    }
                                                }
                                            }
                                        }

                                        boundaryIndex = nextBoundaryIndex;
                                    }

                                    // shift processed bytes out (keep from the last, unfinished part)
                                    if (boundaryIndex >= 0)
                                    {
                                        // Bytes before the last boundary found are dropped, and
                                        // the boundary itself is kept so the next pass can start a
                                        // part there. Example: length 9000 with the last boundary
                                        // at 5000 keeps 4000 bytes.
                                        int keep = length - boundaryIndex;
                                        var keepBuf = new byte[keep];
                                        Array.Copy(accumulated, boundaryIndex, keepBuf, 0, keep);
                                        // keepBuf is needed because accumulated is ms's own array,
                                        // which SetLength and Write would overwrite during the
                                        // copy.
                                        ms.SetLength(0);
                                        ms.Write(keepBuf, 0, keep);
                                    }
                                }
                                else
                                {
                                    // fallback to JPEG SOI/EOI detection
                                    int soiIndex = -1, eoiIndex = -1;
                                    // Only the first SOI pair (FF D8) in the buffer is used, and
                                    // the EOI search (FF D9) begins two bytes after it.
                                    for (int i = 0; i < length - 1; i++)
                                    {
                                        if (accumulated[i] == 0xFF && accumulated[i + 1] == 0xD8)
                                        {
                                            soiIndex = i;
                                            break;
                                        }
                                    }
                                    if (soiIndex >= 0)
                                    {
                                        for (int j = soiIndex + 2; j < length - 1; j++)
                                        {
                                            if (accumulated[j] == 0xFF && accumulated[j + 1] == 0xD9)
                                            {
                                                // eoiIndex points at the D9 byte, so the frame
                                                // includes both markers.
                                                eoiIndex = j + 1;
                                                break;
                                            }
                                        }
                                    }

                                    if (soiIndex >= 0 && eoiIndex > soiIndex)
                                    {
                                        // Example: an SOI at 10 and the FF D9 pair at 1000 and
                                        // 1001 give eoiIndex 1001 and jpegLength 992.
                                        int jpegLength = eoiIndex - soiIndex + 1;
                                        using (var ms2 = new MemoryStream(accumulated, soiIndex, jpegLength, writable: false))
                                        {
                                            try
                                            {
                                                using (var img = new Bitmap(ms2))
                                                {
                                                    var copy = new Bitmap(img);
                                                    NewFrame?.Invoke(this, new NewFrameEventArgs(copy));
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
                                            }
                                        }

                                        // Everything after the EOI, possibly the start of the next
                                        // frame, is kept; when no complete frame is found the
                                        // buffer is left as is and grows with the next read.
                                        int remaining = length - (eoiIndex + 1);
                                        var remainingBuf = new byte[remaining];
                                        Array.Copy(accumulated, eoiIndex + 1, remainingBuf, 0, remaining);
                                        ms.SetLength(0);
                                        ms.Write(remainingBuf, 0, remaining);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure, including the zero-byte read and HTTP errors, ends the loop
                // after a single report; nothing in this class reconnects.
                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
            }
        }

        /// <summary>
        /// Byte-by-byte search that returns the absolute index of the first match lying wholly
        /// within offset to offset+count, or -1. A count smaller than the pattern puts end below
        /// offset, so the loop does not run. Example: offset 7, count 100 and pattern length 4
        /// check the starts 7 through 103.
        /// </summary>
        private static int IndexOf(byte[] buffer, int offset, int count, byte[] pattern)
        {
            if (pattern == null || pattern.Length == 0 || buffer == null) return -1;
            int end = offset + count - pattern.Length;
            for (int i = offset; i <= end; i++)
            {
                bool ok = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (buffer[i + j] != pattern[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }
    }

    internal class NewFrameEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the copy made for this event; the stream keeps no reference to it.
        /// </summary>
        public Bitmap Frame { get; }
        public NewFrameEventArgs(Bitmap frame) => Frame = frame;
    }

    internal class VideoSourceErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the exception's message, not the exception itself.
        /// </summary>
        public string Description { get; }
        public VideoSourceErrorEventArgs(string description) => Description = description;
    }
}
