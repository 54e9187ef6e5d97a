namespace EliteG19s.Utilities
{
    /// <summary>Messages joined into one line (one sentence) instead of one line each.</summary>
    public class SingleLineCombinedSpeechMessage : CombinedSpeechMessage
    {
        public SingleLineCombinedSpeechMessage(IEnumerable<SpeechMessage> messages) : base(messages)
        {
        }

        public SingleLineCombinedSpeechMessage(params SpeechMessage[] messages) : base(messages)
        {
        }
    }
}
