/*
 * Groups the audio visualization settings: the visualization to start with, whether media controls
 * show, and one nested options object per visualization, each created with its own defaults.
 */
using EliteG19s.Options.AudioVisualization;

namespace EliteG19s.Options
{
    public class AudioVisualizationOptions
    {
        public string StartWith { get; set; } = "Cassette";
        public bool ShowMediaControls { get; set; } = true;
        public FullScreenCoverArtOptions FullScreenCoverArt { get; set; } = new FullScreenCoverArtOptions();
        public OrreryVisualizationOptions Orrery { get; set; } = new OrreryVisualizationOptions();
        public StarfieldOptions Starfield { get; set; } = new StarfieldOptions();
    }
}
