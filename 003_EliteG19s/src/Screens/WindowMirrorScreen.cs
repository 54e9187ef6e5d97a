using System;
using System.Runtime.InteropServices;
using EliteG19s.Options;
using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Mirrors the game window onto the display a few times a second (Windows' PrintWindow); while
    /// the window cannot be found the screen says so.
    /// </summary>
    public class WindowMirrorScreen : RegularScreen<WindowMirrorOptions>
    {
        public const string NAME = "WindowMirror";
        private const int FramesPerSecond = 10;

        private readonly CapturedFrameView view;
        private long nextCaptureTicks;

        public WindowMirrorScreen(Display display, WindowMirrorOptions options) : base(NAME, display)
        {
            Options = options ?? new WindowMirrorOptions();
            view = new CapturedFrameView(display);
            OnDeactivated += (s, e) => view.Clear();
        }

        protected override WindowMirrorOptions CreateDefaultOptions() => new WindowMirrorOptions();

        protected override bool RequiresContinuousRedrawForScreen => true;

        protected override void OnRenderTargetRecreated() => view.Clear();

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            if (ticks >= nextCaptureTicks)
            {
                nextCaptureTicks = ticks + TimeSpan.TicksPerSecond / FramesPerSecond;
                Capture();
            }
            view.Draw(new RectangleF(0, vector.Y, Display.Width, Display.Height - vector.Y), "Game window not found");
        }

        private void Capture()
        {
            IntPtr window = Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowHelper.FindEliteWindow() : IntPtr.Zero;
            if (window == IntPtr.Zero || !GetClientRect(window, out var rect) || rect.Right <= 0 || rect.Bottom <= 0)
            {
                view.Clear();
                return;
            }

            using var picture = new System.Drawing.Bitmap(rect.Right, rect.Bottom);
            using (var g = System.Drawing.Graphics.FromImage(picture))
            {
                IntPtr hdc = g.GetHdc();
                try
                {
                    // PW_CLIENTONLY | PW_RENDERFULLCONTENT, so hardware-rendered content is included.
                    NativeMethods.PrintWindow(window, hdc, 3);
                }
                finally
                {
                    g.ReleaseHdc(hdc);
                }
            }
            view.SetFrame(picture);
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out NativeMethods.RECT rect);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                view.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
