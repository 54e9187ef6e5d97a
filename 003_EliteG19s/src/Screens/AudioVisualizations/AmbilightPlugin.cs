/*
 * Shows the screen-edge ambilight colours as a small 42×12 pixel image stretched across the
 * display. On activation it subscribes to the shared ambilight provider. Each provider update
 * fills a byte buffer in the render target's pixel format and raises a flag, and Draw uploads the
 * buffer to a Direct2D bitmap only when that flag is set. Each frame is drawn with linear
 * filtering into the display area, leaving 25 pixels free at the top and bottom. FFT frames are
 * handed to a beat detector, and the detector's events are subscribed here.
 */
using Calbelia;
using System;
using System.Windows.Forms;
using SharpDX.DXGI;
using SharpDX;
using EliteG19s.Utilities;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class AmbilightPlugin : IAudioVisualizationPlugin, IDisposable
    {
        private const int BITMAP_WIDTH = 42;
        private const int BITMAP_HEIGHT = 12;

        private readonly AudioVisualizationScreen screen;
        private Display Display => screen.Display;
        private readonly object locker = new object();
        /// <summary>
        /// When true, each pixel takes a colour interpolated for its position; when false, the
        /// whole image uses one colour computed for the centre point.
        /// </summary>
        private readonly bool useBitmap;

        private RectangleF displayRect;

        private readonly byte[] bitmap;
        private readonly int stride;
        private readonly Format pixelFormat;

        /// <summary>
        /// Handshake between the provider callback and Draw: set once the buffer holds a new frame,
        /// and cleared after Draw uploads it.
        /// </summary>
        private bool isBitmapUpdated = false;
        private readonly Bitmap backBuffer;
        private BeatDetectionManager beatDetection;

        public AmbilightPlugin(AudioVisualizationScreen screen, bool useBitmap)
        {
            this.screen = screen;
            this.useBitmap = useBitmap;
            int height = Display.Height;
            int width = Display.Width;
            displayRect = new RectangleF(0f, 25f, width, height - 50);
            pixelFormat = Display.RenderTarget.PixelFormat.Format;
            backBuffer = new Bitmap(
                    Display.RenderTarget,
                    new Size2(BITMAP_WIDTH, BITMAP_HEIGHT),
                    new BitmapProperties(Display.RenderTarget.PixelFormat)
                );
            // Four bytes per pixel, so each row is 168 bytes and the buffer is 2016 bytes.
            stride = BITMAP_WIDTH * 4;
            bitmap = new byte[stride * BITMAP_HEIGHT];
            
            // Initialize beat detection
            beatDetection = new BeatDetectionManager(screen);
            beatDetection.BeatDetected += OnBeatDetected;
        }

        private void AmbilightProvider_Update(object sender, AmbilightUpdateEventArgs e)
        {
            // Provider frames that arrive before Draw has uploaded the previous one are dropped
            // rather than overwriting the pending buffer.
            if (isBitmapUpdated) return;

            var colors = e.GetValues();
            // In single-colour mode the colour is computed once per update at the centre (0.5,
            // 0.5) instead of per pixel.
            var empty = useBitmap ? System.Drawing.Color.Black : PhilipsHueManager.CalculateAmbilightColor(0.5d, 0.5d, colors);
            for (int y = 0; y < BITMAP_HEIGHT; y++)
            {
                for (int x = 0; x < BITMAP_WIDTH; x++)
                {
                    if (useBitmap)
                    {
                        SetPixel(x, y, colors);
                    }
                    else
                    {
                        SetPixel(x, y, empty);
                    }
                }
            }
            isBitmapUpdated = true;
        }

        private void SetPixel(int xCoord, int yCoord, System.Drawing.Color[] colors)
        {
            // Pixel coordinates become fractions of the image in [0, 1), which is the coordinate
            // space CalculateAmbilightColor is called with here.
            float relativeX = (float)xCoord / BITMAP_WIDTH;
            float relativeY = (float)yCoord / BITMAP_HEIGHT;
            var color = PhilipsHueManager.CalculateAmbilightColor(relativeX, relativeY, colors);
            SetPixel(xCoord, yCoord, color);
        }

        private void SetPixel(int x, int y, System.Drawing.Color color)
        {
            // Row-major offset; e.g. x 3, y 2 lands at 168×2 + 12 = 348.
            int byteIndex = (stride * y) + (x * 4);
            // Only R8G8B8A8 gets RGBA byte order; every other format, including B8G8R8A8, is
            // written as BGRA.
            switch (pixelFormat)
            {
                case Format.R8G8B8A8_UNorm:
                    bitmap[byteIndex] = color.R;
                    bitmap[byteIndex + 1] = color.G;
                    bitmap[byteIndex + 2] = color.B;
                    bitmap[byteIndex + 3] = color.A;
                    break;
                case Format.B8G8R8A8_UNorm:
                default:
                    bitmap[byteIndex] = color.B;
                    bitmap[byteIndex + 1] = color.G;
                    bitmap[byteIndex + 2] = color.R;
                    bitmap[byteIndex + 3] = color.A;
                    break;
            }
        }

        public void OnFftValueUpdated(float[] fftResults)
        {
            beatDetection?.AnalyzeForBeats(fftResults, Utilities.TimeProvider.NowToAppTicks());
        }
        
        private void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
        }

        public bool IsDrawFooter => true;
        public void Draw(Vector2 vector, long ticks)
        {
            lock (locker)
            {
                if (isBitmapUpdated)
                {
                    // The upload happens under the lock on the render path, and the flag is
                    // cleared so the next provider update may refill the buffer.
                    backBuffer.CopyFromMemory(bitmap, stride);
                    isBitmapUpdated = false;
                }
                Display.DrawBitmap(backBuffer, displayRect, 1f, BitmapInterpolationMode.Linear);
            }
        }
        public void OnActivated(AudioVisualizationScreenOptions options)
        {
            beatDetection?.Reset();
            // Removing the handler before adding it keeps repeated activations from registering it
            // twice.
            Display.ScreenManager.AmbilightProvider.Update -= AmbilightProvider_Update;
            Display.ScreenManager.AmbilightProvider.Update += AmbilightProvider_Update;
            // Request and the Release in OnDeactivated are made in pairs on each
            // activate/deactivate cycle.
            Display.ScreenManager.AmbilightProvider.Request();
        }

        public void OnDeactivated()
        {
            beatDetection?.Reset();
            Display.ScreenManager.AmbilightProvider.Release();
            Display.ScreenManager.AmbilightProvider.Update -= AmbilightProvider_Update;
        }

        public void UpdateMetadata() { }
        public bool OnButton(CalbeliaButtons button) => false;

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The beat handler is detached and the detector dropped, so OnFftValueUpdated
                // becomes a no-op after disposal.
                if (beatDetection != null)
                {
                    beatDetection.BeatDetected -= OnBeatDetected;
                    beatDetection = null;
                }
                backBuffer?.Dispose();
            }
        }

        public object GetOptions() => null;
        public bool HandleMouseClick(int x, int y) => false;
        public bool HandleMouseMove(int x, int y, MouseButtons buttons) => false;
        public bool HandleMouseWheel(int delta, int x, int y, Keys modifiers) => false;
        public void Initialize() { }
        public void UpdateFrequencyIndexes() { }
    }
}
