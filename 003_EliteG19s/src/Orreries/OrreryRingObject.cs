using System;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using Mesh = MeThreeD.Mesh;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// One quarter of a planetary ring or accretion-disk band: an arc of the given radius around its owner in the
    /// owner's orbital plane, drawn as a polyline of the given pixel width. Quadrant q spans q*90..(q+1)*90 degrees,
    /// like the orbit quarters, so the renderer can sort front and back quarters around the body.
    /// </summary>
    public class OrreryRingObject : IOrreryDrawObject
    {
        private const int ArcPoints = 9;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        private readonly float width;
        private readonly (Vector2 ScreenPoint, float Z)[] projected = new (Vector2 ScreenPoint, float Z)[ArcPoints];
        private SolidColorBrush brush;
        private Vector4 brushColor;
        private bool disposed;

        public OrreryRingObject(OrreryDrawBody owner, float radius, float width, string ringType, float weight,
            OrbitQuadrant quadrant, IOrreryGraphicsProvider graphicsProvider)
        {
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.graphicsProvider = graphicsProvider;
            this.width = width;
            RingType = ringType;
            Weight = weight;
            Quadrant = quadrant;
            Color = DefaultColor(ringType);
            Opacity = weight;
            Mesh = new Mesh(ArcPoints);
            double start = (int)quadrant * Math.PI / 2d;
            for (int i = 0; i < ArcPoints; i++)
            {
                double angle = start + Math.PI / 2d * i / (ArcPoints - 1);
                Mesh.Vertices[i] = new Vector3(radius * (float)Math.Cos(angle), 0f, radius * (float)Math.Sin(angle));
            }
            Update(0);
        }

        public OrreryDrawBody Owner { get; }
        public OrreryBody Body => Owner.Body;
        public Mesh Mesh { get; }
        public OrbitQuadrant Quadrant { get; }
        public string RingType { get; }
        public float Weight { get; }
        /// <summary>Colour with 0-255 channels, like EliteColors.</summary>
        public Vector4 Color { get; set; }
        public float Opacity { get; set; }
        /// <summary>World position of the arc's middle, used to sort the quarter against its owner.</summary>
        public Vector3 Position { get; private set; }

        public void Initialize() => EnsureBrush();

        public void Update(long ticks)
        {
            Mesh.Position = Owner.Mesh?.Position ?? Vector3.Zero;
            Mesh.Rotation = Owner.RotationMatrix;
            Position = Vector3.TransformCoordinate(Mesh.Vertices[ArcPoints / 2], Mesh.Rotation * Matrix.Translation(Mesh.Position));
        }

        public void Draw(Camera camera, long ticks)
        {
            RenderTarget renderTarget = graphicsProvider?.RenderTarget;
            if (disposed || camera == null || renderTarget == null || renderTarget.IsDisposed || Opacity <= 0f || !EnsureBrush()) return;
            Matrix transform = camera.CalculateTransformationMatrix(Mesh);
            bool visible = false;
            for (int i = 0; i < ArcPoints; i++)
            {
                projected[i] = camera.ProjectWithZ(Mesh.Vertices[i], transform);
                visible |= projected[i].Z >= 0f && projected[i].Z <= 1f;
            }
            if (!visible) return;
            brush.Opacity = Math.Max(0f, Math.Min(1f, Opacity)) * graphicsProvider.MaxAlpha;
            for (int i = 1; i < ArcPoints; i++)
                renderTarget.DrawLine(projected[i - 1].ScreenPoint, projected[i].ScreenPoint, brush, width);
        }

        private bool EnsureBrush()
        {
            if (brush != null && brushColor == Color) return true;
            if (graphicsProvider?.RenderTarget == null || graphicsProvider.RenderTarget.IsDisposed) return false;
            brush?.Dispose();
            brush = graphicsProvider.CreateSolidColorBrush(Color.ToSharpDXColor());
            brushColor = Color;
            return true;
        }

        private static Vector4 DefaultColor(string ringType) => ringType?.ToLowerInvariant() switch
        {
            string t when t.Contains("icy") => new Vector4(190, 215, 235, 255),
            string t when t.Contains("metal rich") => new Vector4(150, 140, 135, 255),
            string t when t.Contains("metal") => new Vector4(200, 170, 120, 255),
            _ => new Vector4(175, 145, 110, 255)
        };

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            brush?.Dispose();
            brush = null;
            GC.SuppressFinalize(this);
        }
    }
}
