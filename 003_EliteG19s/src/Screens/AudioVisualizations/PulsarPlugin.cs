using System;
using System.Diagnostics;
using EliteG19s.Fonts;
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Screens.AudioVisualizations
{
    // Pulsar: a rotating polar spectrum around the current system's main star.
    //
    // Architecture
    // ────────────
    //  • N rays, one per 1/256th of a full rotation, with lengths taken from adaptive FFT magnitudes.
    //  • FFT magnitudes, bass energy, overall amplitude and the spectral centroid are captured
    //    on the audio callback.
    //  • A CPU-side pixel buffer is kept across frames and faded each frame, so beams leave trails.
    //  • Each frame we:
    //      1. Advance the rotation angle.
    //      2. Fade the pixel buffer.
    //      3. Draw N beam lines, scaled by their magnitude, into the buffer with additive blend.
    //      4. Copy the buffer into the back buffer bitmap and draw it.
    //      5. Draw the star in the centre.
    public class PulsarPlugin : CoverArtPlugin
    {
        /// <summary>
        /// Multiplier applied to every colour channel each frame; at 0.9 a full-brightness channel
        /// (255) falls below 1 and truncates to 0 after about 53 frames, which sets how long trails
        /// last.
        /// </summary>
        private const float FadeFactor = 0.9f;

        // ---------------------------------------------------------------------------
        // Constants
        // ---------------------------------------------------------------------------

        /// <summary>Base rotation speed in radians/s.</summary>
        private const float BaseAngularVelocity = 0f;

        /// <summary>Maximum angular velocity boost added when amplitude is at maximum.</summary>
        private const float AmplitudeBoost = 0.8f;

        /// <summary>Beat pulse intensity added to angular velocity; decays each frame.</summary>
        private const float BeatBoostAmount = 2.0f;
        /// <summary>
        /// Subtracted per second of elapsed time, so a full BeatBoostAmount of 2.0 fades to zero in
        /// 0.25 s regardless of frame rate.
        /// </summary>
        private const float BeatDecay = 8f; // units per second

        /// <summary>
        /// Must match the length of the ray magnitude buffers; RasterizePolarSpectrum returns early
        /// if the adaptive buffer is shorter than this.
        /// </summary>
        private const int N = 256; // Number of equally-spaced beams (one per 1/256th of a full rotation)
        private Bitmap _backBuffer;
        private byte[] _memory;
        private Format _pixelFormat;
        private int _stride;

        // ---------------------------------------------------------------------------
        // State
        // ---------------------------------------------------------------------------

        private readonly int _width;
        private readonly int _height;
        private readonly float _cx;   // screen centre X
        private readonly float _cy;   // screen centre Y
        /// <summary>
        /// Scales sizes authored for a 320x240 display; taking the smaller axis ratio keeps the
        /// star and rays inside the screen, e.g. 640x480 gives 2.0.
        /// </summary>
        private readonly float _scalingFactor;

        /// <summary>
        /// Fade lookup: fadeLookup[v] = v × FadeFactor, replacing a per-frame float multiply.
        /// .NET JIT does not auto-vectorise per-channel float multiplication across a
        /// Span&lt;byte&gt;, so we use a 256-byte table that trivially fits in L1 and is
        /// the same result everywhere memory is touched in FadeMemory().
        /// </summary>
        private static readonly byte[] FadeLookup = BuildFadeLookup(FadeFactor);

        private float _rotation;
        private float _angularVelocity;
        private float _currentAmplitude = 0.5f;
        /// <summary>
        /// Written by the audio callback and read during drawing, always as a value clamped to [0,
        /// 1].
        /// </summary>
        private volatile float _overallAmplitude = 0f;
        private float _beatBoostRemaining;   // current beat contribution, decays each frame

        private float _smoothedCentroid = 0.5f;    // norm. [0, 1] spectral energy distribution (0=bass, 1=treble), EMA-smoothed
        private float _smoothedBassEnergy;        // EMA of peak bass energy, widens the inner ray radius
        private float _rotationDirection = 1f;    // signed direction: +1 = forward, −1 = backward
        /// <summary>
        /// Starts at 0 dB and only moves 0.1% of the way toward each frame's clamped maximum, so
        /// the scale settles over thousands of FFT updates.
        /// </summary>
        private float _maxDb;        // EMA normalisation ceiling (clamped to [-12, 0] dB)
        private float _minDb = -90f;     // EMA normalisation floor   (clamped to [-100, -70] dB)
        private readonly int[] _rayBucketMaxIndexes = new int[32];
        private long _prevTicks;

        private int _bassIndex;                  // lower boundary FFT index (= index of 40 Hz)
        private int _bassEndIndex;               // upper boundary FFT index (= index of 120 Hz)

        private float[] _fftCache;            // snapshot of FFT results for the render thread
        private float[] _rawRayMagnitudes;
        private float[] _localRayMagnitudes;
        private float[] _adaptiveRayMagnitudes;
        private int _halfFftLength;
        private readonly object _lock = new object();   // guards _backBuffer, _fftCache, _memory

        // Pulsar options
        private readonly PulsarOptions _options = new PulsarOptions();

        // Star bitmap from StarImages, drawn every frame in the centre.
        private Bitmap _starBitmap;

        // Star color and throttle counter
        private Color4 _starBaseColor = new Color4(0.5f, 0.7f, 1.0f, 1.0f);
        private long _starColorUpdateTicks;


        // ---------------------------------------------------------------------------
        // Constructor
        // ---------------------------------------------------------------------------

        public PulsarPlugin(AudioVisualizationScreen screen) : base(screen, true)
        {
            _width = this.Display.Width;
            _height = this.Display.Height;
            _cx = _width / 2f;
            _cy = _height / 2f;
            // Ratio of the display to a 320x240 reference, keeping the smaller one so both axes
            // fit.
            _scalingFactor = Math.Min(_height / 240f, _width / 320f);

            // --- Button: toggle dual beam mode ------------------------------------------------

            if (this.Display.Height > 240)
            {
                var buttonX = this.Display.Width - ButtonSize - ButtonMargin;
                var buttonY = this.Screen.HeaderHeight + 2f + (ButtonSize + ButtonMargin) * 4f;
                var rect = new RectangleF(buttonX, buttonY, ButtonSize, ButtonSize);

                AddButton(
                    new ToggleButton(this.Display,
                        FontAwesome.adjust,
                        "Toggle Dual Spectrum",
                        ButtonFontSize, ToggleDualMode,
                        () => _options.DualBeamMode,
                        true),
                    rect);
            }
        }

        /// <summary>
        /// Builds a 256-byte lookup for per-channel fading: fadeLookup[v] = v × factor.
        /// Computing it once avoids a float multiply in every BGRA cell
        /// of the inner fill loop, which the JIT cannot auto-vectorise for per-channel
        /// float multiplication on a Span&lt;byte&gt;.
        /// </summary>
        private static byte[] BuildFadeLookup(float factor)
        {
            var lut = new byte[256];
            for (var i = 0; i < lut.Length; i++)
            {
                // Truncating cast, so small values collapse quickly: 9 * 0.9 = 8.1 becomes 8, and
                // any value up to 10 (10 * 0.9 = 9) drops by at least 1 each frame, so every
                // channel eventually reaches 0.
                lut[i] = (byte)(i * factor);
            }

            return lut;
        }

        private void ToggleDualMode()
        {
            lock (_lock)
            {
                // Flipped under the lock so drawing never sees the mode change partway through a
                // frame.
                _options.DualBeamMode = !_options.DualBeamMode;
            }
        }

        public override void Initialize()
        {
            // No per-pixel lookup needed.
        }

        public override void UpdateFrequencyIndexes()
        {
            // Fills the 32 bucket boundary indexes that the ray magnitude mapper uses to group FFT
            // bins.
            EqualizerFrequencyBuckets.PopulateIndexes(_rayBucketMaxIndexes, Screen.GetFrequencyIndex);

            // Bass energy: indices covering 40–120 Hz.
            _bassIndex = Screen.GetFrequencyIndex(40);
            _bassEndIndex = Screen.GetFrequencyIndex(120);
        }

        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);

            lock (_lock)
            {
                // The pixel buffer and bitmap are created once and kept across activations, so
                // trails survive switching away and back; they are released only in Dispose.
                if (_backBuffer is null)
                {
                    _pixelFormat = Display.RenderTarget.PixelFormat.Format;
                    _backBuffer = new Bitmap(
                        Display.RenderTarget,
                        new Size2(_width, _height),
                        new BitmapProperties(Display.RenderTarget.PixelFormat));
                    // Four bytes per pixel, matching the 32-bit formats handled in
                    // SetPixelAdditive.
                    _stride = _width * 4;
                    _memory = new byte[_stride * _height];
                }

                LoadStarBitmap();
                UpdateStarColor();
                // Resetting the timestamp keeps the first frame after activation from seeing the
                // whole inactive period as elapsed time.
                _prevTicks = Stopwatch.GetTimestamp();
                _angularVelocity = 0f;
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            lock (_lock)
            {
                _starBitmap?.Dispose();
                _starBitmap = null;
            }
        }


        // ---------------------------------------------------------------------------
        // FFT and beat callbacks
        // ---------------------------------------------------------------------------

        protected override void OnFftValueUpdatedCore(float[] fftResults)
        {
            lock (_lock)
            {
                // Only the lower half of the FFT output is used below; the upper half mirrors it
                // for real-valued input.
                _halfFftLength = Screen.ScreenManager.FastFourierCollector.FftLength / 2;

                // Cache FFT results for use in DrawWithCoverArt.
                if (_fftCache is null || _fftCache.Length != fftResults.Length)
                {
                    _fftCache = new float[fftResults.Length];
                }
                // Snapshot copied because the caller's array may be reused after this callback
                // returns, while the render thread reads the cache later.
                Array.Copy(fftResults, _fftCache, fftResults.Length);

                // 1. Bass energy = mean FFT magnitude in the 40–120 Hz range.
                float bassSum = 0f;
                var bassCount = 0;
                float instantaneousBass = 0f;

                // Also bounded by the array length, in case the bass indexes exceed the FFT size.
                for (var i = _bassIndex; i <= _bassEndIndex && i < fftResults.Length; i++)
                {
                    bassSum += fftResults[i];
                    instantaneousBass = Math.Max(instantaneousBass, fftResults[i]);
                    bassCount++;
                }
                var bassEnergy = bassCount > 0 ? bassSum / bassCount : 0f;

                // Tracks the peak bin rather than the mean, so a single strong kick widens the
                // inner radius; weight 0.2 lets a steady peak reach about 90% in about 10 updates.
                _smoothedBassEnergy = 0.8f * _smoothedBassEnergy + 0.2f * instantaneousBass;

                float overallAmplitude = 0f;
                for (var j = 0; j < fftResults.Length; j++)
                {
                    if (fftResults[j] > overallAmplitude) overallAmplitude = fftResults[j];
                }
                _currentAmplitude = 0.9f * _currentAmplitude + 0.1f * overallAmplitude;
                // The raw peak feeds the saturation EMA, while the ratio-mapped and clamped value
                // drives rotation speed and the ray mapper.
                _overallAmplitude = MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(overallAmplitude), 0f, 1f);

                // 2. Detect bass onset: fire a beat-boost when bass jumps above threshold.
                {
                    var bassIntensity = MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(bassEnergy), 0f, 1f);
                    const float bassOnsetThreshold = 0.6f;   // only bass energy qualifies (0–1)
                    if (bassIntensity > bassOnsetThreshold)
                    {
                        // Max instead of add, so repeated onsets refresh the boost without
                        // stacking it above BeatBoostAmount.
                        _beatBoostRemaining = Math.Max(_beatBoostRemaining, BeatBoostAmount * bassIntensity);
                    }
                }

                // 2.5b. Update EMA normalisation bounds (clamp so one loud/dim moment can't skew the scale).
                {
                    var frameMin = float.MaxValue;
                    var frameMax = float.MinValue;
                    for (var i = 0; i < _halfFftLength; i++)
                    {
                        var val = fftResults[i];
                        // Zero or negative magnitudes would make Log10 return -infinity or NaN, so
                        // they are left out of the bounds.
                        if (val <= 0f) continue;
                        var db = (float)(20.0 * Math.Log10(val));
                        if (db < frameMin) frameMin = db;
                        if (db > frameMax) frameMax = db;
                    }

                    // Skipped on all-zero frames so the bounds never drift toward the sentinel
                    // values.
                    if (frameMin < float.MaxValue)
                    {
                        _minDb += 0.001f * (MathUtil.Clamp(frameMin, -100f, -70f) - _minDb);
                        _maxDb += 0.001f * (MathUtil.Clamp(frameMax, -12f, 0f) - _maxDb);
                    }
                }

                // 2.5c. Spectral centroid: FFT magnitude weighted mean bin index,
                //       normalised to [0, 1], then EMA-smoothed.
                {
                    float weightedSum = 0f;
                    float totalMag = 0f;
                    for (var i = 0; i < _halfFftLength; i++)
                    {
                        var mag = _fftCache[i];
                        weightedSum += i * mag;
                        totalMag += mag;
                    }
                    const float silenceThreshold = 0.001f;
                    // Division by the mean bin index is only done when there is energy; silence
                    // reports 0.5, which sits at the reversal threshold, so rotation stays
                    // forward.
                    var raw = totalMag > silenceThreshold ? (weightedSum / totalMag) / _halfFftLength : 0.5f;
                    raw = MathUtil.Clamp(raw, 0f, 1f);
                    // SLOW EMA: τ ≈ 1/0.04 = 25 frames = ~0.5 s
                    _smoothedCentroid += 0.04f * (raw - _smoothedCentroid);
                }

                // Buffers are allocated here on the audio thread, before the mapper writes into
                // them.
                EnsureRayMagnitudeBuffers();
                AdaptiveRayMagnitudeMapper.Populate(
                    _fftCache,
                    _halfFftLength,
                    _minDb,
                    _maxDb,
                    _overallAmplitude,
                    _rayBucketMaxIndexes,
                    _rawRayMagnitudes,
                    _localRayMagnitudes,
                    _adaptiveRayMagnitudes);

            }
        }

        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            lock (_lock)
            {
                // BassDrop gets a small 1.5× bonus over other beat types.
                var boostAmount = BeatBoostAmount * e.Intensity * (e.BeatType == BeatType.BassDrop ? 1.5f : 1.0f);
                _beatBoostRemaining = Math.Max(_beatBoostRemaining, boostAmount);
            }
        }

        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            lock (_lock)
            {
                if (
                    _backBuffer is null ||
                    _backBuffer.IsDisposed ||
                    _memory is null)
                {
                    return;
                }

                // Ticks are 100 ns units, so 50,000,000 is 5 s; re-reading the star colour follows
                // system changes without querying state every frame.
                if (ticks - _starColorUpdateTicks > 50_000_000L) // 5 seconds in ticks
                {
                    _starColorUpdateTicks = ticks;
                    UpdateStarColor();
                }

                // ── 1. Advance rotation ───────────────────────────────────────────────────
                var nowTicks = Stopwatch.GetTimestamp();
                // Clamped to 0.1 s so a stall or a paused screen cannot produce one large jump in
                // rotation or decay.
                var deltaSeconds = MathUtil.Clamp((float)(nowTicks - _prevTicks) / Stopwatch.Frequency, 0f, 0.1f);
                _prevTicks = nowTicks;

                // ── Decay beat boost ──────────────────────────────────────────────────────
                var currentBeatBoost = _beatBoostRemaining;
                _beatBoostRemaining = Math.Max(0f, _beatBoostRemaining - deltaSeconds * BeatDecay);

                // ── Spectral centroid drives rotation direction and base speed ───────────
                // centroid > 0.5 → treble-heavy → spin reverses
                // centroid ≤ 0.5 → bass-heavy → spin forward
                var targetDir = _smoothedCentroid > 0.5f ? -1f : 1f;
                const float transitionRate = 0.08f;   // ~12 frames to full reversal
                // Eases toward the target instead of flipping; passing through 0 makes the spin
                // slow down and stop before reversing.
                _rotationDirection += transitionRate * (targetDir - _rotationDirection);

                // ── Rotation speed: centroid-modulated base + amplitude + beat ────────────
                // Base speed grows with the centroid: slower for bass, faster for treble
                const float dirSpeedMultiplier = 4.5f;
                // Centroid is in [0, 1], so the base speed ranges from 0.5 to 5.0 rad/s.
                var baseSpeedAdjust = 0.5f + _smoothedCentroid * dirSpeedMultiplier; // 0.5–5.0 range
                _angularVelocity = baseSpeedAdjust
                    + AmplitudeBoost * _overallAmplitude    // amplitude boost
                    + currentBeatBoost;                     // beat burst
                // Direction multiplies the whole speed, so beat and amplitude boosts also follow
                // the current spin direction.
                _rotation += _angularVelocity * _rotationDirection * deltaSeconds;

                // Fade runs before rasterising so the new beams are drawn at full brightness and
                // only older ones dim.
                FadeMemory();

                // ── 2–3. Draw beams into the fresh fill ───────────────────────────────────
                if (_fftCache is not null && _halfFftLength > 0)
                {
                    // Primary spectrum
                    RasterizePolarSpectrum(_rotation, dualTint: false);

                    // Optional secondary spectrum offset by 45 degrees (one 8th of a full rotation)
                    if (_options.DualBeamMode)
                    {
                        // Added on top of the primary beams, so overlapping pixels brighten toward
                        // saturation.
                        RasterizePolarSpectrum(_rotation + MathF.PI / 4f, dualTint: true);
                    }
                }

                // Copied under the lock so the audio thread cannot change state while the frame is
                // uploaded.
                _backBuffer.CopyFromMemory(_memory, _stride);

                // ── 4. Composite back buffer to screen ────────────────────────────────────
                var srcRect = new RectangleF(0, 0, _width, _height);
                Display.DrawBitmap(_backBuffer, srcRect, 1.0f,
                    BitmapInterpolationMode.Linear, srcRect);

                // ── 5. Draw star image in the centre ──────────────────────────────────────
                DrawStar();
            }
        }

        // ---------------------------------------------------------------------------
        // Fade: reduce brightness of every pixel in the accumulation bitmap
        // ---------------------------------------------------------------------------

        private void FadeMemory()
        {
            // Steps one 4-byte pixel at a time; the buffer length is always a multiple of 4.
            for (var index = 0; index < _memory.Length; index += 4)
            {
                // Fully black pixels skip the lookups; alpha is still forced to 255 so the buffer
                // draws as opaque.
                if (_memory[index] == 0 &&
                    _memory[index + 1] == 0 &&
                    _memory[index + 2] == 0)
                {
                    // Empty cell: leave it black, just ensure alpha is opaque.
                    _memory[index + 3] = 255;
                    continue;
                }

                // Full pixel: apply fade to channels and ensure alpha is opaque.
                _memory[index] = FadeLookup[_memory[index]];
                _memory[index + 1] = FadeLookup[_memory[index + 1]];
                _memory[index + 2] = FadeLookup[_memory[index + 2]];
                _memory[index + 3] = 255;
            }
        }

        // ---------------------------------------------------------------------------
        // Polar spectrum rasterization
        // ---------------------------------------------------------------------------

        private void RasterizePolarSpectrum(float rotationOffset, bool dualTint)
        {
            if (_adaptiveRayMagnitudes == null || _adaptiveRayMagnitudes.Length < N) return;

            var outerRadius = Math.Min(_cx, _cy);
            var planetRadius = 30 * _scalingFactor;
            var baseRadius = planetRadius * 0.75f;
            // Bass widens the hole by at most the smaller of the star radius or 8% of the outer
            // radius, e.g. 30 or 9.6 px at 240 px high.
            var bassRadiusExpansion = _smoothedBassEnergy * Math.Min(planetRadius, 0.08f * outerRadius);
            var innerRadius = baseRadius + bassRadiusExpansion;
            // Rays extend at most 65% of the half extent beyond the inner radius, so strong bass
            // can push ray tips past the screen edge, where SetPixelAdditive clips them.
            var maxBeamLength = Math.Min(_cx, _cy) * 0.65f;

            // Saturation factor: quiet passages pull colours toward their luminance,
            // louder passages reach full colour (factor 1 at _currentAmplitude ≥ 0.5).
            var washedOutFactor = 0.3f + 0.7f * MathF.Min(1f, _currentAmplitude * 2f);

            for (var i = 0; i < N; i++)
            {
                var t = _adaptiveRayMagnitudes[i];

                // Full circle = 2π; N beams around it.
                var angle = (rotationOffset + (float)i / N * MathF.Tau);

                var endRadius = innerRadius + t * maxBeamLength;
                var cos = (float)Math.Cos(angle);
                var sin = (float)Math.Sin(angle);
                var innerX = (int)(_cx + cos * innerRadius);
                var innerY = (int)(_cy + sin * innerRadius);
                var outerX = (int)(_cx + cos * endRadius);
                var outerY = (int)(_cy + sin * endRadius);

                // Brightness: faint baseline + magnitude-driven contribution.
                var brightness = .2f + (0.8f * t);

                byte r;
                byte g;
                byte b;
                // The secondary spectrum swaps red and blue so the two sets of rays can be told
                // apart.
                if (dualTint)
                {
                    // BGR
                    r = (byte)MathUtil.Clamp(_starBaseColor.Blue * brightness * 255f, 0f, 255f);
                    g = (byte)MathUtil.Clamp(_starBaseColor.Green * brightness * 255f, 0f, 255f);
                    b = (byte)MathUtil.Clamp(_starBaseColor.Red * brightness * 255f, 0f, 255f);
                }
                else
                {
                    // RGB
                    r = (byte)MathUtil.Clamp(_starBaseColor.Red * brightness * 255f, 0f, 255f);
                    g = (byte)MathUtil.Clamp(_starBaseColor.Green * brightness * 255f, 0f, 255f);
                    b = (byte)MathUtil.Clamp(_starBaseColor.Blue * brightness * 255f, 0f, 255f);
                }

                // Blend between luminance (factor 0) and the full colour (factor 1).
                var red = r / 255f;
                var green = g / 255f;
                var blue = b / 255f;
                // Rec. 709 luminance weights.
                var lum = 0.2126f * red + 0.7152f * green + 0.0722f * blue; // luminance
                red = lum + (red - lum) * washedOutFactor;
                green = lum + (green - lum) * washedOutFactor;
                blue = lum + (blue - lum) * washedOutFactor;

                // The blend can leave [0, 1] once channel values are pushed outward from
                // luminance, so it is clamped before converting back to bytes.
                r = (byte)(MathUtil.Clamp(red, 0f, 1f) * 255f);
                g = (byte)(MathUtil.Clamp(green, 0f, 1f) * 255f);
                b = (byte)(MathUtil.Clamp(blue, 0f, 1f) * 255f);

                DrawLineIntoMemory(innerX, innerY, outerX, outerY, r, g, b);
            }
        }

        private void EnsureRayMagnitudeBuffers()
        {
            if (_rawRayMagnitudes is null || _rawRayMagnitudes.Length != N)
            {
                _rawRayMagnitudes = new float[N];
            }

            if (_localRayMagnitudes is null || _localRayMagnitudes.Length != N)
            {
                _localRayMagnitudes = new float[N];
            }

            if (_adaptiveRayMagnitudes is null || _adaptiveRayMagnitudes.Length != N)
            {
                _adaptiveRayMagnitudes = new float[N];
            }
        }

        // ---------------------------------------------------------------------------
        // Bresenham line rasterizer (additive, writes directly into _memory)
        // ---------------------------------------------------------------------------

        private void DrawLineIntoMemory(int x1, int y1, int x2, int y2, byte r, byte g, byte b)
        {
            // Bresenham, adapted for additive accumulation.
            var dx = Math.Abs(x2 - x1);
            var dy = Math.Abs(y2 - y1);
            var sx = x1 < x2 ? 1 : -1;
            var sy = y1 < y2 ? 1 : -1;
            // Standard integer Bresenham error term. The loop ends only when both coordinates
            // reach the endpoint, and both ends are drawn.
            var err = dx - dy;

            for (;;)
            {
                SetPixelAdditive(x1, y1, r, g, b);

                if (x1 == x2 && y1 == y2) break;

                var err2 = 2 * err;
                if (err2 > -dy)
                {
                    err -= dy;
                    x1 += sx;
                }

                if (err2 < dx)
                {
                    err += dx;
                    y1 += sy;
                }
            }
        }

        private void SetPixelAdditive(int x, int y, byte r, byte g, byte b)
        {
            // The unsigned casts treat negative coordinates as huge values, so a single comparison
            // clips both sides.
            if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
            {
                return;
            }

            var index = y * _stride + x * 4;

            // Only R8G8B8A8 keeps RGB order; every other format is written as BGRA.
            if (_pixelFormat == Format.R8G8B8A8_UNorm)
            {
                // RGBA format.
                _memory[index] = (byte)Math.Min(255, _memory[index] + r);
                _memory[index + 1] = (byte)Math.Min(255, _memory[index + 1] + g);
                _memory[index + 2] = (byte)Math.Min(255, _memory[index + 2] + b);
                _memory[index + 3] = 255;
                return;
            }

            _memory[index] = (byte)Math.Min(255, _memory[index] + b);
            _memory[index + 1] = (byte)Math.Min(255, _memory[index + 1] + g);
            _memory[index + 2] = (byte)Math.Min(255, _memory[index + 2] + r);
            _memory[index + 3] = 255;
        }

        // ---------------------------------------------------------------------------
        // Star overlay
        // ---------------------------------------------------------------------------

        private void DrawStar()
        {
            if (_starBitmap is null || _starBitmap.IsDisposed) return;

            // Radius matching planetRadius in RasterizePolarSpectrum, so the star covers the
            // centre of the ray ring.
            var diameter = 30 * _scalingFactor; // half of the drawn size
            var bigDiameter = diameter * 2;
            var rect = new RectangleF(_cx - diameter, _cy - diameter, bigDiameter, bigDiameter);
            Display.DrawBitmap(_starBitmap, rect, 1.0f, BitmapInterpolationMode.Linear);
        }

        /// <summary>
        /// Loads the star bitmap from <see cref="StarImages"/> and converts it
        /// to a Direct2D <see cref="Bitmap"/>. Called on activation.
        /// </summary>
        private void LoadStarBitmap()
        {
            var currentSystem = Screen.ScreenManager.StatusManager.CurrentSystem;
            var orrerySystem = Screen.ScreenManager.StatusManager.GetOrrerySystem(currentSystem, true);
            var gdiBitmap = global::EliteG19s.Orreries.StarImages.GetImage(orrerySystem?.MainStar?.CelestialBody?.SubType);
            // An unknown star type leaves the previous bitmap in place, or none.
            if (gdiBitmap is not null)
            {
                _starBitmap?.Dispose();
                _starBitmap = Display.DXManager.ConvertBitmap(gdiBitmap, Display.RenderTarget, null);
            }
        }

        /// <summary>
        /// Resolves the main star's base color and updates the beam base color.
        /// </summary>
        private void UpdateStarColor()
        {
            var currentSystem = Screen.ScreenManager.StatusManager.CurrentSystem;
            var orrerySystem = Screen.ScreenManager.StatusManager.GetOrrerySystem(currentSystem, true);
            var mainStar = orrerySystem?.MainStar;
            Color? color = mainStar?.CelestialBody is not null
                ? global::EliteG19s.Orreries.OrreryColorResolver.DetermineBaseColor(mainStar.CelestialBody)
                : null;

            // With no known main star the previous colour stays; the initial value is pale blue.
            if (color.HasValue)
            {
                var c = color.Value;
                _starBaseColor = new Color4(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
            }
        }

        public override object? GetOptions()
        {
            return _options;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    // The buffers are cleared under the lock so a concurrent callback or draw sees
                    // null and returns instead of touching freed memory.
                    _backBuffer?.Dispose();
                    _backBuffer = null;
                    _memory = null;
                    _fftCache = null;
                    _rawRayMagnitudes = null;
                    _localRayMagnitudes = null;
                    _adaptiveRayMagnitudes = null;
                    _starBitmap?.Dispose();
                    _starBitmap = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
