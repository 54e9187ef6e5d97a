/*
 * Turns a script's labels and enumerated graph paths into route metadata, reporting failure
 * through an error string instead of exceptions. TryCreate first infers the route family from
 * departure and destination labels, then the destination kind, then enumerates route intent paths
 * and builds one path metadata entry per graph path with renumbered choices. ArgumentException and
 * InvalidOperationException raised while enumerating or constructing are caught and returned as
 * the error message. CultureInfo is used so path indexes format the same under every culture.
 */
using System.Globalization;

namespace SpaceTrafficControl;

internal static class ScriptRouteMetadataParser
{
    /// <summary>
    /// Three outcomes: true with null metadata when the route labels don't give exactly one
    /// departure and one destination, true with metadata on success, false with an error otherwise;
    /// a false result always leaves metadata null.
    /// </summary>
    internal static bool TryCreate(Script script, out ScriptRouteMetadata? metadata, out string? error)
    {
        metadata = null;
        error = null;
        if (script is null)
        {
            error = "A script is required to compile route metadata.";
            return false;
        }

        FlightRouteFamily? family = InferRouteFamily(script);
        if (!family.HasValue)
        {
            // A missing or contradictory label pair is not a failure here; the caller gets true
            // with metadata still null.
            return true;
        }

        ScriptDestinationKind destinationKind = InferDestinationKind(script, out string? destinationError);
        if (destinationError is not null)
        {
            error = destinationError;
            return false;
        }

        IReadOnlyList<ScriptGraphPath> paths;
        bool pathExplosion;
        try
        {
            // Only ArgumentException and InvalidOperationException are turned into an error; any
            // other exception from enumeration reaches the caller.
            paths = ScriptRouteGraph.EnumerateRouteIntentPaths(script, out pathExplosion);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }

        if (pathExplosion)
        {
            error = "The script graph contains too many structural paths.";
            return false;
        }

        if (paths.Count == 0)
        {
            error = "A route script must contain at least one executable path.";
            return false;
        }

        try
        {
            List<ScriptRoutePathMetadata> routePaths = new(paths.Count);
            for (int index = 0; index < paths.Count; index++)
            {
                ScriptGraphPath path = paths[index];
                // One path gets the ID "path"; with several, IDs are zero-based, so three paths
                // give path-0, path-1 and path-2.
                string pathId = paths.Count == 1
                    ? "path"
                    : "path-" + index.ToString(CultureInfo.InvariantCulture);
                IReadOnlyList<ScriptChoiceDescriptor> choices = NormalizeChoices(path.Choices);
                routePaths.Add(new ScriptRoutePathMetadata(
                    pathId,
                    family.Value,
                    path.Steps,
                    choices,
                    path.StructuralPathKey,
                    destinationKind));
            }

            metadata = new ScriptRouteMetadata(family.Value, routePaths, null);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }
    }

    private static IReadOnlyList<ScriptChoiceDescriptor> NormalizeChoices(
        IReadOnlyList<ScriptChoiceDescriptor> graphChoices)
    {
        // A null or empty list gives an empty array rather than an error.
        if (graphChoices is null || graphChoices.Count == 0)
        {
            return Array.Empty<ScriptChoiceDescriptor>();
        }

        List<ScriptChoiceDescriptor> choices = new(graphChoices.Count);
        int visibleIndex = 0;
        foreach (ScriptChoiceDescriptor choice in graphChoices)
        {
            // Each choice is checked against all kept ones by ordinal, case-sensitive ID, so the
            // check is quadratic in the choice count; a duplicate throws, and TryCreate turns that
            // into its error string.
            if (choices.Any(existing => string.Equals(existing.ChoiceId, choice.ChoiceId, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "Duplicate route choice ID '" + choice.ChoiceId + "'.",
                    nameof(graphChoices));
            }

            // The visible index is reassigned densely from zero in list order, ignoring whatever
            // index the incoming descriptor carried; two choices become indexes 0 and 1.
            choices.Add(new ScriptChoiceDescriptor(
                choice.ChoiceId,
                visibleIndex++,
                choice.OptionIds,
                choice.IsRouteNeutral,
                choice.IsStructural));
        }

        return choices;
    }

    private static FlightRouteFamily? InferRouteFamily(Script script)
    {
        bool localDeparture = HasLabel(script, "#localdeparture");
        bool remoteDeparture = HasLabel(script, "#remotedeparture");
        bool localDestination = HasLabel(script, "#localdestination");
        bool remoteDestination = HasLabel(script, "#remotedestination");
        // Equal flags mean both or neither label of a pair is present; #localDeparture together
        // with #remoteDeparture gives null, as does no departure label at all.
        if (localDeparture == remoteDeparture || localDestination == remoteDestination)
        {
            return null;
        }

        // With exactly one label of each pair set, the local flags pick the family: local
        // departure plus remote destination gives LocalToRemote.
        return localDeparture
            ? localDestination
                ? FlightRouteFamily.LocalToLocal
                : FlightRouteFamily.LocalToRemote
            : localDestination
                ? FlightRouteFamily.RemoteToLocal
                : FlightRouteFamily.RemoteToRemote;
    }

    private static ScriptDestinationKind InferDestinationKind(Script script, out string? error)
    {
        bool space = HasLabel(script, "#spacedestination");
        bool planetary = HasLabel(script, "#planetdestination");
        if (space && planetary)
        {
            error = "A route script cannot declare both #spaceDestination and #planetDestination.";
            // TryCreate checks the error before the returned kind, so this Any is not used after
            // the conflict.
            return ScriptDestinationKind.Any;
        }

        error = null;
        // Both flags together were rejected above, so at most one is set here; neither label gives
        // Any.
        return planetary
            ? ScriptDestinationKind.Planetary
            : space
                ? ScriptDestinationKind.Space
                : ScriptDestinationKind.Any;
    }

    private static bool HasLabel(Script script, string label)
    {
        // Labels are trimmed and compared ignoring case, so " #SpaceDestination " matches; null
        // entries never match.
        return script.Labels.Any(candidate =>
            string.Equals(candidate?.Trim(), label, StringComparison.OrdinalIgnoreCase));
    }
}
