/*
 * Immutable record of one enumerated script graph path; the constructor keeps the given lists and
 * key as passed, without copying or checking them.
 */
namespace SpaceTrafficControl;

/// <summary>A complete script graph path with its steps, choices and executable elements.</summary>
internal sealed class ScriptGraphPath
{
    public ScriptGraphPath(
        IReadOnlyList<ScriptStepDescriptor> steps,
        IReadOnlyList<ScriptChoiceDescriptor> choices,
        IReadOnlyList<ResolvedScriptChoiceDescriptor> selectedChoices,
        IReadOnlyList<ScriptElement> executableElements,
        string structuralPathKey)
    {
        Steps = steps;
        Choices = choices;
        SelectedChoices = selectedChoices;
        ExecutableElements = executableElements;
        StructuralPathKey = structuralPathKey;
    }

    public IReadOnlyList<ScriptStepDescriptor> Steps { get; }
    public IReadOnlyList<ScriptChoiceDescriptor> Choices { get; }
    public IReadOnlyList<ResolvedScriptChoiceDescriptor> SelectedChoices { get; }
    /// <summary>
    /// Unlike the other members this is internal; the metadata parser and path factory here read
    /// only the steps, choices and structural key.
    /// </summary>
    internal IReadOnlyList<ScriptElement> ExecutableElements { get; }
    public string StructuralPathKey { get; }
}
