using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Reflection;

namespace EliteG19s.MonoScreens
{
    public class AboutScreen: MonoScreen
    {
        /// <summary>
        /// The version comes from the entry assembly's file-version attribute. If either the
        /// assembly or the attribute is missing, the null-conditional chain falls back to the
        /// placeholder text.
        /// </summary>
        private readonly string about = $"Elite G19s Companion App {System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? "<unknown version>"}\r\n\r\n" +
            $"Created by Jane Doe\r\njane.doe@mail.example";

        const string copyright = "Elite G19s Companion App is created using assets and imagery from the video game Elite: Dangerous, with the permission of Frontier Developments plc, " +
            "for non-commercial purposes. It is not endorsed by nor reflects the views or opinions of Frontier Developments and no employee of Frontier Developments was involved in the making of it.";

        private readonly RectangleF contentBounds;
        private readonly DisplayText aboutText;
        private readonly DisplayText copyrightText;
        private readonly float scrollRange;
        private readonly long scrollDurationTicks;
        private long scrollStartTicks;
        private bool scrollStarted;
        private bool disposedValue;

        public AboutScreen(Display display) : base("About", display)
        {
            this.contentBounds = MonoContentLayoutPolicy.GetContentBounds(display.Width, display.Height);
            // The height limit is float.MaxValue, so the text wraps only at the content width. Its
            // measured height then covers the whole text, and that height drives the scroll range.
            aboutText = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.Mono, about, contentBounds.Width, float.MaxValue,
                TextAlignment.Leading);
            copyrightText = display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Compact), FontSize.ExtraSmall, copyright, contentBounds.Width, 
                float.MaxValue, TextAlignment.Leading);
            var contentHeight = aboutText.Metrics.Height + 5 + copyrightText.Metrics.Height;
            scrollRange = MonoContentLayoutPolicy.GetVerticalScrollRange(contentHeight, contentBounds.Height);
            scrollDurationTicks = MonoContentLayoutPolicy.GetScrollDurationTicks(contentHeight, contentBounds.Height, 25);

            // Clearing the flag makes the next GetScrollOffset call record a new start tick, so
            // each visit to the screen starts scrolling from the top.
            OnActivated += (_, _) => scrollStarted = false;
            OnDeactivated += (_, _) => scrollStarted = false;
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            //push the start position to take border into account
            vector.X += contentBounds.Left;
            vector.Y += GetScrollOffset(ticks);

            aboutText.Draw(vector, Display.GetBrush(EliteBrush.Black));
            vector.Y += aboutText.Metrics.Height + 5;
            copyrightText.Draw(vector, Display.GetBrush(EliteBrush.Black));
        }

        private float GetScrollOffset(long ticks)
        {
            // When the content fits (no range) or the duration is zero, the offset stays at 0 and
            // nothing scrolls.
            if (scrollRange <= 0 || scrollDurationTicks <= 0)
            {
                return 0;
            }

            if (!scrollStarted)
            {
                scrollStartTicks = ticks;
                scrollStarted = true;
            }

            // If ticks ever fall below the recorded start, elapsed is treated as 0, so the
            // progress never goes negative.
            var elapsed = ticks >= scrollStartTicks ? ticks - scrollStartTicks : 0;
            var progress = MonoContentLayoutPolicy.GetScrollProgress(elapsed, scrollDurationTicks);
            return MonoContentLayoutPolicy.GetVerticalScrollOffset(scrollRange, progress);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The disposedValue flag keeps a second Dispose call from disposing the texts twice,
            // although the base Dispose still runs every time.
            if (!disposedValue)
            {
                if (disposing)
                {
                    aboutText.Dispose();
                    copyrightText.Dispose();
                }

                disposedValue = true;
            }
        }
    }
}
