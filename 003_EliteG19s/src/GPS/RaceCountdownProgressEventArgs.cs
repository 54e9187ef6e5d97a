/*
 * Event payload carrying a single countdown value, SecondsLeft.
 */
using System;

namespace EliteG19s.GPS
{
    public class RaceCountdownProgressEventArgs : EventArgs
    {
        public int SecondsLeft { get; set; }
    }
}
