/*
 * Holds one immutable snapshot of everything a race display needs: phase, texts, urgency, timer,
 * score, checkpoint progress, heading cue, countdown and the latest transient feedback. Inactive
 * supplies the values shown when no race is running. The constructor only copies its arguments,
 * except that it defaults missing feedback.
 */
namespace EliteG19s.GPS;

public sealed class RacePresentationModel
{
    /// <summary>
    /// Shared no-race snapshot: the timer and score are hidden with null texts, and the status line
    /// tells the user where to start a race.
    /// </summary>
    public static readonly RacePresentationModel Inactive = new(
        hasActiveRace: false,
        state: null,
        mode: null,
        phase: RacePresentationPhase.Inactive,
        phaseText: "Inactive",
        statusText: "Start a race from GPS > Race",
        urgency: RacePresentationUrgency.None,
        urgencyText: string.Empty,
        timerVisible: false,
        timer: TimeSpan.Zero,
        timerText: null,
        isTimerCritical: false,
        scoreVisible: false,
        score: 0,
        scoreText: null,
        progress: default,
        headingCue: RaceHeadingCue.None,
        countdownSecondsLeft: null,
        latestFeedback: RaceTransientFeedback.None);

    /// <summary>
    /// Text arguments are stored as passed, so TimerText and ScoreText may be null, as they are in
    /// Inactive. Check the visibility flags before drawing them.
    /// </summary>
    public RacePresentationModel(
        bool hasActiveRace,
        RaceState? state,
        RaceMode? mode,
        RacePresentationPhase phase,
        string phaseText,
        string statusText,
        RacePresentationUrgency urgency,
        string urgencyText,
        bool timerVisible,
        TimeSpan timer,
        string timerText,
        bool isTimerCritical,
        bool scoreVisible,
        int score,
        string scoreText,
        RaceCheckpointProgress progress,
        RaceHeadingCue headingCue,
        int? countdownSecondsLeft,
        RaceTransientFeedback latestFeedback)
    {
        HasActiveRace = hasActiveRace;
        State = state;
        Mode = mode;
        Phase = phase;
        PhaseText = phaseText;
        StatusText = statusText;
        Urgency = urgency;
        UrgencyText = urgencyText;
        TimerVisible = timerVisible;
        Timer = timer;
        TimerText = timerText;
        IsTimerCritical = isTimerCritical;
        ScoreVisible = scoreVisible;
        Score = score;
        ScoreText = scoreText;
        Progress = progress;
        HeadingCue = headingCue;
        CountdownSecondsLeft = countdownSecondsLeft;
        // Null feedback becomes the None sentinel, so LatestFeedback is never null and callers can
        // read its fields without a check.
        LatestFeedback = latestFeedback ?? RaceTransientFeedback.None;
    }

    public bool HasActiveRace { get; }
    public RaceState? State { get; }
    public RaceMode? Mode { get; }
    public RacePresentationPhase Phase { get; }
    public string PhaseText { get; }
    public string StatusText { get; }
    public RacePresentationUrgency Urgency { get; }
    public string UrgencyText { get; }
    public bool TimerVisible { get; }
    public TimeSpan Timer { get; }
    public string TimerText { get; }
    public bool IsTimerCritical { get; }
    public bool ScoreVisible { get; }
    public int Score { get; }
    public string ScoreText { get; }
    public RaceCheckpointProgress Progress { get; }
    public RaceHeadingCue HeadingCue { get; }
    public int? CountdownSecondsLeft { get; }
    public RaceTransientFeedback LatestFeedback { get; }
}
