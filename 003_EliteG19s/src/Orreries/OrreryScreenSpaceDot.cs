using System;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Orreries
{
    /// <summary>A route marker drawn as a dot of fixed pixel size, whatever the camera distance.</summary>
    public class OrreryScreenSpaceDot : IOrreryMarkerVisual
    {
        internal const float ScreenRadius = 2.5f;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        private readonly float opacity;
        private SolidColorBrush brush;
        private bool hasPosition;
        private bool disposed;

        internal OrreryScreenSpaceDot(IOrreryGraphicsProvider graphicsProvider, Vector4 color, float opacity)
        {
            this.graphicsProvider = graphicsProvider ?? throw new ArgumentNullException(nameof(graphicsProvider));
            Color = color;
            this.opacity = Math.Max(0f, Math.Min(1f, opacity));
            brush = graphicsProvider.RenderTarget == null || graphicsProvider.RenderTarget.IsDisposed ? null : graphicsProvider.CreateSolidColorBrush(color.ToSharpDXColor());
        }

        public OrreryDrawBody Parent { get; set; }
        public OrreryBody Body => Parent?.Body;
        public Vector3 Position { get; private set; }
        public Vector4 Color { get; }
        public bool IsHighlighted { get; set; }

        public void SetPosition(Vector3 position)
        {
            if (!EliteG19s.Utilities.FiniteValueHelper.IsFinite(position)) throw new ArgumentOutOfRangeException(nameof(position));
            Position = position;
            hasPosition = true;
        }

        public void Initialize() { }

        public void Update(long ticks) { }

        public void Draw(Camera camera, long ticks)
        {
            RenderTarget renderTarget = graphicsProvider.RenderTarget;
            if (disposed || !hasPosition || brush == null || camera == null || renderTarget == null) return;
            (Vector2 point, float depth) = camera.RenderWithZ(Position);
            if (depth < 0f || depth > 1f) return;
            brush.Opacity = opacity;
            renderTarget.FillEllipse(new Ellipse(point, ScreenRadius, ScreenRadius), brush);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            brush?.Dispose();
            brush = null;
            hasPosition = false;
            Parent = null;
            GC.SuppressFinalize(this);
        }
    }
}
