/*
 * Holds orrery settings with defaults; color, orbit line length and ring density are free strings
 * that nothing here checks.
 */
namespace EliteG19s.Options
{
    public class OrreryOptions
    {
        public string OrbitLineColor { get; set; } = "Yellow";
        public string OrbitLineLength { get; set; } = "Medium";
        public string RingDensity { get; set; } = "Dense";
        public bool ShowBackground { get; set; } = true;
        public bool ShowFlightVisualization { get; set; } = true;
    }
}
