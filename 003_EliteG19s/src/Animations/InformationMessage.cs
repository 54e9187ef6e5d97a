/*
 * Shows a short yellow message, centered on one line band at a given height, that fades in, holds
 * and fades out over three seconds, and lets every button pass through. The constructor builds the
 * text layout and the brush, adds one scene and starts playing at once. On each frame the scene
 * sets the owner's brush opacity and then draws the owner's text with that brush, so both are
 * shared state that Dispose releases.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Animations
{
    public class InformationMessage : DisplayAnimation
    {
        private Vector2 textPosition;
        private DisplayText text;

        private Brush brush;

        public InformationMessage(Display display, float y, string message)
          : base(display)
        {
            // The layout is 10 pixels narrower than the display and drawn at x = 5, which leaves
            // 5-pixel margins on both sides. Alignment is switched to Center after creation, so
            // the text centers inside that box.
            text = display.CreateText(EliteFont.Orbitron, FontSize.Medium, message, display.Width - 10, float.MaxValue, TextAlignment.Leading);
            text.Layout.TextAlignment = TextAlignment.Center;
            textPosition = new Vector2(5.0f, y);

            brush = display.CreateSolidColorBrush(EliteColors.Yellow.ToSharpDXColor());

            Scenes.Add(new Scene(this));
            Start();
        }

        private class Scene : AnimationScene
        {
            /// <summary>
            /// Fade in covers ticks 0 to 0.5 s and fade out covers 2.5 s to the 3 s end. For
            /// example, at 2.75 s the opacity is 1 - 0.25 / 0.5 = 0.5.
            /// </summary>
            private static readonly double fadeDuration = SecondsToTicks(0.5);

            private readonly InformationMessage informationMessage;
            private readonly double fadeOutTime;

            public Scene(InformationMessage informationMessage)
              : base(informationMessage.Display)
            {
                this.informationMessage = informationMessage;
                this.SetDurationInSeconds(3.0);
                this.fadeOutTime = SecondsToTicks(2.5);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                if (ticksInScene < fadeDuration)
                {
                    this.informationMessage.brush.Opacity = MathUtil.Lerp(0.0f, 1.0f, (float)(ticksInScene / fadeDuration));
                }
                else if (ticksInScene > this.fadeOutTime)
                {
                    this.informationMessage.brush.Opacity = MathUtil.Lerp(1.0f, 0.0f, (float)((ticksInScene - this.fadeOutTime) / fadeDuration));
                }
                else
                {
                    this.informationMessage.brush.Opacity = 1.0f;
                }

                this.informationMessage.text.Draw(this.informationMessage.textPosition, this.informationMessage.brush);

                return vector;
            }
        }

        /// <summary>
        /// Returning false leaves every button unconsumed while the message is shown.
        /// </summary>
        public override bool OnButton(Calbelia.CalbeliaButtons button)
        {
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check guards against a second call, and each field is nulled after it
            // is released.
            if (disposing && !this.IsDisposed)
            {
                this.text?.Dispose();
                this.text = null;

                this.brush?.Dispose();
                this.brush = null;
            }

            base.Dispose(disposing);
        }
    }
}
