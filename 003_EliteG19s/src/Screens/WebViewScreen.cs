using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using SharpDX;
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Shows a web page (Options.Url) through the shared WebView2 browser: the page is captured a
    /// few times a second and clicks, wheel and typed characters are passed back to it. Without a
    /// WebView2 runtime the browser never becomes ready and the screen says so.
    /// </summary>
    public class WebViewScreen : RegularScreen<WebViewOptions>
    {
        public const string NAME = "WebView";
        private static readonly long CaptureIntervalTicks = TimeSpan.FromMilliseconds(200).Ticks;
        private static readonly long ReadyTimeoutTicks = TimeSpan.FromSeconds(10).Ticks;

        private readonly CapturedFrameView view;
        private System.Drawing.Bitmap pendingPicture;
        private int captureRunning;
        private long nextCaptureTicks;
        private long activatedTicks = -1;
        private bool isRegistered;

        public WebViewScreen(Display display) : base(NAME, display)
        {
            view = new CapturedFrameView(display);
            OnActivated += (s, e) => ActivateBrowser();
            OnDeactivated += (s, e) => ReleaseBrowser();
        }

        protected override WebViewOptions CreateDefaultOptions() => new WebViewOptions();

        protected override bool RequiresContinuousRedrawForScreen => true;

        protected override void OnRenderTargetRecreated() => view.Clear();

        private void ActivateBrowser()
        {
            activatedTicks = -1;
            try
            {
                SharedWebView.Activate(Options ?? new WebViewOptions(), new System.Drawing.Size(Display.Width, Math.Max(1, Display.Height - (int)HeaderHeight)));
                isRegistered = true;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Web view: " + ex.Message);
            }
        }

        private void ReleaseBrowser()
        {
            if (isRegistered)
            {
                isRegistered = false;
                SharedWebView.UnregisterClient();
            }
            view.Clear();
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            if (activatedTicks < 0)
            {
                activatedTicks = ticks;
            }

            var picture = Interlocked.Exchange(ref pendingPicture, null);
            if (picture != null)
            {
                using (picture)
                {
                    view.SetFrame(picture);
                }
            }

            bool ready = SharedWebView.IsReady;
            if (ready && ticks >= nextCaptureTicks && Interlocked.CompareExchange(ref captureRunning, 1, 0) == 0)
            {
                nextCaptureTicks = ticks + CaptureIntervalTicks;
                SharedWebView.CapturePreviewBitmapAsync().ContinueWith(t =>
                {
                    Interlocked.Exchange(ref pendingPicture, t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null)?.Dispose();
                    Volatile.Write(ref captureRunning, 0);
                });
            }

            string status = ready || ticks - activatedTicks < ReadyTimeoutTicks ? "Loading web page…" : "The web view is not available on this system";
            view.Draw(new RectangleF(0, vector.Y, Display.Width, Display.Height - vector.Y), status);
        }

        public override bool HandleMouseClick(int x, int y)
        {
            if (y < HeaderHeight || !SharedWebView.IsReady)
            {
                return base.HandleMouseClick(x, y);
            }

            int pageY = y - (int)HeaderHeight;
            foreach (var type in new[] { "mousePressed", "mouseReleased" })
            {
                SharedWebView.DispatchMouseEvent(string.Format(CultureInfo.InvariantCulture,
                    "{{\"type\":\"{0}\",\"x\":{1},\"y\":{2},\"button\":\"left\",\"clickCount\":1}}", type, x, pageY));
            }
            return true;
        }

        public override bool HandleMouseWheel(int delta, System.Drawing.Point location, Keys modifiers)
        {
            if (!SharedWebView.IsReady)
            {
                return base.HandleMouseWheel(delta, location, modifiers);
            }

            SharedWebView.DispatchMouseEvent(string.Format(CultureInfo.InvariantCulture,
                "{{\"type\":\"mouseWheel\",\"x\":{0},\"y\":{1},\"deltaX\":0,\"deltaY\":{2}}}", location.X, location.Y - (int)HeaderHeight, -delta));
            return true;
        }

        public override bool HandleKeyPress(KeyPressEventArgs e)
        {
            if (!SharedWebView.IsReady || char.IsControl(e.KeyChar))
            {
                return base.HandleKeyPress(e);
            }

            SharedWebView.DispatchKeyEvent("{\"type\":\"char\",\"text\":" + Newtonsoft.Json.JsonConvert.ToString(e.KeyChar.ToString()) + "}");
            return true;
        }

        public override void StopScreen()
        {
            ReleaseBrowser();
            base.StopScreen();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseBrowser();
                Interlocked.Exchange(ref pendingPicture, null)?.Dispose();
                view.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
