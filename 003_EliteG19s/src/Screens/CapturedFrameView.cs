using System;
using SharpDX;
using SharpDX.Direct2D1;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Shows the latest captured picture (a monitor, a window or a web page) scaled to fit the area
    /// below the header, or a centred status line while there is none. Used by the mirror and web
    /// view screens.
    /// </summary>
    internal sealed class CapturedFrameView : IDisposable
    {
        private readonly Display display;
        private readonly object sync = new();
        private Bitmap frame;
        private RenderTarget frameTarget;
        private int frameWidth, frameHeight;

        internal CapturedFrameView(Display display) => this.display = display;

        internal bool HasFrame => frame != null;

        /// <summary>Takes over the captured picture; the caller keeps ownership of <paramref name="picture"/>.</summary>
        internal void SetFrame(System.Drawing.Bitmap picture)
        {
            lock (sync)
            {
                Clear();
                var target = display.RenderTarget;
                if (picture != null && target != null && !target.IsDisposed)
                {
                    frame = display.DXManager.LoadBitmap(picture, target);
                    frameTarget = target;
                    frameWidth = picture.Width;
                    frameHeight = picture.Height;
                }
            }
        }

        internal void Clear()
        {
            lock (sync)
            {
                frame?.Dispose();
                frame = null;
                frameTarget = null;
            }
        }

        internal void Draw(RectangleF viewport, string status)
        {
            lock (sync)
            {
                if (frame != null && ReferenceEquals(frameTarget, display.RenderTarget))
                {
                    display.RenderTarget.DrawBitmap(frame, CameraScreen.CalculateAspectFitRect(viewport, frameWidth, frameHeight), 1f, BitmapInterpolationMode.Linear);
                    return;
                }
            }

            using var text = display.CreateText(EliteFont.EuroCaps, FontSize.Medium, status ?? string.Empty, viewport.Width - 8, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Center);
            text.Draw(new Vector2(viewport.Left + 4, viewport.Top + Math.Max(0f, (viewport.Height - text.Metrics.Height) / 2f)), display.GetBrush(EliteBrush.Orange));
        }

        public void Dispose() => Clear();
    }
}
