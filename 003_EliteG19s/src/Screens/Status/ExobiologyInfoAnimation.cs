using EliteG19s.Animations;
using SharpDX;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Looping panel under the status stack that scrolls the exobiology ticker of the current system;
    /// it draws nothing while the system has no predicted or observed signals.
    /// </summary>
    public class ExobiologyInfoAnimation : LoopingAnimation
    {
        private class ExobiologyTicker : AnimationScene
        {
            private readonly DisplayText headerLayout;
            private DisplayText tickerLayout;
            private ScrollingTickerScene tickerScene;
            private string shownText;

            public ExobiologyTicker(Display display) : base(display)
            {
                Duration = long.MaxValue;
                headerLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, "Exobiology:");
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                var text = Display.ScreenManager.StatusManager?.Exobiology?.CachedTickerText;
                if (string.IsNullOrEmpty(text))
                {
                    return vector;
                }

                var now = EliteG19s.Utilities.TimeProvider.NowToAppTicks();
                if (!ReferenceEquals(text, shownText))
                {
                    shownText = text;
                    tickerLayout?.Dispose();
                    tickerLayout = Display.CreateTextNoWrap(EliteFont.Sintony, FontSize.ExtraSmall, text);
                    tickerScene = new ScrollingTickerScene(Display, tickerLayout, ScrollMode.Continuous, now);
                }

                vector.Y += 4;
                headerLayout.Draw(vector, Display.GetBrush(EliteBrush.Yellow));
                vector.Y += headerLayout.Metrics.Height;
                tickerScene.Render(new Vector2(Display.Width, vector.Y), now);
                vector.Y += tickerLayout.Metrics.Height + 8;
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    headerLayout?.Dispose();
                    tickerLayout?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public ExobiologyInfoAnimation(Display display) : base(display)
        {
            IsReusable = true;
            Scenes.Add(new ExobiologyTicker(display));
        }
    }
}
