/*
 * Shows a static about page. The constructor builds two wrapped text layouts once: one with the
 * version read from the entry assembly's file-version attribute, and one with the fixed notice
 * paragraph. Each frame draws them stacked in orange, 10 pixels in from the left. The screen owns
 * both layouts and releases them in Dispose.
 */
using System.Reflection;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using TextAlignment = SharpDX.DirectWrite.TextAlignment;

namespace EliteG19s.Screens
{
    public class AboutScreen : RegularScreen
    {
        public const string NAME = "About";

        private readonly string about;
        private const string copyright = "Elite G19s Companion App is created using assets and imagery from the video game Elite: Dangerous, with the permission of Frontier Developments plc, for non-commercial purposes. It is not endorsed by nor reflects the views or opinions of Frontier Developments and no employee of Frontier Developments was involved in the making of it.";
        private readonly DisplayText aboutText;
        private readonly DisplayText copyrightText;

        public AboutScreen(Display display)
            : base(NAME, display)
        {
            // If there is no entry assembly, or it has no file-version attribute, the
            // null-conditional chain falls back to a placeholder instead of throwing.
            this.about = $"Elite G19s Companion App {Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "<unknown version>"}\r\n\r\nCreated by Alex Sample\r\nContact me at contact@companion.example\r\n\r\nEnjoy!";
            // The width leaves 10 pixels on each side to match the X offset in DrawScreen. The
            // float.MaxValue height lets the text wrap as far down as it needs.
            this.aboutText = display.CreateText(EliteFont.Sintony, FontSize.Medium, about, display.Width - 20, float.MaxValue, TextAlignment.Leading);
            // Uses a literal size of 8 rather than a FontSize preset, so the long notice is set
            // smaller than the text above it.
            this.copyrightText = display.CreateText(EliteFont.Sintony, 8, copyright, display.Width - 20, float.MaxValue, TextAlignment.Leading);
        }

        protected override object CreateDefaultOptions()
        {
            // Null means this screen carries no options.
            return null;
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            vector.X += 10;
            this.aboutText.Draw(vector, this.Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
            // The notice starts 5 pixels below the measured height of the wrapped about text, so a
            // version string that wraps onto more lines pushes the notice down.
            vector.Y += this.aboutText.Metrics.Height + 5;
            this.copyrightText.Draw(vector, this.Display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
        }

        private bool _disposedValue;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The flag keeps a second Dispose call from disposing the layouts twice. They are
            // released only on the disposing path, never from a finalizer.
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    this.aboutText.Dispose();
                    this.copyrightText.Dispose();
                }
                this._disposedValue = true;
            }
        }
    }
}
