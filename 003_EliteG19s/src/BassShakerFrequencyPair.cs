namespace EliteG19s;

/// <summary>
/// Represents a pair of frequencies for the left and right bass shakers.
/// </summary>
/// <param name="Left">The frequency for the left bass shaker.</param>
/// <param name="Right">The frequency for the right bass shaker.</param>
public readonly record struct BassShakerFrequencyPair(float Left, float Right)
{
    /// <summary>
    /// Gets or inits the frequency for the left bass shaker.
    /// </summary>
    public float Left { get; init; } = Left;

    /// <summary>
    /// Gets or inits the frequency for the right bass shaker.
    /// </summary>
    public float Right { get; init; } = Right;
};
