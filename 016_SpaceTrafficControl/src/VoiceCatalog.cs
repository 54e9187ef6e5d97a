/*
 * Filters a list of voices down to the ones offered for a target language. GetSelectableVoices
 * first drops null entries and any voice whose ShortName is in the exclusion set. It then keeps
 * the multilingual voices and those sharing the target's two-letter language, and adds the voices
 * named by the optional preferred-locale map. SortDistinct then removes duplicate ShortNames and
 * orders the result by name. Beyond the read-only exclusion set, the class holds no state between
 * calls.
 */
namespace SpaceTrafficControl
{
    using EdgeTTS;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public static class VoiceCatalog
    {
        /// <summary>
        /// ShortNames that never appear in the returned lists; the comparer ignores case, so a
        /// differently cased ShortName is still excluded.
        /// </summary>
        private static readonly HashSet<string> DisallowedVoiceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ka-GE-EkaNeural",
            "ka-GE-GiorgiNeural",
            "mn-MN-BataaNeural",
            "mn-MN-YesuiNeural",
            "af-ZA-AdriNeural",
            "af-ZA-WillemNeural",
            "am-ET-AmehaNeural",
            "am-ET-MekdesNeural",
            "ar-AE-FatimaNeural",
            "ar-AE-HamdanNeural",
            "ar-BH-AliNeural",
            "ar-BH-LailaNeural",
            "ar-DZ-AminaNeural",
            "ar-DZ-IsmaelNeural",
            "ar-EG-SalmaNeural",
            "ar-EG-ShakirNeural",
            "ar-IQ-BasselNeural",
            "ar-IQ-RanaNeural",
            "ar-JO-SanaNeural",
            "ar-JO-TaimNeural",
            "ar-KW-FahedNeural",
            "ar-KW-NouraNeural",
            "ar-LB-LaylaNeural",
            "ar-LB-RamiNeural",
            "ar-LY-ImanNeural",
            "ar-LY-OmarNeural",
            "ar-MA-JamalNeural",
            "ar-MA-MounaNeural",
            "ar-OM-AbdullahNeural",
            "ar-OM-AyshaNeural",
            "ar-QA-AmalNeural",
            "ar-QA-MoazNeural",
            "ar-SA-HamedNeural",
            "ar-SA-ZariyahNeural",
            "ar-SY-AmanyNeural",
            "ar-SY-LaithNeural",
            "ar-TN-HediNeural",
            "ar-TN-ReemNeural",
            "ar-YE-MaryamNeural",
            "ar-YE-SalehNeural",
            "az-AZ-BabekNeural",
            "az-AZ-BanuNeural",
            "bs-BA-GoranNeural",
            "bs-BA-VesnaNeural",
            "ca-ES-EnricNeural",
            "ca-ES-JoanaNeural",
            "cy-GB-AledNeural",
            "cy-GB-NiaNeural",
            "de-CH-LeniNeural",
            "es-AR-ElenaNeural",
            "es-AR-TomasNeural",
            "fa-IR-DilaraNeural",
            "ga-IE-ColmNeural",
            "ga-IE-OrlaNeural",
            "gl-ES-RoiNeural",
            "gl-ES-SabelaNeural",
            "id-ID-ArdiNeural",
            "is-IS-GudrunNeural",
            "is-IS-GunnarNeural",
            "iu-Cans-CA-SiqiniqNeural",
            "iu-Cans-CA-TaqqiqNeural",
            "iu-Latn-CA-SiqiniqNeural",
            "iu-Latn-CA-TaqqiqNeural",
            "jv-ID-DimasNeural",
            "jv-ID-SitiNeural",
            "ko-KR-InJoonNeural",
            "ko-KR-SunHiNeural",
            "lo-LA-ChanthavongNeural",
            "lo-LA-KeomanyNeural",
            "lt-LT-LeonasNeural",
            "lt-LT-OnaNeural",
            "lv-LV-EveritaNeural",
            "lv-LV-NilsNeural",
            "ml-IN-MidhunNeural",
            "mr-IN-AarohiNeural",
            "mr-IN-ManoharNeural",
            "mt-MT-GraceNeural",
            "mt-MT-JosephNeural",
            "ps-AF-GulNawazNeural",
            "ps-AF-LatifaNeural",
            "ro-RO-AlinaNeural",
            "ro-RO-EmilNeural",
            "so-SO-MuuseNeural",
            "so-SO-UbaxNeural",
            "sq-AL-AnilaNeural",
            "sq-AL-IlirNeural",
            "su-ID-JajangNeural",
            "su-ID-TutiNeural",
            "sw-KE-RafikiNeural",
            "sw-KE-ZuriNeural",
            "sw-TZ-DaudiNeural",
            "sw-TZ-RehemaNeural",
            "ta-IN-ValluvarNeural",
            "ta-LK-KumarNeural",
            "ta-MY-SuryaNeural",
            "ta-SG-AnbuNeural",
            "uz-UZ-MadinaNeural",
            "uz-UZ-SardorNeural",
            "en-GB-MaisieNeural",
            "en-US-AnaNeural",
            "es-ES-XimenaNeural",
            "es-PY-TaniaNeural",
            "es-VE-PaolaNeural",
            "fr-FR-EloiseNeural",
            "si-LK-SameeraNeural",
            "si-LK-ThiliniNeural",
            "vi-VN-HoaiMyNeural",
            "zh-CN-XiaoyiNeural",
            "zh-CN-YunxiaNeural"
        };

        /// <summary>
        /// Returns a sorted array with no duplicates. The preferred map is looked up with the
        /// target's two-letter language code, using the dictionary's own key comparer. A null map,
        /// or a missing or null entry in it, just skips the preference step.
        /// </summary>
        public static IReadOnlyList<AzureVoice> GetSelectableVoices(
            IEnumerable<AzureVoice> voices,
            CultureInfo targetLanguage,
            IReadOnlyDictionary<string, string[]> preferredVoiceLocales)
        {
            // The ?? gives an empty list when voices is null, so later steps need no null check.
            var availableVoices = voices?
                .Where(voice => voice != null && !DisallowedVoiceNames.Contains(voice.ShortName))
                .ToList() ?? new List<AzureVoice>();
            // With no target language, every allowed voice is returned and both scoping and
            // preferences are skipped.
            if (targetLanguage == null)
            {
                return SortDistinct(availableVoices);
            }

            // The two-letter code, e.g. "de" for de-CH, lets all regional variants of one language
            // match; it is also the key into preferredVoiceLocales.
            var language = targetLanguage.TwoLetterISOLanguageName;
            // Multilingual voices are kept for every target language; a voice with a null Locale
            // can only pass as multilingual.
            var scopedVoices = availableVoices
                .Where(voice => voice.IsMultilingual
                    || string.Equals(voice.Locale?.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (preferredVoiceLocales != null
                && preferredVoiceLocales.TryGetValue(language, out var preferredLocales)
                && preferredLocales != null)
            {
                // Preferred voices are appended even if they are already in scopedVoices;
                // SortDistinct removes the duplicates afterwards.
                foreach (var preferredLocale in preferredLocales)
                {
                    if (string.IsNullOrWhiteSpace(preferredLocale))
                    {
                        continue;
                    }

                    // Trimming lets " en-GB " match the same way as "en-GB".
                    var localeToken = preferredLocale.Trim();
                    // A hyphenated token such as "en-GB" must equal the voice's full locale name,
                    // ignoring case.
                    if (localeToken.Contains('-'))
                    {
                        scopedVoices.AddRange(availableVoices.Where(voice =>
                            string.Equals(voice.Locale?.Name, localeToken, StringComparison.OrdinalIgnoreCase)));
                        continue;
                    }

                    // A two-letter token such as "en" adds every voice of that language, across
                    // all regions.
                    if (localeToken.Length == 2)
                    {
                        scopedVoices.AddRange(availableVoices.Where(voice =>
                            string.Equals(voice.Locale?.TwoLetterISOLanguageName, localeToken, StringComparison.OrdinalIgnoreCase)));
                        continue;
                    }

                    // Any other token is a substring test on the locale name, e.g. "Latn" would
                    // match "iu-Latn-CA". A null Locale yields null, which the == true comparison
                    // treats as no match.
                    scopedVoices.AddRange(availableVoices.Where(voice =>
                        voice.Locale?.Name.Contains(localeToken, StringComparison.OrdinalIgnoreCase) == true));
                }
            }

            // If nothing matched the language or the preferences, this falls back to all allowed
            // voices, so the result is empty only when no allowed voice exists.
            return SortDistinct(scopedVoices.Count > 0 ? scopedVoices : availableVoices);
        }

        /// <summary>
        /// DistinctBy keeps the first voice seen for each ShortName, ignoring case. The sort key
        /// falls back from ShortName to FriendlyName, then Name, then the empty string, so voices
        /// without a ShortName still get a position. ToArray materialises the result once.
        /// </summary>
        private static IReadOnlyList<AzureVoice> SortDistinct(IEnumerable<AzureVoice> voices)
        {
            return voices
                .DistinctBy(voice => voice.ShortName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(voice => voice.ShortName ?? voice.FriendlyName ?? voice.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
