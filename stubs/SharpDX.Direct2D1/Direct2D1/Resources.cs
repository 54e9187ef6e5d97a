// Stand-in for the native Windows renderer (Direct2D): factory, brushes, stroke styles and devices, over System.Drawing.
using System.Drawing.Drawing2D;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    public class Factory : StandInObject
    {
        public Factory() { }
        public Factory(FactoryType factoryType) { }
    }

    public class Factory1 : Factory
    {
        public Factory1() { }
        public Factory1(FactoryType factoryType) : base(factoryType) { }
    }

    public abstract class Resource : StandInObject
    {
        public Factory Factory { get; protected internal set; }
    }

    /// <summary>A Direct2D device over a DXGI device. No DXGI device is ever made here (see Direct3D11.Device).</summary>
    public class Device : StandInObject
    {
        public Device(Factory factory, DXGI.Device device) { }
    }

    public abstract class Brush : Resource
    {
        protected Brush(RenderTarget renderTarget) { Factory = renderTarget?.Factory; }
        public float Opacity { get; set; } = 1f;
        public RawMatrix3x2 Transform { get; set; } = new RawMatrix3x2(1, 0, 0, 1, 0, 0);

        // A GDI+ brush for one drawing call; the caller disposes it.
        internal abstract System.Drawing.Brush ToGdi();

        internal System.Drawing.Pen ToPen(float width, StrokeStyle style)
        {
            using var brush = ToGdi();
            var pen = new System.Drawing.Pen(brush, width);
            if (style != null && style.Properties.DashStyle != DashStyle.Solid)
                pen.DashStyle = (System.Drawing.Drawing2D.DashStyle)style.Properties.DashStyle;
            return pen;
        }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, RawColor4 color) : base(renderTarget) { Color = color; }
        public SolidColorBrush(RenderTarget renderTarget, RawColor4 color, BrushProperties? brushProperties) : this(renderTarget, color)
        {
            if (brushProperties is { } p) { Opacity = p.Opacity; Transform = p.Transform; }
        }
        public RawColor4 Color { get; set; }
        internal override System.Drawing.Brush ToGdi() => new System.Drawing.SolidBrush(Gdi.ToColor(Color, Opacity));
    }

    public class GradientStopCollection : Resource
    {
        public GradientStopCollection(RenderTarget renderTarget, GradientStop[] gradientStops) { Stops = gradientStops; }
        internal GradientStop[] Stops { get; }
    }

    public class RadialGradientBrush : Brush
    {
        private readonly GradientStopCollection stops;

        public RadialGradientBrush(RenderTarget renderTarget, RadialGradientBrushProperties properties, GradientStopCollection gradientStopCollection) : base(renderTarget)
        {
            Center = properties.Center;
            RadiusX = properties.RadiusX; RadiusY = properties.RadiusY;
            stops = gradientStopCollection;
        }

        public RawVector2 Center { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }

        // GDI+ paints nothing outside the ellipse, Direct2D the last stop: the GDI+ ellipse is made
        // Reach times larger and the stops squeezed into its inner part. GDI+ runs its blend from the
        // edge (0) to the centre (1).
        private const float Reach = 8f;

        internal override System.Drawing.Brush ToGdi()
        {
            using var path = new GraphicsPath();
            path.AddEllipse(Center.X - Reach * RadiusX, Center.Y - Reach * RadiusY, Math.Max(0.01f, 2 * Reach * RadiusX), Math.Max(0.01f, 2 * Reach * RadiusY));
            var brush = new PathGradientBrush(path) { CenterPoint = new System.Drawing.PointF(Center.X, Center.Y) };
            var sorted = stops.Stops.OrderByDescending(s => s.Position).ToList();
            if (sorted.Count > 0)
            {
                var colors = new List<System.Drawing.Color>();
                var positions = new List<float>();
                void Add(RawColor4 c, float p) { colors.Add(Gdi.ToColor(c, Opacity)); positions.Add(p); }
                Add(sorted[0].Color, 0f);
                foreach (var s in sorted) Add(s.Color, 1f - Math.Max(0f, Math.Min(1f, s.Position)) / Reach);
                if (sorted[sorted.Count - 1].Position > 0f) Add(sorted[sorted.Count - 1].Color, 1f);
                brush.InterpolationColors = new ColorBlend { Colors = colors.ToArray(), Positions = positions.ToArray() };
            }
            brush.Transform = Gdi.ToMatrix(Transform);
            return brush;
        }
    }

    public class StrokeStyle : Resource
    {
        public StrokeStyle(Factory factory, StrokeStyleProperties properties) { Factory = factory; Properties = properties; }
        internal StrokeStyleProperties Properties { get; }
    }
}
