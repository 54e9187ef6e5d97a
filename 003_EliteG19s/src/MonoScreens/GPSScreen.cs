/*
 * Draws a monochrome GPS screen with a rotating arrow that eases toward the current heading cue.
 * Beside it are rows for position or target coordinates, distance, and either ETA or the race
 * timer and score. GPS manager and race events rebuild the value texts under textLock, and
 * DrawScreen reads them each frame under the same lock. Race feedback becomes full-screen
 * animations (go to start, countdown lights, checkpoint, finish), run through the display's
 * synchronized executor. The race orchestrator comes from the screen manager when it has one;
 * otherwise this screen creates it and disposes it along with itself.
 */
using EliteG19s.GPS;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Globalization;
using System.Linq;
using FontStyle = System.Drawing.FontStyle;

namespace EliteG19s.MonoScreens
{
    /// <summary>
    /// The options string is only read on activation, where "set target" starts the target
    /// animation; CreateDefaultOptions returns null, so nothing is requested by default.
    /// </summary>
    public class GPSScreen : MonoScreen<string>
    {
        private readonly DisplayText distanceLabel;
        private DisplayText distanceText;
        private DisplayText etaText;
        private DisplayText timeText;
        private DisplayText scoreLabel;
        private DisplayText scoreText;
        private DisplayText label;
        private readonly DisplayText posLabel;
        private readonly DisplayText targetLabel;
        private DisplayText targetLatLonText;
        /// <summary>
        /// Guards the swapping of label, targetLatLonText, distanceText and etaText between the
        /// event handlers and DrawScreen, so a text is never disposed while it is being drawn.
        /// </summary>
        private readonly object textLock = new object();
        private readonly DisplayText timeLabel;
        private readonly DisplayText etaLabel;
        private readonly PathGeometry arrowGeometry;
        private readonly MonoGpsLayout monoLayout;
        /// <summary>
        /// The angle in radians that is actually drawn; each frame eases it toward
        /// targetArrowAngle, which only the GPS update handler sets from the heading cue.
        /// </summary>
        private float currentArrowAngle;
        private float targetArrowAngle;
        /// <summary>
        /// Whole-second timer value last rendered into timeText; -1 means none, which forces a
        /// rebuild the next time the timer shows.
        /// </summary>
        private int lastTime = -1;
        private readonly float arrowScale;
        private readonly float rightColumn;
        private Vector2 arrowPosition;
        private RaceCountdownProgressAnimation countdownAnim;
        private readonly RaceExperienceOrchestrator raceExperience;
        /// <summary>
        /// True only when this screen built its own orchestrator, and only then does Dispose
        /// dispose it.
        /// </summary>
        private readonly bool ownsRaceExperience;
        /// <summary>
        /// Cached score string, compared ordinally so that scoreText is recreated only when the
        /// score text really changes.
        /// </summary>
        private string lastScoreTextValue;

        public GPSScreen(Display display) : base("GPS", display)
        {
            posLabel = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "Pos:");
            targetLabel = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "To:");
            distanceLabel = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "Dist:");
            timeLabel = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "Time:");
            etaLabel = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "ETA:");
            // Row 0 shows the same value column with either "Pos:" or "To:", depending on whether
            // targetLatLonText last came from the current position or from a waypoint.
            label = posLabel;
            // The label column is as wide as the widest of the five labels and "SCORE", so the
            // value column stays clear of the score label even though that label is created later.
            var labelColumnWidth = new[] { posLabel, targetLabel, distanceLabel, timeLabel, etaLabel }
                .Max(text => text.Metrics.Width);
            labelColumnWidth = Math.Max(labelColumnWidth, DisplayTextFitting.MeasureWidth(
                this.Display,
                MonoFontPolicy.GetFont(MonoFontRole.Compact),
                FontSize.Mono,
                "SCORE"));
            // The layout is measured once from the display size; the rows, value column, arrow
            // scale and arrow centre all come from it.
            this.monoLayout = MonoGpsLayoutPolicy.Measure(this.Display.Width, this.Display.Height, labelColumnWidth);
            this.rightColumn = this.monoLayout.ValueColumnX;
            distanceText = CreateValueText("n/a");
            etaText = CreateValueText("n/a");
            targetLatLonText = CreateValueText("n/a");

            // Prefers the orchestrator shared by the screen manager and builds one on the GPS
            // manager only when none exists.
            raceExperience = this.ScreenManager.RaceExperience
                ?? new RaceExperienceOrchestrator(this.ScreenManager.GPSManager);
            ownsRaceExperience = this.ScreenManager.RaceExperience == null;
            this.ScreenManager.GPSManager.UpdateReceived += GPSManager_UpdateReceived;
            this.ScreenManager.GPSManager.NewWaypoint += GPSManager_NewWaypoint;
            this.ScreenManager.GPSManager.WaypointReached += GPSManager_WaypointReached;
            // Created up front so that countdownAnim is never null when a progress update or
            // Dispose reaches it before any CountdownStarted.
            countdownAnim = new RaceCountdownProgressAnimation(display);

            raceExperience.FeedbackRaised += RaceExperience_FeedbackRaised;

            arrowGeometry = new PathGeometry(display.RenderTarget.Factory);

            // Builds an arrow polygon in local units centred on the origin, with its tip at
            // (0,-50), its head ±40 wide at y=15 and a shaft ±10 wide down to y=50. The arrow
            // points up in Direct2D's y-down space, and it rotates about its middle in DrawScreen.
            using (var sink = arrowGeometry.Open())
            {
                sink.BeginFigure(new Vector2(-10, 50), FigureBegin.Filled);
                sink.AddLines(new Vector2[] { new Vector2(-10, 15), new Vector2(-40, 15), new Vector2(0, -50), new Vector2(40, 15), new Vector2(10, 15), new Vector2(10, 50), new Vector2(-10, 50) });
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            this.arrowScale = this.monoLayout.ArrowScale;
            this.arrowPosition = this.monoLayout.ArrowCenter;
            OnActivated += GPSScreen_OnActivated;
        }
        protected override string CreateDefaultOptions()
        {
            return null;
        }

        /// <summary>
        /// Detaches every GPS and feedback handler so the managers stop calling into this screen.
        /// </summary>
        public override void StopScreen()
        {
            this.ScreenManager.GPSManager.UpdateReceived -= GPSManager_UpdateReceived;
            this.ScreenManager.GPSManager.NewWaypoint -= GPSManager_NewWaypoint;
            this.ScreenManager.GPSManager.WaypointReached -= GPSManager_WaypointReached;
            raceExperience.FeedbackRaised -= RaceExperience_FeedbackRaised;
        }

        /// <summary>
        /// Runs on the display's synchronized executor and drops all feedback while the display is
        /// unavailable. The kinds are tested in order and each match returns. A null event or
        /// feedback matches nothing and does nothing, and ReadyToStart and RaceStarted produce no
        /// animation.
        /// </summary>
        private void RaceExperience_FeedbackRaised(object sender, RaceTransientFeedbackEventArgs e)
        {
            this.Display.ExecuteSynchronized(() =>
            {
                if (!this.Display.IsAvailable)
                {
                    return;
                }

                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.GoToStart)
                {
                    this.Display.ShowMessage(new RaceGotoStartAnimation(this.Display, new RaceGotoStartEventArgs()));
                    return;
                }
                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.ReadyToStart
                    || e?.Feedback?.Kind == RaceTransientFeedbackKind.RaceStarted)
                {
                    return;
                }
                // Replaces the countdown animation with a fresh one whose scene holds its own
                // brushes. SecondsLeft 4 draws all four lights white.
                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.CountdownStarted)
                {
                    countdownAnim?.Dispose();
                    countdownAnim = new RaceCountdownProgressAnimation(this.Display);
                    countdownAnim.SecondsLeft = 4;
                    SetAnimation(countdownAnim);
                    return;
                }
                // Progress is applied only when a count is present, and it updates the running
                // animation in place, because SecondsLeft writes through to its scene.
                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.CountdownProgress && e.Feedback.CountdownSecondsLeft.HasValue)
                {
                    countdownAnim.SecondsLeft = e.Feedback.CountdownSecondsLeft.Value;
                    return;
                }
                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.Checkpoint)
                {
                    // Checkpoint fields that are missing default to 0, except the altitude
                    // multiplier, which defaults to 1.0.
                    this.Display.ShowMessage(new RaceCheckpointAnimation(this.Display, new RaceCheckpointEventArgs
                    {
                        PointsEarned = e.Feedback.PointsEarned ?? 0,
                        TotalScore = e.Feedback.TotalScore ?? 0,
                        AverageAltitude = e.Feedback.AverageAltitude ?? 0,
                        AltitudeMultiplier = e.Feedback.AltitudeMultiplier ?? 1.0,
                        CheckpointIndex = e.Feedback.CheckpointIndex ?? 0
                    }));
                    return;
                }

                if (e?.Feedback?.Kind == RaceTransientFeedbackKind.Finish)
                {
                    // A missing total time falls back to TimeSpan.Zero, and a missing score or
                    // checkpoint count falls back to 0.
                    this.Display.ShowMessage(new RaceFinishAnimation(this.Display, new RaceFinishEventArgs
                    {
                        FinalScore = e.Feedback.TotalScore ?? 0,
                        TotalTime = e.Feedback.TotalTime ?? TimeSpan.Zero,
                        CheckpointsCompleted = e.Feedback.CheckpointsCompleted ?? 0
                    }));
                }
            });
        }

        /// <summary>
        /// A full-screen animation made of one text popup scene.
        /// </summary>
        private class RaceGotoStartAnimation : EliteG19s.Animations.DisplayAnimation
        {
            internal RaceGotoStartAnimation(Display display, RaceGotoStartEventArgs a) : base(display)
            {
                Scenes.Add(new EliteG19s.Animations.TextPopupAnimationScene(display, "GO TO START AND WAIT FOR GREEN", 2));
                IsFullScreen = true;
            }
        }

        /// <summary>
        /// A full-screen animation holding a single light scene, whose count is set through
        /// SecondsLeft.
        /// </summary>
        private class RaceCountdownProgressAnimation : EliteG19s.Animations.DisplayAnimation
        {
            internal RaceCountdownProgressAnimation(Display display) : base(display)
            {
                IsReusable = true;
                var scene = new Scene(display, 4);
                Scenes.Add(scene);
                IsFullScreen = true;
            }

            // Expose write-through property that forwards to the single Scene
            internal int SecondsLeft
            {
                // Reads and writes the first Scene; First throws if the animation holds no Scene.
                get => Scenes.OfType<Scene>()!.First().SecondsLeft;
                set => Scenes.OfType<Scene>()!.First().SecondsLeft = value;
            }

            /// <summary>
            /// Four round lights across the vertical middle of the display; a light takes its
            /// colour once the count drops to its index or below, and stays white before that.
            /// </summary>
            private class Scene : EliteG19s.Animations.AnimationScene
            {
                private readonly Ellipse[] lights;
                private SharpDX.Direct2D1.RadialGradientBrush[] brushes;
                private GradientStopCollection[] stopCollections;
                public int SecondsLeft;

                internal Scene(Display display, int secondsLeft) : base(display)
                {
                    this.SecondsLeft = secondsLeft;
                    // The scene lasts half a second longer than the starting count, so a count of
                    // 4 gives 4.5 seconds.
                    SetDurationInSeconds(secondsLeft + 0.5);
                    // For a 160-pixel-wide display, radius is 5 and spacing is 32.
                    float radius = display.Width / 32f;
                    float spacing = display.Width * 0.2f;
                    lights = new Ellipse[4];
                    brushes = new SharpDX.Direct2D1.RadialGradientBrush[4];
                    stopCollections = new GradientStopCollection[4];
                    float y = display.Height / 2f;
                    for (int i = 0; i < lights.Length; i++)
                    {
                        // Light i sits at (4 - i) * spacing, so with spacing 32, lights 0 to 3 sit
                        // at x 128, 96, 64 and 32; the green light 0 is the rightmost.
                        float x = (4 - i) * spacing;
                        var center = new Vector2(x, y);
                        lights[i] = new Ellipse(center, radius, radius);
                        (SharpDX.Direct2D1.RadialGradientBrush brush, GradientStopCollection stops) = CreateBrush(display.DXManager.GetTransformedColor(i == 0 ? EliteColors.Green : EliteColors.Red), 60, center, radius);
                        brushes[i] = brush;
                        stopCollections[i] = stops;
                    }
                }

                /// <summary>
                /// Lightens the base colour by raising its HSL luminosity by brightnessDelta, puts
                /// that lighter colour at the centre stop and the base colour at the edge, and
                /// returns the stop collection with the brush so that Dispose can release both.
                /// </summary>
                private (RadialGradientBrush brush, GradientStopCollection stops) CreateBrush(Vector4 baseColor, int brightnessDelta, Vector2 center, float radius)
                {
                    var hslColor = (HSLColor)baseColor.ToWindowsColor();
                    var lum = hslColor.Luminosity;
                    hslColor.Luminosity = lum + brightnessDelta;
                    var color = ((System.Drawing.Color)hslColor).ToSharpDXColor();
                    var gradientStops = new GradientStopCollection(Display.RenderTarget, [
                            new GradientStop { Position = 0f, Color = color },
                        new GradientStop { Position = 1f, Color = baseColor.ToSharpDXColor() },
                    ]);
                    var brush = new SharpDX.Direct2D1.RadialGradientBrush(
                        Display.RenderTarget,
                        new RadialGradientBrushProperties { Center = center, RadiusX = radius, RadiusY = radius },
                        gradientStops
                    );
                    return (brush, gradientStops);
                }

                /// <summary>
                /// With SecondsLeft 2, lights 2 and 3 fill red while lights 0 and 1 stay white; at
                /// 0 every light is coloured, including the green light 0. Every light gets a black
                /// outline, and the vector passes through unchanged.
                /// </summary>
                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    var stroke = Display.GetBrush(EliteBrush.Black);

                    var filler = Display.GetBrush(EliteBrush.White);
                    for (int i = 0; i < lights.Length; i++)
                    {
                        var brush = i >= SecondsLeft ? brushes[i] : filler;
                        Display.RenderTarget.FillEllipse(lights[i], brush);
                        Display.RenderTarget.DrawEllipse(lights[i], stroke);
                    }
                    return vector;
                }

                /// <summary>
                /// Releases each stop collection and brush pair built in the constructor, then
                /// drops the arrays.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                    if (disposing)
                    {
                        for (int i = 0; i < brushes.Length; i++)
                        {
                            stopCollections[i].Dispose();
                            brushes[i].Dispose();
                        }

                        brushes = null;
                        stopCollections = null;
                    }
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// A full-screen "CHECKPOINT" popup whose duration RacePresentationRules derives from the
        /// checkpoint arguments.
        /// </summary>
        private class RaceCheckpointAnimation : EliteG19s.Animations.DisplayAnimation
        {
            internal RaceCheckpointAnimation(Display display, RaceCheckpointEventArgs a) : base(display)
            {
                Scenes.Add(new EliteG19s.Animations.TextPopupAnimationScene(display, "CHECKPOINT",
                    MonoFontPolicy.GetFont(MonoFontRole.Compact),
                    FontSize.MediumLarge, EliteG19s.GPS.RacePresentationRules.GetCheckpointAnimationSeconds(a)));
                IsFullScreen = true;
            }
        }

        private class RaceFinishAnimation : EliteG19s.Animations.DisplayAnimation
        {
            internal RaceFinishAnimation(Display display, RaceFinishEventArgs a) : base(display)
            {
                Scenes.Add(new Scene(display));
                IsFullScreen = true;
            }

            /// <summary>
            /// Slides "Finish" in from the right edge to the horizontal centre with an exponential
            /// ease-out over 5 seconds.
            /// </summary>
            private class Scene : EliteG19s.Animations.AnimationScene
            {
                private readonly DisplayText finishText;
                private readonly float deltaX;

                public Scene(Display display) : base(display)
                {
                    finishText = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.MediumLarge, "Finish");
                    // deltaX is the offset from a start at x = display width to the centred x. For
                    // a width of 160 and text 40 wide, the centre is 60, so deltaX is -100.
                    deltaX = (display.Width - finishText.Metrics.Width) / 2 - display.Width;
                    SetDurationInSeconds(5);
                }

                protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
                {
                    var x = EliteG19s.Utilities.EasingFunctions.EaseOutExpo(ticksInScene, this.Display.Width, deltaX, Duration);

                    var y = (Display.Height - finishText.Metrics.Height) / 2;
                    finishText.Draw(new Vector2(x, y), Display.GetBrush(EliteBrush.Black));
                    return vector;
                }

                protected override void Dispose(bool disposing)
                {
                    if (disposing)
                    {
                        finishText?.Dispose();
                    }

                    base.Dispose(disposing);
                }
            }
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            vector.X = 2;

            // Angles within NearEqual tolerance snap to the target, which stops endless tiny
            // steps.
            if (MathUtil.NearEqual(currentArrowAngle,targetArrowAngle))
            {
                currentArrowAngle = targetArrowAngle;
            } else
            {
                // Calculate the difference in angles, accounting for wrap-around
                var angleDifference = targetArrowAngle - currentArrowAngle;
                // For example, with current 6.0 and target 0.2 the raw difference is -5.8, which
                // wraps to about 0.483. The arrow then turns forward through 2π instead of
                // spinning back almost a full turn.
                if (angleDifference < -MathF.PI)
                {
                    angleDifference += 2 * MathF.PI;
                }
                else if (angleDifference > MathF.PI)
                {
                    angleDifference -= 2 * MathF.PI;
                }

                // Smoothly adjust the current angle towards the target angle
                currentArrowAngle += 0.1f * angleDifference; // 0.1f is the adjustment factor

                // Normalize the angle to be within [0, 2 * PI]
                if (currentArrowAngle < 0)
                {
                    currentArrowAngle += 2 * MathF.PI;
                }
                else if (currentArrowAngle > 2 * MathF.PI)
                {
                    currentArrowAngle -= 2 * MathF.PI;
                }
            }

            Brush brush = Display.GetBrush(EliteBrush.Black);

            // Scales, then rotates by the eased angle, then translates to the arrow centre taken
            // from the layout.
            Matrix3x2 transform = Matrix3x2.Transformation(arrowScale, arrowScale,currentArrowAngle, arrowPosition.X, arrowPosition.Y);
       

            // The transformed geometry is rebuilt each frame from the shared arrowGeometry and
            // released at the end of the using block.
            using (TransformedGeometry transformedGeometry = new TransformedGeometry(Display.RenderTarget.Factory, arrowGeometry, transform))
            {
                // The arrow is drawn solid while GPS data is being received and as an outline only
                // otherwise.
                if (ScreenManager.GPSManager.IsReceiving)
                {
                    Display.RenderTarget.FillGeometry(transformedGeometry, brush);
                }
                else
                {
                    Display.RenderTarget.DrawGeometry(transformedGeometry, brush);
                }
            }

            lock (textLock)
            {
                // Rows: 0 is position or target, 1 is distance, 2 is the race timer during an
                // active race with a timer and ETA otherwise, and 3 is the score.
                var presentation = raceExperience.GetCurrentPresentation();
                RectangleF infoBounds = this.monoLayout.GetRowBounds(0);
                label.Draw(new Vector2(infoBounds.Left, infoBounds.Top), brush);
                targetLatLonText.Draw(new Vector2(rightColumn, infoBounds.Top), brush);

                RectangleF distanceBounds = this.monoLayout.GetRowBounds(1);
                distanceLabel.Draw(new Vector2(distanceBounds.Left, distanceBounds.Top), brush);
                distanceText.Draw(new Vector2(rightColumn, distanceBounds.Top), brush);
                if (presentation.TimerVisible)
                {
                    // The timer text is rebuilt only when its whole-second value changes, with
                    // negatives clamped to 0; 12.9 s and 12.1 s both give 12 and reuse the
                    // existing text.
                    var seconds = Math.Max(0, (int)presentation.Timer.TotalSeconds);
                    if (seconds != lastTime || timeText == null)
                    {
                        timeText?.Dispose();
                        lastTime = seconds;
                        timeText = CreateValueText(presentation.TimerText);
                    }
                }
                else
                {
                    // A hidden timer releases its text and resets lastTime, so the next visible
                    // frame rebuilds it.
                    timeText?.Dispose();
                    timeText = null;
                    lastTime = -1;
                }

                // An active race whose timer text does not yet exist still shows the ETA row.
                if (presentation.HasActiveRace && timeText != null)
                {
                    RectangleF timeBounds = this.monoLayout.GetRowBounds(2);
                    timeLabel.Draw(new Vector2(timeBounds.Left, timeBounds.Top), brush);
                    timeText.Draw(new Vector2(rightColumn, timeBounds.Top), brush);
                    if (presentation.ScoreVisible)
                    {
                        // Created lazily the first time a score is visible; its width was already
                        // reserved in the constructor.
                        if (scoreLabel == null)
                        {
                            scoreLabel = this.Display.CreateText(
                                MonoFontPolicy.GetFont(MonoFontRole.Compact),
                                FontSize.Mono,
                                "SCORE");
                        }
                        if (scoreText == null || !string.Equals(lastScoreTextValue, presentation.ScoreText, StringComparison.Ordinal))
                        {
                            scoreText?.Dispose();
                            lastScoreTextValue = presentation.ScoreText;
                            scoreText = CreateValueText(presentation.ScoreText);
                        }

                        RectangleF scoreBounds = this.monoLayout.GetRowBounds(3);
                        scoreLabel.Draw(new Vector2(scoreBounds.Left, scoreBounds.Top), brush);
                        scoreText.Draw(new Vector2(rightColumn, scoreBounds.Top), brush);
                    }
                    else
                    {
                        // Clearing the cache forces a rebuild when the score shows again.
                        lastScoreTextValue = null;
                        scoreText?.Dispose();
                        scoreText = null;
                    }
                } else
                {
                    RectangleF etaBounds = this.monoLayout.GetRowBounds(2);
                    etaLabel.Draw(new Vector2(etaBounds.Left, etaBounds.Top), brush);
                    etaText.Draw(new Vector2(rightColumn, etaBounds.Top), brush);
                }
            }
        }

        private void GPSManager_UpdateReceived(object sender, EliteG19s.GPS.UpdateReceivedEventArgs e)
        {
            // Set outside the lock; DrawScreen picks it up on the next frame.
            targetArrowAngle = raceExperience.CurrentHeadingCue.ArrowAngleRadians;
            lock (textLock)
            {
                // A null distance text shows as "n/a".
                var distanceValueText = GPSUtil.CreateDistanceText(e.DistanceToNextWaypoint) ?? "n/a";
                distanceText?.Dispose();
                distanceText = CreateValueText(distanceValueText);

                etaText?.Dispose();
                etaText = CreateValueText(GPSUtil.CreateETAText(e.ETA));
                // A negative distance puts the current position in row 0 under "Pos:"; otherwise
                // row 0 keeps the target shown by UpdateNavTarget.
                if(e.DistanceToNextWaypoint < 0)
                {
                    string posValue;
                    var position = e.CurrentPosition;

                    if (position.IsUnknown)
                    {
                        posValue = "n/a";
                    }
                    else
                    {
                        // Formats each value with a sign, three integer digits and four decimals,
                        // and a space in place of the sign for zero, so 51.5 becomes "+051.5000".
                        // The invariant culture keeps '.' as the decimal point, so the comma
                        // between latitude and longitude stays unambiguous.
                        posValue = position.Latitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture)
                            + "," + position.Longitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                    }
                    targetLatLonText?.Dispose();
                    targetLatLonText = CreateValueText(posValue);
                    label = posLabel;
                }

            }

        }

        /// <summary>
        /// Shows the waypoint's coordinates, or "n/a" when the position is unknown, in row 0 under
        /// the "To:" label.
        /// </summary>
        private void UpdateNavTarget(Position pos)
        {
            lock (textLock)
            {
                string targetValue;
                if (pos.IsUnknown)
                {
                    targetValue = "n/a";
                }
                else
                {
                    targetValue = pos.Latitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture)
                                  + "," + pos.Longitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                }
                targetLatLonText?.Dispose();
                targetLatLonText = CreateValueText(targetValue);
                label = targetLabel;
            }
        }

        /// <summary>
        /// Every value goes through here: it is first shortened to fit the value column in the
        /// numeric font, then laid out without wrapping in a box of column width by row height, so
        /// all values line up at rightColumn.
        /// </summary>
        private DisplayText CreateValueText(string text)
        {
            var fittedText = DisplayTextFitting.FitToWidth(
                this.Display,
                MonoFontPolicy.GetFont(MonoFontRole.Numeric),
                FontSize.Mono,
                text,
                monoLayout.ValueColumnWidth);
            return this.Display.CreateTextNoWrap(
                MonoFontPolicy.GetFont(MonoFontRole.Numeric),
                FontSize.Mono,
                fittedText,
                monoLayout.ValueColumnWidth,
                monoLayout.RowHeight);
        }

        private void GPSManager_WaypointReached(object sender, EliteG19s.GPS.WaypointReachedEventArgs e)
        {
        }

        private void GPSManager_NewWaypoint(object sender, EliteG19s.GPS.NewWaypointEventArgs e)
        {
            UpdateNavTarget(e.Waypoint);
        }


        /// <summary>
        /// Options are read once and cleared, so the set-target animation runs only for the
        /// activation that asked for it.
        /// </summary>
        private void GPSScreen_OnActivated(object sender, EventArgs e)
        {
            var opt = Options;
            Options = null;
            if (opt != null && opt == "set target")
            {
                SetAnimation(new Screens.GPS.SetTargetAnimation(this));
            }
            // The target is refreshed before the last GPS update is resent, so a resent update
            // with negative distance can still replace row 0 with the current position.
            UpdateNavTarget(ScreenManager.GPSManager.Waypoint);
            ScreenManager.GPSManager.ResendLastUpdate();

        }

        /// <summary>
        /// Releases the texts, geometry and countdown animation, detaches the feedback handler, and
        /// disposes the orchestrator only when this screen created it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                countdownAnim.Dispose();
                distanceLabel?.Dispose();
                distanceText?.Dispose();
                etaText?.Dispose();
                timeText?.Dispose();
                scoreLabel?.Dispose();
                scoreText?.Dispose();
                label?.Dispose();
                posLabel?.Dispose();
                targetLabel?.Dispose();
                targetLatLonText?.Dispose();
                timeLabel?.Dispose();
                raceExperience.FeedbackRaised -= RaceExperience_FeedbackRaised;
                if (ownsRaceExperience)
                {
                    raceExperience.Dispose();
                }
                etaLabel?.Dispose();
                arrowGeometry?.Dispose();
            }
        }
    }
}
