/*
 * Renders an oscilloscope-style audio display that imitates a green phosphor CRT. The audio
 * callback decodes float samples into a pair of ring buffers. Each frame then fades a persistent
 * pixel buffer and draws the newest samples into it, either as two stacked waveforms or as an X-Y
 * figure. A barrel-distortion, vignette and scan-line pass copies the result into a second buffer,
 * which is uploaded to a Direct2D bitmap. One lock guards the sample rings and pixel memory shared
 * by the audio callback, the mode switch and the draw call. OnActivated must run before frames are
 * drawn, because it subscribes to audio, allocates the buffers and builds the distortion table.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using EliteG19s.Fonts;
using EliteG19s.Screens.Buttons;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Mode picks which drawing routine DrawWithCoverArt runs each frame; GetOptions hands out this
    /// same instance.
    /// </summary>
    public class PhosphorScopeOptions
    {
        public ScopeMode Mode { get; set; }
    }

    public class PhosphorScopePlugin : CoverArtPlugin
    {
        public string PluginName => "PHOSPHOR SCOPE";

        private readonly object _lock = new object();
        private readonly PhosphorScopeOptions _options = new PhosphorScopeOptions();

        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Four screen widths of history: Waveform reads the newest _width samples and Lissajous
        /// the newest 512, while older samples are overwritten in order.
        /// </summary>
        private readonly int _bufferLength;
        /// <summary>
        /// _samplesL and _samplesR form one ring buffer filled by the audio callback; _writePos is
        /// the slot written next, which is also the oldest sample held.
        /// </summary>
        private readonly float[] _samplesL;
        private readonly float[] _samplesR;
        private int _writePos;
        private bool _subscribed;

        private Bitmap _backBuffer;
        /// <summary>
        /// _memory keeps the undistorted trace that persists and fades from frame to frame;
        /// _displayMemory gets the post-processed copy, so the distortion never feeds back into the
        /// trace. Both use 4 bytes per pixel in rows of _stride bytes.
        /// </summary>
        private byte[] _memory;
        private byte[] _displayMemory;
        private int _stride;
        private Format _pixelFormat;

        // phosphor colour (57,255,20) in the render target's channel order
        private byte _pByte0;
        private byte _pByte1;
        private byte _pByte2;

        // Pre-computed fade table: maps each byte value to its faded equivalent
        private static readonly byte[] FadeTable = BuildFadeTable(0.88f);
        /// <summary>
        /// Each entry is floor(i * factor), so 255 becomes 224 normally and 247 while boosted;
        /// every value from 1 up drops by at least one, so trails always reach 0.
        /// </summary>
        private static readonly byte[] FadeTableBoosted = BuildFadeTable(0.97f);

        // Pre-computed barrel distortion source LUT: [y * width + x] = source pixel coordinate
        private int[] _distortSrcX;
        /// <summary>
        /// Same layout as _distortSrcX; a source coordinate outside the bitmap means the
        /// destination pixel is drawn black.
        /// </summary>
        private int[] _distortSrcY;
        private DisplayText _labelSignalL;
        private DisplayText _labelSignalR;
        private DisplayText _labelXY;
        private float _idleTime;
        private float _idlePhase;
        private long _lastTicks;
        private int _scanLineFrame;
        /// <summary>
        /// Set by the beat event and counted down once per frame in FadePhosphor, hence volatile.
        /// </summary>
        private volatile int _beatBoostFrames;
        /// <summary>
        /// Sample delay used for the Y axis when audio is mono; OnFftValueUpdatedCore retunes it
        /// from the FFT peak.
        /// </summary>
        private int _lissajousOffset;
        private int _lissajousStereoChannels = 2;

        // Phosphor: 88% retained, 12% decays (lower = faster decay, shorter ghost trail)
        private const float FadeFactor = 0.88f;
        private const float FadeFactorBoosted = 0.97f;
        private const float SilenceThreshold = 0.001f;
        private const int LissajousSampleCount = 512;

        private const byte PhosphorR = 57;
        private const byte PhosphorG = 255;
        private const byte PhosphorB = 20;

        public PhosphorScopePlugin(AudioVisualizationScreen screen, ScopeMode defaultMode = ScopeMode.Waveform, bool showModeButton = true)
            : base(screen, renderBarsOnCoverart: false)
        {
            _width = Display.Width;
            _height = Display.Height;
            _bufferLength = _width * 4;
            _samplesL = new float[_bufferLength];
            _samplesR = new float[_bufferLength];
            _options.Mode = defaultMode;

            // Mode buttons appear only when the caller asks for them and the display is taller
            // than 240 pixels; they stack vertically at the right edge below the header.
            if (showModeButton && Display.Height > 240)
            {
                var buttonRect = new RectangleF(
                    Display.Width - ButtonSize - ButtonMargin,
                    screen.HeaderHeight + 2f + ButtonSize + ButtonMargin,
                    ButtonSize,
                    ButtonSize);

                AddButton(new InteractiveButton(
                    Display,
                    FontAwesome.bar_chart_o,
                    "Waveform Mode",
                    ButtonFontSize,
                    () => SetMode(ScopeMode.Waveform)), buttonRect);
                buttonRect.Y += ButtonSize + ButtonMargin;

                AddButton(new InteractiveButton(
                    Display,
                    FontAwesome.random,
                    "Lissajous Mode",
                    ButtonFontSize,
                    () => SetMode(ScopeMode.Lissajous)), buttonRect);
            }
        }

        private static byte[] BuildFadeTable(float factor)
        {
            var table = new byte[256];
            for (int i = 0; i < 256; i++)
                table[i] = (byte)(i * factor);
            return table;
        }

        /// <summary>
        /// The clear runs under the lock so it cannot interleave with a frame that is fading or
        /// post-processing the same memory.
        /// </summary>
        private void SetMode(ScopeMode mode)
        {
            _options.Mode = mode;
            // Clear phosphor on mode switch so old trace doesn't linger
            lock (_lock)
            {
                if (_memory != null)
                    Array.Clear(_memory, 0, _memory.Length);
            }
        }

        /// <summary>
        /// Reads the first four bytes of each channel slot as a float. For example, with stereo
        /// float audio BlockAlign is 8 and bytesPerSample is 4, so the right sample sits at i + 4.
        /// Only whole blocks are consumed, and mono input copies left into right.
        /// </summary>
        private void AudioDataAvailable(ReadOnlySpan<byte> buffer)
        {
            WaveFormat waveFormat = Display.ScreenManager.FastFourierCollector.WaveFormat;
            if (waveFormat == null)
                return;

            int blockAlign = waveFormat.BlockAlign;
            int channels = waveFormat.Channels;
            int bytesPerSample = blockAlign / channels;

            lock (_lock)
            {
                // Recorded so DrawLissajous knows whether a real right channel exists.
                _lissajousStereoChannels = channels;
                for (int i = 0; i + blockAlign <= buffer.Length; i += blockAlign)
                {
                    float left = BitConverter.ToSingle(buffer.Slice(i, 4));
                    float right = channels > 1
                        ? BitConverter.ToSingle(buffer.Slice(i + bytesPerSample, 4))
                        : left;
                    _samplesL[_writePos] = left;
                    _samplesR[_writePos] = right;
                    // Wraps modulo _bufferLength, overwriting the oldest sample.
                    _writePos = (_writePos + 1) % _bufferLength;
                }
            }
        }

        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);

            // The flag keeps repeated activations from adding the handler twice; Require here is
            // paired with Release in OnDeactivated and Dispose.
            if (!_subscribed)
            {
                Display.ScreenManager.FastFourierCollector.Require(this);
                Display.ScreenManager.FastFourierCollector.OnDataAvailable += AudioDataAvailable;
                _subscribed = true;
            }

            lock (_lock)
            {
                // Buffers are allocated once, on first activation, and reused; the pixel format is
                // captured at that moment only, and the stride assumes 4 bytes per pixel.
                if (_backBuffer == null)
                {
                    _pixelFormat = Display.RenderTarget.PixelFormat.Format;
                    _backBuffer = new Bitmap(Display.RenderTarget, new Size2(_width, _height), new BitmapProperties(Display.RenderTarget.PixelFormat));
                    _stride = _width * 4;
                    _memory = new byte[_stride * _height];
                    _displayMemory = new byte[_stride * _height];
                }

                // Red comes first for R8G8B8A8_UNorm, last for other (BGR order) formats
                if (_pixelFormat == Format.R8G8B8A8_UNorm)
                {
                    _pByte0 = PhosphorR;
                    _pByte1 = PhosphorG;
                    _pByte2 = PhosphorB;
                }
                else
                {
                    _pByte0 = PhosphorB;
                    _pByte1 = PhosphorG;
                    _pByte2 = PhosphorR;
                }
            }

            // Labels are recreated on every activation on tall displays, and the previous ones are
            // disposed first.
            if (Display.Height > 240)
            {
                _labelSignalL?.Dispose();
                _labelSignalR?.Dispose();
                _labelXY?.Dispose();
                _labelSignalL = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "SIGNAL L", float.MaxValue, float.MaxValue);
                _labelSignalR = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "SIGNAL R", float.MaxValue, float.MaxValue);
                _labelXY = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "X-Y SCOPE", float.MaxValue, float.MaxValue);
            }

            // Resets the clock so the first frame's deltaTime does not include time spent
            // inactive.
            _lastTicks = Stopwatch.GetTimestamp();
            BuildDistortionTable();
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            // Only the audio subscription is dropped; the bitmap and pixel buffers stay allocated
            // for the next activation.
            if (_subscribed)
            {
                Display.ScreenManager.FastFourierCollector.OnDataAvailable -= AudioDataAvailable;
                Display.ScreenManager.FastFourierCollector.Release(this);
                _subscribed = false;
            }
        }

        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            long now = Stopwatch.GetTimestamp();
            // Capped at 0.1 s, so a stalled frame advances the idle animation only a little.
            float deltaTime = Math.Min((float)(now - _lastTicks) / Stopwatch.Frequency, 0.1f);
            _lastTicks = now;

            lock (_lock)
            {
                // Nothing is drawn until OnActivated has allocated the buffers.
                if (_backBuffer == null || _memory == null)
                    return;

                // Fading first means the newly drawn trace lands at full brightness over the
                // decayed older trail.
                FadePhosphor();

                if (_options.Mode == ScopeMode.Waveform)
                    DrawWaveform();
                else
                    DrawLissajous(deltaTime);

                // Advancing this every frame makes the dimmed scan-line rows swap between odd and
                // even rows on alternate frames.
                _scanLineFrame++;
                ApplyPostProcess();

                // The post-processed buffer is uploaded, not _memory.
                _backBuffer.CopyFromMemory(_displayMemory, _stride);

                Display.DrawBitmap(_backBuffer, new RectangleF(0f, vector.Y, _width, _height), 1f, BitmapInterpolationMode.Linear);
                DrawLabels(vector);
            }
        }

        private void FadePhosphor()
        {
            // For 4 frames after a beat the slower 0.97 table is used, so the trail lingers
            // longer.
            var table = _beatBoostFrames > 0 ? FadeTableBoosted : FadeTable;
            if (_beatBoostFrames > 0) _beatBoostFrames--;
            int len = _memory.Length;
            for (int i = 0; i < len; i += 4)
            {
                // Already fully decayed - only keep alpha at max
                if (_memory[i] == 0 && _memory[i + 1] == 0 && _memory[i + 2] == 0)
                {
                    _memory[i + 3] = 255;
                    continue;
                }
                _memory[i]     = table[_memory[i]];
                _memory[i + 1] = table[_memory[i + 1]];
                _memory[i + 2] = table[_memory[i + 2]];
                _memory[i + 3] = 255; // ensure alpha stays at max
            }
        }

        private void DrawWaveform()
        {
            // Example for a height of 240: midY is 120 and yAmp is 54, so the left trace centres
            // on row 60 and spans rows 6 to 114, and the right trace centres on row 180 and spans
            // rows 126 to 234.
            int midY = _height / 2;
            float yAmp = midY * 0.45f;
            float baseLeft = midY * 0.5f;
            float baseRight = midY * 1.5f;

            // Starts _width samples behind _writePos, so each column gets one sample and the
            // newest lands at the right edge; adding _bufferLength keeps the modulo operand
            // non-negative.
            int sampleStart = (_writePos - _width + _bufferLength) % _bufferLength;

            // An X of -1 means no previous point, so the first column draws no segment.
            int prevXleft = -1, prevYleft = 0;
            int prevXright = -1, prevYright = 0;

            for (int x = 0; x < _width; x++)
            {
                int idx = (sampleStart + x) % _bufferLength;
                float vL = Math.Max(-1f, Math.Min(1f, _samplesL[idx]));
                float vR = Math.Max(-1f, Math.Min(1f, _samplesR[idx]));

                // Positive samples move the trace up, and the clamps keep the left trace in rows 0
                // to midY-1 and the right trace in rows midY to height-1.
                int ylt = Math.Max(0, Math.Min(midY - 1, (int)(baseLeft - vL * yAmp)));
                int yrt = Math.Max(midY, Math.Min(_height - 1, (int)(baseRight - vR * yAmp)));

                // Channel 1: draw from top into upper half
                if (prevXleft >= 0)
                    DrawLineInMemory(prevXleft, prevYleft, x, ylt);
                // Channel 2 (right/low mono): draw from bottom into lower half
                if (prevXright >= 0)
                    DrawLineInMemory(prevXright, prevYright, x, yrt);

                prevXleft = x; prevYleft = ylt;
                prevXright = x; prevYright = yrt;
            }
        }

        private void DrawLissajous(float deltaTime)
        {
            // This is the RMS of the newest 512 left samples; a full-scale sine gives about 0.707,
            // and silence falls below the 0.001 threshold.
            float signalEnergy = ComputeSignalEnergy();

            float ox = _width * 0.5f;
            float oy = _height * 0.5f;
            float scale = Math.Min(_width, _height) * 0.4f;

            // With no signal, a 2:3 figure is drawn. Its 600 steps of π/300 cover a full 2π turn,
            // so the curve closes. _idleTime slides along it at 0.3 rad/s while _idlePhase shifts
            // the Y term at 0.05 rad/s, so the shape slowly morphs.
            if (signalEnergy < SilenceThreshold)
            {
                _idleTime += deltaTime * 0.3f;
                _idlePhase += deltaTime * 0.05f;

                float fx = 2f;
                float fy = 3f;

                int prevIX = -1, prevIY = 0;
                for (int i = 0; i < 600; i++)
                {
                    float angle = _idleTime + i * MathF.PI / 300f;
                    int lx = Math.Max(0, Math.Min(_width - 1, (int)(ox + MathF.Sin(angle * fx) * scale)));
                    int ly = Math.Max(0, Math.Min(_height - 1, (int)(oy + MathF.Sin(angle * fy + _idlePhase) * scale)));

                    if (prevIX >= 0)
                        DrawLineInMemory(prevIX, prevIY, lx, ly);

                    prevIX = lx;
                    prevIY = ly;
                }
                return;
            }

            // Uses the newest 512 samples, drawn as one connected polyline.
            int sampleStart = (_writePos - LissajousSampleCount + _bufferLength) % _bufferLength;

            int prevX = -1, prevY = 0;

            for (int i = 0; i < LissajousSampleCount; i++)
            {
                int idx = (sampleStart + i) % _bufferLength;
                // For mono input, Y takes the left sample _lissajousOffset positions later, so a
                // pure tone traces an ellipse instead of the diagonal line X = Y.
                int delayedIdx = (sampleStart + i + _lissajousOffset) % _bufferLength;

                float vL = Math.Max(-1f, Math.Min(1f, _samplesL[idx]));
                float vR = _lissajousStereoChannels > 1
                    ? Math.Max(-1f, Math.Min(1f, _samplesR[idx]))
                    : Math.Max(-1f, Math.Min(1f, _samplesL[delayedIdx]));

                // Example on 320x240: the scale is 96 around (160,120), so a value of 1 reaches
                // column 256. Positive Y values move down because rows grow downward.
                int px = Math.Max(0, Math.Min(_width - 1, (int)(ox + vL * scale)));
                int py = Math.Max(0, Math.Min(_height - 1, (int)(oy + vR * scale)));

                if (prevX >= 0)
                    DrawLineInMemory(prevX, prevY, px, py);

                prevX = px;
                prevY = py;
            }
        }

        private float ComputeSignalEnergy()
        {
            float energy = 0f;
            int sampleStart = (_writePos - LissajousSampleCount + _bufferLength) % _bufferLength;
            for (int i = 0; i < LissajousSampleCount; i++)
            {
                int idx = (sampleStart + i) % _bufferLength;
                float v = _samplesL[idx];
                energy += v * v;
            }
            return MathF.Sqrt(energy / LissajousSampleCount);
        }

        // Bresenham line just writing to _memory, no GPU call
        private void DrawLineInMemory(int x0, int y0, int x1, int y1)
        {
            // The error term err = dx - dy picks the step; both branches can fire in one pass,
            // giving a diagonal step, and both endpoints are plotted.
            int dx = Math.Abs(x1 - x0);
            int dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;

            while (true)
            {
                SetPixel(x0, y0);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x0 += sx; }
                if (e2 < dx) { err += dx; y0 += sy; }
            }
        }

        private void SetPixel(int x, int y)
        {
            // The unsigned cast rejects negative coordinates and those past the edge in one
            // compare.
            if ((uint)x >= _width || (uint)y >= _height) return;
            // Four bytes per pixel; the first three get the phosphor colour bytes and the fourth
            // gets opaque alpha.
            int offset = y * _stride + x * 4;
            _memory[offset]     = _pByte0;
            _memory[offset + 1] = _pByte1;
            _memory[offset + 2] = _pByte2;
            _memory[offset + 3] = 255;
        }

        // --- Barrel distortion + CRT scan lines ---

        private void BuildDistortionTable()
        {
            // Maps each destination pixel back to a source pixel: coordinates are normalized to
            // about -1..1, pushed outward by 1 + 0.18·r² and divided by 0.88. The centre maps to
            // itself. The middle of the left edge (nx = -1, r² = 1) reads from -1.34, which is
            // outside the source, so it is drawn black. The result is a magnified, bulged image
            // with a dark rim.
            int w = _width;
            int h = _height;
            _distortSrcX = new int[w * h];
            _distortSrcY = new int[w * h];

            float cx = w / 2f;
            float cy = h / 2f;

            for (int dy = 0; dy < h; dy++)
            {
                for (int dx = 0; dx < w; dx++)
                {
                    float nx = (dx - cx) / cx;
                    float ny = (dy - cy) / cy;
                    float r2 = nx * nx + ny * ny;
                    float scale = 1f + 0.18f * r2;

                    float srcNx = nx * scale / 0.88f;
                    float srcNy = ny * scale / 0.88f;

                    // The int cast truncates toward zero.
                    _distortSrcX[dy * w + dx] = (int)(srcNx * cx + cx);
                    _distortSrcY[dy * w + dx] = (int)(srcNy * cy + cy);
                }
            }
        }

        /// <summary>
        /// Reads _memory through the lookup tables and writes _displayMemory, so the fading trace
        /// itself stays undistorted.
        /// </summary>
        private void ApplyPostProcess()
        {
            int w = _width;
            int h = _height;
            float cx = w / 2f;
            float cy = h / 2f;
            // The vignette and scan lines are applied only on colour displays; monochrome output
            // gets the distortion alone.
            bool doCRT = Display.IsColor;

            for (int dy = 0; dy < h; dy++)
            {
                float ny = (dy - cy) / cy;
                int rowOffset = dy * _stride;
                bool isScanLine = doCRT && (dy + _scanLineFrame) % 2 == 0;

                for (int dx = 0; dx < w; dx++)
                {
                    int lutIndex = dy * w + dx;
                    int srcX = _distortSrcX[lutIndex];
                    int srcY = _distortSrcY[lutIndex];
                    int dstOffset = rowOffset + dx * 4;

                    if ((uint)srcX < (uint)w && (uint)srcY < (uint)h)
                    {
                        int srcOffset = srcY * _stride + srcX * 4;
                        // All three colour bytes are copied and scaled by the same factor, so
                        // whatever channel order SetPixel wrote is kept.
                        byte b = _memory[srcOffset];
                        byte g = _memory[srcOffset + 1];
                        byte r = _memory[srcOffset + 2];

                        if (doCRT)
                        {
                            float nx = (dx - cx) / cx;
                            float r2 = nx * nx + ny * ny;
                            // Vignette: full brightness at the centre, 0.15 at the middle of each
                            // edge (r² = 1), and clamped to 0 at the corners (r² = 2).
                            float intensity = Math.Max(0f, 1f - r2 * 0.85f);

                            if (isScanLine)
                                intensity *= 0.22f;

                            b = (byte)(b * intensity);
                            g = (byte)(g * intensity);
                            r = (byte)(r * intensity);
                        }

                        _displayMemory[dstOffset]     = b;
                        _displayMemory[dstOffset + 1] = g;
                        _displayMemory[dstOffset + 2] = r;
                        _displayMemory[dstOffset + 3] = 255;
                    }
                    else
                    {
                        _displayMemory[dstOffset]     = 0;
                        _displayMemory[dstOffset + 1] = 0;
                        _displayMemory[dstOffset + 2] = 0;
                        _displayMemory[dstOffset + 3] = 255;
                    }
                }
            }
        }

        private void DrawLabels(Vector2 vector)
        {
            // Labels exist only on displays taller than 240, matching where OnActivated creates
            // them.
            if (Display.Height <= 240)
                return;

            var brush = Display.GetBrush(EliteBrush.Green);

            if (_options.Mode == ScopeMode.Waveform)
            {
                _labelSignalL?.Draw(new Vector2(5f, vector.Y + 5f), brush);
                // The right label sits at the top of the lower half, where the right trace is
                // drawn.
                _labelSignalR?.Draw(new Vector2(5f, vector.Y + _height * 0.5f + 5f), brush);
            }
            else
            {
                _labelXY?.Draw(new Vector2(5f, vector.Y + 5f), brush);
            }
        }

        /// <summary>
        /// Returns the live options instance, so mode changes from the buttons show through it.
        /// </summary>
        public override object GetOptions() => _options;
        public override void Initialize() { }

        /// <summary>
        /// Here this only rebuilds the distortion table, once a display exists.
        /// </summary>
        public override void UpdateFrequencyIndexes()
        {
            if (Display != null)
                BuildDistortionTable();
        }

        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            _beatBoostFrames = 4;
        }

        protected override void OnFftValueUpdatedCore(float[] fftResults)
        {
            // The search skips bin 0 and starts peakIndex at 1, so the division below never
            // divides by zero.
            int peakIndex = 1;
            float maxValue = 0f;
            for (int i = 1; i < fftResults.Length; i++)
            {
                if (fftResults[i] > maxValue) { maxValue = fftResults[i]; peakIndex = i; }
            }

            int fftLength = Display?.ScreenManager?.FastFourierCollector?.FftLength ?? 1024;
            // An FFT bin k has a period of fftLength/k samples, so this is a quarter period, or a
            // 90° shift of the dominant tone. For example, 1024 / (4·8) gives 32 samples.
            int offset = fftLength / (4 * peakIndex);
            int cap = _bufferLength / 4;
            // Clamped to the range 1 to _width. A high peak bin rounds down to 0 and becomes 1,
            // and a flat spectrum leaves peakIndex at 1.
            _lissajousOffset = Math.Max(1, Math.Min(cap, offset));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribes in the same way OnDeactivated does, then releases the bitmap,
                // buffers and labels.
                if (_subscribed)
                {
                    Display.ScreenManager.FastFourierCollector.OnDataAvailable -= AudioDataAvailable;
                    Display.ScreenManager.FastFourierCollector.Release(this);
                    _subscribed = false;
                }

                _backBuffer?.Dispose();
                _backBuffer = null;
                _memory = null;
                _displayMemory = null;
                _labelSignalL?.Dispose();
                _labelSignalR?.Dispose();
                _labelXY?.Dispose();
                _labelSignalL = null;
                _labelSignalR = null;
                _labelXY = null;
            }
            base.Dispose(disposing);
        }
    }
}
