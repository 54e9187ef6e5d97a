/*
 * Renders a scrolling spectrogram. Each FFT callback turns the spectrum into one column of colour
 * in a CPU-side pixel array, with low frequencies at the bottom, and advances a wrapping column
 * cursor. The render call copies that array into a Direct2D bitmap only when a new column has
 * arrived, then draws it in two pieces so the newest column sits at the right edge. A shared lock
 * guards the array, bitmap and cursor between the FFT callback and the render call. OnActivated
 * must create the bitmap and array before any column can be written, and beats briefly raise a
 * brightness multiplier applied to new columns.
 */
using System;
using EliteG19s.Fonts;
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class SpectrogramPlugin : CoverArtPlugin
    {
        private Bitmap? backBuffer;
        private byte[]? memory;
        private Format pixelFormat;

        private readonly int height;
        private readonly int width;
        /// <summary>
        /// Number of pixel rows given to frequency bands: the display height less the screen
        /// header, with one maxIndexes entry per row.
        /// </summary>
        private readonly int lines;
        private int stride;

        private readonly float coverSize;
        private readonly object _lock = new object();
        /// <summary>
        /// Set by each FFT callback and cleared once the render call has copied memory into
        /// backBuffer, so the copy happens at most once per new column.
        /// </summary>
        private bool isMemoryUpdated = true;

        /// <summary>
        /// Column of memory that the next FFT callback writes; it is advanced after the write and
        /// wraps at the display width, so between callbacks it marks the oldest column.
        /// </summary>
        private int x;
        private int minIndex;
        /// <summary>
        /// For each row, the FFT bin that closes its band; adjacent rows can share a bin when the
        /// band spacing is finer than a bin.
        /// </summary>
        private readonly int[] maxIndexes;
        private bool bassOnlyMode;
        
        // Cached gradient stop colors (converted once at construction time).
        private readonly Vector4[] gradient;
        /// <summary>
        /// Eight interpolation segments across the nine entries of gradient.
        /// </summary>
        private readonly int gradientStopCount;
        
        // Beat detection: brightness multiplier that pulses on beats.
        private volatile float _beatBrightness = 1.0f;
        private long _lastRenderTicks;

        // FFT normalisation EMA state (instance fields avoid cross-instance static sharing)
        private float maxDb;
        /// <summary>
        /// Normalisation window in dB; maxDb starts at 0, so the first window is 90 dB wide, and
        /// both bounds then drift slowly toward each callback's clamped extremes.
        /// </summary>
        private float minDb = -90f;

        public SpectrogramPlugin(AudioVisualizationScreen screen) : base(screen, true)
        {
            height = this.Display.Height;
            width = this.Display.Width;
            // Size passed to DrawTrackInfo: a fixed 100 on displays up to 240 pixels high,
            // otherwise half the height.
            coverSize = height <= 240 ? 100 : (height / 2f);
            lines = (int)(height - screen.HeaderHeight);
            maxIndexes = new int[lines];
            
            // Pre-convert gradient stops to Vector4 in raw color space (already scaled 0–255).
            // This avoids two TransformedColor() calls and two allocations per pixel per FFT callback.
            gradientStopCount = 8;
            gradient = new Vector4[gradientStopCount + 1];
            gradient[0] = this.Display.DXManager.GetTransformedColor(EliteColors.Background);
            gradient[1] = this.Display.DXManager.GetTransformedColor(EliteColors.BackgroundHighlight);
            gradient[2] = this.Display.DXManager.GetTransformedColor(EliteColors.DarkRed);
            gradient[3] = this.Display.DXManager.GetTransformedColor(new Vector4(160, 8, 13, 255));
            gradient[4] = this.Display.DXManager.GetTransformedColor(EliteColors.Orange);
            gradient[5] = this.Display.DXManager.GetTransformedColor(new Vector4(255, 174, 0, 255));
            gradient[6] = this.Display.DXManager.GetTransformedColor(EliteColors.Yellow);
            gradient[7] = this.Display.DXManager.GetTransformedColor(new Vector4(255, 240, 0, 255));
            gradient[8] = this.Display.DXManager.GetTransformedColor(EliteColors.White);

            // Add toggle button
            var buttonRect = new RectangleF(
                this.Display.Width - ButtonSize - ButtonMargin,
                screen.HeaderHeight + 2f + (ButtonSize + ButtonMargin) * 4f,
                ButtonSize,
                ButtonSize);

            // Placed in the fifth slot of the right-hand button column below the header; pressing
            // it switches between the full and bass-only row tables.
            AddButton(new InteractiveButton(
                this.Display,
                FontAwesome.filter,
                "Toggle Bass Spectrum",
                ButtonFontSize,
                () => ToggleBassSpectrum(),
                true), buttonRect);
        }

        private void ToggleBassSpectrum()
        {
            bassOnlyMode = !bassOnlyMode;
            // The row-to-bin table depends on the mode, so it is rebuilt on every toggle.
            UpdateFrequencyIndexes();
        }

        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            // Compute actual elapsed time since last render and decay beat brightness at 4 units/sec.
            if (_lastRenderTicks > 0)
            {
                // Ticks are 100 ns units, so dividing by 10,000,000 gives seconds; the
                // brightness drops 4 per second, so 1.5 returns to 1.0 in 0.125 s.
                var elapsedSeconds = (ticks - _lastRenderTicks) / 10_000_000f;
                _beatBrightness = Math.Max(1.0f, _beatBrightness - elapsedSeconds * 4.0f);
            }
            _lastRenderTicks = ticks;

            lock (_lock)
            {
                // Track info is drawn before the bitmap check, so it still shows before
                // OnActivated has created the bitmap.
                DrawTrackInfo(vector, ticks, coverSize, false);

                if (
                    backBuffer is null ||
                    backBuffer.IsDisposed)
                {
                    return;
                }

                if (isMemoryUpdated)
                {
                    if (memory is not null)
                    {
                        // Call CopyFromMemory() on only once-per-update.
                        backBuffer.CopyFromMemory(memory, stride);
                    }

                    isMemoryUpdated = false;
                }

                // Copy the data to the screen.
                if (x > 0)
                {
                    // Draw the back-left part of the image in the right area.
                    var srcRect = new RectangleF(0, 0, x, height);
                    // Bitmap columns 0 to x-1 hold the newest data, so they go to the right edge;
                    // with width 320 and x 100, bitmap columns 0–99 land on screen columns
                    // 220–319.
                    var destRect = new RectangleF(width - x, 0, x, height);
                    Display.DrawBitmap(
                        backBuffer, destRect, 1.0f, BitmapInterpolationMode.Linear, srcRect);
                }

                if (x < width)
                {
                    // Draw the remaining front-right part of the image in the left area.
                    var destRect = new RectangleF(x, 0, width - x, height);
                    // Passed in the same destination-then-source order as the call above, so the
                    // rectangle named srcRect is the on-screen target at the left and destRect
                    // selects bitmap columns x to width-1; with x 100 that is bitmap 100–319 drawn
                    // at screen 0–219.
                    var srcRect = new RectangleF(0, 0, destRect.Width, height);
                    Display.DrawBitmap(
                         backBuffer, srcRect, 1.0f, BitmapInterpolationMode.Linear, destRect);
                }
            }
        }

        protected override void OnFftValueUpdatedCore(float[] fftResults)
        {
            lock (_lock)
            {
                if (memory is null) return;

                // Rows are filled from y = lines upward, so the lowest band lands at the bottom of
                // the column.
                var index = lines;
                var maxIndex = 0;
                var maxMagnitude = 0f;
                var frameMin = float.MaxValue;
                var frameMax = float.MinValue;

                for (int fftLength = Screen.ScreenManager.FastFourierCollector.FftLength / 2, i = minIndex;
                     i < fftLength && maxIndex < lines;
                     i++)
                {
                    // Keeps the peak across every bin since the previous boundary, so each row
                    // shows the loudest bin in its band rather than a single sampled bin.
                    maxMagnitude = Math.Max(maxMagnitude, fftResults[i]);
                    if (i == maxIndexes[maxIndex])
                    {
                        // A zero peak yields negative infinity here, which the clamp turns into 0
                        // and CalculateColor draws as transparent black. With minDb -90 and maxDb
                        // 0, a peak of 0.01 gives -40 dB and a value of (−40 + 90) / 90 ≈ 0.56.
                        var db = (float)(20 * Math.Log10(maxMagnitude));
                        maxMagnitude = 0;
                        var value = MathUtil.Clamp((db - minDb) / (maxDb - minDb), 0, 1);
                        // Every row sharing this boundary bin gets the same value, one row higher
                        // per step.
                        for (; maxIndex < lines && i == maxIndexes[maxIndex]; maxIndex++)
                        {
                            SetSpectrogramPixel(index, value);
                            index--;
                        }

                        if (db < frameMin) frameMin = db;
                        if (db > frameMax) frameMax = db;
                    }
                }

                // Wrapping turns memory into a ring of columns; DrawWithCoverArt undoes the split
                // when drawing.
                x = (x + 1) % Display.Width;
                isMemoryUpdated = true;

                // Update auto-EMA normalisation bounds (clamp prevents one loud moment from skewing
                // the scale for the entire session).
                minDb += 0.001f * (MathUtil.Clamp(frameMin, -100f, -70f) - minDb);
                // Each bound moves 0.1% of the way toward its clamped target; with minDb at -90
                // and a frame minimum of -60, the target clamps to -70 and minDb becomes -89.98.
                maxDb += 0.001f * (MathUtil.Clamp(frameMax, -12f, 0f) - maxDb);
            }
        }

        private void SetSpectrogramPixel(int y, float value)
        {
            var bytesPerPixel = 4;
            var p = CalculateColor(value);
            // Byte offset of row y in the current column x, at four bytes per pixel.
            var p2 = stride * y + x * bytesPerPixel;
            // Apply beat brightness multiplier before converting to bytes.
            var brightness = _beatBrightness;
            // Only the colour channels are scaled and capped at 255, so a 1.5 pulse saturates
            // bright bands while alpha keeps the gradient's 200, or 0 for silence.
            var v1 = (byte)Math.Min(255,  p.X * brightness);
            var v2 = (byte)Math.Min(255,  p.Y * brightness);
            var v3 = (byte)Math.Min(255,  p.Z * brightness);
            var v4 = (byte)p.W;

            // memory follows the render target's byte order; any format other than RGBA is written
            // as BGRA.
            switch (pixelFormat)
            {
                // RGBA
                case Format.R8G8B8A8_UNorm:
                    memory![p2++] = v1;
                    memory[p2++] = v2;
                    memory[p2++] = v3;
                    memory[p2] = v4;
                    break;
                // BGRA
                default:
                    memory![p2++] = v3;
                    memory[p2++] = v2;
                    memory[p2++] = v1;
                    memory[p2] = v4;
                    break;
            }
        }

        private Vector4 CalculateColor(float value)
        {
            // An exact zero returns all zeros including alpha, unlike the lowest gradient stop.
            if (value == 0)
            {
                return Vector4.Zero;
            }

            // Use cached, pre-converted gradient colors (no per-pixel Vector4 allocations).
            var scaledValue = value * gradientStopCount;
            // Example: value 0.3 scales to 2.4, giving i 2, j 3 and fraction 0.4, so 60% of stop 2
            // plus 40% of stop 3; value 1 scales to 8, giving i 7, j 8 and fraction 1, which is
            // exactly the last stop.
            var i = Math.Min((int)scaledValue, gradientStopCount - 1);
            var j = Math.Min(i + 1, gradientStopCount);
            var fraction = scaledValue - i;

            var c = gradient[i] * (1f - fraction) + gradient[j] * fraction;

            // gradient values are already in 0–255 scale; override alpha to 200.
            return new Vector4(c.X, c.Y, c.Z, 200f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // DrawWithCoverArt checks IsDisposed and OnFftValueUpdatedCore checks memory for
                // null, so neither writes or draws after this.
                backBuffer?.Dispose();
                memory = null;
            }

            base.Dispose(disposing);
        }

        public override void Initialize()
        {
            // No per-pixel lookup needed.
        }

        public override void UpdateFrequencyIndexes()
        {
            if (bassOnlyMode)
            {
                // Bass spectrum: 20-150Hz
                var startFreq = 20.0;
                var endFreq = 150.0;
                // Bins below 20 Hz are skipped, and row boundaries are then spaced evenly from 20
                // to 150 Hz.
                minIndex = Screen.GetFrequencyIndex(startFreq);

                // Linear scale for bass frequencies
                var logStart = startFreq;
                // Linear step per row; with 200 rows it is 130 / 199 ≈ 0.65 Hz, so neighbouring
                // rows map to the same bin whenever a bin is wider than that.
                var logRatio = (endFreq - logStart) / (lines - 1);

                for (var i = 0; i < lines; i++)
                {
                    var freq = logStart; // Linear spacing for bass frequencies
                    var index = Screen.GetFrequencyIndex(freq);
                    maxIndexes[i] = index;
                    logStart += logRatio;
                }
            }
            else
            {
                // Full spectrum: 55-20000Hz
                minIndex = Screen.GetFrequencyIndex(55);

                var freq = 110d;
                // Linear spacing up to 20 kHz; with 200 rows each row spans about 19890 / 199 ≈
                // 100 Hz.
                var step = (20000 - freq) / (lines - 1);

                for (var i = 0; i < lines; i++)
                {
                    var index = Screen.GetFrequencyIndex(freq);
                    maxIndexes[i] = index;
                    freq += step;
                }
            }
        }

        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            // Pulse the spectrogram brightness on each detected beat.
            _beatBrightness = 1.5f;
        }

        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);

            lock (_lock)
            {
                // Created once per instance and kept across activations; the new array starts
                // zeroed, which shows as transparent black in either byte order.
                if (backBuffer is null)
                {
                    pixelFormat = Display.RenderTarget.PixelFormat.Format;
                    backBuffer = new Bitmap(
                        Display.RenderTarget,
                        new Size2(width, height),
                        new BitmapProperties(Display.RenderTarget.PixelFormat));
                    // Four bytes per pixel with no row padding; both SetSpectrogramPixel and
                    // CopyFromMemory rely on this stride.
                    stride = width * 4;
                    memory = new byte[stride * height];
                }
            }            
        }
    }
}
