/*
 * Two result types for checks of scripts against flight plans: a diagnostic describing a rejected
 * script-plan contract, with its source location and an optional route resolution, and a creation
 * result that bundles a scenario selection, a plan and a bound scenario. The creation result
 * compiles its timeline once, in its constructor, from the selection's scenario, executable
 * elements and seed. All properties are get-only and set at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl;

public sealed class ScriptPlanContractDiagnostic
{
    internal ScriptPlanContractDiagnostic(
        ScriptPlanContractDiagnosticCode code,
        Script? script,
        string message,
        FlightPlanRouteResolution? routeResolution = null)
    {
        Code = code;
        // A null script leaves the id and name null and the line at 0, which SourceLocation
        // reports as an unknown script.
        ScriptId = script?.ScriptId;
        SourceName = script?.SourceName;
        SourceLineNumber = script?.SourceLineNumber ?? 0;
        // A blank message is replaced by a fixed default, and any other message is trimmed.
        Message = string.IsNullOrWhiteSpace(message)
            ? "The script-plan contract was rejected."
            : message.Trim();
        RouteResolution = routeResolution;
    }

    public ScriptPlanContractDiagnosticCode Code { get; }
    public string? ScriptId { get; }
    public string? SourceName { get; }
    public int SourceLineNumber { get; }
    public string Message { get; }
    public FlightPlanRouteResolution? RouteResolution { get; }

    public string SourceLocation
        => !string.IsNullOrWhiteSpace(SourceName) && SourceLineNumber > 0
            ? SourceName + ":" + SourceLineNumber.ToString(CultureInfo.InvariantCulture)
            : "<unknown script>";

    public override string ToString()
    {
        var builder = Code + ": " + SourceLocation + ": " + Message;
        // The route text is appended only when a resolution was given.
        return RouteResolution is null
            ? builder
            : builder + " route={" + RouteResolution.FormatForLog() + "}";
    }
}

public sealed class FlightPlanCreationResult
{
    internal FlightPlanCreationResult(
        ScriptScenarioSelectionResult selection,
        FlightPlan plan,
        BoundFlightScenario boundScenario,
        IEnumerable<ScriptPlanContractDiagnostic> contractDiagnostics)
    {
        // These checks run before Compile because Compile reads Plan, Selection and BoundScenario.
        Selection = selection ?? throw new ArgumentNullException(nameof(selection));
        Plan = plan ?? throw new ArgumentNullException(nameof(plan));
        BoundScenario = boundScenario ?? throw new ArgumentNullException(nameof(boundScenario));
        Timeline = ScriptTimelineCompiler.Compile(
            new PlanScenarioIdentity(Plan.PlanId, Selection.Scenario.ScenarioSignature),
            Selection.Scenario,
            Selection.ExecutableElements,
            Plan,
            Selection.DeterministicSeed,
            null,
            BoundScenario);
        // A null sequence becomes an empty list, and ToArray copies the items so later changes to
        // the caller's sequence do not show here.
        ContractDiagnostics = new ReadOnlyCollection<ScriptPlanContractDiagnostic>(
            (contractDiagnostics ?? Enumerable.Empty<ScriptPlanContractDiagnostic>()).ToArray());
    }

    public ScriptScenarioSelectionResult Selection { get; }
    public Script Script => Selection.Script;
    public ScriptCategory Category => Selection.Category;
    public ResolvedScriptScenario Scenario => Selection.Scenario;
    public int DeterministicSeed => Selection.DeterministicSeed;
    /// <summary>
    /// This list comes from the compiled timeline rather than straight from Selection.
    /// </summary>
    internal IReadOnlyList<ScriptElement> ExecutableElements => Timeline.ExecutableElements;
    public FlightPlan Plan { get; }
    public BoundFlightScenario BoundScenario { get; }
    public ScriptTimeline Timeline { get; }
    public IReadOnlyList<ScriptPlanContractDiagnostic> ContractDiagnostics { get; }
}
