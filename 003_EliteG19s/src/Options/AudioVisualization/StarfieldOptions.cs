/*
 * Holds the starfield's star count, which defaults to 500.
 */
namespace EliteG19s.Options.AudioVisualization
{
    public class StarfieldOptions
    {
        public int StarCount { get; set; } = 500;
    }
}
