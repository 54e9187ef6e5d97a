using System.Globalization;
using System.Text.RegularExpressions;

namespace EliteG19s.Utilities
{
    /// <summary>
    /// Builds the spoken form of numbers, names and game terms in the speaker's language, from the
    /// word tables in <see cref="SpeechResources"/> (en, es, de, fr; other languages use English).
    /// </summary>
    public static class Speech
    {
        /// <summary>Source of a star type name: <see cref="Body"/> is a body sub type such as "K (Yellow-Orange) Star".</summary>
        public enum StarType { Body }

        private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

        /// <summary>The table of the culture's language, else the English one.</summary>
        internal static T ForCulture<T>(Dictionary<CultureInfo, T> map, CultureInfo culture)
        {
            string lang = culture?.TwoLetterISOLanguageName;
            foreach (var pair in map)
                if (string.Equals(pair.Key.TwoLetterISOLanguageName, lang, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            return map.TryGetValue(English, out var english) ? english : default;
        }

        /// <summary>Two-letter language whose tables are used: en, es, de or fr.</summary>
        private static string Lang(CultureInfo culture)
        {
            string lang = culture?.TwoLetterISOLanguageName ?? "en";
            return SpeechResources.UnitsMap.Keys.Any(k => k.TwoLetterISOLanguageName == lang) ? lang : "en";
        }

        private static string Normalize(string key) => Regex.Replace(key ?? string.Empty, @"[\s\-_]", string.Empty).ToLowerInvariant();

        /// <summary>Looks the key up ignoring case, spaces, hyphens and underscores; the language's table first, then English; null when absent.</summary>
        private static string Lookup(Dictionary<CultureInfo, Dictionary<string, string>> map, CultureInfo culture, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;
            string wanted = Normalize(key);
            foreach (var table in new[] { ForCulture(map, culture), ForCulture(map, English) })
            {
                if (table == null) continue;
                if (table.TryGetValue(key, out var exact)) return exact;
                foreach (var pair in table)
                    if (Normalize(pair.Key) == wanted) return pair.Value;
            }
            return null;
        }

        // ---- numbers ----

        /// <summary>
        /// A number as people say it: whole numbers exactly ("two hundred and five"), large ones
        /// rounded ("about twelve thousand", "one and a half million"), small fractions as
        /// fractions ("a third" → "one third") and others with one decimal ("four point two").
        /// </summary>
        public static string NumberToFamiliarWording(double value, CultureInfo culture)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(culture ?? English);
            var words = ForCulture(SpeechResources.NumberToWordsMap, culture);
            if (value < 0)
                return words["minus"] + " " + NumberToFamiliarWording(-value, culture);
            string lang = Lang(culture);
            double whole = Math.Round(value);
            if (Math.Abs(value - whole) < 1e-9 && value < 1000)
                return Whole((long)whole, lang);

            if (value >= 1000)
            {
                var (scale, scaleWord) = value >= 1e9 ? (1e9, "billion") : value >= 1e6 ? (1e6, "million") : (1e3, "thousand");
                double count = value / scale;
                double rounded = count < 10 ? Math.Round(count * 2) / 2 : Math.Round(count);
                string text = rounded % 1 != 0
                    ? Whole((long)Math.Floor(rounded), lang) + " " + words["and_half"] + " " + words[scaleWord]
                    : ScaleCount((long)rounded, scaleWord, lang) + words[scaleWord];
                return Math.Abs(rounded * scale - value) >= 0.5 ? words["about"] + " " + text : text;
            }

            if (value < 1)
            {
                var denominators = ForCulture(SpeechResources.DenominatorPhrasesMap, culture);
                var numerators = ForCulture(SpeechResources.NumeratorMap, culture);
                for (int d = 2; d <= 12; d++)
                {
                    int n = (int)Math.Round(value * d);
                    if (n < 1 || n >= d || Math.Abs(value - (double)n / d) > 0.01) continue;
                    if (!denominators.TryGetValue(d + (n == 1 ? "_singular" : "_plural"), out var phrase)
                        && !denominators.TryGetValue(d + "_singular", out phrase))
                        continue;
                    string text = numerators[n] + " " + phrase;
                    return Math.Abs(value - (double)n / d) > 0.005 ? words["about"] + " " + text : text;
                }
                return Decimal(value, 2, lang, words);
            }

            if (value < 10)
            {
                double tenths = Math.Round(value, 1);
                if (tenths % 1 == 0) return Whole((long)tenths, lang);
                if (Math.Abs(tenths % 1 - 0.5) < 1e-9) return Whole((long)Math.Floor(tenths), lang) + " " + words["and_half"];
                return Decimal(tenths, 1, lang, words);
            }
            string rest = Whole((long)whole, lang);
            return Math.Abs(value - whole) >= 0.05 ? words["about"] + " " + rest : rest;
        }

        /// <summary>The whole part in words, then "point" and the decimals digit by digit ("O point O seven").</summary>
        private static string Decimal(double value, int decimals, string lang, Dictionary<string, string> words)
        {
            var units = ForCulture(SpeechResources.UnitsMap, CultureInfo.GetCultureInfo(lang));
            string digits = Math.Round(value, decimals).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
            int dot = digits.IndexOf('.');
            if (dot < 0) return Whole((long)Math.Round(value), lang);
            long integer = long.Parse(digits.Substring(0, dot), CultureInfo.InvariantCulture);
            string head = integer == 0 ? words["o"] : Whole(integer, lang);
            var tail = digits.Substring(dot + 1).Select(c => c == '0' ? words["o"] : units[c - '0']);
            return head + " " + words["point"] + " " + string.Join(" ", tail);
        }

        /// <summary>A whole number in words in the language (en, es, de or fr).</summary>
        private static string Whole(long n, string lang)
        {
            var culture = CultureInfo.GetCultureInfo(lang);
            var words = ForCulture(SpeechResources.NumberToWordsMap, culture);
            var units = ForCulture(SpeechResources.UnitsMap, culture);
            var tens = ForCulture(SpeechResources.TensMap, culture);
            if (n == 0) return words["zero"];
            foreach (var (scale, key) in new[] { (1_000_000_000L, "billion"), (1_000_000L, "million"), (1_000L, "thousand") })
            {
                if (n < scale) continue;
                long rest = n % scale;
                return ScaleCount(n / scale, key, lang) + words[key] + (rest > 0 ? " " + Whole(rest, lang) : string.Empty);
            }
            if (n >= 100)
            {
                long h = n / 100, rest = n % 100;
                string hundreds = lang switch
                {
                    "es" => h == 1 ? (rest == 0 ? "cien" : "ciento") : units[h] + " " + words["hundred"],
                    "fr" => h == 1 ? words["hundred"] : units[h] + " " + words["hundred"],
                    "de" => (h == 1 ? "ein" : units[h]) + words["hundred"],
                    _ => units[h] + " " + words["hundred"],
                };
                if (rest == 0) return hundreds;
                return hundreds + (lang == "en" ? " " + words["and"] + " " : " ") + Whole(rest, lang);
            }
            if (n < 20) return units[n];
            long t = n / 10, u = n % 10;
            switch (lang)
            {
                case "es": return u == 0 ? tens[t] : tens[t] + " " + words["and"] + " " + units[u];
                case "de": return u == 0 ? tens[t] : (u == 1 ? "ein" : units[u]) + words["and"] + tens[t];
                case "fr":
                    if (t == 7 || t == 9) return tens[t - 1] + (n == 71 ? " " + words["and"] + " " : "-") + units[10 + u];
                    if (u == 0) return t == 8 ? tens[t] + "s" : tens[t];
                    return u == 1 && t < 8 ? tens[t] + " " + words["and"] + " " + units[u] : tens[t] + "-" + units[u];
                default: return u == 0 ? tens[t] : tens[t] + "-" + units[u];
            }
        }

        /// <summary>The count in front of a scale word, with its space: "one ", but "mil"/"mille" alone and "ein " rather than "eins ".</summary>
        private static string ScaleCount(long count, string key, string lang)
        {
            if (count != 1 || lang == "en")
                return Whole(count, lang) + " ";
            return key == "thousand" && lang != "de" ? string.Empty : ForCulture(SpeechResources.NumeratorMap, CultureInfo.GetCultureInfo(lang))[1] + " ";
        }

        /// <summary>A population in short form: 950, 12.5K, 3.2M, 1.1B.</summary>
        public static string FormatCompactPopulation(long population, CultureInfo culture)
        {
            culture ??= English;
            var suffixes = ForCulture(SpeechResources.CompactPopulationMap, culture);
            foreach (var (scale, key) in new[] { (1e9, "billion"), (1e6, "million"), (1e3, "thousand") })
                if (Math.Abs(population) >= scale)
                    return (population / scale).ToString("0.#", culture) + suffixes[key];
            return population.ToString("N0", culture);
        }

        // ---- articles ----

        /// <summary>The indefinite article for the word: "a"/"an" in English, the language's "one" otherwise.</summary>
        public static string AorAn(string word, CultureInfo culture)
        {
            if (Lang(culture) != "en")
                return ForCulture(SpeechResources.NumeratorMap, culture)[1];
            string w = (word ?? string.Empty).TrimStart(' ', '"', '\'', '(');
            if (w.Length == 0) return "a";
            string lower = w.ToLowerInvariant();
            if (char.IsDigit(w[0]))
                return Regex.IsMatch(w, @"^(8|1[18](\D|$|\d{3}(\D|$)))") ? "an" : "a";
            if (Regex.IsMatch(w, @"^[A-Z]([A-Z]|\b|-)"))
                return "aefhilmnorsx".IndexOf(lower[0]) >= 0 ? "an" : "a";
            if (Regex.IsMatch(lower, @"^(uni|use|usu|uti|one|once|eu|ewe)")) return "a";
            if (Regex.IsMatch(lower, @"^(hour|honest|honou?r|heir)")) return "an";
            return SpeechResources.Vowels.Contains(lower[0]) ? "an" : "a";
        }

        /// <summary>The text with its indefinite article in front: "an icy body".</summary>
        public static string AddIndefiniteArticle(string text, CultureInfo culture)
            => string.IsNullOrWhiteSpace(text) ? text : AorAn(text, culture) + " " + text;

        // ---- names ----

        /// <summary>
        /// A galactic name as it should be spoken: catalogue prefixes and known names respelled
        /// ("2MASS" → "too mass"), sector letters and single letters spelled out, symbols worded.
        /// </summary>
        public static string CleanGalacticName(string name, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;
            var starNames = ForCulture(SpeechResources.StarNamesMap, culture);
            var phonemes = ForCulture(SpeechResources.PhonemesMap, culture);
            var symbols = ForCulture(SpeechResources.SymbolReplacementsMap, culture);
            string text = name.Trim();
            foreach (var pair in starNames.Where(p => p.Key.Contains(' ')))
                text = Regex.Replace(text, @"\b" + Regex.Escape(pair.Key) + @"\b", pair.Value, RegexOptions.IgnoreCase);

            var spoken = new List<string>();
            foreach (var token in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string lower = token.ToLowerInvariant();
                if (SpeechResources.NameAbbreviationsMap.TryGetValue(lower, out var expanded)) spoken.Add(expanded);
                else if (starNames.TryGetValue(lower, out var star)) spoken.Add(star);
                else if (phonemes != null && phonemes.TryGetValue(lower, out var phoneme)) spoken.Add(phoneme);
                else if (Regex.IsMatch(token, @"^[A-Za-z]{1,3}-[A-Za-z]$") || Regex.IsMatch(token, @"^[A-Z]$"))
                    spoken.Add(SpellLetters(token, culture));
                else if (Regex.IsMatch(token, @"^[a-hA-H]\d+(-\d+)?$"))
                    spoken.Add(SpellLetters(token.Substring(0, 1), culture) + " " + token.Substring(1).Replace("-", " "));
                else
                    spoken.Add(symbols.Aggregate(token, (current, s) => current.Replace(s.Key, s.Value)));
            }
            return Regex.Replace(string.Join(" ", spoken), @"\s+", " ").Trim();
        }

        /// <summary>The spoken form of a galactic name together with the name as written, for subtitles.</summary>
        public static SpeechSubtitlePair CleanGalacticNamePair(this string name, CultureInfo culture)
            => new SpeechSubtitlePair(CleanGalacticName(name, culture), name);

        private static string SpellLetters(string letters, CultureInfo culture)
        {
            var pronounced = ForCulture(SpeechResources.PronouncedLetterMap, culture);
            return string.Join(" ", letters.Where(char.IsLetter).Select(c =>
                pronounced.TryGetValue(c.ToString(), out var p) ? p : char.ToUpperInvariant(c).ToString()));
        }

        /// <summary>
        /// Free text (a ship name, a message) made speakable: respelled words, expanded
        /// abbreviations and corrected misspellings; game words in the ignore list stay as written.
        /// </summary>
        public static string CreateSpeakableText(string text, CultureInfo culture) => Speakable(text, culture, respell: true);

        private static string Speakable(string text, CultureInfo culture, bool respell)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            var ignored = ForCulture(SpeechResources.IgnoredWordsMap, culture);
            var tables = new[]
            {
                respell ? ForCulture(SpeechResources.PhonemesMap, culture) : null,
                ForCulture(SpeechResources.AbbreviationsMap, culture),
                ForCulture(SpeechResources.MisspellingsMap, culture),
            };
            return Regex.Replace(text, @"[\p{L}\p{N}']+", match =>
            {
                string lower = match.Value.ToLowerInvariant();
                if (ignored != null && ignored.Contains(lower))
                    return match.Value;
                foreach (var table in tables)
                    if (table != null && table.TryGetValue(lower, out var replacement))
                        return replacement;
                return match.Value;
            });
        }

        /// <summary>
        /// The text prepared for the speech service in the given voice; GetSsml() gives the SSML
        /// document, with respellings as SSML substitutions. The wording has no random variation,
        /// so <paramref name="random"/> is not drawn from.
        /// </summary>
        public static SsmlSpeech CreateSpeech(string text, string voiceShortName, double rate = 0, double pitch = 0,
            CultureInfo culture = null, Random random = null, bool emergency = false, IEnumerable<string> allowedSubsts = null)
            => new SsmlSpeech(Speakable(text, culture, respell: false), voiceShortName, rate, pitch, culture ?? English, emergency, allowedSubsts);

        // ---- game terms ----

        /// <summary>A planet sub type in words, "@" in the table standing for the noun ("planet"/"moon"); English plural when count is not 1.</summary>
        public static string TranslatePlanetType(string subType, int count, string noun, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(subType))
                return subType;
            string nounText = Lookup(SpeechResources.PlanetTypeTranslationsMap, culture, noun) ?? noun;
            string text = (Lookup(SpeechResources.PlanetTypeTranslationsMap, culture, subType) ?? subType).Replace("@", nounText);
            return count != 1 && Lang(culture) == "en" ? PluralizeEnglish(text) : text;
        }

        /// <summary>A star sub type in words ("Kay-class yellow-orange star"); English plural when count is not 1.</summary>
        public static string TranslateStarType(string starType, int count, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(starType))
                return starType;
            string text = Lookup(SpeechResources.StarTypeTranslationsMap, culture, starType) ?? starType;
            return count != 1 && Lang(culture) == "en" ? PluralizeEnglish(text) : text;
        }

        public static string TranslateStarType(string starType, StarType source, CultureInfo culture)
            => TranslateStarType(starType, 1, culture);

        private static string PluralizeEnglish(string phrase)
        {
            int with = phrase.IndexOf(" with ", StringComparison.Ordinal);
            string head = with < 0 ? phrase : phrase.Substring(0, with), tail = with < 0 ? string.Empty : phrase.Substring(with);
            int space = head.LastIndexOf(' ');
            string last = head.Substring(space + 1), lower = last.ToLowerInvariant();
            if (lower.EndsWith("y") && lower.Length > 1 && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
                last = last.Substring(0, last.Length - 1) + "ies";
            else if (Regex.IsMatch(lower, "(s|x|ch|sh)$"))
                last += "es";
            else
                last += "s";
            return head.Substring(0, space + 1) + last + tail;
        }

        /// <summary>A genus codex name ("$Codex_Ent_Bacterial_Genus_Name;") in words ("Bacteria").</summary>
        public static string TranslateGenus(string genus, CultureInfo culture)
            => Lookup(SpeechResources.GenusTranslationsMap, culture, genus) ?? genus;

        /// <summary>A volcanism description ("major water geysers") with each known term in the language.</summary>
        public static string TranslateVolcanism(string volcanism, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(volcanism))
                return volcanism;
            var table = ForCulture(SpeechResources.VolcanismTranslationsMap, culture);
            string text = volcanism.ToLowerInvariant();
            foreach (var pair in table.OrderByDescending(p => p.Key.Length))
                text = Regex.Replace(text, @"\b" + Regex.Escape(pair.Key) + @"\b", pair.Value);
            return text;
        }

        /// <summary>A government ("Democracy" or "$government_Democracy;") as its adjective ("democratic").</summary>
        public static string TranslateGovernment(string government, CultureInfo culture)
        {
            string name = StripSymbol(government, "$government_");
            return Lookup(SpeechResources.GovernmentTranslationsMap, culture, name) ?? name;
        }

        /// <summary>"an agricultural economy", or with a second economy "an agricultural and industrial economy"; null without a primary economy.</summary>
        public static string FormatEconomy(string primaryEconomy, string secondaryEconomy, CultureInfo culture)
        {
            string primary = EconomyWords(primaryEconomy, culture);
            if (primary == null)
                return null;
            var combiners = ForCulture(SpeechResources.EconomyCombinerWordsMap, culture);
            string secondary = EconomyWords(secondaryEconomy, culture);
            if (secondary == null || secondary == primary)
                return primary + " " + combiners["economy"];
            int space = secondary.IndexOf(' ');
            return primary + " " + combiners["and"] + " " + (space > 0 ? secondary.Substring(space + 1) : secondary) + " " + combiners["economy"];
        }

        private static string EconomyWords(string economy, CultureInfo culture)
        {
            string name = StripSymbol(economy, "$economy_");
            if (string.IsNullOrWhiteSpace(name) || name.Equals("None", StringComparison.OrdinalIgnoreCase))
                return null;
            return Lookup(SpeechResources.EconomyTranslationsMap, culture, name) ?? AddIndefiniteArticle(name.ToLowerInvariant(), culture);
        }

        /// <summary>"$economy_HighTech;" → "HighTech"; other text unchanged.</summary>
        private static string StripSymbol(string value, string prefix)
        {
            if (value == null || !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return value;
            return value.Substring(prefix.Length).TrimEnd(';');
        }
    }
}
