/*
 * Locks the phosphor scope into Lissajous (X-Y) mode, hides its mode-switch buttons and gives it
 * its own plugin name.
 */
namespace EliteG19s.Screens.AudioVisualizations
{
    public class PhosphorLissajousPlugin : PhosphorScopePlugin
    {
        public string PluginName => "PHOSPHOR LISSAJOUS";

        public PhosphorLissajousPlugin(AudioVisualizationScreen screen)
            : base(screen, ScopeMode.Lissajous, showModeButton: false)
        {
        }

    }
}
