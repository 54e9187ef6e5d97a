/*
 * Draws an audio-reactive orrery of a star system over the cover art, with a spectrum overlay.
 * Each FFT frame is reduced three ways: into per-body buckets that drive orbital speed, planet
 * size and ring ripples; into 16 smoothed bars drawn as petals around one body; and into 256 ray
 * magnitudes that are rasterized into a CPU pixel buffer around the root body. Beat events briefly
 * swell the primary body and its nearest children and speed up both orbits and rays. A new system
 * is only staged by SetSystem; the next draw applies it in InitializeOrrery, which rebuilds the
 * session, bars, buckets, background stars and skybox. When the render session's body generation
 * changes, RebindAfterModelUpdate finds the plugin's references again by model body, and FFT
 * processing, drawing, framing changes and rebuilds all take `locker`.
 */
using AudioVisualization;
using EDDBInfo.Models.Spansh;
using EliteG19s.Animations;
using EliteG19s.Options.AudioVisualization;
using EliteG19s.Orreries;
using EliteG19s.Screens.Buttons;
using EliteG19s.Utilities;
using MeThreeD;
using Newtonsoft.Json.Linq;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = SharpDX.Color;
using EllipseGeometry = SharpDX.Direct2D1.EllipseGeometry;
using Font = SharpDX.DirectWrite.Font;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Orrery visualization plugin built on CoverArtPlugin; Display, Screen, BeatDetection,
    /// DrawCoverArt, AddButton and the button size constants are inherited members it uses, and it
    /// overrides the FFT, beat, draw, activation and mouse wheel hooks.
    /// </summary>
    public class OrreryPlugin : CoverArtPlugin
    {
        /// <summary>
        /// One spectrum bar: a filled teardrop path scaled by its bar value and turned around the
        /// parent body's rendered position, so the 16 bars together form a ring of petals. It
        /// implements IOrreryDrawObject so it can take part in ordered drawing, and it owns one
        /// Direct2D path geometry.
        /// </summary>
        private class OrreryBar : IOrreryDrawObject, IDisposable
        {
            /// <summary>
            /// Back reference used to read the plugin's bars, barAngle, cameraPosition, barBrush
            /// and isSwitchingSystem on every draw.
            /// </summary>
            private readonly OrreryPlugin plugin;

            /// <summary>
            /// Selects the entry of plugin.bars that sets this bar's height, and sets its angle
            /// offset of 0.125π per index, so indexes 0 to 15 cover one full turn.
            /// </summary>
            private readonly int barIndex;
            private readonly Mesh mesh;
            /// <summary>
            /// Created on the first Draw rather than in the constructor, and released in Dispose.
            /// </summary>
            private PathGeometry geometry;
            private bool disposedValue;
            /// <summary>
            /// plugin.cameraPosition at the last re-render of the parent mesh; it starts at zero,
            /// so the first draw re-renders unless the camera offset is exactly zero.
            /// </summary>
            private Vector3 lastCameraPosition;
            /// <summary>
            /// Moves Position a tiny step back along the left-handed forward axis, so the bar never
            /// sits at exactly the same point as its parent body.
            /// </summary>
            private readonly Vector3 depthNudge = Vector3.ForwardLH * 0.0001f;
            /// <summary>
            /// Slow running average of this bar's value that is used to normalize it; it is seeded
            /// with the first value seen, once the geometry is created.
            /// </summary>
            private float averageValue = 1;

            public OrreryBar(OrreryPlugin plugin, int barIndex, OrreryDrawBody parent)
            {
                this.plugin = plugin;
                this.barIndex = barIndex;
                mesh = new Mesh(4);

                Parent = parent;

                mesh.Vertices[0] = new Vector3(0, 0, 0);
                mesh.Vertices[1] = new Vector3(0, 1, 0);
                mesh.Vertices[2] = new Vector3(0.1f, 1, 0);
                mesh.Vertices[3] = new Vector3(0.1f, 0, 0);
            }

            public OrreryDrawBody Parent { get; }

            /// <summary>
            /// Null when there is no parent draw body.
            /// </summary>
            public OrreryBody Body => Parent?.Body;

            public Vector3 Position => Parent.Mesh.Position - depthNudge;

            /// <summary>
            /// The bar keeps no state between frames here; all of its work happens in Draw.
            /// </summary>
            public void Initialize()
            {
            }

            public void Update(long ticks)
            {
            }

            /// <summary>
            /// Builds one closed filled figure in local units: a straight base from about (-3, 10)
            /// to (2.77, 10), then two cubic Béziers meeting at a tip near (-0.13, 19.8). Draw
            /// scales x by the width and y by the height, so the base lies about ten heights from
            /// the body centre. For example, with eb = 10 and barValue 1 the base is at 100 and the
            /// tip at about 198; with barValue 0.5 the whole petal moves inward to 50 through 99.
            /// </summary>
            private void CreateGeometry()
            {
                geometry = new PathGeometry(plugin.Display.RenderTarget.Factory);
                using GeometrySink sink = geometry.Open();
                sink.BeginFigure(new Vector2(-3.000016f, 9.999712f), FigureBegin.Filled);
                sink.AddLine(new Vector2(2.767087f, 9.999712f));
                sink.AddBeziers(new BezierSegment[]
                    {
                        new BezierSegment()
                        {
                            Point1 = new Vector2(2.767087f, 9.999712f),
                            Point2 = new Vector2(0.977077f, 19.803137f),
                            Point3 = new Vector2(-0.129877f, 19.806292f)
                        },
                        new BezierSegment()
                        {
                            Point1 = new Vector2(-1.126386f, 19.809128f),
                            Point2 = new Vector2(-3.000016f, 9.999712f),
                            Point3 = new Vector2(-3.000016f, 9.999712f)
                        }
                    });
                // The figure has to be ended and the sink closed before the geometry can be used
                // for filling.
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            /// <summary>
            /// Fills this bar's petal for the current frame. It reads the shared bar value, keeps
            /// the running average that normalizes it, and places the petal by the parent's
            /// rendered position and radius, using plugin.barAngle to turn the ring toward the
            /// system's centre of mass.
            /// </summary>
            public void Draw(Camera camera, long ticks)
            {
                // While a system switch is pending, the parent and its rendered position may
                // belong to the old system, so nothing is drawn.
                if (plugin.isSwitchingSystem)
                {
                    return;
                }

                float value = plugin.bars[barIndex];

                if (this.geometry == null)
                {
                    averageValue = value;

                    CreateGeometry();
                }

                // When the camera offset has changed, the parent mesh is rendered again so that
                // its rendered position is current; the projected points are discarded.
                if (lastCameraPosition != plugin.cameraPosition)
                {
                    Vector3 position = Parent.Mesh.Position;
                    Vector2[] rendered = new Vector2[Parent.Mesh.Vertices.Length];
                    camera.RenderMesh(Parent.Mesh, rendered);

                    // The mesh position is saved before RenderMesh and written back afterward, so
                    // the parent mesh has the same position after this block as before it.
                    Parent.Mesh.Position = position;
                    lastCameraPosition = plugin.cameraPosition;
                }

                // Exponential average with weight 0.005 per frame. Example: an average of 0.4 and
                // a new value of 0.8 give 0.402, so sustained changes take hundreds of frames to
                // move it.
                averageValue = 0.995f * averageValue + 0.005f * value;

                // A value at 1.5 times the running average fills the bar. Example: with an average
                // of 0.4, a value of 0.6 gives 1.0, a value of 0.3 gives 0.5, and anything louder
                // than 0.6 is clamped to 1.
                float barValue = MathUtil.Clamp(value / (1.5f * averageValue), 0, 1);

                Vector2 position2d = Parent.RenderedPosition.Item1;
                // One path unit is a tenth of the rendered radius, slightly less: a rendered
                // radius of 105 gives eb = 10.
                float eb = Parent.RenderedRadius / 10.5f;
                float height = eb * barValue;
                // Angle in radians. barAngle is in units of π, so whole multiples of 2 in it make
                // no difference. Example: barIndex 4 with barAngle 2 gives (0.5 + 0.5 - 2)π = -π,
                // which points the same way as π.
                float rotate = (0.5f + 0.125f * barIndex - plugin.barAngle) * MathUtil.Pi;
                float width = eb;
                // A transformed geometry is made every frame, and the finally block disposes it
                // even if filling throws.
                TransformedGeometry geometry = new TransformedGeometry(plugin.Display.RenderTarget.Factory, this.geometry, Matrix3x2.Transformation(width, height, rotate, position2d.X, position2d.Y));
                try
                {
                    plugin.Display.RenderTarget.FillGeometry(geometry, plugin.barBrush);
                }
                finally
                {
                    geometry?.Dispose();
                }
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only the path geometry is released, and the flag makes any later call do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        geometry?.Dispose();
                        geometry = null;
                    }

                    disposedValue = true;
                }
            }
        }

        /// <summary>
        /// Its own type lets ShowFramingInformation find and stop earlier framing messages through
        /// FindAnimation before it shows a new one; the text gets a "Framing: " prefix.
        /// </summary>
        private class FramingInformationMessage : InformationMessage
        {
            public FramingInformationMessage(Display display, float y, string message)
                : base(display, y, $"Framing: {message}")
            {
            }
        }

        /// <summary>
        /// Upper frequency bound in Hz of each of the 16 bars. Each bar averages the FFT bins from
        /// the end of the previous bar up to the bin for its own frequency, so bar 0 covers bin 0
        /// up to the 110 Hz bin, and bar 1 covers from there up to the 220 Hz bin.
        /// </summary>
        private readonly int[] barFrequencies = new int[] { 110, 220, 330, 440, 550, 660, 880, 1100, 1320, 1540, 1760, 2200, 2640, 3080, 3960, 4840 };

        /// <summary>
        /// Must match the length of barFrequencies, because UpdateFrequencyIndexes indexes it with
        /// 0 to barCount - 1.
        /// </summary>
        private const int barCount = 16;

        private readonly OrreryGraphicsProvider orreryGraphicsProvider;
        private OrreryRenderSession renderSession;
        private Camera camera;
        private OrreryDrawBody mainStarDrawBody;
        private OrreryDrawBody primaryBody;
        private OrreryDrawBody cameraFocus;
        private DisplayText title;
        private DisplayText subtitle;
        private readonly DisplayText noData;
        /// <summary>
        /// Taken by FFT processing, drawing, framing changes and system rebuilds, so the body tree,
        /// buckets and bars are never changed halfway through a frame.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// False when the system has no orrery data or no root draw body, in which case the draw
        /// shows the noData text instead of the orrery.
        /// </summary>
        private bool isDataAvailable;
        /// <summary>
        /// Size handed to DrawCoverArt.
        /// </summary>
        private readonly float coverSize;
        /// <summary>
        /// Adaptive decibel window that maps bucket and bar levels to 0 to 1. It starts at -90 to 0
        /// dB and moves slowly toward each frame's clamped extremes.
        /// </summary>
        private float minDb = -90;
        private float maxDb;
        /// <summary>
        /// One normalized 0 to 1 level per bucket, sized to the largest child count of any body;
        /// these drive orbital speed, planet size, ring ripples and background star brightness.
        /// </summary>
        private float[] buckets;
        private readonly float[] bars;
        private OrreryBar[] orreryBars;
        private IOrreryDrawObject[] orreryVisualizations;
        private float lastBeatTarget;
        private float beatAverage;
        /// <summary>
        /// beatEndTicks stays non-zero after a beat until the draw has put the radii back once, and
        /// that draw then sets it to zero.
        /// </summary>
        private long beatStartTicks;
        private long beatEndTicks;
        /// <summary>
        /// For each draw body: its unboosted radius, a history of ring opacities with one slot per
        /// group of four ring objects, and the next write position in that history.
        /// </summary>
        private Dictionary<OrreryDrawBody, (float radius, float[] alpha, int an)> originalRadiuses = new Dictionary<OrreryDrawBody, (float radius, float[] alpha, int an)>();
        /// <summary>
        /// Ticks of the frame being drawn; GetCurrentTicks returns it, and framing transitions and
        /// the random system timer are measured from it.
        /// </summary>
        private long currentTicks;
        // Extra orbital speed added by bass drops / percussive hits; decays in Draw().
        private float _orbitSpeedBoost;
        /// <summary>
        /// Zero until the first frame, so the first frame computes no elapsed time.
        /// </summary>
        private long _previousFrameTicks;
        /// <summary>
        /// Reused every frame so the ordered draw list does not allocate.
        /// </summary>
        private readonly List<IOrreryDrawObject> drawOrder = new List<IOrreryDrawObject>();
        /// <summary>
        /// Screen rectangles of the twinkling background stars; the three arrays after this one are
        /// parallel to it, with one entry per star.
        /// </summary>
        private RectangleF[] backgroundStars;
        private float[] backgroundStarBrightnesses;
        private float[] backgroundStarBrightnessOffsets;
        /// <summary>
        /// The bucket each background star follows, chosen at random when the stars are laid out.
        /// </summary>
        private int[] backgroundStarBucketIndexes;
        /// <summary>
        /// FFT bin index where each bucket ends, set by PrepareBuckets.
        /// </summary>
        private int[] bucketIndexes;
        /// <summary>
        /// FFT bin index where each bar ends, worked out from barFrequencies.
        /// </summary>
        private readonly int[] barIndexes;
        /// <summary>
        /// Direction, in units of π, from the root body to the system's centre of mass on screen,
        /// in the range from just above 1 to 3; it turns the ring of bars.
        /// </summary>
        private float barAngle;
        private Brush barBrush;
        private Random random = new Random();
        /// <summary>
        /// Baseline of the primary body, used to undo the beat swell.
        /// </summary>
        private (float radius, float[] alpha, int an) primaryOriginalRadius;
        private readonly OrreryPluginOptions options = new OrreryPluginOptions();
        /// <summary>
        /// Width left for the title and subtitle once the buttons are placed.
        /// </summary>
        private readonly float availableTitleWidth;
        /// <summary>
        /// Y position of framing messages; it is moved below the title and subtitle once they are
        /// measured.
        /// </summary>
        private float framingMessageY = 60;
        /// <summary>
        /// Set when a new system is staged; the next draw runs InitializeOrrery, and bars skip
        /// drawing until it is done.
        /// </summary>
        private bool isSwitchingSystem;
        /// <summary>
        /// Staged by SetSystem and read and cleared by InitializeOrrery.
        /// </summary>
        private StarSystem newSystem;
        private OrrerySystem newOrrerySystem;
        /// <summary>
        /// Set only for live jumps and makes the framing animate; newBodyFound makes
        /// InitializeOrrery keep orbital angles by body name.
        /// </summary>
        private bool newSystemJumped;
        private bool newBodyFound;
        private float titleX;
        private float subtitleX;
        private readonly OrreryVisualizationOptions generalOptions;
        /// <summary>
        /// Background bitmap drawn behind everything when ShowBackground is on.
        /// </summary>
        private Bitmap skybox;
        private Bitmap backgroundStarBitmap;
        /// <summary>
        /// Chooses the per-type beat effects and is cleared once the beat's radius reset has run.
        /// </summary>
        private BeatDetectedEventArgs lastBeatEvent;
        /// <summary>
        /// Camera position relative to the camera focus body's mesh, not in world space; bars
        /// compare it to decide when to re-render their parent.
        /// </summary>
        private Vector3 cameraPosition;
        /// <summary>
        /// True while a system picked by the user or at random is shown; live position updates are
        /// ignored then.
        /// </summary>
        private bool isShowingCustomOrrery;
        /// <summary>
        /// Tick after which a random system is picked again; zero turns the timer off.
        /// </summary>
        private long nextRandomSystemTicks;

        // --- Rays overlay (polar spectrum) ---

        private const int RayCount = 256;
        /// <summary>
        /// Extra angular speed in radians per second that a beat can add to the ray rotation,
        /// scaled by its strength.
        /// </summary>
        private const float RayBeatBoostAmount = 2f;
        /// <summary>
        /// Rate at which the ray beat boost falls per second: a full boost of 2 is gone after 0.25
        /// seconds.
        /// </summary>
        private const float RayBeatDecay = 8.0f;
        /// <summary>
        /// Angular speed added at full overall amplitude.
        /// </summary>
        private const float RayAmplitudeBoost = 0.8f;
        /// <summary>
        /// Fraction of the smaller display side that the rays reach at least.
        /// </summary>
        private const float RayOuterRadiusFactor = 0.12f;

        /// <summary>
        /// Multiplies each byte value by 0.88, truncating: 255 becomes 224, 10 becomes 8 and 1
        /// becomes 0, so faded pixels reach black.
        /// </summary>
        private static readonly byte[] _fadeLookup = BuildFadeLookup(0.88f);

        /// <summary>
        /// CPU copy of the ray pixels, four bytes per pixel with rows of _raysStride bytes; rays
        /// accumulate in it and fade over the frames that follow.
        /// </summary>
        private byte[] _raysMemory;
        /// <summary>
        /// GPU bitmap that _raysMemory is uploaded to each frame before it is drawn.
        /// </summary>
        private Bitmap _raysBackBuffer;
        /// <summary>
        /// Guards the creation of the ray buffer and its rasterization.
        /// </summary>
        private readonly object _raysLock = new object();
        private bool _raysMemoryUpdated;

        private int _raysWidth;
        private int _raysHeight;
        private int _raysStride;
        /// <summary>
        /// Any render target format other than R8G8B8A8 is treated as blue-first when pixels are
        /// written.
        /// </summary>
        private bool _isBgra;
        /// <summary>
        /// Rotation of the whole ray fan in radians; it grows each frame by speed times direction
        /// times elapsed time.
        /// </summary>
        private float _rotationAngle;
        /// <summary>
        /// Smoothed peak of the 40 to 120 Hz bins; it widens the inner radius of the rays.
        /// </summary>
        private float _smoothedBassEnergy;
        /// <summary>
        /// Loudest bin of the frame as a ratio from 0 to 1; it adds rotation speed.
        /// </summary>
        private float _overallAmplitude;
        /// <summary>
        /// Pending extra angular speed from beats; DrawRayOverlay uses it and then lets it decay.
        /// </summary>
        private float _beatBoostRemaining;
        /// <summary>
        /// Smoothed spectral centroid from 0 to 1; it sets the base rotation speed and the rotation
        /// direction.
        /// </summary>
        private float _raysSmoothedCentroid = 0.5f;
        /// <summary>
        /// Moves smoothly between -1 and 1, so a change of direction slows the rays down and
        /// reverses them rather than flipping at once.
        /// </summary>
        private float _rotationDirection = 1f;
        /// <summary>
        /// Copy of the latest FFT frame, taken inside the callback and handed to the ray magnitude
        /// mapper.
        /// </summary>
        private float[] _raysFFTCache;
        /// <summary>
        /// Working buffers of RayCount entries filled by AdaptiveRayMagnitudeMapper.Populate; only
        /// the adaptive one is read when rays are drawn.
        /// </summary>
        private float[] _raysRawMagnitudes;
        private float[] _raysLocalMagnitudes;
        private float[] _raysAdaptiveMagnitudes;
        /// <summary>
        /// 32 frequency bucket bounds, RayCount / 8, filled by
        /// EqualizerFrequencyBuckets.PopulateIndexes and passed to the ray mapper.
        /// </summary>
        private readonly int[] _rayBucketMaxIndexes = new int[RayCount / 8];
        private int _halfFftLength;
        /// <summary>
        /// First and last FFT bins, both included, of the 40 to 120 Hz bass band.
        /// </summary>
        private int _bassIndex;
        private int _bassEndIndex;
        /// <summary>
        /// Decibel window for the rays, computed as 20·log10 of bin amplitude, which moves like the
        /// bucket window.
        /// </summary>
        private float _raysMinDb = -90f;
        private float _raysMaxDb;
        /// <summary>
        /// Ray colour; UpdateStarColor replaces this default with the primary star's colour.
        /// </summary>
        private SharpDX.Color4 _starBaseColor = new SharpDX.Color4(0.5f, 0.7f, 1f, 1f);
        /// <summary>
        /// Frame time in seconds, clamped to 0 to 0.1 so that a long pause does not make the rays
        /// jump.
        /// </summary>
        private float _rayDeltaTime;

        /// <summary>
        /// Sizes the cover art, lays out the buttons where the display is tall enough, loads the
        /// current system and subscribes to position updates. Displays 240 pixels tall or less get
        /// 50-pixel cover art and no buttons; taller ones get a fifth of the height, so 480 gives
        /// 96.
        /// </summary>
        public OrreryPlugin(AudioVisualizationScreen screen) : base(screen, false)
        {
            coverSize = Display.Height <= 240 ? 50 : Display.Height / 5f;

            generalOptions = screen.ScreenManager.Options.AudioVisualizationOptions.Orrery;
            orreryGraphicsProvider = new OrreryGraphicsProvider(Display);

            if (Display.Height <= 240)
            {
                availableTitleWidth = Display.Width - 5;
            }
            else
            {
                // Seven buttons on every larger display; "Tighter Framing" and "Next Framing" both
                // step the preset by +1.
                InteractiveButton[] buttons = new[] {
                    new InteractiveButton(Display, Fonts.FontAwesome.volume_down, "Volume Down", ButtonFontSize, screen.ScreenManager.VolumeDown),
                    new InteractiveButton(Display, Fonts.FontAwesome.volume_up, "Volume Up", ButtonFontSize, screen.ScreenManager.VolumeUp),
                    new InteractiveButton(Display, Fonts.FontAwesome.search_plus, "Tighter Framing", ButtonFontSize, () => CycleFramingPreset(1)),
                    new InteractiveButton(Display, Fonts.FontAwesome.search_minus, "Wider Framing", ButtonFontSize, () => CycleFramingPreset(-1)),
                    new InteractiveButton(Display, Fonts.FontAwesome.rotate_left, "Next Framing", ButtonFontSize, () => CycleFramingPreset(1)),
                    new InteractiveButton(Display, Fonts.FontAwesome.search, "Select Star System", ButtonFontSize, ShowSystemSelector),
                    new InteractiveButton(Display, Fonts.FontAwesome.random, "Select Random Star System", ButtonFontSize, SelectRandomSystem),

                };

                // Displays wider than 320 pixels also get previous track, next track and shuffle,
                // for ten buttons.
                if (Display.Width > 320)
                {
                    buttons = buttons.Concat(new[] {
                        new InteractiveButton(Display, Fonts.FontAwesome.fast_backward, "Previous Track", ButtonFontSize, OnPreviousTrack),
                            new InteractiveButton(Display, Fonts.FontAwesome.fast_forward, "Next Track", ButtonFontSize, OnNextTrack),
                            new InteractiveButton(Display, Fonts.FontAwesome.random, "Shuffle", ButtonFontSize, () =>
                            {
                                screen.ScreenManager.AudioProvider.Shuffle();
                                screen.ScreenManager.AudioProvider.Next();
                            }),
                    }).ToArray();
                }
                // Height of all buttons stacked with their margins.
                float buttonHeight = (ButtonSize + ButtonMargin) * buttons.Length;

                // If the stack fits below the header, the buttons form a column on the right edge;
                // otherwise they form a row in the header ending near the right edge.
                if (buttonHeight < Display.Height - screen.HeaderHeight - ButtonMargin)
                {
                    RectangleF buttonRectangle = new RectangleF(Display.Width - ButtonSize - ButtonMargin,
                                                                screen.HeaderHeight + 2 + ButtonSize + ButtonMargin, ButtonSize, ButtonSize);
                    // The title must end 5 pixels left of the button column.
                    availableTitleWidth = buttonRectangle.X - 5;

                    foreach (InteractiveButton button in buttons)
                    {
                        AddButton(button, buttonRectangle);
                        buttonRectangle.Y += ButtonSize + ButtonMargin;
                    }
                }
                else
                {
                    // The row starts far enough left to hold every button and its margin plus one
                    // more button width, 2 pixels from the right edge.
                    RectangleF buttonRectangle = new RectangleF(Display.Width - ((buttons.Length + 1) * ButtonSize) - (buttons.Length * ButtonMargin) - 2,
                                                                screen.HeaderHeight + 2,
                                                                ButtonSize, ButtonSize);
                    availableTitleWidth = buttonRectangle.X - 5;
                    foreach (InteractiveButton button in buttons)
                    {
                        AddButton(button, buttonRectangle);
                        buttonRectangle.X += ButtonSize + ButtonMargin;
                    }
                }
            }

            noData = Display.CreateText(EliteFont.Orbitron, FontSize.Medium, "no orrery data available", float.MaxValue, float.MaxValue, TextAlignment.Leading);

            bars = new float[barCount];
            barIndexes = new int[barCount];

            StatusManager statusManager = screen.ScreenManager.StatusManager;
            StarSystem starSystem = statusManager.CurrentSystem;

            // Only staged when both the system and its orrery data exist; otherwise the orrery
            // waits for a position update or a selection.
            OrrerySystem orrerySystem = statusManager.GetOrrerySystem(starSystem, true);

            if (starSystem != null && orrerySystem != null)
            {
                // This only stages the system; InitializeOrrery builds it on the first draw.
                UpdateSystem(starSystem, orrerySystem, false, false);
            }

            statusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
        }

        /// <summary>
        /// Maps every configured frequency to an FFT bin index again: the 32 ray bucket bounds, the
        /// 16 bar bounds and the 40 to 120 Hz bass band. It resets bar levels to zero, and when a
        /// body tree exists it rebuilds the orbit buckets too, since their bounds are also bin
        /// indexes.
        /// </summary>
        public override void UpdateFrequencyIndexes()
        {
            EqualizerFrequencyBuckets.PopulateIndexes(_rayBucketMaxIndexes, Screen.GetFrequencyIndex);

            for (int n = 0; n < barCount; n++)
            {
                bars[n] = 0;
                barIndexes[n] = Screen.GetFrequencyIndex(barFrequencies[n]);
            }

            _bassIndex = Screen.GetFrequencyIndex(40);
            _bassEndIndex = Screen.GetFrequencyIndex(120);

            // Buckets depend on the body tree's child counts, so they can only be rebuilt once a
            // root exists.
            if (mainStarDrawBody != null)
            {
                IReadOnlyList<OrreryDrawBody> bodies = GetBodies(mainStarDrawBody);
                PrepareBuckets(bodies);
            }
        }

        /// <summary>
        /// Replaces any existing bars with 16 new ones that all share one parent body.
        /// </summary>
        private void CreateOrreryBars(OrreryDrawBody parent)
        {
            DisposeOrreryBars();

            orreryBars = new OrreryBar[barCount];
            orreryVisualizations = new IOrreryDrawObject[barCount];

            for (int n = 0; n < barCount; n++)
            {
                orreryBars[n] = new OrreryBar(this, n, parent);
                orreryVisualizations[n] = orreryBars[n];
            }
        }

        /// <summary>
        /// Safe to call when no bars exist; both arrays end up null.
        /// </summary>
        private void DisposeOrreryBars()
        {
            if (orreryBars != null)
            {
                for (int n = 0; n < orreryBars.Length; n++)
                {
                    orreryBars[n]?.Dispose();
                }
            }

            orreryBars = null;
            orreryVisualizations = null;
        }

        /// <summary>
        /// Applies the configured orbit line colour, line length and ring density to the graphics
        /// provider.
        /// </summary>
        public override void Initialize()
        {
            OrreryRenderStyle renderStyle = GetRenderStyle();
            ConfigureGraphicsProvider(renderStyle);
        }

        private void ConfigureGraphicsProvider(OrreryRenderStyle style)
        {
            orreryGraphicsProvider.OrbitLineColor = style.OrbitLineColor;
            orreryGraphicsProvider.RingStepSize = style.RingStepSize;
            orreryGraphicsProvider.OrbitLineLength = style.OrbitLineLength;
        }

        private OrreryRenderStyle GetRenderStyle()
        {
            return OrreryRenderStyle.FromOptions(generalOptions.OrbitLineColor, generalOptions.OrbitLineLength,
                generalOptions.RingDensity);
        }

        /// <summary>
        /// Runs for each FFT frame, under `locker`. It reduces the frame into orbit buckets, adapts
        /// the dB window, updates orbit velocities and planet effects, smooths the 16 bars, ripples
        /// the main star's rings, and then works out all the ray inputs so that the draw thread
        /// only rasterizes them.
        /// </summary>
        protected override void OnFftValueUpdatedCore(float[] fftResults)
        {
            // Buckets exist only after a body tree has been prepared; before that, FFT frames are
            // ignored.
            if (buckets == null)
            {
                return;
            }

            lock (locker)
            {
                // n is not reset between buckets, so each bucket takes the bins from where the
                // previous one stopped up to its own end index.
                int n = 0;
                int count = 0;
                float sum = 0;
                float average = 0;

                float mnDb = float.MaxValue;
                float mxDb = float.MinValue;

                float value;

                for (int b = 0; b < buckets.Length; b++)
                {
                    sum = 0;
                    count = 0;

                    while (n < bucketIndexes[b])
                    {
                        sum += fftResults[n];
                        n++;
                        count++;
                    }

                    // Squaring the mean magnitude and taking 10·log10 is the same as 20·log10 of
                    // the amplitude. Example: a mean of 0.01 gives -40 dB, which in a -90 to 0
                    // window normalizes to (−40 + 90) / 90 ≈ 0.556.
                    value = sum / count;

                    value *= value;

                    float decibels = (float)(10 * Math.Log10(value));

                    if (decibels < mnDb)
                    {
                        mnDb = decibels;
                    }

                    if (decibels > mxDb)
                    {
                        mxDb = decibels;
                    }

                    buckets[b] = MathUtil.Clamp((decibels - minDb) / (maxDb - minDb), 0, 1);
                    average += buckets[b];
                }

                // The window moves 0.1% of the way per frame toward this frame's quietest level
                // clamped to -100 to -70 dB and its loudest level clamped to -12 to 0 dB. Example:
                // minDb -90 with a frame minimum of -120 moves toward -100, ending at -90.01.
                minDb += 0.001f * (MathUtil.Clamp(mnDb, -100, -70) - minDb);
                maxDb += 0.001f * (MathUtil.Clamp(mxDb, -12, 0) - maxDb);

                // Velocities, sizes and ring ripples are updated here from the fresh buckets,
                // while still inside the lock.
                UpdateVelocityOfChildren(mainStarDrawBody);

                average /= buckets.Length;

                // The bars walk the same FFT frame from bin 0 again, with their own bounds.
                n = 0;

                for (int b = 0; b < bars.Length; b++)
                {
                    sum = 0;
                    count = 0;

                    while (n < barIndexes[b])
                    {
                        sum += fftResults[n];
                        n++;
                        count++;
                    }

                    value = sum / count;

                    value *= value;

                    float decibels = (float)(10 * Math.Log10(value));

                    float normalized = MathUtil.Clamp((decibels - minDb) / (maxDb - minDb), 0, 1);
                    float diff = normalized - bars[b];

                    // Fast rise and slow fall: half the gap when rising, a tenth when falling.
                    // Example: a bar at 0.2 goes to 0.5 toward a level of 0.8, and to 0.18 toward
                    // a level of 0.
                    bars[b] = bars[b] + ((Math.Sign(diff) > 0 ? 0.5f : 0.1f) * diff);
                }

                // The main star's rings ripple with the mean of all buckets, and only while ring
                // ripple is enabled and the star has rings and a recorded baseline.
                if (mainStarDrawBody != null && mainStarDrawBody.RingDrawObjects.Any() && generalOptions.RingsRippleEffect && originalRadiuses.TryGetValue(mainStarDrawBody, out (float radius, float[] alpha, int an) original))
                {
                    float targetAverage = average;
                    
                    // Enhance rings during beats
                    if (BeatDetection.IsBeatActive && lastBeatEvent != null)
                    {
                        // The boost is 30% of the beat's intensity, scaled up for bass drops,
                        // kicks and snares.
                        float beatIntensity = BeatDetection.GetBeatIntensity();
                        float beatBoost = beatIntensity * 0.3f; // Extra boost during beats
                        
                        // Different enhancements based on beat type
                        switch (lastBeatEvent.BeatType)
                        {
                            case BeatType.BassDrop:
                                beatBoost *= 1.5f; // Stronger effect for bass drops
                                break;
                            case BeatType.KickDrum:
                                beatBoost *= 1.2f;
                                break;
                            case BeatType.SnareDrum:
                                beatBoost *= 1.1f;
                                break;
                        }
                        
                        // Capped at 1. Example: intensity 0.5 gives 0.15, times 1.5 for a bass
                        // drop gives 0.225, and on an average of 0.9 the result is capped at 1.
                        targetAverage = Math.Min(1.0f, average + beatBoost);
                    }
                    
                    // The returned tuple holds the moved history position, so it must be stored
                    // back for the ripple to move outward.
                    originalRadiuses[mainStarDrawBody] = UpdateRingRipple(mainStarDrawBody, targetAverage, original.radius, original.alpha, original.an);
                }

                // Compute rays overlay data eagerly here, inside the FFT callback,
                // to avoid any frame lag relative to the audio being rendered.
                _halfFftLength = Screen.ScreenManager.FastFourierCollector.FftLength / 2;

                // Cache a copy of the FFT data for the render thread.
                if (_raysFFTCache == null || _raysFFTCache.Length != fftResults.Length)
                {
                    // The cache is reallocated only when the FFT length changes.
                    _raysFFTCache = new float[fftResults.Length];
                }
                Array.Copy(fftResults, _raysFFTCache, fftResults.Length);

                // Track bass energy.
                float bassSum = 0f;
                // Both the peak and the mean of the bass band are collected; the loop stops at the
                // end of the array if the bass indexes run past it.
                float bassMax = 0f;
                int bassCount = 0;
                for (int i = _bassIndex; i <= _bassEndIndex && i < fftResults.Length; i++)
                {
                    bassSum += fftResults[i];
                    bassMax = Math.Max(bassMax, fftResults[i]);
                    bassCount++;
                }
                // Smooths the bass peak with 80% of the old value and 20% of the new.
                _smoothedBassEnergy = 0.8f * _smoothedBassEnergy + 0.2f * bassMax;

                // Track overall amplitude for rotation speed.
                float overallMax = 0f;
                for (int i = 0; i < fftResults.Length; i++)
                {
                    if (fftResults[i] > overallMax) overallMax = fftResults[i];
                }
                _overallAmplitude = MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(overallMax), 0, 1);

                // Detect beat for direction reversal.
                if (bassCount > 0)
                {
                    // A mean bass ratio above 0.6 raises the pending ray boost to at least twice
                    // that ratio. Example: a ratio of 0.8 gives a boost of 1.6 unless a larger one
                    // is already pending.
                    float bassRatio = MathUtil.Clamp(AudioVisualizationScreen.CalcRatio(bassSum / bassCount), 0, 1);
                    if (bassRatio > 0.6f)
                    {
                        _beatBoostRemaining = Math.Max(_beatBoostRemaining, RayBeatBoostAmount * bassRatio);
                    }
                }

                // Update dynamic dB range from visible FFT bins.
                float rayMinDb = float.MaxValue;
                float rayMaxDb = float.MinValue;
                // Only bins below half the FFT length are scanned; bins at zero or below are
                // skipped, since their logarithm is not finite.
                int rayBinsToScan = Math.Min(_halfFftLength, fftResults.Length);
                for (int i = 0; i < rayBinsToScan; i++)
                {
                    if (fftResults[i] <= 0) continue;
                    float db = (float)(20 * Math.Log10(fftResults[i]));
                    if (db < rayMinDb) rayMinDb = db;
                    if (db > rayMaxDb) rayMaxDb = db;
                }

                // If no bin was positive, the ray window stays as it was.
                if (rayMinDb < float.MaxValue)
                {
                    _raysMinDb += 0.001f * (MathUtil.Clamp(rayMinDb, -100, -70) - _raysMinDb);
                    _raysMaxDb += 0.001f * (MathUtil.Clamp(rayMaxDb, -12, 0) - _raysMaxDb);
                }

                // Compute spectral centroid for color mapping (0 = bass-heavy, 1 = treble-heavy).
                float centroidNumerator = 0f;
                float centroidDenominator = 0f;
                int centroidBins = Math.Min(_halfFftLength, fftResults.Length);
                for (int i = 0; i < centroidBins; i++)
                {
                    float magnitude = fftResults[i];
                    centroidNumerator += i * magnitude;
                    centroidDenominator += magnitude;
                }
                // Bin-weighted mean index divided by half the FFT length. Example: with a half
                // length of 512 and all energy in bin 256 it is 0.5; near silence also falls back
                // to 0.5.
                float rawCentroid = centroidDenominator > 0.001f ? centroidNumerator / (centroidDenominator * _halfFftLength) : 0.5f;
                // Moves 4% of the way per frame, so the rotation speed and direction change
                // gradually.
                _raysSmoothedCentroid += (MathUtil.Clamp(rawCentroid, 0f, 1f) - _raysSmoothedCentroid) * 0.04f;

                // The magnitude buffers must exist before Populate writes into them.
                EnsureRayMagnitudeBuffers();
                AdaptiveRayMagnitudeMapper.Populate(
                    _raysFFTCache,
                    _halfFftLength,
                    _raysMinDb,
                    _raysMaxDb,
                    _overallAmplitude,
                    _rayBucketMaxIndexes,
                    _raysRawMagnitudes,
                    _raysLocalMagnitudes,
                    _raysAdaptiveMagnitudes);
            }
        }

        /// <summary>
        /// Records the beat for the radius effects, sets the orbit speed boost and raises the
        /// pending ray boost.
        /// </summary>
        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            beatStartTicks = e.Timestamp;
            // Beat window end, 0.2 seconds after the beat's timestamp.
            beatEndTicks = e.Timestamp + TimeSpan.FromSeconds(0.2).ToAppTicks();
            lastBeatTarget = e.OverallStrength;
            beatAverage = e.OverallStrength;
            lastBeatEvent = e;

            // Bass drops and percussive hits should kick up the orbital motion for a
            // few seconds, giving the orrery a more musical feel. Decays in Draw().
            _orbitSpeedBoost = e.BeatType == BeatType.BassDrop ? 0.4f : 0.2f;

            // Rays overlay gets an extra amplitude boost on bass beats, scaled by intensity.
            float intensity = e.Intensity;
            // Example: intensity 0.5 gives 1.0, or 1.5 for a bass drop; Math.Max keeps a larger
            // boost that is still pending.
            float beatBoost = RayBeatBoostAmount * intensity * (e.BeatType == BeatType.BassDrop ? 1.5f : 1f);
            _beatBoostRemaining = Math.Max(_beatBoostRemaining, beatBoost);
        }

        /// <summary>
        /// Hands the base class the ticks of the frame being drawn rather than reading a clock.
        /// </summary>
        protected override long GetCurrentTicks()
        {
            return currentTicks;
        }

        /// <summary>
        /// Draws one frame. Under `locker` it updates frame timing, applies any staged system,
        /// draws the skybox, background stars and cover art, runs the beat radius effects, and then
        /// either advances and draws the orrery, bars, rays and titles or centres the no-data text.
        /// After releasing the lock it fires the random system timer when that is due.
        /// </summary>
        public override void DrawWithCoverArt(Vector2 vector, long ticks)
        {
            lock (locker)
            {
                currentTicks = ticks;

                if (_previousFrameTicks > 0)
                {
                    // Example: a 16 ms frame takes 0.048 off the orbit boost; the ray delta is
                    // capped at 0.1 seconds.
                    float elapsedSeconds = (float)(ticks - _previousFrameTicks) / OrreryDrawBody.TicksPerSecond;
                    _orbitSpeedBoost = Math.Max(0f, _orbitSpeedBoost - elapsedSeconds * 3f);
                    _rayDeltaTime = MathUtil.Clamp(elapsedSeconds, 0f, 0.1f);
                }

                _previousFrameTicks = ticks;

                if (isSwitchingSystem)
                {
                    // A staged system is built here, on the draw call and inside the lock, rather
                    // than on the thread that staged it.
                    InitializeOrrery();
                }

                if (skybox != null && generalOptions.ShowBackground)
                {
                    Display.DrawBitmap(skybox, 1, BitmapInterpolationMode.Linear);
                }

                // The star bitmap is loaded on first use; if loading returns null, no background
                // stars are drawn.
                Bitmap backgroundStar = backgroundStarBitmap ?? (backgroundStarBitmap = Display.LoadBitmap("EliteG19s.Images.star.png", false));

                for (int n = 0; backgroundStar != null && n < (backgroundStars?.Length ?? 0); n++)
                {
                    float bucket = buckets[backgroundStarBucketIndexes[n]];
                    // Each star follows one random bucket plus its own offset. A brightness of
                    // zero is taken as unset and jumps straight to the target; otherwise it moves
                    // 40% of the way. Example: 0.2 toward 0.7 becomes 0.4.
                    float value = MathUtil.Clamp(backgroundStarBrightnessOffsets[n] + bucket, 0, 1f);
                    float brightness = backgroundStarBrightnesses[n];

                    if (brightness == 0)
                    {
                        brightness = value;
                    }
                    else
                    {
                        brightness += (value - brightness) * 0.4f;
                    }

                    backgroundStarBrightnesses[n] = brightness;

                    // Stars at or below this brightness are skipped.
                    if (brightness > 0.001f)
                    {
                        Display.DrawBitmap(backgroundStar, backgroundStars[n], brightness, BitmapInterpolationMode.Linear);
                    }
                }

                DrawCoverArt(vector + new Vector2(20, 20), coverSize, 0.4f);

                if (BeatDetection.IsBeatActive)
                {
                    // Visual effect applied directly during beats for immediate response
                    float beatProgress = BeatDetection.GetBeatProgress();
                    
                    // Exaggerate planet scaling during beats
                    if (generalOptions.PlanetSizeEffect && lastBeatEvent != null && primaryBody != null)
                    {
                        float beatIntensity = BeatDetection.GetBeatIntensity();
                        float effectScale = beatIntensity;
                        
                        // Enhance the effect for louder beats
                        float scalingMultiplier = 1.0f;
                        
                        // Enhanced scaling based on beat type
                        switch (lastBeatEvent.BeatType)
                        {
                            // Each beat type turns intensity into an effect scale capped at 1 and
                            // a size multiplier. Example: a kick at intensity 0.3 gives a scale of
                            // 0.75 and a multiplier of 1.6; a bass drop at 0.5 reaches the cap,
                            // giving 2.2 plus a small sine wobble.
                            case BeatType.KickDrum:
                                effectScale = Math.Min(beatIntensity * 2.5f, 1.0f);
                                scalingMultiplier = 1.0f + (effectScale * 0.8f); // Swell up to 80% bigger
                                break;
                            case BeatType.BassDrop:
                                effectScale = Math.Min(beatIntensity * 3.0f, 1.0f);
                                scalingMultiplier = 1.0f + (effectScale * 1.2f); // Dramatic swell
                                // Add a dramatic "pop" effect for bass drops
                                float bassPopEffect = (float)Math.Sin(beatProgress * Math.PI * 6) * 0.1f;
                                scalingMultiplier += bassPopEffect * effectScale;
                                break;
                            case BeatType.SnareDrum:
                                effectScale = Math.Min(beatIntensity * 2.0f, 1.0f);
                                scalingMultiplier = 1.0f + (effectScale * 0.6f); // Moderate swell
                                break;
                            case BeatType.Mixed:
                                effectScale = Math.Min(beatIntensity * 1.8f, 1.0f);
                                scalingMultiplier = 1.0f + (effectScale * 0.7f);
                                // Add a subtle wave effect for mixed beats
                                float mixedWave = (float)Math.Sin(beatProgress * Math.PI * 4) * 0.05f;
                                scalingMultiplier += mixedWave * effectScale;
                                break;
                        }
                        
                        // The size the primary body swells to for this beat.
                        float targetRadius = scalingMultiplier * primaryOriginalRadius.radius;
                        
                        // Enhanced easing with different characteristics based on beat type
                        float easedProgress;
                        // The argument pairs (0, 1) and (1, -1) make each curve rise from 0 to 1
                        // early in the beat and fall back afterward. The rise takes the first 30%
                        // of the beat for kicks, 20% for bass drops and 10% for snares; mixed and
                        // other beats use a single in-out curve.
                        switch (lastBeatEvent.BeatType)
                        {
                            case BeatType.KickDrum:
                                // Quick, punchy ease out
                                easedProgress = beatProgress < 0.3f ? 
                                    EasingFunctions.EaseOutQuart(beatProgress / 0.3f, 0, 1, 1) :
                                    EasingFunctions.EaseInQuad((beatProgress - 0.3f) / 0.7f, 1, -1, 1);
                                break;
                            case BeatType.BassDrop:
                                // Slower, more dramatic ease
                                easedProgress = beatProgress < 0.2f ? 
                                    EasingFunctions.EaseOutBack(beatProgress / 0.2f, 0, 1, 1) :
                                    EasingFunctions.EaseOutBounce((beatProgress - 0.2f) / 0.8f, 1, -1, 1);
                                break;
                            case BeatType.SnareDrum:
                                // Snappy ease in-out
                                easedProgress = beatProgress < 0.1f ?
                                    EasingFunctions.EaseOutExpo(beatProgress / 0.1f, 0, 1, 1) :
                                    EasingFunctions.EaseInCubic((beatProgress - 0.1f) / 0.9f, 1, -1, 1);
                                break;
                            case BeatType.Mixed:
                            default:
                                easedProgress = EasingFunctions.EaseInOutQuad(beatProgress, 0, 1, 1);
                                break;
                        }
                        
                        // Ensure minimum radius and smooth transition
                        float newRadius = EasingFunctions.EaseInQuad(easedProgress, targetRadius, primaryOriginalRadius.radius - targetRadius, 1);
                        newRadius = Math.Max(primaryOriginalRadius.radius, newRadius); // Don't shrink below original
                        
                        // UpdateRadius is called with the new radius right after it is assigned.
                        primaryBody.Radius = newRadius;
                        primaryBody.UpdateRadius(primaryBody.Radius);

                        // Add orbital "bounce" effect to nearby planets during strong bass beats
                        if (effectScale > 0.5f)
                        {
                            // Only strong beats, with an effect scale above 0.5, swell the first
                            // three children, by up to 30% of their baseline. Example: scale 1
                            // with eased progress 0.5 gives 1.15 times.
                            foreach (OrreryDrawBody child in primaryBody.Children.Take(3)) // Only affect first few planets
                            {
                                if (originalRadiuses.TryGetValue(child, out (float radius, float[] alpha, int an) childOriginal))
                                {
                                    float bounceEffect = 1.0f + (effectScale * 0.3f * easedProgress);
                                    float newChildRadius = Math.Max(childOriginal.radius, bounceEffect * childOriginal.radius);
                                    child.Radius = newChildRadius;
                                    child.UpdateRadius(child.Radius);
                                }
                            }
                        }
                    }
                }
                else if (beatEndTicks > 0 && primaryBody != null)
                {
                    // Reset to original radius when beat is not active
                    primaryBody.Radius = primaryOriginalRadius.radius;
                    primaryBody.UpdateRadius(primaryBody.Radius);

                    // Reset child planets to their original radii
                    foreach (OrreryDrawBody child in primaryBody.Children.Take(3))
                    {
                        if (originalRadiuses.TryGetValue(child, out (float radius, float[] alpha, int an) childOriginal))
                        {
                            child.Radius = childOriginal.radius;
                            child.UpdateRadius(child.Radius);
                        }
                    }
                    
                    beatEndTicks = 0;
                    lastBeatEvent = null;
                }

                if (isDataAvailable)
                {
                    // The session is copied to a local once, and the previous references are
                    // snapshotted before UpdateAnimated, which may replace the draw bodies they
                    // point to.
                    OrreryRenderSession session = renderSession;
                    long previousGeneration = session?.BodyGeneration ?? -1;
                    OrreryBody previousPrimaryBody = primaryBody?.Body;
                    OrreryBody previousCameraFocusBody = cameraFocus?.Body;
                    OrreryBody previousBarsBody = orreryBars?.Length > 0 ? orreryBars[0]?.Parent?.Body : null;
                    OrreryDrawBody previousBarsDrawBody = orreryBars?.Length > 0 ? orreryBars[0]?.Parent : null;
                    Camera previousCamera = camera;
                    // World camera position before the update, used to keep the view steady if the
                    // camera object is replaced.
                    Vector3 previousWorldCameraPosition = GetWorldCameraPosition();
                    // Ripple state is keyed by model body, so replacement draw bodies of the same
                    // body can keep it.
                    Dictionary<OrreryBody, (float radius, float[] alpha, int an)> previousRadiusStates =
                        CaptureOriginalRadiusStates();

                    // The graph snapshot is advanced only on the instance's current session while rendering.
                    session?.UpdateAnimated(ticks);
                    // A new body generation means the draw hierarchy was replaced, so plugin
                    // references are bound again before anything samples it.
                    if (session != null && session.BodyGeneration != previousGeneration)
                    {
                        // Refresh plugin caches only after the session has replaced its published simulation constants.
                        RebindAfterModelUpdate(
                            session,
                            previousPrimaryBody,
                            previousCameraFocusBody,
                            previousBarsBody,
                            previousBarsDrawBody,
                            previousCamera,
                            previousWorldCameraPosition,
                            previousRadiusStates);
                    }

                    // Every body copies its complete graph snapshot once from the committed model positions.
                    session?.SampleCurrentFrame(ticks);

                    // Evaluate adaptive framing from committed model bounds before any input change is sampled.
                    if (session != null &&
                        session.TryEvaluateAdaptiveFraming(
                            ticks,
                            out OrreryAdaptiveFramingDecision _,
                            out OrreryCameraPose adaptiveFramingTarget))
                    {
                        // Starts the transition toward the adaptive framing target over 50,000,000
                        // ticks, then samples again so this frame already shows the transition's
                        // start.
                        session.BeginAdaptiveFramingTransition(
                            adaptiveFramingTarget,
                            ticks,
                            50000000L);
                        session.SampleCurrentFrame(ticks);
                    }

                    if (session != null)
                    {
                        // Zero-duration and active transitions are both cached in the session.
                        if (session.CameraPose.IsFinite)
                        {
                            camera = session.Camera;
                            // Stores the camera relative to the focus body, the same form
                            // SynchronizeCameraPositionFromSession and the bars use.
                            cameraPosition = session.CameraPose.Position - (cameraFocus?.Mesh?.Position ?? Vector3.Zero);
                            camera.SetPose(session.CameraPose.Position, session.CameraPose.Target, camera.Rotation);
                        }
                    }

                    // Render the root's published transform before resolving an anchor from it.
                    mainStarDrawBody.Render(camera);

                    // Rebuilt every frame from the root's camera-ordered draw objects.
                    drawOrder.Clear();

                    foreach (IOrreryDrawObject o in mainStarDrawBody.GetOrderedDrawObjects(camera))
                    {
                        drawOrder.Add(o);
                    }

                    // The centre of mass is projected in the root's plane, with its height set to
                    // the root's, so the bar ring points across the orbital plane.
                    Vector3 com = mainStarDrawBody.CalculateCenterOfMass();
                    com.Y = mainStarDrawBody.Position.Y;

                    Vector2 com2d = camera.Render(com);
                    com2d -= mainStarDrawBody.RenderedPosition.Item1;

                    // The screen Y is negated because screen Y grows downward. The remainder binds
                    // before the addition, so the result is 2 plus atan2/π. Example: a centre of
                    // mass straight to the right gives 2, and one straight above gives 2.5.
                    barAngle = (float)(2 + Math.Atan2(-com2d.Y, com2d.X) / Math.PI % 2);

                    if (drawOrder.Count > 0)
                    {
                        for (int n = 0; n < drawOrder.Count; n++)
                        {
                            // The rays are painted just before the root body, so the root and
                            // everything after it in the order covers them, and earlier objects
                            // stay underneath.
                            if (drawOrder[n] == mainStarDrawBody)
                            {
                                DrawRayOverlay();
                            }

                            drawOrder[n].Draw(camera, ticks);
                        }
                    }

                    Brush textBrush = Display.GetBrush(EliteBrush.Orange);
                    title?.Draw(new Vector2(titleX, vector.Y), textBrush);
                    // The subtitle sits 1.25 title heights below the title.
                    subtitle?.Draw(new Vector2(subtitleX, vector.Y + 1.25f * title.Metrics.Height), textBrush);

                    // Update the current draw only when its simulation snapshot is this instance's newest published snapshot.
                    if (session != null)
                    {
                        // Only after the whole frame is drawn is the session told that its newest
                        // published frame is in use.
                        session.AcceptPublishedFrame();
                    }
                }
                else
                {
                    // Centres the no-data text on the display.
                    vector = new Vector2((Display.Width - noData.Metrics.Width) / 2, (Display.Height - noData.Metrics.Height) / 2);

                    Brush textBrush = Display.GetBrush(EliteBrush.Orange);

                    noData.Draw(vector, textBrush);
                }
            }

            // Checked outside the lock because SelectRandomSystem starts its own background task.
            if (isShowingCustomOrrery && nextRandomSystemTicks > 0 && currentTicks > nextRandomSystemTicks)
            {
                SelectRandomSystem();
            }
        }

        public override object GetOptions() => options;

        /// <summary>
        /// Releases the native resources and drops the references. originalRadiuses is set to null,
        /// and the code that uses it later checks for that.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                title?.Dispose();
                title = null;
                renderSession?.Dispose();
                renderSession = null;
                mainStarDrawBody = null;
                camera = null;
                DisposeOrreryBars();
                skybox?.Dispose();
                originalRadiuses = null;
                subtitle?.Dispose();
                subtitle = null;
                noData?.Dispose();
                barBrush?.Dispose();
                barBrush = null;

                _raysBackBuffer?.Dispose();
                _raysBackBuffer = null;
                _raysMemory = null;
                _raysFFTCache = null;
                _raysRawMagnitudes = null;
                _raysLocalMagnitudes = null;
                _raysAdaptiveMagnitudes = null;

                backgroundStarBitmap = null;

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Ctrl+wheel away from the user (positive delta) steps to a tighter preset, and toward the
        /// user steps to a wider one; other wheel input is left to the caller.
        /// </summary>
        public override bool HandleMouseWheel(int delta, int x, int y, Keys modifiers)
        {
            if (modifiers.HasFlag(Keys.Control))
            {
                CycleFramingPreset(delta > 0 ? 1 : -1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// On each activation, creates the ray buffers if they are missing or disposed, refreshes
        /// the ray colour and applies a framing preset passed in the plugin options. The options
        /// are cleared once read, so they apply once; the preset is then applied without animation.
        /// </summary>
        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);

            lock (_raysLock)
            {
                if (_raysBackBuffer == null || _raysBackBuffer.IsDisposed)
                {
                    // Sized to the display; for example 320×240 gives a stride of 1280 and a
                    // buffer of 307,200 bytes.
                    _raysWidth = Display.Width;
                    _raysHeight = Display.Height;
                    _raysStride = _raysWidth * 4;
                    _isBgra = Display.RenderTarget.PixelFormat.Format != Format.R8G8B8A8_UNorm;
                    _raysMemory = new byte[_raysStride * _raysHeight];

                    _raysBackBuffer = new Bitmap(Display.RenderTarget,
                        new Size2(_raysWidth, _raysHeight),
                        new BitmapProperties(Display.RenderTarget.PixelFormat));
                }
            }

            UpdateStarColor();

            if (options.PluginOptions != null)
            {
                // Reads the JSON property named FramingPreset, which may be absent.
                int? framingPreset = options.PluginOptions.Value<int?>(nameof(OrreryPlugin.options.FramingPreset));

                if (framingPreset != null)
                {
                    this.options.FramingPreset = OrreryScreen.ResolveFramingPreset((OrreryFramingPreset)framingPreset);
                }

                options.PluginOptions = null;
            }

            ApplyFramingPreset(this.options.FramingPreset, false, currentTicks);
        }

        /// <summary>
        /// Half a second, in app ticks.
        /// </summary>
        private static long FramingTransitionDurationTicks => TimeSpan.FromSeconds(0.5).ToAppTicks();

        private void CycleFramingPreset(int direction)
        {
            // OrreryScreen works out the next or previous preset; the change animates from the
            // current frame.
            ApplyFramingPreset(OrreryScreen.CycleFramingPreset(options.FramingPreset, direction), true, currentTicks);
        }

        /// <summary>
        /// Resolves and stores the preset and shows its label even when no orrery is loaded. With a
        /// live session it either animates a full-system framing transition or sets the framing at
        /// once, then takes the session's camera and refreshes the focus-relative camera offset.
        /// </summary>
        private void ApplyFramingPreset(OrreryFramingPreset framingPreset, bool animate, long startTicks)
        {
            // Configure settings require one resolved preset because the plugin has no legacy framing mode.
            framingPreset = OrreryScreen.ResolveFramingPreset(framingPreset);

            lock (locker)
            {
                options.FramingPreset = framingPreset;
                ShowFramingInformation(framingPreset);

                // Without a live session and root, only the stored preset changes;
                // InitializeOrrery applies it later.
                if (renderSession == null || renderSession.IsDisposed || mainStarDrawBody == null)
                {
                    return;
                }

                if (animate)
                {
                    renderSession.BeginFramingTransition(
                        framingPreset,
                        OrreryFramingMode.FullSystem,
                        null,
                        null,
                        null,
                        startTicks,
                        FramingTransitionDurationTicks);
                }
                else
                {
                    // Reset to treat synchronize session framing setup without animation.
                    renderSession.SetFraming(OrreryFramingMode.FullSystem, null, null, null, framingPreset);
                }

                // The session may hand out a different camera object after framing changes, so the
                // reference is taken again.
                camera = renderSession.Camera;
                SynchronizeCameraPositionFromSession();
            }
        }

        /// <summary>
        /// Stops any framing message still showing, then shows the new one only if this plugin is
        /// the screen's active plugin; presets other than Optimal and FullSystem are labelled
        /// "default".
        /// </summary>
        private void ShowFramingInformation(OrreryFramingPreset framingPreset)
        {
            FramingInformationMessage[] activeMessages = Screen.FindAnimation<FramingInformationMessage>().ToArray();

            foreach (FramingInformationMessage message in activeMessages)
            {
                message.StopRunning();
            }

            if (Screen.Plugin == this)
            {
                Screen.AddAnimation(new FramingInformationMessage(Display,
                                                                  framingMessageY,
                                                                  framingPreset switch
                                                                  {
                                                                      OrreryFramingPreset.Optimal => "optimal",
                                                                      OrreryFramingPreset.FullSystem => "full system",
                                                                      _ => "default",
                                                                  }));
            }
        }

        /// <summary>
        /// Recomputes the focus-relative camera offset from the session's pose; a missing or
        /// disposed session, or a pose that is not finite, leaves it unchanged.
        /// </summary>
        private void SynchronizeCameraPositionFromSession()
        {
            if (renderSession == null ||
                renderSession.IsDisposed ||
                !renderSession.CameraPose.IsFinite)
            {
                return;
            }

            // Preserve the plugin's focus-relative camera activation inputs after session framing updates.
            cameraPosition = renderSession.CameraPose.Position - (cameraFocus?.Mesh?.Position ?? Vector3.Zero);
        }

        /// <summary>
        /// Uses the session's pose when it is finite; otherwise it rebuilds the world position from
        /// the stored offset plus the focus body's position.
        /// </summary>
        private Vector3 GetWorldCameraPosition()
        {
            // Reconstruct world position from session and plugin copies when one pose is not finite.
            if (renderSession == null ||
                renderSession.IsDisposed ||
                !renderSession.CameraPose.IsFinite)
            {
                return cameraPosition + (cameraFocus?.Mesh?.Position ?? Vector3.Zero);
            }

            return renderSession.CameraPose.Position;
        }

        /// <summary>
        /// Looks up a system on a background task and stages it as a custom orrery. The next-pick
        /// deadline is pushed ten minutes ahead before the lookup, so the draw timer does not start
        /// another while this one runs. A failure is logged and retried after 30 seconds.
        /// </summary>
        private void SelectRandomSystem()
        {
            Task.Run(async () =>
            {
                nextRandomSystemTicks = currentTicks + TimeSpan.FromMinutes(10).ToAppTicks();

                string systemName = string.Empty;

                try
                {
                    StarSystem starSystem = await Display.ScreenManager.StatusManager.RetrieveSystem(systemName: systemName);

                    if (starSystem != null)
                    {
                        OrrerySystem orrerySystem = Display.ScreenManager.StatusManager.GetOrrerySystem(starSystem, true);

                        UpdateSystem(starSystem, orrerySystem, false, false);
                        isShowingCustomOrrery = true;

                        nextRandomSystemTicks = currentTicks + TimeSpan.FromMinutes(10).ToAppTicks();
                    }
                }
                catch
                {
                    Trace.TraceWarning("Failed to retrieve information from EDSM for " + (systemName ?? "unknown"));
                    nextRandomSystemTicks = currentTicks + TimeSpan.FromSeconds(30).ToAppTicks();

                }
            });
        }

        /// <summary>
        /// Zeroing the timer stops the random rotation, since the draw only fires it when the
        /// deadline is above zero.
        /// </summary>
        private void ShowSystemSelector()
        {
            nextRandomSystemTicks = 0;

            OrreryScreen.ShowSystemSelectionMenu(Display, ShowSystem);
        }

        /// <summary>
        /// Looks up the chosen system on a background task; when found it is staged as a custom
        /// orrery. With no name, no result or a failure, it clears the custom flag and stages the
        /// current system again; a failure also shows a message first.
        /// </summary>
        private void ShowSystem(string systemName)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (systemName != null)
                    {
                        StarSystem starSystem = await Display.ScreenManager.StatusManager.RetrieveSystem(systemName: systemName);

                        if (starSystem != null)
                        {
                            OrrerySystem orrerySystem = Display.ScreenManager.StatusManager.GetOrrerySystem(starSystem, true);

                            UpdateSystem(starSystem, orrerySystem, false, false);
                            isShowingCustomOrrery = true;

                            return;
                        }
                    }
                }
                catch
                {
                    Display.ScreenManager.ShowMessage("Failed to retrieve information from EDSM for " + (systemName ?? "unknown"));
                }


                if (!string.IsNullOrEmpty(systemName))
                {
                    Trace.TraceInformation("Could not show system " + systemName + " - not found");
                }

                isShowingCustomOrrery = false;

                UpdateSystem(Screen.ScreenManager.StatusManager.CurrentSystem,
                             Screen.ScreenManager.StatusManager.GetOrrerySystem(Screen.ScreenManager.StatusManager.CurrentSystem, true), false, false);
            });
        }

        private void OnPreviousTrack()
        {
            Screen.ScreenManager.AudioProvider.Previous();
        }

        private void OnNextTrack()
        {
            Screen.ScreenManager.AudioProvider.Next();
        }

        /// <summary>
        /// Only system changes and newly found bodies restage the orrery, and not while a custom
        /// system is shown. Animated framing and angle keeping apply only to live events.
        /// </summary>
        private void StatusManager_OnPositionUpdated(object sender, PositionUpdatedEventArgs e)
        {
            if (e.IsSystemChange || e.IsNewBody)
            {
                if (!isShowingCustomOrrery)
                {
                    UpdateSystem(e.StarSystem, e.OrrerySystem,
                                 e.IsSystemChange && e.IsLive,
                                 e.IsNewBody && e.IsLive);
                }
            }
        }

        /// <summary>
        /// Stages a system under `locker`. With no system and a default name other than "None", it
        /// picks a random favourite when the default is "Random" and favourites exist, or otherwise
        /// uses the default name, and then looks that system up on a background task. An empty
        /// default name is first saved as "None".
        /// </summary>
        private void UpdateSystem(StarSystem system, OrrerySystem orrerySystem, bool newSystemJumped, bool newBodyFound)
        {
            lock (locker)
            {
                if (string.IsNullOrEmpty(generalOptions.DefaultSystemName))
                {
                    generalOptions.DefaultSystemName = "None";
                }

                if (system == null && !"None".Equals(generalOptions.DefaultSystemName, StringComparison.OrdinalIgnoreCase))
                {
                    string systemName;

                    if ("Random".Equals(generalOptions.DefaultSystemName, StringComparison.OrdinalIgnoreCase) &&
                        Screen.ScreenManager.Options.FavoriteStarSystems is not null &&
                        Screen.ScreenManager.Options.FavoriteStarSystems.Any())
                    {
                        int i = random.Next(Screen.ScreenManager.Options.FavoriteStarSystems.Count);
                        systemName = Screen.ScreenManager.Options.FavoriteStarSystems[i];
                    }
                    else
                    {
                        systemName = generalOptions.DefaultSystemName;
                    }

                    Task.Run(async () =>
                    {
                        system = await Screen.ScreenManager.StatusManager.RetrieveSystem(systemName: systemName);
                        orrerySystem = Screen.ScreenManager.StatusManager.GetOrrerySystem(system, true);
                        SetSystem(system, orrerySystem, false, false);
                    });
                }
                else
                {
                    SetSystem(system, orrerySystem, newSystemJumped, newBodyFound);
                }
            }
        }

        /// <summary>
        /// Stores the pending system and its flags for the next draw; isSwitchingSystem is set last
        /// so the draw sees a complete request.
        /// </summary>
        private void SetSystem(StarSystem system, OrrerySystem orrerySystem, bool newSystemJumped, bool newBodyFound)
        {
            this.newSystem = system;
            this.newOrrerySystem = orrerySystem;
            this.newSystemJumped = newSystemJumped;
            this.newBodyFound = newBodyFound;
            isSwitchingSystem = true;
        }

        /// <summary>
        /// Runs on the draw call when a system is staged. It tears down the old hierarchy, rebuilds
        /// or reuses the render session, picks the primary and bar bodies, spreads the children
        /// outward, restores saved angles, records baseline radii, prepares orbit periods and
        /// buckets, scatters the background stars, applies framing and loads the skybox. The
        /// finally block always clears the staged request, even after an early return or an error.
        /// </summary>
        private void InitializeOrrery()
        {
            lock (locker)
            {
                try
                {
                    StarSystem system = newSystem;
                    OrrerySystem orrerySystem = newOrrerySystem;

                    // Kept set for the whole rebuild, so bar drawing stays off while the hierarchy
                    // is being replaced.
                    isSwitchingSystem = true;

                    title?.Dispose();
                    title = null;

                    Dictionary<string, double> angles = null;

                    // Out with the old.
                    if (newBodyFound && mainStarDrawBody != null)
                    {
                        angles = new Dictionary<string, double>();

                        foreach (OrreryDrawBody db in GetBodies(mainStarDrawBody))
                        {
                            if (db is not null && db.Body?.Name is not null)
                            {
                                angles[db.Body.Name] = db.Theta;
                            }
                        }
                    }

                    mainStarDrawBody = null;
                    camera = null;
                    DisposeOrreryBars();
                    skybox = null;

                    // In with the new (the system body data).
                    if (orrerySystem == null)
                    {
                        // Missing data becomes the empty system, so the rest of the method always
                        // has a model.
                        orrerySystem = OrrerySystem.EMPTY;
                    }

                    isDataAvailable = orrerySystem.IsDataAvailable;

                    OrreryRenderStyle renderStyle = GetRenderStyle();
                    ConfigureGraphicsProvider(renderStyle);

                    // Construct the plugin-local capture session in view space and publish its immutable display snapshot.
                    if (renderSession == null || renderSession.IsDisposed)
                    {
                        renderSession = new OrreryRenderSession(
                            orrerySystem,
                            orreryGraphicsProvider,
                            SystemOrreryClock.Instance,
                            8f,
                            renderStyle,
                            framingPreset: OrreryScreen.ResolveFramingPreset(options.FramingPreset));
                    }
                    else
                    {
                        // An existing session is rebuilt in place rather than replaced.
                        renderSession.Rebuild(orrerySystem, orreryGraphicsProvider, SystemOrreryClock.Instance, renderStyle);
                    }

                    mainStarDrawBody = renderSession.Root;

                    // Refresh session-owned references before plugin logic samples any newly created drawables.
                    camera = renderSession.Camera;
                    // Data counts as available only when the system reports data and a root draw
                    // body was built.
                    isDataAvailable = isDataAvailable && mainStarDrawBody != null;
                    
                    if (system != null)
                    {
                        title = Display.CreateText(EliteFont.Orbitron, FontSize.Medium, system.Name, availableTitleWidth, float.MaxValue, TextAlignment.Leading);
                        subtitle = Display.CreateText(EliteFont.Telegrama, FontSize.Small, $"({system.Coords.X:0}, {system.Coords.Y:0}, {system.Coords.Z:0})", availableTitleWidth, float.MaxValue, TextAlignment.Leading);

                        // Width taken by the buttons to the right of the title area.
                        float buttonWidth = Display.Width - availableTitleWidth;

                        // The title is centred on the display, unless it would run under the
                        // buttons; then it is centred in the width left for it. Example: with
                        // width 320 and 280 available, a 120-wide title stays at x 100, while a
                        // 260-wide title would end at 290 and moves to x 10.
                        titleX = (Display.Width - title.Metrics.Width) / 2;
                        subtitleX = (Display.Width - subtitle.Metrics.Width) / 2;

                        float rightSide = titleX + title.Metrics.Width;

                        if (rightSide > Display.Width - buttonWidth)
                        {
                            titleX = (availableTitleWidth - title.Metrics.Width) / 2;
                            subtitleX = (availableTitleWidth - subtitle.Metrics.Width) / 2;
                        }

                        framingMessageY = Screen.HeaderHeight + (title.Metrics.Height * 1.25f) + (subtitle.Metrics.Height * 1.25f);
                    }

                    if (mainStarDrawBody == null)
                    {
                        return;
                    }

                    // The draw body of the system's main star, or the root if it has none.
                    primaryBody = mainStarDrawBody.Search(b => b.Body == orrerySystem.MainStar) ?? mainStarDrawBody;

                    // Bars must remain on the currently published root. Never switch back to a stale published root.
                    OrreryDrawBody publishedRoot = primaryBody;
                    if (primaryBody != null)
                    {
                        // A main star less than 1 unit from its parent, or one orbiting faster
                        // than once a minute, is replaced by the root as primary and camera focus.
                        if (primaryBody.DistanceVector.Length() < 1 || primaryBody.OrbitTicks < OrreryDrawBody.TicksPerMinute)
                        {
                            primaryBody = mainStarDrawBody;
                        }
                    }

                    cameraFocus = primaryBody;

                    if (publishedRoot != null)
                    {
                        CreateOrreryBars(publishedRoot);
                    }

                    // Disperse the children
                    Vector3 translation = new Vector3(0.35f, 0, 0);

                    foreach (OrreryDrawBody db in primaryBody.Children)
                    {
                        db.DistanceVector += translation;

                        db.UpdateOrbit();
                    }

                    barBrush?.Dispose();
                    // The bars take the base colour of their anchor body.
                    barBrush = Display.CreateSolidColorBrush(OrreryColorResolver.DetermineBaseColor(publishedRoot.Body.CelestialBody));

                    UpdateStarColor();

                    if (angles != null)
                    {
                        IReadOnlyList<OrreryDrawBody> bodies = GetBodies(mainStarDrawBody);

                        foreach (OrreryDrawBody db in bodies)
                        {
                            if (db is not null && db.Body?.Name is not null && angles.TryGetValue(db.Body.Name, out double angle))
                            {
                                db.UpdatePosition(angle, currentTicks);
                            }
                        }
                    }

                    // Baselines are taken after the dispersion. Each body's ring history gets one
                    // slot per group of four ring objects.
                    originalRadiuses.Clear();

                    IReadOnlyList<OrreryDrawBody> flattened = GetBodies(mainStarDrawBody);
                    foreach (OrreryDrawBody db in flattened)
                    {
                        originalRadiuses[db] = (db.Radius, new float[db.RingDrawObjects.Count / 4], 0);
                    }

                    // If the primary body has no entry, primaryOriginalRadius becomes the default
                    // tuple.
                    originalRadiuses.TryGetValue(primaryBody, out primaryOriginalRadius);

                    PrepareBodies(mainStarDrawBody);

                    PrepareBuckets(flattened);

                    // One hundred stars per full 320 pixels of width, with integer division: 320
                    // and 480 both give 100, 640 gives 200, and anything narrower than 320 gives
                    // none.
                    int numberOfStars = (Display.Width / 320) * 100;

                    backgroundStars = new RectangleF[numberOfStars];
                    backgroundStarBrightnesses = new float[numberOfStars];
                    backgroundStarBucketIndexes = new int[numberOfStars];
                    backgroundStarBrightnessOffsets = new float[numberOfStars];

                    Vector2 lowest = new Vector2(0, 0);
                    Vector2 highest = new Vector2(Display.Width, Display.Height);

                    for (int n = 0; n < numberOfStars; n++)
                    {
                        Vector2 location = random.NextVector2(lowest, highest);
                        // Example: a width of 320 gives stars 4 pixels wide and 6 pixels tall.
                        float size = Display.Width / 320f * 4;
                        float height = size / 2 * 3;

                        backgroundStars[n] = new RectangleF(location.X, location.Y, size, height);
                        backgroundStarBucketIndexes[n] = random.Next(0, buckets.Length);
                        // The offset lets some stars stay dark and others glow even in quiet
                        // passages.
                        backgroundStarBrightnessOffsets[n] = random.NextFloat(-0.1f, 0.2f);
                    }

                    // Only a live jump animates the framing; any other rebuild sets it at once.
                    ApplyFramingPreset(options.FramingPreset, newSystemJumped, currentTicks);

                    // This decision reads the orrery screen options, while the draw reads
                    // generalOptions.ShowBackground.
                    if (Display.ScreenManager.Options.OrreryOptions.ShowBackground)
                    {
                        System.Drawing.Bitmap si = Skybox.GetSkybox(Display, orrerySystem);

                        skybox = Display.DXManager.ConvertBitmap(si, Display.RenderTarget, skybox);
                    }
                    else
                    {
                        skybox?.Dispose();
                        skybox = null;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in OrreryPlugin.UpdateSystem: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }
                finally
                {
                    isSwitchingSystem = false;

                    newBodyFound = false;
                    newSystemJumped = false;

                    newSystem = null;
                    newOrrerySystem = null;
                }
            }
        }

        /// <summary>
        /// Allocates one bucket per child of the most crowded body, at least one. End frequencies
        /// are spread evenly from 160 to 4000 Hz; for example, five buckets end at 160, 1120, 2080,
        /// 3040 and 4000 Hz. A single bucket ends at 6000 Hz.
        /// </summary>
        private void PrepareBuckets(IEnumerable<OrreryDrawBody> bodies)
        {
            int maxChildCount = 0;

            foreach (OrreryDrawBody db in bodies)
            {
                if (db.Children != null && db.Children.Count > maxChildCount)
                {
                    maxChildCount = db.Children.Count;
                }
            }

            int bucketCount = Math.Max(1, maxChildCount);

            buckets = new float[bucketCount];
            bucketIndexes = new int[bucketCount];

            for (int n = 0; n < bucketCount; n++)
            {
                buckets[n] = minDb;
            }

            if (bucketCount > 1)
            {
                const double minFrequency = 160;
                const double maxFrequency = 4000;
                double frequencyStep = (maxFrequency - minFrequency) / (bucketCount - 1);

                for (int n = 0; n < bucketCount; n++)
                {
                    bucketIndexes[n] = Screen.GetFrequencyIndex(minFrequency + (n * frequencyStep));
                }
            }
            else if (bucketCount == 1)
            {
                bucketIndexes[0] = Screen.GetFrequencyIndex(6000);
            }
        }

        /// <summary>
        /// Sets each body's orbit period to ten seconds per unit of X distance, so X 2.5 gives 25
        /// seconds of ticks. Children are prepared first so that a barycenter can then give all its
        /// children the longest of their periods and keep them in step.
        /// </summary>
        private void PrepareBodies(OrreryDrawBody body)
        {
            body.OrbitTicks = OrreryDrawBody.TicksPerSecond * 10 * body.DistanceVector.X;

            foreach (OrreryDrawBody db in body.Children)
            {
                PrepareBodies(db);
            }

            if (body.Body.IsBarycenter)
            {
                double max = 0;
                for (int n = 0; n < body.Children.Count; n++)
                {
                    if (body.Children[n].OrbitTicks > max)
                    {
                        max = body.Children[n].OrbitTicks;
                    }
                }

                foreach (OrreryDrawBody db in body.Children)
                {
                    db.OrbitTicks = max;
                }
            }
        }

        /// <summary>
        /// Parent-before-child flattening of the tree; a null root is allowed.
        /// </summary>
        private IReadOnlyList<OrreryDrawBody> GetBodies([AllowNull] OrreryDrawBody body)
        {
            // Traverse the flattened graph interface without disturbing legacy child ordering semantics.
            return OrreryDrawTraversal.FlattenParentBeforeChild(body);
        }

        /// <summary>
        /// Returns the first draw body whose model body matches, or null when the list or the body
        /// is null or nothing matches.
        /// </summary>
        private static OrreryDrawBody FindDrawBodyByCore(
            IReadOnlyList<OrreryDrawBody> bodies,
            [AllowNull] OrreryBody coreBody)
        {
            if (bodies == null || coreBody == null)
            {
                return null;
            }

            // Rebind draw bodies by immutable model body reference, not by equal display values.
            for (int index = 0; index < bodies.Count; index++)
            {
                if (bodies[index]?.Body == coreBody)
                {
                    return bodies[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Re-keys ripple state from draw bodies to model bodies, so it survives a change of draw
        /// hierarchy; it returns an empty map when the table is null.
        /// </summary>
        private Dictionary<OrreryBody, (float radius, float[] alpha, int an)> CaptureOriginalRadiusStates()
        {
            var states = new Dictionary<OrreryBody, (float radius, float[] alpha, int an)>();

            // Retain old ripple history by body reference when an event creates a replacement snapshot.
            if (originalRadiuses == null)
            {
                return states;
            }

            foreach (KeyValuePair<OrreryDrawBody, (float radius, float[] alpha, int an)> entry in originalRadiuses)
            {
                if (entry.Key?.Body != null)
                {
                    states[entry.Key.Body] = entry.Value;
                }
            }

            return states;
        }

        /// <summary>
        /// Binds plugin state to the session's new hierarchy after a generation change. Primary,
        /// bar and focus bodies are found again by model body, with the main star and then the root
        /// as fallbacks. Bars are rebuilt only when their anchor changed, and orbit periods,
        /// buckets and ripple baselines are refreshed. The camera offset is then rebuilt from the
        /// old world position, or from the session pose when the camera object was replaced.
        /// </summary>
        private void RebindAfterModelUpdate(
            OrreryRenderSession session,
            [AllowNull] OrreryBody previousPrimaryBody,
            [AllowNull] OrreryBody previousCameraFocusBody,
            [AllowNull] OrreryBody previousBarsBody,
            [AllowNull] OrreryDrawBody previousBarsDrawBody,
            [AllowNull] Camera previousCamera,
            Vector3 previousWorldCameraPosition,
            Dictionary<OrreryBody, (float radius, float[] alpha, int an)> previousRadiusStates)
        {
            // Use the session's published root and camera after model refresh, including across a camera reset.
            mainStarDrawBody = session.Root;
            camera = session.Camera;

            // Without a root there is nothing to draw, so the references and bars are dropped and
            // the no-data text is shown.
            if (mainStarDrawBody == null)
            {
                primaryBody = null;
                cameraFocus = null;
                DisposeOrreryBars();
                isDataAvailable = false;
                return;
            }

            // Construct a flattened plugin traversal list for iterating over draw objects.
            IReadOnlyList<OrreryDrawBody> bodies = GetBodies(mainStarDrawBody);
            // A staged system's model takes precedence over the session's model when looking for
            // the main star.
            OrrerySystem orrerySystem = newOrrerySystem ?? session.Model;

            // Retain the plugin-specific focus behavior after rebinding the session's draw hierarchy.
            primaryBody = FindDrawBodyByCore(bodies, previousPrimaryBody) ??
                FindDrawBodyByCore(bodies, orrerySystem?.MainStar) ??
                mainStarDrawBody;

            OrreryDrawBody barsBody = FindDrawBodyByCore(bodies, previousBarsBody) ??
                FindDrawBodyByCore(bodies, orrerySystem?.MainStar) ??
                mainStarDrawBody;

            // The same distance and speed rule as in InitializeOrrery sends a close or fast main
            // star back to the root.
            if (primaryBody != mainStarDrawBody)
            {
                Vector3 primaryOffset = primaryBody.DistanceVector;
                if (primaryOffset.Length() < 1 || primaryBody.OrbitTicks < OrreryDrawBody.TicksPerMinute)
                {
                    primaryBody = mainStarDrawBody;
                }
            }

            // Keeps the previous focus body if it still exists.
            cameraFocus = FindDrawBodyByCore(bodies, previousCameraFocusBody) ?? primaryBody;

            // Retain the conservative plugin choice: when the bar root and body set remain identical, preserve
            // `OrreryBar` objects, their disposable geometry, and cached render positions rather than recreating them.
            bool rebuildBars = orreryBars == null ||
                orreryBars.Length != barCount ||
                previousBarsDrawBody != barsBody;

            if (rebuildBars)
            {
                CreateOrreryBars(barsBody);
            }

            Vector3 translation = new Vector3(0.35f, 0, 0);

            // Retain original plugin behavior: only reposition children after bar-root replacement.
            if (rebuildBars)
            {
                // Children are pushed outward again only with new bars; repeating it on every
                // rebind would add another 0.35 each time.
                foreach (OrreryDrawBody childBody in barsBody.Children)
                {
                    childBody.DistanceVector += translation;
                    childBody.UpdateOrbit();
                }
            }

            barBrush?.Dispose();
            barBrush = Display.CreateSolidColorBrush(OrreryColorResolver.DetermineBaseColor(barsBody.Body.CelestialBody));
            UpdateStarColor();

            // Refresh orbital motion values for all replacement bodies from committed configured speeds and radii.
            PrepareBodies(mainStarDrawBody);
            PrepareBuckets(bodies);

            // Keep the saved unboosted ripple baselines only for matching bodies and ring counts, otherwise reset them.
            if (originalRadiuses == null)
            {
                originalRadiuses = new Dictionary<OrreryDrawBody, (float radius, float[] alpha, int an)>();
            }
            originalRadiuses.Clear();

            for (int index = 0; index < bodies.Count; index++)
            {
                OrreryDrawBody body = bodies[index];
                int ringCount = body.RingDrawObjects.Count / 4;

                // Saved ripple state is kept only when its history length still matches the body's
                // ring count, because UpdateRingRipple sets opacities for four ring objects per
                // slot.
                if (previousRadiusStates != null &&
                    previousRadiusStates.TryGetValue(body.Body, out (float radius, float[] alpha, int an) priorState) &&
                    priorState.alpha != null &&
                    priorState.alpha.Length == ringCount)
                {
                    originalRadiuses[body] = priorState;
                }
                else
                {
                    originalRadiuses[body] = (body.Radius, new float[ringCount], 0);
                }
            }

            // Without an entry, the primary body's current radius becomes its baseline, with an
            // empty ring history.
            primaryOriginalRadius = originalRadiuses.TryGetValue(primaryBody, out (float radius, float[] alpha, int an) state)
                ? state
                : (primaryBody.Radius, Array.Empty<float>(), 0);

            // Treat a replaced camera or a session without an atomic snapshot as derived-only state and reconstruct it.
            bool cameraReplaced = !ReferenceEquals(previousCamera, camera);
            Vector3 rebuiltCameraPosition = cameraReplaced
                ? session.CameraPose.Position
                : previousWorldCameraPosition;

            // A new camera whose pose is not finite falls back to the old world position.
            if (cameraReplaced && !session.CameraPose.IsFinite)
            {
                rebuiltCameraPosition = previousWorldCameraPosition;
            }

            cameraPosition = rebuiltCameraPosition - (cameraFocus?.Mesh?.Position ?? Vector3.Zero);

            isDataAvailable = true;
        }

        /// <summary>
        /// Recursively sets each child's orbital speed from the buckets and updates its size and
        /// rings. Children are sorted by X distance so that the innermost orbit takes the first
        /// bucket, and every other level mirrors the bucket order. Example: with parentIndex 0 and
        /// four children in six buckets, a mirrored level uses buckets 2, 1, 0, 1.
        /// </summary>
        private void UpdateVelocityOfChildren(OrreryDrawBody parent, int parentIndex = 0, bool isOdd = true)
        {
            if (parent is null)
            {
                return;
            }

            // The walk starts over at the primary body, so its children always begin at bucket 0.
            if (parent == primaryBody)
            {
                parentIndex = 0;
                isOdd = true;
            }

            OrreryDrawBody[] children = parent.Children.ToArray();

            Array.Sort(children, (a, b) => a.DistanceVector.X.CompareTo(b.DistanceVector.X));

            // Last bucket used for mirroring, clamped to the bucket range.
            int lastBucketIndex = Math.Max(0, Math.Min(buckets.Length - 1, parentIndex + children.Length - 2));

            for (int n = 0; n < children.Length; n++)
            {
                OrreryDrawBody db = children[n];

                float value = buckets[isOdd ? n : Math.Abs(lastBucketIndex - n)];
                // Sudden beats should make the orbits swing faster for a few moments,
                // giving the orrery a more "musical" feel during bass drops and hits.
                float starMultiplier = parent.Body.IsStar ? 15f : 7.5f;
                // Orbits around stars react twice as strongly. Example: a value of 0.4 around a
                // star with a boost of 0.2 targets 0.4·15·1.2 = 7.2.
                float targetValue = value * starMultiplier * (1f + _orbitSpeedBoost);
                double valueDistance = targetValue - db.Velocity;

                // Speeds up by 15% of the gap and slows by 5%, so orbits react quickly and settle
                // slowly.
                db.Velocity += ((valueDistance > 0 ? 0.15 : 0.05) * valueDistance);

                // The children of a barycenter share its speed and bucket value, and the recursion
                // continues through them with the parity flipped.
                if (db.CelestialBody.IsBarycenter)
                {
                    foreach (OrreryDrawBody child in db.Children)
                    {
                        child.Velocity = db.Velocity;

                        UpdateRingAndRadius(child, value);
                        UpdateVelocityOfChildren(child, n, !isOdd);
                    }
                }
                else
                {
                    UpdateRingAndRadius(db, value);
                    UpdateVelocityOfChildren(db, n, !isOdd);
                }
            }
        }

        /// <summary>
        /// Grows a body toward up to 1.5 times its baseline as its bucket value rises, and ripples
        /// its rings. It does nothing when no baselines are recorded, and it adds a baseline for a
        /// body it has not seen before.
        /// </summary>
        private void UpdateRingAndRadius(OrreryDrawBody child, float value)
        {
            if (originalRadiuses == null || !originalRadiuses.Any())
            {
                return;
            }

            if (!originalRadiuses.TryGetValue(child, out var original))
            {
                int ringCount = child.RingDrawObjects.Count / 4;
                original = (child.Radius, new float[ringCount], 0);

                originalRadiuses[child] = original;
            }

            (float origRadius, float[] ringAlphas, int ringHistoryPos) = original;

            // Planet Size Effect
            if (generalOptions.PlanetSizeEffect)
            {
                // Example: baseline 10 and value 0.6 target 13; from a current radius of 10 a
                // single step moves to 10.75, a quarter of the gap.
                float newRadius = origRadius + (0.5f * value * origRadius);
                float diff = newRadius - child.Radius;

                child.Radius += 0.25f * diff;

                child.UpdateRadius(child.Radius);
            }

            if (child.RingDrawObjects.Any() && generalOptions.RingsRippleEffect)
            {
                originalRadiuses[child] = UpdateRingRipple(child, value, origRadius, ringAlphas, ringHistoryPos);
            }
        }

        /// <summary>
        /// Writes the newest value into a circular history, then sets the opacity of each group of
        /// four ring objects from the history. Reading starts at the newest entry, so each value
        /// moves outward one group per call. Example: with three slots, a value written at slot 0
        /// lights group 0; next call the position is 2, so the new value lights group 0 and the
        /// older one lights group 1.
        /// </summary>
        private static (float radius, float[] alpha, int an) UpdateRingRipple(OrreryDrawBody child, float value,
                                                                             float origRadius, float[] ringAlphas, int ringHistoryPos)
        {
            ringAlphas[ringHistoryPos] = value;

            int p = 0;
            for (int o = ringHistoryPos; o < ringAlphas.Length; o++)
            {
                for (int m = p + 4; p < m; p++)
                {
                    OrreryRingObject r = child.RingDrawObjects[p];
                    // The ring weight, never below 0.3, scales the opacity.
                    r.Opacity = Math.Max(0.3f, r.Weight) * ringAlphas[o];
                }
            }

            for (int o = 0; o < ringHistoryPos; o++)
            {
                for (int m = p + 4; p < m; p++)
                {
                    OrreryRingObject r = child.RingDrawObjects[p];
                    r.Opacity = Math.Max(0.3f, r.Weight) * ringAlphas[o];
                }
            }

            // Moves the write position back one slot, wrapping around, so the next value is read
            // first and the others shift outward.
            ringHistoryPos--;

            if (ringHistoryPos < 0)
            {
                ringHistoryPos = ringAlphas.Length - 1;
            }

            return (origRadius, ringAlphas, ringHistoryPos);
        }

        // === Rays Overlay Implementation ===

        private static byte[] BuildFadeLookup(float factor)
        {
            var lookup = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                lookup[i] = (byte)(i * factor);
            }
            return lookup;
        }

        /// <summary>
        /// Dims every pixel to 0.88 of its value each frame, so a trail halves in about five frames
        /// (0.88^5 ≈ 0.53). Pixels already black in all three colour channels are skipped, and
        /// alpha fades along with the colour.
        /// </summary>
        private void FadeRaysMemory()
        {
            if (_raysMemory == null) return;

            int len = _raysMemory.Length;
            for (int i = 0; i < len; i += 4)
            {
                if (_raysMemory[i] != 0 || _raysMemory[i + 1] != 0 || _raysMemory[i + 2] != 0)
                {
                    _raysMemory[i] = _fadeLookup[_raysMemory[i]];
                    _raysMemory[i + 1] = _fadeLookup[_raysMemory[i + 1]];
                    _raysMemory[i + 2] = _fadeLookup[_raysMemory[i + 2]];
                    _raysMemory[i + 3] = _fadeLookup[_raysMemory[i + 3]];
                }
            }
        }

        /// <summary>
        /// Draws one line per ray outward from the inner radius. Ray i points at the rotation angle
        /// plus i/256 of a turn, and its length grows from the inner radius by its magnitude times
        /// the radius range. Brightness is 0.15 + 0.85 times the magnitude; for example 0.5 gives
        /// 0.575, which with colour (1, 0.8, 0.5) becomes bytes 146, 117 and 73.
        /// </summary>
        private void RasterizePolarSpectrum(float cx, float cy, float innerRadius, float outerRadius)
        {
            // Nothing is drawn until the mapper has produced all 256 magnitudes.
            if (_raysAdaptiveMagnitudes == null || _raysAdaptiveMagnitudes.Length < RayCount) return;

            float radiusRange = outerRadius - innerRadius;

            for (int i = 0; i < RayCount; i++)
            {
                float rayValue = _raysAdaptiveMagnitudes[i];

                float angle = _rotationAngle + (i / (float)RayCount) * MathUtil.TwoPi;
                float rayLength = innerRadius + rayValue * radiusRange;

                float cosA = (float)Math.Cos(angle);
                float sinA = (float)Math.Sin(angle);

                // Endpoints are cut to whole pixels; points off the buffer are dropped pixel by
                // pixel later.
                int x1 = (int)(cx + cosA * innerRadius);
                int y1 = (int)(cy + sinA * innerRadius);
                int x2 = (int)(cx + cosA * rayLength);
                int y2 = (int)(cy + sinA * rayLength);

                float colorIntensity = 0.15f + 0.85f * rayValue;
                byte r8 = (byte)MathUtil.Clamp(_starBaseColor.Red * colorIntensity * 255, 0, 255);
                byte g8 = (byte)MathUtil.Clamp(_starBaseColor.Green * colorIntensity * 255, 0, 255);
                byte b8 = (byte)MathUtil.Clamp(_starBaseColor.Blue * colorIntensity * 255, 0, 255);

                DrawRaysLine(x1, y1, x2, y2, r8, g8, b8);
            }
        }

        /// <summary>
        /// Makes sure all three magnitude buffers hold exactly RayCount entries.
        /// </summary>
        private void EnsureRayMagnitudeBuffers()
        {
            if (_raysRawMagnitudes == null || _raysRawMagnitudes.Length != RayCount)
            {
                _raysRawMagnitudes = new float[RayCount];
            }

            if (_raysLocalMagnitudes == null || _raysLocalMagnitudes.Length != RayCount)
            {
                _raysLocalMagnitudes = new float[RayCount];
            }

            if (_raysAdaptiveMagnitudes == null || _raysAdaptiveMagnitudes.Length != RayCount)
            {
                _raysAdaptiveMagnitudes = new float[RayCount];
            }
        }

        /// <summary>
        /// Moves the ray fan forward and draws it on top of its faded trail. Speed is 0.5 +
        /// 4.5·centroid radians per second, plus 0.8 times the amplitude, plus the beat boost.
        /// Example: centroid 0.2, amplitude 0.5 and boost 1 give 2.8 rad/s, or about 0.045 rad in a
        /// 16 ms frame. The whole buffer is then uploaded and drawn over the display.
        /// </summary>
        private void DrawRayOverlay()
        {
            // Nothing to draw until OnActivated has created the backbuffer.
            if (_raysBackBuffer == null || _raysBackBuffer.IsDisposed || _raysMemory == null) return;

            // Decay beat boost.
            float beatBoost = _beatBoostRemaining;
            // This frame uses the boost as it was before the decay.
            _beatBoostRemaining = Math.Max(0f, _beatBoostRemaining - _rayDeltaTime * RayBeatDecay);

            // Smooth direction change toward the target.
            float targetDirection = _raysSmoothedCentroid > 0.5f ? -1f : 1f;
            // Treble-heavy sound turns the rays one way and bass-heavy sound the other, easing 8%
            // toward the target each frame.
            _rotationDirection += (targetDirection - _rotationDirection) * 0.08f;

            // Base angular speed driven by spectral centroid.
            float baseAngularSpeed = 0.5f + _raysSmoothedCentroid * 4.5f;
            
            // Additional energy from overall amplitude and beat excitement.
            float totalAngularSpeed = baseAngularSpeed + RayAmplitudeBoost * _overallAmplitude + beatBoost;
            
            _rotationAngle += totalAngularSpeed * _rotationDirection * _rayDeltaTime;

            // Fading comes before rasterizing, so this frame's rays are drawn at full strength.
            FadeRaysMemory();

            if (_raysFFTCache != null && _halfFftLength > 0)
            {
                // Retrieve dynamic center and bass-reactive inner radius from the mainStarDrawBody.
                float cx = mainStarDrawBody.RenderedPosition.Item1.X;
                float cy = mainStarDrawBody.RenderedPosition.Item1.Y;

                float starRadius = mainStarDrawBody.RenderedRadius;
                // Example: a rendered star radius of 40 with smoothed bass 0.5 gives 34 + 2 = 36;
                // a radius of 1 or less uses 5% of the width instead.
                float innerRadius = (starRadius > 1f) 
                    ? (starRadius * 0.85f) + (_smoothedBassEnergy * starRadius * 0.1f) 
                    : _raysWidth * 0.05f; // Fallback if radius hasn't initialized

                // At least 10 pixels, or half the star radius, beyond the inner radius, and never
                // short of 12% of the smaller side. Example: inner 36 and radius 40 give 56, which
                // beats 28.8 on a 320×240 display.
                float outerRadius = Math.Max(innerRadius + Math.Max(10f, starRadius * 0.5f), Math.Min(_raysWidth, _raysHeight) * RayOuterRadiusFactor);

                lock (_raysLock)
                {
                    RasterizePolarSpectrum(cx, cy, innerRadius, outerRadius);
                }
            }

            // The whole CPU buffer is uploaded to the bitmap every frame.
            _raysMemoryUpdated = true;

            if (_raysMemoryUpdated)
            {
                _raysBackBuffer.CopyFromMemory(_raysMemory, _raysStride);
                _raysMemoryUpdated = false;
            }

            // Drawn unscaled over the full display.
            var destRect = new RectangleF(0, 0, _raysWidth, _raysHeight);
            Display.DrawBitmap(_raysBackBuffer, destRect, 1f,
                BitmapInterpolationMode.Linear, destRect);
        }

        /// <summary>
        /// Integer line drawing with an error term, from the first point to the second, with both
        /// ends included. Each step moves in x, in y or both, whichever keeps the line closest to
        /// the exact slope.
        /// </summary>
        private void DrawRaysLine(int x1, int y1, int x2, int y2, byte r, byte g, byte b)
        {
            int dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int err = dx - dy;

            while (true)
            {
                RaysSetPixel(x1, y1, r, g, b);

                if (x1 == x2 && y1 == y2) break;

                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x1 += sx; }
                if (e2 < dx) { err += dx; y1 += sy; }
            }
        }

        /// <summary>
        /// Adds the colour to the pixel, capped at 255, so crossing rays brighten. Example: 200 +
        /// 100 gives 255. The unsigned compare drops negative and too-large coordinates in one
        /// test, and alpha follows the brightest channel.
        /// </summary>
        private void RaysSetPixel(int x, int y, byte r, byte g, byte b)
        {
            if ((uint)x >= (uint)_raysWidth || (uint)y >= (uint)_raysHeight) return;

            int i = y * _raysStride + x * 4;
            byte nr, ng, nb;

            if (_isBgra)
            {
                nb = (byte)Math.Min(255, _raysMemory[i] + b);
                ng = (byte)Math.Min(255, _raysMemory[i + 1] + g);
                nr = (byte)Math.Min(255, _raysMemory[i + 2] + r);
                _raysMemory[i] = nb;
                _raysMemory[i + 1] = ng;
                _raysMemory[i + 2] = nr;
            }
            else
            {
                nr = (byte)Math.Min(255, _raysMemory[i] + r);
                ng = (byte)Math.Min(255, _raysMemory[i + 1] + g);
                nb = (byte)Math.Min(255, _raysMemory[i + 2] + b);
                _raysMemory[i] = nr;
                _raysMemory[i + 1] = ng;
                _raysMemory[i + 2] = nb;
            }

            _raysMemory[i + 3] = Math.Max(Math.Max(_raysMemory[i], _raysMemory[i + 1]), _raysMemory[i + 2]);
        }

        /// <summary>
        /// Takes the ray colour from the primary body, or from the current system's main star when
        /// there is none, and falls back to a warm orange; channels are scaled from 0 to 255 into 0
        /// to 1.
        /// </summary>
        private void UpdateStarColor()
        {
            CelestialBody bodyData = primaryBody?.Body?.CelestialBody;
            if (bodyData is null)
            {
                bodyData = Screen.ScreenManager.StatusManager
                    .GetOrrerySystem(Screen.ScreenManager.StatusManager.CurrentSystem, true)?.MainStar?.CelestialBody;
            }
            Color? baseColor = bodyData is not null ? OrreryColorResolver.DetermineBaseColor(bodyData) : null;
            if (baseColor is not null)
            {
                Color c = baseColor.Value;
                _starBaseColor = new SharpDX.Color4(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
            }
            else
            {
                _starBaseColor = new SharpDX.Color4(1f, 0.8f, 0.5f, 1f);
            }
        }
    }
}
