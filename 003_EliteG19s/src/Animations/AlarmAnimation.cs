/*
 * Shows one alarm notification scene on the display. On a colour display it centres a three-line
 * block vertically: a fixed title, the alarm name, and a "<type> has arrived" line. That block
 * fades in and out over a ten-second scene. On a mono display only the name and status lines are
 * drawn, in black, at the caller's position and without fading. The text layouts and brushes are
 * built once in the scene constructor, used on every frame by RenderScene and released in Dispose.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations;

public class AlarmAnimation : MonoAnimation
{
    /// <summary>
    /// The animation holds exactly one scene, so it ends when that scene's ten-second duration runs
    /// out.
    /// </summary>
    public AlarmAnimation(Display display, Alarm alarm) : base(display)
    {
        Scenes.Add(new AlarmScene(this, alarm));
    }

    private class AlarmScene : AnimationScene
    {
        /// <summary>
        /// Values are in seconds. With these values the fade-in covers 0 to 0.2 s and the fade-out
        /// starts at 9.8 s.
        /// </summary>
        private const double DURATION = 10;
        private const double FADE_DURATION = 0.2;
        private const double START_END_FADE = DURATION - FADE_DURATION;
        private long startTicks;
        private readonly TextLayout? nameText;
        private readonly TextLayout? titleText;
        private readonly TextLayout? statusText;
        private readonly Brush? textBrush;
        private readonly Brush? titleBrush;
        public AlarmScene(AlarmAnimation animation, Alarm alarm) : base(animation.Display)
        {
            // Brushes are created only for colour displays. The mono path in RenderScene returns
            // before the brushes are touched, so the null-forgiving uses below are reached only
            // when they exist.
            if (Display.IsColor)
            {
                textBrush = Display.CreateBrush(EliteColors.Yellow);
                titleBrush = Display.CreateBrush(EliteColors.Orange);
            }
            // Displays wider than 320 pixels get one size step up for each line. Mono displays
            // pass a size of 0 and use the font chosen by MonoFontPolicy.
            var widerThan320 = Display.Width > 320;
            var font = MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Orbitron);
            var titleFont = MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps);
            // Each layout wraps to the display width minus 10 with unlimited height, so long text
            // grows downward instead of being cut off sideways.
            titleText = DXManager.CreateTextLayout(font, Display.IsColor ? (widerThan320 ? FontSize.Medium : FontSize.Small) : 0, "Galactic Logistics", TextAlignment.Center, WordWrapping.Wrap, Display.Width - 10, Single.MaxValue);
            nameText = DXManager.CreateTextLayout(font, Display.IsColor ? (widerThan320 ? FontSize.Large : FontSize.Medium) : 0, alarm.Name, TextAlignment.Center, WordWrapping.Wrap, Display.Width - 10, Single.MaxValue);
            statusText = DXManager.CreateTextLayout(titleFont, Display.IsColor ? (widerThan320 ? FontSize.Medium : FontSize.Small) : 0, $"{alarm.Type} has arrived", TextAlignment.Center, WordWrapping.Wrap, Display.Width - 10, Single.MaxValue);
            SetDurationInSeconds(DURATION);

            startTicks = 0;
        }
        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Without a name layout nothing is drawn and the position is passed through unchanged.
            if (nameText == null) return vector;

            if (startTicks == 0)
            {
                startTicks = ticksInScene;
            }

            if (Display.IsMono)
            {
                return RenderMonoScene(vector);
            }

            float opacity;

            // Fade timing is measured from startTicks, the elapsed value captured above, rather
            // than from ticksInScene directly.
            double secs = TicksToSeconds(ticksInScene - startTicks);
            // There are three windows. In the first 0.2 s opacity is tweened up from 0. After 9.8
            // s it is tweened down from 1, using the time since 9.8 s. Everything between is fully
            // opaque.
            if (secs < FADE_DURATION)
            {
                opacity = (float)EliteG19s.Utilities.EasingFunctions.LinearTween(secs, 0, 1, FADE_DURATION);
            } else if (secs > START_END_FADE)
            {
                opacity = (float)EliteG19s.Utilities.EasingFunctions.LinearTween(secs - START_END_FADE, 1, -1, FADE_DURATION);
            } else
            {
                opacity = 1;
            }

            // Both brushes share one opacity, so the title, name and status lines fade together.
            textBrush!.Opacity = titleBrush!.Opacity = opacity;

            // The title is followed by a gap of a quarter of its own height. Example: a
            // 240-pixel-high display with title 20, name 30 and status 20 gives a block of 75 and
            // a top of (240 - 75) / 2 = 82.5.
            float height = (1.25f * titleText!.Metrics.Height) + nameText.Metrics.Height + statusText!.Metrics.Height;
            vector.Y = (Display.Height - height) / 2f;
            Display.RenderTarget.DrawTextLayout(vector, titleText, titleBrush);

            vector.Y += 1.25f * titleText.Metrics.Height;
            Display.RenderTarget.DrawTextLayout(vector, nameText, textBrush);

            vector.Y += nameText.Metrics.Height;
            Display.RenderTarget.DrawTextLayout(vector, statusText, titleBrush);

            return vector;
        }

        private Vector2 RenderMonoScene(Vector2 vector)
        {
            var brush = Display.GetBrush(EliteBrush.Black);
            // Mono output starts at the caller's vector and omits the title line; the returned
            // vector points just below the status line.
            Display.RenderTarget.DrawTextLayout(vector, nameText!, brush);

            vector.Y += nameText!.Metrics.Height;
            Display.RenderTarget.DrawTextLayout(vector, statusText!, brush);

            vector.Y += statusText!.Metrics.Height;
            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each release sits in its own try, so a failure in one still lets the others and
                // the base class be disposed.
                try { nameText?.Dispose(); } catch { }
                try { titleText?.Dispose(); } catch { }
                try { statusText?.Dispose(); } catch { }
                try { textBrush?.Dispose(); } catch { }
                try { titleBrush?.Dispose(); } catch { }
                base.Dispose(disposing);
            }
        }
    }
}
