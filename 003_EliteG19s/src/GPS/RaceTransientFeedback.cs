/*
 * Describes one short-lived race notice: what happened, when, how long to show it, its priority
 * and its text, plus optional numbers that only some kinds fill in. None is the empty sentinel.
 * IsExpired lets callers drop a notice once its display time has passed.
 */
namespace EliteG19s.GPS;

public sealed class RaceTransientFeedback
{
    /// <summary>
    /// Sentinel with a MinValue timestamp and zero duration, so IsExpired always reports false for
    /// it.
    /// </summary>
    public static readonly RaceTransientFeedback None = new(
        RaceTransientFeedbackKind.None,
        sequence: 0,
        timestampUtc: DateTime.MinValue,
        mode: RaceMode.Timed,
        urgency: RacePresentationUrgency.None,
        statusText: string.Empty,
        displayDuration: TimeSpan.Zero,
        priority: RaceFeedbackPriority.Low);

    public RaceTransientFeedback(
        RaceTransientFeedbackKind kind,
        int sequence,
        DateTime timestampUtc,
        RaceMode mode,
        RacePresentationUrgency urgency,
        string statusText,
        TimeSpan displayDuration,
        RaceFeedbackPriority priority,
        int? countdownSecondsLeft = null,
        int? pointsEarned = null,
        int? totalScore = null,
        double? averageAltitude = null,
        double? altitudeMultiplier = null,
        int? checkpointIndex = null,
        TimeSpan? totalTime = null,
        int? checkpointsCompleted = null,
        int? checkpointsRemaining = null,
        int? totalCheckpoints = null,
        TimeSpan? timeRemaining = null,
        bool? wasSuccessful = null)
    {
        Kind = kind;
        Sequence = sequence;
        TimestampUtc = timestampUtc;
        Mode = mode;
        Urgency = urgency;
        StatusText = statusText;
        // Negative durations are clamped to zero, which makes the notice never expire rather than
        // expire at once.
        DisplayDuration = displayDuration < TimeSpan.Zero ? TimeSpan.Zero : displayDuration;
        Priority = priority;
        // Optional details stay null unless they are supplied, so readers must check HasValue on
        // each one.
        CountdownSecondsLeft = countdownSecondsLeft;
        PointsEarned = pointsEarned;
        TotalScore = totalScore;
        AverageAltitude = averageAltitude;
        AltitudeMultiplier = altitudeMultiplier;
        CheckpointIndex = checkpointIndex;
        TotalTime = totalTime;
        CheckpointsCompleted = checkpointsCompleted;
        CheckpointsRemaining = checkpointsRemaining;
        TotalCheckpoints = totalCheckpoints;
        TimeRemaining = timeRemaining;
        WasSuccessful = wasSuccessful;
    }

    public RaceTransientFeedbackKind Kind { get; }
    public int Sequence { get; }
    public DateTime TimestampUtc { get; }
    public RaceMode Mode { get; }
    public RacePresentationUrgency Urgency { get; }
    public string StatusText { get; }
    public TimeSpan DisplayDuration { get; }
    public RaceFeedbackPriority Priority { get; }
    public int? CountdownSecondsLeft { get; }
    public int? PointsEarned { get; }
    public int? TotalScore { get; }
    public double? AverageAltitude { get; }
    public double? AltitudeMultiplier { get; }
    public int? CheckpointIndex { get; }
    public TimeSpan? TotalTime { get; }
    public int? CheckpointsCompleted { get; }
    public int? CheckpointsRemaining { get; }
    public int? TotalCheckpoints { get; }
    public TimeSpan? TimeRemaining { get; }
    public bool? WasSuccessful { get; }

    /// <summary>
    /// A notice expires only when it has a positive duration and a real timestamp, and only once
    /// the elapsed time strictly exceeds the duration. Stamped at T with 2.2 s, it is still live at
    /// T+2.2 s and expired at T+2.3 s.
    /// </summary>
    public bool IsExpired(DateTime nowUtc)
    {
        return DisplayDuration > TimeSpan.Zero
            && TimestampUtc != DateTime.MinValue
            && (nowUtc - TimestampUtc) > DisplayDuration;
    }
}
