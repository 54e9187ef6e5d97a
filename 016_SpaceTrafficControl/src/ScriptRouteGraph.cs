/*
 * Walks a script's linked elements from its first element and turns each reachable route into a
 * ScriptGraphPath holding its steps, choice descriptors, resolved choices, elements and a choice
 * signature. TraverseAll forks a cloned GraphPathState at every random group and alternative-lines
 * element and joins the results, while TraverseSelected follows one route picked with a Random.
 * Every clone made during one enumeration shares a single PathEnumerationBudget, so once the path
 * cap is hit all remaining branches return nothing and the entry points return an empty list with
 * the flag set. An active set of elements on the current route ends a path when an element recurs.
 * Route-intent mode keeps only typed events as steps, takes the first alternative line without
 * forking, and merges routes whose steps match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// Enumerates every authored route of a routed script.
/// </summary>
/// <remarks>
/// Random groups and alternative lines are represented as explicit choices.
/// A path contains the authored steps which are eligible after all recorded
/// choices have been made.
/// </remarks>
internal static class ScriptRouteGraph
{
    /// <summary>
    /// Cap on the number of states in any one merged result list; going over it marks the shared
    /// budget rather than truncating.
    /// </summary>
    private const int MaximumPathCount = 512;
    /// <summary>
    /// Traversal recurses once per element, including plain sequential ones, so a very long script
    /// throws here before the call stack runs out.
    /// </summary>
    private const int MaximumTraversalDepth = 4096;

    internal static IReadOnlyList<ScriptGraphPath> EnumerateAll(Script script)
    {
        // The overflow flag is discarded, so a caller of this overload sees an empty list and
        // cannot tell it from a script with no routes.
        return EnumerateAll(script, out _);
    }

    internal static IReadOnlyList<ScriptGraphPath> EnumerateAll(Script script, out bool pathLimitExceeded)
    {
        // The budget created with this state is shared by every clone, so reading it after
        // traversal reflects an overflow in any branch.
        GraphPathState initialState = new GraphPathState();
        // A null script gives a null first element, which TraverseAll returns as a single path
        // with no steps.
        List<GraphPathState> states = TraverseAll(script?.FirstElement, null, initialState, new HashSet<ScriptElement>());
        pathLimitExceeded = initialState.Budget.Exceeded;
        if (pathLimitExceeded)
        {
            // Partial results gathered before the overflow are dropped.
            return Array.Empty<ScriptGraphPath>();
        }
        return states.Select(ToPath).ToArray();
    }

    internal static IReadOnlyList<ScriptGraphPath> EnumerateRouteIntentPaths(Script script, out bool pathLimitExceeded)
    {
        GraphPathState initialState = new GraphPathState(routeIntentOnly: true);
        List<GraphPathState> states = TraverseAll(script?.FirstElement, null, initialState, new HashSet<ScriptElement>());
        pathLimitExceeded = initialState.Budget.Exceeded;
        if (pathLimitExceeded)
        {
            return Array.Empty<ScriptGraphPath>();
        }
        // Removes any remaining routes whose steps match an earlier one, keeping the first.
        CollapseEquivalentRouteIntentStates(states);
        return states.Select(ToPath).ToArray();
    }

    internal static ScriptGraphPath Select(Script script, Random random)
    {
        if (random == null) throw new ArgumentNullException(nameof(random));
        // No budget limit applies here because only one route is followed.
        return ToPath(TraverseSelected(script?.FirstElement, null, new GraphPathState(), new HashSet<ScriptElement>(), random));
    }

    private static List<GraphPathState> TraverseAll(
        ScriptElement element,
        ScriptElement stop,
        GraphPathState state,
        ISet<ScriptElement> active,
        int depth = 0)
    {
        // Returning an empty list rather than the state means an overflowed branch contributes no
        // paths.
        if (state.Budget.Exceeded)
        {
            return new List<GraphPathState>();
        }
        // Reaching the end of the chain or the stop element ends this segment; the caller
        // continues from its own continuation using the returned state.
        if (element == null || ReferenceEquals(element, stop))
        {
            return new List<GraphPathState> { state };
        }
        if (depth > MaximumTraversalDepth)
        {
            throw new InvalidOperationException("The script graph exceeds the traversal limit.");
        }
        // The element is already on the current route, so this is a cycle and the path ends here
        // as if finished.
        if (!active.Add(element))
        {
            return new List<GraphPathState> { state };
        }
        try
        {
            if (element is ScriptRandom random)
            {
                // Each branch is walked until it reaches the element after the group, and every
                // resulting state is then walked from there to the outer stop.
                ScriptElement continuation = ScriptElementGraph.GetContinuation(random.LastRandomElement);
                List<GraphPathState> results = new List<GraphPathState>();
                // The choice id counts choices already on this path, so the third choice met on a
                // route is "random-2".
                string choiceId = "random-" + state.Choices.Count.ToString(CultureInfo.InvariantCulture);
                string[] randomOptions = GetRandomOptionIds(random);
                foreach (ScriptRandomBranch branch in random.Branches)
                {
                    // Clone copies the step and choice lists so sibling branches do not see each
                    // other's steps, but keeps the same budget.
                    GraphPathState branchState = state.Clone();
                    branchState.AddChoice(choiceId, randomOptions, GetRandomBranchOptionId(random, branch));
                    // A branch with nested choices can yield several states; each is continued
                    // separately, so path counts multiply.
                    foreach (GraphPathState afterBranch in TraverseAll(
                        branch.FirstElement,
                        continuation,
                        branchState,
                        new HashSet<ScriptElement>(active),
                        depth + 1))
                    {
                        if (!TryAppendPaths(results, TraverseAll(
                            continuation,
                            stop,
                            afterBranch,
                            new HashSet<ScriptElement>(active),
                            depth + 1), state.Budget))
                        {
                            // An overflow inside the merge abandons the whole group.
                            return new List<GraphPathState>();
                        }
                    }
                }
                // The skip outcome adds a path that goes straight to the continuation with no
                // branch steps.
                if (HasRandomSkipOutcome(random))
                {
                    GraphPathState skippedState = state.Clone();
                    skippedState.AddChoice(choiceId, randomOptions, "skip");
                    if (!TryAppendPaths(results, TraverseAll(
                        continuation,
                        stop,
                        skippedState,
                        new HashSet<ScriptElement>(active),
                        depth + 1), state.Budget))
                    {
                        return new List<GraphPathState>();
                    }
                }
                // Final check of the combined list against the cap.
                EnsurePathLimit(results, state.Budget);
                return results;
            }
            if (element is ScriptAlternativeLines alternatives)
            {
                if (state.RouteIntentOnly)
                {
                    if (alternatives.Lines.Count > 0)
                    {
                        // Only typed events become steps in this mode, so the first line adds a
                        // step only when it is a typed event, and no choice is recorded.
                        state.AddStep(alternatives.Lines[0]);
                    }
                    return TraverseAll(
                        alternatives.NextElement,
                        stop,
                        state,
                        new HashSet<ScriptElement>(active),
                        depth + 1);
                }
                List<GraphPathState> results = new List<GraphPathState>();
                string choiceId = "alternative-" + state.Choices.Count.ToString(CultureInfo.InvariantCulture);
                // Option ids follow position, so three lines give "alternative-0" to
                // "alternative-2".
                string[] options = Enumerable.Range(0, alternatives.Lines.Count)
                    .Select(index => "alternative-" + index.ToString(CultureInfo.InvariantCulture))
                    .ToArray();
                for (int option = 0; option < alternatives.Lines.Count; option++)
                {
                    GraphPathState branchState = state.Clone();
                    branchState.AddChoice(choiceId, options, options[option]);
                    // A null line still counts as an option but adds no step.
                    if (alternatives.Lines[option] != null)
                    {
                        branchState.AddStep(alternatives.Lines[option]);
                    }
                    if (!TryAppendPaths(results, TraverseAll(
                        alternatives.NextElement,
                        stop,
                        branchState,
                        new HashSet<ScriptElement>(active),
                        depth + 1), state.Budget))
                    {
                        return new List<GraphPathState>();
                    }
                }
                // With no lines nothing is forked and no choice is recorded; the unchanged state
                // continues to the next element.
                if (alternatives.Lines.Count == 0 &&
                    !TryAppendPaths(results, TraverseAll(
                        alternatives.NextElement,
                        stop,
                        state,
                        new HashSet<ScriptElement>(active),
                        depth + 1), state.Budget))
                {
                    return new List<GraphPathState>();
                }
                EnsurePathLimit(results, state.Budget);
                return results;
            }
            // Plain elements continue with the same active set because there is no fork to
            // isolate.
            state.AddStep(element);
            return TraverseAll(element.NextElement, stop, state, active, depth + 1);
        }
        finally
        {
            // Removing the element on the way out lets a shared continuation appear on other
            // routes without being taken for a cycle.
            active.Remove(element);
        }
    }

    private static GraphPathState TraverseSelected(
        ScriptElement element,
        ScriptElement stop,
        GraphPathState state,
        ISet<ScriptElement> active,
        Random random,
        int depth = 0)
    {
        if (element == null || ReferenceEquals(element, stop))
        {
            return state;
        }
        if (depth > MaximumTraversalDepth)
        {
            throw new InvalidOperationException("The script graph exceeds the traversal limit.");
        }
        if (!active.Add(element))
        {
            return state;
        }
        try
        {
            if (element is ScriptRandom random_)
            {
                ScriptElement continuation = ScriptElementGraph.GetContinuation(random_.LastRandomElement);
                // NextDouble returns a roll in [0, 1) that SelectRandomBranch maps to a branch,
                // the else branch or a skip.
                ScriptRandomBranch branch = SelectRandomBranch(random_, random.NextDouble(), out string selectedOption);
                string[] options = GetRandomOptionIds(random_);
                // The choice is recorded even when the roll skips the group.
                state.AddChoice("random-" + state.Choices.Count.ToString(CultureInfo.InvariantCulture), options, selectedOption);
                if (branch == null)
                {
                    return TraverseSelected(continuation, stop, state, new HashSet<ScriptElement>(active), random, depth + 1);
                }
                GraphPathState afterBranch = TraverseSelected(
                    branch.FirstElement,
                    continuation,
                    state,
                    new HashSet<ScriptElement>(active),
                    random,
                    depth + 1);
                return TraverseSelected(continuation, stop, afterBranch, new HashSet<ScriptElement>(active), random, depth + 1);
            }
            if (element is ScriptAlternativeLines alternatives)
            {
                // Unlike random groups, an empty alternative set records no choice.
                if (alternatives.Lines.Count == 0)
                {
                    return TraverseSelected(
                        alternatives.NextElement,
                        stop,
                        state,
                        active,
                        random,
                        depth + 1);
                }
                // Each line is equally likely.
                int option = random.Next(alternatives.Lines.Count);
                string choiceId = "alternative-" + state.Choices.Count.ToString(CultureInfo.InvariantCulture);
                string[] options = Enumerable.Range(0, alternatives.Lines.Count)
                    .Select(index => "alternative-" + index.ToString(CultureInfo.InvariantCulture))
                    .ToArray();
                state.AddChoice(choiceId, options, options[option]);
                if (alternatives.Lines[option] != null)
                {
                    state.AddStep(alternatives.Lines[option]);
                }
                return TraverseSelected(alternatives.NextElement, stop, state, active, random, depth + 1);
            }
            state.AddStep(element);
            return TraverseSelected(element.NextElement, stop, state, active, random, depth + 1);
        }
        finally
        {
            active.Remove(element);
        }
    }

    /// <summary>
    /// A lone non-else branch is an include-or-skip choice; otherwise non-else branches are
    /// numbered in order, skipping else, so [A, else, B] gives "branch-0", "else", "branch-1", plus
    /// "skip" when the group can be skipped.
    /// </summary>
    private static string[] GetRandomOptionIds(ScriptRandom random)
    {
        if (random.Branches.Count == 1 && !random.Branches[0].IsElse)
        {
            return new[] { "include", "skip" };
        }
        List<string> options = new List<string>(random.Branches.Count + 1);
        int branchOption = 0;
        foreach (ScriptRandomBranch branch in random.Branches)
        {
            options.Add(branch.IsElse
                ? "else"
                : "branch-" + (branchOption++).ToString(CultureInfo.InvariantCulture));
        }
        if (HasRandomSkipOutcome(random))
        {
            options.Add("skip");
        }
        return options.ToArray();
    }

    /// <summary>
    /// Numbering must match GetRandomOptionIds, because ToPath looks up this id among those options
    /// to get its index.
    /// </summary>
    private static string GetRandomBranchOptionId(ScriptRandom random, ScriptRandomBranch selectedBranch)
    {
        if (random.Branches.Count == 1 && !selectedBranch.IsElse)
        {
            return "include";
        }
        if (selectedBranch.IsElse)
        {
            return "else";
        }
        int option = 0;
        foreach (ScriptRandomBranch branch in random.Branches)
        {
            if (ReferenceEquals(branch, selectedBranch))
            {
                return "branch-" + option.ToString(CultureInfo.InvariantCulture);
            }
            if (!branch.IsElse)
            {
                option++;
            }
        }
        // Reached only when the branch is not in the group's list.
        throw new InvalidOperationException("The selected random branch is not part of its group.");
    }

    /// <summary>
    /// A lone non-else branch can always be skipped regardless of the group's own flag.
    /// </summary>
    private static bool HasRandomSkipOutcome(ScriptRandom random)
    {
        if (random.Branches.Count == 1 && !random.Branches[0].IsElse)
        {
            return true;
        }
        return random.HasSkipOutcome;
    }

    private static ScriptRandomBranch SelectRandomBranch(ScriptRandom random, double roll, out string selectedOption)
    {
        if (random.Branches.Count == 1 && !random.Branches[0].IsElse)
        {
            ScriptRandomBranch branch = random.Branches[0];
            // The roll is compared directly with the probability: with 0.3, a roll of 0.3 includes
            // the branch and 0.31 skips it; a probability of zero always skips.
            bool include = branch.Probability > 0 && roll <= branch.Probability;
            selectedOption = include ? "include" : "skip";
            return include ? branch : null;
        }

        // Non-else branches take consecutive intervals: the first closed at zero, later ones
        // (cumulative, next]. With 0.2 and 0.5, a roll of 0.2 picks branch-0, 0.45 picks branch-1,
        // and 0.8 falls through to else or skip.
        double cumulative = 0;
        int branchOption = 0;
        foreach (ScriptRandomBranch branch in random.Branches)
        {
            if (!branch.IsElse)
            {
                double next = cumulative + branch.Probability;
                bool afterLowerBound = cumulative == 0 ? roll >= cumulative : roll > cumulative;
                if (branch.Probability > 0 && afterLowerBound && roll <= next)
                {
                    selectedOption = "branch-" + branchOption.ToString(CultureInfo.InvariantCulture);
                    return branch;
                }
                cumulative = next;
                // A zero-probability branch is never chosen but still takes a number, keeping ids
                // aligned with GetRandomOptionIds.
                branchOption++;
            }
        }
        ScriptRandomBranch elseBranch = random.Branches.FirstOrDefault(branch => branch.IsElse);
        if (elseBranch != null)
        {
            selectedOption = "else";
            return elseBranch;
        }
        selectedOption = "skip";
        return null;
    }

    private static bool TryAppendPaths(
        List<GraphPathState> destination,
        IReadOnlyList<GraphPathState> additions,
        PathEnumerationBudget budget)
    {
        if (budget.Exceeded)
        {
            return false;
        }
        // The mode is read from the first addition, since every state in one enumeration shares
        // it.
        if (additions.Count > 0 && additions[0].RouteIntentOnly)
        {
            foreach (GraphPathState addition in additions)
            {
                // Additions equivalent to any existing entry, including ones just added, are
                // dropped, and the cap is checked only after merging.
                if (!destination.Any(existing => EquivalentRouteIntentStates(existing, addition)))
                {
                    destination.Add(addition);
                }
            }
            if (destination.Count > MaximumPathCount)
            {
                budget.MarkExceeded();
            }
            return !budget.Exceeded;
        }
        // Outside route-intent mode the whole batch is rejected if it would pass the cap: 500
        // existing plus 13 new exceeds 512.
        if (additions.Count > MaximumPathCount - destination.Count)
        {
            budget.MarkExceeded();
            return false;
        }
        destination.AddRange(additions);
        return true;
    }

    private static void EnsurePathLimit(IReadOnlyCollection<GraphPathState> states, PathEnumerationBudget budget)
    {
        if (states.Count > MaximumPathCount)
        {
            budget.MarkExceeded();
        }
    }

    private static void CollapseEquivalentRouteIntentStates(List<GraphPathState> states)
    {
        // Iterating backwards lets RemoveAt run without shifting indices not yet visited, and
        // keeps the earliest of each equivalent group.
        for (int index = states.Count - 1; index >= 0; index--)
        {
            GraphPathState state = states[index];
            bool duplicate = false;
            for (int earlier = 0; earlier < index; earlier++)
            {
                if (EquivalentRouteIntentStates(states[earlier], state))
                {
                    duplicate = true;
                    break;
                }
            }
            if (duplicate)
            {
                states.RemoveAt(index);
            }
        }
    }

    private static bool EquivalentRouteIntentStates(GraphPathState left, GraphPathState right)
    {
        // Only step kind and stable key are compared, so routes reached through different choices
        // still count as the same route.
        return left.RouteIntentOnly && right.RouteIntentOnly &&
            left.Steps.Count == right.Steps.Count &&
            left.Steps.Select((step, index) => string.Equals(step.Kind, right.Steps[index].Kind, StringComparison.Ordinal) &&
                string.Equals(step.StableKey, right.Steps[index].StableKey, StringComparison.Ordinal))
                .All(value => value);
    }

    private static ScriptGraphPath ToPath(GraphPathState state)
    {
        // Choices without a selected option are left out of the resolved list, and the signature
        // joins id and option pairs, such as "random-0:branch-1;alternative-1:alternative-0".
        return new ScriptGraphPath(
            state.Steps.ToArray(),
            state.Choices.Select(choice => choice.Descriptor).ToArray(),
            state.Choices.Where(choice => choice.SelectedOption != null)
                .Select(choice => new ResolvedScriptChoiceDescriptor(
                    choice.Descriptor.ChoiceId,
                    choice.Descriptor.Order,
                    choice.SelectedOption,
                    GetOptionIndex(choice.Descriptor.OptionIds, choice.SelectedOption)))
                .ToArray(),
            state.Elements.ToArray(),
            string.Join(";", state.Choices.Select(choice => choice.Descriptor.ChoiceId + ":" + choice.SelectedOption)));
    }

    private static int GetOptionIndex(IReadOnlyList<string> options, string selectedOption)
    {
        // Returns -1 when the options are null or do not contain the selected id.
        for (int index = 0; index < (options?.Count ?? 0); index++)
        {
            if (string.Equals(options[index], selectedOption, StringComparison.Ordinal))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// A reference type, so every clone that holds it sees an overflow marked anywhere.
    /// </summary>
    private sealed class PathEnumerationBudget
    {
        public bool Exceeded { get; private set; }
        public void MarkExceeded() => Exceeded = true;
    }

    /// <summary>
    /// In full mode Steps and Elements grow together, one entry per recorded element; in
    /// route-intent mode Elements stays empty and Steps holds only typed events.
    /// </summary>
    private sealed class GraphPathState
    {
        public GraphPathState()
            : this(routeIntentOnly: false, new PathEnumerationBudget())
        {
        }

        internal GraphPathState(bool routeIntentOnly)
            : this(routeIntentOnly, new PathEnumerationBudget())
        {
        }

        public List<ScriptStepDescriptor> Steps { get; } = new List<ScriptStepDescriptor>();
        public List<ScriptElement> Elements { get; } = new List<ScriptElement>();
        public List<ChoiceState> Choices { get; } = new List<ChoiceState>();
        private GraphPathState(bool routeIntentOnly, PathEnumerationBudget budget)
        {
            RouteIntentOnly = routeIntentOnly;
            Budget = budget;
        }

        public bool RouteIntentOnly { get; }
        public PathEnumerationBudget Budget { get; }

        public GraphPathState Clone()
        {
            // The budget is passed on, not copied, so overflow stays visible across all forks.
            GraphPathState clone = new GraphPathState(RouteIntentOnly, Budget);
            clone.Steps.AddRange(Steps);
            clone.Elements.AddRange(Elements);
            clone.Choices.AddRange(Choices.Select(choice => choice.Clone()));
            return clone;
        }

        public void AddStep(ScriptElement element)
        {
            if (RouteIntentOnly)
            {
                if (element is ScriptTypedEvent typedEvent)
                {
                    // Ids count only typed events recorded so far, so the second typed event on a
                    // route is "typed-event-1".
                    int eventOrder = Steps.Count;
                    Steps.Add(new ScriptStepDescriptor(
                        "typed-event-" + eventOrder.ToString(CultureInfo.InvariantCulture),
                        eventOrder,
                        "typed-event",
                        typedEvent.Marker));
                }
                return;
            }
            int order = Steps.Count;
            // Step ids follow position on the route, so the first step is "step-0".
            string id = "step-" + order.ToString(CultureInfo.InvariantCulture);
            Steps.Add(new ScriptStepDescriptor(id, order, GetStepKind(element), GetStableKey(element)));
            Elements.Add(element);
        }

        public void AddChoice(string choiceId, IEnumerable<string> options, string selectedOption = null)
        {
            // Order is the choice's position on this route, matching the number in ids built from
            // Choices.Count.
            int order = Choices.Count;
            Choices.Add(new ChoiceState(new ScriptChoiceDescriptor(choiceId, order, options), selectedOption));
        }

        private static string GetStepKind(ScriptElement element)
        {
            // Other element types fall back to their runtime type name, and a null element to
            // "unknown".
            return element is ScriptLine ? "line" : element is ScriptTypedEvent ? "typed-event" : element is ScriptDelay ? "delay" : element?.GetType().Name ?? "unknown";
        }

        private static string GetStableKey(ScriptElement element)
        {
            // A line's key is its actor type followed by its serialized elements joined by commas,
            // and is what route-intent merging compares.
            return element is ScriptLine line
                ? string.Join(":", line.ActorType, string.Join(",", line.Elements.Select(SerializeLineElement)))
                : element is ScriptTypedEvent typedEvent
                    ? typedEvent.Marker
                    : element is ScriptDelay delay ? delay.ToString() : element?.ToString() ?? string.Empty;
        }

        private static string SerializeLineElement(ScriptLineElement element)
        {
            // Placeholders are keyed by their type, so lines that differ only in the value filling
            // a placeholder of one type get the same key.
            return element is ScriptLinePlaceholder placeholder
                ? "placeholder:" + placeholder.Type.ToString()
                : "literal:" + (element?.ToString() ?? string.Empty);
        }
    }

    private sealed class ChoiceState
    {
        public ChoiceState(ScriptChoiceDescriptor descriptor, string selectedOption)
        {
            Descriptor = descriptor;
            SelectedOption = selectedOption;
        }

        public ScriptChoiceDescriptor Descriptor { get; }
        public string SelectedOption { get; }

        public ChoiceState Clone()
        {
            // Both fields are get-only, so the copy holds the same descriptor and option as the
            // original.
            return new ChoiceState(Descriptor, SelectedOption);
        }
    }
}
