/*
 * Holds validated timing settings: a selection probability between 0 and 1 and two duration
 * windows, a normal one and a post-speech one. The constructor rejects negative minimums and
 * maximums below their minimums, while equal bounds are allowed. The default uses probability
 * 0.20, a 10 to 30 second normal window and a 5 to 10 second post-speech window.
 */
using System;

namespace SpaceTrafficControl;

internal sealed class GoodbyeRetentionTimingPolicy
{
    internal GoodbyeRetentionTimingPolicy(
        double selectionProbability,
        TimeSpan normalMinimum,
        TimeSpan normalMaximum,
        TimeSpan postSpeechMinimum,
        TimeSpan postSpeechMaximum)
    {
        // IsFinite rejects NaN, which would pass both range comparisons, and also rejects
        // infinities.
        if (!double.IsFinite(selectionProbability) ||
            selectionProbability < 0d ||
            selectionProbability > 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(selectionProbability));
        }

        if (normalMinimum < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(normalMinimum));

        if (normalMaximum < normalMinimum)
            throw new ArgumentOutOfRangeException(nameof(normalMaximum));

        if (postSpeechMinimum < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(postSpeechMinimum));

        if (postSpeechMaximum < postSpeechMinimum)
            throw new ArgumentOutOfRangeException(nameof(postSpeechMaximum));

        SelectionProbability = selectionProbability;
        NormalMinimum = normalMinimum;
        NormalMaximum = normalMaximum;
        PostSpeechMinimum = postSpeechMinimum;
        PostSpeechMaximum = postSpeechMaximum;
    }

    internal double SelectionProbability { get; }

    internal TimeSpan NormalMinimum { get; }

    internal TimeSpan NormalMaximum { get; }

    internal TimeSpan PostSpeechMinimum { get; }

    internal TimeSpan PostSpeechMaximum { get; }

    internal static GoodbyeRetentionTimingPolicy Default { get; } = new(
        selectionProbability: 0.20,
        normalMinimum: TimeSpan.FromSeconds(10),
        normalMaximum: TimeSpan.FromSeconds(30),
        postSpeechMinimum: TimeSpan.FromSeconds(5),
        postSpeechMaximum: TimeSpan.FromSeconds(10));
}
