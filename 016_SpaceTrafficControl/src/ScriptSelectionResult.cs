namespace SpaceTrafficControl;

/// <summary>
/// A script selected from the enabled pool by an external policy.
/// </summary>
public sealed class ScriptSelectionResult
{
    /// <summary>
    /// Initializes the selected script and its metadata.
    /// </summary>
    /// <param name="script">Selected script.</param>
    /// <param name="category">Selected category.</param>
    /// <param name="securityBucket">Requested security bucket.</param>
    internal ScriptSelectionResult(
        Script script,
        ScriptCategory category,
        ScriptSecurityBucket securityBucket = ScriptSecurityBucket.Other)
    {
        // The script and category are stored as given, without checks.
        Script = script;
        Category = category;
        // Any value outside the four named buckets, such as an out-of-range cast, is stored as
        // Other.
        SecurityBucket = securityBucket is ScriptSecurityBucket.Other or ScriptSecurityBucket.Low
            or ScriptSecurityBucket.Mid or ScriptSecurityBucket.High
            ? securityBucket
            : ScriptSecurityBucket.Other;
    }

    /// <summary>
    /// Selected script.
    /// </summary>
    public Script Script { get; }

    /// <summary>
    /// Selected category.
    /// </summary>
    public ScriptCategory Category { get; }

    /// <summary>
    /// Requested security bucket.
    /// </summary>
    public ScriptSecurityBucket SecurityBucket { get; }

    /// <summary>
    /// Whether the selected script is ordinary traffic.
    /// </summary>
    public bool IsOrdinaryTraffic =>
        Category is ScriptCategory.Ordinary or ScriptCategory.Flavor;

    /// <summary>
    /// Whether the selected script is abnormal mission traffic.
    /// </summary>
    public bool IsAbnormalTraffic =>
        Category is ScriptCategory.Authored or ScriptCategory.Conditional;
}
