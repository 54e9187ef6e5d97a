namespace EliteG19s.Utilities
{
    /// <summary>A literal line whose synthesized audio may be cached, because it is spoken again unchanged.</summary>
    public class CachedSpeechMessage : LiteralSpeechMessage
    {
        public CachedSpeechMessage(string literalText) : base(literalText)
        {
        }
    }
}
