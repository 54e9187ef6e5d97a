using EDDBInfo.Models.Edsm;
using EliteG19s.Orreries;
using SharpDX.Direct2D1;
using Xunit;
using Body = EDDBInfo.Models.Spansh.Body;
using Color = SharpDX.Color;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;

namespace EliteG19s.Media.Tests;

// The orrery render session frames a star, two planets and a moon inside the display.
public class OrreryFramingTests
{
    private const double LightSecondsPerAu = 499.004;
    private static readonly DateTime Now = new(3310, 5, 17, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void EveryBodyOfTheSystemIsDrawnInsideTheDisplay()
    {
        var graphics = new LcdGraphics(320, 240);
        using var session = new OrreryRenderSession(System(), graphics, new FixedClock(Now), 8f, null, false, 1f, OrreryFramingPreset.Default);
        session.ReconcileBodyRadiusScale(OrreryFramingPreset.FullSystem, refitCamera: true);
        session.SetFraming(OrreryFramingMode.FullSystem, null, null, null, OrreryFramingPreset.Default);
        session.Render(Now.Ticks, advanceSimulation: true);

        var bodies = OrreryDrawTraversal.FlattenParentBeforeChild(session.Root);
        Assert.Equal(new[] { "Tau", "Tau 1", "Tau 1 a", "Tau 2" }, bodies.Select(b => b.Body.Name).OrderBy(n => n));
        foreach (var body in bodies)
        {
            var (centre, nearDepth, farDepth) = body.RenderedPosition;
            Assert.True(body.RenderedRadius > 0f, body.Body.Name);
            Assert.InRange(centre.X - body.RenderedRadius, 0f, graphics.Width);
            Assert.InRange(centre.X + body.RenderedRadius, 0f, graphics.Width);
            Assert.InRange(centre.Y - body.RenderedRadius, 0f, graphics.Height);
            Assert.InRange(centre.Y + body.RenderedRadius, 0f, graphics.Height);
            Assert.InRange(nearDepth, 0f, 1f);
            Assert.InRange(farDepth, 0f, 1f);
        }
        // Framed, not lost in the distance: the system spreads over a good part of the display.
        float spanX = bodies.Max(b => b.RenderedPosition.ScreenPoint.X) - bodies.Min(b => b.RenderedPosition.ScreenPoint.X);
        float spanY = bodies.Max(b => b.RenderedPosition.ScreenPoint.Y) - bodies.Min(b => b.RenderedPosition.ScreenPoint.Y);
        Assert.True(spanX > graphics.Width / 3f || spanY > graphics.Height / 3f, $"spread {spanX} x {spanY}");
    }

    [Fact]
    public void TheFullSystemPresetKeepsWholeOrbitsInsideTheDisplay()
    {
        var graphics = new LcdGraphics(320, 240);
        using var session = new OrreryRenderSession(System(eccentricOuterOrbit: true), graphics, new FixedClock(Now), 8f, null, false, 1f, OrreryFramingPreset.FullSystem);
        session.SetFraming(OrreryFramingMode.FullSystem, null, null, null, OrreryFramingPreset.FullSystem);

        foreach (var body in OrreryDrawTraversal.FlattenParentBeforeChild(session.Root).Where(b => b.Parent != null))
        {
            double period = body.CelestialBody.OrbitalPeriod;
            for (int step = 0; step < 36; step++)
            {
                var point = session.Camera.Render(body.CalculatePositionAt(Now.AddDays(period * step / 36)));
                Assert.InRange(point.X, 0f, graphics.Width);
                Assert.InRange(point.Y, 0f, graphics.Height);
            }
        }
    }

    private static OrrerySystem System(bool eccentricOuterOrbit = false) => new(new StarSystem
    {
        Id64 = 42, Name = "Tau",
        Bodies =
        [
            new Body { BodyId = 0, Name = "Tau", Type = "Star", SubType = "G (White-Yellow) Star", MainStar = true, SolarMasses = 1, SolarRadius = 1 },
            Orbiting(1, "Tau 1", 1, 365.25),
            eccentricOuterOrbit ? Orbiting(2, "Tau 2", 5, 4000, meanAnomaly: 200, eccentricity: 0.6, inclination: 40, periapsis: 70)
                : Orbiting(2, "Tau 2", 5, 4000, meanAnomaly: 200),
            Orbiting(3, "Tau 1 a", 0.00257, 27.3, aroundPlanet: 1),
        ],
    });

    private static Body Orbiting(int bodyId, string name, double semiMajorAxisAu, double periodDays, int? aroundPlanet = null, double meanAnomaly = 0,
        double eccentricity = 0, double inclination = 0, double periapsis = 0) => new()
    {
        BodyId = bodyId, Name = name, Type = "Planet", SubType = "Rocky body", EarthMasses = 1, Radius = 3000,
        DistanceToArrival = semiMajorAxisAu * LightSecondsPerAu, SemiMajorAxis = semiMajorAxisAu, OrbitalPeriod = periodDays,
        MeanAnomaly = meanAnomaly, OrbitalEccentricity = eccentricity, OrbitalInclination = inclination, ArgOfPeriapsis = periapsis, UpdateTime = Now.AddDays(-100),
        Parents = aroundPlanet is int planet ? [new Parent { Planet = planet }, new Parent { Star = 0 }] : [new Parent { Star = 0 }],
    };

    private sealed class FixedClock(DateTime utcNow) : IOrreryClock
    {
        public DateTime UtcNow { get; } = utcNow;
    }

    /// <summary>The graphics of a colour keyboard LCD: an offscreen render target of its size, with no display behind it.</summary>
    private sealed class LcdGraphics : IOrreryGraphicsProvider
    {
        public LcdGraphics(int width, int height)
        {
            Width = width;
            Height = height;
            var pixels = new SharpDX.WIC.Bitmap(new SharpDX.WIC.ImagingFactory(), width, height, SharpDX.WIC.PixelFormat.Format32bppPBGRA, SharpDX.WIC.BitmapCreateCacheOption.CacheOnLoad);
            RenderTarget = new WicRenderTarget(new Factory(), pixels, new RenderTargetProperties());
        }

        public float MaxAlpha => 0.9f;
        public int Width { get; }
        public int Height { get; }
        public Display Display => null;
        public RenderTarget RenderTarget { get; }
        public bool IsDisplayAvailable => true;
        public SharpDX.Vector4 OrbitLineColor => new(0.5f, 0.5f, 0.5f, 1f);
        public float OrbitLineLength => 1f;
        public float RingStepSize => 1f;
        public SolidColorBrush CreateSolidColorBrush(Color baseColor, int brightnessDelta) => CreateSolidColorBrush(baseColor);
        public SolidColorBrush CreateSolidColorBrush(Color color) => new(RenderTarget, color);
        public RadialGradientBrushWithStops CreateRadialGradientBrush(Color baseColor, int brightnessDelta)
        {
            var stops = new GradientStopCollection(RenderTarget, [new GradientStop { Position = 0f, Color = baseColor }, new GradientStop { Position = 1f, Color = baseColor }]);
            return new RadialGradientBrushWithStops(new RadialGradientBrush(RenderTarget, new RadialGradientBrushProperties(), stops), stops);
        }
        public Color GetColor(Color baseColor, int brightnessDelta) => baseColor;
        public SharpDX.Direct2D1.Bitmap ConvertBitmap(System.Drawing.Bitmap bitmap) => null;
    }
}
