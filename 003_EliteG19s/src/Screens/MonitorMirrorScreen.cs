using System;
using System.Diagnostics;
using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Mirrors a monitor (by GDI device name, else the primary one) onto a large display at the
    /// configured frame rate and quality. Where the desktop cannot be captured, the reason shows.
    /// </summary>
    public class MonitorMirrorScreen : RegularScreen<MonitorMirrorOptions>
    {
        public const string NAME = "MonitorMirror";

        private readonly CapturedFrameView view;
        private long nextCaptureTicks;
        private string status = "Waiting for the monitor…";

        public MonitorMirrorScreen(Display display, MonitorMirrorOptions options) : base(NAME, display)
        {
            Options = options ?? new MonitorMirrorOptions();
            view = new CapturedFrameView(display);
            OnDeactivated += (s, e) => view.Clear();
        }

        internal static bool IsSupportedDisplay(Display display) => display is LargeDisplay;

        protected override MonitorMirrorOptions CreateDefaultOptions() => new MonitorMirrorOptions();

        protected override bool RequiresContinuousRedrawForScreen => true;

        protected override void OnRenderTargetRecreated() => view.Clear();

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            if (ticks >= nextCaptureTicks)
            {
                nextCaptureTicks = ticks + TimeSpan.TicksPerSecond / Math.Max(1, Math.Min(60, Options?.TargetFps ?? 30));
                Capture();
            }
            view.Draw(new RectangleF(0, vector.Y, Display.Width, Display.Height - vector.Y), status);
        }

        private void Capture()
        {
            try
            {
                var monitor = Array.Find(System.Windows.Forms.Screen.AllScreens, s => s.DeviceName == Options?.DeviceName) ?? System.Windows.Forms.Screen.PrimaryScreen;
                var area = monitor.Bounds;
                float scale = Options?.Quality switch { MirrorQuality.Low => 0.25f, MirrorQuality.High => 1f, _ => 0.5f };
                using var full = new System.Drawing.Bitmap(area.Width, area.Height);
                using (var g = System.Drawing.Graphics.FromImage(full))
                {
                    g.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
                }
                using var scaled = new System.Drawing.Bitmap(full, Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale)));
                view.SetFrame(scaled);
            }
            catch (Exception ex)
            {
                if (view.HasFrame || status == "Waiting for the monitor…")
                {
                    Trace.TraceWarning("Monitor mirror: " + ex.Message);
                }
                view.Clear();
                status = "Monitor capture is not available";
            }
        }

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
