// Stand-in for the native Windows renderer (Direct2D geometries): each geometry is a System.Drawing GraphicsPath.
using System.Drawing.Drawing2D;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    public abstract class Geometry : Resource
    {
        protected Geometry(Factory factory) { Factory = factory; }
        internal GraphicsPath Path { get; } = new GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate);
        protected override void Dispose(bool disposing) { if (disposing) Path.Dispose(); }
    }

    public class EllipseGeometry : Geometry
    {
        public EllipseGeometry(Factory factory, Ellipse ellipse) : base(factory)
        {
            Path.AddEllipse(ellipse.Point.X - ellipse.RadiusX, ellipse.Point.Y - ellipse.RadiusY, 2 * ellipse.RadiusX, 2 * ellipse.RadiusY);
        }
    }

    public class TransformedGeometry : Geometry
    {
        public TransformedGeometry(Factory factory, Geometry geometrySource, RawMatrix3x2 transform) : base(factory)
        {
            Path.AddPath(geometrySource.Path, false);
            using var m = Gdi.ToMatrix(transform);
            Path.Transform(m);
        }
    }

    public class PathGeometry : Geometry
    {
        public PathGeometry(Factory factory) : base(factory) { }
        public GeometrySink Open() => new GeometrySink(Path);
    }

    public class SimplifiedGeometrySink : StandInObject
    {
        internal readonly GraphicsPath path;
        internal System.Drawing.PointF current;
        internal SimplifiedGeometrySink(GraphicsPath path) { this.path = path; }

        public void BeginFigure(RawVector2 startPoint, FigureBegin figureBegin)
        {
            path.StartFigure();
            current = Gdi.ToPoint(startPoint);
        }

        public void AddLines(RawVector2[] points) { foreach (var p in points) AddLine(p); }
        public void AddLines(Vector2[] points) { foreach (var p in points) AddLine(p); }

        public void AddBeziers(BezierSegment[] beziers) { foreach (var b in beziers) AddBezier(b); }

        public void AddLine(RawVector2 point)
        {
            var p = Gdi.ToPoint(point);
            path.AddLine(current, p);
            current = p;
        }

        public void AddBezier(BezierSegment bezier)
        {
            var p3 = Gdi.ToPoint(bezier.Point3);
            path.AddBezier(current, Gdi.ToPoint(bezier.Point1), Gdi.ToPoint(bezier.Point2), p3);
            current = p3;
        }

        public void EndFigure(FigureEnd figureEnd)
        {
            if (figureEnd == FigureEnd.Closed) path.CloseFigure();
        }

        public void Close() { }
    }

    public class GeometrySink : SimplifiedGeometrySink
    {
        internal GeometrySink(GraphicsPath path) : base(path) { }

        // Elliptic arc from the current point to arc.Point (endpoint form, as in SVG), axis-aligned radii.
        public void AddArc(ArcSegment arc)
        {
            var p0 = current;
            var p1 = Gdi.ToPoint(arc.Point);
            double rx = Math.Abs(arc.Size.Width), ry = Math.Abs(arc.Size.Height);
            if (rx < 1e-6 || ry < 1e-6 || (p0.X == p1.X && p0.Y == p1.Y)) { AddLine(arc.Point); return; }
            double phi = arc.RotationAngle * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (p0.X - p1.X) / 2.0, dy = (p0.Y - p1.Y) / 2.0;
            double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
            double scale = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            if (scale > 1) { rx *= Math.Sqrt(scale); ry *= Math.Sqrt(scale); }
            bool clockwise = arc.SweepDirection == SweepDirection.Clockwise;
            double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
            double k = Math.Sqrt(Math.Max(0, num / (rx * rx * y1 * y1 + ry * ry * x1 * x1))) * ((arc.ArcSize == ArcSize.Large) == clockwise ? -1 : 1);
            double cx1 = k * rx * y1 / ry, cy1 = -k * ry * x1 / rx;
            double cx = cos * cx1 - sin * cy1 + (p0.X + p1.X) / 2.0, cy = sin * cx1 + cos * cy1 + (p0.Y + p1.Y) / 2.0;
            double start = Math.Atan2((y1 - cy1) / ry, (x1 - cx1) / rx);
            double end = Math.Atan2((-y1 - cy1) / ry, (-x1 - cx1) / rx);
            double sweep = end - start;
            if (clockwise && sweep < 0) sweep += 2 * Math.PI;
            if (!clockwise && sweep > 0) sweep -= 2 * Math.PI;
            // Flattened into short lines so a rotated ellipse needs no special case.
            int steps = Math.Max(4, (int)(Math.Abs(sweep) * Math.Max(rx, ry) / 2));
            for (int i = 1; i <= steps; i++)
            {
                double a = start + sweep * i / steps, ex = rx * Math.Cos(a), ey = ry * Math.Sin(a);
                var p = new System.Drawing.PointF((float)(cos * ex - sin * ey + cx), (float)(sin * ex + cos * ey + cy));
                path.AddLine(current, p);
                current = p;
            }
            current = p1;
        }
    }
}
