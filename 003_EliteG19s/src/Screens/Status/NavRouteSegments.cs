using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Pre-built text segments for the nav-route ticker.
    /// Each segment is an (already laid-out) DisplayText and its associated brush.
    /// The layout is unbounded for width so the full text is available; the ticker
    /// renderer will apply a sliding window using the returned TotalWidth.
    /// </summary>
    public sealed class NavRouteSegments
    {
        /// <summary>
        /// Parallel lists: index i in every list describes the same segment, so they must always be
        /// appended together.
        /// </summary>
        public List<DisplayText> Segments { get; } = new List<DisplayText>();
        public List<Brush> Brushes { get; } = new List<Brush>();
        public List<bool> IsArrow { get; } = new List<bool>();
        public List<float> PadLeft { get; } = new List<float>();
        public List<float> PadRight { get; } = new List<float>();
        public List<float> YOffset { get; } = new List<float>();
        /// <summary>
        /// Sum of PadLeft + text width + PadRight over all segments; the ticker scrolls across this
        /// width.
        /// </summary>
        public float TotalWidth { get; set; }
    }
}
