/*
 * Runs semantic checks over a batch of scripts and gathers the findings into a
 * ScriptValidationResult. For each script the authority check always runs; with English validation
 * on, the category, path and EasterEgg checks follow, and otherwise only the EasterEgg check does.
 * The path checks build a ScriptLineGraph, first propagating which services the pilot has already
 * addressed and which route choice is definitely in force, then checking readbacks, holds, route
 * roles, transfers and emergency calls line by line. Batch-level checks then look for duplicate
 * bodies, route-family quotas and the security share. Every finding passes through AddDiagnostic,
 * whose shared key set drops repeats across all these steps.
 */
namespace SpaceTrafficControl;

public sealed class ScriptValidator
{
    /// <summary>
    /// Wraps the single script in a one-element batch, so batch checks such as route-family quotas
    /// and the security budget still run on it.
    /// </summary>
    public ScriptValidationResult Validate(Script script, ScriptValidationOptions? options = null)
    {
        return Validate([script], options);
    }

    public ScriptValidationResult Validate(IEnumerable<Script> scripts, ScriptValidationOptions? options = null)
    {
        options ??= new ScriptValidationOptions();
        // Null entries are dropped before indexing, so scriptIndex values refer to positions in
        // this filtered array, not in the caller's sequence.
        var scriptList = (scripts ?? Enumerable.Empty<Script>()).Where(script => script is not null).ToArray();
        var diagnostics = new List<ScriptSemanticDiagnostic>();
        // Dedupe keys built by AddDiagnostic, shared by every check in this run.
        var seenDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        // Maps each script back to its index for batch-level findings; ToDictionary throws if two
        // entries are equal keys, such as the same instance passed twice.
        var scriptIndexes = scriptList
            .Select(static (script, index) => (script, index))
            .ToDictionary(static item => item.script, static item => item.index);

        for (var scriptIndex = 0; scriptIndex < scriptList.Length; scriptIndex++)
        {
            var script = scriptList[scriptIndex];
            ValidateAuthority(script, options, scriptIndex, diagnostics, seenDiagnostics);
            // The category and path checks need English validation, while the EasterEgg
            // controller-free check runs in either branch.
            if (options.IsEnglishValidationEnabled)
            {
                ValidateCategory(script, options, scriptIndex, diagnostics, seenDiagnostics);
                ValidateEnglishPaths(script, scriptIndex, diagnostics, seenDiagnostics);
                if (script.Category == ScriptCategory.EasterEgg)
                {
                    ValidateControllerFreeEasterEgg(script, scriptIndex, diagnostics, seenDiagnostics);
                }
            }
            else if (script.Category == ScriptCategory.EasterEgg)
            {
                ValidateControllerFreeEasterEgg(script, scriptIndex, diagnostics, seenDiagnostics);
            }
        }

        // Scripts with the same CanonicalSignature under ordinal comparison are grouped; only
        // groups of two or more are kept, keyed by that signature.
        var duplicateCanonicalBodies = scriptList
            .GroupBy(static script => script.CanonicalSignature, StringComparer.Ordinal)
            .Where(static group => group.Count() > 1)
            .ToDictionary(static group => group.Key, static group => (IReadOnlyList<Script>)group.ToArray(), StringComparer.Ordinal);
        AddDuplicateDiagnostics(duplicateCanonicalBodies, options, diagnostics, seenDiagnostics, scriptIndexes);

        // Counts and the share are computed from every script, whichever per-script checks ran.
        var normalScriptsByRouteFamily = CountNormalScriptsByRouteFamily(scriptList);
        var categoryCounts = CountCategories(scriptList);
        ValidateRouteFamilyInventory(scriptList, normalScriptsByRouteFamily, options, diagnostics, seenDiagnostics, scriptIndexes);
        var ordinarySecurityShare = CalculateOrdinarySecurityShare(categoryCounts);
        ValidateSecurityBudget(categoryCounts, ordinarySecurityShare, options, diagnostics, seenDiagnostics);

        return new ScriptValidationResult(
            scriptList,
            diagnostics,
            normalScriptsByRouteFamily,
            categoryCounts,
            duplicateCanonicalBodies,
            ordinarySecurityShare);
    }

    private static void ValidateAuthority(
        Script script,
        ScriptValidationOptions options,
        int scriptIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        // Every authority finding becomes an Error; any code other than UnauthorizedInstruction is
        // reported as IncompleteHandoff.
        var result = new ScriptAuthorityValidator().Validate(script);
        foreach (var diagnostic in result.Diagnostics)
        {
            var code = diagnostic.Code == ScriptAuthorityDiagnosticCode.UnauthorizedInstruction
                ? ScriptSemanticDiagnosticCode.UnauthorizedInstruction
                : ScriptSemanticDiagnosticCode.IncompleteHandoff;
            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                code,
                ScriptSemanticDiagnosticSeverity.Error,
                diagnostic.Message,
                script,
                scriptIndex,
                lineIndex: diagnostic.LineIndex);
        }
    }

    private static void ValidateCategory(
        Script script,
        ScriptValidationOptions options,
        int scriptIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        var result = new ScriptCategoryValidator().Validate(script, options.RequireExplicitCategory);
        foreach (var diagnostic in result.Diagnostics)
        {
            // Category codes with no semantic counterpart map to null and are skipped below, so
            // they produce no finding.
            var code = diagnostic.Code switch
            {
                ScriptCategoryDiagnosticCode.MissingCategory => (ScriptSemanticDiagnosticCode?)ScriptSemanticDiagnosticCode.MissingCategory,
                ScriptCategoryDiagnosticCode.UnknownCategory => ScriptSemanticDiagnosticCode.UnknownCategory,
                ScriptCategoryDiagnosticCode.MultipleCategories => ScriptSemanticDiagnosticCode.MultipleCategories,
                ScriptCategoryDiagnosticCode.AmbiguousLegacyCategory => ScriptSemanticDiagnosticCode.AmbiguousCategory,
                ScriptCategoryDiagnosticCode.ConflictingCategory => ScriptSemanticDiagnosticCode.ConflictingCategory,
                _ => null
            };

            if (code is null)
            {
                continue;
            }

            // Category findings carry no line index, so repeats with the same message for the same
            // script collapse in AddDiagnostic.
            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                code.Value,
                ScriptSemanticDiagnosticSeverity.Error,
                diagnostic.Message,
                script,
                scriptIndex);
        }
    }

    /// <summary>
    /// Checks the script over its context graph in two passes: a state-tracking walk for
    /// first-contact callsigns, then per-line instruction and emergency checks. Findings from this
    /// method always use pathIndex 0.
    /// </summary>
    private static void ValidateEnglishPaths(
        Script script,
        int scriptIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        var graph = ScriptLineGraph.Create(script);
        // Computed before either pass so the per-line checks can treat a definite route choice as
        // naming the route role.
        var routeContexts = ComputeDefiniteRouteContexts(graph);
        // Work list of (line, state) pairs, where bit 1 means the pilot has already addressed
        // TrafficControl on the way here and bit 2 means SystemSecurity; with four possible states
        // each line is visited at most four times, so cycles terminate.
        var pending = new Queue<(ScriptLine Line, int State)>();
        var seen = new HashSet<(ScriptLine Line, int State)>();
        // Every entry line starts with no service addressed.
        foreach (var line in graph.ContextEntryFlows.Select(static flow => flow.Line).Distinct())
        {
            pending.Enqueue((line, 0));
        }

        while (pending.Count > 0)
        {
            var (line, state) = pending.Dequeue();
            if (!seen.Add((line, state)))
            {
                continue;
            }

            // A fresh set is built for each visit, so additions made by ValidateFirstContact never
            // leak into another path.
            var identified = new HashSet<ScriptLinePlaceholders>();
            if ((state & 1) != 0) identified.Add(ScriptLinePlaceholders.TrafficControl);
            if ((state & 2) != 0) identified.Add(ScriptLinePlaceholders.SystemSecurity);
            if (line.Service == ScriptService.Pilot)
            {
                // Example: a pilot line naming TrafficControl without CallSign is flagged when
                // reached in state 0 or 2, but not in state 1 or 3.
                ValidateFirstContact(
                    line,
                    GetPlaceholders(line),
                    identified,
                    script,
                    scriptIndex,
                    pathIndex: 0,
                    lineIndex: graph.LineIndexes[line],
                    diagnostics,
                    seenDiagnostics);
            }

            var placeholders = GetPlaceholders(line);
            var nextState = state;
            // Only pilot lines advance the state; a controller line naming a service does not
            // count as the pilot's first contact.
            if (line.Service == ScriptService.Pilot)
            {
                if (placeholders.Contains(ScriptLinePlaceholders.TrafficControl)) nextState |= 1;
                if (placeholders.Contains(ScriptLinePlaceholders.SystemSecurity)) nextState |= 2;
            }

            foreach (var successor in GetContextSuccessors(graph, line))
            {
                pending.Enqueue((successor, nextState));
            }
        }

        // The second pass looks at each line once, without path state, and uses the line's graph
        // index for its findings.
        foreach (var line in graph.Lines)
        {
            var lineIndex = graph.LineIndexes[line];
            var placeholders = GetPlaceholders(line);
            var routeContext = routeContexts.GetValueOrDefault(line);
            var successors = GetContextSuccessors(graph, line);
            // When this is set, ValidateReadback and ValidateServiceTransfer treat the line as
            // lacking a readback.
            var canTerminate = graph.ContextCanTerminate[line];

            // Instruction checks apply only to lines not spoken by the pilot or the ship computer.
            if (line.Service != ScriptService.Pilot && line.Service != ScriptService.ShipComputer)
            {
                var actions = ScriptAuthorityCatalog.Classify(line);
                // Computed once and used both for the readback comparison and for the
                // missing-route-role check.
                var requiresNamedRouteRole = RequiresNamedRouteRole(line, actions);
                if (RequiresReadback(line, actions, routeContext))
                {
                    ValidateReadback(
                        line,
                        placeholders,
                        successors,
                        canTerminate,
                        routeContext,
                        routeContexts,
                        requiresNamedRouteRole,
                        script,
                        scriptIndex,
                        pathIndex: 0,
                        lineIndex,
                        diagnostics,
                        seenDiagnostics);
                }

                if (actions.Contains(ScriptAuthorityAction.HoldInstruction))
                {
                    ValidateHold(line, placeholders, routeContext, script, scriptIndex, pathIndex: 0, lineIndex, diagnostics, seenDiagnostics);
                }

                // A definite route context from a preceding Choice satisfies the role requirement
                // even when the line has no route-role placeholder.
                if (requiresNamedRouteRole && !HasRouteRole(placeholders, routeContext))
                {
                    AddDiagnostic(
                        diagnostics,
                        seenDiagnostics,
                        ScriptSemanticDiagnosticCode.MissingRouteRole,
                        ScriptSemanticDiagnosticSeverity.Error,
                        "A route instruction must name a semantic route role or waypoint.",
                        script,
                        scriptIndex,
                        pathIndex: 0,
                        lineIndex,
                        line);
                }

                // Called for every controller line; it returns early unless the text mentions
                // contact or transfer.
                ValidateServiceTransfer(line, placeholders, successors, canTerminate, script, scriptIndex, pathIndex: 0, lineIndex, diagnostics, seenDiagnostics);
            }

            // Every line is tested, but IsEmergencyLine accepts only pilot lines.
            if (IsEmergencyLine(line))
            {
                ValidateEmergencyCall(line, placeholders, script, scriptIndex, pathIndex: 0, lineIndex, diagnostics, seenDiagnostics);
            }
        }

        // An emergency script with no lines gets a missing-problem finding here, since there is no
        // call to check.
        if (graph.Lines.Count == 0 && script.Category == ScriptCategory.Emergency)
        {
            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                ScriptSemanticDiagnosticCode.EmergencyMissingProblem,
                ScriptSemanticDiagnosticSeverity.Error,
                "An emergency script must contain a pilot emergency call.",
                script,
                scriptIndex);
        }
    }

    /// <summary>
    /// Forward dataflow over the graph: each line gets the marker of the latest Choice event on
    /// every path into it, or null if the paths disagree or no Choice precedes it.
    /// </summary>
    private static Dictionary<ScriptLine, string?> ComputeDefiniteRouteContexts(ScriptLineGraph graph)
    {
        var result = new Dictionary<ScriptLine, string?>();
        var pending = new Queue<ScriptLine>();

        foreach (var flow in graph.ContextEntryFlows)
        {
            // Entry flows may carry typed events before their first line, so a Choice there
            // already sets the context.
            var candidate = ApplyRouteContext(null, flow.TypedEvents);
            JoinRouteContext(result, pending, flow.Line, candidate);
        }

        while (pending.Count > 0)
        {
            var line = pending.Dequeue();
            var currentContext = result.GetValueOrDefault(line);
            // Each successor flow applies its own typed events on top of this line's context.
            foreach (var successor in graph.ContextSuccessors[line])
            {
                JoinRouteContext(result, pending, successor.Line, ApplyRouteContext(currentContext, successor.TypedEvents));
            }
        }

        return result;
    }

    private static void JoinRouteContext(
        IDictionary<ScriptLine, string?> routeContexts,
        Queue<ScriptLine> pending,
        ScriptLine line,
        string? candidate)
    {
        // A line's value only moves from unset to a marker to null, so it changes at most twice
        // and the work list drains.
        if (!routeContexts.TryGetValue(line, out var current))
        {
            routeContexts[line] = candidate;
            pending.Enqueue(line);
            return;
        }

        if (string.Equals(current, candidate, StringComparison.Ordinal))
        {
            return;
        }

        // A different candidate lowers a marker to null and queues the line again; a line already
        // at null stays there. Example: arriving by Choice A and then by Choice B leaves null,
        // while two arrivals by A keep A, in either arrival order.
        if (current is not null)
        {
            routeContexts[line] = null;
            pending.Enqueue(line);
        }
    }

    private static string? ApplyRouteContext(string? routeContext, IReadOnlyList<ScriptTypedEvent> typedEvents)
    {
        var next = routeContext;
        foreach (var typedEvent in typedEvents)
        {
            // Only Choice events change the context; if a flow carries several, the last one wins,
            // and without any the incoming context passes through.
            if (typedEvent.Kind == ScriptTypedEventKind.Choice)
            {
                next = typedEvent.Marker;
            }
        }

        return next;
    }

    private static IReadOnlyList<ScriptLine> GetContextSuccessors(ScriptLineGraph graph, ScriptLine line)
    {
        // Several flows can reach the same line with different typed events; Distinct keeps one
        // entry per line, so the checks see each successor once.
        return graph.ContextSuccessors[line]
            .Select(static flow => flow.Line)
            .Distinct()
            .ToArray();
    }

    private static void ValidateFirstContact(
        ScriptLine line,
        IReadOnlyList<ScriptLinePlaceholders> placeholders,
        ISet<ScriptLinePlaceholders> identifiedServices,
        Script script,
        int scriptIndex,
        int pathIndex,
        int lineIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        foreach (var service in new[] { ScriptLinePlaceholders.TrafficControl, ScriptLinePlaceholders.SystemSecurity })
        {
            // Skipped when the line does not name the service, when the pilot already addressed
            // that service on this path, or when the full callsign is present.
            if (!placeholders.Contains(service) || !identifiedServices.Add(service) || placeholders.Contains(ScriptLinePlaceholders.CallSign))
            {
                continue;
            }

            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                ScriptSemanticDiagnosticCode.MissingFullCallsign,
                ScriptSemanticDiagnosticSeverity.Error,
                "The pilot must use the full callsign on first contact with a service.",
                script,
                scriptIndex,
                pathIndex,
                lineIndex,
                line);
        }
    }

    private static void ValidateReadback(
        ScriptLine instruction,
        IReadOnlyList<ScriptLinePlaceholders> instructionPlaceholders,
        IReadOnlyList<ScriptLine> successors,
        bool canTerminate,
        string? instructionRouteContext,
        IReadOnlyDictionary<ScriptLine, string?> routeContexts,
        bool requiresRouteRole,
        Script script,
        int scriptIndex,
        int pathIndex,
        int lineIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        // A readback exists only if the script cannot end here, there is at least one successor,
        // and every successor is a pilot line repeating the instruction; a single controller reply
        // or a single non-repeating pilot branch is enough to flag the instruction.
        var hasReadback = !canTerminate &&
                          successors.Count > 0 &&
                          !successors.Any(readback => readback.Service != ScriptService.Pilot ||
                                                     !RepeatsInstruction(
                                                         instruction,
                                                         instructionPlaceholders,
                                                         readback,
                                                         instructionRouteContext,
                                                         routeContexts.GetValueOrDefault(readback),
                                                         requiresRouteRole));
        if (hasReadback)
        {
            return;
        }

        AddDiagnostic(
            diagnostics,
            seenDiagnostics,
            ScriptSemanticDiagnosticCode.MissingPilotReadback,
            ScriptSemanticDiagnosticSeverity.Error,
            "A safety-critical instruction must be followed by a pilot readback that repeats its value.",
            script,
            scriptIndex,
            pathIndex,
            lineIndex,
            instruction);
    }

    private static void ValidateHold(
        ScriptLine line,
        IReadOnlyList<ScriptLinePlaceholders> placeholders,
        string? routeContext,
        Script script,
        int scriptIndex,
        int pathIndex,
        int lineIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        // A definite route context counts as naming the holding fix.
        if (!HasRouteRole(placeholders, routeContext))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.MissingHoldFix, ScriptSemanticDiagnosticSeverity.Error, "A holding instruction must specify the holding fix.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        // The keyword checks match ordinal substrings of the lowercased template, so every keyword
        // list below must stay lowercase.
        var text = line.TemplateText.ToLowerInvariant();
        // A GreekSymbol placeholder or the substring pattern anywhere in the text satisfies this
        // check.
        if (!placeholders.Contains(ScriptLinePlaceholders.GreekSymbol) &&
            !ContainsAny(text, "alpha pattern", "beta pattern", "gamma pattern", "delta pattern", "pattern"))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.MissingHoldPattern, ScriptSemanticDiagnosticSeverity.Error, "A holding instruction must specify a pattern identifier.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        // Substring matching also accepts longer words; for example, whenever contains when.
        if (!ContainsAny(text, "expect", "report", "contact", "until", "when", "after", "clearance", "release", "further"))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.MissingHoldExitCondition, ScriptSemanticDiagnosticSeverity.Error, "A holding instruction must include an exit condition or expected next contact.", script, scriptIndex, pathIndex, lineIndex, line);
        }
    }

    private static void ValidateServiceTransfer(
        ScriptLine line,
        IReadOnlyList<ScriptLinePlaceholders> placeholders,
        IReadOnlyList<ScriptLine> successors,
        bool canTerminate,
        Script script,
        int scriptIndex,
        int pathIndex,
        int lineIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        var text = line.TemplateText.ToLowerInvariant();
        // Only lines mentioning contact or transfer count as transfers; a line saying contact
        // again without a Channel or Frequency placeholder is skipped entirely.
        if (!ContainsAny(text, "contact", "transfer") || (ContainsAny(text, "contact again") && !HasChannel(placeholders)))
        {
            return;
        }

        // The channel is checked only once a receiving service is found, so a line missing both
        // gets only the target finding.
        if (!ScriptAuthorityCatalog.TryGetHandoffService(line, out _))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.MissingServiceTransferTarget, ScriptSemanticDiagnosticSeverity.Error, "A service transfer must name the receiving service.", script, scriptIndex, pathIndex, lineIndex, line);
        }
        else if (!HasChannel(placeholders) && !ContainsAny(text, "channel", "frequency"))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.MissingServiceTransferChannel, ScriptSemanticDiagnosticSeverity.Error, "A service transfer must name the receiving channel or frequency.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        // This runs even when no receiving service was found, in which case LooksLikePilotReadback
        // gets the default service value; canTerminate must be false and every successor must be
        // an accepted pilot readback.
        var hasReadbackAndTermination = !canTerminate &&
                                        successors.Count > 0 &&
                                        !successors.Any(readback => readback.Service != ScriptService.Pilot ||
                                                                   !ScriptAuthorityCatalog.LooksLikePilotReadback(
                                                                       readback,
                                                                       ScriptAuthorityCatalog.TryGetHandoffService(line, out var service) ? service : default));
        if (!hasReadbackAndTermination)
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.IncompleteHandoff, ScriptSemanticDiagnosticSeverity.Error, "A service transfer must end with a pilot readback and no receiving-service reply.", script, scriptIndex, pathIndex, lineIndex, line);
        }
    }

    private static void ValidateEmergencyCall(
        ScriptLine line,
        IReadOnlyList<ScriptLinePlaceholders> placeholders,
        Script script,
        int scriptIndex,
        int pathIndex,
        int lineIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        if (line.Service != ScriptService.Pilot)
        {
            return;
        }

        var text = line.TemplateText.ToLowerInvariant();
        if (!placeholders.Contains(ScriptLinePlaceholders.CallSign))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.EmergencyMissingCallsign, ScriptSemanticDiagnosticSeverity.Error, "An emergency call must include the full callsign.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        if (!HasEmergencyLocation(placeholders, text))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.EmergencyMissingLocation, ScriptSemanticDiagnosticSeverity.Error, "An emergency call must include a current fix, body, system position, or best available location.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        if (!ContainsAny(text, "hull", "fuel", "fumes", "life support", "interdict", "attack", "hostile", "medical", "navigation", "critical", "fire", "distress", "pirate", "failure", "problem"))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.EmergencyMissingProblem, ScriptSemanticDiagnosticSeverity.Error, "An emergency call must describe the problem or danger.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        if (!ContainsAny(text, "request", "assistance", "help", "rescue", "dispatch", "need", "anybody", "clearance", "rendezvous"))
        {
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.EmergencyMissingRequest, ScriptSemanticDiagnosticSeverity.Error, "An emergency call must state the assistance or action requested.", script, scriptIndex, pathIndex, lineIndex, line);
        }

        // Pan-pan is checked first, so a line containing both words is counted on pan-pan only.
        var call = text.Contains("pan-pan", StringComparison.Ordinal) ? "pan-pan" : "mayday";
        // Matches are counted anywhere in the line and never overlap; for example, mayday mayday
        // mayday gives 3 and passes, while a distress call with no mayday gives 0.
        var callCount = CountOccurrences(text, call);
        if (callCount < 3)
        {
            // Added directly at IntentionalBaseline severity, so
            // IncludeIntentionalBaselineFindings does not suppress it.
            AddDiagnostic(diagnostics, seenDiagnostics, ScriptSemanticDiagnosticCode.EmergencyCallNotRepeated, ScriptSemanticDiagnosticSeverity.IntentionalBaseline, "Emergency calls should repeat Mayday or Pan-pan three times at the beginning.", script, scriptIndex, pathIndex, lineIndex, line);
        }
    }

    private static void ValidateControllerFreeEasterEgg(
        Script script,
        int scriptIndex,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        // Walks every line of the script directly rather than the context graph, and tests
        // ActorType rather than Service.
        foreach (var line in ScriptElementWalker.EnumerateLines(script))
        {
            var placeholders = GetPlaceholders(line);
            // Only pilot lines that address neither TrafficControl nor SystemSecurity pass; every
            // other line is a violation.
            if (line.ActorType == ScriptActors.Pilot &&
                !placeholders.Contains(ScriptLinePlaceholders.TrafficControl) &&
                !placeholders.Contains(ScriptLinePlaceholders.SystemSecurity))
            {
                continue;
            }

            // With lineIndex null the dedupe key is the same for every offending line of a script,
            // so only the first such line is reported.
            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                ScriptSemanticDiagnosticCode.ControllerFreeViolation,
                ScriptSemanticDiagnosticSeverity.Error,
                "An EasterEgg script must remain controller-free and pilot-only.",
                script,
                scriptIndex,
                lineIndex: null,
                line: line);
        }
    }

    private static void AddDuplicateDiagnostics(
        IReadOnlyDictionary<string, IReadOnlyList<Script>> duplicateCanonicalBodies,
        ScriptValidationOptions options,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics,
        IReadOnlyDictionary<Script, int> scriptIndexes)
    {
        // Every member of a group is flagged; for example, three scripts sharing a body yield
        // three findings, each saying 3 times.
        foreach (var group in duplicateCanonicalBodies.Values)
        {
            foreach (var script in group)
            {
                AddInventoryDiagnostic(
                    diagnostics,
                    seenDiagnostics,
                    ScriptSemanticDiagnosticCode.DuplicateCanonicalBody,
                    $"The canonical script body is duplicated {group.Count} times.",
                    script,
                    options,
                    scriptIndexes[script]);
            }
        }
    }

    private static void ValidateRouteFamilyInventory(
        IReadOnlyList<Script> scripts,
        IReadOnlyDictionary<FlightRouteFamily, int> normalScriptsByRouteFamily,
        ScriptValidationOptions options,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics,
        IReadOnlyDictionary<Script, int> scriptIndexes)
    {
        if (options.RequireRouteFamilyContext)
        {
            foreach (var script in scripts)
            {
                // A null Category is compared as the enum's default value; scripts labelled
                // #emergency are exempt.
                if (script.Category.GetValueOrDefault() == ScriptCategory.Normal &&
                    !HasLabel(script, "#emergency") &&
                    script.Category != ScriptCategory.EasterEgg &&
                    !TryGetRouteFamily(script, out _))
                {
                    AddInventoryDiagnostic(
                        diagnostics,
                        seenDiagnostics,
                        ScriptSemanticDiagnosticCode.MissingRouteFamilyContext,
                        "A normal English script must declare one of the four route-family contexts.",
                        script,
                        options,
                        scriptIndexes[script]);
                }
            }
        }

        // Indexing every family is safe because CountNormalScriptsByRouteFamily seeds all families
        // with zero.
        foreach (var family in Enum.GetValues<FlightRouteFamily>())
        {
            var target = options.MinimumNormalScriptsPerRouteFamily;
            // A per-family entry overrides the global minimum; for example, a global 3 with
            // RemoteToRemote set to 1 accepts one RemoteToRemote script but still requires three
            // LocalToLocal scripts.
            if (options.MinimumNormalScriptsByRouteFamily?.TryGetValue(family, out var familyTarget) == true)
            {
                target = familyTarget;
            }

            // A target of zero or less disables the check for that family.
            if (target > 0 && normalScriptsByRouteFamily[family] < target)
            {
                AddInventoryDiagnostic(
                    diagnostics,
                    seenDiagnostics,
                    ScriptSemanticDiagnosticCode.RouteFamilyCountBelowTarget,
                    $"Route family {family} has {normalScriptsByRouteFamily[family]} normal scripts; at least {target} are required.",
                    script: null,
                    options,
                    scriptIndex: null);
            }
        }
    }

    private static void ValidateSecurityBudget(
        IReadOnlyDictionary<ScriptCategory, int> categoryCounts,
        double ordinarySecurityShare,
        ScriptValidationOptions options,
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics)
    {
        // Out-of-range or non-finite settings are always an Error, even when budgets are not
        // enforced, and they stop the budget check.
        if (!double.IsFinite(options.OrdinarySecurityTarget) ||
            options.OrdinarySecurityTarget < 0 ||
            options.OrdinarySecurityTarget > 1 ||
            !double.IsFinite(options.OrdinarySecurityTolerance) ||
            options.OrdinarySecurityTolerance < 0 ||
            options.OrdinarySecurityTolerance > 1 ||
            options.MinimumOrdinaryTrafficForSecurityBudget < 0)
        {
            AddDiagnostic(
                diagnostics,
                seenDiagnostics,
                ScriptSemanticDiagnosticCode.InvalidSecurityBudget,
                ScriptSemanticDiagnosticSeverity.Error,
                "The ordinary security budget must use a target and tolerance between zero and one.",
                script: null,
                scriptIndex: null);
            return;
        }

        // Only Normal, Flavor and Security scripts count as ordinary traffic; other categories
        // neither raise nor lower the share.
        var ordinaryTrafficCount = categoryCounts.GetValueOrDefault(ScriptCategory.Normal)
                                 + categoryCounts.GetValueOrDefault(ScriptCategory.Flavor)
                                 + categoryCounts.GetValueOrDefault(ScriptCategory.Security);
        // With the default minimum of 4, a batch of three ordinary scripts skips the check.
        if (ordinaryTrafficCount < options.MinimumOrdinaryTrafficForSecurityBudget)
        {
            return;
        }

        var minimum = options.OrdinarySecurityTarget - options.OrdinarySecurityTolerance;
        var maximum = options.OrdinarySecurityTarget + options.OrdinarySecurityTolerance;
        // Both bounds are inclusive. With the defaults, 9 Security scripts among 40 ordinary
        // scripts give 0.225 and pass, while 12 of 40 give 0.3 and are reported.
        if (ordinarySecurityShare >= minimum && ordinarySecurityShare <= maximum)
        {
            return;
        }

        // Uses the same severity rule as AddInventoryDiagnostic.
        var severity = options.EnforceInventoryBudgets
            ? ScriptSemanticDiagnosticSeverity.Error
            : ScriptSemanticDiagnosticSeverity.IntentionalBaseline;
        if (severity == ScriptSemanticDiagnosticSeverity.IntentionalBaseline &&
            !options.IncludeIntentionalBaselineFindings)
        {
            return;
        }
        AddDiagnostic(
            diagnostics,
            seenDiagnostics,
            ScriptSemanticDiagnosticCode.SecurityBudgetOutOfRange,
            severity,
            $"Ordinary security share {ordinarySecurityShare:P1} is outside the configured {minimum:P1}-{maximum:P1} range.",
            script: null,
            scriptIndex: null);
    }

    private static void AddInventoryDiagnostic(
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics,
        ScriptSemanticDiagnosticCode code,
        string message,
        Script? script,
        ScriptValidationOptions options,
        int? scriptIndex)
    {
        // EnforceInventoryBudgets makes inventory findings errors; otherwise they become baseline
        // findings, which are dropped when IncludeIntentionalBaselineFindings is false.
        var severity = options.EnforceInventoryBudgets
            ? ScriptSemanticDiagnosticSeverity.Error
            : ScriptSemanticDiagnosticSeverity.IntentionalBaseline;
        if (severity == ScriptSemanticDiagnosticSeverity.IntentionalBaseline &&
            !options.IncludeIntentionalBaselineFindings)
        {
            return;
        }
        AddDiagnostic(diagnostics, seenDiagnostics, code, severity, message, script, scriptIndex);
    }

    private static void AddDiagnostic(
        ICollection<ScriptSemanticDiagnostic> diagnostics,
        ISet<string> seenDiagnostics,
        ScriptSemanticDiagnosticCode code,
        ScriptSemanticDiagnosticSeverity severity,
        string message,
        Script? script,
        int? scriptIndex,
        int? pathIndex = null,
        int? lineIndex = null,
        ScriptLine? line = null)
    {
        // The key omits the ScriptLine and Script objects, so findings differing only in those
        // count as one; for example, the first-contact pass reaching one line in states 0 and 2
        // records a single finding.
        var key = string.Join(':', code, severity, scriptIndex?.ToString() ?? "-", pathIndex?.ToString() ?? "-", lineIndex?.ToString() ?? "-", message);
        if (!seenDiagnostics.Add(key))
        {
            return;
        }

        diagnostics.Add(new ScriptSemanticDiagnostic(code, severity, message, script, pathIndex, lineIndex, line));
    }

    private static bool RequiresReadback(
        ScriptLine line,
        IReadOnlyList<ScriptAuthorityAction> actions,
        string? routeContext)
    {
        // Only lines with a readback-bearing action qualify; for those, a value placeholder always
        // requires a readback.
        if (!actions.Any(action => ReadbackActions.Contains(action)))
        {
            return false;
        }

        var placeholders = GetPlaceholders(line);
        var text = line.TemplateText.ToLowerInvariant();
        if (HasReadbackValue(placeholders))
        {
            return true;
        }

        // Without a value placeholder, a definite route context on a route-type action, or any
        // listed keyword, still requires a readback.
        return (routeContext is not null && actions.Any(action => action is
            ScriptAuthorityAction.RouteClearance or
            ScriptAuthorityAction.DepartureInstruction or
            ScriptAuthorityAction.ApproachInstruction or
            ScriptAuthorityAction.PortApproachInstruction)) ||
               ContainsAny(text, "cleared", "clearance", "hold", "holding", "squawk", "squawking", "proceed", "navigate", "contact", "descend", "inspect", "escort", "emergency");
    }

    private static bool RequiresNamedRouteRole(
        ScriptLine line,
        IReadOnlyList<ScriptAuthorityAction> actions)
    {
        // Only route-type actions need a named route role.
        if (!actions.Any(action => action is
            ScriptAuthorityAction.RouteClearance or
            ScriptAuthorityAction.DepartureInstruction or
            ScriptAuthorityAction.ApproachInstruction or
            ScriptAuthorityAction.PortApproachInstruction))
        {
            return false;
        }

        // Hyperspace clearance can refer only to the ship's assigned body or gate
        // while all participants are already at that location. Route-phase text is
        // therefore ambiguous noise rather than authority for a second gate.
        return !actions.Contains(ScriptAuthorityAction.HyperspaceClearance) ||
               ContainsAny(line.TemplateText.ToLowerInvariant(), "approach", "hold", "port");
    }

    /// <summary>
    /// Tests whether one pilot successor acknowledges the instruction; the checks run in three
    /// steps, in order.
    /// </summary>
    private static bool RepeatsInstruction(
        ScriptLine instruction,
        IReadOnlyList<ScriptLinePlaceholders> instructionPlaceholders,
        ScriptLine readback,
        string? instructionRouteContext,
        string? readbackRouteContext,
        bool requiresRouteRole)
    {
        var readbackPlaceholders = GetPlaceholders(readback);
        // A shared readback value placeholder proves the repeat outright, with no callsign needed;
        // if the values differ, the checks below still apply.
        if (HasReadbackValue(instructionPlaceholders) &&
            instructionPlaceholders.Intersect(readbackPlaceholders).Any(placeholder => ReadbackValuePlaceholders.Contains(placeholder)))
        {
            return true;
        }

        // When the instruction's route role comes only from context, the readback must sit in the
        // same non-null context or name a route role itself.
        if (requiresRouteRole && !HasRouteRole(instructionPlaceholders))
        {
            if (instructionRouteContext is null ||
                !string.Equals(instructionRouteContext, readbackRouteContext, StringComparison.Ordinal))
            {
                if (!HasRouteRole(readbackPlaceholders))
                {
                    return false;
                }
            }
        }

        var readbackText = readback.TemplateText.ToLowerInvariant();
        // Otherwise the readback must identify the pilot with CallSign or Username and use an
        // acknowledgement word.
        return readbackPlaceholders.Any(placeholder => placeholder is ScriptLinePlaceholders.CallSign or ScriptLinePlaceholders.Username) &&
               ContainsAny(readbackText, "proceed", "proceeding", "heading", "holding", "squawk", "squawking", "contact", "contacting", "confirm", "report", "wilco", "unable", "received", "acknowledged");
    }

    private static bool HasReadbackValue(IReadOnlyList<ScriptLinePlaceholders> placeholders)
    {
        return placeholders.Any(placeholder => ReadbackValuePlaceholders.Contains(placeholder));
    }

    private static bool HasRouteRole(IReadOnlyList<ScriptLinePlaceholders> placeholders)
    {
        return placeholders.Any(placeholder => RouteRolePlaceholders.Contains(placeholder));
    }

    private static bool HasRouteRole(
        IReadOnlyList<ScriptLinePlaceholders> placeholders,
        string? routeContext)
    {
        // A non-null definite route context counts as a route role.
        return HasRouteRole(placeholders) || routeContext is not null;
    }

    private static bool HasChannel(IReadOnlyList<ScriptLinePlaceholders> placeholders)
    {
        return placeholders.Contains(ScriptLinePlaceholders.Channel) || placeholders.Contains(ScriptLinePlaceholders.Frequency);
    }

    private static bool HasEmergencyLocation(IReadOnlyList<ScriptLinePlaceholders> placeholders, string text)
    {
        // The range test covers every ScriptLinePlaceholders value numerically between
        // SystemArrivalFix and PortWaypoint, so it depends on the enum's declared values. The text
        // fallbacks begin with a space, so a location word at the very start of the line does not
        // match.
        return placeholders.Any(placeholder => placeholder is
            ScriptLinePlaceholders.DestinationStation or
            ScriptLinePlaceholders.DestinationSystem or
            ScriptLinePlaceholders.DepartureStation or
            ScriptLinePlaceholders.DepartureSystem or
            ScriptLinePlaceholders.CurrentSystem or
            >= ScriptLinePlaceholders.SystemArrivalFix and <= ScriptLinePlaceholders.PortWaypoint) ||
               ContainsAny(text, " at ", " near ", " location", " position", " coordinates", " system");
    }

    private static bool IsEmergencyLine(ScriptLine line)
    {
        // A null line is not an emergency line.
        return line?.Service == ScriptService.Pilot &&
               ContainsAny(line.TemplateText.ToLowerInvariant(), "mayday", "pan-pan", "emergency", "distress");
    }

    private static bool TryGetRouteFamily(Script script, out FlightRouteFamily family)
    {
        var localDeparture = HasLabel(script, "#localDeparture");
        var remoteDeparture = HasLabel(script, "#remoteDeparture");
        var localDestination = HasLabel(script, "#localDestination");
        var remoteDestination = HasLabel(script, "#remoteDestination");
        // Exactly one departure label and one destination label are needed; both or neither on
        // either side fail, and the LocalToLocal out value then carries no meaning.
        if (localDeparture == remoteDeparture || localDestination == remoteDestination)
        {
            family = FlightRouteFamily.LocalToLocal;
            return false;
        }

        // For example, #localDeparture with #remoteDestination gives LocalToRemote.
        family = localDeparture
            ? localDestination ? FlightRouteFamily.LocalToLocal : FlightRouteFamily.LocalToRemote
            : localDestination ? FlightRouteFamily.RemoteToLocal : FlightRouteFamily.RemoteToRemote;
        return true;
    }

    private static Dictionary<FlightRouteFamily, int> CountNormalScriptsByRouteFamily(
        IEnumerable<Script> scripts)
    {
        // Every family starts at zero so callers can index any family.
        var counts = Enum.GetValues<FlightRouteFamily>()
            .ToDictionary(static family => family, static _ => 0);
        foreach (var script in scripts)
        {
            if (script.Category.GetValueOrDefault() == ScriptCategory.Normal && TryGetRouteFamily(script, out var family))
            {
                counts[family]++;
            }
        }

        return counts;
    }

    private static IReadOnlyDictionary<ScriptCategory, int> CountCategories(IEnumerable<Script> scripts)
    {
        // Every enum value gets a key, zero counts included; a null Category is counted under the
        // default value.
        return Enum.GetValues<ScriptCategory>()
            .ToDictionary(category => category, category => scripts.Count(script => script.Category.GetValueOrDefault() == category));
    }

    private static double CalculateOrdinarySecurityShare(IReadOnlyDictionary<ScriptCategory, int> categoryCounts)
    {
        var ordinarySecurity = categoryCounts.GetValueOrDefault(ScriptCategory.Security);
        var ordinaryTotal = categoryCounts.GetValueOrDefault(ScriptCategory.Normal) +
                            categoryCounts.GetValueOrDefault(ScriptCategory.Flavor) +
                            ordinarySecurity;
        // An empty ordinary inventory yields 0 rather than dividing by zero.
        return ordinaryTotal == 0 ? 0 : (double)ordinarySecurity / ordinaryTotal;
    }

    private static IReadOnlyList<ScriptLinePlaceholders> GetPlaceholders(ScriptLine? line)
    {
        // A null line or element list gives an empty list; repeated placeholders are kept.
        return line?.Elements?.OfType<ScriptLinePlaceholder>().Select(static placeholder => placeholder.Type).ToArray()
            ?? Array.Empty<ScriptLinePlaceholders>();
    }

    private static bool HasLabel(Script script, string label)
    {
        if (script is null)
        {
            return false;
        }

        // Labels are trimmed and compared case-insensitively; null entries never match.
        return script.Labels.Any(candidate => string.Equals(candidate?.Trim(), label, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        // The match is ordinal and case-sensitive, so callers lowercase the text and pass
        // lowercase values.
        return values.Any(value => text.Contains(value, StringComparison.Ordinal));
    }

    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        var position = 0;
        // The search resumes after each match, so matches never overlap; the value must be
        // non-empty for the position to advance.
        while ((position = text.IndexOf(value, position, StringComparison.Ordinal)) >= 0)
        {
            count++;
            position += value.Length;
        }

        return count;
    }

    /// <summary>
    /// Placeholders that name a route role or waypoint, used by the route-role, hold-fix and
    /// readback checks.
    /// </summary>
    private static readonly ScriptLinePlaceholders[] RouteRolePlaceholders =
    [
        ScriptLinePlaceholders.SystemArrivalFix,
        ScriptLinePlaceholders.MainStarTransitFix,
        ScriptLinePlaceholders.DepartureGate,
        ScriptLinePlaceholders.TransitMidpoint,
        ScriptLinePlaceholders.ArrivalGate,
        ScriptLinePlaceholders.PortWaypoint,
        ScriptLinePlaceholders.FullRoute
    ];

    /// <summary>
    /// Any of these appearing in both instruction and readback proves a repeat; the list includes
    /// every route-role placeholder.
    /// </summary>
    private static readonly ScriptLinePlaceholders[] ReadbackValuePlaceholders =
    [
        ScriptLinePlaceholders.SquawkCode,
        ScriptLinePlaceholders.GreekSymbol,
        ScriptLinePlaceholders.Frequency,
        ScriptLinePlaceholders.Channel,
        ScriptLinePlaceholders.SystemArrivalFix,
        ScriptLinePlaceholders.MainStarTransitFix,
        ScriptLinePlaceholders.DepartureGate,
        ScriptLinePlaceholders.TransitMidpoint,
        ScriptLinePlaceholders.ArrivalGate,
        ScriptLinePlaceholders.PortWaypoint,
        ScriptLinePlaceholders.FullRoute,
        ScriptLinePlaceholders.DestinationStation,
        ScriptLinePlaceholders.DestinationSystem,
        ScriptLinePlaceholders.DepartureStation,
        ScriptLinePlaceholders.DepartureSystem,
        ScriptLinePlaceholders.FSD
    ];

    /// <summary>
    /// A line must carry one of these actions before RequiresReadback considers it.
    /// </summary>
    private static readonly ScriptAuthorityAction[] ReadbackActions =
    [
        ScriptAuthorityAction.RouteClearance,
        ScriptAuthorityAction.FixAssignment,
        ScriptAuthorityAction.HoldInstruction,
        ScriptAuthorityAction.HyperspaceClearance,
        ScriptAuthorityAction.DepartureInstruction,
        ScriptAuthorityAction.ApproachInstruction,
        ScriptAuthorityAction.PortApproachInstruction,
        ScriptAuthorityAction.ServiceTransfer,
        ScriptAuthorityAction.InspectionInstruction,
        ScriptAuthorityAction.EscortInstruction,
        ScriptAuthorityAction.ThreatWarning,
        ScriptAuthorityAction.EmergencyAssistance,
        ScriptAuthorityAction.DockingInstruction,
        ScriptAuthorityAction.LandingInstruction
    ];
}
