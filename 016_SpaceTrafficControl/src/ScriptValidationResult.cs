/*
 * Defines the data types around script validation: each finding as an immutable
 * ScriptSemanticDiagnostic, the tunable checks and budget thresholds in ScriptValidationOptions,
 * and the aggregate ScriptValidationResult, which splits findings by severity and carries
 * inventory counts. A run's validity depends only on Error findings, so IntentionalBaseline
 * findings are reported without making it invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl;

public sealed class ScriptSemanticDiagnostic
{
    internal ScriptSemanticDiagnostic(
        ScriptSemanticDiagnosticCode code,
        ScriptSemanticDiagnosticSeverity severity,
        string message,
        Script script,
        int? pathIndex,
        int? lineIndex,
        ScriptLine? line)
    {
        Code = code;
        Severity = severity;
        Message = message;
        Script = script;
        PathIndex = pathIndex;
        LineIndex = lineIndex;
        Line = line;
    }

    public ScriptSemanticDiagnosticCode Code { get; }
    public ScriptSemanticDiagnosticSeverity Severity { get; }
    public string Message { get; }
    public Script Script { get; }
    public int? PathIndex { get; }
    public int? LineIndex { get; }
    public ScriptLine? Line { get; }

    public bool IsError => Severity == ScriptSemanticDiagnosticSeverity.Error;
    public bool IsIntentionalBaseline
        => Severity == ScriptSemanticDiagnosticSeverity.IntentionalBaseline;

    public override string ToString()
    {
        // LineIndex is relative to the script, so it is offset by the script's SourceLineNumber;
        // for example, SourceLineNumber 40 and LineIndex 3 give 43. With no LineIndex the
        // interpolated value is empty and the location text ends at the @ sign.
        var absoluteLine = LineIndex is int lineOffset
            ? Script.SourceLineNumber + lineOffset
            : (int?)null;
        return $"Script: {Script.SourceName}@{absoluteLine}\n{Severity}: {Code}: {Message}";
    }
}

public sealed class ScriptValidationOptions
{
    /// <summary>
    /// With the default tolerance, the accepted security share runs from about 20% to 25% of
    /// ordinary traffic.
    /// </summary>
    private const double DefaultOrdinarySecurityInventoryTarget = 0.225;

    public bool ValidateEnglish { get; init; }
    public bool StrictEnglish { get; init; }
    public bool EnforceInventoryBudgets { get; init; }
    /// <summary>
    /// Read only when English validation is enabled, since the category check runs only then.
    /// </summary>
    public bool RequireExplicitCategory { get; init; } = true;
    public bool RequireRouteFamilyContext { get; init; }
    /// <summary>
    /// Filters only findings that go through the inventory and security-budget paths; the
    /// emergency-call repetition finding is added as IntentionalBaseline regardless of this flag.
    /// </summary>
    public bool IncludeIntentionalBaselineFindings { get; init; } = true;
    /// <summary>
    /// Applies to every route family without an entry in MinimumNormalScriptsByRouteFamily; zero or
    /// less disables the count check.
    /// </summary>
    public int MinimumNormalScriptsPerRouteFamily { get; init; }
    /// <summary>
    /// Per-family overrides; null by default, which the validator treats as having no overrides.
    /// </summary>
    public IReadOnlyDictionary<FlightRouteFamily, int> MinimumNormalScriptsByRouteFamily { get; init; }
    public double OrdinarySecurityTarget { get; init; } = DefaultOrdinarySecurityInventoryTarget;
    public double OrdinarySecurityTolerance { get; init; } = 0.025;
    /// <summary>
    /// The security budget is skipped while Normal, Flavor and Security scripts together number
    /// fewer than this.
    /// </summary>
    public int MinimumOrdinaryTrafficForSecurityBudget { get; init; } = 4;

    /// <summary>
    /// Either flag turns on the category, path and emergency checks in the validator.
    /// </summary>
    internal bool IsEnglishValidationEnabled => ValidateEnglish || StrictEnglish;
}

public sealed class ScriptValidationResult
{
    internal ScriptValidationResult(
        IReadOnlyList<Script> scripts,
        IEnumerable<ScriptSemanticDiagnostic> diagnostics,
        IReadOnlyDictionary<FlightRouteFamily, int> normalScriptsByRouteFamily,
        IReadOnlyDictionary<ScriptCategory, int> categoryCounts,
        IReadOnlyDictionary<string, IReadOnlyList<Script>> duplicateCanonicalBodies,
        double ordinarySecurityShare)
    {
        // Null inputs become empty arrays so consumers can enumerate without null checks; the
        // dictionaries are stored as given.
        Scripts = scripts ?? Array.Empty<Script>();
        Diagnostics = diagnostics?.ToArray() ?? Array.Empty<ScriptSemanticDiagnostic>();
        // Errors and baseline findings are filtered once here and keep their order from
        // Diagnostics.
        Errors = Diagnostics.Where(static diagnostic => diagnostic.IsError).ToArray();
        IntentionalBaselineFindings = Diagnostics
            .Where(static diagnostic => diagnostic.IsIntentionalBaseline)
            .ToArray();
        NormalScriptsByRouteFamily = normalScriptsByRouteFamily;
        CategoryCounts = categoryCounts;
        DuplicateCanonicalBodies = duplicateCanonicalBodies;
        OrdinarySecurityShare = ordinarySecurityShare;
    }

    public IReadOnlyList<Script> Scripts { get; }
    public IReadOnlyList<ScriptSemanticDiagnostic> Diagnostics { get; }
    public IReadOnlyList<ScriptSemanticDiagnostic> Errors { get; }
    public IReadOnlyList<ScriptSemanticDiagnostic> IntentionalBaselineFindings { get; }
    public IReadOnlyDictionary<FlightRouteFamily, int> NormalScriptsByRouteFamily { get; }
    public IReadOnlyDictionary<ScriptCategory, int> CategoryCounts { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<Script>> DuplicateCanonicalBodies { get; }
    public double OrdinarySecurityShare { get; }
    /// <summary>
    /// Baseline findings do not affect validity.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
