/*
 * Declares the race enums: feedback priority, layout, level, mode, presentation phase and urgency,
 * overall state, transient feedback kinds and vehicle type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.GPS
{
    public enum RaceFeedbackPriority
    {
        /// <summary>
        /// Explicit values from 0 to 3 let priorities be compared numerically, with Critical
        /// highest.
        /// </summary>
        Low = 0,
        Medium = 1,
        High = 2,
        Critical = 3
    }

    public enum RaceLayout
    {
        Circular,
        PointToPoint
    }

    public enum RaceLevel
    {
        Harmless,
        Novice,
        Expert,
        Dangerous,
        Elite
    }

    public enum RaceMode
    {
        Timed,
        Outrun
    }

    public enum RacePresentationPhase
    {
        Inactive,
        GoToStart,
        ReadyToStart,
        Countdown,
        Racing,
        Finished,
        Lost,
        Aborted
    }

    public enum RacePresentationUrgency
    {
        None,
        Hint,
        Armed,
        Warning,
        Critical,
        Success,
        Failure
    }

    public enum RaceState
    {
        NotRacing,
        GoToStart,
        Starting,
        Racing,
        Finished,
        Aborted,
        /// <summary>
        /// Inactive, NotStarted and Idle all equal NotRacing, so they compare equal and turning the
        /// value into text may give any of these names.
        /// </summary>
        Inactive = NotRacing,
        NotStarted = NotRacing,
        Idle = NotRacing
    }

    public enum RaceTransientFeedbackKind
    {
        None,
        GoToStart,
        ReadyToStart,
        CountdownStarted,
        CountdownProgress,
        RaceStarted,
        Checkpoint,
        Finish,
        Lost,
        Aborted
    }

    /// <summary>
    /// SRV comes first, so it is the default value.
    /// </summary>
    public enum VehicleType { SRV, SLF }
}
