/*
 * Checks a script in one pass over the line graph from ScriptLineGraph.Create. Each line's
 * classified actions are tested against what its service may issue. For lines that hand off to
 * another service, the code checks that every successor is a pilot readback for the receiving
 * service and that nothing follows that readback. AddDiagnostic removes duplicates by a text key,
 * so a line reached from several handoffs is reported once. Handoff metadata is returned with the
 * diagnostics; once it reports IsEndpoint, later handoffs are still checked but no longer replace
 * it.
 */
namespace SpaceTrafficControl;

/// <summary>
/// Checks that each script line only issues instructions its service may give and that
/// service handoffs end with a pilot readback.
/// </summary>
public sealed class ScriptAuthorityValidator
{
    public ScriptAuthorityValidationResult Validate(Script script)
    {
        var diagnostics = new List<ScriptAuthorityDiagnostic>();
        // Holds the ordinal identity keys built by AddDiagnostic, so a diagnostic reached again
        // from another handoff is not added twice.
        var seenDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        // Starts as ScriptHandoffMetadata.None and is replaced at each handoff line met while
        // handoff.IsEndpoint is still false.
        var handoff = ScriptHandoffMetadata.None;
        var graph = ScriptLineGraph.Create(script);
        // The order of graph.Lines sets the order of the diagnostics and decides which handoff
        // line fills the returned metadata.
        foreach (var line in graph.Lines)
        {
            var lineIndex = graph.LineIndexes[line];
            foreach (var action in ScriptAuthorityCatalog.Classify(line))
            {
                // Each classified action is checked on its own, so one line can produce several
                // UnauthorizedInstruction diagnostics, one per action its service cannot issue.
                if (!ScriptAuthorityCatalog.CanIssue(line.Service, action))
                {
                    AddDiagnostic(diagnostics, seenDiagnostics, new ScriptAuthorityDiagnostic(
                        ScriptAuthorityDiagnosticCode.UnauthorizedInstruction,
                        lineIndex,
                        line,
                        action,
                        $"{line.Service} cannot issue {action}."));
                }
            }

            // Lines that are not handoffs skip every readback check and cannot change the handoff
            // metadata.
            if (!ScriptAuthorityCatalog.TryGetHandoffService(line, out var receivingService))
            {
                continue;
            }

            var successors = graph.Successors[line];
            // A handoff fails if its line can end the script, has no successors, or has any
            // successor that is not a matching readback; for example, successors [pilot readback,
            // tower line] fail on the tower line.
            if (graph.CanTerminate[line] ||
                successors.Count == 0 ||
                successors.Any(successor => !ScriptAuthorityCatalog.LooksLikePilotReadback(successor, receivingService)))
            {
                AddDiagnostic(diagnostics, seenDiagnostics, new ScriptAuthorityDiagnostic(
                    ScriptAuthorityDiagnosticCode.HandoffMissingPilotReadback,
                    lineIndex,
                    line,
                    ScriptAuthorityAction.ServiceTransfer,
                    "A service handoff must end with a pilot readback."));
                // Each non-pilot successor of a failed handoff is also reported at its own line
                // index.
                foreach (var successor in successors.Where(successor => successor.Service != ScriptService.Pilot))
                {
                    AddDiagnostic(diagnostics, seenDiagnostics, new ScriptAuthorityDiagnostic(
                        ScriptAuthorityDiagnosticCode.HandoffReceivingReply,
                        graph.LineIndexes[successor],
                        successor,
                        null,
                        message: "A receiving service reply is not represented by the first-version handoff endpoint."));
                }
            }

            // Runs even when the check above failed; every readback successor that has lines after
            // it produces one diagnostic, placed at its first following line.
            foreach (var readback in successors.Where(successor => ScriptAuthorityCatalog.LooksLikePilotReadback(successor, receivingService)))
            {
                var postReadbackLines = graph.Successors[readback];
                if (postReadbackLines.Count == 0)
                {
                    continue;
                }

                // The code is HandoffHasPostReadbackContinuation if any path after the readback
                // reaches a non-pilot line, and HandoffPostReadbackNotTerminal if only pilot lines
                // follow.
                var hasNonPilotInstruction = postReadbackLines.Any(postReadbackLine => CanReachNonPilot(graph, postReadbackLine));
                var postReadbackLine = postReadbackLines[0];
                AddDiagnostic(diagnostics, seenDiagnostics, new ScriptAuthorityDiagnostic(
                    hasNonPilotInstruction
                        ? ScriptAuthorityDiagnosticCode.HandoffHasPostReadbackContinuation
                        : ScriptAuthorityDiagnosticCode.HandoffPostReadbackNotTerminal,
                    graph.LineIndexes[postReadbackLine],
                    postReadbackLine,
                    null,
                    message: "The first-version handoff endpoint must end after the pilot readback."));
            }

            if (handoff.IsEndpoint)
            {
                continue;
            }

            // Only the first matching readback feeds the metadata; with none, the readback index
            // is null and both flags below are false.
            var readbackLine = successors.FirstOrDefault(successor => ScriptAuthorityCatalog.LooksLikePilotReadback(successor, receivingService));
            // True when some line after the readback can reach a non-pilot line through
            // CanReachNonPilot.
            var hasExactlyOneReadbackInstruction = (readbackLine == null ? Array.Empty<ScriptLine>() : graph.Successors[readbackLine])
                .Any(postReadbackLine => CanReachNonPilot(graph, postReadbackLine));
            var hasPostReadbackContinuation = (readbackLine == null ? Array.Empty<ScriptLine>() : graph.Successors[readbackLine]).Count > 0;
            handoff = new ScriptHandoffMetadata(
                true,
                receivingService,
                lineIndex,
                readbackLine == null ? null : graph.LineIndexes[readbackLine],
                hasExactlyOneReadbackInstruction,
                hasPostReadbackContinuation);
        }

        return new ScriptAuthorityValidationResult(diagnostics, handoff);
    }

    /// <summary>
    /// Depth-first search that returns true at the first non-pilot line reachable from line, the
    /// start line included, and false if every reachable line is a pilot line.
    /// </summary>
    private static bool CanReachNonPilot(ScriptLineGraph graph, ScriptLine line)
    {
        var pending = new Stack<ScriptLine>();
        var visited = new HashSet<ScriptLine>();
        pending.Push(line);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            // The visited set makes the search stop on cycles in the line graph.
            if (!visited.Add(current))
            {
                continue;
            }

            if (current.Service != ScriptService.Pilot)
            {
                return true;
            }

            foreach (var successor in graph.Successors[current])
            {
                pending.Push(successor);
            }
        }
        return false;
    }

    private static void AddDiagnostic(
        ICollection<ScriptAuthorityDiagnostic> diagnostics,
        ISet<string> seenDiagnostics,
        ScriptAuthorityDiagnostic diagnostic)
    {
        // Diagnostics with equal code, line index, action and message collapse into one even if
        // they carry different line objects; a null action formats as empty text.
        var identity = $"{diagnostic.Code}:{diagnostic.LineIndex}:{diagnostic.Action}:{diagnostic.Message}";
        if (seenDiagnostics.Add(identity))
        {
            diagnostics.Add(diagnostic);
        }
    }
}
