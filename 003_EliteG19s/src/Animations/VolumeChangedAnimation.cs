/*
 * Shows a full-screen, one-second popup with a volume as a whole-number percentage and a category
 * label above it. The colour animation and its nested Mono variant each add one Scene, which
 * builds both texts once when constructed. Each frame centres the value and draws the label just
 * above it. The colour animation returns false for every button, so buttons pass on while the
 * popup shows. The scene disposes both texts.
 */
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EliteG19s.Animations;

namespace EliteG19s.Animations
{
    class VolumeChangedAnimation : DisplayAnimation
    {
        public class Mono : MonoAnimation
        {
            /// <summary>
            /// The default applies only when the label is left out; an explicit null reaches the
            /// Scene's fallback, which gives the same text.
            /// </summary>
            public Mono(Display display, float volume, string label = "Media Volume")
                : base(display)
            {
                IsFullScreen = true;
                Scenes.Add(new Scene(display, volume, label));
            }
        }

        public VolumeChangedAnimation(Display display, float volume, string label = "Media Volume")
            : base(display)
        {
            IsFullScreen = true;
            Scenes.Add(new Scene(display, volume, label));
        }

        public override bool OnButton(CalbeliaButtons button)
        {
            return false; // not handled, allow screen navigation
        }

        private class Scene : AnimationScene
        {
            private readonly DisplayText volText;
            private readonly DisplayText label;

            public Scene(Display display, float volume, string categoryLabel)
                : base(display)
            {
                SetDurationInSeconds(1.0);
                volText = display.CreateText(MonoFontPolicy.Select(display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama),
                    display.IsColor ? FontSize.Large : FontSize.Mono, (volume * 100f).ToString("N0"));
                label = display.CreateText(MonoFontPolicy.Select(display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps),
                    display.IsColor ? FontSize.MediumLarge : FontSize.Mono, categoryLabel ?? "Media Volume");
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                float x = (Display.Width - volText.Metrics.Width) / 2;
                float y = (Display.Height - volText.Metrics.Height) / 2;
                volText.Draw(new Vector2(x, y), Display.GetBrush(Display.IsColor ? EliteBrush.Yellow : EliteBrush.Black));
                // Lifts the label so its top sits at valueTop - labelHeight + 5, overlapping the
                // value by 5 units.
                y -= (label.Metrics.Height - 5);
                x = (Display.Width - label.Metrics.Width) / 2;
                label.Draw(new Vector2(x, y), Display.GetBrush(Display.IsColor ? EliteBrush.Orange : EliteBrush.Black));
                // The caller's vector comes back unchanged because this full-screen scene takes no
                // layout space.
                return vector;
            }

            /// <summary>
            /// Only managed disposal releases the two texts, which this scene created and owns.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    volText?.Dispose();
                    label?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
