/*
 * Holds one line's synthesized audio bytes and its playing duration, both fixed at construction.
 */
namespace EliteG19s.Utilities
{
    /// <summary>Synthesized audio of one spoken line.</summary>
    public class SpeechAudio
    {
        public SpeechAudio(byte[] data, TimeSpan duration)
        {
            Data = data;
            Duration = duration;
        }

        public byte[] Data { get; }
        public TimeSpan Duration { get; }
    }
}
