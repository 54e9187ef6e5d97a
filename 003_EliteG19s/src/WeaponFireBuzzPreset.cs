/*
 * Holds the tunable parameters of one buzz sound, plus a default set for each weapon category.
 * WeaponFireBuzzPreset carries the playback mode, NAudio waveform type, frequency position, gain
 * and timing values. It has helpers to duplicate a preset or overwrite one in place. CreateDefault
 * picks starting values per category. WeaponFireBuzzPresetCollection holds one preset per
 * category, seeds them from CreateDefault and restores any that were set to null through
 * EnsureDefaults. GetPreset returns the stored object itself, so edits made to it change the
 * collection.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NAudio.Wave.SampleProviders;

namespace EliteG19s
{
    public sealed class WeaponFireBuzzPreset
    {
        /// <summary>
        /// The upper bound that CreateScaledClone clamps the scaled gain to.
        /// </summary>
        public const float MaxGainScale = 2.0f;

        /// <summary>
        /// The property initializers equal the Generic case of CreateDefault. A deserialized preset
        /// that lacks a field therefore keeps that initializer value.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WeaponFireBuzzPlaybackMode PlaybackMode { get; set; } = WeaponFireBuzzPlaybackMode.Pulse;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public SignalGeneratorType WaveType { get; set; } = SignalGeneratorType.Sin;

        public float FrequencyPosition { get; set; } = 0.31f;

        public float GainScale { get; set; } = 1.0f;

        public int DurationMs { get; set; } = 175;

        public float EnvelopeSeconds { get; set; } = 0.14f;

        public int MinimumRetriggerIntervalMs { get; set; } = 125;

        /// <summary>
        /// Only the BeamLaser default, which is the one Sustain-mode preset, overrides
        /// SustainHoldMs and ReleaseDurationMs. The Pulse defaults keep 220 and 90.
        /// </summary>
        public int SustainHoldMs { get; set; } = 220;

        public int ReleaseDurationMs { get; set; } = 90;

        /// <summary>
        /// Every field is a value type, so the copy shares no state with the source.
        /// </summary>
        public WeaponFireBuzzPreset Clone()
            => new WeaponFireBuzzPreset
            {
                PlaybackMode = PlaybackMode,
                WaveType = WaveType,
                FrequencyPosition = FrequencyPosition,
                GainScale = GainScale,
                DurationMs = DurationMs,
                EnvelopeSeconds = EnvelopeSeconds,
                MinimumRetriggerIntervalMs = MinimumRetriggerIntervalMs,
                SustainHoldMs = SustainHoldMs,
                ReleaseDurationMs = ReleaseDurationMs
            };

        /// <summary>
        /// Returns a copy whose gain can only go down. The multiplier is clamped to 0..1 first,
        /// then the product to 0..MaxGainScale. Example: GainScale 1.25 with multiplier 0.75 gives
        /// 0.9375. A multiplier of 3 acts as 1 and leaves 1.25. A negative multiplier gives 0. A
        /// stored GainScale of 3 with multiplier 1 is cut to 2.
        /// </summary>
        public WeaponFireBuzzPreset CreateScaledClone(float gainMultiplier)
        {
            WeaponFireBuzzPreset clone = Clone();
            float multiplier = Math.Clamp(gainMultiplier, 0.0f, 1.0f);
            clone.GainScale = Math.Clamp(clone.GainScale * multiplier, 0.0f, MaxGainScale);
            return clone;
        }

        /// <summary>
        /// Overwrites this instance field by field, so existing references to it see the new
        /// values, whereas Clone makes a new object. A field added to the class is carried over
        /// only if it is listed here and in Clone.
        /// </summary>
        public void CopyFrom(WeaponFireBuzzPreset source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            PlaybackMode = source.PlaybackMode;
            WaveType = source.WaveType;
            FrequencyPosition = source.FrequencyPosition;
            GainScale = source.GainScale;
            DurationMs = source.DurationMs;
            EnvelopeSeconds = source.EnvelopeSeconds;
            MinimumRetriggerIntervalMs = source.MinimumRetriggerIntervalMs;
            SustainHoldMs = source.SustainHoldMs;
            ReleaseDurationMs = source.ReleaseDurationMs;
        }

        /// <summary>
        /// Each case builds a fresh object, so callers may modify the result. Off and any other
        /// unlisted category take the default branch, whose initializer values equal the Generic
        /// case.
        /// </summary>
        public static WeaponFireBuzzPreset CreateDefault(WeaponFireBuzzCategory category)
        {
            switch (category)
            {
                // These values match the property initializers. Because SustainHoldMs and
                // ReleaseDurationMs are left unset, they keep 220 and 90.
                case WeaponFireBuzzCategory.Generic:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.31f,
                        GainScale = 1.0f,
                        DurationMs = 175,
                        EnvelopeSeconds = 0.14f,
                        MinimumRetriggerIntervalMs = 125
                    };

                case WeaponFireBuzzCategory.PulseLaser:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.52f,
                        GainScale = 1.25f,
                        DurationMs = 220,
                        EnvelopeSeconds = 0.18f,
                        MinimumRetriggerIntervalMs = 450
                    };

                case WeaponFireBuzzCategory.BurstLaser:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.40f,
                        GainScale = 1.0f,
                        DurationMs = 165,
                        EnvelopeSeconds = 0.12f,
                        MinimumRetriggerIntervalMs = 140
                    };

                // The only Sustain-mode default, which is why it alone sets SustainHoldMs and
                // ReleaseDurationMs. Its release of 90 equals the initializer value.
                case WeaponFireBuzzCategory.BeamLaser:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Sustain,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.58f,
                        GainScale = 1.0f,
                        DurationMs = 260,
                        EnvelopeSeconds = 0.10f,
                        MinimumRetriggerIntervalMs = 100,
                        SustainHoldMs = 260,
                        ReleaseDurationMs = 90
                    };

                case WeaponFireBuzzCategory.Gun:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.42f,
                        GainScale = 1.0f,
                        DurationMs = 120,
                        EnvelopeSeconds = 0.50f,
                        MinimumRetriggerIntervalMs = 90
                    };

                case WeaponFireBuzzCategory.Cannon:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.20f,
                        GainScale = 1.0f,
                        DurationMs = 260,
                        EnvelopeSeconds = 0.20f,
                        MinimumRetriggerIntervalMs = 320
                    };

                case WeaponFireBuzzCategory.Railgun:
                    return new WeaponFireBuzzPreset
                    {
                        PlaybackMode = WeaponFireBuzzPlaybackMode.Pulse,
                        WaveType = SignalGeneratorType.Sin,
                        FrequencyPosition = 0.48f,
                        GainScale = 1.0f,
                        DurationMs = 320,
                        EnvelopeSeconds = 0.95f,
                        MinimumRetriggerIntervalMs = 600
                    };

                default:
                    return new WeaponFireBuzzPreset();
            }
        }
    }

    /// <summary>
    /// Each property is a separately created preset, so editing one category never changes another.
    /// </summary>
    public sealed class WeaponFireBuzzPresetCollection
    {
        public WeaponFireBuzzPreset Generic { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Generic);

        public WeaponFireBuzzPreset PulseLaser { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.PulseLaser);

        public WeaponFireBuzzPreset BurstLaser { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.BurstLaser);

        public WeaponFireBuzzPreset BeamLaser { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.BeamLaser);

        public WeaponFireBuzzPreset Gun { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Gun);

        public WeaponFireBuzzPreset Cannon { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Cannon);

        public WeaponFireBuzzPreset Railgun { get; set; } = WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Railgun);

        /// <summary>
        /// The public setters, including JSON deserialization of an explicit null, can leave a
        /// property null. Only null properties are replaced, and edited presets are kept.
        /// </summary>
        public void EnsureDefaults()
        {
            Generic ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Generic);
            PulseLaser ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.PulseLaser);
            BurstLaser ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.BurstLaser);
            BeamLaser ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.BeamLaser);
            Gun ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Gun);
            Cannon ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Cannon);
            Railgun ??= WeaponFireBuzzPreset.CreateDefault(WeaponFireBuzzCategory.Railgun);
        }

        /// <summary>
        /// Returns the stored instance, not a copy. Off, and any category without a property here,
        /// yields null.
        /// </summary>
        public WeaponFireBuzzPreset GetPreset(WeaponFireBuzzCategory category)
        {
            EnsureDefaults();
            return category switch
            {
                WeaponFireBuzzCategory.Generic => Generic,
                WeaponFireBuzzCategory.PulseLaser => PulseLaser,
                WeaponFireBuzzCategory.BurstLaser => BurstLaser,
                WeaponFireBuzzCategory.BeamLaser => BeamLaser,
                WeaponFireBuzzCategory.Gun => Gun,
                WeaponFireBuzzCategory.Cannon => Cannon,
                WeaponFireBuzzCategory.Railgun => Railgun,
                _ => null
            };
        }
    }
}
