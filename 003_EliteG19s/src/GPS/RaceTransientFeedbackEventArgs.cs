/*
 * Wraps one race feedback notice for an event, putting None in place of null so handlers never
 * receive null.
 */
namespace EliteG19s.GPS;

public sealed class RaceTransientFeedbackEventArgs : EventArgs
{
    public RaceTransientFeedbackEventArgs(RaceTransientFeedback feedback)
    {
        Feedback = feedback ?? RaceTransientFeedback.None;
    }

    public RaceTransientFeedback Feedback { get; }
}
