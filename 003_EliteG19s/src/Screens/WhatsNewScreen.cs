using System;
using System.Diagnostics;
using System.IO;
using Calbelia;
using EliteG19s.Animations;
using EliteG19s.Screens.Shared.Markdown;
using SharpDX;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Release notes for colour displays without the guided header tour (the keyboard LCD): the
    /// embedded notes scroll once, then the screen named in the options (or the start screen) opens.
    /// Any button or click ends the notes early.
    /// </summary>
    public class WhatsNewScreen : RegularScreen<string>
    {
        public const string NAME = "WhatsNew";

        private readonly string text = string.Empty;

        public WhatsNewScreen(Display display) : base(NAME, display)
        {
            IsModal = true;
            try
            {
                using var stream = typeof(WhatsNewScreen).Assembly.GetManifestResourceStream("EliteG19s.WhatsNew.md");
                using var reader = new StreamReader(stream);
                text = reader.ReadToEnd();
            }
            catch (Exception e)
            {
                Trace.TraceInformation(e.ToString());
            }
            OnActivated += (s, e) =>
            {
                // Rebuilt on each activation so the notes always scroll from the top.
                ClearAnimations();
                AddAnimation(new WhatsNewAnimation(this, text));
            };
        }

        protected override string CreateDefaultOptions() => null;

        private string ResolveNextScreen()
        {
            string next = Options;
            if (string.IsNullOrWhiteSpace(next) || next == NAME || next == "RssItem")
            {
                next = ScreenManager.Options.DisplayOptions.InitialScreen;
            }
            return string.IsNullOrWhiteSpace(next) || next == NAME ? "Status" : next;
        }

        private sealed class WhatsNewAnimation : DisplayAnimation
        {
            public WhatsNewAnimation(WhatsNewScreen screen, string text) : base(screen.Display)
            {
                IsModal = true;
                Scenes.Add(new WhatsNewScene(screen, text));
                Finished += (s, e) => screen.ScreenManager.SwitchScreen(screen.Display, screen.ResolveNextScreen());
                Start();
            }

            public override bool OnButton(CalbeliaButtons button)
            {
                StopRunning();
                return true;
            }

            public override bool HandleMouseClick(int x, int y)
            {
                StopRunning();
                return true;
            }
        }

        private sealed class WhatsNewScene : AnimationScene
        {
            private readonly MarkdownScrollLayout layout;
            private readonly RectangleF bounds;
            private readonly float scrollRange;

            public WhatsNewScene(WhatsNewScreen screen, string text) : base(screen.Display)
            {
                var display = screen.Display;
                bounds = new RectangleF(10, screen.HeaderHeight + 4, display.Width - 20, display.Height - screen.HeaderHeight - 30);
                layout = MarkdownLayoutBuilder.Build(display, text ?? string.Empty, bounds.Width, EliteBrush.Orange);
                scrollRange = Math.Max(0f, layout.TotalHeight - bounds.Height);
                // About five seconds per screen of notes, at least five seconds.
                SetDurationInSeconds(Math.Max(1f, layout.TotalHeight / Math.Max(1f, bounds.Height)) * 5);
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                float progress = Duration <= 0 ? 1f : Math.Min(1f, (float)ticksInScene / Duration);
                float offset = bounds.Top - scrollRange * progress;
                Display.RenderTarget.PushAxisAlignedClip(bounds, SharpDX.Direct2D1.AntialiasMode.Aliased);
                foreach (var segment in layout.Segments)
                {
                    var brush = Display.GetBrush(segment.Brush);
                    float x = bounds.Left + segment.Indent, y = offset + segment.Top;
                    if (segment.Bullet != null)
                    {
                        segment.Bullet.Draw(new Vector2(x, y), brush);
                        x += segment.HangingIndent;
                    }
                    segment.Text.Draw(new Vector2(x, y), brush);
                }
                Display.RenderTarget.PopAxisAlignedClip();
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    layout?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
