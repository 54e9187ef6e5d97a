/*
 * Holds the outcome of choosing a voice for a station and decides whether to save it.
 * ShouldPinResolvedVoice requires a non-blank key and a source that is neither a manual override
 * nor an existing pinned assignment. PersistResolvedVoice then writes the voice short name into
 * the options under that key, replacing any earlier entry.
 */
using EdgeTTS;
using System.Globalization;

namespace SpaceTrafficControl;

/// <summary>
/// Result of station-aware voice selection.
/// </summary>
internal sealed class StationVoiceResolution
{
    public StationVoiceResolution(
        string stationKey,
        string preferredVoiceShortName,
        CultureInfo preferredLanguage,
        StationVoiceResolutionSource source)
    {
        StationKey = stationKey;
        PreferredVoiceShortName = preferredVoiceShortName;
        PreferredLanguage = preferredLanguage;
        Source = source;
    }

    public string StationKey { get; }

    public string PreferredVoiceShortName { get; }

    public CultureInfo PreferredLanguage { get; }

    public StationVoiceResolutionSource Source { get; }

    public bool ShouldPinResolvedVoice =>
        !string.IsNullOrWhiteSpace(StationKey) &&
        Source != StationVoiceResolutionSource.ManualOverride &&
        Source != StationVoiceResolutionSource.PinnedAssignment;

    public void PersistResolvedVoice(SpaceTrafficControlOptions options, AzureVoice? voice)
    {
        // Returns without change when pinning is not wanted, or when the options, their
        // pinned-voice map or the voice short name is missing.
        if (!ShouldPinResolvedVoice || options?.PinnedStationVoices == null || string.IsNullOrWhiteSpace(voice?.ShortName))
            return;

        options.PinnedStationVoices[StationKey] = voice.ShortName;
    }

    /// <summary>
    /// Shared sentinel with a null key, so ShouldPinResolvedVoice is false and nothing is
    /// persisted.
    /// </summary>
    public static readonly StationVoiceResolution None = new(
        null,
        null,
        null,
        StationVoiceResolutionSource.None);
}
