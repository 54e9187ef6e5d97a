/*
 * Resolves a Script into one ResolvedScriptScenario, reproducibly for a given integer seed. A
 * Random seeded with that value drives ScriptRouteGraph.Select, and the chosen graph path is
 * projected onto each metadata path in turn until one has equivalent route intent. That projection
 * supplies the steps and choices, while the branch ids come from the metadata branches that
 * contain the matching path. SelectAndResolve first picks a script through ScriptSelector, then
 * resolves it with a new Random from the same seed, and returns the graph path's executable
 * elements with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// Script graph resolution is deterministic for an explicit seed. The selected Script
/// path is resolved into one immutable scenario built from its route metadata.
/// </summary>
public static class ScriptScenarioResolver
{
        /// <summary>
        /// The public form discards the executable elements; a null script throws before any Random
        /// is created.
        /// </summary>
        public static ResolvedScriptScenario Resolve(Script script, int deterministicSeed)
        {
                if (script == null) throw new ArgumentNullException(nameof(script));
                return Resolve(
                        script,
                        new Random(deterministicSeed),
                        deterministicSeed,
                        out _);
        }

        public static ScriptScenarioSelectionResult SelectAndResolve(
                IEnumerable<Script> candidates,
                int deterministicSeed,
                ScriptSelectionPolicy? policy = null)
        {
                // Selection gets its own Random, and ResolveSelection creates a second one from
                // the same seed, so the graph walk does not depend on how many values selection
                // consumed.
                return ResolveSelection(
                        ScriptSelector.Select(candidates, new Random(deterministicSeed), policy),
                        deterministicSeed);
        }

        internal static ScriptScenarioSelectionResult? ResolveSelection(
                ScriptSelectionResult? selection,
                int deterministicSeed)
        {
                // When no selection is made, the result is null and no resolution is attempted.
                if (selection is null) return null;

                var resolved = Resolve(
                        selection.Script,
                        new Random(deterministicSeed),
                        deterministicSeed,
                        out var executableElements);
                return new ScriptScenarioSelectionResult(
                        selection,
                        resolved,
                        deterministicSeed,
                        executableElements);
        }

        /// <summary>
        /// Alias for <see cref="SelectAndResolve"/>; returns the same result object.
        /// </summary>
        public static ScriptScenarioSelectionResult SelectScenario(
                IEnumerable<Script> candidates,
                int deterministicSeed,
                ScriptSelectionPolicy? policy = null)
        {
                return SelectAndResolve(candidates, deterministicSeed, policy);
        }

        private static ResolvedScriptScenario Resolve(
                Script script,
                Random random,
                int deterministicSeed,
                out IReadOnlyList<ScriptElement> executableElements)
        {
                // The out value is assigned first because the compiler requires it on every return
                // path; it keeps the empty array until the graph path supplies its elements.
                executableElements = Array.Empty<ScriptElement>();

                if (script.RouteMetadata == null)
                {
                        throw new ArgumentException(
                                script.RouteMetadataError ??
                                "The selected script has no complete route metadata.",
                                nameof(script));
                }

                var graphPath = ScriptRouteGraph.Select(script, random);

                // The scenario receives contracts derived from the conversation
                // projection of the selected graph path onto the matching metadata path.
                ScriptRoutePathMetadata? sourcePath = null;
                ScriptRoutePathMetadata? selectedProjection = null;
                // Candidates are tried in list order and the first projection with equivalent
                // route intent wins; later paths are not examined.
                foreach (var candidate in script.RouteMetadata.Paths)
                {
                        var projection = ScriptRoutePathFactory.CreateSelectedConversationPath(
                                candidate,
                                graphPath);
                        if (ScenarioContractValidation.EquivalentRouteIntent(
                                projection,
                                candidate))
                        {
                                sourcePath = candidate;
                                selectedProjection = projection;
                                break;
                        }
                }

                if (sourcePath is null || selectedProjection is null)
                {
                        throw new ArgumentException(
                                "The selected script path is not represented by its immutable route metadata.",
                                nameof(script));
                }

                var choices = new List<ResolvedScriptChoiceDescriptor>(selectedProjection.Choices.Count);
                foreach (var choice in selectedProjection.Choices)
                {
                        // Uses the graph's pick for this choice id, matched ordinally, or the
                        // first option. For options ["a","b"], a pick of "b" gives index 1, no
                        // pick gives "a" at index 0, and a pick not in the list gives index -1.
                        var selectedOption = graphPath.SelectedChoices
                                .FirstOrDefault(candidate => string.Equals(
                                        candidate.ChoiceId,
                                        choice.ChoiceId,
                                        StringComparison.Ordinal))
                                ?.SelectedOptionId ?? choice.OptionIds[0];
                        var optionIndex = FindOptionIndex(choice.OptionIds, selectedOption);
                        choices.Add(new ResolvedScriptChoiceDescriptor(
                                choice.ChoiceId,
                                choice.Order,
                                selectedOption,
                                optionIndex));
                }

                var chosenBranchIds = ResolveChosenBranchIds(
                        script.RouteMetadata,
                        sourcePath,
                        graphPath);
                executableElements = graphPath.ExecutableElements;
                // A null or whitespace structural key from the graph falls back to the source path
                // id. Either value is passed on as the scenario's ChosenPathId.
                var structuralPathKey = string.IsNullOrWhiteSpace(graphPath.StructuralPathKey)
                        ? sourcePath.PathId
                        : graphPath.StructuralPathKey;
                // The projection, not the source path, is passed as the selected path, so the
                // steps and the signature come from the projected path.
                return ResolvedScriptScenario.CreateFromSelectedConversationPath(
                        script.RouteMetadata,
                        selectedProjection,
                        structuralPathKey,
                        chosenBranchIds,
                        choices,
                        script.ScriptId,
                        deterministicSeed);
        }

        /// <summary>
        /// The selectedProjection parameter receives the source metadata path from Resolve, and
        /// matching compares its PathId against every path listed in each branch.
        /// </summary>
        private static string[] ResolveChosenBranchIds(
                ScriptRouteMetadata metadata,
                ScriptRoutePathMetadata selectedProjection,
                ScriptGraphPath selectedGraphPath)
        {
                // Metadata may list several branches containing the selected path.
                // The selected graph choices pick one of them; without any selected
                // choice the first matching branch is used.
                var matchingBranches = metadata.Branches
                        .Where(branch => branch.Paths.Any(path => string.Equals(
                                path.PathId,
                                selectedProjection.PathId,
                                StringComparison.Ordinal)))
                        .ToArray();
                // Zero or one matching branch is returned as is, so a path outside every branch
                // gives an empty array.
                if (matchingBranches.Length <= 1)
                {
                        return matchingBranches.Select(branch => branch.BranchId).ToArray();
                }

                // Builds a mixed-radix number from the selected option indexes. For choices with 3
                // and 2 options picked at indexes 2 and 1, the steps are 0*3+2=2 and then 2*2+1=5;
                // with 3 matching branches 5%3 selects the third.
                long ordinal = 0;
                var selectedBranchDecision = false;
                foreach (var selectedChoice in selectedGraphPath.SelectedChoices)
                {
                        var originalChoice = selectedGraphPath.Choices.FirstOrDefault(choice =>
                                string.Equals(
                                        choice.ChoiceId,
                                        selectedChoice.ChoiceId,
                                        StringComparison.Ordinal));
                        // Selections whose choice is not in the graph's choice list, or whose
                        // index is -1, do not contribute to the ordinal.
                        if (originalChoice is null || selectedChoice.SelectedOptionIndex < 0) continue;

                        selectedBranchDecision = true;
                        // Math.Max keeps the multiplier at least 1, so a choice listing no options
                        // does not reset the ordinal to zero.
                        ordinal = ordinal * Math.Max(1, originalChoice.OptionIds.Count) +
                                selectedChoice.SelectedOptionIndex;
                }

                // Without any usable selection the first matching branch is taken.
                var index = selectedBranchDecision ? (int)(ordinal % matchingBranches.Length) : 0;
                return new[] { matchingBranches[index].BranchId };
        }

        /// <summary>
        /// Returns the first ordinal match, or -1 when the option is absent or the list is null.
        /// </summary>
        private static int FindOptionIndex(IReadOnlyList<string> options, string selectedOption)
        {
                for (var option = 0; option < (options?.Count ?? 0); option++)
                {
                        if (string.Equals(options![option], selectedOption, StringComparison.Ordinal))
                                return option;
                }

                return -1;
        }
}
