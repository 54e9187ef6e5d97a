/*
 * Works out a script's category. An explicit declaration is used only when there is exactly one
 * and it parses. Otherwise a legacy category is inferred from labels and actors, and it is left
 * out when the inference is ambiguous. The validator turns too many declarations, an unknown name,
 * a missing required declaration, ambiguity, and a clash between an explicit category and strong
 * evidence into diagnostics.
 */
namespace SpaceTrafficControl;

internal static class ScriptCategoryDirective
{
    private const string Prefix = "#category";

    /// <summary>
    /// Matches "#category" case-insensitively; a bare prefix gives an empty declaration, and the
    /// next character must be ':', '=' or whitespace, so "#categoryX" is rejected.
    /// </summary>
    public static bool TryParse(string line, out string? declaration)
    {
        declaration = null;
        if (string.IsNullOrWhiteSpace(line) ||
            !line.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (line.Length == Prefix.Length)
        {
            declaration = string.Empty;
            return true;
        }

        var separator = line[Prefix.Length];
        if (separator != ':' && separator != '=' && !char.IsWhiteSpace(separator))
        {
            return false;
        }

        // TrimStart drops any mix of the listed characters, so "#category = mission" and
        // "#category:=: mission" both give "mission".
        declaration = line.Substring(Prefix.Length)
            .TrimStart(':', '=', ' ', '\t')
            .Trim();
        return true;
    }
}

public static class ScriptCategoryResolver
{
    public static ScriptCategoryResolution Resolve(Script script)
    {
        var declarations = script?.CategoryDeclarations ?? Array.Empty<string>();
        ScriptCategory? explicitCategory = null;
        // Zero, several or unparseable declarations leave explicitCategory null, and the
        // resolution falls back to inference.
        if (declarations.Count == 1 && TryParse(declarations[0], out var parsed))
        {
            explicitCategory = parsed;
        }

        var inference = InferLegacyCategory(script);
        if (explicitCategory != null)
        {
            // An explicit category wins, but the inferred values are still recorded so the
            // validator can detect a conflict.
            return new ScriptCategoryResolution(
                explicitCategory,
                explicitCategory,
                inference.Category,
                isExplicit: true,
                inference.HasStrongInference,
                inference.IsAmbiguous,
                inference.Reason,
                declarations);
        }

        // Without an explicit category, an ambiguous inference leaves Category null while
        // InferredCategory keeps whatever was inferred.
        return new ScriptCategoryResolution(
            inference.IsAmbiguous ? null : inference.Category,
            explicitCategory: null,
            inference.Category,
            isExplicit: false,
            inference.HasStrongInference,
            inference.IsAmbiguous,
            inference.Reason,
            declarations);
    }

    /// <summary>
    /// The value is trimmed and lowercased before matching, and three spellings map to EasterEgg;
    /// on failure category is set to Normal but false is returned.
    /// </summary>
    public static bool TryParse(string value, out ScriptCategory category)
    {
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "normal":
                category = ScriptCategory.Normal;
                return true;
            case "security":
                category = ScriptCategory.Security;
                return true;
            case "emergency":
                category = ScriptCategory.Emergency;
                return true;
            case "mission":
                category = ScriptCategory.Mission;
                return true;
            case "flavor":
                category = ScriptCategory.Flavor;
                return true;
            case "easteregg":
            case "easter-egg":
            case "easter egg":
                category = ScriptCategory.EasterEgg;
                return true;
            default:
                category = ScriptCategory.Normal;
                return false;
        }
    }

    /// <summary>
    /// Checks in priority order: missing script, "#emptysystem" label, "#emergency" label, any
    /// Security actor, then a weak Normal default.
    /// </summary>
    private static (ScriptCategory? Category, bool HasStrongInference, bool IsAmbiguous, string Reason) InferLegacyCategory(Script script)
    {
        if (script == null)
        {
            return (null, false, true, "The script is missing.");
        }

        var lines = ScriptElementWalker.EnumerateLines(script).ToArray();
        if (HasLabel(script, "#emptysystem"))
        {
            // An empty-system script with no lines at all is also treated as ambiguous.
            if (lines.Length > 0 && lines.All(line => line.ActorType == ScriptActors.Pilot))
            {
                return (ScriptCategory.EasterEgg, true, false, "Pilot-only legacy empty-system script.");
            }
            return (null, false, true, "An empty-system script contains a non-pilot actor.");
        }

        if (HasLabel(script, "#emergency"))
        {
            return (ScriptCategory.Emergency, true, false, "Legacy emergency condition.");
        }

        if (lines.Any(line => line.ActorType == ScriptActors.Security))
        {
            return (ScriptCategory.Security, true, false, "A Security actor authored the script.");
        }

        // This fallback is not a strong inference, so an explicit category never conflicts with
        // it.
        return (ScriptCategory.Normal, false, false, "No strong legacy category signal was found.");
    }

    /// <summary>
    /// Label matching trims each candidate and ignores case; null candidates never match.
    /// </summary>
    private static bool HasLabel(Script script, string label) =>
        script.Labels.Any(candidate =>
            string.Equals(candidate?.Trim(), label, StringComparison.OrdinalIgnoreCase));
}

public sealed class ScriptCategoryValidator
{
    public ScriptCategoryValidationResult Validate(Script script)
    {
        return Validate(script, requireExplicitCategory: false);
    }

    public ScriptCategoryValidationResult Validate(Script script, bool requireExplicitCategory)
    {
        var metadata = ScriptCategoryResolver.Resolve(script);
        var diagnostics = new List<ScriptCategoryDiagnostic>();
        var declarations = script?.CategoryDeclarations ?? Array.Empty<string>();

        // At most one of these three declaration diagnostics is added; the ambiguity and conflict
        // checks below run independently of them.
        if (declarations.Count > 1)
        {
            diagnostics.Add(new ScriptCategoryDiagnostic(
                ScriptCategoryDiagnosticCode.MultipleCategories,
                "A script must declare exactly one category."));
        }
        else if (declarations.Count == 1 && !ScriptCategoryResolver.TryParse(declarations[0], out _))
        {
            diagnostics.Add(new ScriptCategoryDiagnostic(
                ScriptCategoryDiagnosticCode.UnknownCategory,
                $"Unknown script category '{declarations[0]}'."));
        }
        else if (declarations.Count == 0 && requireExplicitCategory)
        {
            diagnostics.Add(new ScriptCategoryDiagnostic(
                ScriptCategoryDiagnosticCode.MissingCategory,
                "The English validation path requires an explicit script category."));
        }

        // Ambiguity is reported even with a valid explicit category, for example an explicit
        // script labelled "#emptysystem" that contains a non-pilot actor.
        if (metadata.IsAmbiguous)
        {
            diagnostics.Add(new ScriptCategoryDiagnostic(
                ScriptCategoryDiagnosticCode.AmbiguousLegacyCategory,
                metadata.InferenceReason));
        }

        // Example: an explicit Normal declaration on a script with a Security actor adds
        // ConflictingCategory.
        if (metadata.IsExplicit &&
            metadata.HasStrongInference &&
            metadata.InferredCategory != null &&
            metadata.ExplicitCategory != metadata.InferredCategory)
        {
            diagnostics.Add(new ScriptCategoryDiagnostic(
                ScriptCategoryDiagnosticCode.ConflictingCategory,
                $"Explicit category {metadata.ExplicitCategory} conflicts with legacy evidence for {metadata.InferredCategory}."));
        }

        return new ScriptCategoryValidationResult(metadata, diagnostics);
    }
}
