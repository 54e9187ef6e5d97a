/*
 * Draws a hyperspace-tunnel visualization: a spiral of line segments whose radius follows recent
 * waveform samples, plus a starfield moving toward the viewer. Audio reaches it in two ways. Raw
 * sample bytes from OnAudioDataAvailable go into a lock-guarded ring buffer, while FFT results
 * update bass energy and smoothed treble, and detected beats add a decaying speed burst.
 * OnActivated must run before drawing: it computes screen geometry, subscribes to the collector
 * and creates the brushes, and DrawWithCoverArt does nothing while the brushes are missing. Each
 * frame advances the timing, spiral phase and wandering center, then draws the stars and then the
 * spiral on top.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using AudioVisualization;
using EliteG19s.Screens.Buttons;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Screens.AudioVisualizations
{
    public class HyperspaceTunnelPlugin : CoverArtPlugin
    {
        #region Constants
        /// <summary>
        /// Length of the waveform ring buffer and the number of spiral points drawn each frame.
        /// </summary>
        private const int SampleCount        = 512;
        /// <summary>
        /// Number of spiral turns across all samples; the draw loop also uses it as the speed-burst
        /// decay per second.
        /// </summary>
        private const float TotalTurns       = 12f;
        private const int StarCount          = 50;
        /// <summary>
        /// Perspective scale: a star at depth d is projected with factor FocalLength / d.
        /// </summary>
        private const float FocalLength      = 2f;
        /// <summary>
        /// Depth at which stars respawn; it also sets the depth where star brightness reaches its
        /// floor.
        /// </summary>
        private const float MaxStarDepth     = 5f;
        private const float BaseSpeed        = 0.8f;
        private const float SpeedMultiplier  = 3f;
        /// <summary>
        /// Besides the wander rate, this value scales the star projection radius in OnActivated.
        /// </summary>
        private const float WanderSpeed      = 0.4f;
        private const float WanderSpeedY     = 0.31f;
        /// <summary>
        /// Wander offset as a fraction of half the shorter screen side.
        /// </summary>
        private const float WanderRadius     = 0.12f;
        #endregion

        #region Instance Variables

        private readonly Random _rnd = new Random();
        private readonly HyperspaceTunnelOptions _pluginOptions = new HyperspaceTunnelOptions();

        // ── Audio state ───────────────────────────────────────────────────
        private int   _bassMaxIndex;
        /// <summary>
        /// Ring buffer filled by the audio callback and read by DrawSpiral; every access goes
        /// through _bufferLock.
        /// </summary>
        private readonly float[] _waveformBuffer   = new float[SampleCount];
        /// <summary>
        /// Copy taken under the lock so the spiral can be drawn without holding it.
        /// </summary>
        private readonly float[] _waveformSnapshot = new float[SampleCount];
        /// <summary>
        /// Written by the FFT update and read while drawing.
        /// </summary>
        private volatile float _bassEnergy;
        /// <summary>
        /// Set on each beat and reduced every frame until it reaches zero.
        /// </summary>
        private float _speedBurst;
        private readonly object _bufferLock = new object();

        // Timing (context only — keep between-frame state)
        private long _prevTicks;

        // ── Tunnel state (context only) ───────────────────────────────────
        private float _centerX, _centerY;
        /// <summary>
        /// Decreases every frame, which rotates the spiral.
        /// </summary>
        private float _tunnelPhase;
        /// <summary>
        /// Next slot to write, which is also the oldest sample in the ring.
        /// </summary>
        private int   _writePos;
        private float _minRadius;
        private float _maxRadius;

        // ── Star state ────────────────────────────────────────────────────
        private readonly float[] _starZ      = new float[StarCount];
        /// <summary>
        /// Star offsets in world units, at distance 0.02–0.32 from the tunnel axis.
        /// </summary>
        private readonly float[] _starWorldX = new float[StarCount];
        private readonly float[] _starWorldY = new float[StarCount];
        /// <summary>
        /// Last projected positions, used to draw a streak from the previous frame's point.
        /// </summary>
        private readonly float[] _starPrevScreenX = new float[StarCount];
        private readonly float[] _starPrevScreenY = new float[StarCount];
        /// <summary>
        /// Cleared on respawn so a new star draws a dot instead of a streak from its old spot.
        /// </summary>
        private readonly bool[]  _starHasPrev = new bool[StarCount];
        private float _starProjectionRadius;

        // ── Wander ───────────────────────────────────────────────────────
        private float _wanderTimeX;
        /// <summary>
        /// Separate time accumulators for X and Y so the two axes drift at different rates.
        /// </summary>
        private float _wanderTimeY;

        // ── Treble state ─────────────────────────────────────────────────
        private volatile float _smoothedTreble;
        /// <summary>
        /// FFT bin range for 4–16 kHz; treble is skipped when the range is empty.
        /// </summary>
        private int _trebleStartIndex;
        private int _trebleEndIndex;
        /// <summary>
        /// Blue component of each star, fixed at respawn from the treble level at that moment.
        /// </summary>
        private readonly float[] _starBlue = new float[StarCount];

        // ── Scaling ───────────────────────────────────────────────────────
        private float _scalingFactor;

        // ── Cached brushes ───────────────────────────────────────────────
        private SolidColorBrush _brushBlack;
        /// <summary>
        /// Reused for every segment; its color and opacity are changed per draw and restored
        /// afterwards.
        /// </summary>
        private SolidColorBrush _brushSpiral;
        private SolidColorBrush _brushStar;

        // ── Monochrome radial gradient ───────────────────────────────────
        private SolidColorBrush[] _monoGradient;
        #endregion

        #region Public properties
        public string PluginName => "HYPERSPACE";
        #endregion

        #region Constructor
        /// <summary>
        /// The color-mode toggle is added only on displays taller than 240 pixels, at the right
        /// edge one button slot below the first slot under the header.
        /// </summary>
        public HyperspaceTunnelPlugin(AudioVisualizationScreen screen) : base(screen, false)
        {
            IsDrawFooter = false;
            if (Display.Height > 240)
            {
                RectangleF toggleRect = new RectangleF(
                    Display.Width - ButtonSize - ButtonMargin,
                    screen.HeaderHeight + 2 + (ButtonSize + ButtonMargin),
                    ButtonSize,
                    ButtonSize
                );

                // The button shows as enabled while monochrome mode is on.
                AddButton(new ToggleButton(
                    Display,
                    FontAwesome.tint,
                    "Toggle Color Mode",
                    ButtonFontSize,
                    clickHandler: ToggleColorMode,
                    isEnabledFunc: () => _pluginOptions.MonochromeMode,
                    tooltipLeft: true
                ), toggleRect);
            }
        }
        #endregion

        #region AudioVisualizationPlugin lifecycle

        /// <summary>
        /// Random starting depths spread the stars along the tunnel instead of starting them all at
        /// the far plane.
        /// </summary>
        public override void Initialize()
        {
            // Init stars at random depth
            for (int i = 0; i < StarCount; i++)
                ResetStar(i, randomZ: true);
        }

        /// <summary>
        /// The bass band runs from bin 0 up to the 250 Hz bin inclusive.
        /// </summary>
        public override void UpdateFrequencyIndexes()
        {
            _bassMaxIndex = Screen.GetFrequencyIndex(250);
            _trebleStartIndex = Screen.GetFrequencyIndex(4000);
            _trebleEndIndex = Screen.GetFrequencyIndex(16000);
        }

        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);
            // Scale relative to a 320×240 baseline; a 640×480 display gives 2.
            _scalingFactor = Math.Min(Display.Height / 240f, Display.Width / 320f);

            _centerX = Display.Width / 2f;
            _centerY = Display.Height / 2f;
            _minRadius = 5f;
            // Half the screen diagonal: 320×240 gives sqrt(160000)/2 = 200, so _maxRadius = 300
            // and the outer turns reach past the corners.
            float screenMaxDist = (float)Math.Sqrt(Display.Width * Display.Width + Display.Height * Display.Height) / 2f;
            _maxRadius = screenMaxDist * 1.5f;
            // For 320×240 this is 0.4 × 240 = 96 pixels per world unit.
            _starProjectionRadius = WanderSpeed * Math.Min(Display.Height, Display.Width);

            // Seeding the tick count keeps the first frame's deltaTime small.
            _prevTicks = GetCurrentTicks();

            // OnDeactivated undoes these two steps in reverse order.
            Display.ScreenManager.FastFourierCollector.Require(this);
            Display.ScreenManager.FastFourierCollector.OnDataAvailable += OnAudioDataAvailable;

            CreateBrushes();
        }

        public override void OnDeactivated()
        {
            Display.ScreenManager.FastFourierCollector.OnDataAvailable -= OnAudioDataAvailable;
            Display.ScreenManager.FastFourierCollector.Release(this);

            base.OnDeactivated();
            DisposeBrushes();
        }

        /// <summary>
        /// Takes one 32-bit float from the start of each 8-byte group, so a 16-byte buffer yields 2
        /// samples; the ring wraps at SampleCount and overwrites the oldest sample.
        /// </summary>
        private void OnAudioDataAvailable(ReadOnlySpan<byte> buffer)
        {
            lock (_bufferLock)
            {
                for (int i = 0; i + 4 <= buffer.Length; i += 8)
                {
                    _waveformBuffer[_writePos] = BitConverter.ToSingle(buffer.Slice(i, 4));
                    _writePos = (_writePos + 1) % SampleCount;
                }
            }
        }

        protected override void OnFftValueUpdatedCore(float[] results)
        {
            // When no bass bins are set up or there are no results, neither bass nor treble is
            // updated.
            if (_bassMaxIndex <= 0 || results.Length == 0) return;
            // Inclusive bin count capped to the result length; _bassMaxIndex = 5 averages bins
            // 0–5.
            int bassLen = Math.Min(_bassMaxIndex + 1, results.Length);
            float sum = 0f;
            for (int i = 0; i < bassLen; i++) sum += results[i];
            float avg = bassLen > 0 ? sum / bassLen : 0f;
            _bassEnergy = MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(avg), 0f, 1f);

            if (_trebleEndIndex > _trebleStartIndex)
            {
                float trebleMax = 0f;
                for (int i = _trebleStartIndex; i <= _trebleEndIndex && i < results.Length; i++)
                    trebleMax = Math.Max(trebleMax, results[i]);
                // Exponential smoothing in which each update contributes 15 %, so treble changes
                // fade in over several updates.
                _smoothedTreble = 0.85f * _smoothedTreble + 0.15f * MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(trebleMax), 0f, 1f);
            }
        }

        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            // The draw loop takes off 12 per second, so a burst of 4 (intensity 1) lasts about a
            // third of a second.
            _speedBurst = e.Intensity * 4f;
        }
        #endregion

        #region Draw

        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            if (_brushBlack == null) return;

            // Ticks are turned into seconds at 10,000,000 per second, and the result is capped at
            // 33 ms so a stall does not make stars or the phase jump.
            float deltaTime = (ticks - _prevTicks) / 10000000f;
            deltaTime = Math.Min(deltaTime, 0.033f);
            _prevTicks = ticks;

            _speedBurst = Math.Max(0f, _speedBurst - deltaTime * TotalTurns);

            float bassRatio = _bassEnergy;
            // Used as spiral turns per second and as star depth units per second; bass 0.5 with no
            // burst gives 0.8 + 1.5 = 2.3.
            float speed = BaseSpeed + bassRatio * SpeedMultiplier + _speedBurst;

            _tunnelPhase -= speed * deltaTime * MathUtil.TwoPi;

            // Wander: ±0.12 base + musicality from bass (scales with speed)
            float wanderTimeRate = WanderSpeed + bassRatio * 0.25f;
            _wanderTimeX += wanderTimeRate * deltaTime;
            _wanderTimeY += (WanderSpeedY + bassRatio * 0.2f) * deltaTime;
            // For 320×240: 240 × 0.5 × 0.12 = 14.4 pixels of wander.
            float wanderAmount = Math.Min(Display.Width, Display.Height) * 0.5f * WanderRadius;
            _centerX = Display.Width / 2f + (float)System.Math.Sin(_wanderTimeX) * wanderAmount;
            _centerY = Display.Height / 2f + (float)System.Math.Cos(_wanderTimeY) * wanderAmount;

            // Black fade (using cached brush)
            Display.RenderTarget.FillRectangle(
                new RectangleF(0, 0, Display.Width, Display.Height),
                _brushBlack
            );

            // Stars go first so the spiral is drawn over them.
            UpdateAndDrawStars(deltaTime, speed);
            DrawSpiral();
        }

        private void DrawSpiral()
        {
            int currentWrite;
            lock (_bufferLock)
            {
                // Position and samples are read together so the snapshot's oldest sample matches
                // currentWrite.
                currentWrite = _writePos;
                Array.Copy(_waveformBuffer, _waveformSnapshot, SampleCount);
            }

            float cx = _centerX;
            float cy = _centerY;
            // Dividing by e^3 keeps masterScale in (e^-3, 1]: about 0.05 at k = 0 and 1 at the
            // last point.
            float expMaxRing = (float)Math.Exp(3.0);
            var rt = Display.RenderTarget;

            Vector2 prevPos = default;
            bool hasPrev = false;

            for (int k = 0; k < SampleCount; k++)
            {
                float normalized   = k / (float)(SampleCount - 1);
                float angle        = normalized * TotalTurns * MathUtil.TwoPi + _tunnelPhase;
                float masterScale  = (float)Math.Exp(normalized * 3f) / expMaxRing;
                // At 320×240, the innermost point is 5 + 295 × 0.05 ≈ 19.7 pixels.
                float baseRadius   = _minRadius + (_maxRadius - _minRadius) * masterScale;
                // k = 0 reads the oldest sample, so older audio sits near the center and the
                // newest sample is at the outer edge.
                float sample       = _waveformSnapshot[(currentWrite + k) % SampleCount];
                // The sample shifts the radius by 0.8 × its value × baseRadius, with a floor of 2
                // pixels.
                float radius       = (float)Math.Max(2, baseRadius + (sample * baseRadius * BaseSpeed));
                var pos    = new Vector2(cx + MathF.Cos(angle) * radius, cy + MathF.Sin(angle) * radius);

                if (hasPrev)
                {
                    // Width grows from 0.5 to 4 pixels outward, multiplied by _scalingFactor, and
                    // never drops below 0.5.
                    float lineWidth = Math.Max(0.5f, (0.5f + masterScale * 3.5f) * _scalingFactor);
                    float brightness = 0.2f + masterScale * BaseSpeed;
                    if (_pluginOptions.MonochromeMode && _monoGradient != null)
                    {
                        // masterScale 1 gives index 7, and the Min keeps it within the array.
                        int gradIdx = Math.Min((int)(masterScale * (_monoGradient.Length - 1)), _monoGradient.Length - 1);
                        // The gradient brushes are shared, so the opacity is reset right after the
                        // line is drawn.
                        _monoGradient[gradIdx].Opacity = brightness;
                        rt.DrawLine(prevPos, pos, _monoGradient[gradIdx], lineWidth);
                        _monoGradient[gradIdx].Opacity = 1.0f;
                    }
                    else
                    {
                        // With no treble the color is brightness × (1, 0.4, 0.6); full treble
                        // shifts it to brightness × (0.5, 0.7, 1.0).
                        _brushSpiral.Color = new Color4(
                            brightness * (1.0f - _smoothedTreble * 0.5f),
                            brightness * (0.4f + _smoothedTreble * 0.3f),
                            brightness * (0.6f + _smoothedTreble * 0.4f),
                            1.0f);
                        rt.DrawLine(prevPos, pos, _brushSpiral, lineWidth);
                    }
                }

                prevPos = pos;
                hasPrev = true;
            }

            _brushSpiral.Opacity = 1.0f;
        }

        private void UpdateAndDrawStars(float deltaTime, float speed)
        {
            for (int i = 0; i < StarCount; i++)
            {
                // Stars move toward the viewer at the same speed as the spiral rotation.
                float depth = _starZ[i] - speed * deltaTime;

                // Below 0.05 the factor FocalLength / depth would pass 40, so the star respawns at
                // the far plane.
                if (depth < 0.05f)
                {
                    ResetStar(i, randomZ: false);
                    continue;
                }

                float factor  = FocalLength / depth;
                float screenX = _centerX + factor * _starWorldX[i] * _starProjectionRadius;
                float screenY = _centerY + factor * _starWorldY[i] * _starProjectionRadius;

                // Stars are kept until they are more than StarCount (50) pixels outside the
                // screen.
                if (screenX < -StarCount || screenX > Display.Width + StarCount ||
                    screenY < -StarCount || screenY > Display.Height + StarCount)
                    { ResetStar(i, randomZ: false); continue; }

                // The previous position is read before it is overwritten, giving the streak start
                // for this frame.
                float previousX = _starPrevScreenX[i];
                float previousY = _starPrevScreenY[i];
                bool hasPrevious = _starHasPrev[i];
                _starZ[i] = depth;
                _starPrevScreenX[i] = screenX;
                _starPrevScreenY[i] = screenY;
                _starHasPrev[i] = true;

                // Depth 1 gives 0.8, and depth 5 or more drops to the 0.05 floor.
                float brightness = MathUtil.Clamp(1.0f - depth / MaxStarDepth, 0.05f, 1.0f);
                // Blue 0.6 gives red 1 (white-yellow), and blue 1 gives red 0.6 (cooler).
                _brushStar.Color = new Color4(Math.Max(0.0f, 1.0f - (_starBlue[i] - 0.6f)), 1.0f, _starBlue[i], 1.0f);
                _brushStar.Opacity = brightness;

                if (hasPrevious)
                    Display.RenderTarget.DrawLine(
                        new Vector2(previousX, previousY),
                        new Vector2(screenX, screenY),
                        _brushStar,
                        1f
                    );
                else
                    Display.RenderTarget.DrawLine(
                        new Vector2(screenX - 0.5f, screenY),
                        new Vector2(screenX + 0.5f, screenY),
                        _brushStar,
                        1f
                    );
            }

            // The shared star brush is restored to opaque white for any later use.
            _brushStar.Color = new Color4(1f, 1f, 1f, 1f);
            _brushStar.Opacity = 1.0f;
        }

        private void ResetStar(int i, bool randomZ)
        {
            // The initial spread gives depths in [0.1, 5.1); respawns always start at
            // MaxStarDepth.
            _starZ[i]      = randomZ ? (float)_rnd.NextDouble() * MaxStarDepth + 0.1f : MaxStarDepth;
            double angle   = _rnd.NextDouble() * Math.PI * 2;
            double dist    = _rnd.NextDouble() * 0.3 + 0.02;
            _starWorldX[i] = (float)(Math.Cos(angle) * dist);
            _starWorldY[i] = (float)(Math.Sin(angle) * dist);
            // This captures the current treble, so stars respawned during bright passages stay
            // bluer.
            _starBlue[i]   = 0.6f + _smoothedTreble * 0.4f;
            _starHasPrev[i] = false;
        }
        #endregion

        #region Monochrome toggle

        private void ToggleColorMode()
        {
            _pluginOptions.MonochromeMode = !_pluginOptions.MonochromeMode;
            // Monochrome uses pre-built gradient array, no dirty flag needed
        }

        // ── Cached brushes ───────────────────────────────────────────────
        private void CreateBrushes()
        {
            // Existing brushes are released first, so activating again does not leave the old ones
            // behind.
            DisposeBrushes();
            var rt = Display.RenderTarget;
            _brushBlack  = new SolidColorBrush(rt, new Color4(0, 0, 0, 1));
            _brushSpiral = new SolidColorBrush(rt, new Color4(0, 0.7f, 1, 1));
            _brushStar   = new SolidColorBrush(rt, new Color4(1, 1, 1, 1));
            // Eight steps from dark blue (0.05, 0.05, 0.3) to white; DrawSpiral picks one by
            // masterScale.
            _monoGradient = new SolidColorBrush[8];
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                _monoGradient[i] = new SolidColorBrush(rt, new Color4(
                    0.05f + t * 0.95f,
                    0.05f + t * 0.95f,
                    0.3f + t * 0.7f,
                    1
                ));
            }
        }

        private void DisposeBrushes()
        {
            // Nulling the fields makes DrawWithCoverArt stop at its check and makes repeated calls
            // harmless.
            _brushBlack?.Dispose();  _brushBlack = null;
            _brushSpiral?.Dispose(); _brushSpiral = null;
            _brushStar?.Dispose();   _brushStar = null;
            if (_monoGradient != null)
            {
                foreach (var b in _monoGradient) b?.Dispose();
                _monoGradient = null;
            }
        }
        #endregion

        // ── Options ───────────────────────────────────────────────────────
        public override object GetOptions() { return _pluginOptions; }

        // ── Disposal ──────────────────────────────────────────────────────
        #region Disposable
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Brushes are released only on explicit disposal, before the base class cleans up.
                DisposeBrushes();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
