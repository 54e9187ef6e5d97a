/*
 * Draws a dotted line for one flight leg between two world points, showing only the middle half of
 * its projected length, from 25% to 75%. It draws either through a Display, with a fixed
 * light-blue brush at 0.55 opacity, or through a graphics provider with a caller's colour and
 * opacity. Nothing is drawn until SetEndpoints is called. Position gives the midpoint so the leg
 * can be ordered with other draw objects, and Body comes from the Parent draw body.
 */
using System;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries {
    internal sealed class OrreryFlightLeg : IOrreryDrawObject, IDisposable {
        private const float ShortenedSegmentStart = 0.25f;
        private const float ShortenedSegmentEnd = 0.75f;
        private const float Opacity = 0.55f;

        private readonly Display display;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        /// <summary>
        /// The brush and dotted stroke style are made once in the constructor and disposed with the
        /// leg.
        /// </summary>
        private readonly SolidColorBrush brush;
        private readonly StrokeStyle strokeStyle;
        private Vector3 start;
        private Vector3 end;
        private bool hasEndpoints;
        private bool disposed;

        internal OrreryFlightLeg(Display display) {
            this.display = display ?? throw new ArgumentNullException(nameof(display));
            graphicsProvider = null;
            brush = display.CreateBrush(EliteColors.LightBlue, Opacity);
            strokeStyle = new StrokeStyle(
                display.RenderTarget.Factory,
                new StrokeStyleProperties {
                    DashStyle = DashStyle.Dot
                }
            );
        }

        internal OrreryFlightLeg(
            IOrreryGraphicsProvider graphicsProvider,
            Vector4 color,
            float opacity
        ) {
            this.graphicsProvider = graphicsProvider ?? throw new ArgumentNullException(nameof(graphicsProvider));
            display = null;
            SharpDX.Direct2D1.RenderTarget renderTarget = graphicsProvider.RenderTarget
                ?? throw new ArgumentException("The graphics provider must expose a render target.", nameof(graphicsProvider));
            // Opacity must be finite and within 0 to 1 inclusive.
            if (!float.IsFinite(opacity) || opacity < 0.0f || opacity > 1.0f) {
                throw new ArgumentOutOfRangeException(nameof(opacity));
            }
            brush = graphicsProvider.CreateSolidColorBrush(color.ToSharpDXColor());
            if (brush != null) {
                brush.Opacity = opacity;
            }
            strokeStyle = new StrokeStyle(
                renderTarget.Factory,
                new StrokeStyleProperties {
                    DashStyle = DashStyle.Dot
                }
            );
        }

        internal OrreryDrawBody Parent { get; set; }

        public OrreryBody Body {
            get { return Parent?.Body; }
        }

        public Vector3 Position {
            // Without endpoints this falls back to start rather than a midpoint.
            get { return hasEndpoints ? CalculateOrderingPosition(start, end) : start; }
        }

        internal static Vector3 CalculateOrderingPosition(Vector3 start, Vector3 end) {
            return (start + end) * 0.5f;
        }

        internal void SetEndpoints(Vector3 start, Vector3 end) {
            // Non-finite endpoints are rejected here, so the points Draw projects are finite.
            if (!FiniteValueHelper.IsFinite(start)) {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            if (!FiniteValueHelper.IsFinite(end)) {
                throw new ArgumentOutOfRangeException(nameof(end));
            }
            this.start = start;
            this.end = end;
            hasEndpoints = true;
        }

        public void Initialize() { }

        public void Update(long ticks) { }

        public void Draw(Camera camera, long ticks) {
            RenderTarget renderTarget = graphicsProvider?.RenderTarget ?? display?.RenderTarget;
            if (disposed || !hasEndpoints || camera == null || brush == null
                || brush.IsDisposed || strokeStyle == null || strokeStyle.IsDisposed
                || renderTarget == null) {
                return;
            }
            ValueTuple<Vector2, float> startProjection = camera.RenderWithZ(start);
            ValueTuple<Vector2, float> endProjection = camera.RenderWithZ(end);
            ValueTuple<Vector2, Vector2> visibleSegment = GetShortenedProjectedSegment(
                startProjection.Item1,
                endProjection.Item1
            );

            // Depth is interpolated linearly at the 25% and 75% points. The leg is skipped when
            // both of them lie at or before depth 0, or both at or beyond depth 1. With end depths
            // 0.2 and 1.4, the shortened piece spans 0.5 to 1.1 and is still drawn.
            float projectedLength = endProjection.Item2 - startProjection.Item2;
            float shortenedStartZ = startProjection.Item2 + projectedLength * ShortenedSegmentStart;
            float shortenedEndZ = startProjection.Item2 + projectedLength * ShortenedSegmentEnd;
            if (shortenedStartZ <= 0.0f && shortenedEndZ <= 0.0f
                || shortenedStartZ >= 1.0f && shortenedEndZ >= 1.0f) {
                return;
            }

            Vector2 projectedSpan = visibleSegment.Item2 - visibleSegment.Item1;
            // A shortened span under 2 pixels, or one with non-finite coordinates, is not drawn.
            if (!float.IsFinite(projectedSpan.X)
                || !float.IsFinite(projectedSpan.Y)
                || projectedSpan.Length() < 2.0f) {
                return;
            }

            var viewportSize = GetViewportSize(graphicsProvider, display);
            float viewportWidth = viewportSize.Item1;
            float viewportHeight = viewportSize.Item2;
            float margin = 3.0f;
            // Only segments with both ends more than 3 pixels beyond the same edge are culled; a
            // segment crossing the viewport is still drawn.
            if (visibleSegment.Item1.X < -margin && visibleSegment.Item2.X < -margin
                || visibleSegment.Item1.X > viewportWidth + margin
                    && visibleSegment.Item2.X > viewportWidth + margin
                || visibleSegment.Item1.Y < -margin && visibleSegment.Item2.Y < -margin
                || visibleSegment.Item1.Y > viewportHeight + margin
                    && visibleSegment.Item2.Y > viewportHeight + margin) {
                return;
            }

            // Width is one unit per 240 pixels of height, at least 1, so a 480-pixel view draws
            // 2-pixel dots.
            renderTarget.DrawLine(
                visibleSegment.Item1,
                visibleSegment.Item2,
                brush,
                Math.Max(1.0f, viewportHeight / 240.0f),
                strokeStyle
            );
        }

        internal static ValueTuple<float, float> GetViewportSize(
            IOrreryGraphicsProvider graphicsProvider,
            Display display
        ) {
            // Provider size wins; without a provider, a display is required.
            if (graphicsProvider != null) {
                return ValueTuple.Create((float)graphicsProvider.Width, (float)graphicsProvider.Height);
            }
            if (display == null) {
                throw new ArgumentNullException(nameof(display));
            }
            return ValueTuple.Create((float)display.Width, (float)display.Height);
        }

        internal static ValueTuple<Vector2, Vector2> GetShortenedProjectedSegment(Vector2 start, Vector2 end) {
            // For start (0, 0) and end (100, 40), this gives (25, 10) to (75, 30).
            Vector2 delta = end - start;
            return ValueTuple.Create(
                start + delta * ShortenedSegmentStart,
                start + delta * ShortenedSegmentEnd
            );
        }

        public void Dispose() {
            // Repeat calls do nothing. Afterwards Draw returns immediately and the leg is detached
            // from its parent.
            if (disposed) {
                return;
            }
            brush?.Dispose();
            strokeStyle.Dispose();
            Parent = null;
            hasEndpoints = false;
            disposed = true;
        }
    }
}
