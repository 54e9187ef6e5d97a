using System.Globalization;

namespace EliteG19s.Utilities
{
    /// <summary>A line spoken as written, without a resource lookup.</summary>
    public class LiteralSpeechMessage : SpeechMessage
    {
        public static LiteralSpeechMessage Empty => new LiteralSpeechMessage(string.Empty);

        public LiteralSpeechMessage(string literalText) : base(null)
        {
            LiteralText = literalText;
        }

        public string LiteralText { get; }
        /// <summary>Language of the text; null means the speaker's language.</summary>
        public CultureInfo Language { get; set; }

        public override string ToString() => LiteralText;
    }
}
