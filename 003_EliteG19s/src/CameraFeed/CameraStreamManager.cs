using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using AudioStreamer;
using EliteG19s.Options;

namespace EliteG19s.CameraFeed
{
    /// <summary>
    /// Owns the camera stream: it runs while at least one screen holds a consumer lease, decodes
    /// MJPEG frames into <see cref="CameraFrame"/>s and reports a status the camera screen shows
    /// when there is no picture. Only MJPEG over HTTP is decoded here; an RTSP-only camera reports
    /// that its transport is not available.
    /// </summary>
    public sealed class CameraStreamManager : IDisposable
    {
        private readonly EliteG19sOptions options;
        private readonly object sync = new();
        private MJPEGStream stream;
        private CameraFrame latestFrame;
        private long sequence;
        private long presentedSequence = -1;
        private int consumers;
        private CameraStreamState state = CameraStreamState.Stopped;
        private string message = "Camera stopped";
        private AudioDeviceManager audioDeviceManager;
        private MotionDetector motionDetector = new();
        private bool activityActive;
        private IDisposable activityLease;
        private bool disposed;

        public CameraStreamManager(EliteG19sOptions options)
        {
            this.options = options;
        }

        public event EventHandler<CameraActivityChangedEventArgs> ActivityChanged;

        public void SetAudioDeviceManager(AudioDeviceManager audioDeviceManager) => this.audioDeviceManager = audioDeviceManager;

        /// <summary>
        /// While auto-show watches for motion the manager holds a consumer lease of its own, so the stream (and
        /// the motion detection on its frames) runs without a camera screen showing; the activity is re-reported as idle.
        /// </summary>
        public void RefreshActivityState()
        {
            var activity = options?.Camera?.Activity;
            if (activity?.IsAutoShowEnabled == true && activity.Motion?.IsEnabled == true)
                activityLease ??= AcquireScreenConsumer();
            else
                System.Threading.Interlocked.Exchange(ref activityLease, null)?.Dispose();
            lock (sync) activityActive = false;
            RaiseActivityChanged(false, 0);
        }

        private void RaiseActivityChanged(bool active, double motionPercent) =>
            ActivityChanged?.Invoke(this, new CameraActivityChangedEventArgs(active,
                active ? CameraActivitySource.Motion : CameraActivitySource.None, motionPercent, 0, DateTime.UtcNow));

        public (CameraStreamState State, string Message) GetStatus()
        {
            lock (sync)
            {
                return (state, message);
            }
        }

        public bool TryGetLatestFrame(out CameraFrame frame)
        {
            lock (sync)
            {
                frame = latestFrame?.AddReference();
                return frame != null;
            }
        }

        public void NoteFramePresented(CameraFrame frame)
        {
            if (frame != null)
            {
                lock (sync) presentedSequence = frame.Sequence;
            }
        }

        public IDisposable AcquireScreenConsumer()
        {
            lock (sync)
            {
                if (!disposed && consumers++ == 0)
                {
                    StartCore();
                }
            }
            return new ConsumerLease(this);
        }

        private void ReleaseScreenConsumer()
        {
            lock (sync)
            {
                if (consumers > 0 && --consumers == 0)
                {
                    StopCore();
                }
            }
        }

        private void StartCore()
        {
            var camera = options?.Camera;
            var mjpegUrl = string.IsNullOrWhiteSpace(camera?.MjpegStreamUrl) ? camera?.MJPEGCameraUrl : camera.MjpegStreamUrl;
            bool useMjpeg = camera != null && camera.HasMjpegUrlConfigured &&
                            (camera.Transport == CameraTransportSelection.Mjpeg || !camera.HasRtspUrlConfigured);
            if (!useMjpeg)
            {
                SetState(camera?.HasRtspUrlConfigured == true ? CameraStreamState.Error : CameraStreamState.NotConfigured,
                    camera?.HasRtspUrlConfigured == true ? "RTSP streams are not available here" : "No camera configured");
                return;
            }

            SetState(CameraStreamState.Connecting, "Connecting to camera…");
            motionDetector = new MotionDetector();
            stream = new MJPEGStream(mjpegUrl);
            stream.NewFrame += Stream_NewFrame;
            stream.VideoSourceError += Stream_VideoSourceError;
            stream.Start();
        }

        private void StopCore()
        {
            var old = stream;
            stream = null;
            latestFrame = null;
            SetState(CameraStreamState.Stopped, "Camera stopped");
            if (activityActive)
            {
                activityActive = false;
                RaiseActivityChanged(false, 0);
            }
            if (old != null)
            {
                old.NewFrame -= Stream_NewFrame;
                old.VideoSourceError -= Stream_VideoSourceError;
                old.SignalToStop();
            }
        }

        private void SetState(CameraStreamState newState, string newMessage)
        {
            if (state != newState || message != newMessage)
            {
                Trace.TraceInformation($"Camera: {newState} {newMessage}");
            }
            state = newState;
            message = newMessage;
        }

        private void Stream_NewFrame(object sender, NewFrameEventArgs e)
        {
            try
            {
                CameraFrame frame;
                double motion;
                using (e.Frame)
                {
                    frame = ToFrame(e.Frame);
                    motion = motionDetector.ProcessFrame(e.Frame) * 100;
                }
                var motionOptions = options?.Camera?.Activity?.Motion;
                bool active = motionOptions?.IsEnabled == true && motion > motionOptions.ThresholdPercent;
                bool changed;
                lock (sync)
                {
                    if (!ReferenceEquals(sender, stream))
                    {
                        return;
                    }
                    latestFrame = frame;
                    SetState(CameraStreamState.Streaming, "Streaming");
                    changed = active != activityActive;
                    activityActive = active;
                }
                if (changed)
                {
                    RaiseActivityChanged(active, motion);
                }
            }
            catch (Exception ex)
            {
                lock (sync) SetState(CameraStreamState.Degraded, "Camera frame could not be decoded: " + ex.Message);
            }
        }

        private void Stream_VideoSourceError(object sender, VideoSourceErrorEventArgs e)
        {
            lock (sync)
            {
                if (ReferenceEquals(sender, stream))
                {
                    SetState(CameraStreamState.Reconnecting, "Camera error: " + e.Description);
                }
            }
        }

        private CameraFrame ToFrame(Bitmap source)
        {
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            var data = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                var pixels = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                return new CameraFrame(data.Width, data.Height, data.Stride, pixels, System.Threading.Interlocked.Increment(ref sequence));
            }
            finally
            {
                source.UnlockBits(data);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                consumers = 0;
                StopCore();
            }
        }

        private sealed class ConsumerLease(CameraStreamManager owner) : IDisposable
        {
            private CameraStreamManager owner = owner;

            public void Dispose()
            {
                System.Threading.Interlocked.Exchange(ref owner, null)?.ReleaseScreenConsumer();
            }
        }
    }
}
