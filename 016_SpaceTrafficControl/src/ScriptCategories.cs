/*
 * Immutable result types for category work. A resolution records the chosen category beside the
 * explicit and inferred ones, the inference flags, the reason text and the raw declarations. A
 * validation result wraps a resolution with a diagnostics list and is valid only when that list is
 * empty.
 */
namespace SpaceTrafficControl;

public sealed class ScriptCategoryResolution
{
    internal ScriptCategoryResolution(
        ScriptCategory? category,
        ScriptCategory? explicitCategory,
        ScriptCategory? inferredCategory,
        bool isExplicit,
        bool hasStrongInference,
        bool isAmbiguous,
        string inferenceReason,
        IReadOnlyList<string> declarations)
    {
        Category = category;
        ExplicitCategory = explicitCategory;
        InferredCategory = inferredCategory;
        IsExplicit = isExplicit;
        HasStrongInference = hasStrongInference;
        IsAmbiguous = isAmbiguous;
        InferenceReason = inferenceReason;
        Declarations = declarations;
    }

    public ScriptCategory? Category { get; }
    public ScriptCategory? ExplicitCategory { get; }
    public ScriptCategory? InferredCategory { get; }
    public bool IsExplicit { get; }
    public bool HasStrongInference { get; }
    public bool IsAmbiguous { get; }
    public string InferenceReason { get; }
    public IReadOnlyList<string> Declarations { get; }
}

public sealed class ScriptCategoryDiagnostic
{
    internal ScriptCategoryDiagnostic(ScriptCategoryDiagnosticCode code, string message)
    {
        Code = code;
        Message = message;
    }

    public ScriptCategoryDiagnosticCode Code { get; }
    public string Message { get; }
}

public sealed class ScriptCategoryValidationResult
{
    internal ScriptCategoryValidationResult(
        ScriptCategoryResolution metadata,
        IEnumerable<ScriptCategoryDiagnostic> diagnostics)
    {
        Metadata = metadata;
        // A null diagnostics sequence becomes an empty array; otherwise the sequence is copied
        // into a new array.
        Diagnostics = diagnostics?.ToArray() ?? Array.Empty<ScriptCategoryDiagnostic>();
    }

    public ScriptCategoryResolution Metadata { get; }
    public ScriptCategory? Category => Metadata.Category;
    public IReadOnlyList<ScriptCategoryDiagnostic> Diagnostics { get; }
    /// <summary>
    /// A script counts as valid only when no category diagnostic was recorded.
    /// </summary>
    public bool IsValid => Diagnostics.Count == 0;
}
