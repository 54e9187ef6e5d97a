/*
 * Draws one straight piece of an orbit line between StartPoint and EndPoint in world space, first
 * clipping it against the owner's sphere so the part inside the body is not drawn. Initialize must
 * run before Draw, because it creates the single brush that Draw uses. PrepareForOrdering and Draw
 * both run the private Update, which rewrites StartPoint or EndPoint in place and sets Position to
 * the clipped start. Because the clip is stored, later calls work on the already clipped segment.
 * Draw then projects both ends, culls, fades the brush by camera distance and draws the line.
 */
using EliteG19s.Utilities;

using MeThreeD;

using SharpDX;

using System;

namespace EliteG19s.Orreries
{
    public class OrreryOrbitSegmentObject : IOrreryDrawObject, IDisposable
    {
        private bool disposedValue;
        private readonly IOrreryGraphicsProvider graphicsProvider;

        /// <summary>
        /// One brush is shared by every draw, and Draw overwrites its Opacity each time.
        /// </summary>
        private SharpDX.Direct2D1.Brush brush;

        public OrreryOrbitSegmentObject(OrreryDrawBody orreryDrawBody, IOrreryGraphicsProvider graphicsProvider)
        {
            this.graphicsProvider = graphicsProvider;
            this.Body = orreryDrawBody.Body;
            this.Owner = orreryDrawBody;
        }

        public OrreryBody Body { get; }
        public Vector3 Position { get; private set; }

        public OrreryDrawBody Owner { get; }

        public Vector3 StartPoint { get; set; }

        public Vector3 EndPoint { get; set; }

        public float LineWidth { get; set; }

        public void Initialize()
        {
            brush = graphicsProvider.CreateSolidColorBrush(graphicsProvider.OrbitLineColor.ToSharpDXColor());
        }

        public void Update(long ticks)
        {
        }

        /// <summary>
        /// Clips the segment against the sphere at Owner.Mesh.Position with radius VisualRadius,
        /// using the parameter t that LineIntersectsPlanet measures along StartPoint to EndPoint.
        /// </summary>
        private void Update()
        {
            var lineToPlanet = LineIntersectsPlanet(StartPoint, EndPoint, out float t);

            switch (lineToPlanet)
            {
                case IntersectionType.CompletelyInside:
                    // The whole segment lies inside the body, so it collapses to zero length.
                    EndPoint = StartPoint;
                    break;

                case IntersectionType.Hit:
                    // The entry point lies on the segment, so only the part before it is kept; t =
                    // 0.25 from (0,0,0) to (8,0,0) gives EndPoint (2,0,0).
                    EndPoint = new Vector3((EndPoint.X - StartPoint.X) * t + StartPoint.X,
                                            (EndPoint.Y - StartPoint.Y) * t + StartPoint.Y,
                                            (EndPoint.Z - StartPoint.Z) * t + StartPoint.Z);
                    break;

                case IntersectionType.Through:
                    // The start is inside and the exit point lies on the segment, so only the part
                    // after leaving the body is kept.
                    StartPoint = new Vector3((EndPoint.X - StartPoint.X) * t + StartPoint.X,
                                            (EndPoint.Y - StartPoint.Y) * t + StartPoint.Y,
                                            (EndPoint.Z - StartPoint.Z) * t + StartPoint.Z);
                    break;

                default:
                    break;
            }

            Position = StartPoint;
        }

        internal void PrepareForOrdering()
        {
            Update();
        }

        public void Draw(Camera camera, long ticks)
        {
            // A zero or negative width draws nothing and also skips the clipping.
            if (LineWidth <= 0)
            {
                return;
            }

            Update();

            var start = camera.RenderWithZ(StartPoint);
            var end = camera.RenderWithZ(EndPoint);

            // The segment is culled only when both projected ends are off screen.
            if (!IsOnScreen(start) && !IsOnScreen(end))
            {
                return;
            }

            // The fade range grows with camera height: camera Z 10 gives 40, and Z 30 gives 50.
            float maxDistance = 40 + Math.Max(0, camera.Position.Z - 20);

            var distance = MathUtil.Clamp((camera.Position - Position).Length(), 0.0f, maxDistance);
            
            // The tween starts at 0.8 and changes by -0.75 (or by -0.4 when the owner shows
            // information) over the clamped distance, so highlighted lines stay brighter when far
            // away.
            brush.Opacity = EasingFunctions.LinearTween(distance, 0.8f, Owner.HighlightType == HighlightTypes.ShowInformation ? -0.4f : -0.75f, maxDistance);
            
            graphicsProvider.RenderTarget.DrawLine(start.ScreenPoint, end.ScreenPoint, brush, LineWidth);
        }

        private bool IsOnScreen((Vector2 ScreenPoint, float Z) pt)
        {
            // At some small slop so horizontal lines aren't missed.
            return pt.ScreenPoint.X >= -LineWidth && pt.ScreenPoint.Y >= -LineWidth && pt.Z < 1 && pt.ScreenPoint.X < graphicsProvider.Width + LineWidth && pt.ScreenPoint.Y < graphicsProvider.Height + LineWidth;
        }

        /// <summary>
        /// Determines if a line segment intersects a sphere (planet)
        /// </summary>
        /// <param name="from">Start of line</param>
        /// <param name="to">End of line</param>
        /// <param name="t">Step along the line from the above to points used to determine where the line intersects the sphere</param>
        /// <returns></returns>
        private IntersectionType LineIntersectsPlanet(Vector3 from, Vector3 to, out float t)
        {
            var f = from;
            var d = to;

            var h = Owner.Mesh.Position;
            var r = Owner.VisualRadius;

            // A body with no visual radius cannot hide any of the line.
            if (MathUtil.IsZero(r))
            {
                t = 0;
                return IntersectionType.Miss;
            }

            // Solves |f2 + t·d2|² = r² for t, where t = 0 is the start and t = 1 the end of the
            // segment; when a > 0, t1 ≤ t2.
            var d2 = d - f;
            var f2 = f - h;

            var a = Vector3.Dot(d2, d2);
            var b = 2 * Vector3.Dot(f2, d2);
            var c = Vector3.Dot(f2, f2) - r * r;

            var discriminant = b * b - 4 * a * c;

            if (discriminant < 0)
            {
                t = 0;
                return IntersectionType.Miss;
            }

            discriminant = (float)Math.Sqrt(discriminant);

            var t1 = (-b - discriminant) / (2 * a);
            var t2 = (-b + discriminant) / (2 * a);

            // Both roots come before the start, so the sphere lies behind the segment.
            if (t1 < 0 && t2 < 0)
            {
                t = 0;
                return IntersectionType.Miss;
            }

            // A t1 in range means the segment enters the sphere at this point.
            if (t1 >= 0 && t1 <= 1)
            {
                t = t1;
                return IntersectionType.Hit;
            }

            // Here t1 < 0, so the start is inside and t2 is where the segment leaves.
            if (t2 >= 0 && t2 <= 1)
            {
                t = t2;
                return IntersectionType.Through;
            }

            // The sphere lies wholly past the end of the segment.
            if (t1 > 1 && t2 > 1)
            {
                t = t2;
                return IntersectionType.Miss;
            }

            // The remaining case is t1 < 0 and t2 > 1, so both ends are inside.
            t = 0;
            return IntersectionType.CompletelyInside;
        }

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The brush is null if Initialize never ran.
                    brush?.Dispose();
                    brush = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
