/*
 * Builds icon outlines as Direct2D path geometries, one static method per icon, each taking the
 * caller's Factory and returning a new PathGeometry. Every method follows the same sequence:
 * create the geometry, open its GeometrySink once, write one or more closed, filled figures made
 * of straight lines and cubic Bézier curves, close the sink, and return the finished geometry. The
 * methods share no state, so each call yields an independent object with the same outline, and
 * disposing it is left to the caller. All coordinates are fixed literals between about 3 and 61,
 * and many outlines are mirrored about x = 32, y = 32 or the point (32, 32), since 64 − a maps a
 * coordinate a to its mirror.
 */
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using System.Runtime.CompilerServices;

namespace EliteG19s
{
    /// <summary>
    /// Holds no fields, so calls do not depend on each other and can be made in any order; each
    /// result depends only on the Factory argument.
    /// </summary>
    public static class ToolbarIcons
    {

        /// <summary>
        /// Produces two rounded triangles mirrored across y = 32. The upper one points up and has
        /// its base on y = 28.8; the lower one points down and has its base on y = 35.2, so 6.4
        /// units of empty space separate them. The returned geometry is not disposed here, so
        /// ownership passes to the caller.
        /// </summary>
        public static PathGeometry ToolbarTiltVertical(Factory d2dFactory)
        {
            // A new geometry is created on every call and nothing is cached, so repeated calls
            // return separate objects that must each be disposed.
            var pathGeo = new PathGeometry(d2dFactory);
            // Open returns the GeometrySink that records the path. A Direct2D path geometry can be
            // opened only once, so every figure has to be written inside this block. The using
            // statement disposes the sink after Close has run.
            using (var sink = pathGeo.Open())
            {
                // Starts at the lower left of the upper triangle. FigureBegin.Filled puts the
                // interior into the fill area. No fill mode is set, so Direct2D's default
                // alternate rule decides which overlapping areas are filled.
                sink.BeginFigure(new RawVector2(13.04f, 26.82f), FigureBegin.Filled);
                // Rounds the bottom-left corner and ends on the base line y = 28.8 at x = 16. The
                // straight base then runs to x = 48, giving a 32-unit base centred on x = 32.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(13.54f, 28.02f),
                    Point2 = new RawVector2(14.7f, 28.8f),
                    Point3 = new RawVector2(16f, 28.8f)
                });
                sink.AddLine(new RawVector2(48f, 28.8f));
                // Rounds the bottom-right corner. This curve and the next mirror the left corner
                // about x = 32: for example, control point (13.54, 28.02) becomes (64 − 13.54,
                // 28.02) = (50.46, 28.02).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.29f, 28.8f),
                    Point2 = new RawVector2(50.46f, 28.02f),
                    Point3 = new RawVector2(50.96f, 26.82f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(51.46f, 25.62f),
                    Point2 = new RawVector2(51.18f, 24.25f),
                    Point3 = new RawVector2(50.27f, 23.33f)
                });
                // Right flank rising to the apex. It goes from (50.27, 23.33) to (34.27, 7.33), a
                // change of −16 in both x and y, so it slopes at 45 degrees.
                sink.AddLine(new RawVector2(34.27f, 7.33f));
                // Rounded apex. At t = 0.5 the curve's y is (7.33 + 3·6.08 + 3·6.08 + 7.33) / 8 ≈
                // 6.39, and its x is (29.74 + 3·30.99 + 3·33.02 + 34.27) / 8 ≈ 32.0, so the tip
                // peaks just above y = 6.4 on the centre line.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(33.02f, 6.08f),
                    Point2 = new RawVector2(30.99f, 6.08f),
                    Point3 = new RawVector2(29.74f, 7.33f)
                });
                // Left flank, the mirror of the right one: it runs from (29.74, 7.33) down to
                // (13.74, 23.33), again 16 units in each direction.
                sink.AddLine(new RawVector2(13.74f, 23.33f));
                // Finishes the bottom-left corner at (13.05, 26.82), which is 0.01 from the start
                // point. FigureEnd.Closed joins the two with a very short straight segment.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(12.82f, 24.25f),
                    Point2 = new RawVector2(12.55f, 25.62f),
                    Point3 = new RawVector2(13.05f, 26.82f)
                });
                // FigureEnd.Closed makes Direct2D add the final segment back to the BeginFigure
                // point. Each BeginFigure must be matched by an EndFigure before the next figure
                // starts or the sink is closed.
                sink.EndFigure(FigureEnd.Closed);

                // The lower triangle reflects the upper one about y = 32. For example, the upper
                // start point (13.04, 26.82) maps to (13.04, 64 − 26.82) = (13.04, 37.18), which
                // matches this start point to within 0.01.
                sink.BeginFigure(new RawVector2(13.04f, 37.17f), FigureBegin.Filled);
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(12.54f, 38.37f),
                    Point2 = new RawVector2(12.82f, 39.74f),
                    Point3 = new RawVector2(13.73f, 40.66f)
                });
                // Left flank descending to the bottom tip near y = 57.9. It moves 16 right and 16
                // down, so it matches the upper triangle's flanks.
                sink.AddLine(new RawVector2(29.73f, 56.66f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(30.98f, 57.91f),
                    Point2 = new RawVector2(33.01f, 57.91f),
                    Point3 = new RawVector2(34.26f, 56.66f)
                });
                // Right flank rising from the tip back to the base corner at (50.26, 40.66),
                // another 45-degree edge.
                sink.AddLine(new RawVector2(50.26f, 40.66f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(51.18f, 39.74f),
                    Point2 = new RawVector2(51.45f, 38.37f),
                    Point3 = new RawVector2(50.95f, 37.17f)
                });
                // Rounds the top-right corner onto the base line y = 35.2. This base is 6.4 below
                // the upper triangle's base at 28.8, and the gap between them is centred on 32.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(50.45f, 35.97f),
                    Point2 = new RawVector2(49.29f, 35.2f),
                    Point3 = new RawVector2(48f, 35.2f)
                });
                sink.AddLine(new RawVector2(16f, 35.2f));
                // Ends at (13.04, 37.18), 0.01 below the start point; closing the figure bridges
                // the difference.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(14.71f, 35.2f),
                    Point2 = new RawVector2(13.54f, 35.98f),
                    Point3 = new RawVector2(13.04f, 37.18f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Close finalises the sink. The geometry cannot be drawn or measured until this
                // call has run, and no figures can be added after it.
                sink.Close();
            }

            // Returns the geometry undisposed. It wraps a native Direct2D object, so whoever
            // receives it must dispose it.
            return pathGeo;
        }

        /// <summary>
        /// Produces two curved arrows that together form a ring. Each arrow is an arc band 6.4
        /// thick, lying between radius 19.2 and radius 25.6 around (32, 32), with an arrowhead at
        /// one end and a rounded tail at the other. The second arrow is the first turned half a
        /// turn about (32, 32), so (x, y) maps to about (64 − x, 64 − y): the first start point
        /// (12.99, 29.25) reappears as (51.01, 34.74) in the second figure.
        /// </summary>
        public static PathGeometry ToolbarRotate(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Starts on the inner arc at the left. Its distance from the centre is sqrt(19.01²
                // + 2.75²) ≈ 19.21, matching the inner radius.
                sink.BeginFigure(new RawVector2(12.99f, 29.25f), FigureBegin.Filled);
                // Inner arc sweeping up to the top point (32, 12.8), which is 19.2 above the
                // centre.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(14.32f, 19.95f),
                    Point2 = new RawVector2(22.33f, 12.8f),
                    Point3 = new RawVector2(32f, 12.8f)
                });
                // Continues the inner arc to the upper right, ending at (45.58, 18.42).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(37.3f, 12.8f),
                    Point2 = new RawVector2(42.1f, 14.95f),
                    Point3 = new RawVector2(45.58f, 18.42f)
                });
                // A tiny curve of about 0.085 in length. All four of its points lie on a line of
                // slope 1, so it acts as a straight step that carries the arc's direction into the
                // next edge.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(45.6f, 18.44f),
                    Point2 = new RawVector2(45.62f, 18.46f),
                    Point3 = new RawVector2(45.64f, 18.48f)
                });
                // Steps out to (46.4, 19.2), where the inner side of the arrowhead begins.
                sink.AddLine(new RawVector2(46.4f, 19.2f));
                // Horizontal edge running left, towards the rounded end of the arrowhead's lower
                // arm.
                sink.AddLine(new RawVector2(41.61f, 19.2f));
                // This curve and the next form a semicircular cap of radius 3.2 around (41.61,
                // 22.4). The control offset is 1.77 ≈ 3.2 × 0.553, and the cap turns the path from
                // heading left on y = 19.2 to heading right on y = 25.6.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(39.84f, 19.2f),
                    Point2 = new RawVector2(38.41f, 20.63f),
                    Point3 = new RawVector2(38.41f, 22.4f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(38.41f, 24.17f),
                    Point2 = new RawVector2(39.84f, 25.6f),
                    Point3 = new RawVector2(41.61f, 25.6f)
                });
                // Lower arm of the arrowhead, 12.8 long, from x = 41.61 to x = 54.41.
                sink.AddLine(new RawVector2(54.41f, 25.6f));
                // Rounded outer corner of the arrowhead, with radius 3.2.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(56.18f, 25.6f),
                    Point2 = new RawVector2(57.61f, 24.17f),
                    Point3 = new RawVector2(57.61f, 22.4f)
                });
                // Vertical arm of the arrowhead, from y = 22.4 up to y = 9.6. It is also 12.8
                // long, so the two arms are equal.
                sink.AddLine(new RawVector2(57.61f, 9.6f));
                // Second semicircular cap of radius 3.2, around (54.41, 9.6). It brings the path
                // back down on x = 51.21.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.61f, 7.83f),
                    Point2 = new RawVector2(56.18f, 6.4f),
                    Point3 = new RawVector2(54.41f, 6.4f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(52.64f, 6.4f),
                    Point2 = new RawVector2(51.21f, 7.83f),
                    Point3 = new RawVector2(51.21f, 9.6f)
                });
                // Inner side of the vertical arm, running down to where the arrowhead meets the
                // outer arc.
                sink.AddLine(new RawVector2(51.21f, 14.94f));
                // Short diagonal step onto the outer arc, matching the step onto the inner arc at
                // (46.4, 19.2).
                sink.AddLine(new RawVector2(50.08f, 13.87f));
                // Outer arc running back over the top through (32, 6.4), which is 25.6 above the
                // centre.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(45.45f, 9.26f),
                    Point2 = new RawVector2(39.05f, 6.4f),
                    Point3 = new RawVector2(32f, 6.4f)
                });
                // Outer arc down the left side to (6.66, 28.35). That point is sqrt(25.34² +
                // 3.65²) ≈ 25.6 from the centre.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(19.1f, 6.4f),
                    Point2 = new RawVector2(8.43f, 15.94f),
                    Point3 = new RawVector2(6.66f, 28.35f)
                });
                // This curve and the next round off the tail between the outer and inner arcs. The
                // last one ends at (12.99, 29.26), 0.01 from the start, and closing the figure
                // bridges the gap.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.41f, 30.1f),
                    Point2 = new RawVector2(7.62f, 31.72f),
                    Point3 = new RawVector2(9.37f, 31.97f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(11.12f, 32.22f),
                    Point2 = new RawVector2(12.74f, 31f),
                    Point3 = new RawVector2(12.99f, 29.26f)
                });
                sink.EndFigure(FigureEnd.Closed);

                // Second arrow, starting on the outer arc at the right. Its start (57.34, 35.65)
                // is (64 − 6.66, 64 − 28.35), the half-turn image of the point where the first
                // arrow's outer arc ends.
                sink.BeginFigure(new RawVector2(57.34f, 35.65f), FigureBegin.Filled);
                // Rounded tail cap, the counterpart of the first arrow's tail. It crosses from the
                // outer arc to the inner arc.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.59f, 33.9f),
                    Point2 = new RawVector2(56.37f, 32.28f),
                    Point3 = new RawVector2(54.63f, 32.03f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(52.89f, 31.78f),
                    Point2 = new RawVector2(51.26f, 33f),
                    Point3 = new RawVector2(51.01f, 34.74f)
                });
                // Inner arc at radius 19.2 down to the bottom point (32, 51.19).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.68f, 44.04f),
                    Point2 = new RawVector2(41.67f, 51.19f),
                    Point3 = new RawVector2(32f, 51.19f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(26.7f, 51.19f),
                    Point2 = new RawVector2(21.9f, 49.04f),
                    Point3 = new RawVector2(18.42f, 45.57f)
                });
                // Tiny slope-1 step, the half-turn image of the one in the first arrow.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(18.4f, 45.55f),
                    Point2 = new RawVector2(18.38f, 45.53f),
                    Point3 = new RawVector2(18.36f, 45.51f)
                });
                // The x values 17.6 and 22.39 mirror 46.4 and 41.61 in the first arrow: 64 − 46.4
                // = 17.6 and 64 − 41.61 = 22.39.
                sink.AddLine(new RawVector2(17.6f, 44.79f));
                sink.AddLine(new RawVector2(22.39f, 44.79f));
                // Semicircular cap of radius 3.2 around (22.39, 41.59), which reverses the path's
                // direction.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(24.16f, 44.79f),
                    Point2 = new RawVector2(25.59f, 43.36f),
                    Point3 = new RawVector2(25.59f, 41.59f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(25.59f, 39.82f),
                    Point2 = new RawVector2(24.16f, 38.39f),
                    Point3 = new RawVector2(22.39f, 38.39f)
                });
                // Lower arm of this arrowhead, running left to (9.6, 38.4).
                sink.AddLine(new RawVector2(9.6f, 38.4f));
                // Rounded outer corner of the arrowhead, built from two curves that meet at (7.33,
                // 39.35).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(8.75f, 38.4f),
                    Point2 = new RawVector2(7.93f, 38.74f),
                    Point3 = new RawVector2(7.33f, 39.35f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.73f, 39.96f),
                    Point2 = new RawVector2(6.39f, 40.77f),
                    Point3 = new RawVector2(6.4f, 41.63f)
                });
                // Left arm of the arrowhead, running down to y = 54.33; x moves from 6.4 to 6.5
                // along the way.
                sink.AddLine(new RawVector2(6.5f, 54.33f));
                // Semicircular cap at the arm's lower end, returning the path upwards on about x =
                // 12.9.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.51f, 56.1f),
                    Point2 = new RawVector2(7.96f, 57.52f),
                    Point3 = new RawVector2(9.73f, 57.5f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(11.5f, 57.48f),
                    Point2 = new RawVector2(12.92f, 56.04f),
                    Point3 = new RawVector2(12.9f, 54.27f)
                });
                // Inner side of the arm, back up to where it meets the outer arc.
                sink.AddLine(new RawVector2(12.86f, 49.12f));
                sink.AddLine(new RawVector2(13.93f, 50.13f));
                // Outer arc at radius 25.6, running through the bottom point (32, 57.6) and up the
                // right side to the start point.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(18.56f, 54.74f),
                    Point2 = new RawVector2(24.95f, 57.6f),
                    Point3 = new RawVector2(32f, 57.6f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(44.9f, 57.6f),
                    Point2 = new RawVector2(55.57f, 48.06f),
                    Point3 = new RawVector2(57.34f, 35.65f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Sink closed with both arrows complete; the geometry is now usable.
                sink.Close();
            }

            return pathGeo;
        }

        /// <summary>
        /// Produces a right-pointing triangle and a left-pointing triangle, mirrored across x = 32.
        /// The outline closely follows ToolbarTiltVertical turned a quarter turn: that method's
        /// (13.04, 26.82) corresponds to (64 − 26.82, 13.04) = (37.18, 13.04), close to this
        /// method's start point (37.175, 13.035).
        /// </summary>
        public static PathGeometry ToolbarTiltHorizontal(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Top-left corner of the right-pointing triangle, whose base lies along x =
                // 35.195.
                sink.BeginFigure(new RawVector2(37.175f, 13.035f), FigureBegin.Filled);
                // Rounds the corner onto the base line, ending at (35.195, 15.995).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.975f, 13.535f),
                    Point2 = new RawVector2(35.195f, 14.695f),
                    Point3 = new RawVector2(35.195f, 15.995f)
                });
                // Covers the whole base in one curve. All four of its points have x between 35.195
                // and 37.175, so the curve stays inside that band, 1.98 wide, while it travels
                // from y ≈ 16 to y ≈ 51.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.195f, 49.285f),
                    Point2 = new RawVector2(35.975f, 50.455f),
                    Point3 = new RawVector2(37.175f, 50.955f)
                });
                // Finishes the lower-left corner at (40.665, 50.265).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(38.375f, 51.455f),
                    Point2 = new RawVector2(39.745f, 51.175f),
                    Point3 = new RawVector2(40.665f, 50.265f)
                });
                // Lower flank to the tip: 16 right and 16 up, a 45-degree edge.
                sink.AddLine(new RawVector2(56.665f, 34.265f));
                // Rounded tip. At t = 0.5 the curve's x is (56.665 + 3·57.915 + 3·57.915 + 56.665)
                // / 8 ≈ 57.60 and its y is exactly 32.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.915f, 33.015f),
                    Point2 = new RawVector2(57.915f, 30.985f),
                    Point3 = new RawVector2(56.665f, 29.735f)
                });
                // Upper flank running back to the top-left corner.
                sink.AddLine(new RawVector2(40.665f, 13.735f));
                // Ends at (37.175, 13.045), 0.01 below the start point; closing the figure joins
                // them.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(39.745f, 12.815f),
                    Point2 = new RawVector2(38.375f, 12.545f),
                    Point3 = new RawVector2(37.175f, 13.045f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Left-pointing triangle, the mirror image about x = 32: 64 − 37.175 = 26.825.
                sink.BeginFigure(new RawVector2(26.825f, 13.035f), FigureBegin.Filled);
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(25.625f, 12.535f),
                    Point2 = new RawVector2(24.255f, 12.815f),
                    Point3 = new RawVector2(23.335f, 13.725f)
                });
                // Upper flank running down-left to the tip near x = 6.
                sink.AddLine(new RawVector2(7.335f, 29.725f));
                // Rounded tip, symmetric about y = 32: 30.975 + 33.005 = 64.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.085f, 30.975f),
                    Point2 = new RawVector2(6.085f, 33.005f),
                    Point3 = new RawVector2(7.335f, 34.255f)
                });
                sink.AddLine(new RawVector2(23.335f, 50.255f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(24.255f, 51.175f),
                    Point2 = new RawVector2(25.625f, 51.445f),
                    Point3 = new RawVector2(26.825f, 50.945f)
                });
                // Rounds the lower-right corner onto the base line x = 28.795. The bases are
                // 35.195 − 28.795 = 6.4 apart, and the gap is centred on 31.995.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(28.025f, 50.445f),
                    Point2 = new RawVector2(28.795f, 49.285f),
                    Point3 = new RawVector2(28.795f, 47.995f)
                });
                // Runs up the base in one curve, mirroring the right triangle's base curve. It
                // ends at (26.815, 13.035), 0.01 left of the start point.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(28.795f, 14.705f),
                    Point2 = new RawVector2(28.015f, 13.535f),
                    Point3 = new RawVector2(26.815f, 13.035f)
                });
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces a single figure: a plus shape with a rounded arrowhead on each of its four
        /// arms, with tips near (32, 6.4), (6.4, 32), (32, 57.6) and (57.6, 32). Each arm is 6.39
        /// wide, between 28.8 and 35.19. One continuous path walks round all four arms, so the
        /// outline has no inner hole.
        /// </summary>
        public static PathGeometry ToolbarMove(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Starts just right of the top tip. The path then goes round the top, left, bottom
                // and right arrowheads in that order, which is anticlockwise on a screen where y
                // points down.
                sink.BeginFigure(new RawVector2(34.26f, 7.34f), FigureBegin.Filled);
                // Rounded top tip. Its highest point at t = 0.5 is (7.34 + 3·6.09 + 3·6.09 + 7.34)
                // / 8 ≈ 6.40.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(33.01f, 6.09f),
                    Point2 = new RawVector2(30.98f, 6.09f),
                    Point3 = new RawVector2(29.73f, 7.34f)
                });
                // Left edge of the top arrowhead at 45 degrees: 6.4 left and 6.4 down.
                sink.AddLine(new RawVector2(23.33f, 13.74f));
                // This curve and the next round the arrowhead's left barb and turn the path back
                // up towards the shaft.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(22.08f, 14.99f),
                    Point2 = new RawVector2(22.08f, 17.02f),
                    Point3 = new RawVector2(23.33f, 18.27f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(24.58f, 19.52f),
                    Point2 = new RawVector2(26.61f, 19.52f),
                    Point3 = new RawVector2(27.86f, 18.27f)
                });
                // Short 45-degree edge that meets the shaft's left side at x = 28.8.
                sink.AddLine(new RawVector2(28.8f, 17.33f));
                // Shaft side running down to the inside corner (28.8, 28.8), where the top and
                // left arms meet.
                sink.AddLine(new RawVector2(28.8f, 28.8f));
                // Upper edge of the left arm, running out to its arrowhead.
                sink.AddLine(new RawVector2(17.33f, 28.8f));
                // The left arrowhead repeats the top one turned a quarter turn. The same sequence
                // of step, barb, tip, barb and step follows for each arm.
                sink.AddLine(new RawVector2(18.27f, 27.86f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(19.52f, 26.61f),
                    Point2 = new RawVector2(19.52f, 24.58f),
                    Point3 = new RawVector2(18.27f, 23.33f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(17.02f, 22.08f),
                    Point2 = new RawVector2(14.99f, 22.08f),
                    Point3 = new RawVector2(13.74f, 23.33f)
                });
                // Upper edge of the left arrowhead, reaching the tip at about x = 6.4.
                sink.AddLine(new RawVector2(7.34f, 29.73f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.09f, 30.98f),
                    Point2 = new RawVector2(6.09f, 33.01f),
                    Point3 = new RawVector2(7.34f, 34.26f)
                });
                sink.AddLine(new RawVector2(13.74f, 40.66f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(14.99f, 41.91f),
                    Point2 = new RawVector2(17.02f, 41.91f),
                    Point3 = new RawVector2(18.27f, 40.66f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(19.52f, 39.41f),
                    Point2 = new RawVector2(19.52f, 37.38f),
                    Point3 = new RawVector2(18.27f, 36.13f)
                });
                // Step back in to the lower side of the left arm at y = 35.19.
                sink.AddLine(new RawVector2(17.33f, 35.19f));
                // Runs to the inside corner (28.8, 35.19), between the left and bottom arms.
                sink.AddLine(new RawVector2(28.8f, 35.19f));
                sink.AddLine(new RawVector2(28.8f, 46.66f));
                sink.AddLine(new RawVector2(27.86f, 45.72f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(26.61f, 44.47f),
                    Point2 = new RawVector2(24.58f, 44.47f),
                    Point3 = new RawVector2(23.33f, 45.72f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(22.08f, 46.97f),
                    Point2 = new RawVector2(22.08f, 49f),
                    Point3 = new RawVector2(23.33f, 50.25f)
                });
                // Left edge of the bottom arrowhead, down to its rounded tip near y = 57.6.
                sink.AddLine(new RawVector2(29.73f, 56.65f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(30.98f, 57.9f),
                    Point2 = new RawVector2(33.01f, 57.9f),
                    Point3 = new RawVector2(34.26f, 56.65f)
                });
                sink.AddLine(new RawVector2(40.66f, 50.25f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(41.91f, 49f),
                    Point2 = new RawVector2(41.91f, 46.97f),
                    Point3 = new RawVector2(40.66f, 45.72f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(39.41f, 44.47f),
                    Point2 = new RawVector2(37.38f, 44.47f),
                    Point3 = new RawVector2(36.13f, 45.72f)
                });
                sink.AddLine(new RawVector2(35.19f, 46.66f));
                // Inside corner (35.19, 35.19), between the bottom and right arms.
                sink.AddLine(new RawVector2(35.19f, 35.19f));
                sink.AddLine(new RawVector2(46.66f, 35.19f));
                sink.AddLine(new RawVector2(45.72f, 36.13f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(44.47f, 37.38f),
                    Point2 = new RawVector2(44.47f, 39.41f),
                    Point3 = new RawVector2(45.72f, 40.66f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(46.97f, 41.91f),
                    Point2 = new RawVector2(49f, 41.91f),
                    Point3 = new RawVector2(50.25f, 40.66f)
                });
                // Lower edge of the right arrowhead, up to its rounded tip near x = 57.6.
                sink.AddLine(new RawVector2(56.65f, 34.26f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.9f, 33.01f),
                    Point2 = new RawVector2(57.9f, 30.98f),
                    Point3 = new RawVector2(56.65f, 29.73f)
                });
                sink.AddLine(new RawVector2(50.25f, 23.33f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49f, 22.08f),
                    Point2 = new RawVector2(46.97f, 22.08f),
                    Point3 = new RawVector2(45.72f, 23.33f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(44.47f, 24.58f),
                    Point2 = new RawVector2(44.47f, 26.61f),
                    Point3 = new RawVector2(45.72f, 27.86f)
                });
                sink.AddLine(new RawVector2(46.66f, 28.8f));
                // Inside corner (35.19, 28.8), between the right and top arms.
                sink.AddLine(new RawVector2(35.19f, 28.8f));
                sink.AddLine(new RawVector2(35.19f, 17.33f));
                sink.AddLine(new RawVector2(36.13f, 18.27f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(37.38f, 19.52f),
                    Point2 = new RawVector2(39.41f, 19.52f),
                    Point3 = new RawVector2(40.66f, 18.27f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(41.91f, 17.02f),
                    Point2 = new RawVector2(41.91f, 14.99f),
                    Point3 = new RawVector2(40.66f, 13.74f)
                });
                // The final edge returns exactly to the start point, so the closing segment adds
                // no length.
                sink.AddLine(new RawVector2(34.26f, 7.34f));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces two diagonal arrows pointing to opposite corners: one tip at the top-right
        /// corner (57.6, 6.4) and the other at the bottom-left corner (6.4, 57.6). The second
        /// figure is the first turned half a turn about (32, 32); for example, (40.8, 6.4) maps to
        /// (64 − 40.8, 64 − 6.4) = (23.2, 57.6).
        /// </summary>
        public static PathGeometry ToolbarDistance(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Start of the arrowhead's top edge.
                sink.BeginFigure(new RawVector2(40.8f, 6.4f), FigureBegin.Filled);
                // Top edge of the arrowhead, 14.4 long.
                sink.AddLine(new RawVector2(55.2f, 6.4f));
                // Corner of radius 2.4 around (55.2, 8.8). The control offset 1.33 is about 2.4 ×
                // 0.55.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(56.53f, 6.4f),
                    Point2 = new RawVector2(57.6f, 7.47f),
                    Point3 = new RawVector2(57.6f, 8.8f)
                });
                // Right edge running down to y = 23.2. It is also 14.4 long, so the arrowhead's
                // two outer legs are equal.
                sink.AddLine(new RawVector2(57.6f, 23.2f));
                // This curve and the next round off the lower end of the right edge and turn the
                // path inward along a 45-degree line.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.6f, 24.17f),
                    Point2 = new RawVector2(57.02f, 25.05f),
                    Point3 = new RawVector2(56.12f, 25.42f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(55.22f, 25.79f),
                    Point2 = new RawVector2(54.19f, 25.59f),
                    Point3 = new RawVector2(53.5f, 24.9f)
                });
                // Back edge of the arrowhead, from (53.5, 24.9) to (49.6, 21), which is 3.9 in
                // each direction. It ends where the shaft starts.
                sink.AddLine(new RawVector2(49.6f, 21f));
                // Lower side of the shaft: 8.7 left and 8.7 down.
                sink.AddLine(new RawVector2(40.9f, 29.7f));
                // Rounded corner at the end of the shaft, with control points 0.94 out from each
                // end.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(39.96f, 30.64f),
                    Point2 = new RawVector2(38.44f, 30.64f),
                    Point3 = new RawVector2(37.51f, 29.7f)
                });
                // Flat end of the shaft, 3.2 each way at 45 degrees, lying between its two rounded
                // corners.
                sink.AddLine(new RawVector2(34.31f, 26.5f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(33.37f, 25.56f),
                    Point2 = new RawVector2(33.37f, 24.04f),
                    Point3 = new RawVector2(34.31f, 23.11f)
                });
                // Upper side of the shaft, parallel to the lower side and also 8.7 each way.
                sink.AddLine(new RawVector2(43.01f, 14.41f));
                // Back edge of the arrowhead on the other side, from (43.01, 14.41) to (39.11,
                // 10.51).
                sink.AddLine(new RawVector2(39.11f, 10.51f));
                // This curve and the next round the left end of the top edge and return to the
                // start point (40.8, 6.4).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(38.42f, 9.82f),
                    Point2 = new RawVector2(38.22f, 8.79f),
                    Point3 = new RawVector2(38.59f, 7.89f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(38.96f, 6.99f),
                    Point2 = new RawVector2(39.83f, 6.4f),
                    Point3 = new RawVector2(40.8f, 6.4f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Second arrow, the half-turn image of the first, with its corner tip at (6.4,
                // 57.6).
                sink.BeginFigure(new RawVector2(23.2f, 57.6f), FigureBegin.Filled);
                sink.AddLine(new RawVector2(8.8f, 57.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(7.47f, 57.6f),
                    Point2 = new RawVector2(6.4f, 56.53f),
                    Point3 = new RawVector2(6.4f, 55.2f)
                });
                sink.AddLine(new RawVector2(6.4f, 40.8f));
                // Rounds the lower end of the left edge. (7.88, 38.58) corresponds to the first
                // arrow's (56.12, 25.42).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.4f, 39.83f),
                    Point2 = new RawVector2(6.98f, 38.95f),
                    Point3 = new RawVector2(7.880001f, 38.58f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(8.780001f, 38.21f),
                    Point2 = new RawVector2(9.81f, 38.42f),
                    Point3 = new RawVector2(10.5f, 39.1f)
                });
                // Back edge of the arrowhead, reaching the shaft at (14.4, 43).
                sink.AddLine(new RawVector2(14.4f, 43f));
                sink.AddLine(new RawVector2(23.1f, 34.3f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(24.04f, 33.36f),
                    Point2 = new RawVector2(25.56f, 33.36f),
                    Point3 = new RawVector2(26.49f, 34.3f)
                });
                // Flat end of the shaft, 3.2 each way.
                sink.AddLine(new RawVector2(29.69f, 37.5f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(30.63f, 38.44f),
                    Point2 = new RawVector2(30.63f, 39.96f),
                    Point3 = new RawVector2(29.69f, 40.89f)
                });
                sink.AddLine(new RawVector2(20.99f, 49.59f));
                sink.AddLine(new RawVector2(24.89f, 53.49f));
                // This curve and the next round the right end of the bottom edge and return to the
                // start point.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(25.58f, 54.18f),
                    Point2 = new RawVector2(25.78f, 55.21f),
                    Point3 = new RawVector2(25.41f, 56.11f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(25.04f, 57.01f),
                    Point2 = new RawVector2(24.17f, 57.6f),
                    Point3 = new RawVector2(23.2f, 57.6f)
                });
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces a single figure with four rounded arrowheads pointing into the corners of the
        /// square from 9.6 to 54.4, joined through a solid centre. A V-shaped notch cuts in from
        /// each side, with apexes 6.4 from (32, 32) at (25.6, 32), (32, 38.4), (38.4, 32) and (32,
        /// 25.6). Because the shape is one outline, only the notches stay outside the fill.
        /// </summary>
        public static PathGeometry ToolbarResize(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Starts on the top edge of the top-left arrowhead, 14.4 from the end of that edge
                // at x = 12.
                sink.BeginFigure(new RawVector2(26.4f, 9.6f), FigureBegin.Filled);
                sink.AddLine(new RawVector2(12f, 9.6f));
                // Corner of radius 2.4 around (12, 12); every corner rounding in this method uses
                // the same 1.33 control offset.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(10.67f, 9.6f),
                    Point2 = new RawVector2(9.6f, 10.67f),
                    Point3 = new RawVector2(9.6f, 12f)
                });
                sink.AddLine(new RawVector2(9.6f, 26.4f));
                // This curve and the next round the arrowhead's lower point and turn the path onto
                // a 45-degree edge heading up and to the right.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(9.6f, 27.37f),
                    Point2 = new RawVector2(10.18f, 28.25f),
                    Point3 = new RawVector2(11.08f, 28.62f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(11.98f, 28.99f),
                    Point2 = new RawVector2(13.01f, 28.78f),
                    Point3 = new RawVector2(13.7f, 28.1f)
                });
                // Short back edge of the arrowhead: 4 right and 4 up, to (17.7, 24.1).
                sink.AddLine(new RawVector2(17.7f, 24.1f));
                // Left notch: down-right 7.9 by 7.9 to its apex (25.6, 32), then back out to
                // (17.7, 39.9).
                sink.AddLine(new RawVector2(25.6f, 32f));
                sink.AddLine(new RawVector2(17.7f, 39.9f));
                // Back edge of the bottom-left arrowhead, the mirror of the top-left one about y =
                // 32 (24.1 + 39.9 = 64).
                sink.AddLine(new RawVector2(13.7f, 35.9f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(13.01f, 35.21f),
                    Point2 = new RawVector2(11.98f, 35.01f),
                    Point3 = new RawVector2(11.08f, 35.38f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(10.18f, 35.75f),
                    Point2 = new RawVector2(9.6f, 36.63f),
                    Point3 = new RawVector2(9.6f, 37.6f)
                });
                // Left edge of the bottom-left arrowhead, down to its rounded corner at (12, 52).
                sink.AddLine(new RawVector2(9.6f, 52f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(9.6f, 53.33f),
                    Point2 = new RawVector2(10.67f, 54.4f),
                    Point3 = new RawVector2(12f, 54.4f)
                });
                sink.AddLine(new RawVector2(26.4f, 54.4f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(27.37f, 54.4f),
                    Point2 = new RawVector2(28.25f, 53.82f),
                    Point3 = new RawVector2(28.62f, 52.92f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(28.99f, 52.02f),
                    Point2 = new RawVector2(28.79f, 50.99f),
                    Point3 = new RawVector2(28.1f, 50.3f)
                });
                // Bottom notch with its apex at (32, 38.4), symmetric about x = 32: 24.1 + 39.9 =
                // 64.
                sink.AddLine(new RawVector2(24.1f, 46.3f));
                sink.AddLine(new RawVector2(32f, 38.4f));
                sink.AddLine(new RawVector2(39.9f, 46.3f));
                sink.AddLine(new RawVector2(35.9f, 50.3f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.21f, 50.99f),
                    Point2 = new RawVector2(35.01f, 52.02f),
                    Point3 = new RawVector2(35.38f, 52.92f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.75f, 53.82f),
                    Point2 = new RawVector2(36.63f, 54.4f),
                    Point3 = new RawVector2(37.6f, 54.4f)
                });
                sink.AddLine(new RawVector2(52f, 54.4f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(53.33f, 54.4f),
                    Point2 = new RawVector2(54.4f, 53.33f),
                    Point3 = new RawVector2(54.4f, 52f)
                });
                // The right side repeats the left side mirrored about x = 32.
                sink.AddLine(new RawVector2(54.4f, 37.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(54.4f, 36.63f),
                    Point2 = new RawVector2(53.82f, 35.75f),
                    Point3 = new RawVector2(52.92f, 35.38f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(52.02f, 35.01f),
                    Point2 = new RawVector2(50.99f, 35.21f),
                    Point3 = new RawVector2(50.3f, 35.9f)
                });
                // Right notch with its apex at (38.4, 32).
                sink.AddLine(new RawVector2(46.3f, 39.9f));
                sink.AddLine(new RawVector2(38.4f, 32f));
                sink.AddLine(new RawVector2(46.3f, 24.1f));
                sink.AddLine(new RawVector2(50.3f, 28.1f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(50.99f, 28.79f),
                    Point2 = new RawVector2(52.02f, 28.99f),
                    Point3 = new RawVector2(52.92f, 28.62f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(53.82f, 28.25f),
                    Point2 = new RawVector2(54.4f, 27.37f),
                    Point3 = new RawVector2(54.4f, 26.4f)
                });
                sink.AddLine(new RawVector2(54.4f, 12f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(54.4f, 10.67f),
                    Point2 = new RawVector2(53.33f, 9.6f),
                    Point3 = new RawVector2(52f, 9.6f)
                });
                sink.AddLine(new RawVector2(37.6f, 9.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(36.63f, 9.6f),
                    Point2 = new RawVector2(35.75f, 10.18f),
                    Point3 = new RawVector2(35.38f, 11.08f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.01f, 11.98f),
                    Point2 = new RawVector2(35.22f, 13.01f),
                    Point3 = new RawVector2(35.9f, 13.7f)
                });
                // Top notch with its apex at (32, 25.6).
                sink.AddLine(new RawVector2(39.9f, 17.7f));
                sink.AddLine(new RawVector2(32f, 25.6f));
                sink.AddLine(new RawVector2(24.1f, 17.7f));
                sink.AddLine(new RawVector2(28.1f, 13.7f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(28.79f, 13.01f),
                    Point2 = new RawVector2(28.99f, 11.98f),
                    Point3 = new RawVector2(28.62f, 11.08f)
                });
                // The last curve ends exactly at the start point (26.4, 9.6).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(28.25f, 10.18f),
                    Point2 = new RawVector2(27.37f, 9.6f),
                    Point3 = new RawVector2(26.4f, 9.6f)
                });
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces three separate bands, each ending in an arrow tip: one arches over the top, one
        /// runs round the lower right, and one runs round the lower left. Several straight edges
        /// slope at 60 degrees. For example, (42.42, 12.4) to (46.15, 18.86) moves 3.73 across and
        /// 6.46 down, and 6.46 / 3.73 ≈ 1.732, which is tan 60°.
        /// </summary>
        public static PathGeometry ToolbarReset(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Starts at the left end of the top band's outer curve.
                sink.BeginFigure(new RawVector2(21.63f, 12.4f), FigureBegin.Filled);
                // Outer arch of the top band. Each control point sits 4.62 in from its nearer end
                // (26.25 − 21.63 = 42.42 − 37.8), so the arch is symmetric about x ≈ 32.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(26.25f, 4.4f),
                    Point2 = new RawVector2(37.8f, 4.4f),
                    Point3 = new RawVector2(42.42f, 12.4f)
                });
                // 60-degree edge leading towards the arrow tip.
                sink.AddLine(new RawVector2(46.15f, 18.86f));
                // Outer barb: 2.77 right and 1.6 up, a length of sqrt(2.77² + 1.6²) ≈ 3.2. The dot
                // product with the previous edge, 3.73·2.77 − 6.46·1.6, is about 0, so the barb is
                // at a right angle to it.
                sink.AddLine(new RawVector2(48.92f, 17.26f));
                // This curve and the next round the end of the barb.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.76f, 16.77f),
                    Point2 = new RawVector2(50.81f, 16.84f),
                    Point3 = new RawVector2(51.58f, 17.43f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(52.35f, 18.02f),
                    Point2 = new RawVector2(52.69f, 19.02f),
                    Point3 = new RawVector2(52.44f, 19.96f)
                });
                // Outer side of the tip, down to (50.09, 28.7).
                sink.AddLine(new RawVector2(50.09f, 28.7f));
                // Rounded point of the arrow tip.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.75f, 29.98f),
                    Point2 = new RawVector2(48.43f, 30.74f),
                    Point3 = new RawVector2(47.15f, 30.4f)
                });
                // Inner side of the tip, back to the inner barb at (38.41, 28.06).
                sink.AddLine(new RawVector2(38.41f, 28.06f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(37.47f, 27.81f),
                    Point2 = new RawVector2(36.78f, 27.02f),
                    Point3 = new RawVector2(36.65f, 26.06f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(36.52f, 25.1f),
                    Point2 = new RawVector2(36.99f, 24.15f),
                    Point3 = new RawVector2(37.83f, 23.67f)
                });
                // Inner barb edge: 2.77 right and 1.6 up, parallel to the outer barb.
                sink.AddLine(new RawVector2(40.6f, 22.07f));
                // Inner 60-degree edge, parallel to the outer one, moving the same 3.73 by 6.46.
                sink.AddLine(new RawVector2(36.87f, 15.61f));
                // Inner arch. Its control points at y = 11.88 keep it below the outer arch.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(34.71f, 11.88f),
                    Point2 = new RawVector2(29.33f, 11.88f),
                    Point3 = new RawVector2(27.17f, 15.61f)
                });
                // Short step past the inner arch, followed by a two-curve end cap. The cap's ends
                // (26.64, 16.52) and (21.1, 13.31) are sqrt(5.54² + 3.21²) ≈ 6.4 apart, so the
                // band is 6.4 wide here and the cap has radius 3.2.
                sink.AddLine(new RawVector2(26.64f, 16.52f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(25.76f, 18.05f),
                    Point2 = new RawVector2(23.8f, 18.57f),
                    Point3 = new RawVector2(22.27f, 17.69f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(20.74f, 16.81f),
                    Point2 = new RawVector2(20.22f, 14.85f),
                    Point3 = new RawVector2(21.1f, 13.31f)
                });
                // Returns exactly to the start point before the figure is closed.
                sink.AddLine(new RawVector2(21.63f, 12.4f));
                sink.EndFigure(FigureEnd.Closed);
                // Second band, on the lower right, starting at its rounded tail end.
                sink.BeginFigure(new RawVector2(51.37f, 34.31f), FigureBegin.Filled);
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(52.9f, 33.43f),
                    Point2 = new RawVector2(54.86f, 33.95f),
                    Point3 = new RawVector2(55.74f, 35.48f)
                });
                // The large curve from (56.27, 36.39) to (45.88, 54.39) forms the outer bend of
                // the band.
                sink.AddLine(new RawVector2(56.27f, 36.39f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(60.89f, 44.39f),
                    Point2 = new RawVector2(55.12f, 54.39f),
                    Point3 = new RawVector2(45.88f, 54.39f)
                });
                // Horizontal outer edge leading to the base of the arrowhead, which points left.
                sink.AddLine(new RawVector2(38.42f, 54.39f));
                // Barb edge, 3.2 down to y = 57.59.
                sink.AddLine(new RawVector2(38.42f, 57.59f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(38.42f, 58.56f),
                    Point2 = new RawVector2(37.84f, 59.44f),
                    Point3 = new RawVector2(36.94f, 59.81f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(36.04f, 60.18f),
                    Point2 = new RawVector2(35.01f, 59.98f),
                    Point3 = new RawVector2(34.32f, 59.29f)
                });
                // Lower edge to the tip: 6.4 left and 6.4 up. The tip is rounded around y ≈ 51.2.
                sink.AddLine(new RawVector2(27.92f, 52.89f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(26.98f, 51.95f),
                    Point2 = new RawVector2(26.98f, 50.43f),
                    Point3 = new RawVector2(27.92f, 49.5f)
                });
                // Upper edge leaving the tip: 6.4 right and 6.4 up.
                sink.AddLine(new RawVector2(34.32f, 43.1f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(35.01f, 42.41f),
                    Point2 = new RawVector2(36.04f, 42.21f),
                    Point3 = new RawVector2(36.94f, 42.58f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(37.84f, 42.95f),
                    Point2 = new RawVector2(38.42f, 43.83f),
                    Point3 = new RawVector2(38.42f, 44.8f)
                });
                // The barb returns to y = 48, the band's inner edge, which is 6.39 above its outer
                // edge at y = 54.39.
                sink.AddLine(new RawVector2(38.42f, 48f));
                sink.AddLine(new RawVector2(45.88f, 48f));
                // Inner bend, ending at (50.73, 39.6).
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(50.19f, 48f),
                    Point2 = new RawVector2(52.89f, 43.33f),
                    Point3 = new RawVector2(50.73f, 39.6f)
                });
                // Short step, then two curves form the rounded tail cap back to the start. The
                // last curve ends 0.01 from the start, and closing the figure bridges the gap.
                sink.AddLine(new RawVector2(50.2f, 38.69f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.32f, 37.16f),
                    Point2 = new RawVector2(49.84f, 35.2f),
                    Point3 = new RawVector2(51.37f, 34.32f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Third band, on the left. It starts at the inner barb of its arrow tip, which
                // points up.
                sink.BeginFigure(new RawVector2(11.5f, 29.94f), FigureBegin.Filled);
                // Barb edge, 2.77 left and 1.6 up: the top band's barbs mirrored in x.
                sink.AddLine(new RawVector2(8.73f, 28.34f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(7.89f, 27.85f),
                    Point2 = new RawVector2(7.42f, 26.91f),
                    Point3 = new RawVector2(7.55f, 25.95f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(7.68f, 24.99f),
                    Point2 = new RawVector2(8.37f, 24.2f),
                    Point3 = new RawVector2(9.31f, 23.95f)
                });
                // Edge across the tip, followed by the tip's rounded point.
                sink.AddLine(new RawVector2(18.05f, 21.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(19.33f, 21.26f),
                    Point2 = new RawVector2(20.65f, 22.02f),
                    Point3 = new RawVector2(20.99f, 23.3f)
                });
                sink.AddLine(new RawVector2(23.33f, 32.04f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(23.58f, 32.98f),
                    Point2 = new RawVector2(23.24f, 33.97f),
                    Point3 = new RawVector2(22.47f, 34.57f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(21.7f, 35.17f),
                    Point2 = new RawVector2(20.65f, 35.23f),
                    Point3 = new RawVector2(19.81f, 34.74f)
                });
                sink.AddLine(new RawVector2(17.04f, 33.14f));
                // Inner 60-degree edge: 3.73 left and 6.46 down, the top band's edge mirrored in
                // x.
                sink.AddLine(new RawVector2(13.31f, 39.6f));
                // Inner bend, ending on y = 48, the same line as the second band's inner edge.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(11.15f, 43.33f),
                    Point2 = new RawVector2(13.85f, 48f),
                    Point3 = new RawVector2(18.16f, 48f)
                });
                // Short edge, then a semicircular cap of radius 3.2 around (19.22, 51.2) that ends
                // on y = 54.4.
                sink.AddLine(new RawVector2(19.22f, 48f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(20.99f, 48f),
                    Point2 = new RawVector2(22.42f, 49.43f),
                    Point3 = new RawVector2(22.42f, 51.2f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(22.42f, 52.97f),
                    Point2 = new RawVector2(20.99f, 54.4f),
                    Point3 = new RawVector2(19.22f, 54.4f)
                });
                sink.AddLine(new RawVector2(18.16f, 54.4f));
                // Outer bend back up to (7.78, 36.4). The last line rejoins the start point
                // exactly.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(8.93f, 54.4f),
                    Point2 = new RawVector2(3.16f, 44.4f),
                    Point3 = new RawVector2(7.78f, 36.4f)
                });
                sink.AddLine(new RawVector2(11.5f, 29.94f));
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces a screen on a stand. An outer rounded rectangle from (6.4, 9.6) to (57.6, 48)
        /// is joined to a stand and foot in one figure, and an inner rounded rectangle from (12.8,
        /// 16) to (51.2, 38.4) forms a second figure. Under the default alternate fill rule, the
        /// inner rectangle lies wholly inside the outer one and is covered by two figures, so it is
        /// left unfilled.
        /// </summary>
        public static PathGeometry ToolbarMonitor(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // Starts on the top edge, just right of the top-left corner.
                sink.BeginFigure(new RawVector2(12.8f, 9.6f), FigureBegin.Filled);
                // Outer corners have radius 6.4. The control offset 3.53 is 6.4 × 0.552, the usual
                // factor for drawing a quarter circle with a cubic Bézier.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(9.27f, 9.6f),
                    Point2 = new RawVector2(6.4f, 12.47f),
                    Point3 = new RawVector2(6.4f, 16f)
                });
                sink.AddLine(new RawVector2(6.4f, 41.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.4f, 45.13f),
                    Point2 = new RawVector2(9.27f, 48f),
                    Point3 = new RawVector2(12.8f, 48f)
                });
                // Bottom edge running to the left side of the stand at x = 27.2.
                sink.AddLine(new RawVector2(27.2f, 48f));
                // Left side of the stand, slanting 1.6 outward over 4.8 of height. The right side,
                // from 36.8 to 38.4, mirrors it about x = 32.
                sink.AddLine(new RawVector2(25.6f, 52.8f));
                // Top of the foot, running out to x = 18.4.
                sink.AddLine(new RawVector2(18.4f, 52.8f));
                // Each end of the foot is a semicircle of radius 2.4 made of two quarter curves,
                // so the foot is a bar 4.8 tall running from x = 16 to x = 48.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(17.07f, 52.8f),
                    Point2 = new RawVector2(16f, 53.87f),
                    Point3 = new RawVector2(16f, 55.2f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(16f, 56.53f),
                    Point2 = new RawVector2(17.07f, 57.6f),
                    Point3 = new RawVector2(18.4f, 57.6f)
                });
                sink.AddLine(new RawVector2(45.6f, 57.6f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(46.93f, 57.6f),
                    Point2 = new RawVector2(48f, 56.53f),
                    Point3 = new RawVector2(48f, 55.2f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(48f, 53.87f),
                    Point2 = new RawVector2(46.93f, 52.8f),
                    Point3 = new RawVector2(45.6f, 52.8f)
                });
                sink.AddLine(new RawVector2(38.4f, 52.8f));
                sink.AddLine(new RawVector2(36.8f, 48f));
                // Bottom edge to the right of the stand.
                sink.AddLine(new RawVector2(51.2f, 48f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(54.73f, 48f),
                    Point2 = new RawVector2(57.6f, 45.13f),
                    Point3 = new RawVector2(57.6f, 41.6f)
                });
                sink.AddLine(new RawVector2(57.6f, 16f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.6f, 12.47f),
                    Point2 = new RawVector2(54.73f, 9.6f),
                    Point3 = new RawVector2(51.2f, 9.6f)
                });
                // Explicit top edge back to the start point, so closing adds no length.
                sink.AddLine(new RawVector2(12.8f, 9.6f));
                sink.EndFigure(FigureEnd.Closed);
                // Inner rectangle. Its corners have radius 3.2 (16 − 12.8), with a control offset
                // of 1.77.
                sink.BeginFigure(new RawVector2(16f, 16f), FigureBegin.Filled);
                sink.AddLine(new RawVector2(48f, 16f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(49.77f, 16f),
                    Point2 = new RawVector2(51.2f, 17.43f),
                    Point3 = new RawVector2(51.2f, 19.2f)
                });
                sink.AddLine(new RawVector2(51.2f, 35.2f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(51.2f, 36.97f),
                    Point2 = new RawVector2(49.77f, 38.4f),
                    Point3 = new RawVector2(48f, 38.4f)
                });
                sink.AddLine(new RawVector2(16f, 38.4f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(14.23f, 38.4f),
                    Point2 = new RawVector2(12.8f, 36.97f),
                    Point3 = new RawVector2(12.8f, 35.2f)
                });
                sink.AddLine(new RawVector2(12.8f, 19.2f));
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(12.8f, 17.43f),
                    Point2 = new RawVector2(14.23f, 16f),
                    Point3 = new RawVector2(16f, 16f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Both figures are finished, so the sink can be closed.
                sink.Close();
            }

            return pathGeo;

        }

        /// <summary>
        /// Produces three figures: an outer circle of radius 25.6 and an inner circle of radius
        /// 19.2, both centred at (32, 32), and a half-disc over the inner circle's left half. Under
        /// the default alternate fill rule, a point is filled when it lies inside an odd number of
        /// figures. The ring between the circles is inside one figure and is filled; the inner
        /// right half is inside two and stays empty; the inner left half is inside three and is
        /// filled.
        /// </summary>
        public static PathGeometry ToolbarOpacity(Factory d2dFactory)
        {
            var pathGeo = new PathGeometry(d2dFactory);
            using (var sink = pathGeo.Open())
            {
                // The outer circle starts at the top, 25.6 above the centre.
                sink.BeginFigure(new RawVector2(32f, 6.4f), FigureBegin.Filled);
                // Each quarter circle puts its control points 14.1385 from its ends. Since 14.1385
                // / 25.6 ≈ 0.5523, this is the usual cubic Bézier quarter-circle factor.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(46.1385f, 6.4f),
                    Point2 = new RawVector2(57.6f, 17.8615f),
                    Point3 = new RawVector2(57.6f, 32f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(57.6f, 46.1385f),
                    Point2 = new RawVector2(46.1385f, 57.6f),
                    Point3 = new RawVector2(32f, 57.6f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(17.8615f, 57.6f),
                    Point2 = new RawVector2(6.4f, 46.1385f),
                    Point3 = new RawVector2(6.4f, 32f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(6.4f, 17.8615f),
                    Point2 = new RawVector2(17.8615f, 6.4f),
                    Point3 = new RawVector2(32f, 6.4f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // Inner circle of radius 19.2, with control offset 10.6039 = 19.2 × 0.5523, drawn
                // in the same direction as the outer circle.
                sink.BeginFigure(new RawVector2(32f, 12.8f), FigureBegin.Filled);
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(42.6039f, 12.8f),
                    Point2 = new RawVector2(51.2f, 21.3961f),
                    Point3 = new RawVector2(51.2f, 32f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(51.2f, 42.6039f),
                    Point2 = new RawVector2(42.6039f, 51.2f),
                    Point3 = new RawVector2(32f, 51.2f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(21.3961f, 51.2f),
                    Point2 = new RawVector2(12.8f, 42.6039f),
                    Point3 = new RawVector2(12.8f, 32f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(12.8f, 21.3961f),
                    Point2 = new RawVector2(21.3961f, 12.8f),
                    Point3 = new RawVector2(32f, 12.8f)
                });
                sink.EndFigure(FigureEnd.Closed);
                // The half-disc starts again at the top of the inner circle but runs the other
                // way, down the left side to the bottom.
                sink.BeginFigure(new RawVector2(32f, 12.8f), FigureBegin.Filled);
                // These curves retrace the inner circle's left half exactly, so the half-disc's
                // outline coincides with the inner circle there.
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(21.3961f, 12.8f),
                    Point2 = new RawVector2(12.8f, 21.3961f),
                    Point3 = new RawVector2(12.8f, 32f)
                });
                sink.AddBezier(new BezierSegment
                {
                    Point1 = new RawVector2(12.8f, 42.6039f),
                    Point2 = new RawVector2(21.3961f, 51.2f),
                    Point3 = new RawVector2(32f, 51.2f)
                });
                // A straight edge up the centre line x = 32 closes the half-disc. It forms the
                // boundary between the filled left half and the empty right half.
                sink.AddLine(new RawVector2(32f, 12.8f));
                sink.EndFigure(FigureEnd.Closed);
                // Close comes after all three figures; nothing more can be added afterwards.
                sink.Close();

            }

            // Returns the three-figure geometry, which the caller must dispose.
            return pathGeo;
        }

    }
}
