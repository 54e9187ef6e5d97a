/*
 * Maps race feedback kinds and presentation phases to the durations, priorities, urgency levels,
 * texts and animation lengths that the race display uses. Every method is a pure lookup.
 * GetUrgency turns a phase and timer into an urgency, and GetUrgencyText or GetDefaultStatusText
 * turn those into text, with transient feedback text taking over when it is present. The Outrun
 * thresholds of 9 and 18 seconds live in GetUrgency, and GetUrgencyText picks its wording from the
 * urgency that GetUrgency returns.
 */
using System.Globalization;

namespace EliteG19s.GPS;

internal static class RacePresentationRules
{
    /// <summary>
    /// Returns how long each feedback kind stays on screen. Unknown kinds get zero, which
    /// RaceTransientFeedback.IsExpired treats as never expiring.
    /// </summary>
    public static TimeSpan GetFeedbackDisplayDuration(RaceTransientFeedbackKind kind)
    {
        switch (kind)
        {
            case RaceTransientFeedbackKind.GoToStart:
                return TimeSpan.FromSeconds(2.4);
            case RaceTransientFeedbackKind.ReadyToStart:
                return TimeSpan.FromSeconds(3);
            case RaceTransientFeedbackKind.CountdownStarted:
                return TimeSpan.FromSeconds(4.5);
            case RaceTransientFeedbackKind.CountdownProgress:
                return TimeSpan.FromSeconds(1.15);
            case RaceTransientFeedbackKind.RaceStarted:
                return TimeSpan.FromSeconds(1.6);
            case RaceTransientFeedbackKind.Checkpoint:
                return TimeSpan.FromSeconds(2.2);
            case RaceTransientFeedbackKind.Finish:
            case RaceTransientFeedbackKind.Lost:
                return TimeSpan.FromSeconds(5.5);
            case RaceTransientFeedbackKind.Aborted:
                return TimeSpan.FromSeconds(4);
            default:
                return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Ranks feedback so that end-of-race results outrank checkpoint and countdown messages. Kinds
    /// not listed, including the start hints, fall to Low.
    /// </summary>
    public static RaceFeedbackPriority GetFeedbackPriority(RaceTransientFeedbackKind kind)
    {
        switch (kind)
        {
            case RaceTransientFeedbackKind.Finish:
            case RaceTransientFeedbackKind.Lost:
                return RaceFeedbackPriority.Critical;
            case RaceTransientFeedbackKind.CountdownStarted:
            case RaceTransientFeedbackKind.Checkpoint:
            case RaceTransientFeedbackKind.Aborted:
                return RaceFeedbackPriority.High;
            case RaceTransientFeedbackKind.CountdownProgress:
            case RaceTransientFeedbackKind.RaceStarted:
                return RaceFeedbackPriority.Medium;
            case RaceTransientFeedbackKind.GoToStart:
            case RaceTransientFeedbackKind.ReadyToStart:
            default:
                return RaceFeedbackPriority.Low;
        }
    }

    /// <summary>
    /// Only the Racing phase in Outrun mode depends on the timer; every other phase maps to a fixed
    /// urgency whatever the mode.
    /// </summary>
    public static RacePresentationUrgency GetUrgency(RaceMode mode, RacePresentationPhase phase, TimeSpan timer)
    {
        switch (phase)
        {
            case RacePresentationPhase.GoToStart:
                return RacePresentationUrgency.Hint;
            case RacePresentationPhase.ReadyToStart:
            case RacePresentationPhase.Countdown:
                return RacePresentationUrgency.Armed;
            case RacePresentationPhase.Finished:
                return RacePresentationUrgency.Success;
            case RacePresentationPhase.Lost:
            case RacePresentationPhase.Aborted:
                return RacePresentationUrgency.Failure;
            case RacePresentationPhase.Racing:
                if (mode == RaceMode.Outrun)
                {
                    // Rounds the remaining time up and clamps it at zero. For example, 18.5 s
                    // gives 19 and None, 9.2 s gives 10 and Warning, 8.9 s gives 9 and Critical,
                    // and a negative timer gives 0 and Critical.
                    int secondsLeft = Math.Max(0, (int)Math.Ceiling(timer.TotalSeconds));
                    if (secondsLeft <= 9)
                        return RacePresentationUrgency.Critical;
                    if (secondsLeft <= 18)
                        return RacePresentationUrgency.Warning;
                }
                return RacePresentationUrgency.None;
            default:
                return RacePresentationUrgency.None;
        }
    }

    /// <summary>
    /// Builds the short phase heading. The mode changes the wording only for Racing and Finished,
    /// and the countdown number appears only when it is supplied, so 3 gives Countdown 3.
    /// </summary>
    public static string GetPhaseText(RaceMode mode, RacePresentationPhase phase, int? countdownSecondsLeft, RaceTransientFeedback feedback)
    {
        switch (phase)
        {
            case RacePresentationPhase.GoToStart:
                return "Go To Start";
            case RacePresentationPhase.ReadyToStart:
                return "Hold Position";
            case RacePresentationPhase.Countdown:
                return countdownSecondsLeft.HasValue ? $"Countdown {countdownSecondsLeft.Value}" : "Countdown";
            case RacePresentationPhase.Racing:
                return mode == RaceMode.Outrun ? "Outrun" : "Racing";
            case RacePresentationPhase.Finished:
                return mode == RaceMode.Outrun ? "Clock Beaten" : "Finished";
            case RacePresentationPhase.Lost:
                return "Out Of Time";
            case RacePresentationPhase.Aborted:
                return "Aborted";
            default:
                return "Inactive";
        }
    }

    /// <summary>
    /// Non-blank status text on the feedback wins over every phase-based text, so a checkpoint or
    /// countdown message replaces the phase hint.
    /// </summary>
    public static string GetUrgencyText(RaceMode mode, RacePresentationPhase phase, RacePresentationUrgency urgency, TimeSpan timer, RaceTransientFeedback feedback)
    {
        if (feedback != null && !string.IsNullOrWhiteSpace(feedback.StatusText))
            return feedback.StatusText;

        switch (phase)
        {
            case RacePresentationPhase.GoToStart:
                return "Line up at the start gate";
            case RacePresentationPhase.ReadyToStart:
                return "Hold steady for the light";
            case RacePresentationPhase.Countdown:
                return "Launch on zero";
            case RacePresentationPhase.Racing:
                if (mode == RaceMode.Outrun)
                {
                    // Uses the same rounding as GetUrgency, so the seconds shown match the chosen
                    // level; with 8.9 s left the Critical text reads 9s left.
                    int secondsLeft = Math.Max(0, (int)Math.Ceiling(timer.TotalSeconds));
                    if (urgency == RacePresentationUrgency.Critical)
                        return string.Format(CultureInfo.InvariantCulture, "{0}s left — bank time now", secondsLeft);
                    if (urgency == RacePresentationUrgency.Warning)
                        return string.Format(CultureInfo.InvariantCulture, "{0}s left — stay aggressive", secondsLeft);
                    return string.Format(CultureInfo.InvariantCulture, "{0}s on the clock", secondsLeft);
                }
                return "Hit the next gate cleanly";
            case RacePresentationPhase.Finished:
                return mode == RaceMode.Outrun ? "You beat the clock" : "Race complete";
            case RacePresentationPhase.Lost:
                return "Outrun failed";
            case RacePresentationPhase.Aborted:
                return "Race aborted";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Gives the fallback status line. Unknown phases return the same prompt that
    /// RacePresentationModel.Inactive uses.
    /// </summary>
    public static string GetDefaultStatusText(RaceMode mode, RacePresentationPhase phase, RaceCheckpointProgress progress, TimeSpan timer)
    {
        switch (phase)
        {
            case RacePresentationPhase.GoToStart:
                return "Approach the gate and settle in";
            case RacePresentationPhase.ReadyToStart:
                return "Hold position to arm the countdown";
            case RacePresentationPhase.Countdown:
                return "Throttle up and commit";
            case RacePresentationPhase.Racing:
                if (mode == RaceMode.Outrun)
                    return GetUrgencyText(mode, phase, GetUrgency(mode, phase, timer), timer, RaceTransientFeedback.None);
                // Shows the checkpoint being chased, one past those completed, so 2 of 5 done
                // reads Checkpoint 3/5. Math.Max keeps the number at least 1, and a total of zero
                // falls back to the cue hint.
                return progress.Total > 0
                    ? string.Format(CultureInfo.InvariantCulture, "Checkpoint {0}/{1}", Math.Max(1, progress.Completed + 1), progress.Total)
                    : "Follow the cue to the next checkpoint";
            case RacePresentationPhase.Finished:
                return mode == RaceMode.Outrun ? "Clock beaten" : "Race complete";
            case RacePresentationPhase.Lost:
                return "Outrun failed";
            case RacePresentationPhase.Aborted:
                return "Race aborted";
            default:
                return "Start a race from GPS > Race";
        }
    }

    /// <summary>
    /// Outrun gets a slightly longer start-gate animation than other modes: 2.8 s against 2.4 s.
    /// </summary>
    public static double GetGoToStartAnimationSeconds(RaceMode mode)
    {
        return mode == RaceMode.Outrun ? 2.8 : 2.4;
    }

    /// <summary>
    /// Picks the checkpoint animation length by the first rule that matches: null args give 1.6 s,
    /// Outrun with 9 s or less left gives 2.4 s, the final checkpoint gives 2.1 s, and anything
    /// else gives 1.8 s. The time check uses raw seconds, so 9.5 s left does not count here, unlike
    /// the rounding in GetUrgency.
    /// </summary>
    public static double GetCheckpointAnimationSeconds(RaceCheckpointEventArgs e)
    {
        if (e == null)
            return 1.6;

        if (e.Mode == RaceMode.Outrun && e.TimeRemaining.HasValue && e.TimeRemaining.Value.TotalSeconds <= 9)
            return 2.4;

        // With 5 checkpoints in total, 4 or more completed selects the longer animation.
        if (e.TotalCheckpoints > 0 && e.CheckpointsCompleted >= e.TotalCheckpoints - 1)
            return 2.1;

        return 1.8;
    }

    /// <summary>
    /// Successful finishes and missing args get 5.5 s, which matches the Finish feedback duration;
    /// failed finishes get 4.5 s.
    /// </summary>
    public static double GetFinishAnimationSeconds(RaceFinishEventArgs e)
    {
        if (e == null || e.WasSuccessful)
            return 5.5;

        return 4.5;
    }
}
