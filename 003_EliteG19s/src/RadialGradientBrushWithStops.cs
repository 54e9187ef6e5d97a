using SharpDX.Direct2D1;

namespace EliteG19s
{
    /// <summary>A radial gradient brush together with the stop collection it was made from; disposing frees both.</summary>
    public sealed class RadialGradientBrushWithStops : IDisposable
    {
        public RadialGradientBrushWithStops(RadialGradientBrush brush, GradientStopCollection stops)
        {
            Brush = brush;
            Stops = stops;
        }

        public RadialGradientBrush Brush { get; }
        public GradientStopCollection Stops { get; }

        public void Dispose()
        {
            Brush?.Dispose();
            Stops?.Dispose();
        }
    }
}
