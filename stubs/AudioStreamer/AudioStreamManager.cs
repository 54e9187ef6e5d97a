// Stand-in for the AudioStreamer library's stream player (library not served): plays an internet radio stream.
// Playlists (.pls/.m3u) are resolved to their first stream; an MP3 stream is decoded with NLayer and played on the
// output the device manager picks; ICY stream titles are reported as metadata; other formats go to the caller.
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLayer;

namespace AudioStreamer
{
    public enum StreamingPlaybackState { Stopped, Buffering, Playing, Paused }

    public class StreamMetadata
    {
        public string SongTitle { get; init; }
        public string SongArtist { get; init; }
        public string SongAlbum { get; init; }
    }

    public class MetadataChangedEventArgs : EventArgs
    {
        public MetadataChangedEventArgs(StreamMetadata metadata) => Metadata = metadata;
        public StreamMetadata Metadata { get; }
    }

    public class AudioStreamManager : IDisposable
    {
        private static readonly HttpClient Client = CreateClient();
        private static readonly TimeSpan PreBuffer = TimeSpan.FromSeconds(1.5);
        private static readonly string[] Mp3Types = ["audio/mpeg", "audio/mp3", "audio/mpeg3", "audio/x-mpeg", "audio/x-mp3"];
        private static readonly string[] PlaylistTypes = ["audio/x-scpls", "audio/scpls", "audio/x-mpegurl", "audio/mpegurl", "application/vnd.apple.mpegurl", "application/x-mpegurl"];

        private readonly object sync = new();
        private AudioDeviceManager deviceManager;
        private CancellationTokenSource session;
        private IWavePlayer output;
        private BufferedWaveProvider buffer;
        private VolumeSampleProvider volumeProvider;
        private float volume = 1f;

        public event EventHandler<MetadataChangedEventArgs> OnMetadataChanged;

        public StreamingPlaybackState PlaybackState { get; private set; }

        public float Volume
        {
            get => volume;
            set
            {
                volume = value;
                if (volumeProvider != null) volumeProvider.Volume = value;
            }
        }

        public void SetAudioDeviceManager(AudioDeviceManager audioDeviceManager) => deviceManager = audioDeviceManager;

        /// <summary>
        /// Starts the stream in the background. onUrlResolved gets the stream's own URL once it answers, or null when it
        /// fails; onNonMp3Stream gets the URL of a stream in another format, which this player does not play.
        /// </summary>
        public void StartStream(Uri url, string name, Action<Uri> onUrlResolved, Action<Uri> onNonMp3Stream)
        {
            StopPlayback();
            var current = new CancellationTokenSource();
            lock (sync)
            {
                session = current;
                PlaybackState = StreamingPlaybackState.Buffering;
            }
            Task.Run(() => RunAsync(url, name, onUrlResolved, onNonMp3Stream, current));
        }

        public void TogglePause()
        {
            lock (sync)
            {
                if (PlaybackState == StreamingPlaybackState.Paused)
                {
                    ResumeLocked();
                }
                else if (PlaybackState != StreamingPlaybackState.Stopped)
                {
                    output?.Pause();
                    buffer?.ClearBuffer();
                    PlaybackState = StreamingPlaybackState.Paused;
                }
            }
        }

        public void Resume()
        {
            lock (sync)
            {
                if (PlaybackState == StreamingPlaybackState.Paused) ResumeLocked();
            }
        }

        public void StopPlayback()
        {
            lock (sync)
            {
                session?.Cancel();
                session = null;
                StopOutputLocked();
                PlaybackState = StreamingPlaybackState.Stopped;
            }
        }

        public void Dispose() => StopPlayback();

        private void ResumeLocked()
        {
            if (output == null)
            {
                PlaybackState = StreamingPlaybackState.Buffering;
                return;
            }
            output.Play();
            PlaybackState = StreamingPlaybackState.Playing;
        }

        private void StopOutputLocked()
        {
            try { output?.Stop(); } catch (Exception ex) { Trace.TraceWarning("AudioStreamManager: stopping output failed: " + ex.Message); }
            output?.Dispose();
            output = null;
            buffer = null;
            volumeProvider = null;
        }

        private async Task RunAsync(Uri url, string name, Action<Uri> onUrlResolved, Action<Uri> onNonMp3Stream, CancellationTokenSource current)
        {
            var token = current.Token;
            try
            {
                var (stream, streamUrl, isMp3) = await OpenAsync(url, token, 0).ConfigureAwait(false);
                using (stream)
                using (token.Register(stream.Dispose))
                {
                    onUrlResolved?.Invoke(streamUrl);
                    if (!isMp3)
                    {
                        Trace.TraceInformation($"AudioStreamManager: {name} is not an MP3 stream, handing it on: {streamUrl}");
                        lock (sync) if (session == current) PlaybackState = StreamingPlaybackState.Stopped;
                        onNonMp3Stream?.Invoke(streamUrl);
                        return;
                    }
                    Play(stream, current);
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                Trace.TraceError($"AudioStreamManager: streaming {name} ({url}) failed: {ex.Message}");
                onUrlResolved?.Invoke(null);
            }
            catch (Exception)
            {
                // Stopped on purpose: the stream was closed under the reader.
            }
            finally
            {
                lock (sync)
                {
                    if (session == current)
                    {
                        StopOutputLocked();
                        PlaybackState = StreamingPlaybackState.Stopped;
                        session = null;
                    }
                }
            }
        }

        private void Play(IcyStream stream, CancellationTokenSource current)
        {
            var token = current.Token;
            using var mpeg = new MpegFile(stream);
            var format = WaveFormat.CreateIeeeFloatWaveFormat(mpeg.SampleRate, mpeg.Channels);
            var buffered = new BufferedWaveProvider(format) { BufferDuration = TimeSpan.FromSeconds(10), DiscardOnBufferOverflow = true };
            var samples = new float[format.SampleRate * format.Channels / 10];
            var bytes = new byte[samples.Length * sizeof(float)];
            lock (sync)
            {
                if (session != current) return;
                buffer = buffered;
                volumeProvider = new VolumeSampleProvider(buffered.ToSampleProvider()) { Volume = volume };
            }

            int read;
            while (!token.IsCancellationRequested && (read = mpeg.ReadSamples(samples, 0, samples.Length)) > 0)
            {
                // What arrives while paused is dropped: a live stream resumes live.
                if (PlaybackState == StreamingPlaybackState.Paused) continue;
                Buffer.BlockCopy(samples, 0, bytes, 0, read * sizeof(float));
                buffered.AddSamples(bytes, 0, read * sizeof(float));
                if (output == null && buffered.BufferedDuration >= PreBuffer) StartOutput(current);
                // A file or a fast server is read no faster than it plays.
                while (!token.IsCancellationRequested && buffered.BufferedDuration > buffered.BufferDuration - TimeSpan.FromSeconds(1))
                    token.WaitHandle.WaitOne(100);
            }

            if (output == null && buffered.BufferedBytes > 0) StartOutput(current);
            while (!token.IsCancellationRequested && output != null && buffered.BufferedBytes > 0)
                token.WaitHandle.WaitOne(50);
        }

        private void StartOutput(CancellationTokenSource current)
        {
            var devices = deviceManager ?? throw new InvalidOperationException("No audio device manager is set.");
            lock (sync)
            {
                if (session != current || volumeProvider == null) return;
                output = devices.CreatePreferredOrDefaultOutput();
                output.Init(new SampleToWaveProvider(volumeProvider));
                if (PlaybackState == StreamingPlaybackState.Paused) return;
                output.Play();
                PlaybackState = StreamingPlaybackState.Playing;
            }
        }

        private async Task<(IcyStream Stream, Uri Url, bool IsMp3)> OpenAsync(Uri url, CancellationToken token, int depth)
        {
            string contentType;
            Stream body;
            int metaInt = 0;
            if (url.IsFile)
            {
                var extension = Path.GetExtension(url.LocalPath).ToLowerInvariant();
                contentType = extension == ".mp3" ? "audio/mpeg" : extension == ".pls" ? "audio/x-scpls" : extension is ".m3u" or ".m3u8" ? "audio/x-mpegurl" : "";
                body = File.OpenRead(url.LocalPath);
            }
            else
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Icy-MetaData", "1");
                var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                url = response.RequestMessage?.RequestUri ?? url;
                contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
                if (response.Headers.TryGetValues("icy-metaint", out var values)) int.TryParse(values.FirstOrDefault(), out metaInt);
                body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }

            var path = url.AbsolutePath.ToLowerInvariant();
            if (PlaylistTypes.Contains(contentType) || path.EndsWith(".pls") || path.EndsWith(".m3u") || path.EndsWith(".m3u8"))
            {
                string text;
                using (body)
                using (var reader = new StreamReader(body, Encoding.UTF8))
                    text = await reader.ReadToEndAsync().ConfigureAwait(false);
                // A segmented (HLS) playlist is no single stream: it goes to the caller like any other format.
                if (text.Contains("#EXT-X-") || depth >= 3) return (new IcyStream(Stream.Null, 0, null), url, false);
                var entry = text.Split('\n')
                    .Select(l => Regex.Replace(l.Trim(), @"^File\d+=", string.Empty, RegexOptions.IgnoreCase))
                    .Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("["))
                    .Select(l => Uri.TryCreate(url, l, out var u) ? u : null)
                    .FirstOrDefault(u => u != null && (u.Scheme is "http" or "https" || u.IsFile))
                    ?? throw new InvalidDataException("The playlist names no stream.");
                return await OpenAsync(entry, token, depth + 1).ConfigureAwait(false);
            }

            var isMp3 = Mp3Types.Contains(contentType) || ((contentType.Length == 0 || contentType == "application/octet-stream") && path.EndsWith(".mp3"));
            return (new IcyStream(body, metaInt, RaiseMetadata), url, isMp3);
        }

        private void RaiseMetadata(string streamTitle)
        {
            var separator = streamTitle.IndexOf(" - ", StringComparison.Ordinal);
            var metadata = separator > 0
                ? new StreamMetadata { SongArtist = streamTitle.Substring(0, separator).Trim(), SongTitle = streamTitle.Substring(separator + 3).Trim() }
                : new StreamMetadata { SongTitle = streamTitle.Trim() };
            OnMetadataChanged?.Invoke(this, new MetadataChangedEventArgs(metadata));
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EliteG19s-AudioStreamer/1.0");
            return client;
        }

        /// <summary>
        /// The audio bytes of an ICY (SHOUTcast) stream: the metadata block after every metaInt bytes is cut out and its
        /// StreamTitle reported when it changes. Position counts the audio bytes read (the MP3 decoder asks for it).
        /// </summary>
        private sealed class IcyStream(Stream source, int metaInt, Action<string> onTitle) : Stream
        {
            private int untilMetadata = metaInt;
            private long position;
            private string lastTitle;

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => position; set => throw new NotSupportedException(); }

            public override int Read(byte[] data, int offset, int count)
            {
                if (metaInt > 0)
                {
                    if (untilMetadata == 0)
                    {
                        ReadMetadata();
                        untilMetadata = metaInt;
                    }
                    count = Math.Min(count, untilMetadata);
                }

                var read = source.Read(data, offset, count);
                if (metaInt > 0) untilMetadata -= read;
                position += read;
                return read;
            }

            private void ReadMetadata()
            {
                var length = source.ReadByte() * 16;
                if (length <= 0) return;
                var block = new byte[length];
                for (int done = 0, n; done < length; done += n)
                    if ((n = source.Read(block, done, length - done)) == 0) return;
                var match = Regex.Match(Encoding.UTF8.GetString(block).TrimEnd('\0'), "StreamTitle='(.*?)';");
                if (!match.Success || match.Groups[1].Value.Length == 0 || match.Groups[1].Value == lastTitle) return;
                lastTitle = match.Groups[1].Value;
                onTitle?.Invoke(lastTitle);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) source.Dispose();
                base.Dispose(disposing);
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] data, int offset, int count) => throw new NotSupportedException();
        }
    }
}
