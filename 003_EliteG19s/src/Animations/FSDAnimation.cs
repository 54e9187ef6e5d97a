/*
 * Plays the hyperspace jump sequence on a keyboard display: a four-second red countdown with a
 * bass-shaker kick per step and a jump kick at 3.5 s, then star particles flying toward the camera
 * with a "jumping to" banner and an optional route progress bar. FSDAnimation wraps one
 * FSDAnimationScene, whose RenderScene is called each frame with the elapsed ticks and drives
 * every timed phase from that value. Only the scene on the first display drives lighting: a
 * keyboard LED gradient and Hue colors during the jump, then a fire-and-forget completion task
 * that fades to the arrival star's color and back to defaults. A static cancellation source shared
 * by all instances lets a newer jump stop an older completion task before it restores defaults.
 */
using Calbelia;
using MeThreeD;
using System;
using System.Linq;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using EliteJournalReader.Events;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System.Diagnostics;
using Font = System.Drawing.Font;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using PointF = System.Drawing.PointF;
using SolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;
using Timer = System.Threading.Timer;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Animations
{
    public class FSDAnimation : MonoAnimation, IGlobalAnimation
    {
        /// <summary>
        /// Length of the numeric countdown. RenderScene draws digits while elapsed seconds are
        /// below this value and casts it to int to pick the digit index, so it must stay a whole
        /// number of seconds no larger than the last index of the five-entry countdown array.
        /// </summary>
        internal static readonly TimeSpan CountdownDuration = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Guards _ledCleanupCts, which is shared by every scene and replaced both by
        /// ResetLedCleanupToken and by Dispose. The source from the most recent reset is the one
        /// whose cancellation stops older completion tasks.
        /// </summary>
        private static readonly object _ctsLock = new object();
        private static CancellationTokenSource _ledCleanupCts;

        /// <summary>
        /// Creates a fresh cancellation token for the LED completion phase and
        /// cancels any previous cleanup operation.
        /// </summary>
        public static CancellationToken ResetLedCleanupToken()
        {
            lock (_ctsLock)
            {
                try
                {
                    // Cancelling first makes any completion task still holding the old token stop
                    // at its next check, so it does not restore default LEDs over the jump that is
                    // starting.
                    _ledCleanupCts?.Cancel();
                }
                catch
                {
                    // Ignore cancellation failures; we'll replace the CTS below.
                }
                _ledCleanupCts?.Dispose();
                // The new token is returned to the calling scene, which keeps it in
                // ledCleanupToken and checks it throughout its own completion task.
                _ledCleanupCts = new CancellationTokenSource();
                return _ledCleanupCts.Token;
            }
        }
        /// <summary>
        /// Builds the single scene that does all drawing and lighting and marks the animation full
        /// screen. The event's system name and star class and the fuel scoop flag feed the banner;
        /// routeStatus may be null, which hides the progress bar.
        /// </summary>
        public FSDAnimation(Display display, StartJumpEvent.StartJumpEventArgs eventArgs, bool hasFuelScoop, FsdRouteStatusSnapshot routeStatus = null) : base(display)
        {
            var scene = new FSDAnimationScene(this, eventArgs, hasFuelScoop, routeStatus);
            Scenes.Add(scene);
            IsFullScreen = true;
        }

        /// <summary>
        /// Stops creating new stars in the animation scene.
        /// </summary>
        public void StopStarCreation()
        {
            // Only FSDAnimationScene instances are affected. After this call, stars that pass the
            // camera are removed instead of replaced, and the scene finishes once the last one is
            // gone.
            foreach (var scene in Scenes.OfType<FSDAnimationScene>())
            {
                scene.IsCreateNewStars = false;
            }
        }

        /// <summary>
        /// Holds all per-jump state: countdown texts, the star particle array, the LED gradient
        /// buffer and state machine, and the banner and route texts and brushes. RenderScene reads
        /// the time since start and chooses what to draw. The duration is set so it never expires,
        /// so the scene ends only through star depletion or disposal.
        /// </summary>
        class FSDAnimationScene : AnimationScene
        {
            /// <summary>
            /// Depth at which new stars spawn. CreateStar picks z between twice this value and this
            /// value, e.g. -10 to -5 on colour displays.
            /// </summary>
            private readonly float startDistance;
            private readonly MeThreeD.Particle[] stars;
            private readonly Camera camera;
            private const string StarBitmapResource = "EliteG19s.Images.star.png";
            private readonly Brush countdownBrush;
            private Calbelia.CalbeliaManager CalbeliaManager => Display.ScreenManager.CalbeliaManager;
            /// <summary>
            /// Base per-frame velocity increase along z. CreateStar scales it by the display's
            /// DisplayEveryFrame option and a random 0.8 to 1.2 factor, so stars speed up unevenly.
            /// </summary>
            private Vector3 acceleration = new(0, 0, 0.05f);
            /// <summary>
            /// Camera z position and the depth past which a star counts as gone. The constructor
            /// sets it again, to 1 on mono and 5 on colour displays.
            /// </summary>
            private readonly float zoom = 5;
            private readonly float minSpeed = 0.001f;
            /// <summary>
            /// Number of live stars packed at the front of the array. It shrinks only while star
            /// creation is off, and reaching zero ends the scene.
            /// </summary>
            private int starCount = 100;
            private readonly Random rnd = new();
            /// <summary>
            /// One text per digit, "00:00" to "00:04"; index i shows i seconds left.
            /// </summary>
            private readonly DisplayText[] countdown = new DisplayText[5];
            /// <summary>
            /// Last countdown step that passed the kick check. It starts at -1, so the first
            /// countdown frame always plays a kick.
            /// </summary>
            private int lastSecondShown = -1;

            private Vector4 orangeColor;
            private Vector4 darkRedColor;
            private Vector4 darkBlueColor;
            /// <summary>
            /// LED state machine: 0 blinking red, 1 fading red to blue, 2 blinking blue, 99 stopped
            /// by the completion task. It is read and written under ledLock.
            /// </summary>
            private int ledAnimationState = 0;
            /// <summary>
            /// Serializes the render thread's LED updates with the completion task that sets state
            /// 99.
            /// </summary>
            private readonly object ledLock = new object();
            /// <summary>
            /// Four bytes per key in a row-major grid of the SDK's bitmap width and height.
            /// UpdateLedBitmap refills it and the whole buffer is sent to SetLightingFromBitmap.
            /// </summary>
            private readonly byte[] ledBitmap = new byte[CalbeliaSdk.LOGI_LED_BITMAP_BYTES_PER_KEY * CalbeliaSdk.LOGI_LED_BITMAP_HEIGHT * CalbeliaSdk.LOGI_LED_BITMAP_WIDTH];

            // Precalculated constants for LED bitmap generation
            private const double ledBitmapWidth = CalbeliaSdk.LOGI_LED_BITMAP_WIDTH;     // 21
            private const double ledBitmapHeight = CalbeliaSdk.LOGI_LED_BITMAP_HEIGHT;   // 6
            /// <summary>
            /// Center of the radial gradient in key coordinates: column 6, row 3.
            /// </summary>
            private const double cX = 6;                                                 // 6
            private const double cY = ledBitmapHeight / 2;                               // 3
            private const int ledBitmapStride = CalbeliaSdk.LOGI_LED_BITMAP_WIDTH;       // 21
            /// <summary>
            /// Full gradient radius: 1.75 times the distance from the center to the point (21, 6),
            /// i.e. sqrt(15² + 3²) ≈ 15.30 × 1.75 ≈ 26.77 keys.
            /// </summary>
            private double maxDistBase;

            /// <summary>
            /// Whether stars that leave the view are replaced by new ones.
            /// </summary>
            public bool IsCreateNewStars { get; set; } = true;

            /// <summary>
            /// Null until the first rendered frame decides it, then fixed for the scene. It also
            /// selects how OnFinished and Dispose restore the LEDs.
            /// </summary>
            private bool? playLedAnimation;
            /// <summary>
            /// Makes the jump kick at 3.5 s play only once.
            /// </summary>
            private bool playedJumpKick;

            private readonly FSDAnimation animation;

            // ED-style jump banner: system name with SCOOPABLE/NOT SCOOPABLE below it while jumping.
            private string bannerSystemName;
            private string bannerStarClass;
            private bool bannerHasFuelScoop;
            private bool bannerScrollDirection = true; // start scrolling left
            /// <summary>
            /// Marquee state passed by ref to ScrollHelper together with bannerScrollDirection.
            /// SetJumpBanner resets it to 0, so a newly set name scrolls from its start.
            /// </summary>
            private long bannerScrollStartTicks = 0;
            private DisplayText bannerLabelText;
            private DisplayText bannerSystemText;
            private DisplayText bannerScoopText;
            private SharpDX.Direct2D1.Brush bannerLabelBrush;
            private SharpDX.Direct2D1.Brush bannerSystemBrush;
            private SharpDX.Direct2D1.Brush bannerScoopBrush;
            private SharpDX.Direct2D1.Brush bannerScoopableBrush;
            private SharpDX.Direct2D1.Brush bannerNonScoopableBrush;
            /// <summary>
            /// May be null. The route bar is shown only when it reports HasRoute, and its label
            /// text is created only then.
            /// </summary>
            private readonly FsdRouteStatusSnapshot routeStatus;
            private DisplayText routeStatusText;
            private SharpDX.Direct2D1.Brush routeStatusLabelBrush;
            private SharpDX.Direct2D1.Brush routeStatusBorderBrush;
            private SharpDX.Direct2D1.Brush routeStatusCurrentBrush;
            private SharpDX.Direct2D1.Brush routeStatusRemainingBrush;

            /// <summary>
            /// Cancellation token for cleaning up LEDs after FSD jump; resets the Calbelia LED timer.
            /// </summary>
            private CancellationToken ledCleanupToken;

            /// <summary>
            /// Colors, depths and zoom are fixed before the stars are made, because CreateStar
            /// reads startDistance and the camera pose uses zoom.
            /// </summary>
            public FSDAnimationScene(FSDAnimation animation, StartJumpEvent.StartJumpEventArgs eventArgs, bool hasFuelScoop, FsdRouteStatusSnapshot routeStatus)
                : base(animation.Display)
            {
                int height = Display.Height;
                int width = Display.Width;

                orangeColor = Display.DXManager.GetTransformedColor(EliteColors.Orange);
                darkRedColor = SharpDXManager.ChangeColor(EliteColors.Red, 1f, 1f, 0.15f);
                darkBlueColor = SharpDXManager.ChangeColor(EliteColors.Blue, 1f, 1f, 0.15f);

                // Mono screens use a shallower star field and a closer camera: stars spawn at z -2
                // to -1 and are gone past z 1.
                if (Display.IsMono)
                {
                    startDistance = -1;
                    zoom = 1;
                }
                else
                {
                    startDistance = -5;
                    zoom = 5;
                }

                // The scene never times out. It ends only when every star has left after
                // StopStarCreation, or when it is disposed.
                SetDurationInTicks(long.MaxValue);

                for (int i = 0; i < countdown.Length; i++)
                {
                    // Each label "00:0i" has five characters, which is why the bold range spans 0
                    // to 5.
                    countdown[i] = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama), FontSize.Large, $"00:0{i}", float.MaxValue, float.MaxValue);
                    countdown[i].Layout.SetFontWeight(FontWeight.ExtraBold, new TextRange(0, 5));
                }

                var countdownColor = Display.IsMono ? EliteColors.White : new Vector4(255, 0, 0, 255);
                countdownBrush = Display.CreateBrush(countdownColor);

                camera = new Camera(width, height, 500);
                // The camera sits at z = zoom. Stars move in +z toward it and are recycled or
                // removed once their z passes that depth.
                camera.SetPose(new Vector3(0, 0, zoom), Vector3.Zero, Vector3.Zero);

                stars = new MeThreeD.Particle[starCount];
                for (int i = 0; i < stars.Length; i++)
                {
                    stars[i] = CreateStar();
                }

                // Computed once, because UpdateLedBitmap scales this radius on every LED frame.
                maxDistBase = CalcGradientDistance(cX, cY, ledBitmapWidth, ledBitmapHeight) * 1.75;

                this.animation = animation;
                this.routeStatus = routeStatus;
                SetJumpBanner(eventArgs.StarSystem, eventArgs.StarClass, hasFuelScoop);
            }

            /// <summary>
            /// Replaces the system name shown in the banner.
            /// </summary>
            public void SetJumpBanner(string systemName, string starClass, bool hasFuelScoop)
            {
                // An empty system name becomes null, which suppresses the system line. An empty
                // class becomes "X", which RenderJumpBanner treats as not scoopable.
                bannerSystemName = string.IsNullOrEmpty(systemName) ? null : systemName;
                bannerStarClass = string.IsNullOrEmpty(starClass) ? "X" : starClass;
                bannerHasFuelScoop = hasFuelScoop;
                bannerScrollStartTicks = 0;

                // Create texts that don't exist yet
                if (bannerLabelText == null) bannerLabelText = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps), FontSize.XXLarge, "jumping to", float.MaxValue, float.MaxValue);
                // Texts and brushes are created only the first time. On a later call the stored
                // name, class and scoop flag change and the marquee restarts, while an existing
                // system text object is kept as it was created.
                if (bannerSystemText == null && bannerSystemName != null) bannerSystemText = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Sintony), FontSize.XXLarge, bannerSystemName, float.MaxValue, float.MaxValue);
                if (bannerScoopText == null) bannerScoopText = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps), FontSize.Medium, "", float.MaxValue, float.MaxValue);

                if (bannerLabelBrush == null) bannerLabelBrush = Display.CreateBrush(EliteColors.Orange);
                if (bannerSystemBrush == null) bannerSystemBrush = Display.CreateBrush(EliteColors.LightBlue);
                if (bannerScoopBrush == null) bannerScoopBrush = Display.CreateBrush(EliteColors.Blue);
                if (bannerScoopableBrush == null) bannerScoopableBrush = Display.CreateBrush(EliteColors.Yellow);

                if (bannerNonScoopableBrush == null) bannerNonScoopableBrush = Display.CreateBrush(EliteColors.Red);

                // The route label is read from the snapshot once. Progress is read from
                // routeStatus each time the bar is drawn.
                if (routeStatusText == null && routeStatus?.HasRoute == true)
                {
                    routeStatusText = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Sintony), FontSize.Small, routeStatus.GetStatusLabel(), float.MaxValue, float.MaxValue);
                }

                if (routeStatusLabelBrush == null)
                {
                    routeStatusLabelBrush = Display.CreateBrush(EliteColors.Yellow);
                }

                if (routeStatusBorderBrush == null)
                {
                    routeStatusBorderBrush = Display.CreateBrush(EliteColors.Orange);
                }

                if (routeStatusCurrentBrush == null)
                {
                    routeStatusCurrentBrush = Display.CreateBrush(EliteColors.LightBlue);
                }

                if (routeStatusRemainingBrush == null)
                {
                    routeStatusRemainingBrush = Display.CreateBrush(EliteColors.BackgroundHighlight);
                }
            }

            /// <summary>
            /// Only the first display's scene gets a token from the shared source. Other displays
            /// get CancellationToken.None, which is never cancelled; they also never start a
            /// completion task, because OnFinished returns early for them and playLedAnimation
            /// stays false.
            /// </summary>
            public override void OnStart()
            {
                base.OnStart();

                // Reset the LED cleanup cancellation token so the new animation can end LEDs normally.
                ledCleanupToken = animation.IsOnFirstDisplay
                    ? FSDAnimation.ResetLedCleanupToken()
                    : CancellationToken.None;
            }

            /// <summary>
            /// Example on a colour display: z is drawn from -10 to -5, x from -6 to 6, y from -3 to
            /// 3, and the starting speed from 0.001 to 0.1 along +z.
            /// </summary>
            private MeThreeD.Particle CreateStar()
            {
                float z = RandomUtil.NextFloat(rnd, 2 * startDistance, startDistance);
                var location = new Vector3(RandomUtil.NextFloat(rnd, -6, 6), RandomUtil.NextFloat(rnd, -3, 3), z);
                float speed = RandomUtil.NextFloat(rnd, minSpeed, minSpeed * 100);
                var velocity = new Vector3(0, 0, speed);
                var starAcceleration = this.acceleration * Display.DisplayOptions.DisplayEveryFrame * RandomUtil.NextFloat(rnd, 0.8f, 1.2f);

                return new MeThreeD.Particle(location) { Velocity = velocity, Acceleration = starAcceleration };
            }

            /// <summary>
            /// Timeline in seconds: from 0 to 4 the digits count 4 down to 1, at 3.5 the jump kick
            /// plays and stars and the route bar appear, from 4 to 4.5 "00:00" fades out, and from
            /// 4.5 the banner fades in. Apart from star positions and the kick flags, every phase
            /// is computed from ticksInScene alone, so skipped frames do not shift the timeline.
            /// </summary>
            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // Keeps the Calbelia timer off from the first frame and whenever colors can be
                // set. OnFinished or the completion task switch it back on.
                if (ticksInScene == 0 || CalbeliaManager.CanLedColorBeSet)
                {
                    CalbeliaManager.DisableTimer();
                }

                // Decided once on the first frame: only the first display animates lights, and
                // only when a Calbelia LED device with effects enabled or another light provider
                // is present.
                if (playLedAnimation == null)
                {
                    playLedAnimation = animation.IsOnFirstDisplay &&
                        ((Display.ScreenManager.CalbeliaManager.IsLedAvailable && Display.ScreenManager.Options.CalbeliaSettings.PlayEffects) ||
                         Display.ScreenManager.CalbeliaManager.IsOtherLightProviderAvailable);
                }

                var seconds = DisplayAnimation.TicksToSeconds(ticksInScene);

                if (playLedAnimation == true)
                {
                    if (CalbeliaManager.CanLedColorBeSet)
                    {
                        CalbeliaManager.DisableTimer();
                    }

                    UpdateLEDAnimation(seconds);
                }
                double countdownDurationSeconds = CountdownDuration.TotalSeconds;
                if (seconds < countdownDurationSeconds)
                {
                    // Digit index is 4 minus the whole seconds, e.g. 0.3 s shows 00:04 and 3.9 s
                    // shows 00:01.
                    int countdownIndex = (int)countdownDurationSeconds - (int)seconds;

                    // Play a kick on each countdown step except the last one.
                    int stepSecond = (int)countdownDurationSeconds - (int)(seconds + 0.25);
                    // The quarter-second offset fires each step early: stepSecond becomes 4 at 0
                    // s, 3 at 0.75 s, 2 at 1.75 s, 1 at 2.75 s and 0 at 3.75 s. Four kicks play,
                    // and step 0 is only recorded.
                    if (Display.ScreenManager.BassShakerManager != null &&
                        animation.IsOnFirstDisplay &&
                        stepSecond != lastSecondShown)
                    {
                        lastSecondShown = stepSecond;
                        if (stepSecond > 0)
                        {
                            Display.ScreenManager.BassShakerManager.PlayCountdownKick();
                        }
                    }

                    var text = countdown[countdownIndex];
                    var position = new Vector2(
                        (Display.Width - text.Metrics.Width) / 2,
                        (Display.Height - text.Metrics.Height) / 2
                    );
                    countdown[countdownIndex].Draw(position, countdownBrush, DrawTextOptions.None);
                }

                // One jump kick at the moment the stars start, on the first display only.
                if (!playedJumpKick && seconds >= 3.5 && animation.IsOnFirstDisplay)
                {
                    playedJumpKick = true;
                    Display.ScreenManager.BassShakerManager?.PlayFSDJumpKick();
                }

                // Time since the jump at 3.5 s. It is negative during the countdown, so the stars
                // and the route bar stay hidden until then.
                float secondsInScene = (float)(seconds - 3.5);
                if (secondsInScene > 0)
                {
                    // Star opacity eases in, starting from the jump moment, over a 0.5 s duration.
                    float opacity = EasingFunctions.EaseInQuad(secondsInScene, 0, 1, 0.5f);

                    for (int i = 0; i < starCount; i++)
                    {
                        // A loop rather than an if, because a star swapped in from the end may
                        // also already be past the camera.
                        while (stars[i].Location.Z > zoom)
                        {
                            if (IsCreateNewStars)
                            {
                                stars[i] = CreateStar();
                            }
                            else
                            {
                                // Swap-remove: the live count drops by one and the last live star
                                // fills the gap, which keeps live stars packed at the front of the
                                // array.
                                starCount--;
                                if (starCount > i)
                                {
                                    // The deleted star is at the end of the array, so move the last star to this index.
                                    stars[i] = stars[starCount];
                                    stars[starCount] = null;
                                }
                                else
                                {
                                    // The star at the last live index is dropped. Finishing is
                                    // detected only when no live star is left, which happens
                                    // once IsCreateNewStars is false. Finishing here bypasses
                                    // the duration check, so OnFinished is run as Stop does.
                                    stars[i] = null;
                                    if (starCount > 0)
                                        break;
                                    IsFinished = true; // All stars are at zoom point at the end of the animation.
                                    OnFinished();
                                    return vector;
                                }
                            }
                        }

                        // The last live star was dropped above, so none is left to draw.
                        if (i == starCount)
                            break;

                        // The particle is advanced before drawing, and the camera's projection of
                        // its new location is used as the center of the drawn bitmap.
                        stars[i].Update();
                        Vector2 position = camera.Render(stars[i].Location);                        
                        // Example: z -10 gives size 0 and z 5 gives 1, so stars grow as they
                        // approach. On mono, z from -2 to 1 gives about 0.53 to 0.73.
                        float starSize = (stars[i].Location.Z + 10) / 15; // 0.1 to 1f;
                        // The 44 by 67 base size is scaled by starSize; at size 0.5 the star is
                        // drawn 22 by 33.5.
                        float bitmapWidth = 44 * starSize;
                        float bitmapHeight = 67 * starSize;

                        // Stars off screen are not drawn. With creation on they are replaced at
                        // once; otherwise they keep flying until they pass zoom and are removed by
                        // the loop above.
                        if (position.X + bitmapWidth < 0 || position.X > Display.Width || position.Y + bitmapHeight < 0 || position.Y > Display.Height)
                        {
                            if (IsCreateNewStars)
                            {
                                stars[i] = CreateStar();
                            }
                        }
                        else if (starSize >= 0.000001)
                        {
                            // Ignore very small stars
                            var dest = new RectangleF(position.X - (bitmapWidth / 2), position.Y - (bitmapHeight / 2), bitmapWidth, bitmapHeight);
                            var starBitmap = Display.LoadBitmap(StarBitmapResource, false);

                            Display.DrawBitmap(starBitmap, dest, opacity, BitmapInterpolationMode.Linear);
                        }
                    }
                }

                // The final digit fades on colour displays only. Mono displays get neither this
                // fade nor the banner or the route bar.
                if (!Display.IsMono && seconds < 4.5)
                {
                    // Before 4 s this is 0, so nothing extra is drawn. From 4 s the countdown
                    // brush opacity eases from 1 toward 0 over half a second.
                    var countdownOpacity = (float)(seconds - 4) < 0 ? 0 : EasingFunctions.EaseInQuad((float)(seconds - 4), 1, -1, 0.5f);
                    if (countdownOpacity > 0)
                    {
                        countdownBrush.Opacity = countdownOpacity;
                        var text = countdown[0];
                        var position = new Vector2(
                            (Display.Width - text.Metrics.Width) / 2,
                            (Display.Height - text.Metrics.Height) / 2
                        );
                        text.Draw(position, countdownBrush, DrawTextOptions.None);
                    }
                }
                else if (!Display.IsMono)
                {
                    // From 4.5 s the banner fades in, centred on the display, with the full
                    // display width available for the system name.
                    var bannerOpacity = EasingFunctions.EaseInQuad((float)(seconds - 4.5), 0, 1, 0.5f);
                    RenderJumpBanner(Display.Width / 2f, Display.Height / 2f, Display.Width, bannerOpacity, ticksInScene);
                }

                if (!Display.IsMono && (routeStatus?.HasRoute ?? false) && secondsInScene > 0f)
                {
                    float routeOpacity = MathUtil.Clamp(secondsInScene / 0.35f, 0f, 1f);
                    // Drawn centred, with the bar's top 52 pixels above the bottom edge and the
                    // full display width available.
                    RenderRouteStatus(Display.Width / 2f, Display.Height - 52f, Display.Width, routeOpacity, seconds);
                }

                return vector;
            }

            /// <summary>
            /// Called from RenderScene with elapsed seconds. State changes happen on the first
            /// frame past 3.5 s and past 4 s, so a late frame enters the next phase with its timing
            /// already running.
            /// </summary>
            private void UpdateLEDAnimation(double t)
            {
                lock (ledLock)
                {
                    // State 99 is set by LedAnimationComplete. Returning here keeps render frames
                    // from overwriting the completion fades.
                    if (ledAnimationState == 99)
                        return;

                    Vector4 color;

                    int currentSecond = (int)t;
                    double subSecond = t - currentSecond;

                    switch (ledAnimationState)
                    {
                        case 0:
                            // Blink animation until the 3.5 second mark when the jump happens
                            if (subSecond < 0.5)
                            {
                                // Each second the gradient radius grows over the first half and
                                // shrinks over the second, e.g. t 1.25 and t 1.75 both give
                                // progress 0.5.
                                color = UpdateLedBitmap(subSecond, 0.5, EliteColors.Red, darkRedColor);
                            }
                            else
                            {
                                color = UpdateLedBitmap(1 - subSecond, 0.5, EliteColors.Red, darkRedColor);
                            }

                            if (t > 3.5)
                                ledAnimationState = 1;

                            break;
                        case 1:
                            // Fade color animation from red to blue between 3.5 and 4 second mark
                            double interpolator = (t - 3.5) / 0.5;
                            // Clamped so a frame after 4 s that is still in this state stays pure
                            // blue, e.g. t 3.75 gives 0.5, halfway from red to blue, and t 4.1
                            // gives 1.
                            interpolator = Math.Max(0, Math.Min(1, interpolator));

                            var colorNow = Vector4.Lerp(EliteColors.Red, EliteColors.Blue, (float)interpolator);
                            var darkColorNow = Vector4.Lerp(darkRedColor, darkBlueColor, (float)interpolator);

                            // Progress 1 draws the widest gradient throughout the fade, while the
                            // colors themselves change.
                            color = UpdateLedBitmap(1, 1, colorNow, darkColorNow);

                            if (t > 4)
                                ledAnimationState = 2;

                            break;
                        // With duration 1 the radius shrinks in even seconds and grows in odd
                        // ones, forming a continuous triangle wave: 4.0 s gives progress 1, 4.5 s
                        // gives 0.5, 5.0 s gives 0 and 6.0 s gives 1 again.
                        case 2:
                            // Blink animation until the end.
                            if (currentSecond % 2 == 0)
                                color = UpdateLedBitmap(1 - subSecond, 1, EliteColors.Blue, darkBlueColor);
                            else
                                color = UpdateLedBitmap(subSecond, 1, EliteColors.Blue, darkBlueColor);

                            break;
                        // Any other state sends nothing to the lights.
                        default:
                            return;
                    }

                    // The light update below still runs without a Calbelia device, because LED
                    // animation can be enabled by other light providers alone.
                    if (CalbeliaManager.IsLedAvailable)
                    {
                        try
                        {
                            // Do everything with a try-catch in case the LED device is disconnected
                            if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Monochrome)) // Sets all LED colors
                            {
                                // Single-color devices receive the color returned by
                                // UpdateLedBitmap for the current progress.
                                CalbeliaManager.SetLedColor(color.ToArray(), test: true);
                            }

                            if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Color)) // Sets bitmap of colors
                            {
                                if (ledBitmap != null && ledBitmap.Length >= (CalbeliaSdk.LOGI_LED_BITMAP_BYTES_PER_KEY * CalbeliaSdk.LOGI_LED_BITMAP_HEIGHT * CalbeliaSdk.LOGI_LED_BITMAP_WIDTH))
                                {
                                    CalbeliaManager.SetLightingFromBitmap(ledBitmap);
                                }
                                else
                                {
                                    System.Diagnostics.Trace.TraceWarning("FSDAnimation: ledBitmap is null or smaller than expected, skipping SetLightingFromBitmap call.");
                                }
                            }

                            CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Background);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceError($"FSDAnimation: LED update failed: {ex.Message}");
                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                        }
                    }

                    // --- Philips Hue lighting from the LED animation color ---
                    UpdateHueLighting(t, color);
                }
            }

            /// <summary>
            /// Draws the ED-style jump targeting banner near the middle of the Calbelia
            /// keyboard screen. Three lines: "jumping to" (orange label), the target
            /// system name with ping-pong marquee if it's too wide, then SCOOPABLE (yellow)
            /// or NOT SCOOPABLE (red) based on the destination's star class.
            /// </summary>
            private void RenderJumpBanner(float centerX, float centerY, float availableWidth, float opacity, long ticks)
            {
                if (bannerLabelText == null && bannerSystemText == null)
                    return;

                // "jumping to" label — horizontal center, slightly above center
                if (bannerLabelText != null)
                {
                     float labelX = centerX - (bannerLabelText.Metrics.Width / 2);
                     float labelY = centerY - 40f;
                     bannerLabelBrush.Opacity = opacity;
                     bannerLabelText.Draw(new Vector2(labelX, labelY), bannerLabelBrush ?? Display.CreateBrush(EliteColors.Orange), DrawTextOptions.None);
                }

                // System name with ping-pong marquee when too wide
                if (bannerSystemText != null)
                {
                    float systemWidth = bannerSystemText.Metrics.Width;
                    float systemX;
                    // Names that fit are centred. Wider ones scroll back and forth across
                    // availableWidth, and the scroll start and direction persist in fields across
                    // frames.
                    if (systemWidth <= availableWidth)
                    {
                        systemX = centerX - (systemWidth / 2);
                    }
                    else
                    {
                        systemX = ScrollHelper.PingPongHorizontal(systemWidth, availableWidth, ticks, ref bannerScrollStartTicks, ref bannerScrollDirection);
                    }

                    float systemY = centerY - 8f;
                    bannerSystemBrush.Opacity = opacity;
                    bannerSystemText.Draw(new Vector2(systemX, systemY), bannerSystemBrush, DrawTextOptions.None);
                }

                // SCOOPABLE / NOT SCOOPABLE indicator (only when the ship has a fuel scoop)
                if (bannerHasFuelScoop)
                {
                    bool isScoopable = false;
                    if (!string.IsNullOrEmpty(bannerStarClass))
                    {
                        // Scoopability comes from the first letter of the star class,
                        // case-insensitive: "K" or "m" counts as scoopable, while "DA", "N" or the
                        // default "X" does not.
                        char firstLetter = char.ToUpperInvariant(bannerStarClass[0]);
                        isScoopable = "OBAFGKM".Contains(firstLetter);
                    }

                    string scoopText = isScoopable ? "SCOOPABLE" : "NOT SCOOPABLE";
                    // This label is created fresh every frame and disposed once it is drawn. The
                    // bannerScoopText field is left unused.
                    using var scoopLabel = Display.CreateText(MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps), FontSize.Medium, scoopText, float.MaxValue, float.MaxValue);
                    var scoopBrush = isScoopable ? bannerScoopableBrush : bannerNonScoopableBrush;

                    float scoopX = centerX - (scoopLabel.Metrics.Width / 2);
                    float scoopY = centerY + 30f;
                    scoopBrush.Opacity = opacity;
                    scoopLabel.Draw(new Vector2(scoopX, scoopY), scoopBrush, DrawTextOptions.None);
                }
            }

            /// <summary>
            /// Draws the route label above a progress bar whose top edge sits at baselineY. The
            /// caller passes total elapsed seconds as secondsInScene, and that value drives the
            /// pulse.
            /// </summary>
            private void RenderRouteStatus(float centerX, float baselineY, float availableWidth, float opacity, double secondsInScene)
            {
                if (routeStatusText == null || routeStatusLabelBrush == null || routeStatusBorderBrush == null || routeStatusCurrentBrush == null || routeStatusRemainingBrush == null)
                {
                    return;
                }

                routeStatusLabelBrush.Opacity = opacity;
                routeStatusBorderBrush.Opacity = opacity;
                routeStatusCurrentBrush.Opacity = opacity;
                // The unfilled track is drawn at 45% of the fade opacity so that the filled part
                // stands out.
                routeStatusRemainingBrush.Opacity = opacity * 0.45f;

                float labelX = centerX - (routeStatusText.Metrics.Width / 2);
                // The label's bottom edge sits 6 px above the bar.
                routeStatusText.Draw(new Vector2(labelX, baselineY - routeStatusText.Metrics.Height - 6f), routeStatusLabelBrush, DrawTextOptions.None);

                // The bar leaves 40 px on each side and is capped at 320, e.g. a 320 px wide
                // display gives a 240 px bar.
                float barWidth = Math.Min(availableWidth - 80f, 320f);
                float barX = centerX - (barWidth / 2);
                float barY = baselineY;
                float barHeight = 8f;
                // Pulse oscillates once per second between 0.5 and 1.0.
                float pulse = 0.75f + (0.25f * (float)Math.Sin(secondsInScene * Math.PI * 2d));

                var barBackground = new RectangleF(barX, barY, barWidth, barHeight);
                Display.RenderTarget.FillRectangle((RawRectangleF)barBackground, routeStatusRemainingBrush);

                // Only the fill pulses. The brush opacity is multiplied for the fill and then put
                // back to the fade value.
                if (routeStatus.ProgressFraction > 0f)
                {
                    float originalOpacity = routeStatusCurrentBrush.Opacity;
                    routeStatusCurrentBrush.Opacity = MathUtil.Clamp(originalOpacity * pulse, 0f, 1f);
                    // Fill width is the snapshot's progress fraction of the bar, e.g. 0.25 of a
                    // 240 px bar is 60 px.
                    var barFill = new RectangleF(barX, barY, barWidth * routeStatus.ProgressFraction, barHeight);
                    Display.RenderTarget.FillRectangle((RawRectangleF)barFill, routeStatusCurrentBrush);
                    routeStatusCurrentBrush.Opacity = originalOpacity;
                }

                // The border is drawn last, so it sits on top of the track and the fill.
                Display.RenderTarget.DrawRectangle((RawRectangleF)barBackground, routeStatusBorderBrush, 1f);
            }

            /// <summary>
            /// Updates the LED bitmap byte array with a radial gradient from colorFrom at {6, 3}
            /// to colorTo, whose radius grows with elapsed time t over the given duration.
            /// </summary>
            /// <returns>The color between colorFrom and colorTo at the current progress.</returns>
            private Vector4 UpdateLedBitmap(double t, double duration, Vector4 colorFrom, Vector4 colorTo)
            {
                // Calculate maxDist — grows from 0 to maxDistBase as t goes 0 → duration
                double progress = EasingFunctions.LinearTween(t, 0, 1, duration);
                // Example with t 0.25 and duration 0.5: progress 0.5 gives a radius of about 13.39
                // keys.
                double maxDist = maxDistBase * progress;
                if (maxDist < 0.001) // Non-zero value to avoid divisions by zero.
                    maxDist = 0.001;

                // Generate new bytes using the pre-calculated width (21) and height (6)
                for (int y = 0; y < ledBitmapHeight; y++)
                {
                    for (int x = 0; x < ledBitmapWidth; x++)
                    {
                        // Each key's distance from the center is divided by the radius and capped
                        // at 1, so keys outside the radius get colorTo. At full radius the
                        // farthest key, (20, 0), is 14.32 away, a ratio of about 0.53, so no key
                        // reaches colorTo.
                        double dist = Math.Min(CalcGradientDistance(cX, cY, x, y) / maxDist, 1);
                        var calculatedColor = SharpDXManager.CalculateGradientColor(colorFrom, colorTo, dist);

                        // Using pre-calculated stride (21)
                        ledBitmap[(y * ledBitmapStride + x) * 4] = (byte)calculatedColor.Z;
                        ledBitmap[(y * ledBitmapStride + x) * 4 + 1] = (byte)calculatedColor.Y;
                        ledBitmap[(y * ledBitmapStride + x) * 4 + 2] = (byte)calculatedColor.X;
                        ledBitmap[(y * ledBitmapStride + x) * 4 + 3] = (byte)calculatedColor.W;
                    }
                }

                // The single returned color uses the same progress and goes to single-color
                // devices and to the Hue lights.
                return SharpDXManager.CalculateGradientColor(colorFrom, colorTo, progress);
            }

            /// <summary>
            /// Euclidean distance between two key positions.
            /// </summary>
            private static double CalcGradientDistance(double x1, double y1, double x2, double y2)
            {
                return Math.Sqrt(Math.Pow(Math.Abs(x1 - x2), 2) + Math.Pow(Math.Abs(y1 - y2), 2));
            }

            /// <summary>
            /// Pushes the current FSD animation color to all available Philips Hue lights
            /// during the animation, with a minimum brightness during the countdown.
            /// </summary>
            private void UpdateHueLighting(double t, Vector4 ledColor)
            {
                var hueManager = Display.ScreenManager.PhilipsHueManager;

                if (hueManager == null ||
                    !Display.ScreenManager.Options.PhilipsHue.PlayEffects ||
                    !hueManager.IsStreamingAvailable)
                {
                    return;
                }

                // LED colors use a 0–255 scale, so each channel is divided down to the 0–1 range
                // passed to ChangeColor.
                double r = ledColor.X / 255.0;
                double g = ledColor.Y / 255.0;
                double b = ledColor.Z / 255.0;

                // Brightness follows the alpha of the LED color, with a small minimum.
                double brightness = Math.Max(0.1, ledColor.W / 255.0);

                // Keep the lights bright during the countdown and color fade.
                if (t < 4.0)
                {
                    // Up to 4 s, through the countdown and the red-to-blue fade, brightness stays
                    // at least 0.6; e.g. an alpha of 51 would give 0.2 and is raised to 0.6.
                    brightness = Math.Max(brightness, 0.6);
                }

                hueManager.ChangeColor(r, g, b, brightness);
            }

            /// <summary>
            /// Runs when the last star is gone. Scenes on other displays skip it because they never
            /// drive the lights.
            /// </summary>
            public override void OnFinished()
            {
                if (!animation.IsOnFirstDisplay)
                {
                    return;
                }
                if (playLedAnimation == true)
                {
                    // With an LED animation, the completion task fades to the star color and later
                    // restores the defaults itself.
                    LedAnimationComplete();
                }
                else
                {
                    // No LED animation — reset all Calbelia colors to defaults
                    // and restart the timer immediately.
                    Display.ScreenManager.SetCalbeliaLedDefaultColors();
                    CalbeliaManager.EnableTimer();
                }

                // Resume the audio that was paused for the jump.
                Display.ScreenManager.AudioProvider.ResumeForGameEvent(AudioPauseReason.FSDJump);
            }

            /// <summary>
            /// Runs on the thread pool so that its delays, about 1 s of fading, a 3 s hold, 2 s of
            /// fading and 0.5 s more, do not block rendering. Each step checks ledCleanupToken, so
            /// a newer jump's ResetLedCleanupToken stops this run before it restores default colors
            /// over the new animation.
            /// </summary>
            internal void LedAnimationComplete()
            {
                Task.Run(async () => {
                    if (ledCleanupToken.IsCancellationRequested) return;

                    lock (ledLock)
                    {
                        // Setting 99 under ledLock stops further render-frame LED updates for this
                        // scene before the fades start writing ledBitmap.
                        ledAnimationState = 99;
                    }

                    // The arrival color comes from the current system's main star and falls back
                    // to white when the system or its main star is unknown.
                    var currentSystem = Display.ScreenManager.StatusManager.CurrentSystem;
                    var orrerySystem = Display.ScreenManager.StatusManager.GetOrrerySystem(currentSystem, true);
                    var celestialBody = orrerySystem?.MainStar?.CelestialBody;
                    Vector4 starColor = celestialBody == null
                        ? EliteColors.White
                        : OrreryColorResolver.GetLedColor(celestialBody);

                    PhilipsHueManager hueManager = Display.ScreenManager.PhilipsHueManager;
                    // Hue availability is read once for the whole task.
                    bool updateHue = hueManager != null
                                     && Display.ScreenManager.Options.PhilipsHue.PlayEffects
                                     && hueManager.IsStreamingAvailable;

                    // The timer stays off during the fades and is enabled again only at the very
                    // end.
                    CalbeliaManager.DisableTimer();

                    for (int i = 0; i < 10; i++)
                    {
                        if (ledCleanupToken.IsCancellationRequested) break;

                        // Phase one: i from 0 to 9 over a duration of 10 gives progress 0 to 0.9
                        // from blue toward the star color, one step every 100 ms.
                        Vector4 color = UpdateLedBitmap(i, 10, EliteColors.Blue, starColor);
                        try
                        {
                            if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Monochrome))
                            {
                                CalbeliaManager.SetLedColor(color.ToArray(), 1, true);
                            }

                            if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Color))
                            {
                                if (ledBitmap != null && ledBitmap.Length >= (CalbeliaSdk.LOGI_LED_BITMAP_BYTES_PER_KEY * CalbeliaSdk.LOGI_LED_BITMAP_HEIGHT * CalbeliaSdk.LOGI_LED_BITMAP_WIDTH))
                                {
                                    CalbeliaManager.SetLightingFromBitmap(ledBitmap);
                                }
                            }

                            CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Background);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceError($"FSDAnimation: LED update failed during completion: {ex.Message}");
                            System.Diagnostics.Trace.TraceInformation(ex.ToString());
                            // A device error ends this phase only; the hold and phase two still
                            // run.
                            break;
                        }

                        if (updateHue)
                        {
                            double r = color.X / 255.0;
                            double g = color.Y / 255.0;
                            double b = color.Z / 255.0;
                            // Hue brightness is fixed at 0.4 during this phase.
                            const double brightness = 0.4;
                            hueManager.ChangeColor(r, g, b, brightness);
                        }

                        await Task.Delay(100);
                    }

                    // The star color is held for 3 s, and phase two runs only while the display is
                    // still available.
                    if (Display.IsAvailable && !ledCleanupToken.IsCancellationRequested)
                    {
                        await Task.Delay(3000);
                        if (ledCleanupToken.IsCancellationRequested) return;

                        // The configured Hue intensity is passed to SetLedColor and to the Hue
                        // lights alike.
                        double brightness = Display.ScreenManager.Options.PhilipsHue.Intensity;

                        // Phase two: 20 steps of 100 ms from the star color toward the transformed
                        // orange, ending at progress 0.95.
                        for (int i = 0; i < 20; i++)
                        {
                            if (ledCleanupToken.IsCancellationRequested) break;

                            // Gradient from actual star color → default orange.
                            Vector4 color = UpdateLedBitmap(i, 20, starColor, orangeColor);
                            try
                            {
                                if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Monochrome))
                                {
                                    CalbeliaManager.SetLedColor(color.ToArray(), brightness, true);
                                }

                                if (CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Color))
                                {
                                    if (ledBitmap != null && ledBitmap.Length >= (CalbeliaSdk.LOGI_LED_BITMAP_BYTES_PER_KEY * CalbeliaSdk.LOGI_LED_BITMAP_HEIGHT * CalbeliaSdk.LOGI_LED_BITMAP_WIDTH))
                                    {
                                        CalbeliaManager.SetLightingFromBitmap(ledBitmap);
                                    }
                                }

                                CalbeliaManager.SetLedTarget(CalbeliaLedTarget.Background);
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.TraceError($"FSDAnimation: LED update failed during completion phase: {ex.Message}");
                                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                                break;
                            }

                            if (updateHue)
                            {
                                double r = color.X / 255.0;
                                double g = color.Y / 255.0;
                                double b = color.Z / 255.0;
                                hueManager.ChangeColor(r, g, b, brightness);
                            }

                            await Task.Delay(100);
                        }

                        // Hue goes back to its status-driven lighting half a second after the
                        // fade.
                        if (updateHue && !ledCleanupToken.IsCancellationRequested)
                        {
                            await Task.Delay(500);
                            hueManager.UpdateLightingForStatus();
                        }

                        // Defaults are restored last, and only if no newer jump has taken over the
                        // lights.
                        if (!ledCleanupToken.IsCancellationRequested)
                        {
                            Display.ScreenManager.SetCalbeliaLedDefaultColors();
                            CalbeliaManager.EnableTimer();
                        }
                    }
                }).FireAndForget();
            }

            /// <summary>
            /// Releases every text and brush the scene created, then settles the shared
            /// cancellation source and the LED state.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    foreach (var dt in countdown)
                    {
                        dt.Dispose();
                    }

                    countdownBrush?.Dispose();

                    bannerLabelText?.Dispose();
                    bannerSystemText?.Dispose();
                    bannerScoopText?.Dispose();
                    bannerLabelBrush?.Dispose();
                    bannerSystemBrush?.Dispose();
                    bannerScoopBrush?.Dispose();
                    bannerScoopableBrush?.Dispose();
                    bannerNonScoopableBrush?.Dispose();
                    routeStatusText?.Dispose();
                    routeStatusLabelBrush?.Dispose();
                    routeStatusBorderBrush?.Dispose();
                    routeStatusCurrentBrush?.Dispose();
                    routeStatusRemainingBrush?.Dispose();

                    try
                    {
                        // Disposing replaces this scene's own source with a fresh one, so the
                        // completion restarted below still stops when a newer jump resets it.
                        // A newer jump's source is left alone, because that jump owns the LEDs.
                        lock (_ctsLock)
                        {
                            // The token comparison shows whether the shared source still belongs
                            // to this scene.
                            if (_ledCleanupCts != null && _ledCleanupCts.Token == ledCleanupToken)
                            {
                                try
                                {
                                    _ledCleanupCts.Cancel();
                                }
                                catch
                                {
                                    // Ignore cancellation failures during cleanup.
                                }
                                _ledCleanupCts.Dispose();
                                _ledCleanupCts = new CancellationTokenSource();
                                ledCleanupToken = _ledCleanupCts.Token;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore CTS cleanup failures during dispose.
                    }


                    // In case a new animation is requested, the animation will not finish properly,
                    // so the LEDs are reset to their defaults and the timer is enabled again.
                    if (playLedAnimation == true)
                    {
                        // The completion task watches this scene's token. When a newer jump has
                        // reset the source it returns at once and leaves the LEDs to that jump.
                        LedAnimationComplete();
                    }
                }

                base.Dispose(disposing);
            }
        }
    }
}
