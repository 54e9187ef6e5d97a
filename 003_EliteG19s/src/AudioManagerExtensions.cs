namespace EliteG19s;

/// <summary>
/// Extension methods for <see cref="IAudioManager"/>.
/// </summary>
public static class AudioManagerExtensions
{
    /// <summary>
    /// Gets whether the Bass Shaker is enabled in the audio manager.
    /// </summary>
    /// <param name="audioManager">The audio manager instance.</param>
    /// <returns>True if the Bass Shaker feature is enabled, false otherwise.</returns>
    public static bool IsBassShakingEnabled(this IAudioManager audioManager)
    {
        // Null-conditional access makes a missing manager or options object report disabled rather
        // than throw.
        return (audioManager?.Options?.BassShaker != null && audioManager.Options.BassShaker.IsEnabled);
    }
}
