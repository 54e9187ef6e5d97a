/*
 * Locks the phosphor scope into its two-trace waveform mode, hides its mode-switch buttons and
 * gives it its own plugin name.
 */
namespace EliteG19s.Screens.AudioVisualizations
{
    public class PhosphorWaveformPlugin : PhosphorScopePlugin
    {
        public string PluginName => "PHOSPHOR WAVEFORM";

        public PhosphorWaveformPlugin(AudioVisualizationScreen screen)
            : base(screen, ScopeMode.Waveform, showModeButton: false)
        {
        }
    }
}
