using System.Globalization;

namespace EliteG19s.Utilities
{
    /// <summary>Several messages spoken one after another, each on its own line.</summary>
    public class CombinedSpeechMessage : SpeechMessage
    {
        public CombinedSpeechMessage(IEnumerable<SpeechMessage> messages) : base(null)
        {
            Messages = messages?.Where(m => m != null).ToList() ?? new List<SpeechMessage>();
        }

        public CombinedSpeechMessage(params SpeechMessage[] messages) : this((IEnumerable<SpeechMessage>)messages)
        {
        }

        public IReadOnlyList<SpeechMessage> Messages { get; }
        /// <summary>Language of the parts; null means the speaker's language.</summary>
        public CultureInfo Language { get; set; }

        public override string ToString() => string.Join(" ", Messages);
    }
}
