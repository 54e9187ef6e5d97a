/*
 * Shows a full-screen, single-scene animation for a reached race checkpoint: a headline with the
 * checkpoint count, the points earned, and a footer with time left, an altitude bonus or the total
 * score. All text and positions are computed once when the scene is built. Each frame then slides
 * the headline in from the right and the detail in from the left, and in the final 0.28s slides
 * them out in opposite directions while the footer stays centered. RacePresentationRules sets the
 * length.
 */
using System;
using System.Globalization;
using SharpDX;
using SharpDX.DirectWrite;
using EliteG19s.Animations;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    internal class RaceCheckpointAnimation : DisplayAnimation
    {
        internal RaceCheckpointAnimation(Display display, RaceCheckpointEventArgs e) : base(display)
        {
            // Null event args are replaced with default-constructed ones, so the scene always has
            // values to format.
            Scenes.Add(new Scene(display, e ?? new RaceCheckpointEventArgs()));
            IsFullScreen = true;
        }

        private class Scene : AnimationScene
        {
            private readonly DisplayText headlineText;
            private readonly DisplayText detailText;
            private readonly DisplayText footerText;
            private readonly float headlineY;
            private readonly float detailY;
            private readonly float footerY;
            private readonly float headlineCenteredX;
            private readonly float detailCenteredX;
            private readonly float footerCenteredX;
            private readonly double durationSeconds;

            public Scene(Display display, RaceCheckpointEventArgs e) : base(display)
            {
                // The completed count is raised to at least 1, so total 5 with 0 completed shows
                // "CHECKPOINT 1/5"; a total of zero or less shows the bare word.
                string headline = e.TotalCheckpoints > 0
                    ? string.Format(CultureInfo.InvariantCulture, "CHECKPOINT {0}/{1}",
                        Math.Max(1, e.CheckpointsCompleted), e.TotalCheckpoints)
                    : "CHECKPOINT";
                // Invariant culture keeps the grouping fixed, so 1500 points shows "+1,500".
                string detail = string.Format(CultureInfo.InvariantCulture, "+{0:N0}", e.PointsEarned);
                string footer = BuildFooter(e);

                headlineText = display.CreateText(EliteFont.EuroCaps, display.Height / 12f, headline);
                detailText = display.CreateText(EliteFont.Telegrama, FontSize.ExtraLarge, detail);
                footerText = display.CreateText(EliteFont.Telegrama, FontSize.Medium, footer);

                durationSeconds = RacePresentationRules.GetCheckpointAnimationSeconds(e);
                SetDurationInSeconds(durationSeconds);

                // Rows stack from 28% of the display height with gaps of 8 and 6 pixels, and each
                // row is centered horizontally by its measured width.
                headlineY = display.Height * 0.28f;
                detailY = headlineY + headlineText.Metrics.Height + 8f;
                footerY = detailY + detailText.Metrics.Height + 6f;
                headlineCenteredX = (display.Width - headlineText.Metrics.Width) / 2f;
                detailCenteredX = (display.Width - detailText.Metrics.Width) / 2f;
                footerCenteredX = (display.Width - footerText.Metrics.Width) / 2f;
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                double elapsed = DisplayAnimation.TicksToSeconds(ticksInScene);
                const double entryDuration = 0.22;
                const double exitDuration = 0.28;
                // enter climbs from 0 to 1 over the first 0.22s and then holds at 1. exit stays 0
                // until the last 0.28s; for a 2.0s duration at 1.86s elapsed it is (1.86 − 1.72) /
                // 0.28 = 0.5.
                float enter = (float)Math.Min(1d, elapsed / entryDuration);
                float exit = (float)Math.Max(0d, (elapsed - (durationSeconds - exitDuration)) / exitDuration);

                // At enter 0 the headline starts one display width right of center and the detail
                // one width left. At exit 1 each has moved a display width plus its own width the
                // other way, which puts it fully off-screen.
                float headlineEnterX = headlineCenteredX + (1f - enter) * Display.Width;
                float detailEnterX = detailCenteredX - (1f - enter) * Display.Width;
                float headlineExitX = headlineEnterX - exit * (Display.Width + headlineText.Metrics.Width);
                float detailExitX = detailEnterX + exit * (Display.Width + detailText.Metrics.Width);

                headlineText.Draw(new Vector2(headlineExitX, headlineY), Display.GetBrush(EliteBrush.Orange));
                detailText.Draw(new Vector2(detailExitX, detailY), Display.GetBrush(EliteBrush.Yellow));
                footerText.Draw(new Vector2(footerCenteredX, footerY), Display.GetBrush(EliteBrush.Blue));
                return vector;
            }

            /// <summary>
            /// An Outrun race with time left shows the seconds rounded up and floored at zero, so
            /// 12.3s gives "13s"; an Outrun race without a time falls through to the checks below.
            /// A multiplier above 1 shows the bonus, for example "x1.5"; any other case shows only
            /// the total score.
            /// </summary>
            private static string BuildFooter(RaceCheckpointEventArgs e)
            {
                if (e.Mode == RaceMode.Outrun)
                {
                    if (e.TimeRemaining.HasValue)
                    {
                        int remainingSeconds = Math.Max(0,
                            (int)Math.Ceiling(e.TimeRemaining.Value.TotalSeconds));
                        return string.Format(CultureInfo.InvariantCulture, "{0}s left · score {1:N0}",
                            remainingSeconds, e.TotalScore);
                    }
                }

                if (e.AltitudeMultiplier > 1d)
                {
                    return string.Format(CultureInfo.InvariantCulture, "x{0:0.0} low-altitude bonus · total {1:N0}",
                        e.AltitudeMultiplier, e.TotalScore);
                }

                return string.Format(CultureInfo.InvariantCulture, "Total score {0:N0}", e.TotalScore);
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    headlineText?.Dispose();
                    detailText?.Dispose();
                    footerText?.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}
