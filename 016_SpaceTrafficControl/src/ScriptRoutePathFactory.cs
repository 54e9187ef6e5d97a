/*
 * Combines route intent metadata with a selected graph path: path ID, route family and destination
 * kind come from the intent path, while steps and the structural key come from the graph path.
 * Choices are renumbered densely from zero in their combined order, and a graph choice whose ID is
 * already present is skipped.
 */
namespace SpaceTrafficControl;

/// <summary>
/// Builds a concrete conversation path from route intent metadata and a selected graph path.
/// Non-structural route intent choices come first, followed by the selected path's new choices.
/// </summary>
internal static class ScriptRoutePathFactory
{
    internal static ScriptRoutePathMetadata CreateSelectedConversationPath(
        ScriptRoutePathMetadata routeIntentPath,
        ScriptGraphPath selectedGraphPath)
    {
        if(routeIntentPath is null)
            throw new ArgumentNullException(nameof(routeIntentPath));
        if(selectedGraphPath is null)
            throw new ArgumentNullException(nameof(selectedGraphPath));

        List<ScriptChoiceDescriptor> visibleChoices = [];
        // Structural intent choices are dropped here; one only comes back if the selected graph
        // path lists a choice with the same ID.
        foreach(ScriptChoiceDescriptor choice in routeIntentPath.Choices.Where(choice => !choice.IsStructural))
            visibleChoices.Add(new ScriptChoiceDescriptor(
                choice.ChoiceId,
                visibleChoices.Count,
                choice.OptionIds,
                choice.IsRouteNeutral,
                choice.IsStructural));

        // The index is the running list count, so two intent choices take 0 and 1 and the first
        // new graph choice takes 2; an ID already present, compared ordinally, keeps the intent
        // copy and its index.
        foreach(ScriptChoiceDescriptor choice in selectedGraphPath.Choices)
            if(!visibleChoices.Any(existing => string.Equals(existing.ChoiceId, choice.ChoiceId, StringComparison.Ordinal)))
                visibleChoices.Add(new ScriptChoiceDescriptor(
                    choice.ChoiceId,
                    visibleChoices.Count,
                    choice.OptionIds,
                    choice.IsRouteNeutral,
                    choice.IsStructural));

        return new ScriptRoutePathMetadata(
            routeIntentPath.PathId,
            routeIntentPath.RouteFamily,
            selectedGraphPath.Steps,
            visibleChoices,
            selectedGraphPath.StructuralPathKey,
            routeIntentPath.DestinationKind);
    }
}
