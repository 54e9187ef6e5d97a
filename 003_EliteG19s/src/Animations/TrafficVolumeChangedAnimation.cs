/*
 * Shows a full-screen, one-second popup with the traffic control volume as a whole-number
 * percentage and a category label above it. The colour animation and its nested Mono variant each
 * add one Scene, which builds both texts once from the constructor arguments. A null label falls
 * back to "Traffic Control Volume". Each frame centres the value and draws the label just above
 * it, and the scene disposes both texts. The colour animation passes every button on.
 */
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EliteG19s.Animations;

namespace EliteG19s.Animations
{
    internal class TrafficVolumeChangedAnimation : DisplayAnimation
    {
        public class Mono : MonoAnimation
        {
            public Mono(Display display, float volume, string label)
                : base(display)
            {
                Scenes.Add(new Scene(display, volume, label));
                IsFullScreen = true;
            }
        }

        public TrafficVolumeChangedAnimation(Display display, float volume, string label)
            : base(display)
        {
            Scenes.Add(new Scene(display, volume, label));
            IsFullScreen = true;
        }

        /// <summary>
        /// Only the colour animation overrides button handling in this file; Mono keeps whatever
        /// MonoAnimation does.
        /// </summary>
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
                volText = display.CreateText(
                    MonoFontPolicy.Select(display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama),
                    display.IsColor ? FontSize.Large : FontSize.Mono,
                    $"{volume * 100f:N0}");
                label = display.CreateText(MonoFontPolicy.Select(display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps),
                    display.IsColor ? FontSize.MediumLarge : FontSize.Mono, categoryLabel ?? "Traffic Control Volume");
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
