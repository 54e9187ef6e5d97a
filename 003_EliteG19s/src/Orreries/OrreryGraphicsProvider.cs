/*
 * Gives orrery drawing code a display and its Direct2D render target, together with the frame
 * size, brush creation, lightness-adjusted colors, line drawing and bitmap conversion. The size
 * comes from the explicit width and height when given, otherwise from the display, rounded up to a
 * whole pixel count of at least 1. Brushes are created on RenderTarget and returned to the caller,
 * who then owns them. Radial gradient brushes are retried up to five times, and partly built
 * objects are released after each failure. The last failure is logged and rethrown.
 */
using System;
using EliteG19s;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace EliteG19s.Orreries
{
    public class OrreryGraphicsProvider : IOrreryGraphicsProvider
    {
        private readonly int width;
        private readonly int height;

        public OrreryGraphicsProvider(EliteG19s.Display display) : this(display, null, null) { }

        /// <summary>
        /// Uses the display's own render target. display?.RenderTarget lets a null display reach
        /// the next constructor, which throws ArgumentNullException.
        /// </summary>
        internal OrreryGraphicsProvider(EliteG19s.Display display, float? width, float? height)
            : this(display, display?.RenderTarget, width, height) { }

        internal OrreryGraphicsProvider(EliteG19s.Display display, RenderTarget renderTarget, float? width, float? height)
        {
            if (display == null) { throw new ArgumentNullException(nameof(display)); }
            Display = display;
            RenderTarget = renderTarget;
            this.width = SanitizeDimension(width, display.Width);
            this.height = SanitizeDimension(height, display.Height);
        }

        public EliteG19s.Display Display { get; }
        public RenderTarget RenderTarget { get; }
        /// <summary>
        /// Calbelia displays allow higher opacity, 0.9 against 0.6 for others.
        /// </summary>
        public float MaxAlpha => Display is CalbeliaDisplay ? 0.9f : 0.6f;
        public int Width => width;
        public int Height => height;

        /// <summary>
        /// False when the display reports itself unavailable or the render target is missing or
        /// disposed. The drawing and brush methods use RenderTarget without checking this.
        /// </summary>
        public bool IsDisplayAvailable => Display.IsAvailable && RenderTarget != null && !RenderTarget.IsDisposed;
        public SharpDX.Vector4 OrbitLineColor { get; set; }
        public float OrbitLineLength { get; set; }
        public float RingStepSize { get; set; }

        public RadialGradientBrushWithStops CreateRadialGradientBrush (SharpDX.Color baseColor, int brightnessDelta)
        {
            // The brightened or darkened color sits at the centre of the gradient and the base
            // color at its edge.
            SharpDX.Color centerColor = GetColor(baseColor, brightnessDelta);
            return CreateGradientBrush(baseColor, centerColor);
        }

        public SolidColorBrush CreateSolidColorBrush (SharpDX.Color baseColor, int brightnessDelta)
        {
            SharpDX.Color color = GetColor(baseColor, brightnessDelta);
            return new SolidColorBrush(RenderTarget, (RawColor4) color);
        }

        public SolidColorBrush CreateSolidColorBrush (SharpDX.Color color)
        {
            return new SolidColorBrush(RenderTarget, (RawColor4) color);
        }

        public SharpDX.Color GetColor (SharpDX.Color baseColor, int brightnessDelta)
        {
            // The color goes through System.Drawing.Color into HSLColor so that only luminosity is
            // changed. A negative delta darkens it.
            System.Drawing.Color windowsColor = baseColor.ToWindowsColor();
            var hslColor = (HSLColor) windowsColor;
            var currentLum = hslColor.Luminosity;
            hslColor.Luminosity = currentLum + brightnessDelta;
            return ((System.Drawing.Color)hslColor).ToSharpDXColor();
        }

        private EliteG19s.RadialGradientBrushWithStops CreateGradientBrush(SharpDX.Color baseColor, SharpDX.Color focusColor)
        {
            for (int i = 0; i < 5; i++)
            {
                GradientStopCollection gradientStops = null;
                RadialGradientBrush radialGradientBrush = null;
                try
                {
                    // Stop 0 is the focus color and stop 1 is the base color with alpha 0, so the
                    // brush fades to transparent at its edge.
                    gradientStops = new GradientStopCollection(RenderTarget,
                        new[]
                        {
                            new GradientStop {Position = 0.0f, Color = (RawColor4) focusColor},
                            new GradientStop {Position = 1.0f, Color = (RawColor4) new SharpDX.Color(baseColor.R, baseColor.G, baseColor.B, (byte) 0)}
                        }
                    );

                    radialGradientBrush = new RadialGradientBrush(RenderTarget, new RadialGradientBrushProperties(), gradientStops);
                    // On success neither object is disposed here; the wrapper hands both the brush
                    // and its stop collection to the caller.
                    return new EliteG19s.RadialGradientBrushWithStops(radialGradientBrush, gradientStops);
                }
                catch (Exception ex)
                {
                    // Anything created before the failure is released before the next attempt, so
                    // a failed attempt keeps no Direct2D objects alive.
                    radialGradientBrush?.Dispose();
                    gradientStops?.Dispose();
                    // After the fifth failed attempt, the error is traced and the original
                    // exception is rethrown with its stack.
                    if (i == 4)
                    {
                        System.Diagnostics.Trace.TraceError($"DX Error creating a gradient brush: {ex.Message}");
                        System.Diagnostics.Trace.TraceInformation(ex.ToString());
                        throw;
                    }
                }
            }
            throw new Exception("Fatal error creating a gradient brush");
        }

        public void DrawLine(SharpDX.Vector2 from, SharpDX.Vector2 to, Brush brush, float width)
        {
            RenderTarget.DrawLine(from, to, brush, width);
        }

        public SharpDX.Direct2D1.Bitmap ConvertBitmap(System.Drawing.Bitmap bitmap)
        {
            return Display.DXManager.ConvertBitmap(bitmap, RenderTarget, null);
        }

        private static int SanitizeDimension(float? value, int fallback)
        {
            // A null size takes the display size. A NaN, infinite, zero or negative size also
            // takes the display size, or 1 if that is not positive. The value is then rounded up
            // and clamped to 1..int.MaxValue, so 159.2 becomes 160.
            float result = value ?? fallback;
            if (float.IsNaN(result) || float.IsInfinity(result) || result <= 0f) { result = fallback > 0 ? fallback : 1; }
            return (int)Math.Max(1d, Math.Min(int.MaxValue, Math.Ceiling(result)));
        }
    }
}
