/*
 * Holds the full-screen cover art setting for showing bars, on by default.
 */
namespace EliteG19s.Options.AudioVisualization
{
    public class FullScreenCoverArtOptions
    {
        public bool ShowBars { get; set; } = true;
    }
}
