/*
 * Holds fixed word tables for English, Spanish, German and French, used to turn numbers, game
 * identifiers, star and planet names, and chat shorthand into text that can be spoken. Each table
 * is a public static readonly field built once when the class is first used. The readonly modifier
 * only fixes which collection object a field refers to, so an entry added or changed in any table
 * is seen by every caller. Only TranslateGasName contains logic. It reads GasTranslationsMap,
 * matching on the language part of the culture and falling back to English and then to the input
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EliteG19s.Utilities
{
    /// <summary>
    /// Most tables are keyed first by a CultureInfo from GetCultureInfo, so a direct key lookup
    /// matches on culture name: "en" matches the "en" key but "en-US" does not. UnitsMap,
    /// NumeratorMap and TensMap are arrays read by position. For example, UnitsMap English index 13
    /// is "thirteen" and TensMap English index 4 is "forty", so tens indexes run 0 to 9.
    /// RingKindNormalizationMap, IgnoredWordsMap and PronouncedLetterMap ignore case, while the
    /// other string keys are matched case-sensitively. PlanetTypeTranslationsMap values carry an
    /// "@" marker whose position varies by language, such as "icy @" against "@ helado".
    /// </summary>
    public static class SpeechResources
    {
        // Dictionary mapping units to numeric text in different languages
        public static readonly Dictionary<System.Globalization.CultureInfo, string[]> UnitsMap = new Dictionary<System.Globalization.CultureInfo, string[]>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new[]
                    {"O", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new[]
                    { "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new[]
                    { "null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new[]
                    {"zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"}
                }
            };

        // Dictionary mapping numerator values to numeric text in different languages
        public static readonly Dictionary<System.Globalization.CultureInfo, string[]> NumeratorMap = new Dictionary<System.Globalization.CultureInfo, string[]>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new[]
                    { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new[]
                    { "cero", "un", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez", "once", "doce"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new[]
                    { "null", "ein", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn", "elf", "zwölf"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new[]
                    { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze"}
                }
            };

        // Dictionary mapping tens to numeric text in different languages
        public static readonly Dictionary<System.Globalization.CultureInfo, string[]> TensMap = new Dictionary<System.Globalization.CultureInfo, string[]>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new[]
                    { "O", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new[]
                    { "cero", "diez", "veinte", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new[]
                    { "null", "zehn", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig", "achtzig", "neunzig"}
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new[]
                    { "zéro", "dix", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante-dix", "quatre-vingt", "quatre-vingt-dix"}
                }
            };

        // Number word translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> NumberToWordsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "zero", "zero" }, { "o", "O" }, { "minus", "negative" },
                        { "hundred", "hundred" }, { "thousand", "thousand" }, { "million", "million" }, { "billion", "billion" },
                        { "and", "and" }, { "and_half", "and a half" }, { "about", "about" }, { "point", "point" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "zero", "cero" }, { "o", "cero" }, { "minus", "menos" },
                        { "hundred", "cientos" }, { "thousand", "mil" }, { "million", "milliones" }, { "billion", "mil milliones" },
                        { "and", "y" }, { "and_half", "y medio" }, { "about", "alrededor de" }, { "point", "coma" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "zero", "null" }, { "o", "null" }, { "minus", "minus" },
                        { "hundred", "hundert" }, { "thousand", "tausend" }, { "million", "Million" }, { "billion", "Milliarde" },
                        { "and", "und" }, { "and_half", "und ein halb" }, { "about", "etwa" }, { "point", "Komma" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "zero", "zéro" }, { "o", "zéro" }, { "minus", "moins" },
                        { "hundred", "cent" }, { "thousand", "mille" }, { "million", "million" }, { "billion", "milliard" },
                        { "and", "et" }, { "and_half", "et demi" }, { "about", "environ" }, { "point", "virgule" }
                    }
                }
            };

        // Compact population representation for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> CompactPopulationMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "thousand", "K" }, { "million", "M" }, { "billion", "B" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "thousand", "K" }, { "million", "M" }, { "billion", "B" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "thousand", "K" }, { "million", "M" }, { "billion", "B" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "thousand", "K" }, { "million", "M" }, { "billion", "B" }
                    }
                }
            };

        // Dictionary mapping atmosphere types to their translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            AtmosphereTypeTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "NoAtmosphere", "no atmosphere" },
                        { "SuitableForWaterBasedLife", "suitable for water-based life" },
                        { "AmmoniaAndOxygen", "ammonia and oxygen" },
                        { "Ammonia", "ammonia" },
                        { "Water", "water" },
                        { "CarbonDioxide", "carbon dioxide" },
                        { "SulphurDioxide", "sulphur dioxide" },
                        { "Nitrogen", "nitrogen" },
                        { "WaterRich", "water-rich" },
                        { "MethaneRich", "methane-rich" },
                        { "AmmoniaRich", "ammonia-rich" },
                        { "CarbonDioxideRich", "carbon dioxide-rich" },
                        { "Methane", "methane" },
                        { "Helium", "helium" },
                        { "SilicateVapour", "silicate vapour" },
                        { "MetallicVapour", "metallic vapour" },
                        { "NeonRich", "neon-rich" },
                        { "ArgonRich", "argon-rich" },
                        { "Neon", "neon" },
                        { "Argon", "argon" },
                        { "Oxygen", "oxygen" }
                    }
                },
            };

        // Dictionary mapping units to names in all languages
        public static readonly Dictionary<System.Globalization.CultureInfo, string> UnitNamesMap = new Dictionary<System.Globalization.CultureInfo, string>
        {
            { System.Globalization.CultureInfo.GetCultureInfo("en"), "meters" },
            { System.Globalization.CultureInfo.GetCultureInfo("es"), "metros" },
            { System.Globalization.CultureInfo.GetCultureInfo("de"), "Meter" },
            { System.Globalization.CultureInfo.GetCultureInfo("fr"), "mètres" }
        };

        // Dictionary mapping symbols to their replacements in different languages
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            SymbolReplacementsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "*", " star " },
                        { "+", " by " },
                        { "-", " " }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "*", " estrella " },
                        { "+", " por " },
                        { "-", " " }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "*", " Stern " },
                        { "+", " plus " },
                        { "-", " " }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "*", " étoile " },
                        { "+", " par " },
                        { "-", " " }
                    }
                }

            };

        // Dictionary mapping EDSM gas names to translations in different languages
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> GasTranslationsMap =
            new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        // From EDSM
                        { "Ammonia", "ammonia" },
                        { "AmmoniaOxygen", "ammonia and oxygen" },
                        { "AmmoniaRich", "ammonia-rich" },
                        { "Argon", "argon" },
                        { "ArgonRich", "argon-rich" },
                        { "CarbonDioxide", "carbon dioxide" },
                        { "CarbonDioxideRich", "carbon dioxide-rich" },
                        { "EarthLike", "Earth-like" },
                        { "Helium", "helium" },
                        { "Methane", "methane" },
                        { "MethaneRich", "methane-rich" },
                        { "Neon", "neon" },
                        { "NeonRich", "neon-rich" },
                        { "Nitrogen", "nitrogen" },
                        { "None", "none" },
                        { "SilicateVapour", "silicate vapour" },
                        { "SulphurDioxide", "sulphur dioxide" },
                        { "Water", "water" },
                        { "WaterRich", "water-rich" },
                        { "Oxygen", "oxygen" },
                        { "Hydrogen", "hydrogen" },
                        { "Silicates", "silicates" },
                        { "Iron", "iron" }
                   }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "Ammonia", "amoníaco" },
                        { "AmmoniaOxygen", "amoníaco y oxígeno" },
                        { "AmmoniaRich", "rico en amoníaco" },
                        { "Argon", "argón" },
                        { "ArgonRich", "rico en argón" },
                        { "CarbonDioxide", "dióxido de carbono" },
                        { "CarbonDioxideRich", "rico en dióxido de carbono" },
                        { "EarthLike", "similar a la Tierra" },
                        { "Helium", "helio" },
                        { "Methane", "metano" },
                        { "MethaneRich", "rico en metano" },
                        { "Neon", "neón" },
                        { "NeonRich", "rico en neón" },
                        { "Nitrogen", "nitrógeno" },
                        { "None", "ninguno" },
                        { "SilicateVapour", "vapor de silicatos" },
                        { "SulphurDioxide", "dióxido de azufre" },
                        { "Water", "agua" },
                        { "WaterRich", "rico en agua" },
                        { "Oxygen", "oxígeno" },
                        { "Hydrogen", "hidrógeno" },
                        { "Silicates", "silicatos" },
                        { "Iron", "hierro" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {

                        { "Ammonia", "Ammoniak" },
                        { "AmmoniaOxygen", "Ammoniak und Sauerstoff" },
                        { "AmmoniaRich", "ammoniakreich" },
                        { "Argon", "Argon" },
                        { "ArgonRich", "argonreich" },
                        { "CarbonDioxide", "Kohlendioxid" },
                        { "CarbonDioxideRich", "kohlendioxidreich" },
                        { "EarthLike", "erdeähnlich" },
                        { "Helium", "Helium" },
                        { "Methane", "Methan" },
                        { "MethaneRich", "methanreich" },
                        { "Neon", "Neon" },
                        { "NeonRich", "neonreich" },
                        { "Nitrogen", "Stickstoff" },
                        { "None", "keine" },
                        { "SilicateVapour", "Silikatdampf" },
                        { "SulphurDioxide", "Schwefeldioxid" },
                        { "Water", "Wasser" },
                        { "WaterRich", "wasserreich" },
                        { "Oxygen", "Sauerstoff" },
                        { "Hydrogen", "Wasserstoff" },
                        { "Silicates", "Silikate" },
                        { "Iron", "Eisen" }

                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "Ammonia", "ammoniac" },
                        { "AmmoniaOxygen", "ammoniac et oxygène" },
                        { "AmmoniaRich", "riche en ammoniac" },
                        { "Argon", "argon" },
                        { "ArgonRich", "riche en argon" },
                        { "CarbonDioxide", "dioxyde de carbone" },
                        { "CarbonDioxideRich", "riche en dioxyde de carbone" },
                        { "EarthLike", "semblable à la Terre" },
                        { "Helium", "hélium" },
                        { "Methane", "méthane" },
                        { "MethaneRich", "riche en méthane" },
                        { "Neon", "néon" },
                        { "NeonRich", "riche en néon" },
                        { "Nitrogen", "azote" },
                        { "None", "aucun" },
                        { "SilicateVapour", "vapeur de silicates" },
                        { "SulphurDioxide", "dioxyde de soufre" },
                        { "Water", "eau" },
                        { "WaterRich", "riche en eau" },
                        { "Oxygen", "oxygène" },
                        { "Hydrogen", "hydrogène" },
                        { "Silicates", "silicates" },
                        { "Iron", "fer" }
                    }
                }
            };

        // Dictionary for normalizing ring kind values
        public static readonly Dictionary<string, string> RingKindNormalizationMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eRingClass_Rocky", "rocky" },
            { "eRingClass_Icy", "icy" },
            { "eRingClass_MetalRich", "metal-rich" },
            { "eRingClass_Metalic", "metallic" },
            { "Rocky", "rocky" },
            { "Icy", "icy" },
            { "Metal Rich", "metal-rich" },
            { "MetalRich", "metal-rich" },
            { "Metallic", "metallic" },
            { "Dusty", "dusty" },
            { "eRingClass_Dusty", "dusty" }
        };

        // Dictionary of common misspellings and their corrections for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            MisspellingsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "im", "I'm" }, { "dont", "don't" }, { "doesnt", "doesn't" }, { "isnt", "isn't" },
                        { "youre", "you're" }, { "its", "it's" }, { "thats", "that's" }, { "theres", "there's" },
                        { "wouldnt", "wouldn't" }, { "couldnt", "couldn't" }, { "shouldnt", "shouldn't" },
                        { "arent", "aren't" }, { "youll", "you'll" }, { "youve", "you've" },
                        { "ive", "I've" }, { "cant", "can't" }, { "alot", "a lot" }, { "ok", "OK" },
                        { "recieve", "receive" }, { "definately", "definitely" }, { "seperate", "separate" },
                        { "wierd", "weird" }, { "isntt", "isn't" }, { "y'all", "you all" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "cest", "c'est" }, { "jesuis", "je suis" }, { "jadore", "j'adore" },
                        { "ouaip", "ouais" }, { "n'estpas", "n'est pas" }, { "sa", "ça" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "q", "que" }, { "k", "que" }, { "xq", "por qué" }, { "pq", "porque" },
                        { "ke", "que" }, { "tngo", "tengo" }, { "qiero", "quiero" }, { "nohay", "no hay" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "weisst", "weißt" }, { "uber", "über" }, { "uebersetzen", "übersetzen" },
                        { "ichhab", "ich habe" }, { "dasss", "dass" }, { "meinname", "mein Name" },
                        { "nichtwahr", "nicht wahr" }
                    }
                }
            };

        // Dictionary of words that should be left alone in each language (abbreviations, game terms, etc.)
        public static readonly
            Dictionary<System.Globalization.CultureInfo, HashSet<string>> IgnoredWordsMap =
                new Dictionary<System.Globalization.CultureInfo, HashSet<string>>
                {
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("en"),
                        new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                            {"thargoid", "thargoids", "tharg", "goid", "goids", "xeno", "xenos",
                            "anti-xeno", "antixeno", "npc", "npcs", "ganker", "gankers", "gank", "ganked", "ganking",
                            "bgs", "fdev", "devs", "galnet", "inara", "lakon", "conda", "exobiology",
                            "exobiological", "exobiologists", "permit-locked", "permitlock", "megaship", "megaships", "megacorp", "megacorps",
                            "bromellite", "cmdr", "antixeno", "pantherclipper", "trailblazer", "dodec"
                        }
                    },
                    { System.Globalization.CultureInfo.GetCultureInfo("es"), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                        { } },
                    { System.Globalization.CultureInfo.GetCultureInfo("de"), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                        {} },
                    { System.Globalization.CultureInfo.GetCultureInfo("fr"), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                        {} }
                };

        // Dictionary mapping denominator values to fractional phrases in different languages
        public static readonly
            Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> DenominatorPhrasesMap =
                new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
                {
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("en"),
                        new Dictionary<string, string>
                        {
                            {"2_singular", "half"}, {"2_plural", "halves"},
                            {"3_singular", "third"}, {"3_plural", "thirds"},
                            {"4_singular", "quarter"}, {"4_plural", "quarters"},
                            {"5_singular", "fifth"}, {"5_plural", "fifths"},
                            {"6_singular", "sixth"}, {"6_plural", "sixths"},
                            {"7_singular", "seventh"}, {"7_plural", "sevenths"},
                            {"8_singular", "eighth"}, {"8_plural", "eighths"},
                            {"9_singular", "ninth"}, {"9_plural", "ninths"},
                            {"10_singular", "tenth"}, {"10_plural", "tenths"},
                            {"11_singular", "eleventh"}, {"11_plural", "elevenths"},
                            {"12_singular", "twelfth"}, {"12_plural", "twelfths"}
                        }
                    },
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("es"),
                        new Dictionary<string, string>
                        {
                            {"2_singular", "medio"}, {"2_plural", "medios"},
                            {"3_singular", "tercio"}, {"3_plural", "tercios"},
                            {"4_singular", "cuarto"}, {"4_plural", "cuartos"},
                            {"5_singular", "quinto"}, {"5_plural", "quintos"},
                            {"6_singular", "sexto"}, {"6_plural", "sextos"},
                            {"7_singular", "séptimo"}, {"7_plural", "séptimos"},
                            {"8_singular", "octavo"}, {"8_plural", "octavos"},
                            {"9_singular", "noveno"}, {"9_plural", "novenos"},
                            {"10_singular", "décimo"}, {"10_plural", "décimos"},
                            {"11_singular", "undécimo"}, {"11_plural", "undécimos"},
                            {"12_singular", "duodécimo"}, {"12_plural", "duodécimos"}
                        }
                    },
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("de"),
                        new Dictionary<string, string>
                        {
                            {"2_singular", "Hälfte"}, {"2_plural", "Hälften"},
                            {"3_singular", "Drittel"}, {"3_plural", "Drittel"},
                            {"4_singular", "Viertel"}, {"4_plural", "Viertel"},
                            {"5_singular", "Fünftel"}, {"5_plural", "Fünftel"},
                            {"6_singular", "Sechstel"}, {"6_plural", "Sechstel"},
                            {"7_singular", "Siebtel"}, {"7_plural", "Siebtel"},
                            {"8_singular", "Achtel"}, {"8_plural", "Achtel"},
                            {"9_singular", "Neuntel"}, {"9_plural", "Neuntel"},
                            {"10_singular", "Zehntel"}, {"10_plural", "Zehntel"},
                            {"11_singular", "Elftel"}, {"11_plural", "Elftel"},
                            {"12_singular", "Zwölftel"}, {"12_plural", "Zwölftel"}
                        }
                    },
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("fr"),
                        new Dictionary<string, string>
                        {
                            {"2_singular", "demi"},
                            {"3_singular", "tiers"},
                            {"4_singular", "quart"},
                            {"5_singular", "cinquième"},
                            {"6_singular", "sixième"},
                            {"7_singular", "septième"},
                            {"8_singular", "huitième"},
                            {"9_singular", "neuvième"},
                            {"10_singular", "dixième"},
                            {"11_singular", "onzième"},
                            {"12_singular", "douzième"}
                        }
                    }
                };

        // Dictionary mapping allegiance names to their adjective translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            AllegianceTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "Federation", "federal" },
                        { "Empire", "imperial" },
                        { "Alliance", "a member of the Alliance" },
                        { "Independent", "independent" },
                        { "Pilots Federation", "a member of the Pilots Federation" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "Federation", "federal" },
                        { "Empire", "imperial" },
                        { "Alliance", "un miembro de la Alianza" },
                        { "Independent", "independiente" },
                        { "Pilots Federation", "un miembro de la Federación de Pilotos" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "Federation", "föderal" },
                        { "Empire", "imperial" },
                        { "Alliance", "ein Mitglied der Allianz" },
                        { "Independent", "unabhängig" },
                        { "Pilots Federation", "ein Mitglied der Pilotenföderation" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "Federation", "fédéral" },
                        { "Empire", "impérial" },
                        { "Alliance", "un membre de l'Alliance" },
                        { "Independent", "indépendant" },
                        { "Pilots Federation", "un membre de la Fédération des Pilotes" }
                    }
                }
            };

        // Dictionary mapping government names to their adjective translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            GovernmentTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "Anarchy", "anarchy" }, { "Communism", "communist" }, { "Confederacy", "confederate" },
                        { "Cooperative", "cooperative" }, { "Corporate", "corporate" }, { "Democracy", "democratic" },
                        { "Dictatorship", "dictatorial" }, { "Feudal", "feudal" }, { "Imperial", "imperial" },
                        { "Patronage", "patronage" }, { "Prison Colony", "prison colony" }, { "Theocracy", "theocratic" },
                        { "Engineer", "engineer system" }, { "Carrier", "privately owned system" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "Anarchy", "anarquía" }, { "Communism", "comunista" }, { "Confederacy", "confederado" },
                        { "Cooperative", "cooperativa" }, { "Corporate", "corporativo" }, { "Democracy", "democrático" },
                        { "Dictatorship", "dictatorial" }, { "Feudal", "feudal" }, { "Imperial", "imperial" },
                        { "Patronage", "patronazgo" }, { "Prison Colony", "colonia penal" }, { "Theocracy", "teocrático" },
                        { "Engineer", "sistema de ingenieros" }, { "Carrier", "sistema de propiedad privada" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "Anarchy", "Anarchie" }, { "Communism", "kommunistisch" }, { "Confederacy", "konföderiert" },
                        { "Cooperative", "Genossenschaft" }, { "Corporate", "korporativ" }, { "Democracy", "demokratisch" },
                        { "Dictatorship", "diktatorisch" }, { "Feudal", "feudal" }, { "Imperial", "imperial" },
                        { "Patronage", "" }, { "Prison Colony", "Strafkolonie" }, { "Theocracy", "theokratisch" },
                        { "Engineer", "Ingenieurssystem" }, { "Carrier", "privates System" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "Anarchy", "anarchie" }, { "Communism", "communiste" }, { "Confederacy", "confédéré" },
                        { "Cooperative", "coopérative" }, { "Corporate", "corporatif" }, { "Democracy", "démocratique" },
                        { "Dictatorship", "dictatorial" }, { "Feudal", "féodal" }, { "Imperial", "impérial" },
                        { "Patronage", "patronage" }, { "Prison Colony", "colonie pénitentiaire" }, { "Theocracy", "théocratique" },
                        { "Engineer", "système d'ingénieurs" }, { "Carrier", "système privé" }
                    }
                }
            };

        // Dictionary mapping economy names to their adjective translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> EconomyTranslationsMap =
            new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "Agriculture", "an agricultural" }, { "Extraction", "an extraction" }, { "High Tech", "a high tech" },
                        { "Industrial", "an industrial" }, { "Military", "a military" }, { "Refinery", "a refinery" },
                        { "Service", "a service" }, { "Terraforming", "a terraforming" }, { "Tourism", "a tourism" },
                        { "Colony", "a colony" }, { "Damaged", "a damaged" }, { "Repair", "a repair" },
                        { "Rescue", "a rescue" }, { "Prison", "a prison" }, { "Prison Colony", "a prison colony" },
                        { "Carrier", "a privately owned" }, { "Engineer", "an engineer" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "Agriculture", "una agrícola" }, { "Extraction", "una extractiva" }, { "High Tech", "una de alta tecnología" },
                        { "Industrial", "una industrial" }, { "Military", "una militar" }, { "Refinery", "una refinería" },
                        { "Service", "una de servicios" }, { "Terraforming", "una de terraformación" }, { "Tourism", "una turística" },
                        { "Colony", "una colonial" }, { "Damaged", "una dañada" }, { "Repair", "una de reparación" },
                        { "Rescue", "una de rescate" }, { "Prison", "una carcelaria" }, { "Prison Colony", "una colonia penal" },
                        { "Carrier", "una de propiedad privada" }, { "Engineer", "una de ingenieros" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "Agriculture", "eine landwirtschaftliche" }, { "Extraction", "eine Extraktions" }, { "High Tech", "eine High-Tech" },
                        { "Industrial", "eine industrielle" }, { "Military", "eine militärische" }, { "Refinery", "eine Raffinerie" },
                        { "Service", "eine Dienstleistungs" }, { "Terraforming", "eine Terraforming" }, { "Tourism", "eine Tourismus" },
                        { "Colony", "eine Kolonial" }, { "Damaged", "eine beschädigte" }, { "Repair", "eine Reparatur" },
                        { "Rescue", "eine Rettungs" }, { "Prison", "eine Gefängnis" }, { "Prison Colony", "eine Strafkolonie" },
                        { "Carrier", "eine private" }, { "Engineer", "eine Ingenieurs" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "Agriculture", "une agricole" }, { "Extraction", "une d'extraction" }, { "High Tech", "une de haute technologie" },
                        { "Industrial", "une industrielle" }, { "Military", "une militaire" }, { "Refinery", "une de raffinage" },
                        { "Service", "une de services" }, { "Terraforming", "une de terraformation" }, { "Tourism", "une touristique" },
                        { "Colony", "une coloniale" }, { "Damaged", "une endommagée" }, { "Repair", "une de réparation" },
                        { "Rescue", "une de sauvetage" }, { "Prison", "une carcérale" }, { "Prison Colony", "une colonie pénitentiaire" },
                        { "Carrier", "une privée" }, { "Engineer", "une d'ingénieurs" }
                    }
                }
            };

        // Dictionary mapping combiner words between economies for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            EconomyCombinerWordsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "and", "and" },
                        { "economy", "economy" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "and", "y" },
                        { "economy", "economía" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "and", "und" },
                        { "economy", "Wirtschaft" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "and", "et" },
                        { "economy", "économie" }
                    }
                }
            };

        // Dictionary mapping planet type keywords to their translations for each language
                public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> PlanetTypeTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        // Gas giants
                        {"class i gas giant", "class one gas giant"},
                        {"class ii gas giant", "class two gas giant"},
                        {"class iii gas giant", "class three gas giant"},
                        {"class iv gas giant", "class four gas giant"},
                        {"class v gas giant", "class five gas giant"},
                        {"ammonia world", "ammonia world"},
                        {"gas giant with ammonia based life", "gas giant with ammonia-based life"},
                        {"gas giant with ammonia-based life", "gas giant with ammonia-based life"},
                        {"gas giant with water based life", "gas giant with water-based life"},
                        {"gas giant with water-based life", "gas giant with water-based life"},
                        {"helium gas giant", "helium gas giant"},
                        {"helium-rich gas giant", "helium-rich gas giant"},
                        {"helium rich gas giant", "helium-rich gas giant"},

                        // High metal content variants - generic adjective
                        {"high metal content body", "high metal content @"},
                        {"high metal content world", "high metal content @"},
                        {"high-metal-content world", "high metal content @"},
                        {"high-metal-content body", "high metal content @"},

                        {"icy body", "icy @"},
                        {"icy world", "icy @"},
                        {"metal rich body", "metal-rich @"},
                        {"metal-rich body", "metal-rich @"},
                        {"metal rich world", "metal-rich @"},
                        {"metal-rich world", "metal-rich @"},
                        {"rocky body", "rocky @"},
                        {"rocky ice body", "rocky ice @"},
                        {"rocky-ice body", "rocky ice @"},

                        {"water giant", "water giant"},
                        {"water world", "water world"},
                        {"earth-like world", "Earth-like world"},
                        {"earthlike world", "Earth-like world"},
                        {"earth like world", "Earth-like world"},

                        {"planet", "planet"},
                        {"moon", "moon"}
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        {"class i gas giant", "clase uno gigante gaseoso"},
                        {"class ii gas giant", "clase dos gigante gaseoso"},
                        {"class iii gas giant", "clase tres gigante gaseoso"},
                        {"class iv gas giant", "clase cuatro gigante gaseoso"},
                        {"class v gas giant", "clase cinco gigante gaseoso"},
                        {"ammonia world", "mundo amoniacal"},
                        {"gas giant with ammonia based life", "gigante gaseoso con vida basada en amoníaco"},
                        {"gas giant with ammonia-based life", "gigante gaseoso con vida basada en amoníaco"},
                        {"gas giant with water based life", "gigante gaseoso con vida basada en agua"},
                        {"gas giant with water-based life", "gigante gaseoso con vida basada en agua"},
                        {"helium gas giant", "gigante gaseoso de helio"},
                        {"helium-rich gas giant", "gigante gaseoso rico en helio"},
                        {"helium rich gas giant", "gigante gaseoso rico en helio"},
                        {"high metal content body", "alto contenido metálico @"},
                        {"high metal content world", "mundo de alto contenido metálico @"},
                        {"high-metal-content world", "mundo de alto contenido metálico @"},
                        {"high-metal-content body", "cuerpo de alto contenido metálico @"},
                        {"icy body", "@ helado"},
                        {"icy world", "mundo helado @"},
                        {"metal rich body", "@ con alto contenido de metales"},
                        {"metal-rich body", "@ con alto contenido de metales"},
                        {"metal rich world", "mundo rico en metales @"},
                        {"metal-rich world", "mundo rico en metales @"},
                        {"rocky body", "@ rocoso"},
                        {"rocky ice body", "@ de roca y hielo"},
                        {"rocky-ice body", "@ de roca y hielo"},
                        {"water giant", "gigante acuático"},
                        {"water world", "mundo acuático"},
                        {"earth-like world", "mundo similar a la Tierra"},
                        {"earthlike world", "mundo similar a la Tierra"},
                        {"earth like world", "mundo similar a la Tierra"},
                        {"planet", "planeta"},
                        {"moon", "luna"}
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        {"class i gas giant", "géante gazeuse de classe un"},
                        {"class ii gas giant", "géante gazeuse de classe deux"},
                        {"class iii gas giant", "géante gazeuse de classe trois"},
                        {"class iv gas giant", "géante gazeuse de classe quatre"},
                        {"class v gas giant", "géante gazeuse de classe cinq"},
                        {"ammonia world", "monde ammoniacal"},
                        {"gas giant with ammonia based life", "géante gazeuse avec vie basée sur l'ammoniac"},
                        {"gas giant with ammonia-based life", "géante gazeuse avec vie basée sur l'ammoniac"},
                        {"gas giant with water based life", "géante gazeuse avec vie basée sur l'eau"},
                        {"gas giant with water-based life", "géante gazeuse avec vie basée sur l'eau"},
                        {"helium gas giant", "géante gazeuse d'hélium"},
                        {"helium-rich gas giant", "géante gazeuse riche en hélium"},
                        {"helium rich gas giant", "géante gazeuse riche en hélium"},
                        {"high metal content body", "@ à forte teneur en métaux"},
                        {"high metal content world", "monde à forte teneur en métaux @"},
                        {"high-metal-content world", "monde à forte teneur en métaux @"},
                        {"high-metal-content body", "corps à forte teneur en métaux @"},
                        {"icy body", "@ glacée"},
                        {"icy world", "monde glacé @"},
                        {"metal rich body", "@ riche en métaux"},
                        {"metal-rich body", "@ riche en métaux"},
                        {"metal rich world", "monde riche en métaux @"},
                        {"metal-rich world", "monde riche en métaux @"},
                        {"rocky body", "@ rocheuse"},
                        {"rocky ice body", "@ roche et glace"},
                        {"rocky-ice body", "@ roche et glace"},
                        {"water giant", "géante aqueuse"},
                        {"water world", "monde aquatique"},
                        {"earth-like world", "monde semblable à la Terre"},
                        {"earthlike world", "monde semblable à la Terre"},
                        {"earth like world", "monde semblable à la Terre"},
                        {"planet", "planète"},
                        {"moon", "lune"}
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        {"class i gas giant", "Klasse eins Gasriese"},
                        {"class ii gas giant", "Klasse zwei Gasriese"},
                        {"class iii gas giant", "Klasse drei Gasriese"},
                        {"class iv gas giant", "Klasse vier Gasriese"},
                        {"class v gas giant", "Klasse fünf Gasriese"},
                        {"ammonia world", "Ammoniak-Welt"},
                        {"gas giant with ammonia based life", "Gasriese mit ammoniakbasierendem Leben"},
                        {"gas giant with ammonia-based life", "Gasriese mit ammoniakbasierendem Leben"},
                        {"gas giant with water based life", "Gasriese mit wasserbasiertem Leben"},
                        {"gas giant with water-based life", "Gasriese mit wasserbasiertem Leben"},
                        {"helium gas giant", "Helium-Gasriese"},
                        {"helium-rich gas giant", "heliumreicher Gasriese"},
                        {"helium rich gas giant", "heliumreicher Gasriese"},
                        {"high metal content body", "Körper mit hohem Metallgehalt @"},
                        {"high metal content world", "Welt mit hohem Metallgehalt @"},
                        {"high-metal-content world", "Welt mit hohem Metallgehalt @"},
                        {"high-metal-content body", "Körper mit hohem Metallgehalt @"},
                        {"icy body", "gefrorener @"},
                        {"icy world", "gefrorene Welt @"},
                        {"metal rich body", "@ metallreich"},
                        {"metal-rich body", "@ metallreich"},
                        {"metal rich world", "metallreiche Welt @"},
                        {"metal-rich world", "metallreiche Welt @"},
                        {"rocky body", "fester @"},
                        {"rocky ice body", "@ aus Gestein und Eis"},
                        {"rocky-ice body", "@ aus Gestein und Eis"},
                        {"water giant", "Wasserriese"},
                        {"water world", "Wasserwelt"},
                        {"earth-like world", "erdähnliche Welt"},
                        {"earthlike world", "erdähnliche Welt"},
                        {"earth like world", "erdähnliche Welt"},
                        {"planet", "Planet"},
                        {"moon", "Mond"}
                    }
                }
            };

        // Dictionary mapping genus codex strings to their translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> GenusTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "$Codex_Ent_Aleoids_Genus_Name;", "Aleoids" },
                        { "$Codex_Ent_Bacterial_Genus_Name;", "Bacteria" },
                        { "$Codex_Ent_Brancae_Name;", "Brancae" },
                        { "$Codex_Ent_Cactoid_Genus_Name;", "Cactoids" },
                        { "$Codex_Ent_Clypeus_Genus_Name;", "Clypeus" },
                        { "$Codex_Ent_Conchas_Genus_Name;", "Conchs" },
                        { "$Codex_Ent_Cone_Name;", "Cones" },
                        { "$Codex_Ent_Electricae_Genus_Name;", "Electricae" },
                        { "$Codex_Ent_Fonticulus_Genus_Name;", "Fonticulus" },
                        { "$Codex_Ent_Fumerolas_Genus_Name;", "Fumaroles" },
                        { "$Codex_Ent_Fungoids_Genus_Name;", "Fungi" },
                        { "$Codex_Ent_Ground_Struct_Ice_Name;", "Ground ice structure" },
                        { "$Codex_Ent_Osseus_Genus_Name;", "Osseous" },
                        { "$Codex_Ent_Recepta_Genus_Name;", "Recepta" },
                        { "$Codex_Ent_Shrubs_Genus_Name;", "Shrubs" },
                        { "$Codex_Ent_Tube_Name;", "Tube" },
                        { "$Codex_Ent_Sphere_Name;", "Spheres" },
                        { "$Codex_Ent_Stratum_Genus_Name;", "Strata" },
                        { "$Codex_Ent_Tubus_Genus_Name;", "Tubus" },
                        { "$Codex_Ent_Tussocks_Genus_Name;", "Tussocks" },
                        { "$Codex_Ent_Ingensradices_Genus_Name;", "Radicoidae" }
                   }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "$Codex_Ent_Aleoids_Genus_Name;", "Aleoides" },
                        { "$Codex_Ent_Bacterial_Genus_Name;", "Bacterias" },
                        { "$Codex_Ent_Brancae_Name;", "Brancae" },
                        { "$Codex_Ent_Cactoid_Genus_Name;", "Cactoides" },
                        { "$Codex_Ent_Clypeus_Genus_Name;", "Clypeus" },
                        { "$Codex_Ent_Conchas_Genus_Name;", "Conchas" },
                        { "$Codex_Ent_Cone_Name;", "Conos" },
                        { "$Codex_Ent_Electricae_Genus_Name;", "Electricae" },
                        { "$Codex_Ent_Fonticulus_Genus_Name;", "Fonticulus" },
                        { "$Codex_Ent_Fumerolas_Genus_Name;", "Fumarolas" },
                        { "$Codex_Ent_Fungoids_Genus_Name;", "Hongos" },
                        { "$Codex_Ent_Ground_Struct_Ice_Name;", "estructura de hielo en el suelo" },
                        { "$Codex_Ent_Osseus_Genus_Name;", "Óseo" },
                        { "$Codex_Ent_Recepta_Genus_Name;", "Recepta" },
                        { "$Codex_Ent_Shrubs_Genus_Name;", "Arbustos" },
                        { "$Codex_Ent_Tube_Name;", "Tubo" },
                        { "$Codex_Ent_Sphere_Name;", "Esferas" },
                        { "$Codex_Ent_Stratum_Genus_Name;", "Estratos" },
                        { "$Codex_Ent_Tubus_Genus_Name;", "Tubo" },
                        { "$Codex_Ent_Tussocks_Genus_Name;", "Matas" },
                        { "$Codex_Ent_Ingensradices_Genus_Name;", "Radicoides" }

                   }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "$Codex_Ent_Aleoids_Genus_Name;", "Aleoïdes" },
                        { "$Codex_Ent_Bacterial_Genus_Name;", "Bactéries" },
                        { "$Codex_Ent_Brancae_Name;", "Brancae" },
                        { "$Codex_Ent_Cactoid_Genus_Name;", "Cactoïdes" },
                        { "$Codex_Ent_Clypeus_Genus_Name;", "Clypeus" },
                        { "$Codex_Ent_Conchas_Genus_Name;", "Coquilles" },
                        { "$Codex_Ent_Cone_Name;", "Cônes" },
                        { "$Codex_Ent_Electricae_Genus_Name;", "Electricae" },
                        { "$Codex_Ent_Fonticulus_Genus_Name;", "Fonticulus" },
                        { "$Codex_Ent_Fumerolas_Genus_Name;", "Fumerolles" },
                        { "$Codex_Ent_Fungoids_Genus_Name;", "Champignons" },
                        { "$Codex_Ent_Ground_Struct_Ice_Name;", "structure de glace au sol" },
                        { "$Codex_Ent_Osseus_Genus_Name;", "Osseux" },
                        { "$Codex_Ent_Recepta_Genus_Name;", "Recepta" },
                        { "$Codex_Ent_Shrubs_Genus_Name;", "Arbustes" },
                        { "$Codex_Ent_Tube_Name;", "Tube" },
                        { "$Codex_Ent_Sphere_Name;", "Sphères" },
                        { "$Codex_Ent_Stratum_Genus_Name;", "Strates" },
                        { "$Codex_Ent_Tubus_Genus_Name;", "Tubus" },
                        { "$Codex_Ent_Tussocks_Genus_Name;", "Touffes" },
                        { "$Codex_Ent_Ingensradices_Genus_Name;", "Radicoïdes" }
                   }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "$Codex_Ent_Aleoids_Genus_Name;", "Aleoiden" },
                        { "$Codex_Ent_Bacterial_Genus_Name;", "Bakterien" },
                        { "$Codex_Ent_Brancae_Name;", "Brancae" },
                        { "$Codex_Ent_Cactoid_Genus_Name;", "Kaktoiden" },
                        { "$Codex_Ent_Clypeus_Genus_Name;", "Clypeus" },
                        { "$Codex_Ent_Conchas_Genus_Name;", "Muscheln" },
                        { "$Codex_Ent_Cone_Name;", "Kegel" },
                        { "$Codex_Ent_Electricae_Genus_Name;", "Electricae" },
                        { "$Codex_Ent_Fonticulus_Genus_Name;", "Fonticulus" },
                        { "$Codex_Ent_Fumerolas_Genus_Name;", "Fumarolen" },
                        { "$Codex_Ent_Fungoids_Genus_Name;", "Pilze" },
                        { "$Codex_Ent_Ground_Struct_Ice_Name;", "Bodeneisstruktur" },
                        { "$Codex_Ent_Osseus_Genus_Name;", "Knochenartig" },
                        { "$Codex_Ent_Recepta_Genus_Name;", "Recepta" },
                        { "$Codex_Ent_Shrubs_Genus_Name;", "Sträucher" },
                        { "$Codex_Ent_Tube_Name;", "Röhre" },
                        { "$Codex_Ent_Sphere_Name;", "Sphären" },
                        { "$Codex_Ent_Stratum_Genus_Name;", "Schichten" },
                        { "$Codex_Ent_Tubus_Genus_Name;", "Tubus" },
                        { "$Codex_Ent_Tussocks_Genus_Name;", "Büschel" },
                        { "$Codex_Ent_Ingensradices_Genus_Name;", "Radicoiden" }
                    }
                }
            };

        // Dictionary mapping celestial body volcanism keywords to their translations for each language
public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> VolcanismTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        {"major", "major"}, {"minor", "minor"},
                        {"water", "water"}, {"rocky", "rocky"}, {"metallic", "metallic"}, {"silicate vapour", "silicate vapor"},
                        {"sulphur dioxide", "sulfur dioxide"}, {"ammonia", "ammonia"}, {"methane", "methane"},
                        {"nitrogen", "nitrogen"}, {"helium", "helium"}, {"magma", "magma"}, {"geysers", "geysers"}
                    }
                },
                // Spanish
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        {"major", "mayor"}, {"minor", "menor"},
                        {"water", "de agua"}, {"rocky", "rocoso"}, {"metallic", "metálico"}, {"silicate vapour", "de vapor de silicato"},
                        {"sulphur dioxide", "de dióxido de azufre"}, {"ammonia", "de amoníaco"}, {"methane", "de metano"},
                        {"nitrogen", "de nitrógeno"}, {"helium", "de helio"}, {"magma", "magma"}, {"geysers", "géiseres"}
                    }
                },
                // French
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        {"major", "majeur"}, {"minor", "mineur"},
                        {"water", "d'eau"}, {"rocky", "rocheux"}, {"metallic", "métallique"}, {"silicate vapour", "de vapeur de silicate"},
                        {"sulphur dioxide", "de dioxyde de soufre"}, {"ammonia", "d'ammoniac"}, {"methane", "de méthane"},
                        {"nitrogen", "d'azote"}, {"helium", "d'hélium"}, {"magma", "magma"}, {"geysers", "geysers"}
                    }
                },
                // German
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        {"major", "großer"}, {"minor", "kleiner"},
                        {"water", "Wasser"}, {"rocky", "Gesteins"}, {"metallic", "Metall"}, {"silicate vapour", "Silikatdampf"},
                        {"sulphur dioxide", "Schwefeldioxid"}, {"ammonia", "Ammoniak"}, {"methane", "Methan"},
                        {"nitrogen", "Stickstoff"}, {"helium", "Helium"}, {"magma", "Magma"}, {"geysers", "Geysire"}
                    }
                }
            };

        // Dictionary mapping star catalog names to their translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> StarNamesMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                // English
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "wise", "Wise" },
                        { "col", "Col" },
                        { "hip", "Hip" },
                        { "hat", "Hat" },
                        { "hat-p", "Hat P" },
                        { "2mass", "too mass" },
                        { "lawd", "lode" },
                        { "gliese", "glee-zee" },
                        { "kepler", "kep-ler" },
                        { "bpm", "B P M" },
                        { "ppm", "P P M" },
                        { "tyc", "T Y C" },
                        { "tuc", "Tuck" },
                        { "ngc", "N G C" },
                        { "ic", "I C" },
                        { "hr", "H R" },
                        { "lhs", "L H S" },
                        { "sdss", "S D S S" },
                        { "2df", "2 D F" },
                        { "stkm", "S T K M" },
                        { "ls", "L S" },
                        { "yin", "Yihng" },
                        { "witch head", "Witchhead" },
                        { "wo", "W O" },
                        { "herz", "Hertz" },
                        { "trappist", "Trappist" },
                        { "nyx", "nix" }
                    }
                },
                // Spanish
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "wise", "Wais" },
                        { "col", "Col" },
                        { "hip", "Hip" },
                        { "hat", "Hat" },
                        { "hat-p", "Hat P" },
                        { "2mass", "dos mass" },
                        { "lawd", "lode" },
                        { "gliese", "glee-se"},
                        { "kepler", "kep-ler" },
                        { "bpm", "B P M" },
                        { "ppm", "P P M" },
                        { "tyc", "T Y C" },
                        { "tuc", "Tuc" },
                        { "ngc", "N G C" },
                        { "ic", "I C" },
                        { "hr", "H R" },
                        { "lhs", "L H S" },
                        { "sdss", "S D S S" },
                        { "2df", "2 D F" },
                        { "stkm", "S T K M" },
                        { "ls", "L S" },
                        { "yin", "Yin" },
                        { "wo", "W O" },
                        { "herz", "Hertz" },
                        { "trappist", "Trappist" },
                        { "nyx", "nix" }
                    }
                },
                // German
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "wise", "Wais" },
                        { "col", "Kol" },
                        { "hip", "Hip" },
                        { "hat", "Hat" },
                        { "hat-p", "Hat P" },
                        { "2mass", "zwei mass" },
                        { "lawd", "lode" },
                        { "gliese", "glee-ze" },
                        { "kepler", "kep-ler" },
                        { "bpm", "B P M" },
                        { "ppm", "P P M" },
                        { "tyc", "T Y C" },
                        { "tuc", "Tuck" },
                        { "ngc", "N G C" },
                        { "ic", "I C" },
                        { "hr", "H R" },
                        { "lhs", "L H S" },
                        { "sdss", "S D S S" },
                        { "2df", "2 D F" },
                        { "stkm", "S T K M" },
                        { "ls", "L S" },
                        { "yin", "Yin" },
                        { "wo", "W O" },
                        { "herz", "Hertz" },
                        { "trappist", "Trappist" },
                        { "nyx", "nix" }
                    }
                },
                // French
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "wise", "Wais" },
                        { "col", "Col" },
                        { "hip", "Hip" },
                        { "hat", "Hat" },
                        { "hat-p", "Hat P" },
                        { "2mass", "deux mass" },
                        { "lawd", "lode" },
                        { "gliese", "glee-ze" },
                        { "kepler", "kep-ler" },
                        { "bpm", "B P M" },
                        { "ppm", "P P M" },
                        { "tyc", "T Y C" },
                        { "tuc", "Tuck" },
                        { "ngc", "N G C" },
                        { "ic", "I C" },
                        { "hr", "H R" },
                        { "lhs", "L H S" },
                        { "sdss", "S D S S" },
                        { "2df", "2 D F" },
                        { "stkm", "S T K M" },
                        { "ls", "L S" },
                        { "yin", "Yin" },
                        { "wo", "W O" },
                        { "herz", "Hertz" },
                        { "trappist", "Trappist" },
                        { "nyx", "nix" }
                    }
                }
            };

        // Dictionary mapping star type names to their translations for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            StarTypeTranslationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "a (blue-white super giant) star", "Ay-class blue-white supergiant star" },
                        { "a (blue-white) star", "Ay-class blue-white star" },
                        { "b (blue-white super giant) star", "Bee-class blue-white supergiant star" },
                        { "b (blue-white) star", "Bee-class blue-white star" },
                        { "black hole", "black hole" },
                        { "c star", "Cee-class star" },
                        { "f (white super giant) star", "Eff-class white supergiant star" },
                        { "f (white) star", "Eff-class white star" },
                        { "g (white-yellow super giant) star", "Gee-class white-yellow supergiant star" },
                        { "g (white-yellow) star", "Gee-class white-yellow star" },
                        { "herbig ae/be star", "Herbig Ay Ee Bee Ee star" },
                        { "k (yellow-orange giant) star", "Kay-class yellow-orange giant star" },
                        { "k (yellow-orange) star", "Kay-class yellow-orange star" },
                        { "l (brown dwarf) star", "Ell-class brown dwarf star" },
                        { "m (red dwarf) star", "Em-class red dwarf star" },
                        { "m (red giant) star", "Em-class red giant star" },
                        { "m (red super giant) star", "Em-class red supergiant star" },
                        { "neutron star", "neutron star" },
                        { "o (blue-white) star", "Oh-class blue-white star" },
                        { "s-type star", "Ess-type star" },
                        { "supermassive black hole", "supermassive black hole" },
                        { "t (brown dwarf) star", "Tee-class brown dwarf star" },
                        { "t tauri star", "Tee Tauri star" },
                        { "white dwarf (d) star", "white dwarf Dee star" },
                        { "white dwarf (da) star", "white dwarf Dee Ay star" },
                        { "white dwarf (dab) star", "white dwarf Dee Ay Bee star" },
                        { "white dwarf (dav) star", "white dwarf Dee Ay Vee star" },
                        { "white dwarf (daz) star", "white dwarf Dee Ay Zed star" },
                        { "white dwarf (db) star", "white dwarf Dee Bee star" },
                        { "white dwarf (dbv) star", "white dwarf Dee Bee Vee star" },
                        { "white dwarf (dc) star", "white dwarf Dee Cee star" },
                        { "white dwarf (dcv) star", "white dwarf Dee Cee Vee star" },
                        { "white dwarf (dq) star", "white dwarf Dee Cue star" },
                        { "wolf-rayet c star", "Wolf-Rayet Cee star" },
                        { "wolf-rayet star", "Wolf-Rayet star" },
                        { "y (brown dwarf) star", "Why-class brown dwarf star" }
                    }
                },
                // Spanish translations
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>
                    {
                        { "a (blue-white super giant) star", "Clase A, azul-blanco supergigante estrella" },
                        { "a (blue-white) star", "Clase A, azul-blanco estrella" },
                        { "b (blue-white super giant) star", "Clase B, azul-blanco supergigante estrella" },
                        { "b (blue-white) star", "Clase B, azul-blanco estrella" },
                        { "black hole", "agujero negro" },
                        { "c star", "Clase C estrella" },
                        { "f (white super giant) star", "Clase F, blanco supergigante estrella" },
                        { "f (white) star", "Clase F, blanco estrella" },
                        { "g (white-yellow super giant) star", "Clase G, blanco-amarillo supergigante estrella" },
                        { "g (white-yellow) star", "Clase G, blanco-amarillo estrella" },
                        { "herbig ae/be star", "Herbig A E B estrella" },
                        { "k (yellow-orange giant) star", "Clase K, gigante amarillo-naranja estrella" },
                        { "k (yellow-orange) star", "Clase K, amarillo-naranja estrella" },
                        { "l (brown dwarf) star", "Clase L, enana marrón estrella" },
                        { "m (red dwarf) star", "Clase M, enana roja estrella" },
                        { "m (red giant) star", "Clase M, gigante roja estrella" },
                        { "m (red super giant) star", "Clase M, supergigante roja estrella" },
                        { "neutron star", "estrella de neutrones" },
                        { "o (blue-white) star", "Clase O, azul-blanco estrella" },
                        {
                            "s-type star", "Tipo S estrella"
                        },
                        { "supermassive black hole", "agujero negro supermasivo" },
                        { "t (brown dwarf) star", "Clase T, enana marrón estrella" },
                        { "t tauri star", "T Tauri estrella" },
                        { "white dwarf (d) star", "Enana blanca D estrella" },
                        { "white dwarf (da) star", "Enana blanca DA estrella" },
                        { "white dwarf (dab) star", "Enana blanca DAB estrella" },
                        { "white dwarf (dav) star", "Enana blanca DAV estrella" },
                        { "white dwarf (daz) star", "Enana blanca DAZ estrella" },
                        { "white dwarf (db) star", "Enana blanca DB estrella" },
                        { "white dwarf (dbv) star", "Enana blanca DBV estrella" },
                        { "white dwarf (dc) star", "Enana blanca DC estrella" },
                        { "white dwarf (dcv) star", "Enana blanca DCV estrella" },
                        { "white dwarf (dq) star", "Enana blanca DQ estrella" },
                        { "wolf-rayet c star", "Wolf-Rayet C estrella" },
                        { "wolf-rayet star", "Wolf-Rayet estrella" },
                        { "y (brown dwarf) star", "Clase Y, enana marrón estrella" }
                    }
                },
                // French translations
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>
                    {
                        { "a (blue-white super giant) star", "Classe A, bleu-blanc supergéante étoile" },
                        { "a (blue-white) star", "Classe A, bleu-blanc étoile" },
                        { "b (blue-white super giant) star", "Classe B, bleu-blanc supergéante étoile" },
                        { "b (blue-white) star", "Classe B, bleu-blanc étoile" },
                        { "black hole", "trou noir" },
                        { "c star", "Classe C étoile" },
                        { "f (white super giant) star", "Classe F, blanche supergéante étoile" },
                        { "f (white) star", "Classe F, blanche étoile" },
                        { "g (white-yellow super giant) star", "Classe G, blanc-jaune supergéante étoile" },
                        { "g (white-yellow) star", "Classe G, blanc-jaune étoile" },
                        { "herbig ae/be star", "Herbig A E B étoile" },
                        { "k (yellow-orange giant) star", "Classe K, géante jaune-orangé étoile" },
                        { "k (yellow-orange) star", "Classe K, jaune-orangé étoile" },
                        { "l (brown dwarf) star", "Classe L, naine brune étoile" },
                        { "m (red dwarf) star", "Classe M, naine rouge étoile" },
                        { "m (red giant) star", "Classe M, géante rouge étoile" },
                        { "m (red super giant) star", "Classe M, supergéante rouge étoile" },
                        { "neutron star", "étoile à neutrons" },
                        { "o (blue-white) star", "Classe O, bleu-blanc étoile" },
                        { "s-type star", "Type S étoile" },
                        { "supermassive black hole", "trou noir supermassif" },
                        { "t (brown dwarf) star", "Classe T, naine brune étoile" },
                        { "t tauri star", "T Tauri étoile" },
                        { "white dwarf (d) star", "Naine blanche D étoile" },
                        { "white dwarf (da) star", "Naine blanche DA étoile" },
                        { "white dwarf (dab) star", "Naine blanche DAB étoile" },
                        { "white dwarf (dav) star", "Naine blanche DAV étoile" },
                        { "white dwarf (daz) star", "Naine blanche DAZ étoile" },
                        { "white dwarf (db) star", "Naine blanche DB étoile" },
                        { "white dwarf (dbv) star", "Naine blanche DBV étoile" },
                        { "white dwarf (dc) star", "Naine blanche DC étoile" },
                        { "white dwarf (dcv) star", "Naine blanche DCV étoile" },
                        { "white dwarf (dq) star", "Naine blanche DQ étoile" },
                        { "wolf-rayet c star", "Wolf-Rayet C étoile" },
                        { "wolf-rayet star", "Wolf-Rayet étoile" },
                        { "y (brown dwarf) star", "Classe Y, naine brune étoile" }
                    }
                },
                // German translations
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>
                    {
                        { "a (blue-white super giant) star", "Klasse A, blau-weiß Superriese Stern" },
                        { "a (blue-white) star", "Klasse A, blau-weiß Stern" },
                        { "b (blue-white super giant) star", "Klasse B, blau-weiß Superriese Stern" },
                        { "b (blue-white) star", "Klasse B, blau-weiß Stern" },
                        { "black hole", "Schwarzes Loch" },
                        { "c star", "Klasse C Stern" },
                        { "f (white super giant) star", "Klasse F, weißer Superriese Stern" },
                        { "f (white) star", "Klasse F, weiß Stern" },
                        { "g (white-yellow super giant) star", "Klasse G, weiß-gelb Superriese Stern" },
                        { "g (white-yellow) star", "Klasse G, weiß-gelb Stern" },
                        { "herbig ae/be star", "Herbig A E B Stern" },
                        { "k (yellow-orange giant) star", "Klasse K, gelb-orange Riese Stern" },
                        { "k (yellow-orange) star", "Klasse K, gelb-orange Stern" },
                        { "l (brown dwarf) star", "Klasse L, brauner Zwerg Stern" },
                        { "m (red dwarf) star", "Klasse M, roter Zwerg Stern" },
                        { "m (red giant) star", "Klasse M, roter Riese Stern" },
                        { "m (red super giant) star", "Klasse M, roter Überriese Stern" },
                        { "neutron star", "Neutronenstern" },
                        { "o (blue-white) star", "Klasse O, blau-weiß Stern" },
                        { "s-type star", "S-Typ Stern" },
                        { "supermassive black hole", "supermassives Schwarzes Loch" },
                        { "t (brown dwarf) star", "Klasse T, brauner Zwerg Stern" },
                        { "t tauri star", "T Tauri Stern" },
                        { "white dwarf (d) star", "Weißer Zwerg D Stern" },
                        { "white dwarf (da) star", "Weißer Zwerg DA Stern" },
                        { "white dwarf (dab) star", "Weißer Zwerg DAB Stern" },
                        { "white dwarf (dav) star", "Weißer Zwerg DAV Stern" },
                        { "white dwarf (daz) star", "Weißer Zwerg DAZ Stern" },
                        { "white dwarf (db) star", "Weißer Zwerg DB Stern" },
                        { "white dwarf (dbv) star", "Weißer Zwerg DBV Stern" },
                        { "white dwarf (dc) star", "Weißer Zwerg DC Stern" },
                        { "white dwarf (dcv) star", "Weißer Zwerg DCV Stern" },
                        { "white dwarf (dq) star", "Weißer Zwerg DQ Stern" },
                        { "wolf-rayet c star", "Wolf-Rayet C Stern" },
                        { "wolf-rayet star", "Wolf-Rayet Stern" },
                        { "y (brown dwarf) star", "Klasse Y, brauner Zwerg Stern" }
                    }
                }
            };

        // Vowels
        public static readonly char[] Vowels = { 'a', 'e', 'i', 'o', 'u' };

        // Dictionary mapping words to their phonetic respeltings for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
                PhonemesMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
                {
                    {
                        System.Globalization.CultureInfo.GetCultureInfo("en"),
                        new Dictionary<string, string>
                        {
                        { "nav", "naff"},
                        { "lakon", "laycon" },
                        { "lugh", "loo" },
                        { "mahon", "mayhon" },
                        { "asp", "assp" }, { "aspx", "assp X" },
                        { "krait", "crate" },
                        { "sagittarius a*", "sagittarius A star" },
                        { "mkii", "mark two" }, { "mkiii", "mark three" }, { "mkiv", "mark four" }, { "mkv", "mark five" }, { "mkvi", "mark six" }, { "mkvii", "mark seven" },
                        { "wyrd", "weird" },
                        { "eod", "E O D" },
                        { "fod", "F O D" },
                        { "cod", "C O D" },
                        { "bod", "B O D" },
                        { "zad", "Z A D" },
                        { "sol", "soul" },
                        { "cr", "credits" }
                        }
                    }
                };

        // Dictionary mapping abbreviations to their full text for each language
public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            AbbreviationsMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>
                    {
                        { "2nite", "tonight" },
                        { "afaic", "as far as I'm concerned" },
                        { "afaik", "as far as I know" },
                        { "afk", "away from keyboard" },
                        { "aka", "also known as" },
                        { "asap", "as soon as possible" },
                        { "atm", "at the moment" },
                        { "b4", "before" },
                        { "b4n", "bye for now" },
                        { "bbl", "be back later" },
                        { "bc", "because" },
                        { "btw", "by the way" },
                        { "cu", ". see you" },
                        { "dkdc", "don't know and don't care" },
                        { "diy", "do it yourself" },
                        { "dm", "direct message" },
                        { "dmg", "damage" },
                        { "dnd", "do not disturb" },
                        { "eta", "estimated time of arrival" },
                        { "faq", "frequently asked questions" },
                        { "ftw", "for the win" },
                        { "fwiw", "for what it's worth" },
                        { "gf", "girlfriend" },
                        { "goat", "greatest of all time" },
                        { "gr8", "great" },
                        { "hmu", "hit me up" },
                        { "icymi", "in case you missed it" },
                        { "idc", "I don't care" },
                        { "idk", "I don't know" },
                        { "iirc", "if I recall correctly" },
                        { "ikr", "I know, right?" },
                        { "imho", "in my humble opinion" },
                        { "imo", "in my opinion" },
                        { "irl", "in real life" },
                        { "jk", "just kidding" },
                        { "jmo", "just my opinion" },
                        { "kk", "knock, knock" },
                        { "l8r", "later" },
                        { "lmk", "let me know" },
                        { "nbd", "no big deal" },
                        { "nd", "nice double" },
                        { "ngl", "not gonna lie" },
                        { "nsfw", "not safe/suitable for work" },
                        { "nvm", "never mind" },
                        { "oatus", "on a totally unrelated subject" },
                        { "ofc", "of course" },
                        { "og", "original gangster" },
                        { "omg", "oh my god" },
                        { "omw", "on my way" },
                        { "ooo", "out of office" },
                        { "otoh", "on the other hand" },
                        { "otp", "on the phone" },
                        { "pov", "point of view" },
                        { "pls", "please" },
                        { "ppu", "please pick up" },
                        { "rgr", "roger" },
                        { "rn", "right now" },
                        { "ruok", "are you ok?" },
                        { "smh", "shaking my head" },
                        { "smdh", "shaking my damn head" },
                        { "smth", "something" },
                        { "sry", "sorry" },
                        { "stfu", "shut the fuck up" },
                        { "tba", "to be announced" },
                        { "tbd", "to be determined" },
                        { "tbf", "to be fair" },
                        { "tbh", "to be honest" },
                        { "tfw", "the feeling when" },
                        { "thx", "thanks" },
                        { "tia", "thanks in advance" },
                        { "tl;dr", "too long; didn't read" },
                        { "tmi", "too much information" },
                        { "ttfn", ". ta-ta for now" },
                        { "ttyl", ". talk to you later" },
                        { "ty", "thank you" },
                        { "vn", "very nice" },
                        { "wyd", "what are you doing?" },
                        { "yolo", "you only live once" },
                        { "yw", "you're welcome" },
                        { "wtf", "what the fuck?" },
                        { "cmdr", "Commander" },
                        { "cmdrs", "Commanders" },
                        { "np", ". no problem!" },
                        { "lol", ". hahaha!" },
                        { "cya", ". see ya!" },
                        { "lmao", ". laughing my ass off!" },
                        { "lmfao", ". laughing my ass off!" },
                        { "brb", ". be right back!" },
                        { "gg", ". good game!" },
                        { "rofl", ". rolling on the floor laughing!" },
                        { "o7", ". Oh seven" },
                        { "hmm", ". Hum." },
                        { "hmmm", ". Hum." },
                        { "hm", ". Hum." },
                        { "pvp", "P V P" },
                        { "pve", "P V E" },
                        { "1v1", "one on one" },
                        { "gitgud", "get good" },
                        { "ook", "ok" },
                        // Game specific terms
                        { "ax", "Anti Xeno" },
                        { "fsd", "F S D" },
                        { "sco", "S C O" },
                        // Mark numbers
                        { "mk", "mark" },
                        { "ii", "two" },
                        { "iii", "three" },
                        { "iv", "four" },
                        { "mkii", "mark two" },
                        { "mkiii", "mark three" },
                        { "mkiv", "mark four" },
                        { "mkv", "mark five" },
                        { "mkvi", "mark six" },
                        { "mkvii", "mark seven" },
                        // Plurals/units
                        { "hrs", "hours" },
                        { "hr", "hour" },
                        { "mins", "minutes" },
                        { "min", "minute" },
                        { "secs", "seconds" },
                        { "sec", "second" },
                        { "lys", "light years" },
                        { "ly", "light year" },
                        { "ls", "light seconds" },
                        // Common game terms
                        { "fc", "fleet carrier" },
                        { "pg", "private group" },
                        { "cg", "community goal" },
                   }
                }
            };

        // Dictionary mapping languages to their word for zero
public static readonly Dictionary<System.Globalization.CultureInfo, string> NaughtMap =
            new Dictionary<System.Globalization.CultureInfo, string>
            {
                { System.Globalization.CultureInfo.GetCultureInfo("en"), "naught" },
                { System.Globalization.CultureInfo.GetCultureInfo("es"), "cero" },
                { System.Globalization.CultureInfo.GetCultureInfo("fr"), "zéro" },
                { System.Globalization.CultureInfo.GetCultureInfo("de"), "null" }
            };

        // Dictionary mapping single letter abbreviations to their pronunciation for each language
        public static readonly Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>> PronouncedLetterMap = new Dictionary<System.Globalization.CultureInfo, Dictionary<string, string>>
            {
                {
                    System.Globalization.CultureInfo.GetCultureInfo("en"),
                    new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        { "a", "eigh" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("es"),
                    new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        { "a", "a" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("fr"),
                    new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        { "a", "a" }
                    }
                },
                {
                    System.Globalization.CultureInfo.GetCultureInfo("de"),
                    new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        { "a", "a" }
                    }
                }
            };

        // Dictionary mapping abbreviations within names to their expanded forms
        public static readonly Dictionary<string, string>
            NameAbbreviationsMap = new Dictionary<string, string>
            {
                // Corp/organization abbreviations
                { "hldgs", "holdings" },
            };

        /// <summary>
        /// Translates a gas name to the right language
        /// Example: TranslateGasName("Water", new CultureInfo("es")) returns "agua"
        /// </summary>
        public static string TranslateGasName(string gasName, System.Globalization.CultureInfo culture)
        {
            // Returning here passes null through as null and "" through as "". It also stops the
            // Replace calls further down from being made on a null string.
            if (string.IsNullOrEmpty(gasName))
                return gasName;

            // Use provided culture or default to English
            if (culture == null)
                culture = System.Globalization.CultureInfo.GetCultureInfo("en");

            // Find translation dictionary for this culture
            foreach (KeyValuePair<System.Globalization.CultureInfo, Dictionary<string, string>> pair in GasTranslationsMap)
            {
                // Tables are matched on the two-letter language code rather than by dictionary
                // key, so a regional culture finds its base table. For example, "de-DE" and
                // "de-AT" both give "de" and reach the German entries. The comparison ignores
                // case. A language with no table, such as "it", matches no entry, so the loop ends
                // and control falls through to the English lookup below.
                if (pair.Key.TwoLetterISOLanguageName.Equals(
                    culture.TwoLetterISOLanguageName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Try direct match first
                    if (pair.Value != null && pair.Value.TryGetValue(gasName, out string translatedName))
                    {
                        // The direct lookup uses the default case-sensitive string comparer, so
                        // the key spelling must match exactly. For example, "Water" with a Spanish
                        // culture returns "agua", but "water" misses here. Lowercase input also
                        // misses the normalized lookup below, because that step strips separators
                        // but does not change case.
                        return translatedName;
                    }

                    // Try normalized version (remove spaces, hyphens, underscores)
                    string normalizedName = gasName.Replace(" ", "").Replace("-", "").Replace("_", "");
                    // The normalized retry removes spaces, hyphens and underscores so that
                    // display-style names meet the joined keys. For example, "Carbon Dioxide"
                    // becomes "CarbonDioxide", which returns "dióxido de carbono" in Spanish.
                    // Likewise, "Sulphur_Dioxide" becomes "SulphurDioxide". Capital letters are
                    // kept, so "carbon dioxide" becomes "carbondioxide" and still misses.
                    if (pair.Value != null && pair.Value.TryGetValue(normalizedName, out string normalizedTranslation))
                    {
                        // A hit on the normalized name ends the search. On a miss, the break that
                        // follows skips any remaining culture entries, so a name unknown to the
                        // matched language goes straight to the English fallback rather than being
                        // tried in another language's table.
                        return normalizedTranslation;
                    }

                    // If not found in the requested culture, fall back to English
                    break;
                }
            }

            // Fall back to English
            if (GasTranslationsMap.TryGetValue(System.Globalization.CultureInfo.GetCultureInfo("en"), out Dictionary<string, string> englishDict) &&
                englishDict != null)
            {
                // Try direct match
                if (englishDict.TryGetValue(gasName, out string englishName))
                {
                    // This fallback is reached for unmatched languages and for misses in the
                    // matched table. For example, an "it" culture asking for "Water" gets the
                    // English "water". When the request was already English and missed, these two
                    // lookups repeat the same failed checks and also miss. The
                    // GetCultureInfo("en") key matches the table's English key because CultureInfo
                    // equality compares culture names.
                    return englishName;
                }

                // Try normalized version
                string normalizedName = gasName.Replace(" ", "").Replace("-", "").Replace("_", "");
                // The same separator-stripping normalization is repeated on the English table. For
                // example, "Silicate Vapour" becomes "SilicateVapour" and resolves to "silicate
                // vapour". Capital letters are still kept, so lowercase input that has no exact
                // key falls through.
                if (englishDict.TryGetValue(normalizedName, out string normalizedEnglish))
                {
                    // If neither the English direct lookup nor the normalized lookup finds the
                    // name, execution continues to the final return, which hands back the caller's
                    // original string unchanged. For example, "Xenon" has no entry and comes back
                    // as "Xenon".
                    return normalizedEnglish;
                }
            }

            // If no translation is found, return the original name
            return gasName;
        }
    }
}
