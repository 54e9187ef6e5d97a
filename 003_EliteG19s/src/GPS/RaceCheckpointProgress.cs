/*
 * Carries completed, remaining and total checkpoint counts as one immutable value.
 */
namespace EliteG19s.GPS;

/// <summary>
/// Shared checkpoint progress counts.
/// </summary>
public readonly struct RaceCheckpointProgress
{
    /// <summary>
    /// Stores the counts unchecked; nothing makes completed plus remaining equal total.
    /// </summary>
    public RaceCheckpointProgress(int completed, int remaining, int total)
    {
        Completed = completed;
        Remaining = remaining;
        Total = total;
    }

    public int Completed { get; }

    public int Remaining { get; }

    public int Total { get; }
}
