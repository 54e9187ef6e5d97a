/*
 * Builds the filled outline of an upward-pointing arrow as a Direct2D path, centred near the
 * origin so it can be rotated about its middle. The caller owns and must dispose the returned
 * geometry.
 */
namespace EliteG19s.Screens.GPS;
using SharpDX.Direct2D1;
using Vector2 = SharpDX.Vector2;

internal static class GpsArrowGeometry
{    
    internal static PathGeometry Create(RenderTarget renderTarget)
    {
        var geometry = new PathGeometry(renderTarget.Factory);
        using var sink = geometry.Open();
        // Starts on the right flank just below the tip; the two curves round off the tip, which
        // peaks at y -207.353 (up, since Direct2D's y grows downward).
        sink.BeginFigure(new Vector2(29.487f, -187.766f), FigureBegin.Filled);
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(24.537f, -199.646f), Point2 = new Vector2(12.87f, -207.353f), Point3 = new Vector2(0f, -207.353f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(-12.87f, -207.353f), Point2 = new Vector2(-24.537f, -199.646f), Point3 = new Vector2(-29.487f, -187.766f) });
        sink.AddLine(new Vector2(-176.565f, 162.959f));
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(-182.505f, 177.101f), Point2 = new Vector2(-177.555f, 193.364f), Point3 = new Vector2(-164.898f, 201.92f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(-152.241f, 210.476f), Point2 = new Vector2(-135.27f, 208.78f), Point3 = new Vector2(-124.451f, 197.96f) });
        // The inner notch at (0, 73.51) gives the arrow its swept-back tail between the two
        // rounded lower corners.
        sink.AddLine(new Vector2(0f, 73.51f));
        sink.AddLine(new Vector2(124.452f, 197.96f));
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(135.272f, 208.778f), Point2 = new Vector2(152.171f, 210.405f), Point3 = new Vector2(164.899f, 201.92f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(177.627f, 193.434f), Point2 = new Vector2(182.506f, 177.1f), Point3 = new Vector2(176.566f, 162.958f) });
        sink.EndFigure(FigureEnd.Closed);
        // The sink must be closed before the geometry can be drawn or measured; the using then
        // releases the sink, not the geometry.
        sink.Close();
        return geometry;
    }
}
