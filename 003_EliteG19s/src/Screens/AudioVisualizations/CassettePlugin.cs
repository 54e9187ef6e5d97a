/*
 * Draws a cassette-tape visualization for an audio screen: a tape background picked from the track
 * metadata, two spinning reel gears, the inherited equalizer, a playback position bar, a
 * hand-lettered title and a translucent footer strip. Whenever the title changes, UpdateMetadata
 * hashes a metadata string to choose one of the tape images and calls SetTape. SetTape turns that
 * tape's row in the offsets table into screen rectangles and gear centres, scaled to the display
 * size. DrawWithCoverArt then uses those positions every frame and advances the gear angle from
 * the real time between frames. Beat events briefly speed the gears up, and metadataLock keeps the
 * title layout from changing while a frame is drawn.
 */
using System;
using System.Collections.Generic;

namespace EliteG19s.Screens.AudioVisualizations
{
    /// <summary>
    /// Depends on SetTape having run before any frame is drawn, because gear positions, eqRect and
    /// textRect are only filled in there; the constructor's SetHighlightIndex(0) and UpdateMetadata
    /// are the shown routes that call it.
    /// </summary>
    public class CassettePlugin : EqualizerPlugin
    {
        /// <summary>
        /// Only the bitmap for currentBackgroundIndex is held; SetTape disposes it before loading
        /// another.
        /// </summary>
        private SharpDX.Direct2D1.Bitmap currentBackground;
        private SharpDX.RectangleF backgroundRect;
        private SharpDX.RectangleF eqRect;
        private SharpDX.RectangleF textRect;
        /// <summary>
        /// Same horizontal span as textRect but the full display height, so only title text that
        /// spills past the left or right edges is clipped.
        /// </summary>
        private SharpDX.RectangleF textClipRect;
        private SharpDX.RectangleF transparentBackgroundRect;
        private SharpDX.RectangleF posRect;
        private SharpDX.RectangleF currentPosRect;
        /// <summary>
        /// Gear centres are stored with the header height subtracted, and DrawWithCoverArt adds
        /// Screen.HeaderHeight back when it builds each transform.
        /// </summary>
        private SharpDX.Vector2 gearLeft;
        private SharpDX.Vector2 gearRight;
        private SharpDX.Vector2 centeredText;
        private SharpDX.Direct2D1.PathGeometry gear;
        /// <summary>
        /// Matches the gear geometry, whose outline spans roughly -50 to 50 around the origin, so
        /// half of gearSize times gearScale is the drawn radius.
        /// </summary>
        private const float gearSize = 100f;
        private string existingTitle = null;
        private SharpDX.DirectWrite.TextLayout titleText;
        /// <summary>
        /// Shared by UpdateMetadata and DrawWithCoverArt so a frame never draws titleText or tape
        /// positions while they are being replaced.
        /// </summary>
        private readonly object metadataLock = new object();
        private SharpDX.Direct2D1.Brush transparentBackgroundBrush;
        private SharpDX.Direct2D1.Brush gearBrush;

        private readonly float headerHeight;
        /// <summary>
        /// Ratio of the display to a 320x240 base layout, taking the smaller axis: 640x480 gives 2,
        /// and 640x240 gives 1.
        /// </summary>
        private readonly float scalingFactor;
        private float gearScale;
        /// <summary>
        /// Must match the number of rows in offsets and the number of embedded cassette images,
        /// because every index from 0 to CassetteCount - 1 is looked up in both.
        /// </summary>
        private const int CassetteCount = 23;
        /// <summary>
        /// Deterministic string hash (XOR each char, then multiply, wrapping in unchecked
        /// arithmetic), so the same title picks the same tape on every run; string.GetHashCode can
        /// differ between processes. A null string gives 0, which selects tape 0.
        /// </summary>
        private static int StableHash(string s) { if (s == null) return 0; unchecked { uint h=2166136261u; foreach(char c in s){h^=c;h*=16777619u;} return (int)h; } }
        /// <summary>
        /// Starts at -1 so the first SetTape call always loads a bitmap.
        /// </summary>
        private int currentBackgroundIndex = -1;
        /// <summary>
        /// Per-tape layout in the source image's half-size pixel units: [0] gear scale, [1..2] left
        /// gear top-left, [3..4] right gear top-left, [5..8] equalizer x, y, width and height,
        /// [9..12] title x, y, width and height. SetTape multiplies all of them by scalingFactor.
        /// </summary>
        private readonly Dictionary<int, float[]> offsets = new Dictionary<int, float[]>
        {
            {0, new float[] { 0.36f, 75f, 75f, 210f, 75f, 122f, 70f, 78f, 46f, 23f, 20f, 275f, 39f }},
            {1, new float[] { 0.36f, 76f, 77f, 209f, 77f, 124f, 68f, 73f, 54f, 51f, 20f, 247f, 40f }},
            {2, new float[] { 0.36f, 72f, 74f, 209.5f, 73.5f, 119f, 68.5f, 80.5f, 48f, 19f, 16f, 281f, 42f }},
            {3, new float[] { 0.38f, 72.5f, 72.5f, 207.5f, 72.5f, 123f, 65f, 73f, 54f, 52f, 14f, 252f, 41f }},
            {4, new float[] { 0.36f, 76f, 76f, 208f, 76f, 123, 74f, 74f, 40f, 53f, 20f, 247f, 47f }},
            {5, new float[] { 0.365f, 76f, 72.5f, 207.5f, 73f, 126, 73f, 67f, 23, 47, 19f, 253, 45f }},
            {6, new float[] { 0.36f, 74f, 74.5f, 209.5f, 74f, 133f, 78f, 55f, 29, 40, 19f ,259f, 43f }},
            {7, new float[] { 0.36f, 75f, 75f, 210f, 76f, 121f, 67f, 78f, 52f, 42f, 19f, 260f, 31f }},
            {8, new float[] { 0.37f, 73f, 74f, 209f, 74f, 126, 73f, 68, 23, 28f, 23, 264, 36f }},
            {9, new float[] { 0.36f, 74f, 75f, 208f, 75f, 132, 79f, 56, 28, 18, 21 ,283, 40f }},
            {10, new float[] { 0.40f, 73f, 71f, 208.5f, 71f, 124f, 63f, 75f, 56f, 47f, 17, 247, 26f }},
            {11, new float[] { 0.36f, 75f, 73.5f, 209f, 73.5f, 126, 73f, 68f, 24, 54, 18, 201, 42f }},
            {12, new float[] { 0.37f, 73f, 73f, 210f, 73f, 132f, 77f, 56, 29f, 32, 15f, 262f, 48f}},
            {13, new float[] { 0.36f, 74f, 74f, 209, 74f, 121, 72, 78, 41, 19, 17, 283, 47 }},
            {14, new float[] { 0.36f, 73.5f, 75f, 208.5f, 74.5f, 121f, 73f, 76f, 40f, 20f, 20f, 281f, 45f }},
            {15, new float[] { 0.35f, 77f, 74f, 210f, 74f, 123f, 66f, 77f, 52f, 46f, 18f, 256f, 30f }},
            {16, new float[] { 0.34f, 77.5f, 72.5f, 209f, 73f, 123f, 65f, 75f, 53f, 56f, 28f, 191f, 25f }},
            {17, new float[] { 0.355f, 76f, 74.5f, 209f, 74.5f, 124f, 74f, 73f, 37f, 45f, 34.5f, 253f, 27f }},
            {18, new float[] { 0.355f, 76.5f, 75f, 209.5f, 74.5f, 125f, 73f, 72f, 35f, 53f, 20f, 245f, 45f }},
            {19, new float[] { 0.375f, 75f, 72.5f, 207.5f, 72.5f, 128f, 76f, 65f, 13f, 20f, 22f, 276f, 36f }},
            {20, new float[] { 0.355f, 76.5f, 73f, 208f, 73f, 127, 72f, 66f, 23f, 134f, 16f, 156f, 48 }},
            {21, new float[] { 0.36f, 74f, 73f, 208f, 74f, 123f, 73f, 73f, 35f, 46f, 19f, 251f, 46 }},
            {22, new float[] { 0.37f, 74f, 73f, 209f, 73f, 120f, 68f, 79f, 46f, 20f, 16f, 280f, 40f }},
        };
        /// <summary>
        /// Passes 0 and false to the base equalizer, creates the long-lived gear brush and
        /// geometry, and measures a footer strip before any tape is chosen.
        /// </summary>
        public CassettePlugin(AudioVisualizationScreen screen) : base(screen, 0, false)
        {
            scalingFactor = Math.Min(Display.Height / 240.0f, Display.Width / 320.0f);
            IsDrawFooter = true;
            headerHeight = screen.HeaderHeight;

            gearBrush = Display.CreateBrush(new SharpDX.Vector4(219, 219, 219, 255));

            CreateGearGeometry();
            SetHighlightIndex(0);

            // The strip's height comes from the measured line height of "Gg" in the medium font,
            // which covers an ascender and a descender. The strip is anchored to the bottom edge
            // of the display.
            using (DisplayText text = Display.CreateText(EliteFont.Sintony, FontSize.Medium, "Gg", float.MaxValue, float.MaxValue))
            {
                float height = text.Metrics.Height;
                transparentBackgroundRect = new SharpDX.RectangleF(0, Display.Height - height, Display.Width, height);
                transparentBackgroundBrush = Display.CreateBrush(EliteColors.Background);
                transparentBackgroundBrush.Opacity = 0.6f;
            }
        }

        /// <summary>
        /// Reactivation goes back to highlight index 0, as construction does.
        /// </summary>
        public override void OnActivated(AudioVisualizationScreenOptions options)
        {
            base.OnActivated(options);
            SetHighlightIndex(0);

        }
        /// <summary>
        /// Loads the tape image when the index changes, then always recomputes every rectangle and
        /// gear centre, and starts a fresh gear rotation.
        /// </summary>
        public void SetTape(int index)
        {
            // Indexes outside 0..CassetteCount-1 fall back to tape 0, so offsets[index] below
            // always finds a row.
            if (index < 0 || index >= CassetteCount) index = 0;
            if (currentBackgroundIndex != index)
            {
                currentBackground?.Dispose();
                currentBackground = null;
                currentBackground = Display.LoadBitmap($"EliteG19s.Images.cassettes.{index:D3}.jpg", false);
                currentBackgroundIndex = index;
            }

            // Draws the image at half its pixel size times scalingFactor. For example, a 600x400
            // image on a 320x240 display becomes 300x200.
            float backgroundWidth = currentBackground.Size.Width / 2f * scalingFactor;
            float backgroundHeight = currentBackground.Size.Height / 2f * scalingFactor;
            float backgroundX = (Display.Width - backgroundWidth) / 2;
            // Centres the tape horizontally, and vertically within the space below the header.
            // With a 40px header and the 200px-high tape above, y = 40 + (240 - 40 - 200) / 2 =
            // 40.
            float backgroundY = (headerHeight) + (Display.Height - headerHeight - backgroundHeight) / 2;
            backgroundRect = new SharpDX.RectangleF(backgroundX, backgroundY, backgroundWidth, backgroundHeight);

            // Row offsets give each gear's top-left corner; adding half the scaled gear size turns
            // it into the centre point that the rotation transform needs.
            gearScale = offsets[index][0] * scalingFactor;
            float gearLeftOffsetX = offsets[index][1] * scalingFactor + 0.5f * gearScale * gearSize;
            float gearLeftOffsetY = (offsets[index][2]) * scalingFactor + 0.5f * gearScale * gearSize;
            gearLeft = new SharpDX.Vector2(gearLeftOffsetX + backgroundRect.Left, gearLeftOffsetY + backgroundRect.Top - headerHeight);

            float gearRightOffsetX = offsets[index][3] * scalingFactor + 0.5f * gearScale * gearSize;
            float gearRightOffsetY = offsets[index][4] * scalingFactor + 0.5f * gearScale * gearSize;
            gearRight = new SharpDX.Vector2(gearRightOffsetX + backgroundRect.Left, gearRightOffsetY + backgroundRect.Top - headerHeight);

            float posX = offsets[index][5];
            float posY = offsets[index][6];
            float posWidth = offsets[index][7];
            float posHeight = offsets[index][8];
            // The equalizer rectangle is placed relative to the tape's top-left corner, so it
            // moves along with the centred background.
            eqRect = new SharpDX.RectangleF(posX * scalingFactor + backgroundRect.Left, posY * scalingFactor + backgroundRect.Top, (float)(posWidth * scalingFactor), posHeight * scalingFactor);
            // The position track is a strip 2*scalingFactor tall along the top edge of the
            // equalizer area.
            posRect = new SharpDX.RectangleF(eqRect.X, eqRect.Y, eqRect.Width, 2f * scalingFactor);

            float textX = offsets[index][9];
            float textY = offsets[index][10];
            float textWidth = offsets[index][11];
            float textHeight = offsets[index][12];
            textRect = new SharpDX.RectangleF(textX * scalingFactor + backgroundRect.Left, textY * scalingFactor + backgroundRect.Top, textWidth * scalingFactor, textHeight * scalingFactor);
            textClipRect = new SharpDX.RectangleF(textRect.X, 0, textRect.Width, Display.Height);

            // Each tape gets a random rotation period of 1.5 to 3 seconds, expressed in
            // 100-nanosecond ticks (10,000,000 per second).
            durationOfOneRotation = (long)(10000000 * (1.5 + random.NextDouble() * 1.5));
            rotationProgress = 0;
            lastDrawTicks = -1; // Reset so next frame treats deltaTime as 0
        }

        /// <summary>
        /// Counts completed reel turns; only its fractional part is used as the angle.
        /// </summary>
        double rotationProgress = 0.0; // tracks reel angle via real elapsed time delta
        /// <summary>
        /// Extra speed added on a beat; DrawWithCoverArt lowers it by 8 per second until it reaches
        /// 0.
        /// </summary>
        float _gearSpeedBoost = 0f;
        long durationOfOneRotation = 20000000;
        long lastDrawTicks = -1;
        private readonly Random random = new Random();

        /// <summary>
        /// Draws in back-to-front order: background, gears, equalizer, position bar, title, then
        /// the translucent footer strip over the bottom of everything. The lock on metadataLock is
        /// held for the whole frame; the title section takes it again, which C# lock permits on the
        /// same thread.
        /// </summary>
        public override void DrawWithCoverArt(SharpDX.Vector2 vector, long ticks)
        {
            lock (metadataLock)
            {
            if (currentBackground != null)
            {
                Display.DrawBitmap(currentBackground, backgroundRect, 1, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
            }

            // The first frame after SetTape only records the time, so the gears don't jump by a
            // time gap that built up before the reset.
            if (lastDrawTicks < 0)
                lastDrawTicks = ticks;
            long deltaTicks = ticks - lastDrawTicks;
            lastDrawTicks = ticks;

            float deltaSec = deltaTicks / 10_000_000f;
            float speedScale = 1f + _gearSpeedBoost;
            // A boost of 2.5 falls to 0 after about 0.31 s of frames, and 1.5 falls to 0 after
            // about 0.19 s. The boost used in this frame is read before the decay.
            _gearSpeedBoost = Math.Max(0f, _gearSpeedBoost - deltaSec * 8f); // decay over ~0.3s

            if (Screen.ScreenManager.AudioProvider.IsPlaying && durationOfOneRotation > 0)
            {
                // Gears advance only while audio is playing. For example, a 0.1 s frame (1,000,000
                // ticks) with a 20,000,000-tick period and a boost of 1.5 adds 1,000,000 * 2.5 /
                // 20,000,000 = 0.125 of a turn.
                rotationProgress += (deltaTicks * (double)speedScale) / durationOfOneRotation;
            }

            // Keep within [0,1)
            double p = (rotationProgress) % 1.0;
            if (p < 0.0) p += 1.0;

            // The angle decreases as progress grows: p = 0.25 gives 270 degrees.
            float rotationDegrees = (float)((1.0 - p) * 360.0);
            // Transformation scales the gear about its origin-centred outline, rotates it, and
            // then translates it to the stored centre plus the header height, so each gear spins
            // in place.
            float headerOffset = Screen.HeaderHeight;

            // Spin each gear around its own pixel center.
            using (SharpDX.Direct2D1.TransformedGeometry leftGear = new SharpDX.Direct2D1.TransformedGeometry(Display.RenderTarget.Factory, gear, SharpDX.Matrix3x2.Transformation(gearScale, gearScale, SharpDX.MathUtil.DegreesToRadians(rotationDegrees), gearLeft.X, headerOffset + gearLeft.Y)))
            {
                Display.RenderTarget.FillGeometry(leftGear, gearBrush);
            }
            using (SharpDX.Direct2D1.TransformedGeometry rightGear = new SharpDX.Direct2D1.TransformedGeometry(Display.RenderTarget.Factory, gear, SharpDX.Matrix3x2.Transformation(gearScale, gearScale, SharpDX.MathUtil.DegreesToRadians(rotationDegrees), gearRight.X, headerOffset + gearRight.Y)))
            {
                Display.RenderTarget.FillGeometry(rightGear, gearBrush);
            }

            // Equalizer bars go in the tape's window rectangle from the current row of offsets.
            DrawEqualizer(eqRect);

            var playback = MediaPlaybackTime.Resolve(this.Screen.ScreenManager.AudioProvider);
            // The bar is skipped when elapsed time or duration is unknown, or when the duration is
            // zero, which also prevents a division by zero.
            if (playback.Elapsed.HasValue && playback.Duration.HasValue && playback.Duration.Value.TotalSeconds > 0)
            {
                float position = (float)Math.Clamp((playback.Elapsed.Value.TotalSeconds / playback.Duration.Value.TotalSeconds), 0, 1);
                float currentPosWidth = 2 * scalingFactor;
                // The marker is 2*scalingFactor wide and three times the track's height. At 30 s
                // of a 120 s track with a 78-wide track, it sits 19.5 units from the left.
                currentPosRect = new SharpDX.RectangleF(posRect.X + position * posRect.Width, posRect.Y, currentPosWidth, posRect.Height * 3);
                Display.RenderTarget.FillRectangle(posRect, Display.GetBrush(EliteBrush.Yellow));
                Display.RenderTarget.FillRectangle(currentPosRect, Display.GetBrush(EliteBrush.Red));
            }

            lock (metadataLock)
            {
                if (titleText != null)
                {
                    // Clips only horizontally, so a long title that still overflows after font
                    // shrinking is cut at the label's side edges.
                    Display.RenderTarget.PushAxisAlignedClip(textClipRect, SharpDX.Direct2D1.AntialiasMode.Aliased);
                    Display.RenderTarget.DrawTextLayout(centeredText, titleText, Display.GetBrush(EliteBrush.Black));
                    Display.RenderTarget.PopAxisAlignedClip();
                }
            }
            // Drawn after the title and bars, so the strip dims whatever lies at the bottom of the
            // display.
            Display.RenderTarget.FillRectangle(transparentBackgroundRect, transparentBackgroundBrush);
            }
        }

        /// <summary>
        /// On displays 640 or more wide, also draws cover art behind the equalizer, at half the
        /// rectangle's width, centred, clipped to the rectangle and passed 0.2.
        /// </summary>
        protected override void DrawEqualizerBackground(SharpDX.RectangleF rect)
        {
            base.DrawEqualizerBackground(rect);

            if (Display.Width >= 640)
            {
                Display.RenderTarget.PushAxisAlignedClip(rect, SharpDX.Direct2D1.AntialiasMode.Aliased);
                float coverArtSquareSize = rect.Width / 2;
                SharpDX.Vector2 vector = new SharpDX.Vector2(rect.Left + (rect.Width - coverArtSquareSize) / 2, rect.Top + (rect.Height - coverArtSquareSize) / 2);
                DrawCoverArt(vector, rect.Width / 2, 0.2f);
                Display.RenderTarget.PopAxisAlignedClip();
            }
        }

        /// <summary>
        /// Runs under metadataLock so a frame never sees a disposed or half-built titleText. It
        /// picks a new tape and lays out the title only when the displayed title text changes.
        /// </summary>
        public override void UpdateMetadata()
        {
            lock (metadataLock)
            {
                base.UpdateMetadata();

                // The short title is preferred; the station name is used when there is no short
                // title.
                string newTitle = Screen.ScreenManager.AudioProvider.ShortTitle ?? Screen.ScreenManager.AudioProvider.CurrentStation;

                if (newTitle != null && newTitle != existingTitle)
                {
                    // The tape is hashed from CurrentTitle only when title, song and artist are
                    // all known, otherwise from the station, otherwise from Source. The remainder
                    // is taken before Math.Abs, so the result stays in 0..22: a hash of -47 gives
                    // -47 % 23 = -1, and Abs makes it tape 1.
                    int cassIndex = Math.Abs(StableHash(
                        Screen.ScreenManager.AudioProvider.CurrentTitle != null && Screen.ScreenManager.AudioProvider.CurrentSong != null && Screen.ScreenManager.AudioProvider.CurrentArtist != null
                            ? Screen.ScreenManager.AudioProvider.CurrentTitle
                        : Screen.ScreenManager.AudioProvider.CurrentStation != null ? Screen.ScreenManager.AudioProvider.CurrentStation
                        : Screen.ScreenManager.AudioProvider.Source) % CassetteCount);
                    // SetTape runs before the text layout because it sets the textRect that the
                    // layout is fitted into.
                    SetTape(cassIndex);
                    existingTitle = newTitle;
                    // The starting size grows with the display: 30 at scale 1, 45 at scale 2.
                    float fontSize = scalingFactor * 15 + 15;

                    // Shrinks the font by 2 until the wrapped layout fits textRect. From 30 it
                    // tries 30, 28, … down to 6 and then stops, keeping the size-6 layout even if
                    // it still overflows.
                    while (fontSize > 4)
                    {
                        titleText?.Dispose();
                        titleText = Display.DXManager.CreateTextLayout(
                            EliteFont.RockSalt,
                            fontSize,
                            newTitle,
                            SharpDX.DirectWrite.TextAlignment.Center,
                            SharpDX.DirectWrite.WordWrapping.Wrap,
                            textRect.Width,
                            textRect.Height
                        );

                        if (titleText.Metrics.Width <= textRect.Width && titleText.Metrics.Height <= textRect.Height)
                            break;

                        fontSize -= 2;
                    }

                    // Horizontal centring comes from the layout's Center alignment. The x offset
                    // only moves text right when glyphs overhang the left edge, and y centres the
                    // measured text height in textRect.
                    centeredText = new SharpDX.Vector2(
                        textRect.X + Math.Max(0, titleText.OverhangMetrics.Left),
                        textRect.Y + (textRect.Height - titleText.Metrics.Height) / 2);

                }
                else if (newTitle == null)
                {
                    // With no title or station, the screen goes back to tape 0 with no label.
                    // Clearing existingTitle makes the next non-null title count as a change.
                    SetTape(0);
                    titleText?.Dispose();
                    titleText = null;
                    existingTitle = null;
                }
            }
        }

        /// <summary>
        /// Releases the Direct2D resources this class created and nulls each field, so a repeated
        /// call skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                currentBackground?.Dispose();
                currentBackground = null;

                gear?.Dispose();
                gear = null;

                titleText?.Dispose();
                titleText = null;

                transparentBackgroundBrush?.Dispose();
                transparentBackgroundBrush = null;

                gearBrush?.Dispose();
                gearBrush = null;
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The boost is set, not added, so back-to-back beats don't stack: a bass drop gives a
        /// speed scale of 3.5 and any other beat gives 2.5, before decay.
        /// </summary>
        protected override void OnBeatDetected(object sender, BeatDetectedEventArgs e)
        {
            base.OnBeatDetected(sender, e);
            // Bass drop beats cause a brief spin-up
            _gearSpeedBoost = e.BeatType == BeatType.BassDrop ? 2.5f : 1.5f;
        }
        /// <summary>
        /// Builds one origin-centred gear outline, which each frame transforms for both reels.
        /// </summary>
        private void CreateGearGeometry()
        {
            gear = new SharpDX.Direct2D1.PathGeometry(Display.RenderTarget.Factory);
            using (SharpDX.Direct2D1.GeometrySink sink = gear.Open())
            {
                // The first figure is a closed outline of four curves around the origin, with a
                // radius of about 50.
                sink.BeginFigure(new(0.21157391f, -49.968796f), SharpDX.Direct2D1.FigureBegin.Filled);
                sink.AddBeziers([new(){ Point1 = new(-32.211784f, -51.199543f), Point2 = new(-58.27197f, -15.782677f), Point3 = new(-47.55336f, 14.793886f)},
                                 new(){ Point1 = new(-39.14146f, 46.1069f), Point2 = new(2.3846536f, 60.5881f), Point3 = new(28.442753f, 41.2792f)},
                                 new(){ Point1 = new(55.887596f, 23.990381f), Point2 = new(57.444004f, -19.950912f), Point3 = new(31.291084f, -39.13744f)},
                                 new(){ Point1 = new(22.543364f, -46.114697f),Point2 = new(11.400188f,-49.996693f),    Point3 = new(0.21157391f,-49.968796f)}
                                ]);
                sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
                // The second figure is the inner cut-out with notches. Segments whose control
                // points lie on one line draw straight edges. No fill mode is set, so Direct2D's
                // default alternate mode leaves the area inside both figures unfilled.
                sink.BeginFigure(new SharpDX.Vector2(-6.830316f, -41.036148f), SharpDX.Direct2D1.FigureBegin.Filled);
                sink.AddBeziers([new(){ Point1 = new(-6.830316f, -36.405704f), Point2 = new(-6.830316f, -31.775265f), Point3 = new(-6.830316f, -27.144823f)},
                                 new(){ Point1 = new(-2.1355891f, -27.144823f), Point2 = new(2.5591369f, -27.144823f),  Point3 = new(7.253864f, -27.144823f)},
                                 new(){ Point1 = new(7.253864f, -31.761066f),   Point2 = new(7.253864f, -36.37741f),     Point3 = new(7.253864f, -40.993656f)},
                                 new(){ Point1 = new(15.951683f, -39.545654f),  Point2 = new(28.625418f, -33.477013f),   Point3 = new(31.419203f, -26.240911f)},
                                 new(){ Point1 = new(27.65258f, -24.066761f),   Point2 = new(23.885962f, -21.892511f),   Point3 = new(20.11934f, -19.71836f)},
                                 new(){ Point1 = new(22.466639f, -15.653303f),  Point2 = new(24.813934f, -11.588245f),   Point3 = new(27.16123f, -7.523187f)},
                                 new(){ Point1 = new(31.186834f, -9.846806f),   Point2 = new(35.212437f, -12.170525f),   Point3 = new(39.238037f, -14.494143f)},
                                 new(){ Point1 = new(42.421223f, -6.196062f),   Point2 = new(43.456257f, 7.778439f),     Point3 = new(38.551746f, 13.90517f)},
                                 new(){ Point1 = new(34.75491f, 11.713524f),    Point2 = new(30.958069f, 9.521878f),     Point3 = new(27.16123f, 7.3302317f)},
                                 new(){ Point1 = new(24.813934f, 11.39529f),    Point2 = new(22.466639f, 15.460348f),    Point3 = new(20.11934f, 19.525406f)},
                                 new(){ Point1 = new(24.181448f, 21.870121f),   Point2 = new(28.243557f, 24.214935f),    Point3 = new(32.305664f, 26.559649f)},
                                 new(){ Point1 = new(26.681437f, 33.448025f),   Point2 = new(14.995324f, 41.443665f),    Point3 = new(7.253864f, 40.22952f)},
                                 new(){ Point1 = new(7.253864f, 35.803635f),    Point2 = new(7.253864f, 31.377851f),     Point3 = new(7.253864f, 26.951967f)},
                                 new(){ Point1 = new(2.5591369f, 26.951967f),   Point2 = new(-2.1355891f, 26.951967f),   Point3 = new(-6.830316f, 26.951967f)},
                                 new(){ Point1 = new(-6.830316f, 31.646397f),   Point2 = new(-6.830316f, 36.340923f),    Point3 = new(-6.830316f, 41.03535f)},
                                 new(){ Point1 = new(-15.595136f, 39.582054f),  Point2 = new(-28.333286f, 33.439926f),   Point3 = new(-31.13244f, 26.127039f)},
                                 new(){ Point1 = new(-27.320225f, 23.926495f),  Point2 = new(-23.508007f, 21.72595f),    Point3 = new(-19.695791f, 19.525406f)},
                                 new(){ Point1 = new(-22.043089f, 15.460348f),  Point2 = new(-24.390385f, 11.39529f),   Point3 = new(-26.737682f, 7.3302317f)},
                                 new(){ Point1 = new(-30.78508f, 9.666548f),    Point2 = new(-34.832478f, 12.002964f),   Point3 = new(-38.879875f, 14.33928f)},
                                 new(){ Point1 = new(-42.031292f, 6.010505f),   Point2 = new(-42.99f, -7.9251037f),     Point3 = new(-38.0576f, -14.057234f)},
                                 new(){ Point1 = new(-34.28429f, -11.879185f),  Point2 = new(-30.510986f, -9.701236f),   Point3 = new(-26.737682f, -7.523187f)},
                                 new(){ Point1 = new(-24.390385f, -11.588245f), Point2 = new(-22.043089f, -15.653303f),  Point3 = new(-19.695791f, -19.71836f)},
                                 new(){ Point1 = new(-23.716578f, -22.039282f), Point2 = new(-27.737364f, -24.3603f),    Point3 = new(-31.75815f, -26.68122f)},
                                 new(){ Point1 = new(-25.497486f, -34.221256f), Point2 = new(-16.49498f, -39.405582f),   Point3 = new(-6.830316f, -41.036148f)}
                                 ]);
                sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
                // The sink must be closed before the geometry is drawn; the using block then
                // releases it.
                sink.Close();
            }

        }
    }
}
