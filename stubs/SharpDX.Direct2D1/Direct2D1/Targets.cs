// Stand-in for the native Windows renderer (Direct2D render targets on a window, a WIC bitmap, an offscreen bitmap
// and a device context), drawing through System.Drawing.
using System.Drawing;
using System.Windows.Forms;

namespace SharpDX.Direct2D1
{
    /// <summary>Draws into its own bitmap and shows it in the window of the handle at each EndDraw.</summary>
    public class WindowRenderTarget : RenderTarget
    {
        private readonly IntPtr hwnd;
        private readonly object frontLock = new();
        private System.Drawing.Bitmap front;
        private Control control;
        private PaintEventHandler onPaint;
        private int presentPending;

        public WindowRenderTarget(Factory factory, RenderTargetProperties renderTargetProperties, HwndRenderTargetProperties hwndProperties)
            : base(factory, Gdi.NewSurface(hwndProperties.PixelSize.Width, hwndProperties.PixelSize.Height), true, renderTargetProperties.PixelFormat)
        {
            hwnd = hwndProperties.Hwnd;
        }

        public void Resize(Size2 pixelSize) => SetSurface(Gdi.NewSurface(pixelSize.Width, pixelSize.Height), true);

        internal override void OnEndDraw()
        {
            var c = control ??= Attach();
            if (c == null || c.IsDisposed || !c.IsHandleCreated) return;
            lock (frontLock)
            {
                if (front == null || front.Size != Surface.Size) { front?.Dispose(); front = Gdi.NewSurface(Surface.Width, Surface.Height); }
                using var g = Graphics.FromImage(front);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImageUnscaled(Surface, 0, 0);
            }
            // The window belongs to its own UI thread: the copy is painted there, at most one pending at a time.
            if (Interlocked.Exchange(ref presentPending, 1) == 0)
            {
                try { c.BeginInvoke(new Action(() => { presentPending = 0; if (!c.IsDisposed) using (var g = c.CreateGraphics()) Paint(g); })); }
                catch (InvalidOperationException) { presentPending = 0; }
            }
        }

        private Control Attach()
        {
            var c = Control.FromHandle(hwnd);
            if (c != null) c.Paint += onPaint = (_, e) => Paint(e.Graphics);
            return c;
        }

        private void Paint(Graphics g)
        {
            lock (frontLock)
                if (front != null) g.DrawImageUnscaled(front, 0, 0);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (control != null) control.Paint -= onPaint;
            lock (frontLock) { front?.Dispose(); front = null; }
        }
    }

    /// <summary>Draws straight into the pixels of a WIC bitmap, where the LCD code reads them.</summary>
    public class WicRenderTarget : RenderTarget
    {
        public WicRenderTarget(Factory factory, WIC.Bitmap wicBitmap, RenderTargetProperties renderTargetProperties)
            : base(factory, wicBitmap.Image, false, renderTargetProperties.PixelFormat) { }
    }

    /// <summary>An offscreen target whose Bitmap shares its pixels.</summary>
    public class BitmapRenderTarget : RenderTarget
    {
        public BitmapRenderTarget(RenderTarget renderTarget, CompatibleRenderTargetOptions options, Size2F desiredSize)
            : base(renderTarget.Factory, Gdi.NewSurface((int)Math.Ceiling(desiredSize.Width), (int)Math.Ceiling(desiredSize.Height)), true, renderTarget.PixelFormat) { }

        public Bitmap Bitmap => new(Surface, false) { Factory = Factory };
    }

    public class DeviceContext : RenderTarget
    {
        internal DeviceContext(RenderTarget host) : base(host.Factory, null, false, host.PixelFormat) { Host = host; }

        public DeviceContext(Device device, DeviceContextOptions options) : base(null, Gdi.NewSurface(1, 1), true, default) { }

        public Image Target { set => SetSurface(((Bitmap)value).Surface, false); }

        public void DrawImage(Effects.Effect effect, InterpolationMode interpolationMode) => effect.Draw(this, interpolationMode);
    }
}
