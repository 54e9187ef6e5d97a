using System;
using System.Globalization;
using EliteG19s.Animations;
using EliteG19s.GPS;
using SharpDX;

namespace EliteG19s.Screens.GPS
{
    /// <summary>Finish banner (or "race lost") sliding in from the right, with score and time below.</summary>
    internal class RaceFinishAnimation : DisplayAnimation
    {
        internal RaceFinishAnimation(Display display, RaceFinishEventArgs e) : base(display)
        {
            Scenes.Add(new Scene(display, e ?? new RaceFinishEventArgs()));
            IsFullScreen = true;
        }

        private class Scene : AnimationScene
        {
            private readonly DisplayText headline;
            private readonly DisplayText detail;
            private readonly bool wasSuccessful;

            public Scene(Display display, RaceFinishEventArgs e) : base(display)
            {
                wasSuccessful = e.WasSuccessful;
                headline = display.CreateText(EliteFont.EuroCaps, display.Height / 8f, e.WasSuccessful ? "FINISH" : "RACE LOST");
                detail = display.CreateText(EliteFont.Telegrama, FontSize.Medium, string.Format(CultureInfo.InvariantCulture,
                    "Score {0:N0} · {1} · {2}/{3} checkpoints", e.FinalScore, GPSUtil.CreateETAText(e.TotalTime), e.CheckpointsCompleted, e.TotalCheckpoints),
                    display.Width - 10, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Center);
                SetDurationInSeconds(5);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                // The headline slides from the right edge to the centre during the first half second.
                float enter = (float)Math.Min(1d, DisplayAnimation.TicksToSeconds(ticksInScene) / 0.5);
                float y = Display.Height * 0.3f;
                float x = (Display.Width - headline.Metrics.Width) / 2f + (1f - enter) * Display.Width;
                headline.Draw(new Vector2(x, y), Display.GetBrush(wasSuccessful ? EliteBrush.Orange : EliteBrush.Red));
                detail.Draw(new Vector2(5, y + headline.Metrics.Height + 8), Display.GetBrush(EliteBrush.Yellow));
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    headline?.Dispose();
                    detail?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
