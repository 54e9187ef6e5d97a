/*
 * Maps a celestial body to display colors. DetermineBaseColor picks a sphere color from a star's
 * exact subtype string or, for other bodies, from the upper-cased subtype refined by surface
 * temperature, pressure and atmosphere. DetermineLedColor gives stars their own LED palette keyed
 * by the same subtype groups and hands every non-star body back to DetermineBaseColor. GetLedColor
 * wraps the LED color as a Vector4 with a fixed alpha. Both color methods reject a null body, and
 * GetLedColor inherits that guard through DetermineLedColor.
 */
using SharpDX;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// Color authorities for the G19s orrerie.
    /// </summary>
    public static class OrreryColorResolver
    {
        /// <summary>
        /// Gets the base color for planet rendering based on planet class and temperature.
        /// </summary>
        /// <param name="celestialBody">The celestial body to analyze</param>
        /// <returns>Color for sphere primitive rendering</returns>
        public static SharpDX.Color DetermineBaseColor(CelestialBody celestialBody)
        {
            // A null body is rejected before IsStar or SubType is read, so every branch below can
            // dereference the body freely.
            if (celestialBody == null)
                throw new System.ArgumentNullException(nameof(celestialBody));

            // Handle stars first
            if (celestialBody.IsStar)
            {
                // Star names are matched exactly and case-sensitively against the raw SubType,
                // with no upper-casing as in the planet branch. A null SubType or any unlisted or
                // differently cased name, for example "g (white-yellow) star", falls through to
                // the discard arm, which reuses the M-class RGB (225, 58, 16). Entries such as
                // "RoguePlanet" and "Nebula" are only reached when IsStar is true for that body.
                return celestialBody.SubType switch
                {
                    "O (Blue-White) Star" or "B (Blue-White) Star" or
                    "A (Blue-White) Star" or "A (Blue-White super giant) Star"
                        => new SharpDX.Color(197, 235, 252),

                    "F (White) Star" or "F (White super giant) Star"
                        => new SharpDX.Color(252, 249, 189),

                    "G (White-Yellow) Star"
                        => new SharpDX.Color(245, 200, 79),

                    "K (Yellow-Orange) Star" or "K (Yellow-Orange giant) Star"
                        => new SharpDX.Color(246, 171, 59),

                    "M (Red dwarf) Star" or "M (Red giant) Star" or "M (Red super giant) Star"
                        => new SharpDX.Color(225, 58, 16),

                    "L (Brown dwarf) Star"
                        => new SharpDX.Color(191, 9, 33),

                    "T (Brown dwarf) Star"
                        => new SharpDX.Color(178, 14, 47),

                    "Y (Brown dwarf) Star"
                        => new SharpDX.Color(115, 10, 55),

                    "T Tauri Star"
                        => new SharpDX.Color(238, 57, 29),

                    "CS Star" or "CN Star" or "CJ Star" or "CH Star" or "C Star" or "CHd Star"
                        => new SharpDX.Color(140, 17, 45),

                    "MS-type Star" or "Herbig Ae/Be Star" or "S-type Star"
                        => new SharpDX.Color(224, 147, 15),

                    "White Dwarf (DA) Star" or "White Dwarf (DB) Star" or "White Dwarf (DO) Star" or
                    "White Dwarf (DQ) Star" or "White Dwarf (DC) Star" or "White Dwarf (DX) Star" or
                    "White Dwarf (DAB) Star" or "White Dwarf (DAO) Star" or "White Dwarf (DAZ) Star" or
                    "White Dwarf (DAV) Star" or "White Dwarf (DBZ) Star" or "White Dwarf (DBV) Star" or
                    "White Dwarf (DOV) Star" or "White Dwarf (DCV) Star" or "Wolf-Rayet NC Star" or
                    "White Dwarf (D) Star" or "Wolf-Rayet N Star" or "Wolf-Rayet C Star" or
                    "Wolf-Rayet O Star" or "Wolf-Rayet Star"
                        => new SharpDX.Color(184, 194, 223),

                    "RoguePlanet" or "X" or "Black Hole" or "Supermassive Black Hole"
                        => new SharpDX.Color(0, 0, 0),

                    "StellarRemnantNebula" or "Neutron Star" or "Nebula"
                        => new SharpDX.Color(128, 162, 188),

                    _ => new SharpDX.Color(225, 58, 16) // Default star color
                };
            }

            // Handle planets
            string subTypeUpper = celestialBody.SubType?.ToUpperInvariant() ?? string.Empty;

            // Non-star subtypes are upper-cased with the invariant culture, so "Rocky body" and
            // "ROCKY BODY" hit the same arm, and a null SubType becomes an empty string that ends
            // in the default planet color. Nested temperature switches test descending thresholds
            // and the first match wins: a Class III giant at 450 takes the > 400 arm (16, 48,
            // 127), while exactly 400 drops to the > 300 arm. For "ROCKY BODY" the guards run in
            // order, so positive surface pressure overrides an ammonia atmosphere. With zero
            // pressure and no ammonia, 200 gives (196, 192, 176) and 1200 passes the < 150 and <
            // 400 tests to reach > 1000, giving (74, 10, 3). Unlisted subtypes containing "GIANT"
            // get the generic giant color; all other unlisted names get the default planet color.
            return subTypeUpper switch
            {
                // Gas Giants - Classes and temperature-based variations
                "CLASS I GAS GIANT" or "SUDARSKY CLASS I GAS GIANT" => celestialBody.SurfaceTemperature < 80 ? new SharpDX.Color(40, 47, 130) : new SharpDX.Color(109, 88, 65),
                "CLASS II GAS GIANT" or "SUDARSKY CLASS II GAS GIANT" => new SharpDX.Color(206, 176, 152),
                "CLASS III GAS GIANT" or "SUDARSKY CLASS III GAS GIANT" => celestialBody.SurfaceTemperature switch
                {
                    > 700 => new SharpDX.Color(81, 72, 78),
                    > 500 => new SharpDX.Color(40, 83, 175),
                    > 400 => new SharpDX.Color(16, 48, 127),
                    > 300 => new SharpDX.Color(37, 34, 127),
                    > 200 => new SharpDX.Color(86, 48, 142),
                    _ => new SharpDX.Color(130, 75, 102)
                },
                "CLASS IV GAS GIANT" or "SUDARSKY CLASS IV GAS GIANT" => new SharpDX.Color(127, 39, 34),
                "CLASS V GAS GIANT" or "SUDARSKY CLASS V GAS GIANT" => new SharpDX.Color(126, 114, 130),

                // Special Gas Giants
                "WATER GIANT" or "WATER GIANT WITH LIFE" or "GAS GIANT WITH WATER BASED LIFE" or "GAS GIANT WITH WATER-BASED LIFE"
                    => new SharpDX.Color(127, 100, 56),
                "GAS GIANT WITH AMMONIA BASED LIFE" or "GAS GIANT WITH AMMONIA-BASED LIFE"
                    => new SharpDX.Color(76, 61, 122),
                "HELIUM RICH GAS GIANT" or "HELIUM-RICH GAS GIANT" or "HELIUM GAS GIANT"
                    => new SharpDX.Color(160, 160, 193),

                // Terrestrial Planets
                "WATER WORLD" => new SharpDX.Color(87, 115, 172),
                "AMMONIA WORLD" => new SharpDX.Color(110, 81, 65),

                "EARTH-LIKE WORLD" or "EARTHLIKE BODY"
                    => new SharpDX.Color(112, 137, 137),

                "ROCKY ICE BODY" or "ICY BODY" or "ROCKY ICE WORLD"
                    => new SharpDX.Color(150, 141, 133),

                "HIGH METAL CONTENT BODY" or "HIGH METAL CONTENT WORLD" => celestialBody.SurfaceTemperature switch
                {
                    > 1000 => new SharpDX.Color(132, 22, 7),
                    _ => new SharpDX.Color(122, 75, 39)
                },

                "ROCKY BODY" => celestialBody switch
                {
                    var cb when cb.SurfacePressure > 0 => new SharpDX.Color(131, 156, 185),
                    var cb when cb.AtmosphereComposition != null && cb.AtmosphereComposition.Equals("AMMONIA", System.StringComparison.OrdinalIgnoreCase) => new SharpDX.Color(151, 115, 83),
                    var cb when cb.SurfaceTemperature < 150 => new SharpDX.Color(212, 133, 78),
                    var cb when cb.SurfaceTemperature < 400 => new SharpDX.Color(196, 192, 176),
                    var cb when cb.SurfaceTemperature > 1000 => new SharpDX.Color(74, 10, 3),
                    _ => new SharpDX.Color(168, 135, 115)
                },

                "METAL-RICH BODY" or "METAL RICH BODY" => new SharpDX.Color(114, 57, 40),

                _ => subTypeUpper.Contains("GIANT")
                    ? new SharpDX.Color(32, 37, 106)     // Generic giant color
                    : new SharpDX.Color(153, 101, 81)     // Default planet color
            };
        }

        /// <summary>
        /// Gets the LED color for G19s display based on planet class and temperature.
        /// </summary>
        /// <param name="celestialBody">The celestial body to analyze</param>
        /// <returns>LED color as SharpDX.Color</returns>
        public static SharpDX.Color DetermineLedColor(CelestialBody celestialBody)
        {
            // The same null guard as DetermineBaseColor runs here, so GetLedColor also throws on a
            // null body before any conversion happens.
            if (celestialBody == null)
                throw new System.ArgumentNullException(nameof(celestialBody));

            // Handle stars with LED-specific colors
            if (celestialBody.IsStar)
            {
                // The subtype is coalesced to an empty string for stars only, so a star with no
                // subtype reaches the default red LED color through the discard arm rather than
                // matching any named case.
                string subType = celestialBody.SubType ?? string.Empty;

                // The subtype groups repeat the DetermineBaseColor star table but with separate
                // RGB values; the discard arm reuses the M-class LED value (255, 62, 18). A star
                // subtype added to one table needs a matching entry in the other, or the two
                // methods will disagree for that star.
                return subType switch
                {
                    "O (Blue-White) Star" or "B (Blue-White) Star" or
                    "A (Blue-White) Star" or "A (Blue-White super giant) Star"
                        => new SharpDX.Color(200, 239, 255),

                    "F (White) Star" or "F (White super giant) Star"
                        => new SharpDX.Color(255, 255, 255),

                    "G (White-Yellow) Star"
                        => new SharpDX.Color(255, 192, 45),

                    "K (Yellow-Orange) Star" or "K (Yellow-Orange giant) Star"
                        => new SharpDX.Color(255, 162, 0),

                    "M (Red dwarf) Star" or "M (Red giant) Star" or "M (Red super giant) Star"
                        => new SharpDX.Color(255, 62, 18),

                    "L (Brown dwarf) Star"
                        => new SharpDX.Color(255, 12, 32),

                    "T (Brown dwarf) Star"
                        => new SharpDX.Color(255, 20, 71),

                    "Y (Brown dwarf) Star"
                        => new SharpDX.Color(255, 22, 123),

                    "T Tauri Star"
                        => new SharpDX.Color(255, 61, 31),

                    "CS Star" or "CN Star" or "CJ Star" or "CH Star" or "C Star" or "CHd Star"
                        => new SharpDX.Color(255, 0, 59),

                    "MS-type Star" or "Herbig Ae/Be Star" or "S-type Star"
                        => new SharpDX.Color(255, 157, 0),

                    "White Dwarf (DA) Star" or "White Dwarf (DB) Star" or "White Dwarf (DO) Star" or
                    "White Dwarf (DQ) Star" or "White Dwarf (DC) Star" or "White Dwarf (DX) Star" or
                    "White Dwarf (DAB) Star" or "White Dwarf (DAO) Star" or "White Dwarf (DAZ) Star" or
                    "White Dwarf (DAV) Star" or "White Dwarf (DBZ) Star" or "White Dwarf (DBV) Star" or
                    "White Dwarf (DOV) Star" or "White Dwarf (DCV) Star" or "Wolf-Rayet NC Star" or
                    "White Dwarf (D) Star" or "Wolf-Rayet N Star" or "Wolf-Rayet C Star" or
                    "Wolf-Rayet O Star" or "Wolf-Rayet Star"
                        => new SharpDX.Color(140, 171, 255),

                    "RoguePlanet" or "X" or "Black Hole" or "Supermassive Black Hole"
                        => new SharpDX.Color(0, 0, 0),

                    "StellarRemnantNebula" or "Neutron Star" or "Nebula"
                        => new SharpDX.Color(100, 188, 255),

                    _ => new SharpDX.Color(255, 62, 18) // Default red star LED
                };
            }

            // For planets, LED colors match the base body colors
            return DetermineBaseColor(celestialBody);
        }

        /// <summary>
        /// Gets the LED color as a Vector4 for use with LED rendering systems.
        /// </summary>
        /// <param name="celestialBody">The celestial body to analyze</param>
        /// <returns>LED color as Vector4</returns>
        public static SharpDX.Vector4 GetLedColor(CelestialBody celestialBody)
        {
            // For non-star bodies this returns the DetermineBaseColor result, so LED and sphere
            // colors are identical for planets and differ only for stars.
            var ledColor = DetermineLedColor(celestialBody);
            // The R, G and B bytes are copied as raw 0–255 values, not scaled to 0–1, and alpha is
            // always 255 whatever ledColor.A holds. A "G (White-Yellow) Star" therefore yields
            // (255, 192, 45, 255).
            return new SharpDX.Vector4(ledColor.R, ledColor.G, ledColor.B, 255);
        }
    }
}
