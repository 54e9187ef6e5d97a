/*
 * Shows the newest camera frame on the display, scaled to fit and centred, and falls back to a
 * centred orange status message whenever no valid frame can be drawn. Activating the screen takes
 * a consumer lease from the stream manager. Deactivating, stopping or disposing it releases that
 * lease and drops the cached bitmap. On each draw the manager's status is read and, while it is
 * Streaming, the newest frame is fetched, validated, copied into a Direct2D bitmap cached across
 * draws, and drawn. The cached bitmap, the render target that created it, its size and the
 * sequence counters are guarded by _bitmapSync and cleared together. Trace output is deduplicated
 * by last frame sequence or last status, so repeated draws log once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using EliteG19s.CameraFeed;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens
{
    public sealed class CameraScreen : RegularScreen
    {
        public const string NAME = "Camera";
        /// <summary>
        /// 8-bit BGRA with premultiplied alpha, 4 bytes per pixel, which is the width * 4 minimum
        /// stride TryValidateFrameLayout enforces.
        /// </summary>
        private static readonly PixelFormat FramePixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied);
        private readonly CameraStreamManager _cameraStreamManager;
        private readonly object _bitmapSync = new object();
        /// <summary>
        /// The cached bitmap is tied to the render target that created it (_bitmapRenderTarget) and
        /// to the frame size it was built for, and is rebuilt when any of these no longer match.
        /// </summary>
        private Bitmap _frameBitmap;
        private RenderTarget _bitmapRenderTarget;
        private IDisposable _screenConsumerLease;
        private int _frameWidth;
        private int _frameHeight;
        /// <summary>
        /// Sequence of the frame whose pixels were last copied into _frameBitmap, or -1 after a
        /// reset, so the next frame is uploaded.
        /// </summary>
        private long _renderedSequence = -1;
        /// <summary>
        /// Last sequence passed to the manager's NoteFramePresented, so a frame drawn on several
        /// consecutive draws is reported once.
        /// </summary>
        private long _presentedSequence = -1;
        /// <summary>
        /// Lets a bad frame that keeps being returned log a single warning instead of one per draw.
        /// </summary>
        private long _lastRejectedFrameSequence = -1;
        /// <summary>
        /// Nullable so the first status shown is always logged.
        /// </summary>
        private CameraStreamState? _lastLoggedStatusState;
        private string _lastLoggedStatusMessage;

        public CameraScreen(Display display, CameraStreamManager cameraStreamManager) : base(NAME, display)
        {
            _cameraStreamManager = cameraStreamManager ?? throw new ArgumentNullException(nameof(cameraStreamManager));
            BackgroundColor = EliteColors.Black;
            // The handlers take the stream lease on activation and release it on deactivation, so
            // frames are only requested while this screen is active.
            OnActivated += CameraScreen_OnActivated;
            OnDeactivated += CameraScreen_OnDeactivated;
        }

        internal static bool IsSupportedDisplay(Display display)
        {
            // False for null and for any CalbeliaMonoDisplay. Every other display is accepted.
            return display != null && !(display is CalbeliaMonoDisplay);
        }

        protected override object CreateDefaultOptions()
        {
            // The screen has no options, so the default is null.
            return null;
        }

        public override void HandleResize()
        {
            base.HandleResize();
            // Drops the cached bitmap so the next frame rebuilds it against whatever render target
            // exists after the resize.
            ResetBitmap();
        }

        protected override void OnRenderTargetRecreated()
        {
            // A bitmap created on the old render target cannot be drawn to the new one, so it is
            // discarded here rather than waiting for EnsureBitmap to notice.
            ResetBitmap();
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            // Status is read once per draw and serves both the streaming check and the fallback
            // message.
            var status = _cameraStreamManager.GetStatus();
            if (status.State == CameraStreamState.Streaming &&
                _cameraStreamManager.TryGetLatestFrame(out var frame))
            {
                try
                {
                    string invalidReason;
                    // An invalid frame is traced and falls through to the status text. A valid
                    // frame that fails to draw (display resizing, no render target, Direct2D
                    // error) also falls through.
                    if (TryValidateFrame(frame, out invalidReason))
                    {
                        if (TryDrawFrame(frame, startPosition))
                        {
                            return;
                        }
                    }
                    else
                    {
                        TraceInvalidFrame(frame, invalidReason);
                    }
                }
                finally
                {
                    // In finally so the frame reference obtained from TryGetLatestFrame is
                    // released on every path, including early return and exceptions.
                    frame.ReleaseReference();
                }
            }

            // Reached when not streaming, when no frame is available, or when the frame was
            // rejected or could not be drawn.
            DrawStatus(startPosition, status);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are detached first so no later activation event can take a new lease
                // after it has been released here.
                OnActivated -= CameraScreen_OnActivated;
                OnDeactivated -= CameraScreen_OnDeactivated;
                DeactivateCameraStream();
                ResetBitmap();
            }

            base.Dispose(disposing);
        }

        public override void StopScreen()
        {
            // Releases the lease and bitmap exactly as deactivation does before the base screen
            // stops.
            DeactivateCameraStream();
            ResetBitmap();
            base.StopScreen();
        }

        private bool TryDrawFrame(CameraFrame frame, Vector2 startPosition)
        {
            if (frame == null)
            {
                return false;
            }

            // Skips the frame while the display is resizing. The caller then draws the status text
            // for that draw.
            if (Display.IsResizing)
            {
                return false;
            }

            var currentRenderTarget = Display.RenderTarget;
            if (currentRenderTarget == null || currentRenderTarget.IsDisposed)
            {
                return false;
            }

            // Same lock as ResetBitmap, so the bitmap cannot be disposed between being ensured and
            // being drawn.
            lock (_bitmapSync)
            {
                try
                {
                    var frameBitmap = EnsureBitmap(currentRenderTarget, frame);
                    if (frameBitmap == null || frameBitmap.IsDisposed)
                    {
                        return false;
                    }

                    DrawFrame(currentRenderTarget, frameBitmap, frame, startPosition);
                    return true;
                }
                catch (SharpDXException ex)
                {
                    TraceBitmapFailure(frame, ex);
                    ResetBitmapCore();
                }
                catch (ObjectDisposedException ex)
                {
                    TraceBitmapFailure(frame, ex);
                    ResetBitmapCore();
                }
            }

            return false;
        }

        /// <summary>
        /// Has three outcomes. If the cached bitmap already holds this frame, it is returned
        /// untouched. If only the sequence differs, pixels are copied into the existing bitmap.
        /// Otherwise a new bitmap is built. For example, a cached 640x480 bitmap at sequence 7
        /// given a 640x480 frame at sequence 8 gets a copy and _renderedSequence becomes 8. A
        /// 1280x720 frame forces a rebuild.
        /// </summary>
        private Bitmap EnsureBitmap(RenderTarget renderTarget, CameraFrame frame)
        {
            if (frame == null || renderTarget == null || renderTarget.IsDisposed)
            {
                return null;
            }

            var hasBitmap = _frameBitmap != null;
            var isBitmapDisposed = _frameBitmap?.IsDisposed ?? false;
            var usesCurrentRenderTarget = ReferenceEquals(_bitmapRenderTarget, renderTarget);

            if (!ShouldRefreshBitmap(
                hasBitmap,
                isBitmapDisposed,
                usesCurrentRenderTarget,
                _frameWidth,
                _frameHeight,
                _renderedSequence,
                frame))
            {
                return _frameBitmap;
            }

            if (ShouldRebuildBitmap(
                hasBitmap,
                isBitmapDisposed,
                usesCurrentRenderTarget,
                _frameWidth,
                _frameHeight,
                frame))
            {
                // ResetBitmapCore also sets _presentedSequence to -1, so the frame uploaded into
                // the rebuilt bitmap is reported as presented again.
                ResetBitmapCore();
                var replacementBitmap = new Bitmap(
                    renderTarget,
                    new Size2(frame.Width, frame.Height),
                    new BitmapProperties(FramePixelFormat));
                // If the copy throws, the new bitmap is disposed and the exception propagates. The
                // fields stay in their reset state, so nothing half-built is cached.
                try
                {
                    CopyFramePixels(replacementBitmap, frame);
                }
                catch
                {
                    replacementBitmap.Dispose();
                    throw;
                }

                // Fields are assigned only after the pixel copy succeeds.
                _frameBitmap = replacementBitmap;
                _bitmapRenderTarget = renderTarget;
                _frameWidth = frame.Width;
                _frameHeight = frame.Height;
            }
            else
            {
                CopyFramePixels(_frameBitmap, frame);
            }

            // Updated for both the rebuild and the copy path, which is what lets
            // ShouldRefreshBitmap skip the same frame next time.
            _renderedSequence = frame.Sequence;
            return _frameBitmap;
        }

        private static void CopyFramePixels(Bitmap bitmap, CameraFrame frame)
        {
            // Pins the managed pixel array so its address stays fixed during the native copy. The
            // handle is freed in finally. Validation has already ensured the array holds at least
            // stride * height bytes.
            var pixels = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
            try
            {
                bitmap.CopyFromMemory(pixels.AddrOfPinnedObject(), frame.Stride);
            }
            finally
            {
                pixels.Free();
            }
        }

        private void DrawFrame(RenderTarget renderTarget, Bitmap frameBitmap, CameraFrame frame, Vector2 startPosition)
        {
            // Reported before drawing, once per sequence, even though the bitmap may be redrawn on
            // later draws.
            NoteFramePresented(frame);

            // The viewport runs from the start position to the display's bottom-right corner, with
            // each side kept at least 1 pixel.
            var viewport = new RectangleF(
                startPosition.X,
                startPosition.Y,
                Math.Max(1, Display.Width - startPosition.X),
                Math.Max(1, Display.Height - startPosition.Y));
            var destination = CalculateAspectFitRect(viewport, frame.Width, frame.Height);
            renderTarget.DrawBitmap(frameBitmap, destination, 1f, BitmapInterpolationMode.Linear);
        }

        private void DrawStatus(Vector2 startPosition, (CameraStreamState State, string Message) status)
        {
            // Null or blank messages become the fixed fallback text, and that text is also what
            // gets traced.
            var drawingMessage = FormatStatusMessageForDisplay(status.Message);
            TraceStatus(status.State, drawingMessage);

            using (var text = Display.CreateText(
                EliteFont.EuroCaps,
                FontSize.Medium,
                drawingMessage,
                float.MaxValue,
                float.MaxValue))
            {
                // Centred on the display but kept at least 4 pixels from the left edge and at
                // least 8 pixels below the start position. A 320-wide display with 100-wide text
                // gives x = 110.
                var x = Math.Max(4, (Display.Width - text.Metrics.Width) / 2);
                var y = Math.Max(startPosition.Y + 8, (Display.Height - text.Metrics.Height) / 2);
                text.Draw(new Vector2(x, y), Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
            }
        }

        internal static string FormatStatusMessageForDisplay(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Camera feed unavailable";
            }

            return message;
        }

        /// <summary>
        /// Scales the source uniformly to the largest size that fits, then centres it. With a
        /// viewport of (0, 40, 320, 200) and a 640x480 source, scale = min(0.5, 0.4167) = 0.4167,
        /// giving 266.7x200 at left 26.7 and top 40. A non-positive source size returns the whole
        /// viewport.
        /// </summary>
        internal static RectangleF CalculateAspectFitRect(
            RectangleF viewport,
            int sourceWidth,
            int sourceHeight)
        {
            // The viewport size is clamped to at least 1 so the scale never comes from a zero or
            // negative extent.
            var viewportWidth = Math.Max(1f, viewport.Width);
            var viewportHeight = Math.Max(1f, viewport.Height);
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return new RectangleF(viewport.Left, viewport.Top, viewportWidth, viewportHeight);
            }

            var scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
            var width = sourceWidth * scale;
            var height = sourceHeight * scale;
            var left = viewport.Left + ((viewportWidth - width) / 2f);
            var top = viewport.Top + ((viewportHeight - height) / 2f);

            return new RectangleF(left, top, width, height);
        }

        private void ResetBitmap()
        {
            lock (_bitmapSync)
            {
                ResetBitmapCore();
            }
        }

        /// <summary>
        /// Callers must hold _bitmapSync. This disposes the bitmap and clears every cached value,
        /// so the next frame triggers a full rebuild and a fresh presented notice.
        /// </summary>
        private void ResetBitmapCore()
        {
            if (_frameBitmap != null)
            {
                _frameBitmap.Dispose();
                _frameBitmap = null;
            }

            _bitmapRenderTarget = null;
            _renderedSequence = -1;
            _presentedSequence = -1;
            _frameWidth = 0;
            _frameHeight = 0;
        }

        private void ActivateCameraStream()
        {
            // Any existing lease is disposed first, so repeated activation never holds two leases.
            _screenConsumerLease?.Dispose();
            _screenConsumerLease = _cameraStreamManager.AcquireScreenConsumer();
        }

        private void CameraScreen_OnActivated(object sender, EventArgs e)
        {
            ActivateCameraStream();
        }

        private void CameraScreen_OnDeactivated(object sender, EventArgs e)
        {
            DeactivateCameraStream();
        }

        private void DeactivateCameraStream()
        {
            // Does nothing to the lease when none is held, but the bitmap is still reset.
            _screenConsumerLease?.Dispose();
            _screenConsumerLease = null;
            ResetBitmap();
        }

        /// <summary>
        /// True whenever ShouldRebuildBitmap would be true, and also when only the sequence
        /// differs. It is false only when the cached bitmap already holds this exact frame.
        /// </summary>
        internal static bool ShouldRefreshBitmap(
            bool hasBitmap,
            bool isBitmapDisposed,
            bool usesCurrentRenderTarget,
            int currentWidth,
            int currentHeight,
            long renderedSequence,
            CameraFrame frame)
        {
            if (!hasBitmap || isBitmapDisposed || !usesCurrentRenderTarget || frame == null)
            {
                return true;
            }

            return currentWidth != frame.Width
                || currentHeight != frame.Height
                || renderedSequence != frame.Sequence;
        }

        /// <summary>
        /// The same checks as ShouldRefreshBitmap minus the sequence. A new sequence at the same
        /// size means copy into the existing bitmap, not rebuild.
        /// </summary>
        internal static bool ShouldRebuildBitmap(
            bool hasBitmap,
            bool isBitmapDisposed,
            bool usesCurrentRenderTarget,
            int currentWidth,
            int currentHeight,
            CameraFrame frame)
        {
            if (!hasBitmap || isBitmapDisposed || !usesCurrentRenderTarget || frame == null)
            {
                return true;
            }

            return currentWidth != frame.Width || currentHeight != frame.Height;
        }

        internal static bool TryValidateFrame(CameraFrame frame, out string reason)
        {
            if (frame == null)
            {
                reason = "Frame is null.";
                return false;
            }

            return TryValidateFrameLayout(frame.Width, frame.Height, frame.Stride, frame.Pixels, out reason);
        }

        /// <summary>
        /// Checks, in order, positive width and height, stride of at least width * 4, non-null
        /// pixels, and a length of at least stride * height. For example, 640x480 needs a stride of
        /// at least 2560 and, at stride 2560, 1,228,800 bytes. Arithmetic is checked, so an
        /// overflow yields false with a reason instead of throwing.
        /// </summary>
        internal static bool TryValidateFrameLayout(
            int width,
            int height,
            int stride,
            byte[] pixels,
            out string reason)
        {
            reason = null;
            if (width <= 0)
            {
                reason = $"Frame width {width} is invalid.";
                return false;
            }

            if (height <= 0)
            {
                reason = $"Frame height {height} is invalid.";
                return false;
            }

            int minimumStride;
            try
            {
                minimumStride = checked(width * 4);
            }
            catch (OverflowException)
            {
                reason = $"Frame width {width} overflowed the BGRA stride calculation.";
                return false;
            }

            if (stride < minimumStride)
            {
                reason = $"Frame stride {stride} is smaller than the required {minimumStride} bytes.";
                return false;
            }

            if (pixels == null)
            {
                reason = "Frame pixels are missing.";
                return false;
            }

            int expectedPixelLength;
            try
            {
                expectedPixelLength = checked(stride * height);
            }
            catch (OverflowException)
            {
                reason = $"Frame dimensions {width}x{height} with stride {stride} overflowed the buffer-length calculation.";
                return false;
            }

            if (pixels.Length < expectedPixelLength)
            {
                reason = $"Frame pixel buffer length {pixels.Length} is smaller than the required {expectedPixelLength} bytes.";
                return false;
            }

            return true;
        }

        private void TraceInvalidFrame(CameraFrame frame, string reason)
        {
            // A null frame is recorded as sequence -1.
            var sequence = frame?.Sequence ?? -1;
            if (_lastRejectedFrameSequence == sequence)
            {
                return;
            }

            _lastRejectedFrameSequence = sequence;
            Trace.TraceWarning($"CameraScreen rejected frame {sequence}: {reason}");
        }

        private void NoteFramePresented(CameraFrame frame)
        {
            if (frame == null || _presentedSequence == frame.Sequence)
            {
                return;
            }

            _presentedSequence = frame.Sequence;
            _cameraStreamManager.NoteFramePresented(frame);
        }

        private void TraceStatus(CameraStreamState state, string message)
        {
            // Logs only when the state or the message text (compared ordinally) changes from the
            // last logged pair.
            if (_lastLoggedStatusState == state && string.Equals(_lastLoggedStatusMessage, message, StringComparison.Ordinal))
            {
                return;
            }

            _lastLoggedStatusState = state;
            _lastLoggedStatusMessage = message;
            Trace.TraceInformation($"CameraScreen showing {state}: {message}");
        }

        private static void TraceBitmapFailure(CameraFrame frame, Exception ex)
        {
            var sequence = frame?.Sequence ?? -1;
            Trace.TraceWarning($"CameraScreen failed to upload or present frame {sequence}: {ex.Message}");
            // The full exception, including its stack trace, is logged at information level after
            // the short warning.
            Trace.TraceInformation(ex.ToString());
        }
    }
}
