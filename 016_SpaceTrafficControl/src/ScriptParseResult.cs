namespace SpaceTrafficControl;

/// <summary>Represents the result of parsing and validating a script collection.</summary>
public sealed class ScriptParseResult
{
    internal ScriptParseResult(
        IEnumerable<Script> scripts,
        IEnumerable<ScriptParserDiagnostic> diagnostics,
        ScriptValidationResult? semanticValidation = null)
    {
        // The inputs are copied into new lists, and null inputs become empty lists, so Scripts and
        // Diagnostics are never null.
        Scripts = new List<Script>(scripts ?? Array.Empty<Script>());
        Diagnostics = new List<ScriptParserDiagnostic>(diagnostics ?? Array.Empty<ScriptParserDiagnostic>());
        SemanticValidation = semanticValidation;
    }

    /// <summary>Gets the scripts parsed and assembled from the source files.</summary>
    public IReadOnlyList<Script> Scripts { get; }

    /// <summary>Gets the syntax diagnostics found while parsing.</summary>
    public IReadOnlyList<ScriptParserDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Gets the semantic validation results, or null when none were supplied.
    /// </summary>
    public ScriptValidationResult? SemanticValidation { get; }

    /// <summary>Gets whether parsing produced no syntax diagnostics.</summary>
    public bool IsValid => Diagnostics.Count == 0;
}
