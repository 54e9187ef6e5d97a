/*
 * Spawns short-lived particles from the display centre in response to audio energy in five
 * frequency bands. It draws them either as brush-filled circles or as additive discs in a fading
 * CPU pixel buffer. OnFftValueUpdatedCore keeps a running average for each band and for the whole
 * spectrum. When energy jumps above those averages, it spawns bursts, rings and a short flash,
 * subject to per-band and global cooldowns. DrawWithCoverArt advances particles by a capped time
 * step, optionally pulls them toward the centre and renders them. The particle list and flash
 * counter are shared between both paths under one lock. OnActivated allocates the pixel buffer and
 * brushes, and each render path draws no particles without them.
 */
using EliteG19s.Fonts;
using EliteG19s.Screens;
using EliteG19s.Screens.AudioVisualizations;
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EliteG19s.Screens.AudioVisualizations;

/// <summary>
/// Live toggles read on each frame. GetOptions returns this same instance.
/// </summary>
public class VoidParticlesOptions
{
    public bool GravityEnabled { get; set; } = true;
    public bool TrailsEnabled  { get; set; } = true;
}

public class VoidParticlesPlugin : CoverArtPlugin
{
    /// <summary>
    /// Cap on live particles. Spawners stop adding once the list reaches it.
    /// </summary>
    private const int MaxParticles  = 500;
    /// <summary>
    /// Serves both as the pull toward the centre (per second, per pixel of distance) and as the
    /// new-sample weight in the global energy average.
    /// </summary>
    private const float GravityStrength = 0.08f;
    /// <summary>
    /// Serves both as the per-frame multiplier on every trail-buffer byte and as the old-value
    /// weight in the global energy average, so the two weights sum to 1.
    /// </summary>
    private const float TrailFade   = 0.92f;
    /// <summary>
    /// Upper bound on the frame step in seconds.
    /// </summary>
    private const float MaxDeltaTime = 0.033f;

    public string PluginName => "VOID PARTICLES";

    // ── Band frequency boundaries (Hz) ───────────────────────────────────────
    private static readonly double[] BandMinFreq = { 20,   120,  400,  2000, 6000  };
    /// <summary>
    /// Band i spans BandMinFreq[i] to BandMaxFreq[i]. Neighbouring bands share an edge frequency,
    /// and both ranges are inclusive, so the edge bucket counts toward both.
    /// </summary>
    private static readonly double[] BandMaxFreq = { 120,  400,  2000, 6000, 22000 };

    // Brush colors per band (0–255 range)
    private static readonly Vector4[] BandColorVectors =
    {
        new(255, 80,  0,   255),   // Bass  – red-orange
        new(255, 200, 0,   255),   // LowMid– yellow
        new(0,   200, 255, 255),   // Mid   – cyan
        new(100, 180, 255, 255),   // Pres  – light blue
        new(255, 255, 255,255),    // Treble– white
    };

    // Byte (R,G,B) tuples for direct memory writes
    private static readonly (byte R, byte G, byte B)[] BandColorBytes =
    {
        (255, 80,  0),   // Bass
        (255, 200, 0),   // LowMid
        (0,   200, 255), // Mid
        (100, 180, 255), // Pres
        (255, 255, 255), // Treble
    };

    private readonly object _lock = new();
    private readonly List<Particle> _particles = new(MaxParticles);
    private readonly Random _rnd = new();
    private readonly VoidParticlesOptions _options = new();

    // Spawn logic
    private readonly float[] _smoothedEnergy = new float[5];
    /// <summary>
    /// Inclusive FFT bucket range per band, filled by UpdateFrequencyIndexes.
    /// </summary>
    private readonly int[]   _bandIdxMin     = new int[5];
    private readonly int[]   _bandIdxMax     = new int[5];
    /// <summary>
    /// Stopwatch timestamp before which each band may not spawn again.
    /// </summary>
    private readonly long[]  _bandCooldownEnd = new long[5];

    private float _globalSmoothedEnergy;
    private long  _globalCooldownEnd;

    // Amplitude-driven render properties
    private volatile float _currentAmplitude = 0.5f;

    // Flash state
    private int _flashFrames;
    /// <summary>
    /// Zero means no previous frame, which makes the next step use a default 0.016 s.
    /// </summary>
    private long _prevTicks;

    // Trail buffer
    private Bitmap _backBuffer;
    /// <summary>
    /// CPU copy of the trail image at 4 bytes per pixel, rows _stride bytes apart.
    /// </summary>
    private byte[] _memory;
    private int _stride;
    /// <summary>
    /// Render target format, which decides whether colours are written RGB or BGR.
    /// </summary>
    private Format _pixelFormat;

    // Band brushes (only allocated when trails are off)
    private SolidColorBrush[] _bandBrushes;

    // Display dimensions
    private readonly int _displayWidth;
    private readonly int _displayHeight;

    // Cached centre
    private readonly float _cx;
    /// <summary>
    /// Centre point where bursts spawn and toward which gravity pulls.
    /// </summary>
    private readonly float _cy;

    // Scaling factor for small displays
    private readonly float _scalingFactor;

    // ── Constructor ───────────────────────────────────────────────────────────

    public VoidParticlesPlugin(AudioVisualizationScreen screen) : base(screen, true)
    {
        _displayWidth  = Display.Width;
        _displayHeight = Display.Height;
        // A 320×240 display gives 1. A 160×128 display gives min(0.53, 0.5) = 0.5, which is also
        // the floor.
        _scalingFactor = Math.Max(0.5f, Math.Min((float)_displayHeight / 240, (float)_displayWidth / 320)); // Better scaling for small displays
        _cx = _displayWidth  / 2f;
        _cy = _displayHeight / 2f;

        // Disable footer
        IsDrawFooter = false;

        // Add buttons (only for larger displays to avoid clutter)
        if (Display.Height > 240)
        {
            // Right-aligned square placed four button rows below the header. The second button
            // goes one row lower.
            RectangleF buttonBounds = new(
                Display.Width - ButtonSize - ButtonMargin,
                screen.HeaderHeight + 2f + (ButtonSize + ButtonMargin) * 4,
                ButtonSize,
                ButtonSize);

            // Gravity Toggle
            var gravityButton = new InteractiveButton(Display, FontAwesome.magnet, $"Toggle Gravity", ButtonFontSize, ToggleGravity, true);
            AddButton(gravityButton, buttonBounds);

            buttonBounds.Y += ButtonSize + ButtonMargin;

            // Trails Toggle
            var trailButton = new InteractiveButton(Display, FontAwesome.history, $"Toggle Trails", ButtonFontSize, ToggleTrails, true);
            AddButton(trailButton, buttonBounds);
        }
    }

    private void ToggleGravity()
    {
        _options.GravityEnabled = !_options.GravityEnabled;
    }

    private void ToggleTrails()
    {
        _options.TrailsEnabled = !_options.TrailsEnabled;
        // The buffer is wiped on each toggle, so trail mode restarts from black instead of showing
        // the image left from its last use.
        lock (_lock)
        {
            ClearMemory();
        }
    }

    // ── IVisualizationPlugin ──────────────────────────────────────────────────

    public override void Initialize() { }

    public override void UpdateFrequencyIndexes()
    {
        for (int i = 0; i < 5; i++)
        {
            // Converts each band's Hz limits to spectrum bucket indexes.
            _bandIdxMin[i] = Screen.GetFrequencyIndex(BandMinFreq[i]);
            _bandIdxMax[i] = Screen.GetFrequencyIndex(BandMaxFreq[i]);
        }
    }

    protected override void OnFftValueUpdatedCore(float[] fftResults)
    {
        long stamp  = Stopwatch.GetTimestamp();
        // Number of Stopwatch ticks in one millisecond, used for the cooldowns.
        long tickMs = Stopwatch.Frequency / 1000;

        for (int band = 0; band < 5; band++)
        {
            int min = _bandIdxMin[band];
            // The upper index is clipped to the last bucket. A band starting past the spectrum end
            // then has min > max and is skipped.
            int max = Math.Min(_bandIdxMax[band], fftResults.Length - 1);

            if (min < 0 || min > max) continue;

            float sum   = 0f;
            int   count = 0;
            for (int i = min; i <= max; i++) { sum += fftResults[i]; count++; }
            float mean = count > 0 ? sum / count : 0f;

            // The average already includes the current mean before the comparison. For example,
            // smoothed 0.01 and mean 0.05 give smoothed 0.014 and a threshold of 0.0192, which is
            // a hit.
            _smoothedEnergy[band] = 0.9f * _smoothedEnergy[band] + 0.1f * mean;
            float threshold = _smoothedEnergy[band] * 1.3f + 0.001f;

            if (mean > threshold && stamp > _bandCooldownEnd[band])
            {
                // In that example the spike is 0.036, giving a burst speed of 114.4. Because 0.05
                // exceeds 2·0.014 + 0.001 = 0.029, a ring also spawns.
                float spike = mean - _smoothedEnergy[band];
                SpawnBurst(band, spike);

                // Spawn a ring on a large sudden spike (>2× headroom above smoothed)
                if (mean > _smoothedEnergy[band] * 2f + 0.001f)
                    SpawnRing(band);

                // The band stays silent for 60 ms after spawning.
                _bandCooldownEnd[band] = stamp + 60 * tickMs;
            }
        }

        // Update amplitude
        float overallMax = 0f;
        for (int i = 0; i < fftResults.Length; i++)
            if (fftResults[i] > overallMax) overallMax = fftResults[i];
        // The loudest bucket sets the brightness factor 0.4 + 0.6·amplitude used by both render
        // paths.
        _currentAmplitude = overallMax;

        // Global energy / flash
        float globalSum = 0f;
        for (int i = 0; i < fftResults.Length; i++) globalSum += fftResults[i];
        float globalMean = globalSum / Math.Max(1, fftResults.Length);

        _globalSmoothedEnergy = TrailFade * _globalSmoothedEnergy + GravityStrength * globalMean;

        // A global hit needs the mean above 1.8× its average. It bursts every band at 60% of the
        // spike and starts a four-frame flash.
        if (globalMean > _globalSmoothedEnergy * 1.8f + 0.0005f && stamp > _globalCooldownEnd)
        {
            float spike = globalMean - _globalSmoothedEnergy;
            for (int band = 0; band < 5; band++)
                SpawnBurst(band, spike * 0.6f);

            // Locked because both render paths decrement the flash counter.
            lock (_lock) { _flashFrames = 4; }
            // Global hits are at least 200 ms apart.
            _globalCooldownEnd = stamp + 200 * tickMs;
        }
    }

    private void SpawnBurst(int band, float spike)
    {
        // Next's upper bound is exclusive, so 20–45 particles.
        int count = _rnd.Next(20, 46);
        // A spike of 0.1 gives a base speed of 140 px/s.
        float speed = 100f + spike * 400f;

        lock (_lock)
        {
            // Compact dead particles before filling
            for (int i = _particles.Count - 1; i >= 0; i--)
                if (_particles[i].Age >= _particles[i].MaxAge) _particles.RemoveAt(i);

            // Stops early at the cap, so a burst can add fewer than count.
            for (int i = 0; i < count && _particles.Count < MaxParticles; i++)
            {
                double angle = _rnd.NextDouble() * 2 * Math.PI;
                // Each particle varies its speed by ±25% around the base.
                float spd    = speed * (0.75f + (float)_rnd.NextDouble() * 0.5f);

                // Particles live 4–8 s. Radius is 4–8 px scaled, but never below 5 px.
                _particles.Add(new Particle
                {
                    X       = _cx,
                    Y       = _cy,
                    Vx      = (float)(Math.Cos(angle) * spd),
                    Vy      = (float)(Math.Sin(angle) * spd),
                    Age     = 0f,
                    MaxAge  = 4f + (float)(_rnd.NextDouble() * 4),
                    Band    = (byte)band,
                    Size    = MathF.Max(5, _scalingFactor * (4f + (float)(_rnd.NextDouble() * 4)))
                });
            }
        }
    }

    private void SpawnRing(int band)
    {
        // A ring has 8–12 particles.
        int count    = _rnd.Next(8, 13);
        float screenMin = Math.Min(_displayWidth, _displayHeight);
        // A ring sits at 25–45% of the smaller dimension, so 60–108 px on a 320×240 display.
        float ringR  = screenMin * (0.25f + (float)(_rnd.NextDouble() * 0.2f));
        float speed  = 50f + (float)(_rnd.NextDouble() * 30);

        lock (_lock)
        {
            // Unlike SpawnBurst, this does not remove dead particles first, so they count toward
            // the cap until removed.
            for (int i = 0; i < count && _particles.Count < MaxParticles; i++)
            {
                // Evenly spaced angles, with each particle moving straight outward from the
                // centre.
                double angle = 2 * Math.PI * i / count;
                float x = _cx + (float)(Math.Cos(angle) * ringR);
                float y = _cy + (float)(Math.Sin(angle) * ringR);

                _particles.Add(new Particle
                {
                    X      = x, Y = y,
                    Vx     = (float)(Math.Cos(angle) * speed),
                    Vy     = (float)(Math.Sin(angle) * speed),
                    Age    = 0f,
                    MaxAge = 4f + (float)(_rnd.NextDouble() * 4),
                    Band   = (byte)band,
                    Size   = MathF.Max(5, _scalingFactor * (4f + (float)(_rnd.NextDouble() * 4)))
                });
            }
        }
    }

    public override void DrawWithCoverArt(Vector2 vector, long ticks)
    {
        // Compute delta time, cap at MaxDeltaTime to prevent large jumps (debugger/stall recovery)
        float dt;
        if (_prevTicks == 0L)
            dt = 0.016f;
        else
            dt = Math.Min((ticks - _prevTicks) / 10_000_000f, MaxDeltaTime);
        _prevTicks = ticks;

        lock (_lock)
        {
            // Updating and rendering share the lock with the spawners, so the list cannot change
            // mid-loop.
            UpdateParticles(dt);

            if (_options.TrailsEnabled)
                RenderTrails();
            else
                RenderDirect();
        }
    }

    // ── Update ────────────────────────────────────────────────────────────────

    private void UpdateParticles(float dt)
    {
        bool attract = _options.GravityEnabled;

        // Walks backward so RemoveAt does not skip the next particle.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            // Particle is a struct, so this is a copy. The write-back at the end of the loop is
            // what stores the changes.
            Particle p = _particles[i];
            p.Age += dt;

            if (p.Age >= p.MaxAge)
            {
                _particles.RemoveAt(i);
                continue;
            }

            if (attract)
            {
                float distX = _cx - p.X;
                float distY = _cy - p.Y;
                // A particle 100 px right of centre with a step of 0.016 loses 100·0.08·0.016 =
                // 0.128 px/s of Vx.
                p.Vx += distX * GravityStrength * dt;
                p.Vy += distY * GravityStrength * dt;
            }

            // Position moves with the velocity already updated by gravity.
            p.X += p.Vx * dt;
            p.Y += p.Vy * dt;
            _particles[i] = p;
        }
    }

    // ── Render: direct mode ───────────────────────────────────────────────────

    private void RenderDirect()
    {
        RenderTarget rt = Display.RenderTarget;
        // During a flash the background turns dark blue instead of black.
        rt.Clear(_flashFrames > 0
            ? new RawColor4(0f, 0f, 0.12f, 1f)
            : new RawColor4(0f, 0f, 0f, 1f));
        _flashFrames = Math.Max(0, _flashFrames - 1);

        // The brushes exist only after OnActivated. Before that, only the clear happens.
        if (_bandBrushes is null) return;

        float mod = 0.4f + 0.6f * _currentAmplitude;

        foreach (Particle p in _particles)
        {
            // Fades linearly from 1 at birth to 0 at MaxAge.
            float alpha = 1f - (p.Age / p.MaxAge);
            SolidColorBrush brush = _bandBrushes[p.Band];
            // The brushes are shared by every particle of a band, so opacity is set per particle
            // and reset afterward.
            brush.Opacity = MathF.Min(1f, alpha * mod);
            // Size is used as the circle radius.
            rt.FillEllipse(new Ellipse(new RawVector2(p.X, p.Y), p.Size, p.Size), brush);
        }

        // Reset brush opacity
        foreach (var b in _bandBrushes)
            if (b is not null) b.Opacity = 1f;
    }

    // ── Render: trail mode (CPU memory) ──────────────────────────────────────

    private void RenderTrails()
    {
        if (_backBuffer is null || _memory is null) return;

        // A flash raises the fade to 0.98, so trails linger longer while it lasts.
        float fade = _flashFrames > 0 ? 0.98f : TrailFade;
        _flashFrames = Math.Max(0, _flashFrames - 1);

        // Fade previous frame
        for (int i = 0; i < _memory.Length; i++)
            _memory[i] = (byte)(_memory[i] * fade);

        // Stamp particles
        float mod = 0.4f + 0.6f * _currentAmplitude;

        foreach (Particle p in _particles)
        {
            float t = 1f - (p.Age / p.MaxAge);
            // At half its life with brightness factor 1, a red 255 channel stamps 127.
            float alpha = t * mod;
            var (r, g, b) = BandColorBytes[p.Band];

            byte br = (byte)(r * alpha);
            byte bg = (byte)(g * alpha);
            byte bb = (byte)(b * alpha);
            byte ba = (byte)(255f * alpha);

            // Rounds Size to a whole-pixel radius of at least 1.
            int radius  = Math.Max(1, (int)(p.Size + 0.5f));
            // Round centre to the nearest pixel
            int px = (int)(p.X + 0.5f);
            int py = (int)(p.Y + 0.5f);

            for (int dy = -radius; dy <= radius; dy++)
            {
                int py2 = py + dy;
                if (py2 < 0 || py2 >= _displayHeight) continue;

                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Keeps only pixels inside the disc and skips those off the display.
                    if (dx * dx + dy * dy > radius * radius) continue;
                    int px2 = px + dx;
                    if (px2 < 0 || px2 >= _displayWidth) continue;

                    // Each pixel takes 4 bytes, matching _stride = width·4.
                    int idx = py2 * _stride + px2 * 4;

                    Format chosen = _pixelFormat;
                    if (chosen == Format.R8G8B8A8_UNorm)
                    {
                        // Colour adds and saturates at 255, so overlapping particles brighten.
                        // Alpha keeps the stronger value.
                        _memory[idx+0] = (byte)Math.Min(255, _memory[idx+0] + br);
                        _memory[idx+1] = (byte)Math.Min(255, _memory[idx+1] + bg);
                        _memory[idx+2] = (byte)Math.Min(255, _memory[idx+2] + bb);
                        _memory[idx+3] = Math.Max(_memory[idx+3], ba);
                    }
                    else
                    {
                        // Any format other than R8G8B8A8 is written with blue first.
                        _memory[idx+0] = (byte)Math.Min(255, _memory[idx+0] + bb);
                        _memory[idx+1] = (byte)Math.Min(255, _memory[idx+1] + bg);
                        _memory[idx+2] = (byte)Math.Min(255, _memory[idx+2] + br);
                        _memory[idx+3] = Math.Max(_memory[idx+3], ba);
                    }
                }
            }
        }

        // Push combined buffer to GPU
        _backBuffer.CopyFromMemory(_memory, _stride);
        // The buffer is drawn one-to-one over the full display.
        Display.DrawBitmap(_backBuffer,
            new RectangleF(0, 0, _displayWidth, _displayHeight),
            1f,
            BitmapInterpolationMode.NearestNeighbor);
    }

    private void ClearMemory()
    {
        if (_memory is not null)
            Array.Clear(_memory, 0, _memory.Length);
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    public override void OnActivated(AudioVisualizationScreenOptions options)
    {
        base.OnActivated(options);
        // Reset so the first frame after activation uses the default step instead of the time
        // spent inactive.
        _prevTicks = 0L;
        // Allocate trail buffer at current display size
        if (_backBuffer is null)
        {
            // The buffer is created once and takes the render target's format, so copying from
            // _memory needs no conversion.
            _pixelFormat = Display.RenderTarget.PixelFormat.Format;
            _backBuffer = new Bitmap(
                Display.RenderTarget,
                new Size2(_displayWidth, _displayHeight),
                new BitmapProperties(Display.RenderTarget.PixelFormat));
            _stride     = _displayWidth * 4;
            _memory     = new byte[_stride * _displayHeight];
        }

        // Allocate brushes for non-trail mode
        if (_bandBrushes is null)
        {
            // One brush per band, indexed by Particle.Band.
            _bandBrushes = new SolidColorBrush[5];
            for (int i = 0; i < 5; i++)
                _bandBrushes[i] = Display.CreateBrush(BandColorVectors[i]);
        }
    }

    public override void OnDeactivated()
    {
        base.OnDeactivated();
        lock (_lock)
        {
            // Clears particles and trails so reactivation starts from an empty screen.
            _particles.Clear();
            ClearMemory();
        }
    }

    public override object GetOptions() => _options;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_lock) { _particles.Clear(); }
            // After this, the render paths draw no particles because the buffer and brushes are
            // null.
            _backBuffer?.Dispose();
            _backBuffer = null;
            _memory = null;

            if (_bandBrushes is not null)
            {
                for (int i = 0; i < _bandBrushes.Length; i++)
                {
                    _bandBrushes[i]?.Dispose();
                    _bandBrushes[i] = null;
                }
                _bandBrushes = null;
            }
        }

        base.Dispose(disposing);
    }

    // Unused CoverArt required override
    protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e) { }

    // Lightweight particle struct
    private struct Particle
    {
        /// <summary>
        /// Position in pixels, velocity in pixels per second, age and lifetime in seconds, band
        /// index and radius in pixels.
        /// </summary>
        public float X, Y;
        public float Vx, Vy;
        public float Age, MaxAge;
        public byte  Band;
        public float Size;
    }
}
