/*
 * Builds spoken summaries of a star system from scan events as trees of speech messages. Most
 * pieces are keyed SpeechMessage objects, and LiteralSpeechMessage carries text already composed
 * here. BuildNavBeaconSummaryMessage turns each scan into a Body through the injected resolver. It
 * counts star, planet and moon subtypes into a headline list, then adds per-body notes from
 * ListInterestingStars and ListInterestingBody. Those helpers use the static phrase builders
 * further down (rings, atmospheres, joined lists), which are public and need no instance. The
 * constructor's culture is passed to every Speech translation and number-wording call.
 */
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ParentType = EDDBInfo.Models.Edsm.ParentType;

namespace EliteG19s
{
    public class ShipAISpeechGenerator
    {
        /// <summary>
        /// Assigned only in the constructor, which rejects null, so the summary method calls it
        /// without a check.
        /// </summary>
        BodyResolver _bodyResolver = null;
        readonly CultureInfo _language;
        public ShipAISpeechGenerator(BodyResolver bodyResolver, CultureInfo language)
        {
            _bodyResolver = bodyResolver ?? throw new ArgumentNullException(nameof(bodyResolver));
            // A null culture falls back to the invariant culture, so every Speech helper gets a
            // non-null culture.
            _language = language ?? CultureInfo.InvariantCulture;
        }
        /// <summary>
        /// Returns an empty literal for null or empty input. Otherwise the combined message runs in
        /// this order: the scan-complete line, the summary start, one entry per counted subtype,
        /// then one note per interesting body. Scans whose body resolves to null are left out of
        /// both the counts and the notes.
        /// </summary>
        public async Task<SpeechMessage> BuildNavBeaconSummaryMessage(IEnumerable<ScanEvent.ScanEventArgs> scans, System.Threading.CancellationToken token)
        {
            if (scans == null || !scans.Any())
                return LiteralSpeechMessage.Empty;

            List<SpeechMessage> messages = new List<SpeechMessage>();
            messages.Add(new SpeechMessage("ShipAI_NavBeaconScanComplete"));

            Dictionary<string, int> starCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> planetCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> moonCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only the first scan supplies the system name, whatever the other scans report.
            var systemName = scans.First().StarSystem.CleanGalacticNamePair(_language);

            List<Body> bodies = new List<Body>();
            // Each resolve is awaited before the next one starts, and every call gets the token.
            // The bodies list therefore keeps scan order, which later sets the order of the notes.
            foreach (var scan in scans)
            {
                Body body = await _bodyResolver.RetrieveBody(scan, token);
                if (body != null)
                {
                    bodies.Add(body);
                }
            }
            // Count types first
            foreach (var body in bodies)
            {
                // The dictionaries compare case-insensitively, so subtypes that differ only in
                // letter case share one count.
                if (body.IsStar)
                {
                    var type = body.SubType;
                    if (!starCounts.ContainsKey(type))
                        starCounts[type] = 0;
                    starCounts[type]++;
                }

                if (body.IsPlanet)
                {
                    // Star parents are skipped, so the nearest non-star parent decides the bucket.
                    // A planet parent counts the body in moonCounts; no such parent, or any
                    // other parent type, counts it in planetCounts.
                    var parent = body.Parents.FirstOrDefault(p => p.Type != ParentType.Star);
                    // Example: parents [Star, Planet] give Planet as the first non-star parent, so
                    // the body is counted as a moon.
                    bool isPlanetParent = parent != null && parent.Type == ParentType.Planet;
                    var counts = isPlanetParent ? moonCounts : planetCounts;
                    var type = body.SubType;
                    if (!counts.ContainsKey(type))
                        counts[type] = 0;
                    counts[type]++;
                }
            }

            List<SpeechMessage> systemSummary = new List<SpeechMessage>();
            // Compose summary
            systemSummary.Add(new SpeechMessage("ShipAI_NavBeacon_Summary_Start", systemName));
            // Entries are spoken as stars, then planets, then moons. Within each group they follow
            // the dictionary's enumeration order.
            List<string> typeMsgs = new List<string>();
            foreach (var kv in starCounts)
            {
                int count = kv.Value;
                if (count == 0) continue;
                string translated = Speech.TranslateStarType(kv.Key, count, _language);
                // If no familiar wording comes back for the count, the plain digits are used
                // instead.
                string countStr = Speech.NumberToFamiliarWording(count, _language) ?? count.ToString();
                typeMsgs.Add($"{countStr} {translated}");
            }
            foreach (var kv in planetCounts)
            {
                int count = kv.Value;
                if (count == 0) continue;
                // The count lets the translator pick singular or plural, and "planet" or "moon"
                // chooses the noun.
                string translated = Speech.TranslatePlanetType(kv.Key, count, "planet", _language);
                string countStr = Speech.NumberToFamiliarWording(count, _language) ?? count.ToString();
                typeMsgs.Add($"{countStr} {translated}");
            }
            foreach (var kv in moonCounts)
            {
                int count = kv.Value;
                if (count == 0) continue;
                string translated = Speech.TranslatePlanetType(kv.Key, count, "moon", _language);
                string countStr = Speech.NumberToFamiliarWording(count, _language) ?? count.ToString();
                typeMsgs.Add($"{countStr} {translated}");
            }

            // When there are two or more items, the last one goes through the ShipAI_And template
            // with its first letter lowered, and every other item becomes a capitalized literal.
            // With items A, B and C, A and B are spoken capitalized and C in the And form. A
            // single item is only capitalized.
            for (int i = 0; i < typeMsgs.Count; i++)
            {
                string msg = typeMsgs[i];
                if (i == typeMsgs.Count - 1 && typeMsgs.Count > 1)
                {
                    string lowerMsg = char.ToLowerInvariant(msg[0]) + (msg.Length > 1 ? msg.Substring(1) : string.Empty);
                    systemSummary.Add(new SpeechMessage("ShipAI_And", lowerMsg));
                }
                else
                {
                    string upperMsg = char.ToUpperInvariant(msg[0]) + (msg.Length > 1 ? msg.Substring(1) : string.Empty);
                    systemSummary.Add(new LiteralSpeechMessage(upperMsg));
                }

            }
            foreach (var sub in systemSummary ?? [])
                messages.Add(sub);

            // This second pass over the resolved bodies adds a note only when the star or planet
            // helper returns non-null.
            foreach (var body in bodies)
            {
                if (body.IsStar)
                {
                    var bodyMessage = ListInterestingStars(body);
                    if (bodyMessage != null)
                        messages.Add(bodyMessage);
                }
                else if (body.IsPlanet)
                {
                    var bodyMessage = ListInterestingBody(body);
                    if (bodyMessage != null)
                        messages.Add(bodyMessage);
                }
            }
            return new CombinedSpeechMessage(messages);
        }

        /// <summary>
        /// Returns null for non-stars and for the listed ordinary subtypes. Any other subtype is
        /// announced, including one that is unrecognized or worded differently, because the switch
        /// matches exact, case-sensitive strings.
        /// </summary>
        SpeechMessage ListInterestingStars(Body star)
        {
            if (star.IsStar == false) return null;

            bool isInteresting = star.SubType switch
            {
                "O (Blue-White) Star" => false,
                "B (Blue-White) Star" => false,
                "A (Blue-White) Star" => false,
                "F (White) Star" => false,
                "G (White-Yellow) Star" => false,
                "K (Yellow-Orange) Star" => false,
                "M (Red dwarf) Star" => false,
                "L (Brown dwarf) Star" => false,
                "T (Brown dwarf) Star" => false,
                "Y (Brown dwarf) Star" => false,
                "T Tauri Star" => false,
                _ => true,
            };
            if (!isInteresting) return null;

            var sysName = Speech.CleanGalacticName(star.Name, _language);
            var starType = Speech.TranslateStarType(star.SubType, 1, _language);
            return new SpeechMessage("ShipAI_NavBeacon_InterestingStar", sysName, starType);
        }
        /// <summary>
        /// Returns null for non-planets and empty subtypes. Otherwise it computes four flags and
        /// returns the first matching template in priority order: type+gravity+bio, then
        /// gravity+bio, type+bio, type+gravity, then each flag alone. The ringed gas giant case is
        /// checked only when none of these match, and a planet with no flag gives null. Example: a
        /// landable water world with gravity 2.5 and genus signals takes TypeGravBio.
        /// </summary>
        SpeechMessage ListInterestingBody(Body body)
        {
            if (body.IsPlanet == false) return null;
            if (string.IsNullOrEmpty(body.SubType)) return null;

            // Conditions:
            // Type bools
            bool type = body.SubType.ToLowerInvariant() switch
            {
                var x when x.StartsWith("earth") => true,
                "water world" => true,
                _ => false,
            };
            // Gravity > 2 and landable
            bool gravity = body.IsLandable == true && body.Gravity != null && body.Gravity > 2;
            // Bio signals exist and landable
            bool bio = body.IsLandable == true && body.Signals?.Genuses != null && body.Signals.Genuses.Count > 0;
            // Gas giant with rings
            bool gasGiantWithRings = body.SubType.ToLowerInvariant().Contains("gas giant") && body.Rings != null && body.Rings.Count > 0;

            var planetName = Speech.CleanGalacticName(body.Name, _language);

            // This rule differs from the counting above: here any planet ancestor makes the word
            // "moon", otherwise "planet".
            string wordedType = body.Parents.Any(p => p.Type == ParentType.Planet) ? "moon" : "planet";
            var planetType = Speech.TranslatePlanetType(body.SubType, 1, wordedType, _language);
            // The article comes from Speech.AorAn applied to the translated type. A blank
            // translation is passed on without an article.
            string articledType = string.IsNullOrWhiteSpace(planetType) ? planetType : (Speech.AorAn(planetType, _language) + " " + planetType).Trim();
            // This is null when there are no genuses. It is only used in templates that need bio,
            // and bio already requires at least one genus.
            var bioSigns = ListBioSigns(body.Signals);

            //special cases:
            string wordedGravity = body.Gravity != null ? Speech.NumberToFamiliarWording(body.Gravity.Value, _language) : null;
            // The order of checks matters: moving a single-flag check above a combined one would
            // hide the combined templates.
            if (type && gravity && bio)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_TypeGravBio", planetName, articledType, wordedGravity, bioSigns);
            if (gravity && bio)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_GravBio", planetName, wordedGravity, bioSigns);
            if (type && bio)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_TypeBio", planetName, articledType, bioSigns);
            if (type && gravity)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_TypeGrav", planetName, articledType, wordedGravity);
            if (type)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_Type", planetName, articledType);
            if (gravity)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_Grav", planetName, wordedGravity);
            if (bio)
                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_Bio", planetName, bioSigns);
            if (gasGiantWithRings)
            {
                // The ring descriptions cover every ring, whether or not it has hotspots. Rings is
                // non-null and non-empty here because gasGiantWithRings requires both.
                SpeechMessage ringHotspotPhrases = BuildJoinedPhrases(body.Rings.Select(r => BuildRingPhraseFromPlanetRing(r, _language)));

                List<SpeechMessage> ringHotspotStrings = new List<SpeechMessage>();
                foreach (var ring in body.Rings ?? [])
                {
                    // Hotspot names come from the ring's own signal map first. If that yields
                    // none, the body's map is used, leaving out keys that start with "$" and
                    // GeologicalFeature.
                    var ringType = ring.Signals?.SignalsMap?.Keys?.Where(k => !string.IsNullOrEmpty(k))?.ToList();
                    if (ringType == null || ringType.Count == 0)
                    {
                        if (body.Signals?.SignalsMap != null)
                            ringType = body.Signals.SignalsMap.Keys
                                .Where(k => !string.IsNullOrEmpty(k) && !k.StartsWith("$") && !string.Equals(k, "GeologicalFeature", StringComparison.OrdinalIgnoreCase))
                                .ToList();
                    }
                    if (ringType != null && ringType.Count > 0)
                    {
                        var hotspotMessages = ringType.Select(k => new LiteralSpeechMessage(Speech.CleanGalacticName(k, _language)));
                        SpeechMessage hotspotPhrases = BuildJoinedPhrases(hotspotMessages);
                        var wordedRingName = Speech.CleanGalacticName(ring.Name, _language);
                        SpeechMessage ringHotspotPhrase = new SpeechMessage("ShipAI_RingHotspots", wordedRingName, hotspotPhrases);
                        ringHotspotStrings.Add(ringHotspotPhrase);

                        // Without this stop, the body-level signals would be repeated under every
                        // ring that has no signals of its own.
                        if (ring.Signals == null && body.Signals?.SignalsMap != null)//only one listed or the main body, not both.
                            break;
                    }
                }

                // The hotspot template is chosen when at least one ring produced a hotspot phrase.
                // Both templates pass the reserve level, or an Unknown message when it is null.
                if (ringHotspotStrings.Count > 0)
                    return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_GasGiantRingsWithHotspots", planetName, articledType, ringHotspotPhrases, (object)body.ReserveLevel ?? new SpeechMessage("ShipAI_Unknown"), new CombinedSpeechMessage(ringHotspotStrings));

                return new SpeechMessage("ShipAI_NavBeacon_InterestingPlanet_GasGiantRings", planetName, articledType, ringHotspotPhrases, (object)body.ReserveLevel ?? new SpeechMessage("ShipAI_Unknown"));
            }

            return null;
        }
        /// <summary>
        /// Returns null when there are no genuses. Otherwise each genus is translated and the
        /// results are joined by BuildJoinedPhrases.
        /// </summary>
        SpeechMessage ListBioSigns(Signals signals)
        {
            if (signals == null || signals.Genuses == null || signals.Genuses.Count == 0) return null;

            return BuildJoinedPhrases(signals.Genuses.Select(g => new LiteralSpeechMessage(Speech.TranslateGenus(g, _language))));
        }

        /// <summary>
        /// Maps a ring class to a spoken ring kind, with or without an indefinite article.
        /// </summary>
        public static SpeechMessage RingClassToKind(string ringClass, bool includeArticle = true)
        {
            if (string.IsNullOrEmpty(ringClass))
                return new SpeechMessage(includeArticle ? "RingKind_Default" : "RingKind_Default_NoArticle");

            // A ring class not found in the map is cleaned instead. For example,
            // "eRingClass_Metal_Rich" becomes "Metal_Rich", then "metal_rich", then "metal-rich",
            // which matches the case below.
            if (!SpeechResources.RingKindNormalizationMap.TryGetValue(ringClass, out string composition))
            {
                // Strip common prefixes for unknown values, lower-case and convert underscores to hyphens
                var cleaned = ringClass.Replace("eRingClass_", "", StringComparison.OrdinalIgnoreCase)
                                        .ToLowerInvariant()
                                        .Replace('_', '-');
                composition = cleaned;
            }
            // Four compositions get keyed messages with or without an article. Anything else is
            // spoken literally, with a leading article removed when includeArticle is false.
            switch (composition)
            {
                case "icy":
                    return new SpeechMessage(includeArticle ? "RingKind_Icy" : "RingKind_Icy_NoArticle");
                case "metal-rich":
                    return new SpeechMessage(includeArticle ? "RingKind_MetalRich" : "RingKind_MetalRich_NoArticle");
                case "metallic":
                    return new SpeechMessage(includeArticle ? "RingKind_Metallic" : "RingKind_Metallic_NoArticle");
                case "rocky":
                    return new SpeechMessage(includeArticle ? "RingKind_Rocky" : "RingKind_Rocky_NoArticle");
                default:
                    return new LiteralSpeechMessage(StripIndefiniteArticle(composition, includeArticle));
            }
        }

        /// <summary>
        /// Removes leading 'a' / 'an' when includeArticle is false.
        /// </summary>
        private static string StripIndefiniteArticle(string value, bool includeArticle)
        {
            if (includeArticle || string.IsNullOrWhiteSpace(value)) return value;
            // Example: "an icy ring" becomes "icy ring". Checking "a " first is harmless, because
            // "an " never starts with "a ".
            if (value.StartsWith("a ", StringComparison.InvariantCultureIgnoreCase)) return value.Substring(2);
            if (value.StartsWith("an ", StringComparison.InvariantCultureIgnoreCase)) return value.Substring(3);
            return value;
        }

        /// <summary>
        /// Returns normalized atmosphere composition:
        /// - For composition strings ending with " atmosphere", strips the suffix.
        /// - Otherwise returns input.
        /// </summary>
        private static string NormalizeComposition(string composition)
        {
            if (string.IsNullOrEmpty(composition)) return composition;

            // Strip " atmosphere" suffix if present
            const string atmoSuffix = " atmosphere";
            // The match ignores case and needs the leading space. For example, "Thin carbonic
            // atmosphere" becomes "Thin carbonic", while "Nitrogen" is returned unchanged.
            if (composition.EndsWith(atmoSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return composition.Substring(0, composition.Length - atmoSuffix.Length).Trim();
            }

            // Otherwise, return as-is
            return composition;
        }

        /// <summary>
        /// Returns "thin" or "thick" if atmosphere thickness is determinable,
        /// else returns null.
        /// </summary>
        public static string DetermineThickness(Body body, ScanEvent.ScanEventArgs e, bool isGasGiant)
        {
            // Gas giants never get a thickness. For other bodies, a known surface pressure below
            // 0.1 gives thin and above 2.0 gives thick. Null pressure, or a pressure from 0.1 to
            // 2.0 inclusive, returns null, which means normal.
            if (isGasGiant)
                return null;

            if (body.SurfacePressure != null)
            {
                if (body.SurfacePressure < 0.1)
                    return "thin";
                if (body.SurfacePressure > 2.0)
                    return "thick";
            }

            return null;
        }

        public class AtmosphereDescriptor
        {
            /// <summary>
            /// Atmosphere composition display name (e.g. "Nitrogen atmosphere" or "Thin carbonic atmosphere")
            /// </summary>
            public string Composition { get; set; }

            /// <summary>
            /// 'thin', 'thick' or null for normal
            /// </summary>
            public string Thickness { get; set; }
        }

        /// <summary>
        /// Given an atmosphere descriptor, formats a speech message by composition, thickness, and language. 
        /// </summary>
        public static SpeechMessage BuildAtmospherePhrase(AtmosphereDescriptor descriptor, CultureInfo language)
        {
            if (string.IsNullOrEmpty(descriptor?.Composition))
                return LiteralSpeechMessage.Empty;

            var composition = NormalizeComposition(descriptor.Composition);
            if (string.IsNullOrEmpty(composition))
                return LiteralSpeechMessage.Empty;

            // Thickness is compared case-sensitively, so any value other than "thick" or "thin"
            // uses the normal template. Only the normal template gets an indefinite article; the
            // thick and thin templates take the bare composition.
            string key = "ShipAI_Scan_NormalAtmosphere";
            if (descriptor.Thickness == "thick")
                key = "ShipAI_Scan_ThickAtmosphere";
            if (descriptor.Thickness == "thin")
                key = "ShipAI_Scan_ThinAtmosphere";

            object composedComposition = composition;
            if (string.Equals(key, "ShipAI_Scan_NormalAtmosphere", StringComparison.Ordinal))
                composedComposition = Speech.AddIndefiniteArticle(composition, language);

            return new SpeechMessage(key, composedComposition);
        }

        public static SpeechMessage BuildRingPhraseFromPlanetRing(PlanetRing ring, CultureInfo language)
        {
            // Convert inner and outer radii from meters to km
            const double lsToKm = 1000d;

            // Both radii are divided by 1000, and the width is clamped at 0 when outer is below
            // inner. For example, radii of 70,000,000 and 75,000,000 give 70,000 and 75,000, so
            // the width is 5,000.
            double innerKm = ring.InnerRad / lsToKm;
            double outerKm = ring.OuterRad / lsToKm;

            double width = Math.Max(0, outerKm - innerKm);

            string widthWords = Speech.NumberToFamiliarWording(width, language);

            // The default includeArticle of true makes the kind carry its indefinite article.
            SpeechMessage kind = RingClassToKind(ring.RingClass);

            return new SpeechMessage("ShipAI_RingPhrase", kind, widthWords);
        }

        // Overload for SPANSH Body/Ring
        public static SpeechMessage BuildRingPhraseFromPlanetRing(EDDBInfo.Models.Spansh.Ring ring, CultureInfo language)
        {
            // Spansh rings are in meters (radius), but may be fractional.
            // Convert to km as for EDSM:
            const double mToKm = 1000d;

            // This uses the same arithmetic as the other overload, with the ring's Type passed as
            // its ring class.
            double innerKm = ring.InnerRadius / mToKm;
            double outerKm = ring.OuterRadius / mToKm;

            double width = Math.Max(0, outerKm - innerKm);

            string widthWords = Speech.NumberToFamiliarWording(width, language);

            SpeechMessage kind = RingClassToKind(ring.Type);

            return new SpeechMessage("ShipAI_RingPhrase", kind, widthWords);
        }

        /// <summary>
        /// Joins a list of SpeechMessage messages using language-appropriate conjunctions.
        /// E.g., "icy gray wide ring", "angular crescent-shaped ring", "moonlight selkie bottlenose ring and siren waxy-flower cylindroid ring"
        /// </summary>
        public static SpeechMessage BuildJoinedPhrases(IEnumerable<SpeechMessage> phrases)
        {
            // Returns null for null or empty input and a single item unchanged. Two items become
            // item one plus And(item two). Three or more put ItemWithComma on every item but the
            // last, which gets And. For example, [A, B, C] becomes ItemWithComma(A),
            // ItemWithComma(B), And(C).
            if (phrases == null || !phrases.Any()) return null;
            var list = phrases.ToList();
            if (list.Count == 1)
                return list[0];

            if (list.Count == 2)
                return new SingleLineCombinedSpeechMessage(list[0], new SpeechMessage("ShipAI_And", list[1]));

            List<SpeechMessage> temp = new List<SpeechMessage>();
            for (int i = 0; i < list.Count; i++)
            {
                if (i < list.Count - 1)
                    temp.Add(new SpeechMessage("ShipAI_ItemWithComma", list[i]));
                else
                    temp.Add(new SpeechMessage("ShipAI_And", list[i]));
            }

            return new SingleLineCombinedSpeechMessage(temp);
        }
    }
}
