/*
 * Shows one subtitle as a single scene: the constructor lays out the text once, fixes its position
 * from the layout's own height and the line index, and sets the scene length; each render then
 * only draws that layout, and disposing the scene frees it.
 */
using SharpDX;
using SharpDX.DirectWrite;
using SpaceTrafficControl;

namespace EliteG19s.Animations
{
    /// <summary>
    /// Subtitle of a traffic control transmission: "speaker: text", word-wrapped at the bottom of the display
    /// for as long as the speech lasts. The line index moves it up by that many subtitle heights.
    /// </summary>
    public class SpeechAnimation : DisplayAnimation
    {
        public SpeechAnimation(Display display, Actor actor, string text, int line, TimeSpan duration)
            : base(display)
        {
            // A missing actor or a blank name drops the prefix, leaving only the text.
            Scenes.Add(new Scene(display, string.IsNullOrWhiteSpace(actor?.Name) ? text : $"{actor!.Name}: {text}", line, duration));
        }

        private sealed class Scene : AnimationScene
        {
            private readonly TextLayout layout;
            private readonly Vector2 position;

            public Scene(Display display, string text, int line, TimeSpan duration)
                : base(display)
            {
                layout = DXManager.CreateTextLayout(MonoFontPolicy.Select(display.IsMono, MonoFontRole.Prose, EliteFont.Sintony),
                    display.IsColor ? FontSize.Small : FontSize.Mono, text ?? string.Empty, TextAlignment.Center, WordWrapping.Wrap, display.Width - 10, float.MaxValue);
                position = new Vector2(5f, display.Height - 5f - layout.Metrics.Height * (line + 1));
                // Zero or negative durations still show for half a second.
                SetDurationInSeconds(Math.Max(0.5, duration.TotalSeconds));
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                Display.RenderTarget.DrawTextLayout(position, layout, Display.GetBrush(Display.IsColor ? EliteBrush.Yellow : EliteBrush.Black));
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    layout?.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
