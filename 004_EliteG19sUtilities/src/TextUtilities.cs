/*
 * Scores how alike two strings are in three independent ways, with no shared state. Jaro-Winkler
 * counts characters matched within a window, plus a bonus for a shared prefix. Cosine similarity
 * compares lowercase character n-gram counts. Levenshtein counts edits using two rolling rows. The
 * first two measures lower the case of both strings, but Levenshtein compares characters exactly.
 */
namespace EliteG19s.Utilities
{
    /// <summary>String similarity measures used to match typed or spoken names against known ones.</summary>
    public static class TextUtilities
    {
        /// <summary>
        /// Jaro-Winkler similarity in 0..1 (1 = equal), case-insensitive. A common prefix of up to
        /// <paramref name="maxPrefixLength"/> characters raises the score by <paramref name="prefixScale"/> per character.
        /// </summary>
        public static double JaroWinklerSimilarity(string a, string b, double prefixScale = 0.1, int maxPrefixLength = 4)
        {
            // Two null or empty strings score 1, and just one empty string scores 0.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b) ? 1 : 0;
            a = a.ToLowerInvariant();
            b = b.ToLowerInvariant();
            // Lengths 6 and 4 give a window of 2. Lengths 1 to 3 clamp the window to 0, so matches
            // must sit at the same position.
            int window = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
            var aMatched = new bool[a.Length];
            var bMatched = new bool[b.Length];
            int matches = 0;
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = Math.Max(0, i - window); j < Math.Min(b.Length, i + window + 1); j++)
                {
                    // Each character of b is matched at most once, and the first free equal
                    // character in the window is taken.
                    if (bMatched[j] || a[i] != b[j]) continue;
                    aMatched[i] = bMatched[j] = true;
                    matches++;
                    break;
                }
            }
            // With no matches the score is 0, which also avoids dividing by m.
            if (matches == 0)
                return 0;
            int transpositions = 0;
            // Pairs the matched characters of a and b in order. Both have the same count, so k
            // stays in range.
            for (int i = 0, k = 0; i < a.Length; i++)
            {
                if (!aMatched[i]) continue;
                while (!bMatched[k]) k++;
                if (a[i] != b[k]) transpositions++;
                k++;
            }
            double m = matches;
            // For "martha" and "marhta": m = 6 and the swapped t/h counts 2 transpositions, so
            // jaro = (1 + 1 + 5/6) / 3 ≈ 0.944. The prefix "mar" then raises it to about 0.961.
            double jaro = (m / a.Length + m / b.Length + (m - transpositions / 2.0) / m) / 3;
            int prefix = 0;
            while (prefix < Math.Min(maxPrefixLength, Math.Min(a.Length, b.Length)) && a[prefix] == b[prefix]) prefix++;
            // The score stays within 1 when prefixScale times maxPrefixLength is at most 1, as
            // with the defaults.
            return jaro + prefix * prefixScale * (1 - jaro);
        }

        /// <summary>Cosine similarity in 0..1 of the character n-gram term frequencies of both strings (case-insensitive).</summary>
        public static double NGramTfCosineSimilarity(string a, string b, int n = 3)
        {
            var fa = NGrams(a, n);
            var fb = NGrams(b, n);
            // Empty or whitespace input gives no n-grams and scores 0, even when both strings are
            // empty.
            if (fa.Count == 0 || fb.Count == 0)
                return 0;
            double dot = fa.Where(kv => fb.ContainsKey(kv.Key)).Sum(kv => (double)kv.Value * fb[kv.Key]);
            double norm = Math.Sqrt(fa.Values.Sum(v => (double)v * v)) * Math.Sqrt(fb.Values.Sum(v => (double)v * v));
            return dot / norm;
        }

        private static Dictionary<string, int> NGrams(string s, int n)
        {
            var result = new Dictionary<string, int>();
            if (string.IsNullOrWhiteSpace(s))
                return result;
            s = s.Trim().ToLowerInvariant();
            // A string shorter than n becomes one gram; for example, "ab" with n = 3 gives {"ab":
            // 1}.
            if (s.Length < n)
                n = s.Length;
            for (int i = 0; i + n <= s.Length; i++)
            {
                var gram = s.Substring(i, n);
                result[gram] = result.TryGetValue(gram, out int c) ? c + 1 : 1;
            }
            return result;
        }

        /// <summary>Number of single-character insertions, deletions and substitutions that turn a into b.</summary>
        public static int CalcLevenshteinDistance(string a, string b)
        {
            a ??= string.Empty;
            b ??= string.Empty;
            // The first row is the cost of building b's prefixes from an empty a: 0, 1, …,
            // b.Length.
            var previous = Enumerable.Range(0, b.Length + 1).ToArray();
            var current = new int[b.Length + 1];
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Takes the cheapest of an insertion, a deletion or a substitution; for
                    // example, "kitten" to "sitting" costs 3.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                (previous, current) = (current, previous);
            }
            // The swap leaves the last row in previous. An empty a skips the loop and returns
            // b.Length.
            return previous[b.Length];
        }
    }
}
