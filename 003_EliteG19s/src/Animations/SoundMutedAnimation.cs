/*
 * Shows a full-screen, one-second popup with a "Volume" label and, below it, either "mute" or the
 * configured initial volume as a whole-number percentage. The colour animation and its nested Mono
 * variant each add one Scene, which builds both text objects once in its constructor. Because of
 * that, the popup shows the muted state and volume as they were when it was created. Each frame
 * centres the value on the screen and draws the label just above it; the scene disposes both texts
 * when it is disposed.
 */
using Calbelia;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using EliteG19s.Animations;

namespace EliteG19s.Animations
{
    class SoundMutedAnimation : DisplayAnimation
    {

        public class Mono : MonoAnimation
        {
            public Mono(Display display)
                : base(display)
            {
                IsFullScreen = true;
                Scenes.Add(new Scene(display));
            }
        }
        public SoundMutedAnimation(Display display)
            : base(display)
        {
            IsFullScreen = true;
            Scenes.Add(new Scene(display));
        }

        private class Scene : AnimationScene
        {
            private readonly DisplayText volText;
            private readonly DisplayText label;

            public Scene(Display display)
                : base(display)
            {
                SetDurationInSeconds(1.0);
                // Both values are read only here, so a mute or volume change made while the popup
                // is showing does not update it.
                bool muted = display.ScreenManager.AudioProvider.IsMuted;
                float vol = display.ScreenManager.Options.InitialVolume;
                // The word "mute" uses the Compact mono role and a number uses the Numeric role;
                // on colour displays both fall back to Telegrama.
                EliteFont volFont = muted
                    ? MonoFontPolicy.Select(display.IsMono, MonoFontRole.Compact, EliteFont.Telegrama)
                    : MonoFontPolicy.Select(display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama);
                // Example: an initial volume of 0.35 becomes 35f, which "N0" formats as "35"; 1.0
                // gives "100".
                volText = display.CreateText(volFont, display.IsColor ? FontSize.Large : FontSize.Mono, muted ? "mute" : ((vol * 100f).ToString("N0")));
                label = display.CreateText(MonoFontPolicy.Select(display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps), display.IsColor ? FontSize.MediumLarge : FontSize.Mono, "Volume");
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                float x = (Display.Width - volText.Metrics.Width) / 2;
                float y = (Display.Height - volText.Metrics.Height) / 2;
                volText.Draw(new Vector2(x, y), Display.GetBrush(Display.IsColor ? EliteBrush.Yellow : EliteBrush.Black));
                // The label's top ends up at valueTop - labelHeight + 5, so the label overlaps the
                // top 5 units of the value text.
                y -= (label.Metrics.Height - 5);
                x = (Display.Width - label.Metrics.Width) / 2;
                label.Draw(new Vector2(x, y), Display.GetBrush(Display.IsColor ? EliteBrush.Orange : EliteBrush.Black));
                // The incoming vector is returned unchanged because this full-screen scene takes
                // no space in any stacked layout.
                return vector;
            }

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
