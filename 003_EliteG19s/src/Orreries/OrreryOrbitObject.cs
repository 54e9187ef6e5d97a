using EliteG19s.Utilities;

using MeThreeD;

using SharpDX;
using SharpDX.Direct2D1;

using System;
using System.Linq;

using Color = SharpDX.Color;
using Rectangle = SharpDX.Rectangle;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// Draws one quarter of a body's orbit as a cubic Bezier, split into straight segments whose
    /// width and opacity fall off behind the body's current angle, and clipped where the body
    /// covers the line.
    /// </summary>
    public class OrreryOrbitObject : IOrreryDrawObject, IDisposable
    {
        /// <summary>
        /// Nudge on Z so the sort position sits just in front of or behind a body rather than
        /// exactly on its Z.
        /// </summary>
        public const float LittleBit = 0.001f;

        /// <summary>
        /// One brush per segment so each segment can carry its own opacity within a frame; sized to
        /// MaxLineSegments in Initialize.
        /// </summary>
        private Brush[] brushes;
        /// <summary>
        /// How far back along the orbit, in the same units as Theta (2.0 is a full turn), the tail
        /// stays visible. Example: DistanceVector.X of 1 gives 1.6; 0.2 is the floor and 2 the
        /// ceiling.
        /// </summary>
        private readonly float lengthOfTail;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        private bool disposedValue;
        /// <summary>
        /// Captured from Owner.Theta at the start of each Draw so every width and clip test in that
        /// frame uses the same angle.
        /// </summary>
        private double ownerTheta;
        private float maxLineWidth;
        /// <summary>
        /// Z band occupied by the owner's sphere, used to decide whether a segment passes behind
        /// it.
        /// </summary>
        private float ownerMinZ;
        private float ownerMaxZ;
        private Matrix baseTranslationMatrix;
        private Matrix worldTranslationMatrix;

        public Vector3 Position { get; set; }
        public OrreryDrawBody Owner { get; private set; }
        public OrbitQuadrant Quadrant { get; }
        public OrreryBody Body => Owner.Body;

        public Vector4 Color { get; set; } = EliteColors.Yellow;

        /// <summary>
        /// Segment counts scale with display width. Example: at width 320, MinLineSegments is 2.
        /// </summary>
        protected int MinLineSegments { get; }
        protected int MaxLineSegments { get; }

        /// <summary>
        /// Controls overall visibility/fadeout of the orbit line.
        /// </summary>
        public float Opacity { get; set; }

        /// <summary>
        /// Indicates if the last line drawn, should it be on screen, should be drawn regardless
        /// of the fact a planet/moon/star may be between it and the camera.
        /// </summary>
        public bool IsAlwaysDrawLastLine { get; protected set; }

        public bool IsHighlightable { get; protected set; } = true;

        #region Pooled arrays

        // Accessed within lock -> single-thread use. Safe to reuse.
        private readonly object drawLock = new object();
        /// <summary>
        /// Reused per call to avoid allocating in the per-frame path; only touched inside drawLock.
        /// </summary>
        private readonly Vector3[] updatePoints = new Vector3[4];
        private readonly (Vector2 ScreenPoint, float Z)[] orbitPoints = new (Vector2 ScreenPoint, float Z)[4];

        #endregion Pooled arrays


        public OrreryOrbitObject(OrreryDrawBody owner,
                                 OrbitQuadrant part,
                                 IOrreryGraphicsProvider graphicsProvider)
        {
            Owner = owner;
            Quadrant = part;
            this.graphicsProvider = graphicsProvider;

            // Density knobs by resolution: simple and predictable.
            MinLineSegments = (int)Math.Max(2, Math.Ceiling(graphicsProvider.Width / 320.0));
            // Eases from 0 toward 30 as width approaches 1920, so wider displays get more
            // segments.
            MaxLineSegments = (int)Math.Ceiling(EasingFunctions.EaseOutCubic(graphicsProvider.Width, 0, 30, 1920));

            lengthOfTail = MathUtil.Clamp((2.0f - 0.4f * Owner.DistanceVector.X), 0.2f, 2f);
            Color = graphicsProvider.OrbitLineColor;
            Opacity = graphicsProvider.MaxAlpha;
        }

        public void Initialize()
        {
            lock (drawLock)
            {
                // Must run before Draw, since DrawBezier indexes brushes directly.
                brushes = new Brush[MaxLineSegments];

                for (int i = 0; i < brushes.Length; i++)
                {
                    brushes[i] = graphicsProvider.CreateSolidColorBrush(Color.ToSharpDXColor());
                }

                // Focal point and orbit rotation do not change per frame, so they are combined
                // once here; Update adds only the parent translation.
                baseTranslationMatrix = Matrix.Translation(Owner.FocalPoint) * Owner.OrbitMesh.Rotation;
            }
        }

        /// <summary>
        /// Updates all properties that are related to the parent body.
        /// </summary>
        /// <param name="ticks"></param>
        public virtual void Update(long ticks)
        {
            var parentPosition = Owner.Parent.Mesh.Position;
            var ownerZ = parentPosition.Z;

            var mesh = Owner.Mesh.Position.Z;
            ownerMinZ = mesh - Owner.VisualRadius;
            ownerMaxZ = mesh + Owner.VisualRadius;
            var (drawingMesh, i0, i1, i2, i3) = GetPoints();

            // IMPORTANT: do NOT include focalPoint (translation) in Vertices.
            worldTranslationMatrix = baseTranslationMatrix * Matrix.Translation(parentPosition);

            // X,Y derived from 4 control points + translations
            updatePoints[0] = Vector3.TransformCoordinate(drawingMesh.Vertices[i0], worldTranslationMatrix);
            updatePoints[1] = Vector3.TransformCoordinate(drawingMesh.Vertices[i1], worldTranslationMatrix);
            updatePoints[2] = Vector3.TransformCoordinate(drawingMesh.Vertices[i2], worldTranslationMatrix);
            updatePoints[3] = Vector3.TransformCoordinate(drawingMesh.Vertices[i3], worldTranslationMatrix);

            // The sign of the curve's average Z relative to the parent chooses which side of the
            // parent the sort Z is clamped to.
            float averageZ = updatePoints.Average(p => p.Z);
            float deltaZ;

            if (averageZ < ownerZ)
            {
                // Handles the case where the parent body is above the body that orbits it.

                float minZ = updatePoints.Min(p => p.Z);
                // Keeps the sort Z at least LittleBit below both the owner and the parent.
                deltaZ = Math.Min(minZ, Math.Min(mesh - LittleBit, ownerZ - LittleBit));
            }
            else
            {
                float maxZ = updatePoints.Max(p => p.Z);
                // Caps the sort Z at the curve's highest point while keeping it at least LittleBit
                // past the owner or the parent.
                deltaZ = Math.Min(maxZ, Math.Max(mesh + LittleBit, ownerZ + LittleBit));
            }

            Position = new Vector3(0, 0, deltaZ) + Owner.Parent.Position;
        }

        /// <summary>
        /// Each quadrant covers 0.5 of the 0..2 angle range. Example: the enum value 3 starts at
        /// 1.5.
        /// </summary>
        private double GetInitialAngle() => (int)Quadrant / 2.0;

        /// <summary>
        /// Draws the Bezier orbit line using the camera.
        /// Notes:
        /// - The transformation matrix must be the same one used for mesh vertices.
        /// - No per-drawcall Matrix.Invert on mesh; we keep transforms explicit.
        /// </summary>
        public virtual void Draw(Camera camera, long ticks)
        {
            lock (drawLock)
            {
                double initialAngle = GetInitialAngle();
                var transformationMatrix = CalculateTransformationMatrix(camera);
                var (mesh, i0, i1, i2, i3) = GetPoints();
                orbitPoints[0] = camera.ProjectWithZ(mesh.Vertices[i0], transformationMatrix);
                orbitPoints[1] = camera.ProjectWithZ(mesh.Vertices[i1], transformationMatrix);
                orbitPoints[2] = camera.ProjectWithZ(mesh.Vertices[i2], transformationMatrix);
                orbitPoints[3] = camera.ProjectWithZ(mesh.Vertices[i3], transformationMatrix);
                var (minPoint, maxPoint) = orbitPoints.MinMax();

                // Simple per-frame culling when the curve is completely behind camera or offscreen
                if (orbitPoints.All(p => p.Z > 1f) || orbitPoints.All(p => p.Z < 0f))
                {
                    return;
                }

                double length = (maxPoint.ScreenPoint - minPoint.ScreenPoint).Length();

                // A curve shorter than one pixel is not drawn.
                if (length < 1)
                {
                    return;
                }

                if (Owner.CelestialBody.IsBarycenter)
                {
                    // A barycenter has no size of its own, so the width follows its largest child
                    // and is capped lower, at 2.
                    maxLineWidth = Math.Min(2, Owner.Children.Max(k => k.RenderedRadius) / 4);
                }
                else
                {
                    maxLineWidth = Math.Min(5, Owner.RenderedRadius / 4);
                }

                // number of straight segments along the curve
                // Density by on-screen length, clamped.
                int segments;

                if (length < 1) segments = 0;
                else if (length < 5) segments = 1;
                else if (length < 10) segments = 3;
                else
                {
                    // Fraction of the display the curve spans, tripled and clamped to 0..1.
                    // Example: a 320 px curve on a 1920 px display gives 0.5.
                    var segmentsToDrawPercentage = Math.Max(0.0, Math.Min(1.0, (3.0 * length) / graphicsProvider.Width));
                    var segmentsToDraw = EasingFunctions.LinearTween(segmentsToDrawPercentage,
                        MinLineSegments,
                        MaxLineSegments - MinLineSegments,
                        1);

                    segments = (int)Math.Round(segmentsToDraw);
                }

                bool isHighlight = Owner.HighlightType == HighlightTypes.ShowInformation;

                ownerTheta = Owner.Theta;
                // Width just before the start of the quarter, so the first segment can tell
                // whether it is the one where the tail begins.
                float initialWidth = GetLineWidth(initialAngle - 0.02, 0, isHighlight);

                DrawBezier(camera, transformationMatrix, segments, isHighlight, initialAngle, initialWidth);
            }
        }

        protected virtual Matrix CalculateTransformationMatrix(Camera camera)
        {
            return Matrix.Translation(Owner.FocalPoint) * (camera.CalculateTransformationMatrix(Owner.OrbitMesh));
        }

        /// <summary>
        /// Returns the Bezier control points for the correct quadrant.
        /// </summary>
        /// <remarks>
        /// Expected layout in the orbit mesh:
        /// Quadrant First → (0,1,2,3)
        /// Second → (3,4,5,6)
        /// Third → (6,7,8,9)
        /// Fourth → (9,10,11,0)
        /// </remarks>
        public virtual (Mesh thisMesh, int p0, int p1, int p2, int p3) GetPoints()
        {
            return Quadrant switch
            {
                OrbitQuadrant.Second => (Owner.OrbitMesh, 3, 4, 5, 6),
                OrbitQuadrant.Third => (Owner.OrbitMesh, 6, 7, 8, 9),
                OrbitQuadrant.Fourth => (Owner.OrbitMesh, 9, 10, 11, 0),
                _ => (Owner.OrbitMesh, 0, 1, 2, 3),
            };
        }

        /// <summary>
        /// Creates the Orbit line
        /// </summary>
        /// <param name="transformationMatrix">Camera translations on the Orbit line</param>
        /// <param name="lineSegments"> Number of line segments used to approximate the curve</param>
        /// <param name="isHighlight"></param>
        private void DrawBezier(Camera camera,
                                Matrix transformationMatrix,
                                int lineSegments,
                                bool isHighlight,
                                double initialAngle,
                                float initialWidth)
        {
            var renderTarget = graphicsProvider.RenderTarget;
            (var mesh, int i0, int i1, int i2, int i3) = GetPoints();

            // Render first point on the orbit line
            var brushIndex = 0;
            var prev = camera.ProjectWithZ(mesh.Vertices[i0], transformationMatrix);
            var prevWorldPoint = mesh.Vertices[i0];

            // Number of segments in the quarter; callers set it to at least 1 whenever the curve
            // is at least 1 px long.
            float deltaT = 1f / lineSegments;

            // Used to determine if the next inner line should be thinner
            var lineWidth = initialWidth;

            Brush brush;
            
            // Each quarter spans 0.5 of angle, so this is the angle covered by one segment.
            double deltaAngle = 0.5 / lineSegments;
            double currentAngle = initialAngle + deltaAngle;
            float t = deltaT;

            // The loop stops short of t = 1; the final segment to vertex i3 is drawn after the
            // loop.
            for (; t < 1f; t += deltaT)
            {
                // Cubic Bezier interpolation
                float invT = 1 - t;
                float invTsq = invT * invT;
                float tsq = t * t;
                float w0 = invTsq * invT;
                float w1 = 3 * t * invTsq;
                float w2 = 3 * tsq * invT;
                float w3 = t * tsq;

                var worldPoint = mesh.Vertices[i0] * w0 +
                                    mesh.Vertices[i1] * w1 +
                                    mesh.Vertices[i2] * w2 +
                                    mesh.Vertices[i3] * w3;

                // World position, used only for the Z test against the owner's band.
                var transformedPoint = Vector3.Transform(worldPoint, worldTranslationMatrix);

                // No extra projection multiply; matrix already includes viewProjection in your pipeline.
                var next = camera.ProjectWithZ(worldPoint, transformationMatrix);

                float nextWidth = GetLineWidth(currentAngle, deltaAngle, isHighlight);

                // A thinner next segment means the tail start, which sits at the body, lies within
                // this segment, so the line is traced up to the body instead.
                if (nextWidth < lineWidth)
                {
                    // Reuses an already-used brush, so the index is not advanced here.
                    brush = (brushIndex % MaxLineSegments) > 1 ? brushes[brushIndex - 2] : brushes[brushIndex];

                   
                    brush.Opacity = CalculateOrbitlineOpacity(camera, worldPoint.Z, isHighlight);

                    DrawLineToPlanet(prev, prevWorldPoint, t - deltaT, mesh, i0, i1, i2, i3, camera, transformationMatrix, brush, lineWidth, next, currentAngle - deltaAngle, initialAngle + 0.5);
                }
                else if (nextWidth > 0)
                {
                    if (IsOnScreen(prev) || IsOnScreen(next))
                    {
                        // Each visible segment advances the index; the total stays within
                        // MaxLineSegments because segments is at most that count.
                        brush = brushes[brushIndex++];
                        brush.Opacity = CalculateOrbitlineOpacity(camera, worldPoint.Z, isHighlight);

                        // Semantic Hiding:
                        // Only hide if:
                        // 1. We are close to the owner planet (inside its radius)
                        // 2. AND the point is on the far side (Z is behind the planet)
                        if ((Owner.RenderedPosition.ScreenPoint - next.ScreenPoint).Length() < Owner.RenderedRadius && transformedPoint.Z < ownerMaxZ && transformedPoint.Z > ownerMinZ)
                        {
                            DrawLineToPlanet(prev, next, prevWorldPoint, brush, nextWidth);
                        }
                        else
                        {
                            renderTarget.DrawLine(prev.ScreenPoint, next.ScreenPoint, brush, nextWidth);
                        }
                    }
                }

                // These run for every segment, drawn or not, so the next segment starts where this
                // one ended.
                lineWidth = nextWidth;
                prev = next;
                prevWorldPoint = worldPoint;

                currentAngle += deltaAngle;
            }

            // Skip final segment if last point is too close to planet
            if (!IsAlwaysDrawLastLine)
            {
                // If the last point lies in front of or over the body's disc, the closing segment
                // would cross the body, so it is dropped.
                var lastWorldZ = Vector3.TransformCoordinate(prevWorldPoint, worldTranslationMatrix).Z;
                if ((Owner.RenderedPosition.ScreenPoint - prev.ScreenPoint).Length() < Owner.RenderedRadius && lastWorldZ > ownerMinZ && lastWorldZ < ownerMaxZ)
                {
                    return;
                }
            }

            var pt = camera.ProjectWithZ(mesh.Vertices[i3], transformationMatrix);

            if (prev != pt)
            {
                // IMPORTANT: We want the brush from the PREVIOUS segment,
                // because we are at the end of the loop and the brush index is already advanced.
                
                brush = (brushIndex == 0) ? brushes[0] : brushes[brushIndex - 1];

                float currentLineWidth = GetLineWidth(initialAngle + 0.5, 0, isHighlight);

                if (currentLineWidth < lineWidth)
                {
                    brush.Opacity = CalculateOrbitlineOpacity(camera, mesh.Vertices[i3].Z, isHighlight);

                    DrawLineToPlanet(prev, prevWorldPoint, t - deltaT, mesh, i0, i1, i2, i3, camera, transformationMatrix, brush, lineWidth, pt, currentAngle - deltaAngle, initialAngle + 0.5);
                }
                else if (currentLineWidth > 0)
                {
                    if (IsOnScreen(prev) || IsOnScreen(pt))
                    {
                        brush.Opacity = CalculateOrbitlineOpacity(camera, mesh.Vertices[i3].Z, isHighlight);

                        // Transform the end point once to get a true world-space Z (not screen-space)
                        var prevWorldTransformed = Vector3.TransformCoordinate(mesh.Vertices[i3], worldTranslationMatrix);
                        var prevWorldZ = prevWorldTransformed.Z;

                        if (!IsAlwaysDrawLastLine)
                        {
                            // Semantic Hiding for the final terminal segment
                            if ((Owner.RenderedPosition.ScreenPoint - pt.ScreenPoint).Length() < Owner.RenderedRadius
                            && prevWorldZ > ownerMinZ
                            && prevWorldZ < ownerMaxZ)
                            {
                                DrawLineToPlanet(prev, pt, prevWorldPoint, brush, currentLineWidth);
                                return;
                            }
                        }

                        renderTarget.DrawLine(prev.ScreenPoint, pt.ScreenPoint, brush, currentLineWidth);
                    }
                }
            }
        }

        private void DrawLineToPlanet((Vector2 ScreenPoint, float Z) prev,
                                      Vector3 prevWorldPoint,
                                      float startT,
                                      Mesh mesh,
                                      int i0,
                                      int i1,
                                      int i2,
                                      int i3,
                                      Camera camera,
                                      Matrix transformationMatrix,
                                      Brush brush,
                                      float width,
                                      (Vector2 ScreenPoint, float Z) pt,
                                      double currentAngle,
                                      double endAngle)
        {
            // Angle from the segment start forward to the body's position, wrapped into 0..2.
            double angle;

            if (ownerTheta > currentAngle)
            {
                angle = (2.0 + ownerTheta - currentAngle) % 2.0;
            }
            else
            {
                angle = (2.0 - currentAngle + ownerTheta) % 2.0;
            }

            // More than a quarter away means the body is not in this quarter, so nothing is
            // traced.
            if (angle > 0.5)
            {
                return;
            }

            var angleLength = Math.Abs(endAngle - currentAngle);

            // Adaptive trace: use the actual segment length of the quad
            float realSegmentLength = (pt.ScreenPoint - prev.ScreenPoint).Length();
            
            float remainingT = 1.0f - startT;
            // Maps the angle to the body onto the curve parameter, stopping at the end of the
            // quarter if the body lies beyond it.
            float targetT = angle > angleLength ? 1.0f : startT + (float)(angle / angleLength) * remainingT;

            // Step size chosen for about one sub-segment per 5 pixels of the given segment, with a
            // floor so the loop always moves forward.
            float stepFitToPixels = (float)Math.Max(0.0001f, (targetT - startT) / (realSegmentLength / 5f));

            var renderTarget = graphicsProvider.RenderTarget;
            var lastPoint = pt;

            for (var t = startT + stepFitToPixels; t < targetT - stepFitToPixels; t += stepFitToPixels)
            {
                // Cubic interpolation
                float invT = 1 - t;
                float invTsq = invT * invT;
                float tsq = t * t;
                float w0 = invTsq * invT;
                float w1 = 3 * t * invTsq;
                float w2 = 3 * tsq * invT;
                float w3 = t * tsq;

                var worldPoint = mesh.Vertices[i0] * w0 +
                                    mesh.Vertices[i1] * w1 +
                                    mesh.Vertices[i2] * w2 +
                                    mesh.Vertices[i3] * w3;

                pt = camera.ProjectWithZ(worldPoint, transformationMatrix);

                // Semantic Hiding:
                // Only hide if:
                // 1. We are close to the owner planet (inside its radius)
                // 2. AND the point is on the far side (Z is behind the planet)
                if ((Owner.RenderedPosition.ScreenPoint - pt.ScreenPoint).Length() < Owner.RenderedRadius
                    && prevWorldPoint.Z > ownerMinZ && prevWorldPoint.Z < ownerMaxZ)
                {
                    DrawLineToPlanet(prev, pt, prevWorldPoint, brush, width);
                }
                else if (IsOnScreen(prev) || IsOnScreen(pt))
                {
                    renderTarget.DrawLine(prev.ScreenPoint, pt.ScreenPoint, brush, width);
                }

                prev = pt;
                prevWorldPoint = worldPoint;
            }

            // If the body lies inside this quarter, the final piece is clipped at its disc;
            // otherwise the trace runs to the supplied end point.
            if (ownerTheta < endAngle)
            {
                if (IsOnScreen(prev) || IsOnScreen(pt))
                {
                    DrawLineToPlanet(prev, lastPoint, prevWorldPoint, brush, width);
                    return;
                }
            }
            else if (IsOnScreen(prev) || IsOnScreen(lastPoint))
            {
                renderTarget.DrawLine(prev.ScreenPoint, lastPoint.ScreenPoint, brush, width);
            }
        }

        /// <summary>
        /// Draws from 'from' toward the body's disc, stopping at its edge. Nothing is drawn if
        /// 'from' is already inside the disc.
        /// </summary>
        private void DrawLineToPlanet((Vector2 ScreenPoint, float Z) from, (Vector2 ScreenPoint, float Z) to, Vector3 a, Brush brush, float width)
        {
            var ownerPosition = Owner.RenderedPosition.ScreenPoint;

            if ((from.ScreenPoint - ownerPosition).Length() < Owner.RenderedRadius)
            {
                return;
            }

            if (Owner.RenderedRadius == 0)
            {
                // A zero radius has no disc to stop at, so the line runs to the body's centre.
                graphicsProvider.RenderTarget.DrawLine(from.ScreenPoint, ownerPosition, brush, width);
                return;
            }

            if (LineIntersectsPlanet(from, to, out float t))
            {
                var deltaXt = (to.ScreenPoint.X - from.ScreenPoint.X) * t + from.ScreenPoint.X;
                var deltaYt = (to.ScreenPoint.Y - from.ScreenPoint.Y) * t + from.ScreenPoint.Y;
                // Still intersecting, so just draw to the intersection point
                graphicsProvider.RenderTarget.DrawLine(from.ScreenPoint, new Vector2(deltaXt, deltaYt), brush, width);
                return;
            }

            // Calculate nearest point on the circles circumference
            var dir = from.ScreenPoint - ownerPosition;
            // Y is negated for Atan2 and negated back below, so the end point is the point on the
            // circle closest to 'from'.
            var dirAngle = Math.Atan2(-dir.Y, dir.X);
            var deltaX = ownerPosition.X + Owner.RenderedRadius * (float)Math.Cos(dirAngle);
            var deltaY = ownerPosition.Y - Owner.RenderedRadius * (float)Math.Sin(dirAngle);

            graphicsProvider.RenderTarget.DrawLine(from.ScreenPoint, new Vector2(deltaX, deltaY), brush, width);
        }

        /// <summary>
        /// Computes the Orbit line opacity using a linear falloff over the camera's Z distance
        /// to the point on the line.
        /// </summary>
        /// <param name="camera">Current camera, used for distance.</param>
        /// <param name="worldZ">Z of the point on the Orbit line.</param>
        /// <param name="isHighlight">Whether the owner body is highlighted.</param>
        /// <returns>
        /// The opacity to be used for the brush.
        /// </returns>
        private float CalculateOrbitlineOpacity(Camera camera, float worldZ, bool isHighlight)
        {
            float maxOpacity = IsHighlightable && isHighlight ? 1.0f : Opacity;

            float diff = camera.Position.Z - worldZ;

            // Fade distance grows once the camera is above Z 20. Example: camera Z 30 gives 50.
            float maxDistance = 40 + Math.Max(0, camera.Position.Z - 20);

            if (diff < 1)
            {
                return maxOpacity * 1.0f;
            }
            else if (diff <= maxDistance)
            {
                // Linear fade from full opacity at a distance of 1 down to 10% at maxDistance.
                return maxOpacity * EasingFunctions.LinearTween(diff, 1, -0.9f, maxDistance);
            }

            return maxOpacity * 0.1f;
        }

        private bool IsOnScreen((Vector2 ScreenPoint, float Z) pt)
        {
            return pt.ScreenPoint.X >= 0 && pt.ScreenPoint.Y >= 0 && pt.Z < 1 && pt.ScreenPoint.X < graphicsProvider.Width && pt.ScreenPoint.Y < graphicsProvider.Height;
        }

        protected virtual float GetLineWidth(double angle, double angleDelta, bool isHighlight)
        {
            double deltaAngle;

            if (ownerTheta > angle)
            {
                // Wraps the difference into 0..2 so the body's angle is always measured ahead of
                // the given angle.
                deltaAngle = (2.0 + ownerTheta - angle) % 2.0;
            }
            else
            {
                deltaAngle = (2.0 - angle + ownerTheta) % 2.0;
            }

            // Within one step of the body the width is 0, which the caller reads as where the tail
            // starts.
            if (deltaAngle <= angleDelta)
            {
                return 0;
            }

            float lineLength = isHighlight ? 2f : lengthOfTail; // length of the line going horizontal (longest segment)

            float f1 = (float)deltaAngle;

            if (f1 <= lineLength)
            {
                // Width falls linearly from maxLineWidth at the body to 0 at lineLength behind it.
                return EasingFunctions.LinearTween(f1, maxLineWidth, -maxLineWidth, lineLength);
            }

            return 0;
        }

        /// <summary>
        /// Determines if a line segment intersects a circle (planet)
        /// </summary>
        /// <param name="from">Point on screen of Start of line</param>
        /// <param name="to">Point on screen of end of line</param>
        /// <param name="t">Step along the line from the above to points used to determine where the Bezier intersects the circle</param>
        /// <returns></returns>
        private bool LineIntersectsPlanet((Vector2 ScreenPoint, float Z) from, (Vector2 ScreenPoint, float Z) to, out float t)
        {
            Vector2 fromPoint = from.ScreenPoint;
            Vector2 toPoint = to.ScreenPoint;

            Vector2 ownerPosition = Owner.RenderedPosition.ScreenPoint;
            float ownerRadius = Owner.RenderedRadius;

            var d = toPoint - fromPoint;
            var f = fromPoint - ownerPosition;

            // Solves |from + t·d - centre| = r for t; a root in 0..1 lies on the segment, and the
            // smaller root, the entry point, is tried first.
            float a = Vector2.Dot(d, d);
            float b = 2 * Vector2.Dot(f, d);
            float c = Vector2.Dot(f, f) - ownerRadius * ownerRadius;

            float discriminant = b * b - 4 * a * c;

            if (discriminant < 0)
            {
                t = 0;
                return false;
            }

            discriminant = (float)Math.Sqrt(discriminant);

            var t1 = (-b - discriminant) / (2 * a);
            var t2 = (-b + discriminant) / (2 * a);

            if (t1 >= 0 && t1 <= 1)
            {
                t = t1;
                return true;
            }

            if (t2 >= 0 && t2 <= 1)
            {
                t = t2;
                return true;
            }

            t = -1;
            return false;
        }

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (brushes != null)
                    {
                        foreach (var b in brushes)
                        {
                            b?.Dispose();
                        }

                        brushes = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
