/*
 * Holds the framing preset setting for an orrery plugin, defaulting to Optimal.
 */
namespace EliteG19s.Screens.AudioVisualizations
{
    public class OrreryPluginOptions
    {
        public EliteG19s.Orreries.OrreryFramingPreset FramingPreset { get; set; } = EliteG19s.Orreries.OrreryFramingPreset.Optimal;
    }
}
