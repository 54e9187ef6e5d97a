namespace SpaceTrafficControl;

/// <summary>Stores parser state for the random block currently being assembled.</summary>
internal sealed class RandomBlockState(int lineNumber, double initialProbability)
{
    /// <summary>
    /// Line where the random block began, for diagnostics.
    /// </summary>
    public int LineNumber { get; } = lineNumber;
    public bool HasContent { get; set; }
    public bool HasElse { get; set; }
    /// <summary>
    /// Stored as a whole percentage: 0.25 becomes 25, and 0.125 becomes 12 because Math.Round
    /// rounds to even.
    /// </summary>
    public int TotalProbability { get; set; } = (int)Math.Round(initialProbability * 100);
}
