/*
 * Draws a race heads-up screen from the presentation model that a race orchestrator returns on
 * each frame. Each DrawScreen call reads the current presentation and turns it into strings for
 * the timer, phase, score, checkpoint and cue slots. A text layout is rebuilt only when its string
 * changes. The screen is laid out as a top-down stack: title, phase, large timer, two side-by-side
 * cards, a dial with a rotating arrow, the cue value and an optional status line. The arrow angle
 * carries over between frames because it eases toward its target. Static labels and the arrow
 * geometry are built in the constructor and again whenever the render target is recreated.
 */
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System;
using System.Globalization;
using EliteG19s.GPS;
using Ellipse = SharpDX.Direct2D1.Ellipse;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Race HUD showing the timer, score, checkpoint progress and a heading arrow to the next waypoint.
    /// </summary>
    public sealed class RaceScreen : RegularScreen
    {
        public const string NAME = "Race";
        /// <summary>
        /// Either the shared orchestrator from ScreenManager or one this screen created itself;
        /// ownsRaceExperience tells which.
        /// </summary>
        private readonly RaceExperienceOrchestrator raceExperience;
        private readonly bool ownsRaceExperience;
        private DisplayText titleText;
        private DisplayText scoreLabelText;
        private DisplayText progressLabelText;
        private DisplayText cueLabelText;
        private DisplayText mainText;
        private DisplayText phaseText;
        private DisplayText scoreText;
        private DisplayText progressText;
        private DisplayText cueText;
        private DisplayText statusText;
        /// <summary>
        /// Each last* string is the value its matching layout was built from, so UpdateDynamicText
        /// can skip rebuilding unchanged text.
        /// </summary>
        private string lastMainText;
        private string lastPhaseText;
        private string lastScoreText;
        private string lastProgressText;
        private string lastCueText;
        private string lastStatusText;
        /// <summary>
        /// Arrow shape in its own design coordinates, centred near the origin with the tip toward
        /// negative y; it is scaled and rotated onto the dial each frame.
        /// </summary>
        private PathGeometry arrowGeometry;
        /// <summary>
        /// Smoothed arrow angle in radians, kept within 0 to 2π by UpdateAngle and carried across
        /// frames.
        /// </summary>
        private float currentArrowAngle;

        /// <summary>
        /// Creates the dedicated race HUD screen.
        /// </summary>
        public RaceScreen(Display display) : base(NAME, display)
        {
            // Reuses the shared orchestrator when one exists. Otherwise it creates a private one
            // fed by the GPS manager, and Dispose releases only that private one.
            raceExperience = ScreenManager.RaceExperience ?? new RaceExperienceOrchestrator(ScreenManager.GPSManager);
            ownsRaceExperience = ScreenManager.RaceExperience == null;
            CreateRenderResources();
        }

        /// <summary>
        /// This screen has no options object.
        /// </summary>
        protected override object CreateDefaultOptions() => null;

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            var presentation = raceExperience.GetCurrentPresentation();
            const float valueSpacing = 8f;
            const float cardGap = 10f;

            var mainBrush = Display.GetBrush(EliteBrush.Orange);
            var labelBrush = Display.GetBrush(EliteBrush.Yellow);
            var valueBrush = Display.GetBrush(EliteBrush.Blue);
            var panelBrush = Display.GetBrush(EliteBrush.BackgroundHighlight);
            var urgencyBrush = GetUrgencyBrush(presentation, labelBrush);

            // Fixes the left margin at 10; the card widths below subtract this margin from both
            // sides.
            vector.X = 10f;
            // The angle is advanced before drawing, so the arrow moves one easing step per frame.
            UpdateAngle(presentation.HeadingCue);
            // The timer uses the extra-large font only on displays at least 700 pixels tall.
            UpdateDynamicText(ref mainText, ref lastMainText, EliteFont.Telegrama, Display.Height >= 700 ? FontSize.ExtraLarge : FontSize.Large, GetMainValue(presentation));
            UpdateDynamicText(ref phaseText, ref lastPhaseText, EliteFont.Orbitron, FontSize.MediumLarge, presentation.PhaseText ?? NAME);
            UpdateDynamicText(ref scoreText, ref lastScoreText, EliteFont.Telegrama, FontSize.Large, GetScoreValue(presentation));
            UpdateDynamicText(ref progressText, ref lastProgressText, EliteFont.Telegrama, FontSize.Large, GetProgressValue(presentation));
            UpdateDynamicText(ref cueText, ref lastCueText, EliteFont.Telegrama, FontSize.MediumLarge, GetCueValue(presentation));
            // When the presentation's status text is null, UpdateDynamicText turns it into an
            // empty string, so the status slot is skipped below.
            UpdateDynamicText(ref statusText, ref lastStatusText, EliteFont.Orbitron, Display.Width > 500 ? FontSize.Small : FontSize.ExtraSmall, presentation.StatusText);

            titleText.Draw(new Vector2((Display.Width - titleText.Metrics.Width) / 2f, vector.Y), labelBrush);
            // Each row's top is derived from the measured height of the row above, so rows shift
            // down when a font or string grows.
            var mainTop = vector.Y + titleText.Metrics.Height + valueSpacing;
            phaseText.Draw(new Vector2((Display.Width - phaseText.Metrics.Width) / 2f, mainTop), urgencyBrush);
            var timerTop = mainTop + phaseText.Metrics.Height + 14f;
            mainText.Draw(new Vector2((Display.Width - mainText.Metrics.Width) / 2f, timerTop), urgencyBrush);

            var cardGridTop = timerTop + mainText.Metrics.Height + 18f;
            const float sideMargin = 10f;
            // Two cards share the width left after both margins and the gap. For a 320-wide
            // display: (320 − 20 − 10) / 2 = 145, so the second card starts at 10 + 145 + 10 = 165
            // and ends at 310.
            var cardWidth = (Display.Width - (vector.X * 2) - sideMargin) / 2f;
            // The height fits the taller of the two values plus the label, plus 18 for DrawCard's
            // 6-pixel top and bottom padding and a 6-pixel gap between label and value.
            var cardHeight = System.Math.Max(scoreText.Metrics.Height, progressText.Metrics.Height) + scoreLabelText.Metrics.Height + 18f;
            // In both cards the label is drawn in the orange main brush and the value in the
            // yellow label brush.
            DrawCard(new RectangleF(vector.X, cardGridTop, cardWidth, cardHeight), scoreLabelText, scoreText, mainBrush, labelBrush, panelBrush);
            DrawCard(new RectangleF(vector.X + cardWidth + cardGap, cardGridTop, cardWidth, cardHeight), progressLabelText, progressText, mainBrush, labelBrush, panelBrush);

            var cueTop = cardGridTop + cardHeight + 14f;
            cueLabelText.Draw(new Vector2((Display.Width - cueLabelText.Metrics.Width) / 2f, cueTop), mainBrush);

            // The radius is capped by both dimensions. For 320×240: min(76.8, 43.2) = 43.2, so on
            // a short display the height decides.
            var arrowRadius = Math.Min(Display.Width * 0.24f, Display.Height * 0.18f);
            // arrowTop is the dial's centre, placed one radius plus 20 pixels below the NEXT
            // label, so the circle's top edge sits 20 pixels under it.
            var arrowTop = cueTop + cueLabelText.Metrics.Height + arrowRadius + 20f;
            var centerX = Display.Width / 2f;
            var center = new Vector2(centerX, arrowTop);
            var ellipse = new Ellipse(center, arrowRadius, arrowRadius);
            Display.RenderTarget.DrawEllipse(ellipse, labelBrush, 2f);
            // The dial circle is always drawn, but the arrow is drawn only while there is a
            // heading cue.
            if (presentation.HeadingCue.HasCue)
            {
                // The arrow path is about 415 units tall (y from -207 to 210), so it is scaled
                // down to fit the dial. Its farthest point lies about 261 units from the origin,
                // so dividing the radius by 265 keeps the arrow inside the circle at any angle.
                var arrowScale = arrowRadius / 265f;

                // The matrix scales the design-space arrow, rotates it by the smoothed angle and
                // moves it to the dial centre. The transformed geometry is disposed each frame,
                // while arrowGeometry is kept.
                using (var transformedGeometry = new TransformedGeometry(
                           Display.RenderTarget.Factory,
                           arrowGeometry,
                           Matrix3x2.Transformation(arrowScale, arrowScale, currentArrowAngle, centerX, arrowTop)))
                {
                    Display.RenderTarget.FillGeometry(transformedGeometry, valueBrush);
                }
            }

            var cueValueTop = arrowTop + arrowRadius + 10f;
            cueText.Draw(new Vector2((Display.Width - cueText.Metrics.Width) / 2f, cueValueTop), urgencyBrush);

            // The check reads lastStatusText, which holds the same string the status layout was
            // just built from.
            if (!string.IsNullOrWhiteSpace(lastStatusText))
            {
                // Normally placed 8 pixels under the cue text. Math.Min pulls it up so it ends at
                // least 30 pixels above the display's bottom edge.
                var statusTop = Math.Min(cueValueTop + cueText.Metrics.Height + 8f, Display.Height - statusText.Metrics.Height - 30f);
                statusText.Draw(new Vector2((Display.Width - statusText.Metrics.Width) / 2f, statusTop), mainBrush);
            }
        }

        /// <summary>
        /// Draws a rounded panel with the label in its top-left corner and the value anchored to
        /// its bottom edge. Both are inset by 10 horizontally and 6 vertically.
        /// </summary>
        private void DrawCard(RectangleF rect, DisplayText label, DisplayText value, Brush labelBrush, Brush valueBrush, Brush backgroundBrush)
        {
            Display.RenderTarget.FillRoundedRectangle(new RoundedRectangle
            {
                Rect = rect,
                RadiusX = 8f,
                RadiusY = 8f
            }, backgroundBrush);
            label.Draw(new Vector2(rect.X + 10f, rect.Y + 6f), labelBrush);
            value.Draw(new Vector2(rect.X + 10f, rect.Bottom - value.Metrics.Height - 6f), valueBrush);
        }

        /// <summary>
        /// Eases the arrow 12% of the way along the shortest arc toward the target on each call.
        /// With no cue the target is 0, so a hidden arrow drifts back toward 0 and reappears from
        /// there.
        /// </summary>
        private void UpdateAngle(RaceHeadingCue headingCue)
        {
            const float interpolationFactor = 0.12f;
            var target = headingCue.HasCue ? headingCue.ArrowAngleRadians : 0f;
            // Snaps to the target once close enough; otherwise the proportional step would
            // approach it forever.
            if (MathUtil.NearEqual(currentArrowAngle, target))
            {
                currentArrowAngle = target;
                return;
            }

            // Wrapping delta into (−π, π] picks the shorter turn. For current 6.109 and target
            // 0.175, delta −5.934 becomes 0.349, so the arrow turns forward through 2π instead of
            // back almost a full circle.
            var delta = target - currentArrowAngle;
            if (delta < -MathUtil.Pi)
            {
                delta += MathUtil.TwoPi;
            }
            else if (delta > MathUtil.Pi)
            {
                delta -= MathUtil.TwoPi;
            }

            // Moving can cross zero or 2π. For current 0.01, target 6.2: delta 6.19 wraps to
            // −0.093, the step is −0.0112 and gives −0.0012, and the check below lifts that to
            // about 6.282.
            currentArrowAngle += interpolationFactor * delta;
            if (currentArrowAngle < 0f)
            {
                currentArrowAngle += MathUtil.TwoPi;
            }
            else if (currentArrowAngle > MathUtil.TwoPi)
            {
                currentArrowAngle -= MathUtil.TwoPi;
            }
        }

        /// <summary>
        /// Order of choice: visible, non-blank timer text; then the countdown number; then during
        /// an active race the phase text, or "RACE" if it is null; otherwise "STANDBY".
        /// </summary>
        private string GetMainValue(RacePresentationModel presentation)
        {
            if (presentation.TimerVisible && !string.IsNullOrWhiteSpace(presentation.TimerText))
            {
                return presentation.TimerText;
            }

            return presentation.CountdownSecondsLeft.HasValue
                ? presentation.CountdownSecondsLeft.Value.ToString(CultureInfo.InvariantCulture)
                : presentation.HasActiveRace ? presentation.PhaseText ?? "RACE" : "STANDBY";
        }

        /// <summary>
        /// Explicit score text wins. Otherwise an integer TotalScore from the latest feedback is
        /// shown with invariant group separators (12345 gives "12,345"). A null feedback or a
        /// missing score gives a dash.
        /// </summary>
        private static string GetScoreValue(RacePresentationModel presentation)
        {
            if (!string.IsNullOrWhiteSpace(presentation.ScoreText))
            {
                return presentation.ScoreText;
            }

            return presentation.LatestFeedback?.TotalScore is int score
                ? score.ToString("N0", CultureInfo.InvariantCulture)
                : "—";
        }

        /// <summary>
        /// With no positive total the slot shows a dash. Completed is clamped only from below, so
        /// −1 of 5 shows "0/5".
        /// </summary>
        private static string GetProgressValue(RacePresentationModel presentation)
        {
            return presentation.Progress.Total <= 0
                ? "—"
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}/{1}",
                    Math.Max(0, presentation.Progress.Completed),
                    presentation.Progress.Total);
        }

        /// <summary>
        /// A distance is shown only for a cue with a non-negative distance, and a null result from
        /// the distance formatter becomes "On target". Otherwise urgency text is used, then a
        /// phase-based placeholder.
        /// </summary>
        private static string GetCueValue(RacePresentationModel presentation)
        {
            if (presentation.HeadingCue.HasCue && presentation.HeadingCue.DistanceMeters >= 0d)
            {
                return GPSUtil.CreateDistanceText(presentation.HeadingCue.DistanceMeters) ?? "On target";
            }

            return !string.IsNullOrWhiteSpace(presentation.UrgencyText)
                ? presentation.UrgencyText
                : presentation.Phase == RacePresentationPhase.Inactive ? "No checkpoint" : "Awaiting waypoint";
        }

        /// <summary>
        /// Success is green, Warning orange, Critical and Failure red, Armed blue. Any other
        /// urgency uses the fallback, which DrawScreen passes as the yellow label brush.
        /// </summary>
        private Brush GetUrgencyBrush(RacePresentationModel presentation, Brush fallbackBrush)
        {
            return presentation.Urgency switch
            {
                RacePresentationUrgency.Success => Display.GetBrush(EliteBrush.Green),
                RacePresentationUrgency.Warning => Display.GetBrush(EliteBrush.Orange),
                RacePresentationUrgency.Critical or RacePresentationUrgency.Failure => Display.GetBrush(EliteBrush.Red),
                RacePresentationUrgency.Armed => Display.GetBrush(EliteBrush.Blue),
                _ => fallbackBrush
            };
        }

        /// <summary>
        /// Rebuilds a cached layout only when its string changes under ordinal comparison. A null
        /// layout is always rebuilt, which covers the first frame and the frame after resources are
        /// reset.
        /// </summary>
        private void UpdateDynamicText(ref DisplayText textLayout, ref string lastValue, EliteFont font, FontSize fontSize, string value)
        {
            // Null and empty strings are treated alike, so a null value never reaches CreateText.
            value ??= string.Empty;
            if (textLayout != null && string.Equals(lastValue, value, StringComparison.Ordinal))
            {
                return;
            }

            // The old layout is disposed before its reference is overwritten, so only one layout
            // per slot is held.
            textLayout?.Dispose();
            textLayout = Display.CreateText(font, fontSize, value);
            lastValue = value;
        }

        /// <summary>
        /// Creates only the fixed labels and the arrow; the value layouts are created on demand by
        /// UpdateDynamicText while drawing.
        /// </summary>
        private void CreateRenderResources()
        {
            titleText = Display.CreateText(EliteFont.EuroCaps, FontSize.Large, "Race HUD");
            scoreLabelText = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "SCORE");
            progressLabelText = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "CHECKPOINTS");
            cueLabelText = Display.CreateText(EliteFont.Orbitron, FontSize.Small, "NEXT");
            arrowGeometry = CreateArrowGeometry();
        }

        /// <summary>
        /// Builds a single filled, closed figure that is symmetric about the y axis. It has a
        /// rounded tip at the top, straight sides running to two rounded rear lobes, and a notch at
        /// (0, 73.51) between them.
        /// </summary>
        private PathGeometry CreateArrowGeometry()
        {
            var arrowPath = new PathGeometry(Display.RenderTarget.Factory);
            using (var sink = arrowPath.Open())
            {
                sink.BeginFigure(new Vector2(29.487f, -187.766f), FigureBegin.Filled);
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(24.537f, -199.646f),
                    Point2 = new Vector2(12.87f, -207.353f),
                    Point3 = new Vector2(0f, -207.353f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(-12.87f, -207.353f),
                    Point2 = new Vector2(-24.537f, -199.646f),
                    Point3 = new Vector2(-29.487f, -187.766f)
                });
                sink.AddLine(new Vector2(-176.565f, 162.959f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(-182.505f, 177.101f),
                    Point2 = new Vector2(-177.555f, 193.364f),
                    Point3 = new Vector2(-164.898f, 201.920f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(-152.241f, 210.476f),
                    Point2 = new Vector2(-135.270f, 208.780f),
                    Point3 = new Vector2(-124.451f, 197.960f)
                });
                sink.AddLine(new Vector2(0f, 73.510f));
                sink.AddLine(new Vector2(124.452f, 197.960f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(135.272f, 208.778f),
                    Point2 = new Vector2(152.171f, 210.405f),
                    Point3 = new Vector2(164.899f, 201.920f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new Vector2(177.627f, 193.434f),
                    Point2 = new Vector2(182.506f, 177.100f),
                    Point3 = new Vector2(176.566f, 162.958f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // The sink must be closed before the geometry is used. The using block then
                // disposes the sink while the returned geometry stays valid.
                sink.Close();

                return arrowPath;
            }
        }

        private void DisposeText(ref DisplayText textLayout)
        {
            textLayout?.Dispose();
            textLayout = null;
        }

        /// <summary>
        /// Sets each layout field to null and clears its cached string, so the next draw rebuilds
        /// every value layout from scratch.
        /// </summary>
        private void DisposeRenderResources()
        {
            DisposeText(ref titleText);
            DisposeText(ref scoreLabelText);
            DisposeText(ref progressLabelText);
            DisposeText(ref cueLabelText);
            DisposeText(ref mainText);
            DisposeText(ref phaseText);
            DisposeText(ref scoreText);
            DisposeText(ref progressText);
            DisposeText(ref cueText);
            DisposeText(ref statusText);
            lastMainText = null;
            lastPhaseText = null;
            lastScoreText = null;
            lastProgressText = null;
            lastCueText = null;
            lastStatusText = null;
            arrowGeometry?.Dispose();
            arrowGeometry = null;
        }

        /// <summary>
        /// The arrow geometry was made from the old render target's factory, so all resources are
        /// dropped and built again against the new target.
        /// </summary>
        protected override void OnRenderTargetRecreated()
        {
            base.OnRenderTargetRecreated();
            DisposeRenderResources();
            CreateRenderResources();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeRenderResources();
                // Only an orchestrator this screen created is disposed; a shared one from
                // ScreenManager is left alone.
                if (ownsRaceExperience)
                {
                    raceExperience.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
