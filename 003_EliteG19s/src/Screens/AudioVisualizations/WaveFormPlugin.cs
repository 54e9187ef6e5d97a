/*
 * Draws a scrolling mountain silhouette with a mirrored reflection, driven by raw audio sample
 * buffers, beside the cover art and track info. Each sample buffer is reduced to one smoothed
 * level and painted as a single vertical column into a CPU byte buffer. That buffer works as a
 * ring of width columns. DrawWithCoverArt uploads the bytes to a bitmap and draws them in two
 * slices, so the newest column sits at the right edge. One lock, taken by both the audio callback
 * and drawing, guards the column index, the bytes and the dirty flag. Beat events start a short
 * flash that brightens the snow and the horizon line.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using System;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using PixelFormat = SharpDX.Direct2D1.PixelFormat;

namespace EliteG19s.Screens.AudioVisualizations;

public class WaveFormPlugin : CoverArtPlugin
{
    /// <summary>
    /// Ring-buffer column that the next sample buffer paints. It wraps to 0 after the last column,
    /// so column x - 1 always holds the newest data.
    /// </summary>
    private int x;
    private readonly int height;
    private readonly int width;
    private readonly int mid;
    private readonly float coverSize;
    /// <summary>
    /// Tallest peak in pixels above the horizon: mid - 6, but at least 12. For example, a height of
    /// 240 gives mid 120 and a peak of 114.
    /// </summary>
    private readonly float maxMountainHeight;
    private int stride;
    /// <summary>
    /// Draw frames left in a beat flash. OnBeatDetected writes it without taking _lock, and drawing
    /// decrements it inside the lock.
    /// </summary>
    private volatile int _beatFlashFrames;
    private Bitmap backBuffer;
    private Vector4 _colorBack;
    private Vector4 _mountainBaseColor;
    private Vector4 _mountainSlopeColor;
    private Vector4 _mountainSnowColor;
    private byte[] memory;
    private readonly object _lock = new object();
    /// <summary>
    /// Dirty flag: set when a column is painted and cleared after the upload, so unchanged bytes
    /// are not copied on every frame.
    /// </summary>
    private bool isMemoryUpdated = true;
    private float _smoothedEnvelope;
    private float _smoothedHeight;
    private Format pixelFormat;

    /// <summary>
    /// Envelope rates: a rising level closes 22% of the gap per buffer and a falling one only 8%,
    /// so peaks build fast and decay slowly.
    /// </summary>
    private const float MountainAttack = 0.22f;
    private const float MountainRelease = 0.08f;
    private const float MountainInputGain = 1.75f;
    private const float MountainHeightFloor = 3f;
    private const float MountainMaxStep = 5.5f;
    private const float SnowCapDepth = 0.18f;

    public WaveFormPlugin(AudioVisualizationScreen screen) : base(screen, true)
    {
        height = Display.Height;
        width = Display.Width;
        IsDrawFooter = true;
        coverSize = height <= 240 ? 100 : height / 2f;
        mid = height / 2;
        maxMountainHeight = Math.Max(12, mid - 6);
      
        var back = Display.DXManager.GetTransformedColor(EliteColors.Background);

        _colorBack = back;

        _mountainBaseColor = new Vector4(60, 64, 72, 255);
        _mountainSlopeColor = new Vector4(132, 138, 146, 255);
        _mountainSnowColor = new Vector4(242, 244, 247, 255);
        _smoothedHeight = MountainHeightFloor;
    }

    private void AudioCapturer_DataAvailable(ReadOnlySpan<byte> buffer)
    {
        lock (_lock)
        {
            float peak = 0;
            float sum = 0;
            int sampleCount = 0;

            // Reads the buffer as 32-bit floats, four bytes per sample, and ignores a trailing
            // partial sample.
            for (int i = 0; i + 4 <= buffer.Length; i += 4)
            {
                float sample = Math.Abs(System.BitConverter.ToSingle(buffer.Slice(i, 4)));
                if (sample > peak) peak = sample;
                sum += sample;
                sampleCount++;
            }

            // An empty buffer leaves the state untouched and does not advance the column.
            if (sampleCount == 0) return;

            float average = sum / sampleCount;
            float normalized = MathUtil.Clamp((average * 0.7f + peak * 0.3f) * MountainInputGain, 0, 1);
            // The 0.8 power lifts quiet input; for example, 0.25 becomes about 0.33.
            normalized = MathF.Pow(normalized, 0.8f);

            float blend = normalized > _smoothedEnvelope ? MountainAttack : MountainRelease;
            _smoothedEnvelope += (normalized - _smoothedEnvelope) * blend;

            float targetHeight = MountainHeightFloor + (_smoothedEnvelope * maxMountainHeight);
            // The per-buffer change is capped. Starting from the floor of 3 toward a target of 60,
            // the height only reaches 8.5 on this buffer.
            float step = MathUtil.Clamp(targetHeight - _smoothedHeight, -MountainMaxStep, MountainMaxStep);
            _smoothedHeight += step;

            // With mid at 120 and a smoothed height of 54, the ridge sits on row 66. Clamping to
            // mid - 1 keeps at least one mountain row.
            int ridgeY = MathUtil.Clamp(mid - (int)MathF.Round(_smoothedHeight), 0, mid - 1);
            SetLine(x, ridgeY);
            x = (x + 1) % Display.Width;
            isMemoryUpdated = true;
        }
    }

    /// <summary>
    /// Paints one full column. Rows from ridgeY to mid get the mountain, row mid + 1 gets a horizon
    /// line, and rows below that, down to the mountain's own height, get a fading reflection. All
    /// other rows are written as zero bytes. For example, mid 120 and ridgeY 100 give a 20-row band
    /// from 121 to 140.
    /// </summary>
    private void SetLine(int x, int ridgeY)
    {
        int visibleMountainHeight = Math.Max(1, mid - ridgeY);
        int horizonStartY = mid + 1;
        int horizonEndY = Math.Min(height - 1, mid + visibleMountainHeight);
        int horizonBandHeight = Math.Max(1, horizonEndY - horizonStartY + 1);
        var horizonColor = SharpDXManager.PremultiplyAlpha(
            _beatFlashFrames > 0 ? _mountainSnowColor : _mountainSlopeColor,
            _colorBack,
            _beatFlashFrames > 0 ? 0.3f : 0.2f);
        int currentX = x * 4;
        // Offset of the previously painted column, x - 1, which wraps to the last column when x is
        // 0. Reflection rows blend with its pixels.
        int mirroredX = ((x + width - 1) % width) * 4;

        for (int y = 0; y < height; y++)
        {
            Vector4 currentColor = default;

            if (y >= ridgeY && y <= mid)
                {
                    currentColor = GetMountainColor(y, ridgeY, visibleMountainHeight);
                }
            else if (y == horizonStartY && horizonEndY >= horizonStartY)
            {
                currentColor = horizonColor;
            }
            else if (y > horizonStartY && y <= horizonEndY)
            {
                // In the band from 121 with height 20, row 130 gives a gradient of 0.45, a squared
                // fade of about 0.30, and reflected row 110.
                float gradient = (float)(y - horizonStartY) / horizonBandHeight;
                float fade = 1f - gradient;
                fade *= fade;
                int reflectedY = Math.Max(ridgeY, (mid * 2) - y);
                var mountainReflection = GetMountainColor(reflectedY, ridgeY, visibleMountainHeight);
                // Add subtle ripple based on x coordinate
                float ripple = 0.97f + 0.03f * MathF.Sin((x * 0.17f) + (gradient * 7f));
                float area = 0.38f * fade * ripple;
                var mirroredMountain = SharpDXManager.PremultiplyAlpha(mountainReflection, _colorBack, area);
                var currentBack = ReadColor(mirroredX);
                // The previous column's weight grows with depth, from 0.1 to just under 0.28.
                float pointiness = 0.1f + (SnowCapDepth * gradient);
                currentColor = LerpColor(mirroredMountain, currentBack, pointiness);
            }

            WriteColor(currentX, currentColor);

            currentX += stride;
            mirroredX += stride;
        }
    }

    /// <summary>
    /// The mountain is 0 at the ridge and 1 at the horizon. The body shades from the slope color to
    /// the base color, and snow covers the top SnowCapDepth share; for example, at 0.09 the snow
    /// weight is 0.5.
    /// </summary>
    private Vector4 GetMountainColor(int y, int ridgeY, int mountainHeight)
    {
        float normalizedHeight = mountainHeight <= 0
            ? 1f
            : (float)(y - ridgeY) / mountainHeight;
        normalizedHeight = MathUtil.Clamp(normalizedHeight, 0f, 1f);

        var body = LerpColor(_mountainSlopeColor, _mountainBaseColor, SmoothStep(normalizedHeight));
        float snow = 1f - SmoothStep(normalizedHeight / SnowCapDepth);
        if (_beatFlashFrames > 0)
        {
            snow = Math.Min(1f, snow + 0.20f);
        }

        return LerpColor(body, _mountainSnowColor, snow);
    }

    private static Vector4 LerpColor(Vector4 from, Vector4 to, float amount)
    {
        return new Vector4(
            from.X + ((to.X - from.X) * amount),
            from.Y + ((to.Y - from.Y) * amount),
            from.Z + ((to.Z - from.Z) * amount),
            from.W + ((to.W - from.W) * amount));
    }

    private static Vector4 ScaleColor(Vector4 color, float scale)
    {
        return new Vector4(
            color.X * scale,
            color.Y * scale,
            color.Z * scale,
            color.W * scale);
    }

    private Vector4 ReadColor(int pos)
    {
        if (pixelFormat != Format.R8G8B8A8_UNorm)
        {
            // For formats other than R8G8B8A8, bytes 0 and 2 swap, exactly undoing WriteColor. A
            // read-back pixel therefore matches what was written, apart from byte clamping.
            return new Vector4(memory[pos + 2], memory[pos + 1], memory[pos], memory[pos + 3]);
        }

        return new Vector4(memory[pos], memory[pos + 1], memory[pos + 2], memory[pos + 3]);
    }

    private void WriteColor(int pos, Vector4 color)
    {
        byte blue = ClampToByte(color.X);
        byte green = ClampToByte(color.Y);
        byte red = ClampToByte(color.Z);
        byte alpha = ClampToByte(color.W);

        switch (pixelFormat)
        {
            case Format.R8G8B8A8_UNorm:
                memory[pos] = blue;
                memory[pos + 1] = green;
                memory[pos + 2] = red;
                memory[pos + 3] = alpha;
                break;
            default:
                memory[pos] = red;
                memory[pos + 1] = green;
                memory[pos + 2] = blue;
                memory[pos + 3] = alpha;
                break;
        }
    }

    private static byte ClampToByte(float value)
    {
        // The cast truncates, so 127.9 is stored as 127.
        return (byte)MathUtil.Clamp(value, 0, 255);
    }

    private static float SmoothStep(float value)
    {
        value = MathUtil.Clamp(value, 0f, 1f);
        // Computes 3v² - 2v³ on the clamped input; 0.25 gives about 0.156.
        return value * value * (3f - (2f * value));
    }

    public override void DrawWithCoverArt(Vector2 vector, long ticks)
    {
        lock (_lock)
        {
            // Counting the flash in draw calls makes each beat last six frames.
            if (_beatFlashFrames > 0)
            {
                _beatFlashFrames--;
            }

            // draw the cover art and track info
            DrawTrackInfo(vector, ticks, coverSize, false);

            if (isMemoryUpdated)
            {
                if (backBuffer != null && memory != null)
                    backBuffer.CopyFromMemory(memory, Display.Width * 4);
                isMemoryUpdated = false;
            }

            // Columns before x are the newest and go to the right edge, while the older columns
            // from x onward fill the left, so the image scrolls left.
            if (x > 0)
            {
                var from = new RectangleF(0, 0, x, height);
                var to = new RectangleF(width - x, vector.Y, x, height);
                Display.DrawBitmap(backBuffer, to, 1, BitmapInterpolationMode.Linear, from);
            }

            if (x < width)
            {
                var from = new RectangleF(x, 0, width - x, height);
                var to = new RectangleF(0, vector.Y, from.Width, height);
                Display.DrawBitmap(backBuffer, to, 1, BitmapInterpolationMode.Linear, from);
            }
        }
    }

    protected override void OnFftValueUpdatedCore(float[] fftResults)
    {
    }

    public override void OnActivated(AudioVisualizationScreenOptions options)
    {
        base.OnActivated(options);
        lock (_lock)
        {
            // The bitmap and bytes are created once, in the render target's pixel format, which
            // ReadColor and WriteColor use to order bytes. They exist before the data handler is
            // subscribed below.
            if (backBuffer == null)
            {
                pixelFormat = Display.RenderTarget.PixelFormat.Format;
                backBuffer = new Bitmap(Display.RenderTarget, new Size2(width, height), new BitmapProperties(Display.RenderTarget.PixelFormat));
                stride = width * 4;
                memory = new byte[stride * height];
            }
        }

        // Register audio data sink for waveform visualization
        Display.ScreenManager.FastFourierCollector.Require(this);
        Display.ScreenManager.FastFourierCollector.OnDataAvailable += AudioCapturer_DataAvailable;
    }

    public override void OnDeactivated()
    {
        base.OnDeactivated();
        
        // Unregister audio data sink
        Display.ScreenManager.FastFourierCollector.OnDataAvailable -= AudioCapturer_DataAvailable;
        // Unsubscribes before releasing the collector, which reverses the order used in
        // OnActivated.
        Display.ScreenManager.FastFourierCollector.Release(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clearing backBuffer makes a later OnActivated allocate fresh resources.
            backBuffer?.Dispose();
            backBuffer = null;
            memory = null;
        }

        base.Dispose(disposing);
    }

    public override void Initialize()
    {
    }

    public override void UpdateFrequencyIndexes()
    {
    }

    protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
    {
        _beatFlashFrames = 6;
    }
}
