/*
 * Draws a 3D starfield that flies toward or away from the camera over a rotating Milky Way
 * background, driven by spectrum updates and beat events. OnFftValueUpdatedCore turns each
 * spectrum into a travel ratio, a target rotation angle from the 400–3400 Hz buckets and a 20–200
 * Hz bass energy. DrawWithCoverArt reads these each frame to rotate the view and to accelerate,
 * recycle, project and draw every star. A beat only raises a flag, and the next draw consumes it
 * to flash one random star for eight frames. Initialize, spectrum updates and drawing all hold the
 * same lock.
 */
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;

namespace EliteG19s.Screens.AudioVisualizations;

public class StarfieldPlugin : CoverArtPlugin
{
    private readonly AudioVisualizationScreen screen;
    private readonly Display display;

    /// <summary>
    /// Camera z position and the near edge of the star volume. Stars with z above it are recycled.
    /// </summary>
    private readonly float zoom = 5;
    private readonly int vocalRangeMin = 400;
    private readonly int vocalRangeMax = 3400;

    /// <summary>
    /// Inclusive FFT bucket range whose positive values are summed into the rotation target. It is
    /// set in OnActivated.
    /// </summary>
    private int vocalMinBucket;
    private int vocalMaxBucket;

    /// <summary>
    /// Travel ratio clamped to [-0.01, 1]. Its sign picks the spawn depth and direction of new
    /// stars, and its size sets the per-frame z acceleration.
    /// </summary>
    private float ratio;

    private readonly object locker = new();

    /// <summary>
    /// Current rotation, which eases toward desiredAngle by 5% of the gap on each draw.
    /// </summary>
    private float angle;
    private float desiredAngle = 0;

    private MeThreeD.Particle[] stars;
    private readonly float minSpeed = 0.001f;
    private readonly Random rnd = new();
    private readonly MeThreeD.Camera camera;

    private RectangleF displayRect;

    // Bass energy and supernova state
    private volatile float _bassEnergy = 0f;
    private int _bassMinBucket = 0;
    private int _bassMaxBucket = 0;
    /// <summary>
    /// Set by OnBeatDetected outside the lock and cleared by the next draw.
    /// </summary>
    private volatile bool _supernovaTriggered = false;
    private const int SupernovaFrameCount = 8;
    /// <summary>
    /// Index of the flashing star (-1 before any beat) and the number of flash frames left.
    /// </summary>
    private int _supernovaStarIndex = -1;
    private int _supernovaFrames = 0;
    private readonly Random _supernovaRng = new Random();

    public StarfieldPlugin(AudioVisualizationScreen screen) : base(screen, true)
    {
        this.screen = screen;
        display = screen.Display;
        camera = new(display.Width, display.Height, 500);
        camera.SetPose(new Vector3(0, 0, zoom), Vector3.Zero, Vector3.Zero);
        Initialize();

        // The background is loaded here only to size displayRect and centre it on the display. If
        // loading returns null, displayRect keeps its default.
        Bitmap background = display.LoadBitmap("EliteG19s.Images.backgrounds.MilkyWay.jpg", false);
        if (background is not null)
            displayRect = new RectangleF(
                (display.Width - background.Size.Width) / 2f,
                (display.Height - background.Size.Height) / 2f,
                background.Size.Width,
                background.Size.Height);
    }

    public override void Initialize()
    {
        lock (locker)
        {
            // The whole array is rebuilt under the lock, so a concurrent draw never walks a
            // half-filled array.
            stars = new MeThreeD.Particle[screen.ScreenManager.Options.AudioVisualizationOptions.Starfield.StarCount];
            for (int i = 0; i < stars.Length; i++)
                stars[i] = CreateStar();
        }
    }

    private MeThreeD.Particle CreateStar()
    {
        // A negative ratio spawns stars between z -5 and the camera. Otherwise they spawn in the
        // far slab from -10 to -5.
        float z = ratio < 0
            ? RandomUtil.NextFloat(rnd, -5f, zoom)
            : RandomUtil.NextFloat(rnd, -10f, -5f);

        Vector3 starLocation = new(
            RandomUtil.NextFloat(rnd, -6f, 6f),
            RandomUtil.NextFloat(rnd, -6f, 6f),
            z);

        // Only assign speed considering current ratio value
        float speed = ratio == 0
            ? 0.01f
            : Math.Sign(ratio) * RandomUtil.NextFloat(rnd, minSpeed, minSpeed * 100);

        // At ratio 0 the speed is a fixed +0.01. Otherwise its magnitude is 0.001–0.1 with the
        // sign of ratio, so ratio -0.01 sends the star toward negative z.
        MeThreeD.Particle star = new(starLocation)
        {
            Velocity = new Vector3(0, 0, speed),
            Acceleration = Vector3.Zero
        };

        return star;
    }

    protected override void OnFftValueUpdatedCore(float[] fftResults)
    {
        lock (locker)
        {
            float maxFftValue = 0;
            float sumVocalBucket = 0;

            for (int i = 0; i < fftResults.Length; i++)
            {
                float f = fftResults[i];
                if (f > maxFftValue)
                    maxFftValue = f;

                if (i >= vocalMinBucket && i <= vocalMaxBucket)
                {
                    if (f > 0)
                        sumVocalBucket += f;
                }
            }

            // If CalcRatio gives 0.5, ratio becomes (0.5-0.2)/10 = 0.03. Any result below 0.1
            // bottoms out at -0.01.
            ratio = MathUtil.Clamp((AudioVisualizationScreen.CalcRatio(maxFftValue) - 0.2f) / 10f, -0.01f, 1);
            desiredAngle = 2 * AudioVisualizationScreen.CalcRatio(sumVocalBucket);

            // Calculate instantaneous bass energy
            float bassMax = 0f;
            // The extra length check keeps a bass range past the end of the spectrum from indexing
            // out of bounds.
            for (int i = _bassMinBucket; i <= _bassMaxBucket && i < fftResults.Length; i++)
                bassMax = Math.Max(bassMax, fftResults[i]);
            _bassEnergy = AudioVisualizationScreen.CalcRatio(bassMax);
        }
    }

    public override void DrawWithCoverArt(Vector2 vector, long ticks)
    {
        lock (locker)
        {
            float x = desiredAngle - angle;
            // With angle 0 and desiredAngle 1, successive frames give 0.05, 0.0975 and so on,
            // approaching 1 smoothly.
            angle += .05f * x;

            // Save current transform so we can restore it after drawing the background
            var prevTransform = display.RenderTarget.Transform;

            // Rotates the background by a quarter of the view angle about its centre, doubles it
            // and shifts it.
            RawMatrix3x2 rot = Matrix3x2.Rotation(angle * 0.25f, displayRect.Center)
                             * Matrix3x2.Scaling(2)
                             * Matrix3x2.Translation(displayRect.Center * -1);

            display.RenderTarget.Transform = rot;

            Bitmap bitmap = display.LoadBitmap("EliteG19s.Images.backgrounds.MilkyWay.jpg", false);
            if (bitmap is not null)
                display.DrawBitmap(bitmap, displayRect, 1, BitmapInterpolationMode.Linear);

            // Restore transform so stars are not affected by the background rotation
            display.RenderTarget.Transform = prevTransform;

            // The camera rolls by angle·π, which is much faster than the background's angle·0.25.
            camera.Rotation = new Vector3(0, 0, angle * (float)Math.PI);

            // For ratio 0.03 and bass energy 0.4, this gives 0.0003 + 0.002 = 0.0023 z
            // acceleration per update.
            float rt = ratio / 100 + (_bassEnergy * 0.5f / 100);
            Vector3 acceleration = new(0, 0, rt);

            // Trigger supernova flash on a fresh beat
            if (_supernovaTriggered)
            {
                _supernovaTriggered = false;
                if (stars.Length > 0)
                {
                    // The star is picked by array index, so a star recycled later still flashes at
                    // the same slot.
                    _supernovaStarIndex = _supernovaRng.Next(stars.Length);
                    _supernovaFrames = SupernovaFrameCount;
                }
            }

            Bitmap star = display.LoadBitmap("EliteG19s.Images.star.png", false);
            for (int i = 0; i < stars.Length; i++)
            {
                // Stars outside the depth range -10 to zoom are replaced before they move.
                if (stars[i].Location.Z > zoom || stars[i].Location.Z < -10)
                    stars[i] = CreateStar();

                stars[i].Acceleration = acceleration;
                stars[i].Update();

                Vector2 v = camera.Render(stars[i].Location);

                // Maps z -10 to 0 and z 5 to 1, so a star at z 5 is drawn at the full 44×67.
                float scale = (stars[i].Location.Z + 10) / 15;
                float starWidth = 44 * scale;
                float starHeight = 67 * scale;

                // Stars projected fully off the display are replaced instead of drawn.
                if (v.X + starWidth < 0 || v.X > display.Width || v.Y + starHeight < 0 || v.Y > display.Height)
                    stars[i] = CreateStar();
                else
                {
                    if (scale >= 0.000001f)
                    {
                        RectangleF rect = new(v.X, v.Y, starWidth, starHeight);

                        // Supernova flash: draw a larger transparent bitmap behind the target star
                        if (_supernovaFrames > 0 && i == _supernovaStarIndex && star is not null)
                        {
                            // Opacity steps 8/8, 7/8 … 1/8 over the flash.
                            float opacity = (float)_supernovaFrames / SupernovaFrameCount;
                            // The box is four times the star size, offset by 1.5 star sizes, so it
                            // shares the star rectangle's centre.
                            RectangleF burstRect = new RectangleF(
                                v.X - starWidth  * 0.5f * 3f,
                                v.Y - starHeight * 0.5f * 3f,
                                starWidth  * 4f,
                                starHeight * 4f);
                            display.DrawBitmap(star, burstRect, opacity, BitmapInterpolationMode.Linear);
                        }

                        if (star is not null)
                            display.DrawBitmap(star, rect, 1, BitmapInterpolationMode.Linear);
                    }
                }
            }

            // The countdown happens once per draw after the loop, so each flash spans eight
            // frames.
            if (_supernovaFrames > 0)
                _supernovaFrames--;
        }
    }

    public override void OnActivated(AudioVisualizationScreenOptions options)
    {
        vocalMinBucket = screen.GetFrequencyIndex(vocalRangeMin);
        vocalMaxBucket = screen.GetFrequencyIndex(vocalRangeMax);
        // Bass energy takes the maximum over the 20–200 Hz buckets.
        _bassMinBucket = screen.GetFrequencyIndex(20);
        _bassMaxBucket = screen.GetFrequencyIndex(200);
        SetHighlightIndex(0);
    }

    public override void UpdateFrequencyIndexes() { }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            base.Dispose(disposing);
    }

    protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
    {
        // Only the flag is set here. Picking the star waits for the draw, which holds the lock.
        _supernovaTriggered = true;
    }
}
