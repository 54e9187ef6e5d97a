/*
 * Draws a planetary navigation screen: a compass ring with an arrow pointing toward the current
 * waypoint, the target or own coordinates, distance, ETA or race details, and an optional map
 * view. GPS manager events rebuild the text objects and set the arrow's target angle and compass
 * label directions. Each frame, DrawScreen eases the arrow toward that angle and draws everything.
 * The handlers and DrawScreen share the text objects under textLock. Race feedback events start
 * animations through Display.ExecuteSynchronized. Displays shorter than 300 px get a compact
 * layout without compass ring or buttons; taller ones get a large compass, a button column and the
 * map mode driven by GpsPathRenderer.
 */
using EliteG19s.GPS;
using EliteG19s.Screens.Buttons;
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Globalization;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Screen options are plain strings; the only value acted on is "set target", which
    /// GPSScreen_OnActivated reads and then clears.
    /// </summary>
    public class GPSScreen : RegularScreen<string>
    {
        public const string NAME = "GPS";

        /// <summary>
        /// Fixed heading text, chosen in the constructor by display width.
        /// </summary>
        private readonly DisplayText title;
        private readonly DisplayText distanceLabel, etaLabel;
        /// <summary>
        /// Value texts that are disposed and rebuilt whenever their content changes; the
        /// race-related ones stay null until DrawScreen first needs them.
        /// </summary>
        private DisplayText distanceText, etaText, bearingText, timeText, scoreLabel, scoreText, raceLabel, raceText, statusLabel, statusText;
        /// <summary>
        /// Points at either posLabel or targetLabel and heads the coordinate block. UpdateNavTarget
        /// switches it to targetLabel, and UpdateReceived switches it back to posLabel when there
        /// is no waypoint distance.
        /// </summary>
        private DisplayText label;
        /// <summary>
        /// Name of the marked target, if it has one; discarded in DrawScreen as soon as the block
        /// shows the own position again.
        /// </summary>
        private DisplayText posNameText;
        private readonly DisplayText posLabel, northText, southText, eastText, westText, targetLabel;
        private readonly DisplayText targetLatLabel, targetLonLabel, targetAltLabel;
        private DisplayText targetLatText, targetLonText, targetAltText;
        private readonly DisplayText timeLabel;
        /// <summary>
        /// X coordinate where value texts start: the widest label that shares a row with a value,
        /// plus 14 px.
        /// </summary>
        private readonly float rightColumn;
        private readonly PathGeometry arrowGeometry;
        /// <summary>
        /// Arrow rotation in radians; currentArrowAngle moves 10% of the way toward
        /// targetArrowAngle each frame.
        /// </summary>
        private float currentArrowAngle, targetArrowAngle;
        private readonly float arrowScale;
        /// <summary>
        /// Center of the compass and arrow, also passed to the map renderer as its anchor point;
        /// bearingPosition is the top-left of the bearing digits.
        /// </summary>
        private Vector2 arrowPosition, bearingPosition;
        private RoundedRectangle bearingRect;
        private Ellipse compassEllipse;
        private Brush bearingRectBrush;
        private readonly float compassRadius, angleRadius;
        /// <summary>
        /// 36 tick marks, one every 10 degrees, stored as start/end pairs.
        /// </summary>
        private readonly Vector2[] compassLines = new Vector2[72];
        /// <summary>
        /// wasEligibleForMap holds the previous update's eligibility so map mode changes only when
        /// eligibility flips.
        /// </summary>
        private bool showMap, wasEligibleForMap;
        /// <summary>
        /// Guards the text fields that UpdateReceived and UpdateNavTarget replace while DrawScreen
        /// reads them.
        /// </summary>
        private readonly object textLock = new object();
        /// <summary>
        /// Last whole second rendered in timeText; -1 forces a rebuild the next time the timer
        /// becomes visible.
        /// </summary>
        private int lastTime = -1;
        private InteractiveButton mapToggleButton;
        private InteractiveButton zoomInButton;
        private InteractiveButton zoomOutButton;
        /// <summary>
        /// Map icon picked by a click; while set, an overlay shows its distance and bearing from
        /// the current position.
        /// </summary>
        private Position? selectedMapPosition;
        private string selectedMapLabel;
        private DisplayText selectedIconInfoText;
        private string selectedIconInfoString;
        private Screens.GPS.RaceCountdownProgressAnimation countdownAnim;
        private readonly RaceExperienceOrchestrator raceExperience;
        /// <summary>
        /// True when this screen created raceExperience itself and so must dispose it.
        /// </summary>
        private readonly bool ownsRaceExperience;
        private readonly Screens.GPS.GpsManagerNavigationSource navigationSource;
        private readonly Screens.GPS.RaceExperiencePresentationSource navigationRaceSource;
        /// <summary>
        /// Last strings used to build scoreText, raceText and statusText, compared ordinally so a
        /// text object is rebuilt only on change.
        /// </summary>
        private string lastScoreTextValue;
        private string lastRaceTextValue;
        private string lastStatusTextValue;
        /// <summary>
        /// Unit direction of each compass label, from the heading cue's north offset; E, S and W
        /// are offset by +90, +180 and -90 degrees.
        /// </summary>
        private float northCos, northSin, eastCos, eastSin, southCos, southSin, westCos, westSin;
        private readonly GpsPathRenderer pathRenderer;

        /// <summary>
        /// Creates the fixed texts, works out the layout from the display size, subscribes to GPS
        /// and race events, and builds the arrow geometry, compass ring and (on tall displays) the
        /// button column.
        /// </summary>
        public GPSScreen(Display display) : base(NAME, display)
        {
            title = display.CreateText(EliteFont.EuroCaps, FontSize.Large, this.Display.Width > 320 ? "Planetary Positioning System" : "Planet GPS");
            distanceLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Distance:");
            etaLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "ETA:");
            timeLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Time:");
            posLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, this.Display.Height < 300 ? "Pos " : "Position");
            targetLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Marked");
            targetLatLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Lat:");
            targetLonLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Lon:");
            targetAltLabel = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Alt:");
            distanceText = display.CreateText(EliteFont.Telegrama, FontSize.Medium, "n/a");
            etaText = display.CreateText(EliteFont.Telegrama, FontSize.Medium, "n/a");
            bearingText = display.CreateText(EliteFont.Telegrama, this.Display.Height < 300 ? FontSize.Small : FontSize.XXLarge, "000");
            northText = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "0");
            southText = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "180");
            eastText = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "90");
            westText = display.CreateText(EliteFont.Orbitron, FontSize.Medium, "270");
            label = posLabel;

            if (this.Display.Height < 300)
            {
                // In the compact layout the Lat/Lon/Alt labels sit to the right of the position
                // label, so the value column must clear both widths together.
                rightColumn = Math.Max(distanceLabel.Metrics.Width, Math.Max(etaLabel.Metrics.Width, targetLabel.Metrics.Width + Math.Max(Math.Max(targetLatLabel.Metrics.Width, targetLonLabel.Metrics.Width), targetAltLabel.Metrics.Width))) + 14;
            }
            else
            {
                rightColumn = Math.Max(distanceLabel.Metrics.Width, Math.Max(etaLabel.Metrics.Width, targetLabel.Metrics.Width)) + 14;
            }

            // Reuses a shared orchestrator when the screen manager has one, otherwise creates a
            // private one that Dispose later disposes.
            raceExperience = this.ScreenManager.RaceExperience ?? new RaceExperienceOrchestrator(this.ScreenManager.GPSManager);
            ownsRaceExperience = this.ScreenManager.RaceExperience == null;
            navigationSource = new Screens.GPS.GpsManagerNavigationSource(this.ScreenManager.GPSManager);
            navigationRaceSource = new Screens.GPS.RaceExperiencePresentationSource(raceExperience);
            pathRenderer = new GpsPathRenderer(display);

            // These subscriptions are undone in both StopScreen and Dispose.
            ScreenManager.GPSManager.UpdateReceived += GPSManager_UpdateReceived;
            ScreenManager.GPSManager.NewWaypoint += GPSManager_NewWaypoint;
            ScreenManager.GPSManager.WaypointReached += GPSManager_WaypointReached;
            // Created here so countdownAnim is non-null before any CountdownProgress feedback and
            // when Dispose calls it without a null check.
            countdownAnim = new EliteG19s.Screens.GPS.RaceCountdownProgressAnimation(display);
            raceExperience.FeedbackRaised += RaceExperience_FeedbackRaised;

            // Built once; each frame wraps it in a TransformedGeometry for scale, rotation and
            // position.
            arrowGeometry = EliteG19s.Screens.GPS.GpsArrowGeometry.Create(display.RenderTarget);
            // width and length are in the geometry's own units; dividing a pixel size by length
            // gives arrowScale.
            float width = 358.193f;
            float length = (float)Math.Sqrt(300289.097618);
            // Height used by the header, title and four text rows plus 25 px; the tall layout puts
            // the arrow below this.
            float yOffset = HeaderHeight + title.Metrics.Height + distanceLabel.Metrics.Height + etaLabel.Metrics.Height + targetLonLabel.Metrics.Height + targetLatLabel.Metrics.Height + 25;
            float yPadding = display.Height / 96f;
            // Leaves 25 px at the bottom, the same margin the map overlay and scale bar keep.
            float maxHeight = display.Height - yOffset - 25 - yPadding;

            if (display.Height < 300)
            {
                // Compact layout: the arrow is 90 px long, pushed against the right edge by half
                // its larger extent, and its center sits 65 px plus half its length from the top.
                arrowScale = 90 / length;
                arrowPosition = new Vector2(this.Display.Width - (Math.Max(width, length) * arrowScale) / 2f,
                                            65 + (length * arrowScale) / 2);
            }
            else
            {
                // Tall layout: the arrow fills the free height and is centered horizontally; its Y
                // is replaced below once angleRadius is known.
                arrowScale = maxHeight / length;
                arrowPosition = new Vector2(this.Display.Width / 2f, yOffset + yPadding + maxHeight / 2);
            }

            if (display.Height < 300)
            {
                // Compact layout only: the bearing digits are centered on the arrow, with a
                // rounded background 2 px wider on each side.
                bearingPosition = new Vector2(arrowPosition.X - bearingText.Metrics.Width / 2,
                                              arrowPosition.Y - bearingText.Metrics.Height / 2);

                bearingRect = new RoundedRectangle
                {
                    Rect = new RectangleF(bearingPosition.X - 2, bearingPosition.Y,
                                          bearingText.Metrics.Width + 4,
                                          bearingText.Metrics.Height),
                    RadiusX = 2,
                    RadiusY = 2
                };
            }

            // Goes through the helper so OnRenderTargetRecreated can rebuild the brush the same
            // way.
            RecreateBearingRectBrush();

            // A quarter of the display height, e.g. 68 px on a 272 px display.
            compassRadius = this.Display.Height / 4f;

            // Uses the arrowPosition known so far; the tall layout moves the center and rebuilds
            // this ellipse and the ticks below.
            compassEllipse = new Ellipse
            {
                Point = arrowPosition,
                RadiusX = compassRadius,
                RadiusY = compassRadius
            };

            // angle runs 0 to 350 in steps of 10 while i steps through the array pairs. Only 0,
            // 90, 180 and 270 are multiples of 45 here, so those four get long ticks (7.5% inside
            // and outside the radius); the rest get 2.5%. With radius 60 a long tick spans 55.5 to
            // 64.5 px.
            for (int angle = 0, i = 0; i < compassLines.Length; angle += 10, i += 2)
            {
                float radians = MathUtil.DegreesToRadians(angle);
                float cos = (float)Math.Cos(radians);
                float sin = (float)Math.Sin(radians);
                float percent = angle % 45 == 0 ? 0.075f : 0.025f;
                float r1 = compassRadius * (1 - percent);
                float r2 = compassRadius * (1 + percent);
                // Screen Y grows downward, so a positive sine places a tick below the center;
                // angle 90 is straight down.
                compassLines[i] = new Vector2(r1 * cos + arrowPosition.X, r1 * sin + arrowPosition.Y);
                compassLines[i + 1] = new Vector2(r2 * cos + arrowPosition.X, r2 * sin + arrowPosition.Y);
            }

            // Puts the N/E/S/W labels outside the ring by 95% of the largest width or height among
            // the four label texts.
            angleRadius = compassRadius + (Math.Max(Math.Max(Math.Max(northText.Metrics.Height, northText.Metrics.Width), Math.Max(southText.Metrics.Height, southText.Metrics.Width)),
                                           Math.Max(Math.Max(eastText.Metrics.Height, eastText.Metrics.Width), Math.Max(westText.Metrics.Height, westText.Metrics.Width)))) * 0.95f;

            if (this.Display.Height >= 300)
            {
                // Moves the compass down so the ring plus its labels ends 25 px above the bottom
                // edge; the bearing box, ellipse and ticks are then rebuilt around the new center.
                arrowPosition.Y = this.Display.Height - 25 - angleRadius;
                bearingPosition = new Vector2(arrowPosition.X - bearingText.Metrics.Width / 2,
                                              arrowPosition.Y - bearingText.Metrics.Height / 2);
                bearingRect = new RoundedRectangle
                {
                    Rect = new RectangleF(bearingPosition.X - 2, bearingPosition.Y,
                                          bearingText.Metrics.Width + 4,
                                          bearingText.Metrics.Height),
                    RadiusX = 2,
                    RadiusY = 2
                };
                compassEllipse = new Ellipse
                {
                    Point = arrowPosition,
                    RadiusX = compassRadius,
                    RadiusY = compassRadius
                };

                for (int angle = 0, i = 0; i < compassLines.Length; angle += 10, i += 2)
                {
                    float radians = MathUtil.DegreesToRadians(angle);
                    float cos = (float)Math.Cos(radians);
                    float sin = (float)Math.Sin(radians);
                    float percent = angle % 45 == 0 ? 0.075f : 0.025f;
                    float r1 = compassRadius * (1 - percent);
                    float r2 = compassRadius * (1 + percent);
                    compassLines[i] = new Vector2(r1 * cos + arrowPosition.X, r1 * sin + arrowPosition.Y);
                    compassLines[i + 1] = new Vector2(r2 * cos + arrowPosition.X, r2 * sin + arrowPosition.Y);
                }
            }

            if (this.Display.Height >= 300)
            {
                // Buttons are 25 px squares stacked down the right edge from just under the
                // header, each 29 px below the previous one.
                float btnSize = 25f;
                float btnSpacing = 4f;
                var font = FontSize.Medium;
                var rect = new RectangleF(display.Width - btnSize - 2, HeaderHeight + 2, btnSize, btnSize);

                AddButton(new InteractiveButton(display, EliteG19s.Fonts.FontAwesome.stop, "Clear", font, ClearTarget), rect);
                rect.Y += btnSize + btnSpacing;
                AddButton(new InteractiveButton(display, EliteG19s.Fonts.FontAwesome.map_marker, "Mark Current Location", font, MarkCurrentLocation), rect);
                rect.Y += btnSize + btnSpacing;
                AddButton(new InteractiveButton(display, EliteG19s.Fonts.FontAwesome.step_backward, "Previous Waypoint", font, PreviousWaypoint), rect);
                rect.Y += btnSize + btnSpacing;
                AddButton(new InteractiveButton(display, EliteG19s.Fonts.FontAwesome.step_forward, "Next Waypoint", font, NextWaypoint), rect);
                rect.Y += btnSize + btnSpacing;
                // toggle map button
                mapToggleButton = new InteractiveButton(display, FontAwesome.map, "Toggle Map View", font, ToggleMapView);
                AddButton(mapToggleButton, rect);
                rect.Y += btnSize + btnSpacing;
                // zoom buttons for map view
                zoomInButton = new InteractiveButton(display, FontAwesome.search_plus, "Zoom In", font, ZoomIn);
                AddButton(zoomInButton, rect);
                rect.Y += btnSize + btnSpacing;
                zoomOutButton = new InteractiveButton(display, FontAwesome.search_minus, "Zoom Out", font, ZoomOut);
                AddButton(zoomOutButton, rect);
                rect.Y += btnSize + btnSpacing;
                // coordinate selection still happens by clicking icons on map
            }

            // Activation handling reads the pending Options request and refreshes the target
            // display.
            OnActivated += GPSScreen_OnActivated;
        }

        /// <summary>
        /// No options means no pending activation action.
        /// </summary>
        protected override string CreateDefaultOptions() => null;

        /// <summary>
        /// Re-stacks every button in Buttons order with the same 25 px size and 4 px gap as the
        /// constructor, anchored to the current width. Compact displays have no buttons and are
        /// skipped.
        /// </summary>
        public override void HandleResize()
        {
            if (Buttons != null && Buttons.Count > 0 && Display.Height >= 300)
            {
                float btnSize = 25f;
                float btnSpacing = 4f;
                RectangleF rect = new RectangleF(Display.Width - btnSize - 2, HeaderHeight + 2, btnSize, btnSize);

                foreach (InteractiveButton btn in Buttons)
                {
                    btn.BoundingBox = rect;
                    rect.Y += btnSize + btnSpacing;
                }
            }
        }

        /// <summary>
        /// Direct2D brushes belong to a render target, so the bearing background brush and the path
        /// renderer's resources are rebuilt for the new one.
        /// </summary>
        protected override void OnRenderTargetRecreated()
        {
            RecreateBearingRectBrush();
            pathRenderer.OnRenderTargetRecreated();
        }

        /// <summary>
        /// Unsubscribing again in Dispose is harmless, because removing a delegate that is not
        /// attached does nothing.
        /// </summary>
        public override void StopScreen()
        {
            ScreenManager.GPSManager.UpdateReceived -= GPSManager_UpdateReceived;
            ScreenManager.GPSManager.NewWaypoint -= GPSManager_NewWaypoint;
            ScreenManager.GPSManager.WaypointReached -= GPSManager_WaypointReached;
            raceExperience.FeedbackRaised -= RaceExperience_FeedbackRaised;
        }

        /// <summary>
        /// Maps each race feedback kind to a full-screen animation, running on the display's
        /// synchronized path and skipping all work when the display is unavailable. A null event or
        /// null Feedback gives a null kind, which matches no case.
        /// </summary>
        private void RaceExperience_FeedbackRaised(object sender, RaceTransientFeedbackEventArgs e)
        {
            Display.ExecuteSynchronized(() =>
            {
                if (!Display.IsAvailable)
                {
                    return;
                }

                switch (e?.Feedback?.Kind)
                {
                    case RaceTransientFeedbackKind.GoToStart:
                        SetAnimation(new Screens.GPS.RaceGotoStartAnimation(Display, new RaceGotoStartEventArgs
                        {
                            Mode = e.Feedback.Mode
                        }));
                        break;
                    // These kinds raise no animation here.
                    case RaceTransientFeedbackKind.ReadyToStart:
                    case RaceTransientFeedbackKind.RaceStarted:
                        break;
                    case RaceTransientFeedbackKind.CountdownStarted:
                        // Each new countdown replaces the previous animation, which is disposed
                        // first, and starts from 4 seconds.
                        countdownAnim?.Dispose();
                        countdownAnim = new Screens.GPS.RaceCountdownProgressAnimation(Display)
                        {
                            SecondsLeft = 4
                        };
                        SetAnimation(countdownAnim);
                        break;
                    case RaceTransientFeedbackKind.CountdownProgress:
                        // Only updates the running countdown animation in place; no new animation
                        // is set.
                        if (e.Feedback.CountdownSecondsLeft.HasValue)
                        {
                            countdownAnim.SecondsLeft = e.Feedback.CountdownSecondsLeft.Value;
                        }
                        break;
                    case RaceTransientFeedbackKind.Checkpoint:
                        // Missing values fall back to 0, except the altitude multiplier, which
                        // falls back to 1.
                        SetAnimation(new Screens.GPS.RaceCheckpointAnimation(Display, new RaceCheckpointEventArgs
                        {
                            PointsEarned = e.Feedback.PointsEarned ?? 0,
                            TotalScore = e.Feedback.TotalScore ?? 0,
                            AverageAltitude = e.Feedback.AverageAltitude ?? 0d,
                            AltitudeMultiplier = e.Feedback.AltitudeMultiplier ?? 1d,
                            CheckpointIndex = e.Feedback.CheckpointIndex ?? 0,
                            CheckpointsCompleted = e.Feedback.CheckpointsCompleted ?? 0,
                            CheckpointsRemaining = e.Feedback.CheckpointsRemaining ?? 0,
                            TotalCheckpoints = e.Feedback.TotalCheckpoints ?? 0,
                            Mode = e.Feedback.Mode,
                            TimeRemaining = e.Feedback.TimeRemaining
                        }));
                        break;
                    case RaceTransientFeedbackKind.Finish:
                    case RaceTransientFeedbackKind.Lost:
                        // Finish and Lost share one animation; WasSuccessful is false only for
                        // Lost.
                        SetAnimation(new Screens.GPS.RaceFinishAnimation(Display, new RaceFinishEventArgs
                        {
                            FinalScore = e.Feedback.TotalScore ?? 0,
                            TotalTime = e.Feedback.TotalTime ?? TimeSpan.Zero,
                            CheckpointsCompleted = e.Feedback.CheckpointsCompleted ?? 0,
                            CheckpointsRemaining = e.Feedback.CheckpointsRemaining ?? 0,
                            TotalCheckpoints = e.Feedback.TotalCheckpoints ?? 0,
                            Mode = e.Feedback.Mode,
                            WasSuccessful = e.Feedback.Kind != RaceTransientFeedbackKind.Lost,
                            TimeRemaining = e.Feedback.TimeRemaining
                        }));
                        break;
                }
            });
        }

        private void GPSScreen_OnActivated(object sender, EventArgs e)
        {
            // Options is cleared before acting so the request runs only once per activation.
            var temp = Options;
            Options = null;

            if (!string.IsNullOrEmpty(temp) && temp == "set target")
            {
                // The target is refreshed again when the animation finishes, in addition to the
                // immediate refresh below.
                var setTargetAnimation = new Screens.GPS.SetTargetAnimation(this);
                // initial setup when target animation completes
                setTargetAnimation.Finished += (s, ea) =>
                {
                    UpdateNavTarget(ScreenManager.GPSManager.Waypoint);
                    ScreenManager.GPSManager.ResendLastUpdate();
                };
                SetAnimation(setTargetAnimation);
            }

            // Shows the current waypoint and asks the GPS manager to resend its last update so
            // distance, bearing and arrow are filled in without waiting.
            UpdateNavTarget(this.ScreenManager.GPSManager.Waypoint);
            ScreenManager.GPSManager.ResendLastUpdate();
        }

        /// <summary>
        /// Colors race values by urgency: green success, orange warning, red for critical or
        /// failure, blue armed, otherwise the caller's brush.
        /// </summary>
        private Brush GetUrgencyBrush(RacePresentationModel presentation, Brush fallbackBrush)
        {
            switch (presentation.Urgency)
            {
                case RacePresentationUrgency.Success:
                    return Display.GetBrush(EliteBrush.Green);
                case RacePresentationUrgency.Warning:
                    return Display.GetBrush(EliteBrush.Orange);
                case RacePresentationUrgency.Critical:
                case RacePresentationUrgency.Failure:
                    return Display.GetBrush(EliteBrush.Red);
                case RacePresentationUrgency.Armed:
                    return Display.GetBrush(EliteBrush.Blue);
                default:
                    return fallbackBrush;
            }
        }

        /// <summary>
        /// Each frame: ease the arrow, draw the map underneath everything, then the compass, the
        /// arrow, the text block under textLock, and finally the selected-icon overlay on top.
        /// </summary>
        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            // Fixes a 5 px left margin; arrowTopY keeps the starting Y because vector.Y moves down
            // as rows are drawn and the map arrow position depends on the original value.
            vector.X = 5;
            float arrowTopY = vector.Y;

            var labelBrush = Display.GetBrush(EliteBrush.Orange);
            var textBrush = Display.GetBrush(EliteBrush.Yellow);

            // Snaps when close enough so the easing stops instead of creeping forever.
            if (MathUtil.NearEqual(currentArrowAngle, targetArrowAngle))
            {
                currentArrowAngle = targetArrowAngle;
            }
            else
            {
                // Takes the shortest signed turn. With current 350° (6.11 rad) and target 10°
                // (0.17 rad) the raw difference is -5.93; adding 2π gives +0.35 (20°), so the
                // arrow turns forward through north, not backward 340°.
                var method1Angle = (targetArrowAngle - currentArrowAngle);
                if (method1Angle < -Math.PI)
                {
                    method1Angle = (float)(2 * Math.PI + method1Angle);
                }
                else if (method1Angle > Math.PI)
                {
                    method1Angle -= (float)(2 * Math.PI);
                }
                // Moves 10% of the remaining turn per frame, then wraps the angle back into 0 to
                // 2π.
                currentArrowAngle += (float)0.1 * method1Angle;
                if (currentArrowAngle < 0)
                {
                    currentArrowAngle = (float)(2 * Math.PI + currentArrowAngle);
                }
                else if (currentArrowAngle > 2 * Math.PI)
                {
                    currentArrowAngle -= (float)(2 * Math.PI);
                }
            }

            // if we are in map mode, draw shared geometry-based map
            if (showMap)
            {
                // Drawn first so the compass, arrow and texts appear on top of the map.
                DrawSharedMap(ticks);
            }

            bool arrowIsMoved = false;

            // Compass ring, ticks and labels exist only in the tall layout.
            if (Display.Height >= 300)
            {
                RenderTarget.DrawEllipse(compassEllipse, textBrush);
                for (int i = 0; i < compassLines.Length; i += 2)
                {
                    RenderTarget.DrawLine(compassLines[i], compassLines[i + 1], textBrush);
                }

                // in map mode rotate compass labels so they follow arrow direction
                float northC = showMap ? 0 : northCos;
                float northS = showMap ? -1 : northSin;
                float eastC = showMap ? 1 : eastCos;
                float eastS = showMap ? 0 : eastSin;
                float southC = showMap ? 0 : southCos;
                float southS = showMap ? 1 : southSin;
                float westC = showMap ? -1 : westCos;
                float westS = showMap ? 0 : westSin;

                // Each label is centered on a point angleRadius from the compass center along its
                // direction vector. In map mode fixed vectors put 0 straight up, 90 right, 180
                // down and 270 left; otherwise the heading-cue values from UpdateReceived are
                // used.
                Vector2 northVector = new Vector2(northC * angleRadius + arrowPosition.X - northText.Metrics.Width / 2,
                                                    northS * angleRadius + arrowPosition.Y - northText.Metrics.Height / 2);
                northText.Draw(northVector, textBrush);

                Vector2 southVector = new Vector2(southC * angleRadius + arrowPosition.X - southText.Metrics.Width / 2,
                                                    southS * angleRadius + arrowPosition.Y - southText.Metrics.Height / 2);
                southText.Draw(southVector, textBrush);

                Vector2 eastVector = new Vector2(eastC * angleRadius + arrowPosition.X - eastText.Metrics.Width / 2,
                                                    eastS * angleRadius + arrowPosition.Y - eastText.Metrics.Height / 2);
                eastText.Draw(eastVector, textBrush);

                Vector2 westVector = new Vector2(westC * angleRadius + arrowPosition.X - westText.Metrics.Width / 2,
                                                    westS * angleRadius + arrowPosition.Y - westText.Metrics.Height / 2);
                westText.Draw(westVector, textBrush);
            }

            var target = ScreenManager.GPSManager.Waypoint;
            // The small map arrow is 83 px (415 × 0.2), centered 51.5 px from the left and ten
            // latitude-label heights below the top. It is used only if it fits on the display and,
            // in the tall layout, ends left of the compass ring.
            if (showMap && Display.Width > 250 && Display.Height > 200)
            {
                // --- map mode: draw arrow in top-left ---
                float scale = 0.2f;
                float mapArrowSize = 415 * scale;
                float mapArrowX = 10 + mapArrowSize / 2;
                float mapArrowY = vector.Y + targetLatLabel.Metrics.Height * 10 + mapArrowSize / 2;

                bool useMapArrow = mapArrowX + mapArrowSize / 2 < Display.Width && mapArrowY + mapArrowSize / 2 < Display.Height;
                if (useMapArrow && Display.Height >= 300)
                {
                    useMapArrow = mapArrowX + mapArrowSize / 2 < arrowPosition.X - compassRadius;
                }
                if (useMapArrow)
                {
                    // Tells the text block to place the bearing digits above the small arrow and
                    // skip the rounded background.
                    arrowIsMoved = true;
                    var xform = Matrix3x2.Transformation(scale, scale, currentArrowAngle, mapArrowX, mapArrowY);
                    // The transformed geometry is a per-frame wrapper and is disposed right after
                    // filling.
                    using (var transformed = new TransformedGeometry(Display.RenderTarget.Factory, arrowGeometry, xform))
                    {
                        RenderTarget.FillGeometry(transformed, Display.GetBrush(EliteBrush.Blue));
                    }
                }
            }
            else if (!showMap)
            {
                // Outside map mode the large arrow is filled while GPS data is arriving and only
                // outlined otherwise. In map mode no arrow is drawn when the small one does not
                // fit.
                var xform = Matrix3x2.Transformation(arrowScale, arrowScale, currentArrowAngle, arrowPosition.X, arrowPosition.Y);
                using (var transformed = new TransformedGeometry(Display.RenderTarget.Factory, arrowGeometry, xform))
                {
                    if (ScreenManager.GPSManager.IsReceiving)
                    {
                        RenderTarget.FillGeometry(transformed, Display.GetBrush(EliteBrush.Blue));
                    }
                    else
                    {
                        RenderTarget.DrawGeometry(transformed, Display.GetBrush(EliteBrush.Blue));
                    }
                }
            }

            // Holding the lock keeps the handlers from disposing a text while it is being drawn.
            lock (textLock)
            {
                title.Draw(new Vector2((Display.Width - title.Metrics.Width) / 2, vector.Y), textBrush);
                vector.Y += title.Metrics.Height + 10;

                label.Draw(vector, labelBrush);

                // Compact layout: Lat/Lon/Alt labels stack beside the heading label, and their
                // values sit at rightColumn.
                if (Display.Height < 300)
                {
                    var latLabelVector = new Vector2(vector.X + label.Metrics.Width + 0.25f * label.Metrics.Height, vector.Y);
                    targetLatLabel.Draw(latLabelVector, labelBrush);
                    var lonLabelVector = new Vector2(latLabelVector.X, latLabelVector.Y + targetLatLabel.Metrics.Height + 2);
                    targetLonLabel.Draw(lonLabelVector, labelBrush);
                    var altLabelVector = new Vector2(latLabelVector.X, lonLabelVector.Y + targetLonLabel.Metrics.Height + 2);
                    targetAltLabel.Draw(altLabelVector, labelBrush);

                    // Adding the label height and subtracting the value height aligns the bottom
                    // edges of label and value, since they use different fonts.
                    targetLatText.Draw(new Vector2(rightColumn, latLabelVector.Y + targetLatLabel.Metrics.Height - targetLatText.Metrics.Height), textBrush);
                    targetLonText.Draw(new Vector2(rightColumn, lonLabelVector.Y + targetLonLabel.Metrics.Height - targetLonText.Metrics.Height), textBrush);
                    targetAltText.Draw(new Vector2(rightColumn, altLabelVector.Y + targetAltLabel.Metrics.Height - targetAltText.Metrics.Height), textBrush);

                    vector.Y = altLabelVector.Y + targetAltLabel.Metrics.Height + 4;
                }
                else
                {
                    // Showing the own position, so any name left from a previous target is
                    // dropped.
                    if (ReferenceEquals(label, posLabel) && posNameText != null)
                    {
                        posNameText.Dispose();
                        posNameText = null;
                    }

                    if (posNameText != null)
                    {
                        // The target name takes its own row before the coordinates.
                        posNameText.Draw(new Vector2(rightColumn, vector.Y), textBrush);
                        vector.Y += label.Metrics.Height + 4;
                    }

                    // Tall layout: Lat, Lon and Alt share one row from rightColumn, each value 4
                    // px after its label and 16 px before the next label.
                    var latLabelVector = new Vector2(rightColumn, vector.Y);
                    targetLatLabel.Draw(latLabelVector, labelBrush);
                    targetLatText.Draw(new Vector2(latLabelVector.X + targetLatLabel.Metrics.Width + 4,
                                                   latLabelVector.Y + targetLatLabel.Metrics.Height - targetLatText.Metrics.Height), textBrush);

                    var lonLabelVector = new Vector2(latLabelVector.X + targetLatLabel.Metrics.Width + targetLatText.Metrics.Width + 16, latLabelVector.Y);
                    targetLonLabel.Draw(lonLabelVector, labelBrush);
                    targetLonText.Draw(new Vector2(lonLabelVector.X + targetLonLabel.Metrics.Width + 4,
                                                   latLabelVector.Y + targetLonLabel.Metrics.Height - targetLonText.Metrics.Height), textBrush);

                    var altLabelVector = new Vector2(lonLabelVector.X + targetLonLabel.Metrics.Width + targetLonText.Metrics.Width + 16, latLabelVector.Y);
                    targetAltLabel.Draw(altLabelVector, labelBrush);
                    targetAltText.Draw(new Vector2(altLabelVector.X + targetAltLabel.Metrics.Width + 4,
                                                   latLabelVector.Y + targetAltLabel.Metrics.Height - targetAltText.Metrics.Height), textBrush);

                    vector.Y = altLabelVector.Y + targetAltLabel.Metrics.Height + 4;
                }

                distanceLabel.Draw(vector, labelBrush);
                distanceText.Draw(new Vector2(rightColumn, vector.Y), textBrush);
                vector.Y += distanceLabel.Metrics.Height + 4;

                // The race presentation is read fresh each frame.
                var presentation = raceExperience.GetCurrentPresentation();

                if (presentation.TimerVisible)
                {
                    // Whole seconds, clamped at 0; the timer text is rebuilt only when the second
                    // changes.
                    int time = Math.Max(0, (int)presentation.Timer.TotalSeconds);
                    if (time != lastTime || timeText == null)
                    {
                        lastTime = time;
                        timeText?.Dispose();
                        timeText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.TimerText);
                    }
                }
                else
                {
                    // Hidden timer: the text is released and lastTime reset so it is rebuilt when
                    // the timer reappears.
                    timeText?.Dispose();
                    timeText = null;
                    lastTime = -1;
                }

                // During a race the ETA row is replaced by time, score, state and call rows; the
                // time and state values use urgency colors.
                if (presentation.HasActiveRace)
                {
                    if (presentation.TimerVisible && timeText != null)
                    {
                        timeLabel.Draw(vector, labelBrush);
                        timeText.Draw(new Vector2(rightColumn, vector.Y), GetUrgencyBrush(presentation, textBrush));
                        vector.Y += timeLabel.Metrics.Height + 4;
                    }

                    if (presentation.ScoreVisible)
                    {
                        if (scoreLabel == null)
                        {
                            scoreLabel = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, "SCORE");
                        }
                        if (scoreText == null || !string.Equals(lastScoreTextValue, presentation.ScoreText, StringComparison.Ordinal))
                        {
                            lastScoreTextValue = presentation.ScoreText;
                            scoreText?.Dispose();
                            scoreText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.ScoreText);
                        }
                        scoreLabel.Draw(new Vector2(vector.X, vector.Y), labelBrush);
                        scoreText.Draw(new Vector2(rightColumn, vector.Y), textBrush);
                        vector.Y += scoreLabel.Metrics.Height + 4;
                    }
                    else
                    {
                        // Clearing the cached string makes the score text rebuild when the score
                        // shows again.
                        lastScoreTextValue = null;
                        scoreText?.Dispose();
                        scoreText = null;
                    }

                    if (raceLabel == null)
                    {
                        raceLabel = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, "STATE");
                    }
                    if (raceText == null || !string.Equals(lastRaceTextValue, presentation.PhaseText, StringComparison.Ordinal))
                    {
                        lastRaceTextValue = presentation.PhaseText;
                        raceText?.Dispose();
                        // A null phase or status string is drawn as empty text.
                        raceText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.PhaseText ?? string.Empty);
                    }
                    if (statusLabel == null)
                    {
                        statusLabel = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, "CALL");
                    }
                    if (statusText == null || !string.Equals(lastStatusTextValue, presentation.StatusText, StringComparison.Ordinal))
                    {
                        lastStatusTextValue = presentation.StatusText;
                        statusText?.Dispose();
                        statusText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.StatusText ?? string.Empty);
                    }
                    raceLabel.Draw(new Vector2(vector.X, vector.Y), labelBrush);
                    raceText.Draw(new Vector2(rightColumn, vector.Y), GetUrgencyBrush(presentation, textBrush));
                    vector.Y += raceLabel.Metrics.Height + 4;
                    statusLabel.Draw(new Vector2(vector.X, vector.Y), labelBrush);
                    statusText.Draw(new Vector2(rightColumn, vector.Y), textBrush);
                }
                else
                {
                    // Without an active race only the ETA row follows the distance row.
                    etaLabel.Draw(vector, labelBrush);
                    etaText.Draw(new Vector2(rightColumn, vector.Y), textBrush);
                }

                var bearingPos = bearingPosition;

                // Repeats the small-arrow geometry from the arrow drawing, using arrowTopY, and
                // places the digits so their bottom is 2 px above the arrow center.
                if (arrowIsMoved)
                {
                    float scale = 0.2f;
                    float mapArrowSize = 415 * scale;
                    float mapArrowX = 10 + mapArrowSize / 2;
                    float mapArrowY = arrowTopY + targetLatLabel.Metrics.Height * 10 + mapArrowSize / 2;
                    bearingPos = new Vector2(mapArrowX - bearingText.Metrics.Width / 2, mapArrowY - bearingText.Metrics.Height - 2);
                }
                else
                {
                    // The rounded background is drawn only behind the digits at their normal
                    // compass position.
                    Display.RenderTarget.FillRoundedRectangle(bearingRect, bearingRectBrush);
                }

                bearingText.Draw(bearingPos, textBrush);
            }

            // map mode rendering; center on currentPosition
            if (showMap)
            {
                // if an icon is selected, show overlay with distance/direction
                if (selectedMapPosition.HasValue)
                {
                    var selPos = selectedMapPosition.Value;
                    // The overlay is recomputed every frame from the current position, and nothing
                    // is drawn while that position is unknown.
                    var curPosGPS = ScreenManager.GPSManager.CurrentPosition;
                    if (!curPosGPS.IsUnknown)
                    {
                        // The closest body's radius is multiplied by 1000 before use; with no
                        // closest body, 1000 is used, giving 1,000,000.
                        double bodyRadius = ScreenManager.StatusManager.ClosestBody?.Radius ?? 1000;
                        double radius = bodyRadius * 1000;
                        double dist = GPSUtil.CalculateDistance(radius, curPosGPS, selPos);
                        double bearingRad = GPSUtil.CalculateBearingInRadians(curPosGPS, selPos);
                        int deg = (int)GPSUtil.RadiansToDegrees(bearingRad);
                        string distStr = GPSUtil.CreateDistanceText(dist) ?? "n/a";
                        // deg is truncated to an integer and zero-padded to three digits, e.g. 7.9
                        // becomes "007".
                        string overlayStr = $"{selectedMapLabel}: {distStr} @ {deg:D3}°";
                        // render overlay text so it is visible without hovering
                        if (selectedIconInfoText == null || selectedIconInfoString != overlayStr)
                        {
                            selectedIconInfoText?.Dispose();
                            selectedIconInfoText = Display.CreateText(EliteFont.Orbitron, FontSize.Medium, overlayStr);
                            selectedIconInfoString = overlayStr;
                        }

                        // Centered horizontally, with its bottom 4 px above the 25 px bottom
                        // margin.
                        float overlayY = Display.Height - 25 - selectedIconInfoText.Metrics.Height - 4;
                        float overlayX = (Display.Width - selectedIconInfoText.Metrics.Width) / 2f;
                        // background box behind overlay
                        var backRect = new RoundedRectangle
                        {
                            Rect = new RectangleF(overlayX - 4, overlayY - 2, selectedIconInfoText.Metrics.Width + 8, selectedIconInfoText.Metrics.Height + 4),
                            RadiusX = 3,
                            RadiusY = 3
                        };
                        // This brush is made anew every frame and disposed after use.
                        using (var backBrush = Display.CreateBrush(EliteColors.BackgroundHighlight, 0.8f))
                        {
                            // The background box extends 4 px left and right and 2 px above and
                            // below the text.
                            Display.RenderTarget.FillRoundedRectangle(backRect, backBrush);
                        }

                        selectedIconInfoText.Draw(new Vector2(overlayX, overlayY), Display.GetBrush(EliteBrush.LightBlue));
                    }
                }
            }
        }

        /// <summary>
        /// Flips map mode and drops any selected icon and its overlay text. Zoom button visibility
        /// is not changed here; it follows on the next GPS update.
        /// </summary>
        private void ToggleMapView()
        {
            showMap = !showMap;
            // reset selection when toggling
            selectedMapPosition = null;
            selectedMapLabel = null;
            if (selectedIconInfoText != null)
            {
                selectedIconInfoText.Dispose();
                selectedIconInfoText = null;
                selectedIconInfoString = null;
            }
        }

        private void ZoomIn()
        {
            // Zoom state lives in the path renderer and is used by its next viewport update.
            pathRenderer.ZoomIn();
        }

        private void ZoomOut()
        {
            pathRenderer.ZoomOut();
        }

        /// <summary>
        /// In map mode with nothing selected, a click that hits an icon selects it and is consumed,
        /// and a miss goes to the base handling (buttons). While a selection exists, every click
        /// clears it, tries to select at the new point, and is consumed.
        /// </summary>
        public override bool HandleMouseClick(int x, int y)
        {
            if (showMap)
            {
                if (!selectedMapPosition.HasValue)
                {
                    if (TrySelectMapIconShared(x, y))
                    {
                        return true;
                    }
                }
                else
                {
                    selectedMapPosition = null;
                    selectedMapLabel = null;
                    if (selectedIconInfoText != null)
                    {
                        selectedIconInfoText.Dispose();
                        selectedIconInfoText = null;
                        selectedIconInfoString = null;
                    }
                    // allow click to select new icon immediately
                    TrySelectMapIconShared(x, y);
                    return true;
                }
            }
            return base.HandleMouseClick(x, y);
        }

        /// <summary>
        /// Replaces the semi-transparent (70%) background brush behind the bearing digits.
        /// </summary>
        private void RecreateBearingRectBrush()
        {
            bearingRectBrush?.Dispose();
            bearingRectBrush = Display.CreateBrush(EliteColors.BackgroundHighlight, 0.7f);
        }

        // -------- selection logic --------
        private bool TrySelectMapIconShared(int clickX, int clickY)
        {
            var snap = GpsPathSnapshot.Capture(ScreenManager.GPSManager, ScreenManager.StatusManager);
            var bounds = new RectangleF(0, 0, Display.Width, Display.Height);
            if (pathRenderer.TryHitTest(snap, bounds, clickX, clickY, out var hit, arrowPosition, snap.CurrentPosition))
            {
                selectedMapPosition = hit.Position;
                selectedMapLabel = hit.Label;
                selectedIconInfoText?.Dispose();
                selectedIconInfoText = null;
                selectedIconInfoString = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The renderer updates its viewport from the snapshot and tick count. If it is unusable,
        /// nothing is drawn, not even the grid or the scale bar.
        /// </summary>
        private void DrawSharedMap(long ticks)
        {
            var snap = GpsPathSnapshot.Capture(ScreenManager.GPSManager, ScreenManager.StatusManager);
            var bounds = new RectangleF(0, 0, Display.Width, Display.Height);
            var viewport = pathRenderer.UpdateViewport(snap, bounds, ticks, arrowPosition, snap.CurrentPosition);
            if (!viewport.IsUsable)
            {
                return;
            }

            DrawMapGrid(Display.RenderTarget, viewport.Center, viewport.PixelsPerMeter);
            pathRenderer.Render(snap, GpsPathRenderOptions.Standalone(bounds), arrowPosition, snap.CurrentPosition);

            // draw a simple scale indicator in the bottom-left corner
            DrawMapScale(Display.RenderTarget, viewport.PixelsPerMeter);
        }

        /// <summary>
        /// Rounds to 1, 2, 5 or 10 times a power of ten. For 240: exp 100, f 2.4, result 200. For
        /// 0.37: exp 0.1, f 3.7, result 0.5. For 8: f 8, result 10. Zero or negative input gives
        /// 100.
        /// </summary>
        private double RoundNice(double m)
        {
            if (m <= 0) return 100;
            double exp = Math.Pow(10, Math.Floor(Math.Log10(m)));
            double f = m / exp;
            double nice;
            if (f < 1.5) nice = 1;
            else if (f < 3.5) nice = 2;
            else if (f < 7.5) nice = 5;
            else nice = 10;
            return nice * exp;
        }

        /// <summary>
        /// Grid lines are about 60 px apart, snapped to a round number of meters and anchored at
        /// the viewport center so they move with the map. At 0.5 px/m, 60 px is 120 m, which rounds
        /// to 100 m, or 50 px.
        /// </summary>
        private void DrawMapGrid(RenderTarget rt, Vector2 center, float ppm)
        {
            var gridBrush = Display.CreateBrush(EliteColors.BackgroundHighlight, 0.9f);
            float targetPixelSpacing = 60f;
            float rawMeters = targetPixelSpacing / ppm;
            float gridSpacingMeters = (float)RoundNice(rawMeters);
            float gridSpacingPixels = gridSpacingMeters * ppm;

            // vertical lines
            int vLines = (int)Math.Ceiling((double)(Display.Width / gridSpacingPixels)) + 1;
            for (int i = -vLines; i <= vLines; i++)
            {
                float x = center.X + i * gridSpacingPixels;
                if (x >= -1 && x <= Display.Width + 1)
                    rt.DrawLine(new Vector2(x, 0), new Vector2(x, Display.Height), gridBrush, 1f);
            }

            // horizontal lines
            int hLines = (int)Math.Ceiling((double)(Display.Height / gridSpacingPixels)) + 1;
            for (int j = -hLines; j <= hLines; j++)
            {
                float y = center.Y + j * gridSpacingPixels;
                if (y >= -1 && y <= Display.Height + 1)
                    rt.DrawLine(new Vector2(0, y), new Vector2(Display.Width, y), gridBrush, 1f);
            }
            gridBrush.Dispose();
        }

        /// <summary>
        /// Draws a bar for a round distance near 120 px or a quarter of the width, whichever is
        /// smaller, capped at half the width. At 0.5 px/m on a 320 px display: 2 m per pixel × 80
        /// px = 160 m, which rounds to 200 m, drawn 100 px wide. With ppm 0 the distance becomes
        /// 100 m and the bar 0 px wide.
        /// </summary>
        private void DrawMapScale(RenderTarget rt, float ppm)
        {
            // compute how many meters one screen pixel represents
            double metersPerPixel = ppm > 0 ? 1.0 / ppm : 0;

            // maximum pixel width we allow the scale bar to occupy
            double maxPixels = Math.Min(120, Display.Width * 0.25);
            double maxMeters = metersPerPixel * maxPixels;

            // choose a nice round distance no larger than maxMeters
            double scaleMeters = RoundNice(maxMeters);
            float pixelWidth = (float)(scaleMeters * ppm);

            // don't exceed half the screen width
            float w = Math.Min(pixelWidth, (float)(Display.Width * 0.5));

            float barHeight = 6f;
            float margin = 8f;
            // position the bar above the bottom edge so it stays within bounds
            float y = Display.Height - 25 - barHeight;
            var rect = new RectangleF(margin, y, w, barHeight);
            rt.FillRectangle(rect, Display.GetBrush(EliteBrush.BackgroundHighlight));
            rt.DrawRectangle(rect, Display.GetBrush(EliteBrush.Orange));

            // label beside the bar
            string label;
            // Invariant formatting: 2000 m gives "2 km", 1500 m gives "1.5 km", 500 m gives "500
            // m".
            if (scaleMeters >= 1000)
                label = string.Format(CultureInfo.InvariantCulture, "{0:0.#} km", scaleMeters / 1000.0);
            else
                label = string.Format(CultureInfo.InvariantCulture, "{0} m", (int)scaleMeters);

            // The label text is created and disposed each frame because its value can change with
            // zoom.
            var txt = Display.CreateText(EliteFont.Orbitron, FontSize.Small, label);
            txt.Draw(new Vector2(rect.Right + 6, rect.Y - (txt.Metrics.Height - barHeight) / 2), Display.GetBrush(EliteBrush.Yellow));
            txt.Dispose();
        }

        /// <summary>
        /// Builds a presentation snapshot from the navigation source, the race source and the
        /// event. It then sets the arrow target angle and the four compass label directions, and
        /// rebuilds the distance, ETA and bearing texts under textLock. It also updates button
        /// visibility and map mode from the status flags.
        /// </summary>
        private void GPSManager_UpdateReceived(object sender, UpdateReceivedEventArgs e)
        {
            var presentation = Screens.GPS.GpsNavigationPresentationSnapshot.Capture(navigationSource, navigationRaceSource, e);
            var cue = presentation.HeadingCue;
            targetArrowAngle = cue.ArrowAngleRadians;
            northCos = (float)Math.Cos(cue.NorthMarkerOffsetRadians);
            northSin = (float)Math.Sin(cue.NorthMarkerOffsetRadians);
            eastCos = (float)Math.Cos(cue.NorthMarkerOffsetRadians + Math.PI / 2);
            eastSin = (float)Math.Sin(cue.NorthMarkerOffsetRadians + Math.PI / 2);
            southCos = (float)Math.Cos(cue.NorthMarkerOffsetRadians + Math.PI);
            southSin = (float)Math.Sin(cue.NorthMarkerOffsetRadians + Math.PI);
            westCos = (float)Math.Cos(cue.NorthMarkerOffsetRadians - Math.PI / 2);
            westSin = (float)Math.Sin(cue.NorthMarkerOffsetRadians - Math.PI / 2);

            lock (textLock)
            {
                distanceText?.Dispose();
                etaText?.Dispose();
                bearingText?.Dispose();
                distanceText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.DistanceText);
                etaText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, presentation.EtaText);
                bearingText = Display.CreateText(EliteFont.Telegrama, Display.Height < 300 ? FontSize.Small : FontSize.XXLarge,
                                                  presentation.BearingDegrees < 0 ? "n/a" : $"{presentation.BearingDegrees:D3}");

                // A negative distance means no waypoint distance, so the coordinate block switches
                // to the own position. Otherwise the target texts set by UpdateNavTarget stay.
                if (presentation.DistanceToWaypoint < 0)
                {
                    string lat, lon, alt;
                    var position = presentation.CurrentPosition;

                    if (position.IsUnknown)
                    {
                        lat = "n/a";
                        lon = "n/a";
                        alt = "n/a";
                    }
                    else
                    {
                        // Three format sections: positive values get "+", negative "-", and
                        // exactly zero gets a space. 12.5 gives "+012.5000", -3.25 gives
                        // "-003.2500", and 0 gives " 000.0000".
                        lat = position.Latitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                        lon = position.Longitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                        // Whole meters with a suffix, e.g. 123.6 becomes "124m".
                        alt = position.Altitude.ToString("F0", CultureInfo.InvariantCulture) + "m";
                    }

                    targetLatText?.Dispose();
                    targetLonText?.Dispose();
                    targetAltText?.Dispose();
                    targetLatText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, lat);
                    targetLonText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, lon);
                    targetAltText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, alt);

                    label = posLabel;
                }
            }

            // Determine eligibility for map based on status flags
            bool isEligibleForMap = ScreenManager.StatusManager.HasLatLong &&
                                     (ScreenManager.StatusManager.IsLanded ||
                                      ScreenManager.StatusManager.IsInSrv ||
                                      ScreenManager.StatusManager.IsOnFoot);

            // show/hide zoom buttons only when map is active
            if (mapToggleButton != null)
                mapToggleButton.IsVisible = isEligibleForMap;
            if (zoomInButton != null)
                zoomInButton.IsVisible = showMap && isEligibleForMap;
            if (zoomOutButton != null)
                zoomOutButton.IsVisible = showMap && isEligibleForMap;

            // Map mode is set when the status starts or stops allowing a map: on when the display
            // is taller than 400 px, off otherwise. In between, the toggle button's choice stays.
            if (isEligibleForMap != wasEligibleForMap)
                showMap = (isEligibleForMap && Display.Height > 400);
            wasEligibleForMap = isEligibleForMap;
        }

        /// <summary>
        /// Shows the given waypoint in the coordinate block, formatted like the own position, and
        /// switches the heading to targetLabel. An unknown position shows "n/a" for all three
        /// values, and a null name leaves no name row.
        /// </summary>
        private void UpdateNavTarget(Position pos)
        {
            lock (textLock)
            {
                string lat, lon, alt;
                if (pos.IsUnknown)
                {
                    lat = "n/a";
                    lon = "n/a";
                    alt = "n/a";
                }
                else
                {
                    lat = pos.Latitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                    lon = pos.Longitude.ToString("+000.0000;-000.0000;' '000.0000", CultureInfo.InvariantCulture);
                    alt = pos.Altitude.ToString("F0", CultureInfo.InvariantCulture) + "m";
                }

                targetLatText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, lat);
                targetLonText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, lon);
                targetAltText = Display.CreateText(EliteFont.Telegrama, FontSize.Medium, alt);
                posNameText = pos.Name == null ? null : Display.CreateText(EliteFont.Orbitron, FontSize.Medium, pos.Name);

                label = targetLabel;
            }
        }

        /// <summary>
        /// Subscribed and unsubscribed with the other GPS events, but takes no action.
        /// </summary>
        private void GPSManager_WaypointReached(object sender, WaypointReachedEventArgs e)
        {
        }

        /// <summary>
        /// Each new waypoint resets the map zoom before its coordinates are shown.
        /// </summary>
        private void GPSManager_NewWaypoint(object sender, NewWaypointEventArgs e)
        {
            pathRenderer.ResetZoom();
            UpdateNavTarget(e.Waypoint);
        }

        private void ClearTarget() => ScreenManager.GPSManager.ClearTrip(true);

        private void MarkCurrentLocation() => ScreenManager.GPSManager.MarkCurrentLocation(null);

        /// <summary>
        /// false steps to the previous waypoint, true to the next.
        /// </summary>
        private void PreviousWaypoint() => ScreenManager.GPSManager.SelectNextWaypoint(false);
        private void NextWaypoint() => ScreenManager.GPSManager.SelectNextWaypoint(true);

        /// <summary>
        /// Disposes every text, the arrow geometry, the brush, the renderer, the animation and the
        /// buttons held in fields. It also detaches all event handlers so no callback reaches a
        /// disposed screen. The race orchestrator is disposed only when this screen created it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                countdownAnim.Dispose();
                pathRenderer.Dispose();

                title?.Dispose();

                distanceLabel?.Dispose();
                distanceText?.Dispose();
                etaLabel?.Dispose();
                etaText?.Dispose();
                bearingText?.Dispose();
                timeText?.Dispose();
                scoreLabel?.Dispose();
                scoreText?.Dispose();
                raceLabel?.Dispose();
                raceText?.Dispose();
                statusLabel?.Dispose();
                statusText?.Dispose();
                posNameText?.Dispose();
                posLabel?.Dispose();
                targetLabel?.Dispose();
                targetLatLabel?.Dispose();
                targetLonLabel?.Dispose();
                targetAltLabel?.Dispose();
                targetLatText?.Dispose();
                targetLonText?.Dispose();
                targetAltText?.Dispose();
                timeLabel?.Dispose();

                arrowGeometry?.Dispose();
                bearingRectBrush?.Dispose();

                // clean up buttons
                mapToggleButton?.Dispose();
                zoomInButton?.Dispose();
                zoomOutButton?.Dispose();

                selectedIconInfoText?.Dispose();

                OnActivated -= GPSScreen_OnActivated;

                ScreenManager.GPSManager.UpdateReceived -= this.GPSManager_UpdateReceived;
                ScreenManager.GPSManager.NewWaypoint -= this.GPSManager_NewWaypoint;
                ScreenManager.GPSManager.WaypointReached -= this.GPSManager_WaypointReached;
                raceExperience.FeedbackRaised -= RaceExperience_FeedbackRaised;
                if (ownsRaceExperience)
                {
                    raceExperience.Dispose();
                }

                westText?.Dispose();
                eastText?.Dispose();
                southText?.Dispose();
                northText?.Dispose();
            }
        }
    }
}
