/*
 * Asks a question and lets the user pick one answer with buttons, then records the chosen text and
 * stops. The outer animation keeps the answer strings and the chosen string; the nested scene
 * keeps the matching drawn texts and the highlighted index, and both use the same order. Up and
 * Down move the highlight with wrap-around; Ok or Black commits it. Activate can preselect an
 * answer by name.
 */
using SharpDX;
using DirectWrite = SharpDX.DirectWrite;

namespace EliteG19s.Animations;

public class SimpleQuestionMessage : MonoAnimation
{
    /// <summary>
    /// Null until an option is committed with Ok or Black, or matched by Activate.
    /// </summary>
    public string SelectedOption { get; set; }

    /// <summary>
    /// Holds the possibly defaulted array, so its indexes match the scene's drawn options.
    /// </summary>
    private readonly string[] options;

    public SimpleQuestionMessage(Display display, string text, string[] options) : base(display)
    {
        text ??= "TEST MESSAGE";
        if (options is null || options.Length == 0)
        {
            // A missing or empty option list becomes a single "OK", so index 0 is always valid for
            // the scene and for the button handling.
            options = ["OK"];
        }

        IsModal = true;
        IsFullScreen = true;
        var scene = new QuestionAnimationScene(display, text, options);
        this.options = options;
        Scenes.Add(scene);
    }

    private class QuestionAnimationScene : AnimationScene
    {
        private readonly DisplayText title;
        private readonly DisplayText[] options;

        public QuestionAnimationScene(Display display, string title, string[] options) : base(display)
        {
            this.title = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, title, Display.Width, float.MaxValue, DirectWrite.TextAlignment.Leading);
            this.options = [.. options.Select(t => display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, t, Display.Width - 6, float.MaxValue, DirectWrite.TextAlignment.Leading))];

            this.SelectedOption = 0;
        }

        /// <summary>
        /// Index of the highlighted option; it is kept within range by the outer button handling
        /// and by Activate.
        /// </summary>
        public int SelectedOption { get; set; }

        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            var brush = Display.GetBrush(EliteBrush.Black);
            title.Draw(vector, brush);
            vector.Y += title.Metrics.Height;
            vector.X += 6;
            // The list is drawn starting at the highlighted option, so it always sits on the first
            // row. The earlier options are appended after the last one, as a rotating list, until
            // the screen height is reached.
            var i = SelectedOption;
            while (vector.Y < Display.Height && i < options.Length)
            {
                var height = options[i].Metrics.Height;
                if (i == SelectedOption)
                {
                    // draw selector
                    Display.RenderTarget.FillRectangle(new RectangleF(vector.X - 6, (height - 4) / 2 + vector.Y, 4, 4), brush);
                }
                options[i++].Draw(vector, brush);
                vector.Y += height;
            }
            if (SelectedOption > 0)
            {
                i = 0;
                while (vector.Y < Display.Height && i < SelectedOption)
                {
                    options[i].Draw(vector, brush);
                    vector.Y += options[i++].Metrics.Height;
                }
            }
            return vector;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                title.Dispose();
                foreach (var option in options)
                {
                    option.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

    public override bool OnButton(Calbelia.CalbeliaButtons button)
    {
        // Returns false (not handled) when no question scene is present.
        var scene = Scenes.OfType<QuestionAnimationScene>().FirstOrDefault();

        if (scene is null)
        {
            return false;
        }

        if (button == Calbelia.CalbeliaButtons.Up)
        {
            var option = scene.SelectedOption - 1;
            if (option < 0)
            {
                // Moving up from the first option wraps to the last one.
                option = options.Length - 1;
            }
            scene.SelectedOption = option;
        }
        else if (button == Calbelia.CalbeliaButtons.Down)
        {
            var option = scene.SelectedOption + 1;
            if (option >= options.Length)
            {
                // Moving down past the last option wraps back to the first one.
                option = 0;
            }
            scene.SelectedOption = option;
        }
        else if(button == Calbelia.CalbeliaButtons.Ok || button == Calbelia.CalbeliaButtons.Black)
        {
            // Select current option
            SelectedOption = options[scene.SelectedOption];
            // Copies the highlighted answer's text before stopping, so callers can read it
            // afterwards.
            StopRunning();
        }
        else
        {
            // Any other button is reported as unhandled.
            return false;
        }

        return true;
    }

    public void Activate(string option)
    {
        var scene = Scenes.OfType<QuestionAnimationScene>().FirstOrDefault();

        if (scene is null)
        {
            return;
        }

        for (int i = 0; i < options.Length; i++)
        {
            // The first option that matches case-insensitively becomes both highlighted and
            // selected, but the animation keeps running; with no match, the selection is
            // unchanged.
            if (options[i].Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                scene.SelectedOption = i;
                SelectedOption = options[i];

                break;
            }
        }
    }
}
