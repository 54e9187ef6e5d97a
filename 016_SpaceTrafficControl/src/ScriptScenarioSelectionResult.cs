using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// Binds a selected script path to the runtime variation supplied by the caller.
/// </summary>
public sealed class ScriptScenarioSelectionResult
{
    internal ScriptScenarioSelectionResult(
        ScriptSelectionResult selection,
        ResolvedScriptScenario scenario,
        int deterministicSeed,
        IReadOnlyList<ScriptElement> executableElements = null)
    {
        Selection = selection ?? throw new ArgumentNullException(nameof(selection));
        Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        DeterministicSeed = deterministicSeed;
        // A copy is taken so later changes to the caller's list do not reach this result. A null
        // list becomes empty.
        ExecutableElements = new ReadOnlyCollection<ScriptElement>((executableElements ?? Array.Empty<ScriptElement>()).ToArray());
    }

    /// <summary>The probability metadata for the selected path.</summary>
    public ScriptSelectionResult Selection { get; }

    /// <summary>The selected route representation.</summary>
    public Script Script => Selection.Script;

    /// <summary>The selected script category.</summary>
    public ScriptCategory Category => Selection.Category;

    /// <summary>The selected variation after definitions are resolved.</summary>
    public ResolvedScriptScenario Scenario { get; }

    /// <summary>The deterministic variation used to resolve strategy decisions.</summary>
    public int DeterministicSeed { get; }

    internal IReadOnlyList<ScriptElement> ExecutableElements { get; }
}
