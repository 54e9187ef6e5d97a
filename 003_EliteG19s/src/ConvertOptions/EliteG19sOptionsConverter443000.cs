/*
 * Splits a legacy single bass shaker frequency band into per-channel bands for 4.4.4300.0. Convert
 * returns early when the JSON has no BassShaker object or already holds any left or right
 * frequency key, so files already in the new layout keep their values. Otherwise
 * NormalizeLegacyBand reads and repairs the old minimum and maximum, and the result is copied to
 * both channels and to the shared band.
 */
using System;

using Newtonsoft.Json.Linq;

using EliteG19s.Options;

namespace EliteG19s.ConvertOptions
{
    /// <summary>
    /// Converts options from versions that used a single symmetric BassShaker band
    /// so both channels start from the previously configured range.
    /// </summary>
    public class EliteG19sOptionsConverter443000 : EliteG19sOptionsConverter
    {
        private const float MinimumFrequencyHz = 20f;
        private const float MaximumFrequencyHz = 200f;

        public EliteG19sOptionsConverter443000(EliteG19sOptions options)
        : base(options, new Version(4, 4, 4300, 0))
        {
        }

        public override void Convert(JObject optionsJson)
        {
            if (optionsJson?[@"BassShaker"] is not JObject bassShakerJson || HasChannelSpecificBands(bassShakerJson))
            {
                return;
            }

            // Creates the bass shaker options when the in-memory object lacks them, so the
            // assignments below have a target.
            Options.BassShaker ??= new BassShakerOptions();

            var (minimum, maximum) = NormalizeLegacyBand(bassShakerJson);
            Options.BassShaker.LeftMinFrequency = minimum;
            Options.BassShaker.LeftMaxFrequency = maximum;
            Options.BassShaker.RightMinFrequency = minimum;
            Options.BassShaker.RightMaxFrequency = maximum;
            Options.BassShaker.MinFrequency = minimum;
            Options.BassShaker.MaxFrequency = maximum;
        }

        private static bool HasChannelSpecificBands(JObject bassShakerJson)
        {
            return bassShakerJson.Property("LeftMinFrequency") is not null
            || bassShakerJson.Property("LeftMaxFrequency") is not null
            || bassShakerJson.Property("RightMinFrequency") is not null
            || bassShakerJson.Property("RightMaxFrequency") is not null;
        }

        /// <summary>
        /// Reversed bounds are swapped, so 80 and 40 become 40 to 80. A band narrower than 1 Hz is
        /// widened upward by 1, or downward when the maximum is already 200: 50 and 50 give 50 to
        /// 51, and 200 and 200 give 199 to 200.
        /// </summary>
        private static (float Minimum, float Maximum) NormalizeLegacyBand(JObject bassShakerJson)
        {
            float minimum = NormalizeFrequency(bassShakerJson["MinFrequency"], 35f);
            float maximum = NormalizeFrequency(bassShakerJson["MaxFrequency"], 65f);
            if (minimum > maximum)
            {
                float previousMaximum = maximum;
                maximum = minimum;
                minimum = previousMaximum;
            }

            if (maximum - minimum < 1f)
            {
                if (maximum < MaximumFrequencyHz)
                {
                    maximum = minimum + 1f;
                }
                else
                {
                    minimum = maximum - 1f;
                }
            }

            return (minimum, maximum);
        }

        /// <summary>
        /// Only integer or float tokens are read; a missing, string or non-finite value falls back
        /// to 35 or 65. The value is rounded half away from zero and then clamped to 20..200, so
        /// 12.5 becomes 13 and then 20.
        /// </summary>
        private static float NormalizeFrequency(JToken? token, float fallback)
        {
            float frequency = token?.Type is JTokenType.Integer or JTokenType.Float
                ? token.Value<float>()
                : fallback;
            if (!float.IsFinite(frequency))
            {
                frequency = fallback;
            }

            double rounded = Math.Round(frequency, MidpointRounding.AwayFromZero);
            return (float)Math.Clamp(rounded, MinimumFrequencyHz, MaximumFrequencyHz);
        }
    }
}
