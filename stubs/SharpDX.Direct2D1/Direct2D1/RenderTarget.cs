// Stand-in for the native Windows renderer (Direct2D render targets): every drawing call is handed to
// System.Drawing (GDI+) and lands in a 32bpp premultiplied System.Drawing.Bitmap of the target's pixel size.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    using PointF = System.Drawing.PointF;
    using RectangleF = System.Drawing.RectangleF;

    public class RenderTarget : Resource
    {
        private System.Drawing.Bitmap surface;
        private bool ownsSurface;
        private Graphics graphics;
        private readonly Stack<Region> clips = new();
        private RawMatrix3x2 transform = new(1, 0, 0, 1, 0, 0);
        private AntialiasMode antialiasMode;
        private TextAntialiasMode textAntialiasMode;
        // A device context obtained from another target draws into that target.
        internal RenderTarget Host;

        protected RenderTarget(Factory factory, System.Drawing.Bitmap surface, bool ownsSurface, PixelFormat pixelFormat)
        {
            Factory = factory;
            Host = this;
            PixelFormat = pixelFormat;
            SetSurface(surface, ownsSurface);
        }

        /// <summary>A target on a DXGI surface (a VR texture); never reached here, as no Direct3D device is made.</summary>
        public RenderTarget(Factory factory, DXGI.Surface surface, RenderTargetProperties properties) : this(factory, Gdi.NewSurface(1, 1), true, properties.PixelFormat) { }

        internal System.Drawing.Bitmap Surface => Host.surface;

        internal void SetSurface(System.Drawing.Bitmap newSurface, bool owns)
        {
            graphics?.Dispose();
            graphics = null;
            clips.Clear();
            if (ownsSurface && surface != newSurface) surface?.Dispose();
            surface = newSurface;
            ownsSurface = owns;
        }

        internal Graphics G
        {
            get
            {
                if (Host != this) return Host.G;
                if (graphics == null)
                {
                    graphics = Graphics.FromImage(surface);
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    ApplyState();
                }
                return graphics;
            }
        }

        private void ApplyState()
        {
            if (graphics == null) return;
            graphics.SmoothingMode = antialiasMode == AntialiasMode.Aliased ? SmoothingMode.None : SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = textAntialiasMode == TextAntialiasMode.Aliased ? TextRenderingHint.SingleBitPerPixelGridFit : TextRenderingHint.AntiAlias;
            using var m = Gdi.ToMatrix(transform);
            graphics.Transform = m;
        }

        public PixelFormat PixelFormat { get; }
        public Size2F DotsPerInch { set { } }

        public RawMatrix3x2 Transform
        {
            get => Host.transform;
            set { Host.transform = value; Host.ApplyState(); }
        }

        public AntialiasMode AntialiasMode
        {
            get => Host.antialiasMode;
            set { Host.antialiasMode = value; Host.ApplyState(); }
        }

        public TextAntialiasMode TextAntialiasMode
        {
            get => Host.textAntialiasMode;
            set { Host.textAntialiasMode = value; Host.ApplyState(); }
        }

        protected override object QueryOther(Type type) =>
            type == typeof(DeviceContext) ? new DeviceContext(this) : base.QueryOther(type);

        public void BeginDraw() { }

        public void EndDraw()
        {
            G.Flush();
            Host.OnEndDraw();
        }

        internal virtual void OnEndDraw() { }

        public void Clear(RawColor4? clearColor) => G.Clear(Gdi.ToColor(clearColor ?? new RawColor4(0, 0, 0, 0)));

        public void PushAxisAlignedClip(RawRectangleF clipRect, AntialiasMode antialiasMode)
        {
            var g = G;
            var t = g.Transform;
            g.ResetTransform();
            Host.clips.Push(g.Clip);
            g.Transform = t;
            g.SetClip(Gdi.ToRect(clipRect), CombineMode.Intersect);
        }

        public void PopAxisAlignedClip()
        {
            var g = G;
            if (Host.clips.Count == 0) return;
            var t = g.Transform;
            g.ResetTransform();
            using (var region = Host.clips.Pop()) g.Clip = region;
            g.Transform = t;
        }

        private void Fill(Brush brush, Action<Graphics, System.Drawing.Brush> fill)
        {
            using var b = brush.ToGdi();
            fill(G, b);
        }

        private void Stroke(Brush brush, float width, StrokeStyle style, Action<Graphics, Pen> draw)
        {
            using var pen = brush.ToPen(width, style);
            draw(G, pen);
        }

        public void FillRectangle(RawRectangleF rect, Brush brush) => Fill(brush, (g, b) => g.FillRectangle(b, Gdi.ToRect(rect)));
        public void DrawRectangle(RawRectangleF rect, Brush brush) => DrawRectangle(rect, brush, 1f, null);
        public void DrawRectangle(RawRectangleF rect, Brush brush, float strokeWidth) => DrawRectangle(rect, brush, strokeWidth, null);
        public void DrawRectangle(RawRectangleF rect, Brush brush, float strokeWidth, StrokeStyle strokeStyle) =>
            Stroke(brush, strokeWidth, strokeStyle, (g, p) => { var r = Gdi.ToRect(rect); g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height); });

        private static GraphicsPath RoundedPath(RoundedRectangle rr)
        {
            var r = Gdi.ToRect(rr.Rect);
            float rx = Math.Min(Math.Abs(rr.RadiusX), r.Width / 2), ry = Math.Min(Math.Abs(rr.RadiusY), r.Height / 2);
            var path = new GraphicsPath();
            if (rx <= 0 || ry <= 0) { path.AddRectangle(r); return path; }
            path.AddArc(r.Left, r.Top, 2 * rx, 2 * ry, 180, 90);
            path.AddArc(r.Right - 2 * rx, r.Top, 2 * rx, 2 * ry, 270, 90);
            path.AddArc(r.Right - 2 * rx, r.Bottom - 2 * ry, 2 * rx, 2 * ry, 0, 90);
            path.AddArc(r.Left, r.Bottom - 2 * ry, 2 * rx, 2 * ry, 90, 90);
            path.CloseFigure();
            return path;
        }

        public void FillRoundedRectangle(RoundedRectangle roundedRect, Brush brush)
        {
            using var path = RoundedPath(roundedRect);
            Fill(brush, (g, b) => g.FillPath(b, path));
        }

        public void DrawRoundedRectangle(RoundedRectangle roundedRect, Brush brush) => DrawRoundedRectangle(roundedRect, brush, 1f, null);
        public void DrawRoundedRectangle(RoundedRectangle roundedRect, Brush brush, float strokeWidth) => DrawRoundedRectangle(roundedRect, brush, strokeWidth, null);
        public void DrawRoundedRectangle(RoundedRectangle roundedRect, Brush brush, float strokeWidth, StrokeStyle strokeStyle)
        {
            using var path = RoundedPath(roundedRect);
            Stroke(brush, strokeWidth, strokeStyle, (g, p) => g.DrawPath(p, path));
        }

        private static RectangleF Bounds(Ellipse e) => new(e.Point.X - e.RadiusX, e.Point.Y - e.RadiusY, 2 * e.RadiusX, 2 * e.RadiusY);

        public void FillEllipse(Ellipse ellipse, Brush brush) => Fill(brush, (g, b) => g.FillEllipse(b, Bounds(ellipse)));
        public void DrawEllipse(Ellipse ellipse, Brush brush) => DrawEllipse(ellipse, brush, 1f, null);
        public void DrawEllipse(Ellipse ellipse, Brush brush, float strokeWidth) => DrawEllipse(ellipse, brush, strokeWidth, null);
        public void DrawEllipse(Ellipse ellipse, Brush brush, float strokeWidth, StrokeStyle strokeStyle) =>
            Stroke(brush, strokeWidth, strokeStyle, (g, p) => g.DrawEllipse(p, Bounds(ellipse)));

        public void DrawLine(RawVector2 point0, RawVector2 point1, Brush brush) => DrawLine(point0, point1, brush, 1f, null);
        public void DrawLine(RawVector2 point0, RawVector2 point1, Brush brush, float strokeWidth) => DrawLine(point0, point1, brush, strokeWidth, null);
        public void DrawLine(RawVector2 point0, RawVector2 point1, Brush brush, float strokeWidth, StrokeStyle strokeStyle) =>
            Stroke(brush, strokeWidth, strokeStyle, (g, p) => g.DrawLine(p, Gdi.ToPoint(point0), Gdi.ToPoint(point1)));

        public void FillGeometry(Geometry geometry, Brush brush) => Fill(brush, (g, b) => g.FillPath(b, geometry.Path));
        public void FillGeometry(Geometry geometry, Brush brush, Brush opacityBrush) => FillGeometry(geometry, brush);
        public void DrawGeometry(Geometry geometry, Brush brush) => DrawGeometry(geometry, brush, 1f, null);
        public void DrawGeometry(Geometry geometry, Brush brush, float strokeWidth) => DrawGeometry(geometry, brush, strokeWidth, null);
        public void DrawGeometry(Geometry geometry, Brush brush, float strokeWidth, StrokeStyle strokeStyle) =>
            Stroke(brush, strokeWidth, strokeStyle, (g, p) => g.DrawPath(p, geometry.Path));

        public void DrawBitmap(Bitmap bitmap, float opacity, BitmapInterpolationMode interpolationMode) =>
            DrawBitmap(bitmap, new RawRectangleF(0, 0, bitmap.Surface.Width, bitmap.Surface.Height), opacity, interpolationMode);

        public void DrawBitmap(Bitmap bitmap, RawRectangleF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode) =>
            DrawBitmap(bitmap, destinationRectangle, opacity, interpolationMode, new RawRectangleF(0, 0, bitmap.Surface.Width, bitmap.Surface.Height));

        public void DrawBitmap(Bitmap bitmap, RawRectangleF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode, RawRectangleF sourceRectangle) =>
            DrawSurface(bitmap.Surface, Gdi.ToRect(destinationRectangle), Gdi.ToRect(sourceRectangle), opacity, null,
                interpolationMode == BitmapInterpolationMode.NearestNeighbor ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.Bilinear);

        internal void DrawSurface(System.Drawing.Bitmap image, RectangleF dest, RectangleF src, float opacity, ColorMatrix colorMatrix, System.Drawing.Drawing2D.InterpolationMode mode)
        {
            var g = G;
            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            if (colorMatrix == null && opacity < 1f) colorMatrix = new ColorMatrix { Matrix33 = Math.Max(0f, opacity) };
            if (colorMatrix != null) attributes.SetColorMatrix(colorMatrix);
            var old = g.InterpolationMode;
            g.InterpolationMode = mode;
            lock (image)
                g.DrawImage(image, new[] { dest.Location, new PointF(dest.Right, dest.Top), new PointF(dest.Left, dest.Bottom) }, src, GraphicsUnit.Pixel, attributes);
            g.InterpolationMode = old;
        }

        public void DrawText(string text, TextFormat textFormat, RawRectangleF layoutRect, Brush defaultFillBrush) =>
            DrawText(text, textFormat, layoutRect, defaultFillBrush, DrawTextOptions.None);

        public void DrawText(string text, TextFormat textFormat, RawRectangleF layoutRect, Brush defaultFillBrush, DrawTextOptions options)
        {
            using var layout = new TextLayout(null, text, textFormat, layoutRect.Right - layoutRect.Left, layoutRect.Bottom - layoutRect.Top);
            DrawTextLayout(new RawVector2(layoutRect.Left, layoutRect.Top), layout, defaultFillBrush, options);
        }

        public void DrawTextLayout(RawVector2 origin, TextLayout textLayout, Brush defaultFillBrush) =>
            DrawTextLayout(origin, textLayout, defaultFillBrush, DrawTextOptions.None);

        public void DrawTextLayout(RawVector2 origin, TextLayout textLayout, Brush defaultFillBrush, DrawTextOptions options)
        {
            using var b = defaultFillBrush.ToGdi();
            textLayout.Draw(G, origin.X, origin.Y, b);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Host == this) SetSurface(null, false);
        }
    }
}
