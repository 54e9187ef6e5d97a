/*
 * Weapon fire buzz settings: weapon category, playback mode, size and firing trigger.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s
{
    /// <summary>
    /// StringEnumConverter makes Newtonsoft.Json write these enums as names such as "PulseLaser"
    /// rather than numbers; WeaponFireTrigger has no converter, so it is written as a number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WeaponFireBuzzCategory
    {
        Off,
        Generic,
        PulseLaser,
        BurstLaser,
        BeamLaser,
        Gun,
        Cannon,
        Railgun
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum WeaponFireBuzzPlaybackMode
    {
        Pulse,
        Sustain
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum WeaponFireBuzzSize
    {
        Small,
        Medium,
        Large
    }

    public enum WeaponFireTrigger
    {
        Primary,
        Secondary
    }
}
