/*
 * Groups the gain, multiplier and frequency-range values used together for a test preview.
 */
namespace EliteG19s.BassShakerEffects;

internal readonly record struct BassShakerTestPreviewSettings(
    float MaxGain,
    float BassRemapRumbleMultiplier,
    float TelemetryGainMultiplier,
    float SrvSurgeSensitivityMultiplier,
    BassShakerFrequencyPair MinimumFrequencies,
    BassShakerFrequencyPair MaximumFrequencies);
