/*
 * Plays one line of text in three consecutive phases: it slides in from the right edge while
 * fading in, holds in place, then slides off to the left while fading out. All three phases share
 * the same DisplayText and Brush. Each phase draws at its CalcX position on the caller's Y and
 * then moves the cursor down. The moving phases override CalcX and set the shared brush's Opacity
 * before each draw; the hold phase changes neither, so it draws at whatever opacity the last
 * fly-in frame left.
 */
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Utilities;

namespace EliteG19s.Animations
{
    class TextFlyInFadeOutAnimationScene : MultiAnimationScene
    {
        public TextFlyInFadeOutAnimationScene(Display display, double durationInSeconds, DisplayText text, Brush brush)
            : base(display, false)
        {
            // The duration is split 10/80/10; for example, 2 seconds becomes 0.2 s fly-in, 1.6 s
            // hold and 0.2 s fade-out.
            AddScene(new FlyInAnimationScene(display, durationInSeconds * 0.1, text, brush));
            AddScene(new ShowTextAnimationScene(display, durationInSeconds * 0.8, text, brush));
            AddScene(new FadeOutAnimationScene(display, durationInSeconds * 0.1, text, brush));
        }
    }

    class ShowTextAnimationScene : AnimationScene
    {
        protected DisplayText text;
        protected Brush brush;

        internal ShowTextAnimationScene(Display display, double durationInSeconds, DisplayText text, Brush brush)
            : base(display)
        {
            SetDurationInSeconds(durationInSeconds);
            this.text = text;
            this.brush = brush;
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            text.Draw(
                new Vector2(CalcX(vector, ticksInScene), vector.Y),
                brush
            );

            // Moves the cursor below this text with a 10-unit gap, so the next scene in a stack
            // starts on a fresh line.
            vector.Y += text.Metrics.Height + 10;
            return vector;
        }

        protected virtual float CalcX(Vector2 vector, long ticksInScene)
        {
            return vector.X;
        }
    }

    class FlyInAnimationScene : ShowTextAnimationScene
    {
        internal FlyInAnimationScene(Display display, double duration, DisplayText text, Brush brush)
            : base(display, duration, text, brush)
        {

        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Opacity eases from 0 to 1 over this phase. The hold phase does not reset it, so the
            // text stays at the opacity reached on the last fly-in frame.
            brush.Opacity = EasingFunctions.EaseInCubic(ticksInScene, 0f, 1f, Duration);
            return base.RenderScene(vector, ticksInScene);
        }
        protected override float CalcX(Vector2 vector, long ticksInScene)
        {
            // Starts at ScreenWidth and moves by vector.X - ScreenWidth, so it ends at vector.X.
            // For example, with ScreenWidth 320 and X 10, the text moves from 320 to 10.
            return EasingFunctions.EaseOutQuad(ticksInScene, ScreenWidth, vector.X - ScreenWidth, Duration);
        }
    }

    class FadeOutAnimationScene : ShowTextAnimationScene
    {
        internal FadeOutAnimationScene(Display display, double duration, DisplayText text, Brush brush)
            : base(display, duration, text, brush)
        {

        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Opacity eases from 1 down to 0 over this phase.
            brush.Opacity = EasingFunctions.EaseOutCubic(ticksInScene, 1f, -1f, Duration);
            return base.RenderScene(vector, ticksInScene);
        }
        protected override float CalcX(Vector2 vector, long ticksInScene)
        {
            // Ends at -textWidth, where the text's right edge reaches 0. For example, X 10 and
            // width 100 move the text from 10 to -100.
            return EasingFunctions.EaseInQuad(ticksInScene, vector.X, -vector.X - text.Metrics.Width, Duration);
        }
    }
}
