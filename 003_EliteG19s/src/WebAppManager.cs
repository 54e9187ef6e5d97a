/*
 * Recolors web assets, both CSS text and PNG images, through the screen manager's DXManager color
 * transform, and builds layout CSS for landscape screens. Initialize and Stop only toggle an
 * internal flag, and Dispose calls Stop. The animation level is read once from the screen
 * manager's options at construction.
 */
using EliteG19s.GPS;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EliteG19s
{
    public class WebAppManager : IDisposable
    {
        private string animationLevel;
        private bool isInitialized = false;

        ScreenManager ScreenManager { get; }

        public WebAppManager(ScreenManager screenManager, EDDBInfo.StarSystemInfoProvider infoProvider, GPSManager gpsManager)
        {
            this.ScreenManager = screenManager ?? throw new ArgumentNullException(nameof(screenManager));

            // A null option becomes "full". The option is lower-cased here, but the AnimationLevel
            // setter stores later values exactly as given.
            animationLevel = screenManager.Options.ArxAnimationLevel?.ToLowerInvariant() ?? "full";
        }

        public void Initialize()
        {
            isInitialized = true;
        }

        public void Stop()
        {
            if (!isInitialized)
                return;

            isInitialized = false;
        }

        public string AnimationLevel
        {
            get => this.animationLevel;
            set => this.animationLevel = value;
        }

        /// <summary>
        /// Reads the whole stream as text, rewrites each six-digit hex color and returns UTF-8
        /// bytes. The StreamReader disposes the stream. The pattern is case-sensitive, so only
        /// lower-case hex digits match and a color such as #FFAA00 is left as it is.
        /// </summary>
        public byte[] TransformCssColors(Stream stream)
        {
            string colorRegex = @"#(?<color>[0-9a-f]{6})";

            using (var reader = new StreamReader(stream))
            {
                var cssText = reader.ReadToEnd();

                //transform all colors in CSS
                var transformed = Regex.Replace(cssText, colorRegex, m =>
                {
                    return TransformCssColor(m.Value);
                });

                return Encoding.UTF8.GetBytes(transformed);
            }
        }

        /// <summary>
        /// TransformColor receives the channels as an int array, and the transformed values are
        /// read back from that same array. Each value is then clamped to 0..255 because
        /// Color.FromArgb throws outside that range.
        /// </summary>
        string TransformCssColor(string origColor)
        {
            // Convert hex color to Color
            Color color = ColorTranslator.FromHtml(origColor);
            int[] colors = { color.R, color.G, color.B };

            // Transform color using the DXManager
            ScreenManager.DXManager.TransformColor(colors);

            // Ensure values are clamped between 0 and 255
            var r = Math.Max(0, Math.Min(255, colors[0]));
            var g = Math.Max(0, Math.Min(255, colors[1]));
            var b = Math.Max(0, Math.Min(255, colors[2]));

            // Convert back to hex color
            color = Color.FromArgb(255, r, g, b);
            var newColor = ColorTranslator.ToHtml(color);

            return newColor;
        }

        /// <summary>
        /// The transformed stream replaces the parameter and is disposed by the using block. Its
        /// bytes are copied in 16 KB chunks until Read returns 0.
        /// </summary>
        public byte[] TransformPngBitmap(Stream stream)
        {
            byte[] buffer = new byte[16 * 1024];         

            using (stream = ScreenManager.DXManager.TransformBitmapColors(stream))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Creates a custom CSS overriding the page dimensions in landscape orientation based on the given ratio value (e.g. 100 for a square)
        /// </summary>
        public static string CreateSquareCss(int ratio)
        {
            // The doubled braces are literal CSS braces inside the interpolated strings, and every
            // rule applies only in landscape orientation. Example: ratio 100 makes the body,
            // header and footer 100vh wide, which is a square, and centers the header with left:
            // calc((100vw - 100vh) / 2).
            return $"@media all and (orientation:landscape) {{ " +
                $"body {{" +
                $" width: {ratio}vh; " +
                $"margin: 0 auto; " +
                $"}} " +
                $".header-container {{ " +
                $"width: {ratio}vh; " +
                $"left: calc((100vw - {ratio}vh) / 2); " +
                $"}} " +
                $"#footer {{width: {ratio}vh; }} " +
                $".buttonBarFooter {{ height: 15em; }} " +
                $".buttonBar li {{ width: 20%; }} " +
                $"}}";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// There is no unmanaged state, so only the disposing path does any work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }
    }
}
