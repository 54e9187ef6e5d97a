namespace EliteG19s;

/// <summary>
/// Telemetry profile for BassShakerAudioHandler that maps G19S Telemetry data to audio effects.
/// Provides tactile feedback by converting acceleration, RPM, and movement surges into bass vibrations.
/// </summary>
public class BassShakerTelemetryProfile
{
    /// <summary>
    /// Base gain multiplier for all telemetry-driven effects
    /// </summary>
    public float GainMultiplier { get; set; } = 1.0f;
        
    /// <summary>
    /// Sensitivity multiplier for surge detection (higher = more sensitive to surges)
    /// </summary>
    public float SurgeSensitivityMultiplier { get; set; } = 1.0f;

    /// <summary>
    /// Creates a default profile suitable for most use cases
    /// </summary>
    public static BassShakerTelemetryProfile CreateDefault(float gainMultiplier)
    {
        // Only the gain is taken from the caller; surge sensitivity stays at the neutral 1.0 used
        // by the property default.
        return new BassShakerTelemetryProfile
        {
            GainMultiplier = gainMultiplier,
            SurgeSensitivityMultiplier = 1.0f
        };
    }
}
