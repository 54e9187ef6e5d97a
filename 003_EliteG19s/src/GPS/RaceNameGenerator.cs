using System;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Generates procedural, immersive race names based on planetary body and start position.
    /// </summary>
    public static class RaceNameGenerator
    {
        private static readonly string[] AdjectivePool = new[]
        {
            "Treacherous", "Fierce", "Blazing", "Extreme", "Wild", "Epic",
            "Relentless", "Brutal", "Hazardous", "Perilous", "Daring", "Rugged",
            "Scorching", "Frozen", "Turbulent", "Majestic", "Desolate", "Cruel"
        };

        private static readonly string[] RaceTypes = new[]
        {
            "Run", "Race", "Challenge", "Grand Prix", "Rally", "Derby",
            "Scramble", "Circuit", "Tour", "Gauntlet", "Pursuit", "Conquest"
        };

        private static readonly string[] FlavorModifiers = new[]
        {
            "Novice", "Veteran", "Expert", "Dangerous", "Elite",
            "Trial", "Conquest", "Pursuit", "Endurance", "Legends"
        };

        /// <summary>
        /// Generates a procedural race name from body name and start position only.
        /// </summary>
        /// <param name="body">The planetary body.</param>
        /// <param name="startPosition">The race start GPS position.</param>
        /// <returns>A procedurally generated race name.</returns>
        public static string GenerateRaceName(EDDBInfo.Models.Spansh.Body body, Position startPosition)
        {
            if (body is null) return "Unknown Race";

            // Names depend only on the body name and on the start rounded to 0.001 degrees, so the
            // same start always gives the same name.
            var simplifiedBodyName = ExtractSimplifiedBodyName(body.Name);
            var seed = ComputeStableSeed(body, startPosition);

            // Select pattern deterministically (only 4 patterns needed)
            var patternIndex = PositiveModulo(seed, 4);

            // Select descriptors deterministically using separate salts
            var descriptor = SelectDeterministicElement(FlavorModifiers, seed, salt: 17); // 17 = flavor salt

            return patternIndex switch
            {
                0 => GeneratePattern1(simplifiedBodyName, seed),
                1 => GeneratePattern2(simplifiedBodyName, descriptor, seed),
                2 => GeneratePattern3(descriptor, seed),
                3 => GeneratePattern4(simplifiedBodyName, descriptor, seed),
                _ => GeneratePattern1(simplifiedBodyName, seed)
            };
        }

        private static string GeneratePattern1(string bodyName, int seed)
        {
            var adj = SelectDeterministicElement(AdjectivePool, seed, salt: 3); // 3 = adjective salt
            var race = SelectDeterministicElement(RaceTypes, seed, salt: 5); // 5 = race type salt
            return $"{adj} {bodyName} {race}";
        }

        private static string GeneratePattern2(string bodyName, string descriptor, int seed)
        {
            var race = SelectDeterministicElement(RaceTypes, seed, salt: 7);
            return $"{bodyName} {descriptor} {race}";
        }

        private static string GeneratePattern3(string descriptor, int seed)
        {
            var adj = SelectDeterministicElement(AdjectivePool, seed, salt: 11);
            var bodyType = SelectDeterministicElement(BodyTypeDescriptors, seed, salt: 13);
            var race = SelectDeterministicElement(RaceTypes, seed, salt: 19); // 19 = race type salt
            return $"{adj} {bodyType} {descriptor} {race}";
        }

        private static string GeneratePattern4(string bodyName, string descriptor, int seed)
        {
            var race = SelectDeterministicElement(RaceTypes, seed, salt: 23); // 23 = race type salt
            return $"{descriptor} {race} on {bodyName}";
        }

        private static string ExtractSimplifiedBodyName(string? fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return "Unknown";
            }

            // Extract the trailing mass-code and body designation portion of the name
            var match = System.Text.RegularExpressions.Regex.Match(fullName, @"([a-z]\d+-\d+\s+\d+\s+[a-z])");
            // Only a lowercase designation pattern is matched; other names are cut to 25
            // characters.
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // Fallback: take first 25 characters
            return fullName.Length > 25 ? fullName[..25] : fullName;
        }

        /// <summary>
        /// Computes a stable, cross-session seed using integer arithmetic and body/start position.
        /// Uses body name, start latitude, and start longitude to ensure deterministic output.
        /// </summary>
        private static int ComputeStableSeed(EDDBInfo.Models.Spansh.Body? body, Position startPosition)
        {
            unchecked
            {
                int hash = 17;

                // Body-based seed (from the name string using stable hash)
                hash = hash * 31 + GetStableHashCode(body?.Name ?? string.Empty);

                // Start position seed (discretized for stability)
                if (!startPosition.IsUnknown)
                {
                    // Rounding to thousandths of a degree keeps floating-point noise from changing
                    // the name; for example, 12.34567 becomes 12346.
                    var lat = (int)Math.Round(startPosition.Latitude * 1000.0);
                    var lon = (int)Math.Round(startPosition.Longitude * 1000.0);
                    hash = hash * 31 + lat;
                    hash = hash * 31 + lon;
                }

                return hash;
            }
        }

        /// <summary>
        /// Computes a stable hash code for a string using manual integer arithmetic.
        /// String.GetHashCode() is seeded per process, so we use a consistent algorithm.
        /// </summary>
        private static int GetStableHashCode(string str)
        {
            // A fixed polynomial hash is used because string.GetHashCode is randomized per
            // process, which would rename races between sessions.
            if (string.IsNullOrEmpty(str)) return 0;

            unchecked
            {
                int hash = 23;
                foreach (char c in str)
                {
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }

        private static int PositiveModulo(int value, int mod)
        {
            int result = value % mod;
            // C# % keeps the sign of the dividend, so negative seeds are shifted up into the range
            // 0 to mod-1; for example, -7 % 4 gives -3, which becomes 1.
            return result >= 0 ? result : result + mod;
        }

        private static string SelectDeterministicElement(string[] pool, int seed, int salt)
        {
            if (pool is null || pool.Length == 0) return "Race";
            // Different salts pick different words from the same seed; seed*31 may overflow, and
            // PositiveModulo corrects the resulting sign.
            int index = PositiveModulo(seed * 31 + salt, pool.Length);
            return pool[index];
        }

        private static readonly string[] BodyTypeDescriptors = new[]
        {
            "Moon", "Planet", "World", "Realm", "Track", "Ground", "Terrain"
        };
    }
}
