/*
 * Holds a set of rectangles describing a header's regions. The struct is readonly and every
 * property is init-only, so values are fixed once built with an object initializer.
 */
using RectangleF = SharpDX.RectangleF;

namespace EliteG19s.Screens
{
    public readonly struct HeaderMetrics
    {
        public RectangleF Header { get; init; }

        public RectangleF Hamburger { get; init; }

        public RectangleF Volume { get; init; }

        public RectangleF VolumeCluster { get; init; }

        public RectangleF VolumeDecrease { get; init; }

        public RectangleF VolumeIncrease { get; init; }

        public RectangleF LeftEdge { get; init; }

        public RectangleF RightEdge { get; init; }
    }
}
