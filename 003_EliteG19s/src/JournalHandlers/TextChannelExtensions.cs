using EliteJournalReader;

namespace EliteG19s.JournalHandlers
{
    internal static class TextChannelExtensions
    {
        /// <summary>Channels on which commanders (not NPCs or the station) speak.</summary>
        public static bool IsPlayerChannel(this TextChannel channel)
            => channel is TextChannel.Player or TextChannel.Wing or TextChannel.Local or TextChannel.Friend or TextChannel.VoiceChat or TextChannel.Squadron or TextChannel.SquadronVoice;
    }
}
