namespace SpaceTrafficControl;

/// <summary>
/// Observable result of a simulated external selection loop.
/// </summary>
public sealed class ScriptSelectionReport
{
    /// <summary>
    /// Initializes an immutable simulation report.
    /// </summary>
    /// <param name="attempts">Attempts.</param>
    /// <param name="selections">Successful selections.</param>
    /// <param name="ordinarySelections">Ordinary selections.</param>
    /// <param name="abnormalSelections">Abnormal selections.</param>
    /// <param name="normalDiversityCount">Distinct ordinary scripts.</param>
    /// <param name="categoryCounts">Category counts.</param>
    /// <param name="securityBucket">Requested security bucket.</param>
    internal ScriptSelectionReport(
        int attempts,
        int selections,
        int ordinarySelections,
        int abnormalSelections,
        int normalDiversityCount,
        IReadOnlyDictionary<ScriptCategory, int> categoryCounts,
        ScriptSecurityBucket securityBucket)
    {
        // The values are stored as given; nothing checks that the counts agree with each other or
        // with Attempts.
        Attempts = attempts;
        Selections = selections;
        OrdinarySelections = ordinarySelections;
        AbnormalSelections = abnormalSelections;
        NormalDiversityCount = normalDiversityCount;
        // The dictionary is stored by reference, so its contents can still change if the caller
        // keeps and edits it.
        CategoryCounts = categoryCounts;
        SecurityBucket = securityBucket;
    }

    /// <summary>
    /// Number of attempts.
    /// </summary>
    public int Attempts { get; }

    /// <summary>
    /// Number of selected scripts.
    /// </summary>
    public int Selections { get; }

    /// <summary>
    /// Number of ordinary selections.
    /// </summary>
    public int OrdinarySelections { get; }

    /// <summary>
    /// Number of abnormal selections.
    /// </summary>
    public int AbnormalSelections { get; }

    /// <summary>
    /// Number of distinct ordinary scripts selected.
    /// </summary>
    public int NormalDiversityCount { get; }

    /// <summary>
    /// Category counts.
    /// </summary>
    public IReadOnlyDictionary<ScriptCategory, int> CategoryCounts { get; }

    /// <summary>
    /// Requested security bucket.
    /// </summary>
    public ScriptSecurityBucket SecurityBucket { get; }

    /// <summary>
    /// Abnormal share of selected scripts.
    /// </summary>
    public double AbnormalShare =>
        Selections == 0 ? 0.0 : AbnormalSelections / (double)Selections;
}
