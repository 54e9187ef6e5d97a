using System.Globalization;

namespace EliteG19s.Utilities
{
    /// <summary>Spells a code out for radio speech: letters as NATO code words, digits one by one.</summary>
    public static class NATOPhoneticAlphabet
    {
        private static readonly string[] Letters =
        {
            "Alfa", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett", "Kilo", "Lima", "Mike",
            "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu"
        };

        /// <summary>
        /// "KOB" gives "Kilo Oscar Bravo"; "123.4" gives "one two three point four" in the
        /// language's number words (SpeechResources); any other character is kept as it is.
        /// </summary>
        public static string TranslateWord(string word, CultureInfo language)
        {
            if (string.IsNullOrEmpty(word))
                return word;
            var units = Speech.ForCulture(SpeechResources.UnitsMap, language);
            var words = Speech.ForCulture(SpeechResources.NumberToWordsMap, language);
            var parts = new List<string>();
            foreach (char ch in word)
            {
                char upper = char.ToUpperInvariant(ch);
                if (upper >= 'A' && upper <= 'Z')
                    parts.Add(Letters[upper - 'A']);
                else if (ch == '0')
                    parts.Add(words["zero"]);
                else if (ch >= '1' && ch <= '9')
                    parts.Add(units[ch - '0']);
                else if (ch == '.' || ch == ',')
                    parts.Add(words["point"]);
                else if (!char.IsWhiteSpace(ch) && ch != '-')
                    parts.Add(ch.ToString());
            }
            return string.Join(" ", parts);
        }
    }
}
