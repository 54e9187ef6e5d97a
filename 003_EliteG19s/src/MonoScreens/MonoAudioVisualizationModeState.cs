/*
 * Tracks which audio visualization mode is selected, starting from the policy default.
 */
namespace EliteG19s.MonoScreens;

internal sealed class MonoAudioVisualizationModeState
{
    internal MonoAudioVisualizationMode CurrentMode { get; private set; } =
        MonoAudioVisualizationPolicy.DefaultMode;

    internal bool IsWaveformEnabled => CurrentMode == MonoAudioVisualizationMode.PhosphorWaveform;

    /// <summary>
    /// Returns false for an unsupported mode or for the mode already set, leaving state untouched,
    /// and returns true only when the mode actually changed.
    /// </summary>
    internal bool TrySetMode(MonoAudioVisualizationMode mode)
    {
        if (!MonoAudioVisualizationPolicy.IsSupportedMode(mode) || CurrentMode == mode)
        {
            return false;
        }

        CurrentMode = mode;
        return true;
    }
}
