namespace SpaceTrafficControl;

/// <summary>
/// External policy for selecting ordinary traffic and abnormal missions.
/// </summary>
public sealed class ScriptSelectionPolicy
{
    /// <summary>
    /// Selection probability for one enabled mission candidate.
    /// </summary>
    public double MissionSelectionProbability { get; init; } = 0.10;

    /// <summary>
    /// Optional requested security bucket for flight plan generation.
    /// </summary>
    public ScriptSecurityBucket SecurityBucket { get; init; }

    /// <summary>
    /// Whether easter-egg scripts can participate in selection.
    /// </summary>
    public bool IncludeEasterEggs { get; init; }
}
