/*
 * Adds 2D race overlay settings to the shared base: a circle radius in pixels and a vertical
 * offset.
 */
namespace EliteG19s.Options
{
    public class RaceOverlay2DOptions : RaceOverlayOptionsBase
    {
        public float CircleRadiusPixels { get; set;  } = 200.0f;
        public int CircleOffsetY { get; set; } = -100;
        public bool OffsetCircleUpward { get; set; } = false;    
    }
}
