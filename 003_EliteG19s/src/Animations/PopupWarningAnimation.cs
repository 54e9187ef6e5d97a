/*
 * Blocks the screen with a centred notice that input is needed elsewhere, until the animation is
 * stopped from outside. The outer class also consumes every button press; the nested Mono variant
 * shows the same scene but does not override button handling.
 */
using SharpDX;
using DirectWrite = SharpDX.DirectWrite;

namespace EliteG19s.Animations;

class PopupWarningAnimation : MonoAnimation, IGlobalAnimation
{
    class Scene : AnimationScene
    {

        private readonly DisplayText warning;

        public Scene(Display display) : base(display)
        {
            // The scene never expires on its own, so it stays up until the owning animation is
            // stopped.
            SetDurationInTicks(long.MaxValue);

            if (display.IsColor)
            {
                warning = display.CreateText(EliteFont.EuroCaps, FontSize.Large, "Input Required - Check Separate Popup Screen", ScreenWidth - 20, float.MaxValue, DirectWrite.TextAlignment.Leading);
            }
            else
            {
                // Monochrome uses the compact mono font and wraps within a 10-pixel margin, where
                // colour uses a 20-pixel margin.
                warning = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, "Input Required - Check Separate Popup Screen", ScreenWidth - 10, float.MaxValue, DirectWrite.TextAlignment.Leading);
            }
        }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            // Centres the measured text block: screen size minus text size, halved on each axis.
            var x = (Display.Width - warning.Metrics.Width) / 2;
            var y = (Display.Height - warning.Metrics.Height) / 2;
            warning.Draw(new Vector2(x, y), Display.GetBrush(Display.IsColor ? EliteBrush.Orange : EliteBrush.Black));

            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                warning?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class Mono : MonoAnimation
    {
        public Mono(Display display) : base(display)
        {
            IsFullScreen = true;
            IsModal = true;

            Scenes.Add(new Scene(display));
        }
    }

    public PopupWarningAnimation(Display display) : base(display)
    {
        IsFullScreen = true;
        IsModal = true;

        Scenes.Add(new Scene(display));
    }

    /// <summary>
    /// Reports every button as handled, so no input reaches anything underneath while the warning
    /// is shown.
    /// </summary>
    public override bool OnButton(Calbelia.CalbeliaButtons button)
    {
        return true;
    }
}
