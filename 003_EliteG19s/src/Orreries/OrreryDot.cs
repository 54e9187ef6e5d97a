/*
 * Draws a point marker in the orrery as a filled Direct2D circle whose size follows perspective. A
 * tiny mesh with two vertices 0.02 apart on X is placed at the marker position. Draw has the
 * camera project it into screen points, then uses the projected vertex spacing for the radius and
 * the third point as the center. Each instance draws through either a Display or a graphics
 * provider, chosen by its constructor, and owns one solid brush that is swapped on highlight
 * changes and released on Dispose.
 */
using System;

namespace EliteG19s.Orreries {
	public class OrreryDot : IOrreryMarkerVisual {
		MeThreeD.Mesh mesh;
		EliteG19s.Display display; //The display to draw this dot on
		IOrreryGraphicsProvider graphicsProvider;
		SharpDX.Vector4 color;
		SharpDX.Direct2D1.Brush brush; //The brush used for the display
		SharpDX.Vector2[] points;
		bool disposedValue;
		bool hasPosition;
		bool isHighlighted;
		internal const float MinimumScreenRadius = 1.0f;

		public OrreryDot(EliteG19s.Display display) : this(display, EliteG19s.EliteColors.Red) { }
		public OrreryDot(EliteG19s.Display display, SharpDX.Vector4 color) {
			this.display = display ?? throw new ArgumentNullException(nameof(display));
			this.graphicsProvider = null;
			ValidateColor(color);
			this.color = color;
			this.mesh = CreateMesh();
			points = new SharpDX.Vector2[3]; //Screen points of the two mesh vertices and the center
			this.brush = display.CreateSolidColorBrush(this.color.ToSharpDXColor());
		}
		internal OrreryDot(IOrreryGraphicsProvider graphicsProvider, SharpDX.Vector4 color) {
			this.graphicsProvider = graphicsProvider ?? throw new ArgumentNullException(nameof(graphicsProvider));
			this.display = null;
			ValidateColor(color);
			this.color = color;
			this.mesh = CreateMesh();
			points = new SharpDX.Vector2[3];
			// With no live render target the brush stays null, and Draw skips drawing while it is
			// null.
			this.brush = graphicsProvider.RenderTarget == null || graphicsProvider.RenderTarget.IsDisposed ? null : graphicsProvider.CreateSolidColorBrush(this.color.ToSharpDXColor());
		}
		//Sets or gets the parent drawable object (if any)
		public OrreryDrawBody Parent { get; set; }
		public OrreryBody Body => Parent?.Body;
		public SharpDX.Vector3 Position => mesh.Position;
		public SharpDX.Vector4 Color => color;
		public bool HasPosition => hasPosition;
		public bool IsHighlighted {
			get => isHighlighted;
			set {
				// Returns before any brush work when the state is unchanged, so repeated sets
				// allocate nothing.
				if (isHighlighted == value) return;
				isHighlighted = value;
				var newColor = value ? EliteG19s.EliteColors.LightBlue : EliteG19s.EliteColors.Blue;
				if (color == newColor) return;
				var newBrush = graphicsProvider != null
					? graphicsProvider.CreateSolidColorBrush(newColor.ToSharpDXColor())
					: display.CreateSolidColorBrush(newColor.ToSharpDXColor());
				// The new brush is made before the old one is disposed, so the field never refers
				// to a released brush.
				var oldBrush = brush;
				color = newColor;
				brush = newBrush;
				oldBrush?.Dispose();
			}
		}

		public void Draw(MeThreeD.Camera camera, long ticks) {
			var renderTarget = graphicsProvider?.RenderTarget ?? display?.RenderTarget;
			// Drawing is skipped until SetPosition has run, while no brush exists, or after
			// Dispose has cleared these.
			if (!hasPosition || brush == null || renderTarget == null) return;
			int TransparencyPercent = 0;
			// With 0 percent the opacity is (100 - 0) / 100 = 1.0, fully opaque.
			this.brush.Opacity = (100 - TransparencyPercent) / 100f;
			camera.RenderMesh(mesh, points);
			// Half the projected spacing of the two vertices: x at 10 and 13 gives 1.5, while 10
			// and 10.5 gives 0.25, which is raised to the 1.0 minimum.
			var radius = ResolveScreenRadius((points[1].X - points[0].X) / 2f);
			renderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse() {
				Point = points[2],
				RadiusX = radius,
				RadiusY = radius,
			}, brush);
		}
		public void SetPosition(SharpDX.Vector3 pos) {
			if(!EliteG19s.Utilities.FiniteValueHelper.IsFinite(pos))
				throw new ArgumentOutOfRangeException(nameof(pos));
			mesh.Position = pos;
			hasPosition = true;
		}
		/// <summary>
		/// Non-finite input, such as NaN from a degenerate projection, falls back to the minimum.
		/// Negative values are taken by magnitude, so -3 gives 3.
		/// </summary>
		internal static float ResolveScreenRadius(float projectedDiameter) {
			if(!float.IsFinite(projectedDiameter))
				return MinimumScreenRadius;
			return MathF.Max(MinimumScreenRadius, MathF.Abs(projectedDiameter));
		}
		public void Initialize() {
		}
		public void Update(long ticks) {
		}
		protected virtual void Dispose(bool disposing) {
			if(!disposedValue) {
				if(disposing) {
					if(brush!=null) {
						brush.Dispose();
						brush = null;
					}
					// Clearing the position makes any later Draw call return without touching the
					// released brush.
					hasPosition = false;
					Parent = null;
				}
				disposedValue = true;
			}
		}
		public void Dispose() {
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		static MeThreeD.Mesh CreateMesh() {
			// The mesh holds three vertices, but only the first two are set here.
			var mesh = new MeThreeD.Mesh(3);
			mesh.Vertices[0] = new(-0.01f, 0, 0);
			mesh.Vertices[1] = new(0.01f, 0, 0);
			return mesh;
		}
		static void ValidateColor(SharpDX.Vector4 color) {
			if(!EliteG19s.Utilities.FiniteValueHelper.IsFinite(color))
				throw new ArgumentOutOfRangeException(nameof(color));
		}
	}
}
