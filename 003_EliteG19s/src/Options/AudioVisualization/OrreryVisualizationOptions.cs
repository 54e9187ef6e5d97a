/*
 * Holds orrery visualization settings as plain properties with defaults. Orbit line color, orbit
 * line length and ring density are free strings that nothing here checks, so any spelling passes
 * through unchanged.
 */
namespace EliteG19s.Options.AudioVisualization
{
    public class OrreryVisualizationOptions
    {
        public string DefaultSystemName { get; set; } = "None";
        public bool ShowBackground { get; set; } = true;
        public string OrbitLineColor { get; set; } = "Yellow";
        public string OrbitLineLength { get; set; } = "Medium";
        public string RingDensity { get; set; } = "Dense";
        public bool ShowBars { get; set; } = true;
        public bool RingsRippleEffect { get; set; } = true;
        public bool PlanetSizeEffect { get; set; } = true;
    }
}
