/*
 * Holds voice settings (an enabled flag plus pitch and rate ranges) that Newtonsoft.Json writes
 * only where a value differs from its default. HasNonDefaultSettings reports whether anything
 * differs, and ClampValues pulls both ranges inside the default bounds with minimum not above
 * maximum.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace SpaceTrafficControl;

public class VoiceOptions
{
    private const bool DefaultIsEnabled = true;
    private const double DefaultMinPitch = -0.1;
    private const double DefaultMaxPitch = 0.1;
    private const double DefaultMinRate = -0.05;
    private const double DefaultMaxRate = 0.15;

    /// <summary>
    /// DefaultValue must equal the initializer so DefaultValueHandling.Ignore omits unchanged
    /// properties from JSON.
    /// </summary>
    [DefaultValue(DefaultIsEnabled)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool IsEnabled { get; set; } = DefaultIsEnabled;

    [DefaultValue(DefaultMinPitch)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public double MinPitch { get; set; } = DefaultMinPitch;

    [DefaultValue(DefaultMaxPitch)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public double MaxPitch { get; set; } = DefaultMaxPitch;

    [DefaultValue(DefaultMinRate)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public double MinRate { get; set; } = DefaultMinRate;

    [DefaultValue(DefaultMaxRate)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public double MaxRate { get; set; } = DefaultMaxRate;

    /// <summary>
    /// Exact double comparison, so a loaded value off by any amount counts as non-default.
    /// </summary>
    [JsonIgnore]
    internal bool HasNonDefaultSettings =>
        !IsEnabled ||
        MinPitch != DefaultMinPitch ||
        MaxPitch != DefaultMaxPitch ||
        MinRate != DefaultMinRate ||
        MaxRate != DefaultMaxRate;

    public void ClampValues()
    {
        // The default minimum and maximum double as hard limits; MinPitch 0.3 becomes 0.1.
        MinPitch = Math.Clamp(MinPitch, DefaultMinPitch, DefaultMaxPitch);
        MaxPitch = Math.Clamp(MaxPitch, DefaultMinPitch, DefaultMaxPitch);

        // With MinPitch 0.05 and MaxPitch -0.05, min drops to -0.05, giving a zero-width range.
        if (MinPitch > MaxPitch)
        {
            MinPitch = MaxPitch;
        }

        MinRate = Math.Clamp(MinRate, DefaultMinRate, DefaultMaxRate);
        MaxRate = Math.Clamp(MaxRate, DefaultMinRate, DefaultMaxRate);

        if (MinRate > MaxRate)
        {
            MinRate = MaxRate;
        }
    }
}
