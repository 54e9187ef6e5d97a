namespace EliteG19s.Utilities
{
    /// <summary>
    /// A line to speak, named by its resource key; the arguments fill the key's placeholders and
    /// may themselves be messages or <see cref="SpeechSubtitlePair"/>s.
    /// </summary>
    public class SpeechMessage
    {
        public SpeechMessage(string key, params object[] args)
        {
            Key = key;
            Args = args;
        }

        public string Key { get; }
        public object[] Args { get; }

        public override string ToString() => Args == null || Args.Length == 0 ? Key : $"{Key}({string.Join(", ", Args)})";
    }
}
