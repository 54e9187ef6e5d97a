namespace EliteG19s.Utilities
{
    /// <summary>The spoken form of a text and the form shown as subtitle.</summary>
    public class SpeechSubtitlePair
    {
        public SpeechSubtitlePair(string speech, string subtitle)
        {
            Speech = speech;
            Subtitle = subtitle;
        }

        public string Speech { get; }
        public string Subtitle { get; }

        public override string ToString() => Subtitle;
    }
}
