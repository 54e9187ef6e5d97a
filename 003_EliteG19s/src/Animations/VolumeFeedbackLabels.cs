/*
 * Holds the display text for each volume channel as compile-time constants, so callers can use
 * them anywhere a constant is required, such as switch cases.
 */
#nullable enable

using EliteG19s.JournalHandlers;
using EliteG19s.Screens;
using InputSimulator;

namespace EliteG19s.Animations
{
    internal static class VolumeFeedbackLabels
    {
        public const string MediaVolume = "Media Volume";
        public const string TrafficControlVolume = "Traffic Control Volume";
        public const string NPCVoiceVolume = "NPC Voice Volume";
        public const string ShipAIVoiceVolume = "Ship AI Voice Volume";
        public const string CMDRVoiceVolume = "CMDR Voice Volume";
    }
}
