using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;

namespace EliteG19s.Utilities
{
    /// <summary>Text prepared for the speech service, made by <see cref="Speech.CreateSpeech"/>.</summary>
    public class SsmlSpeech
    {
        private readonly IEnumerable<string> allowedSubsts;

        public SsmlSpeech(string text, string voiceShortName, double rate, double pitch, CultureInfo culture, bool emergency, IEnumerable<string> allowedSubsts)
        {
            Text = text ?? string.Empty;
            VoiceShortName = voiceShortName;
            Rate = rate;
            Pitch = pitch;
            Culture = culture;
            Emergency = emergency;
            this.allowedSubsts = allowedSubsts;
        }

        public string Text { get; }
        public string VoiceShortName { get; }
        /// <summary>Relative speaking rate: 0 is normal, 0.25 is 25% faster.</summary>
        public double Rate { get; }
        /// <summary>Relative pitch: 0 is normal.</summary>
        public double Pitch { get; }
        public CultureInfo Culture { get; }
        /// <summary>An emergency line is spoken 10% faster.</summary>
        public bool Emergency { get; }

        /// <summary>
        /// The SSML document: voice, prosody and the text, where words with a respelling in
        /// SpeechResources.PhonemesMap become &lt;sub alias&gt; elements (only the words in
        /// allowedSubsts when that list is given).
        /// </summary>
        public string GetSsml()
        {
            var phonemes = Speech.ForCulture(SpeechResources.PhonemesMap, Culture) ?? new Dictionary<string, string>();
            var allowed = allowedSubsts == null ? null : new HashSet<string>(allowedSubsts, StringComparer.OrdinalIgnoreCase);
            var body = new System.Text.StringBuilder();
            int last = 0;
            foreach (Match m in Regex.Matches(Text, @"[\p{L}\p{N}']+"))
            {
                string key = m.Value.ToLowerInvariant();
                if (!phonemes.TryGetValue(key, out var alias) || (allowed != null && !allowed.Contains(key)))
                    continue;
                body.Append(SecurityElement.Escape(Text.Substring(last, m.Index - last)));
                body.Append($"<sub alias=\"{SecurityElement.Escape(alias)}\">{SecurityElement.Escape(m.Value)}</sub>");
                last = m.Index + m.Length;
            }
            body.Append(SecurityElement.Escape(Text.Substring(last)));
            string lang = string.IsNullOrEmpty(Culture?.Name) ? "en-US" : Culture.Name;
            return $"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{lang}\">"
                 + $"<voice name=\"{SecurityElement.Escape(VoiceShortName ?? string.Empty)}\">"
                 + $"<prosody rate=\"{Percent(Rate + (Emergency ? 0.1 : 0))}\" pitch=\"{Percent(Pitch)}\">{body}</prosody></voice></speak>";
        }

        private static string Percent(double value) => (value * 100).ToString("+0;-0;+0", CultureInfo.InvariantCulture) + "%";
    }
}
