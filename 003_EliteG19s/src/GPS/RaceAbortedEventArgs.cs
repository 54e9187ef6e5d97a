/*
 * Empty event payload; the event itself is the signal.
 */
using System;

namespace EliteG19s.GPS
{
    public class RaceAbortedEventArgs : EventArgs
    {
    }
}
