/*
 * Checks that script route metadata, branches, resolved steps and selected choices agree with each
 * other and with a flight plan, throwing ArgumentException at the first mismatch and returning
 * nothing otherwise. ValidateMetadata runs ValidatePath on each top-level path and ValidateBranch
 * on each branch, then requires every branch path to be a structural copy of the top-level path
 * with the same ID. For a chosen scenario, FindChosenPath locates the path metadata,
 * ValidateChosenBranches and ValidateExactPath compare resolved choices against it through
 * MatchesSelectedOption, and CreateSignature hashes the selection. ValidateScenarioBinding later
 * checks a plan's family and signature against the scenario. No state is kept between calls; every
 * result depends only on the arguments.
 */
using System.Globalization;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>
/// Validation helpers shared by the script contracts.
/// </summary>
internal static class ScenarioContractValidation
{
    /// <summary>
    /// Zero is accepted, while any negative span or TimeSpan.MaxValue throws; the value is returned
    /// unchanged so callers can validate and assign in one expression.
    /// </summary>
    internal static TimeSpan RequireBoundedDuration(TimeSpan value, string parameterName)
    {
        if (value < TimeSpan.Zero || value == TimeSpan.MaxValue)
            throw new ArgumentOutOfRangeException(parameterName);
        return value;
    }

    /// <summary>
    /// A null duration passes through as null; a present one gets the same bounds as
    /// RequireBoundedDuration.
    /// </summary>
    internal static TimeSpan? RequireOptionalDuration(TimeSpan? value, string parameterName) =>
        value.HasValue ? RequireBoundedDuration(value.Value, parameterName) : null;

    internal static void ValidateMetadata(
        FlightRouteFamily routeFamily,
        IReadOnlyList<ScriptRoutePathMetadata> paths,
        IReadOnlyList<ScriptRouteBranchMetadata> branches)
    {
        // IDs go through a HashSet with the default string comparer, so the check is ordinal and
        // case-sensitive: "A" and "a" count as different paths.
        RequireUnique(paths.Select(static path => path.PathId), "route path IDs");
        if (paths.Count == 0)
            throw new ArgumentException("At least one route path is required.", nameof(paths));
        foreach (var path in paths)
        {
            // Top-level paths use the ScriptStepDescriptor overload of ValidatePath, which also
            // rejects any route-affecting choice, so every top-level path may carry only
            // route-neutral choices.
            if (path.RouteFamily != routeFamily)
                throw new ArgumentException("Every route path must use the metadata route family.", nameof(paths));
            ValidatePath(routeFamily, path.Steps, path.Choices);
        }
        // The list is known to be non-empty here, so a distinct count other than one means at
        // least two destination kinds are mixed.
        if (paths.Select(static path => path.DestinationKind).Distinct().Count() != 1)
            throw new ArgumentException("Every route path must use the same destination kind.", nameof(paths));

        // An empty branch list is allowed; the loop below then does nothing.
        RequireUnique(branches.Select(static branch => branch.BranchId), "branch IDs");
        foreach (var branch in branches)
        {
            ValidateBranch(branch.Paths, branch.Choices, branch.IsRouteNeutral);
            foreach (var path in branch.Paths)
            {
                if (path.RouteFamily != routeFamily)
                    throw new ArgumentException("Every branch path must use the metadata route family.", nameof(branches));
                // Path IDs were proven unique above, so at most one top-level path can match;
                // EquivalentPath then demands full structural equality, meaning a branch may only
                // repeat a declared path, never vary it.
                var corresponding = paths.FirstOrDefault(candidate =>
                    string.Equals(candidate.PathId, path.PathId, StringComparison.Ordinal));
                if (corresponding is null || !EquivalentPath(corresponding, path))
                    throw new ArgumentException("Every branch path must match the complete path metadata.", nameof(branches));
            }
        }
    }

    /// <summary>
    /// Also callable on its own; the branch-level checks here do not compare paths against any
    /// top-level metadata.
    /// </summary>
    internal static void ValidateBranch(
        IReadOnlyList<ScriptRoutePathMetadata> paths,
        IReadOnlyList<ScriptChoiceDescriptor> choices,
        bool isRouteNeutral)
    {
        RequireUnique(paths.Select(static path => path.PathId), "branch path IDs");
        RequireUnique(choices.Select(static choice => choice.ChoiceId), "choice IDs");
        if (paths.Count == 0) throw new ArgumentException("A branch must contain at least one path.", nameof(paths));
        foreach (var choice in choices)
        {
            // Each branch choice must appear, with identical ID, order, flags and ordered option
            // IDs, in every path of the branch; if a branch has paths A and B and only A contains
            // choice c, this throws.
            if (!paths.All(path => path.Choices.Any(candidate => EquivalentChoice(choice, candidate))))
                throw new ArgumentException("Branch choices must correspond to choices in every branch path.", nameof(choices));
            // A route-neutral branch may hold only route-neutral choices, while a route-affecting
            // branch may hold either kind.
            if (choice.IsRouteNeutral == false && isRouteNeutral)
                throw new ArgumentException("A route-neutral branch cannot contain a route-affecting choice.", nameof(choices));
        }
        // With a single path there is nothing to compare; otherwise each alternative is checked
        // against the first, which is enough because the comparison is transitive.
        if (isRouteNeutral && paths.Count > 1)
        {
            var first = paths[0];
            for (var index = 1; index < paths.Count; index++)
            {
                // Only route family, destination kind and the ordered route-affecting choices must
                // agree; steps and route-neutral choices may differ between alternatives.
                if (!EquivalentRouteIntent(first, paths[index]))
                    throw new ArgumentException(
                        "Route-neutral branch alternatives must have identical route metadata.", nameof(paths));
            }
        }
    }

    /// <summary>
    /// The resolved overload checks ID uniqueness and strictly increasing order but, unlike the
    /// metadata overload, does not look at route neutrality.
    /// </summary>
    internal static void ValidatePath(
        FlightRouteFamily routeFamily,
        IReadOnlyList<ResolvedScriptStepDescriptor> steps,
        IReadOnlyList<ResolvedScriptChoiceDescriptor> choices)
    {
        RequireUnique(steps.Select(static step => step.StepId), "resolved step IDs");
        RequireStrictOrder(steps.Select(static step => step.Order), "resolved steps");
        RequireUnique(choices.Select(static choice => choice.ChoiceId), "resolved choice IDs");
        RequireStrictOrder(choices.Select(static choice => choice.Order), "resolved choices");
        // The family is checked last, so a duplicate ID or ordering error is reported before an
        // undefined family value.
        FlightRouteContractValidation.RequireDefined(routeFamily, nameof(routeFamily));
    }

    internal static void ValidatePath(
        FlightRouteFamily routeFamily,
        IReadOnlyList<ScriptStepDescriptor> steps,
        IReadOnlyList<ScriptChoiceDescriptor> choices)
    {
        RequireUnique(steps.Select(static step => step.StepId), "step IDs");
        RequireStrictOrder(steps.Select(static step => step.Order), "steps");
        RequireUnique(choices.Select(static choice => choice.ChoiceId), "choice IDs");
        RequireStrictOrder(choices.Select(static choice => choice.Order), "choices");
        foreach (var choice in choices)
        {
            // A generated scenario cannot offer a choice that changes the route, so one
            // route-affecting choice anywhere in the list rejects the whole path.
            if (!choice.IsRouteNeutral)
                throw new ArgumentException(
                    "Route-affecting path choices are not valid for a generated scenario.", nameof(choices));
        }
        FlightRouteContractValidation.RequireDefined(routeFamily, nameof(routeFamily));
    }

    /// <summary>
    /// Only the shape of the lists is checked here; whether the choices and branches fit the
    /// metadata is left to ValidateChosenBranches and ValidateExactPath.
    /// </summary>
    internal static void ValidateChosenDescriptors(
        IReadOnlyList<ResolvedScriptChoiceDescriptor> choices,
        IReadOnlyList<string> chosenBranchIds)
    {
        RequireUnique(choices.Select(static choice => choice.ChoiceId), "resolved choice IDs");
        RequireStrictOrder(choices.Select(static choice => choice.Order), "resolved choices");
        RequireUnique(chosenBranchIds, "chosen branch IDs");
    }

    /// <summary>
    /// The comparison is position by position, so the same steps or choices in a different order
    /// fail.
    /// </summary>
    internal static void ValidateExactPath(
        ScriptRoutePathMetadata path,
        FlightRouteFamily routeFamily,
        IReadOnlyList<ResolvedScriptStepDescriptor> steps,
        IReadOnlyList<ResolvedScriptChoiceDescriptor> choices)
    {
        // Counts are compared before indexing, which keeps path.Steps[index] inside its range in
        // the loop.
        if (path.RouteFamily != routeFamily || path.Steps.Count != steps.Count)
            throw new ArgumentException("The chosen metadata does not match the resolved path.", nameof(path));
        for (var index = 0; index < steps.Count; index++)
        {
            var expected = path.Steps[index];
            var actual = steps[index];
            if (!EquivalentStep(expected, actual))
                throw new ArgumentException("The chosen step descriptors do not match the path metadata.", nameof(steps));
        }
        if (path.Choices.Count != choices.Count)
            throw new ArgumentException("The chosen choices do not match the path metadata.", nameof(choices));
        for (var index = 0; index < choices.Count; index++)
        {
            var expected = path.Choices[index];
            var actual = choices[index];
            // Besides matching ID and order, the metadata choice must be route-neutral and the
            // resolved choice must select one of its listed options.
            if (!string.Equals(expected.ChoiceId, actual.ChoiceId, StringComparison.Ordinal) ||
                expected.Order != actual.Order ||
                !expected.IsRouteNeutral ||
                !MatchesSelectedOption(expected, actual))
                throw new ArgumentException("The chosen choices do not match the path metadata.", nameof(choices));
        }
    }

    /// <summary>
    /// Resolved choices that belong to no chosen branch are not checked here; only each chosen
    /// branch's own choices must find a matching selection.
    /// </summary>
    internal static void ValidateChosenBranches(
        ScriptRouteMetadata metadata,
        IReadOnlyList<string> branchIds,
        IReadOnlyList<ResolvedScriptChoiceDescriptor> choices)
    {
        foreach (var branchId in branchIds)
        {
            var branch = metadata.Branches.FirstOrDefault(candidate =>
                string.Equals(candidate.BranchId, branchId, StringComparison.Ordinal));
            if (branch is null)
                throw new ArgumentException("A chosen branch is not present in the route metadata.", nameof(branchIds));
            if (!branch.IsRouteNeutral)
                throw new ArgumentException("Route-affecting branch choices are not valid for a generated scenario.", nameof(branchIds));
            foreach (var choice in branch.Choices)
            {
                var selected = choices.FirstOrDefault(candidate =>
                    string.Equals(candidate.ChoiceId, choice.ChoiceId, StringComparison.Ordinal));
                if (selected is null || !MatchesSelectedOption(choice, selected))
                    throw new ArgumentException(
                        "Every branch choice must have one selected option from its metadata.", nameof(choices));
            }
        }
    }

    /// <summary>
    /// Only plan is null-checked; signatures are compared ordinally, so any change to a signature's
    /// casing or content fails the binding.
    /// </summary>
    internal static void ValidateScenarioBinding(FlightPlan plan, ResolvedScriptScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.RouteFamily != scenario.RouteFamily)
            throw new ArgumentException("The scenario route family must match the plan.", nameof(scenario));
        if (!string.Equals(plan.ScenarioSignature, scenario.ScenarioSignature, StringComparison.Ordinal))
            throw new ArgumentException("The scenario signature must match the plan.", nameof(scenario));
        // When source metadata is present, a chosen path must also be present and its ID must be
        // listed in that metadata; with no source metadata only family and signature are checked.
        if (scenario.SourceMetadata is not null &&
            (scenario.SourceMetadata.RouteFamily != plan.RouteFamily ||
             scenario.ChosenPathMetadata is null ||
             !scenario.SourceMetadata.Paths.Any(path =>
                 string.Equals(path.PathId, scenario.ChosenPathMetadata.PathId, StringComparison.Ordinal))))
            throw new ArgumentException("The resolved scenario metadata does not match the selected plan.", nameof(scenario));
        // This repeats the step and choice comparison against the scenario's own resolved lists,
        // catching a chosen path whose ID exists but whose contents differ.
        if (scenario.SourceMetadata is not null && scenario.ChosenPathMetadata is not null)
            ValidateExactPath(
                scenario.ChosenPathMetadata, scenario.RouteFamily, scenario.Steps, scenario.Choices);
    }

    internal static void ValidateBoundPlanContract(FlightPlan plan, ResolvedScriptScenario scenario)
    {
        // Unspecified skips the check; otherwise only Planetary counts as planetary, so a Space
        // script bound to a plan with DestinationIsPlanetary true throws.
        if (scenario.DestinationKind is not ScriptDestinationKind.Unspecified &&
            (scenario.DestinationKind == ScriptDestinationKind.Planetary) != plan.DestinationIsPlanetary)
            throw new ArgumentException(
                $"The script destination kind {scenario.DestinationKind} does not match the plan destination kind {(plan.DestinationIsPlanetary ? "Planetary" : "Space")}.",
                nameof(scenario));
        // A terminal boundary leg without waypoints is rejected just like a missing one.
        var terminal = plan.FindTerminalBoundaryLeg();
        if (terminal is null || terminal.Waypoints.Count == 0)
            throw new ArgumentException($"The {plan.RouteFamily} plan has no modeled terminal boundary leg.", nameof(plan));
    }

    /// <summary>
    /// Prefers the top-level path with the given ID; if none exists, the first chosen branch's copy
    /// is used. Every chosen branch must still offer the path. With no top-level match and no
    /// branch IDs, the result is null.
    /// </summary>
    internal static ScriptRoutePathMetadata FindChosenPath(
        ScriptRouteMetadata metadata,
        string pathId,
        IReadOnlyList<string> branchIds)
    {
        var path = metadata.Paths.FirstOrDefault(candidate =>
            string.Equals(candidate.PathId, pathId, StringComparison.Ordinal));
        foreach (var branchId in branchIds)
        {
            var branch = metadata.Branches.FirstOrDefault(candidate =>
                string.Equals(candidate.BranchId, branchId, StringComparison.Ordinal));
            if (branch is null)
                throw new ArgumentException("A chosen branch is not present in the route metadata.", nameof(branchIds));
            var corresponding = branch.Paths.FirstOrDefault(candidate =>
                string.Equals(candidate.PathId, pathId, StringComparison.Ordinal));
            if (corresponding is null)
                throw new ArgumentException("The chosen path is not an option of every chosen branch.", nameof(pathId));
            // The first match wins; later branches only confirm that they also contain the path.
            path ??= corresponding;
        }
        return path;
    }

    /// <summary>
    /// Flattens the plan's legs in order into locations that record the leg, the waypoint and its
    /// index within that leg, keeping only the first occurrence of each waypoint ID.
    /// </summary>
    internal static IReadOnlyList<ScenarioWaypointLocation> IndexSelectedCorridor(FlightPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var locations = new List<ScenarioWaypointLocation>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var leg in plan.Legs)
        {
            for (var index = 0; index < leg.Waypoints.Count; index++)
            {
                var waypoint = leg.Waypoints[index];
                // Waypoints at the origin port are skipped for every route family except
                // LocalToRemote; the match uses the == operator on the port identity type.
                if (plan.OriginPort is not null && waypoint.PortIdentity is not null &&
                    waypoint.PortIdentity == plan.OriginPort &&
                    plan.RouteFamily != FlightRouteFamily.LocalToRemote)
                    continue;
                // A repeated ID keeps its first location: legs [A,B] and [B,C] yield A(leg 1, 0),
                // B(leg 1, 1), C(leg 2, 1), where C's index counts within its own leg, not the
                // result list.
                if (identifiers.Add(waypoint.Id))
                    locations.Add(new ScenarioWaypointLocation(leg, waypoint, index));
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyCollection<ScenarioWaypointLocation>(locations);
    }

    /// <summary>
    /// Builds hash material from a fixed tag, the script ID, the seed and the path, branch and
    /// selected-choice fields, and returns its hex hash. Numbers use the invariant culture so the
    /// signature does not depend on locale. Branch order matters: ["a","b"] and ["b","a"] hash
    /// differently. Changing any field or its format changes every signature, so a plan whose
    /// ScenarioSignature was computed beforehand would no longer match in ValidateScenarioBinding.
    /// </summary>
    internal static string CreateSignature(
        ScriptRoutePathMetadata path,
        IReadOnlyList<string> branches,
        IReadOnlyList<ResolvedScriptChoiceDescriptor> choices,
        string scriptId,
        int deterministicSeed) =>
        WorldRevisionSeed.ComputeHashHex(WorldRevisionSeed.BuildMaterial(
            "resolved-script-signature-v6",
            scriptId ?? string.Empty,
            deterministicSeed.ToString(CultureInfo.InvariantCulture),
            path.PathId,
            path.RouteFamily.ToString(),
            path.DestinationKind.ToString(),
            string.Join(";", path.Steps.Select(step =>
                step.StepId + ":" + step.Order.ToString(CultureInfo.InvariantCulture) + ":" + step.Kind + ":" + step.StableKey)),
            string.Join(";", path.Choices.Select(choice =>
                choice.ChoiceId + ":" + choice.Order.ToString(CultureInfo.InvariantCulture) + ":" +
                (choice.IsRouteNeutral ? "neutral" : "route-affecting") + ":" +
                (choice.IsStructural ? "structural" : "typed") + ":" +
                string.Join(",", choice.OptionIds))),
            string.Join(",", branches ?? Array.Empty<string>()),
            string.Join(";", choices.Select(choice =>
                choice.ChoiceId + ":" + choice.Order.ToString(CultureInfo.InvariantCulture) + ":" +
                choice.SelectedOptionId + ":" +
                choice.SelectedOptionIndex.ToString(CultureInfo.InvariantCulture)))));

    /// <summary>
    /// Checks order and identity in one pass; with orders 1, 3, 3 the third entry throws, and the
    /// first entry is never compared for order.
    /// </summary>
    internal static void ValidateOrderedUnique<T>(IEnumerable<(int Order, T Value)> values, string description)
    {
        int? previous = null;
        var seen = new HashSet<T>();
        foreach (var value in values)
        {
            if (previous is not null && value.Order <= previous.Value)
                throw new ArgumentException($"The {description} order is not strictly increasing.", nameof(values));
            if (!seen.Add(value.Value))
                throw new ArgumentException($"The {description} contain a duplicate identity.", nameof(values));
            previous = value.Order;
        }
    }

    /// <summary>
    /// Every &amp;&amp; short-circuits, so the equal step and choice counts are proven before
    /// right.Steps[index] and right.Choices[index] are read.
    /// </summary>
    internal static bool EquivalentPath(ScriptRoutePathMetadata left, ScriptRoutePathMetadata right) =>
        left.RouteFamily == right.RouteFamily && left.DestinationKind == right.DestinationKind &&
        string.Equals(left.PathId, right.PathId, StringComparison.Ordinal) &&
        string.Equals(left.StructuralPathKey, right.StructuralPathKey, StringComparison.Ordinal) &&
        left.Steps.Count == right.Steps.Count && left.Choices.Count == right.Choices.Count &&
        left.Steps.Select((step, index) => EquivalentStep(step, right.Steps[index])).All(static value => value) &&
        left.Choices.Select((choice, index) => EquivalentChoice(choice, right.Choices[index])).All(static value => value);

    /// <summary>
    /// Ignores path ID, steps and route-neutral choices, so two paths with different steps can
    /// still share the same route intent.
    /// </summary>
    internal static bool EquivalentRouteIntent(ScriptRoutePathMetadata left, ScriptRoutePathMetadata right) =>
        left.RouteFamily == right.RouteFamily && left.DestinationKind == right.DestinationKind &&
        EquivalentRouteChoices(left.Choices, right.Choices);

    private static bool EquivalentRouteChoices(
        IReadOnlyList<ScriptChoiceDescriptor> left,
        IReadOnlyList<ScriptChoiceDescriptor> right)
    {
        // Route-neutral choices are filtered out on both sides, and the remaining choices are then
        // compared by position.
        var leftTyped = left.Where(static choice => !choice.IsRouteNeutral).ToArray();
        var rightTyped = right.Where(static choice => !choice.IsRouteNeutral).ToArray();
        return leftTyped.Length == rightTyped.Length &&
               leftTyped.Select((choice, index) => EquivalentChoice(choice, rightTyped[index])).All(static value => value);
    }

    /// <summary>
    /// Option IDs are compared in sequence, so [x, y] and [y, x] are different choices.
    /// </summary>
    internal static bool EquivalentChoice(ScriptChoiceDescriptor left, ScriptChoiceDescriptor right) =>
        string.Equals(left.ChoiceId, right.ChoiceId, StringComparison.Ordinal) && left.Order == right.Order &&
        left.IsRouteNeutral == right.IsRouteNeutral && left.IsStructural == right.IsStructural &&
        left.OptionIds.SequenceEqual(right.OptionIds, StringComparer.Ordinal);

    /// <summary>
    /// Compares a metadata step with a resolved step on ID, order, kind and stable key, all
    /// ordinally.
    /// </summary>
    private static bool EquivalentStep(ScriptStepDescriptor left, ResolvedScriptStepDescriptor right) =>
        string.Equals(left.StepId, right.StepId, StringComparison.Ordinal) && left.Order == right.Order &&
        string.Equals(left.Kind, right.Kind, StringComparison.Ordinal) &&
        string.Equals(left.StableKey, right.StableKey, StringComparison.Ordinal);

    /// <summary>
    /// Finds the first position of the selected option ID in the metadata options; a stated index
    /// of -1 accepts any position. With options [x, y], y at index 1 or -1 passes, y at index 0
    /// fails, and z always fails.
    /// </summary>
    private static bool MatchesSelectedOption(ScriptChoiceDescriptor source, ResolvedScriptChoiceDescriptor selected)
    {
        // A missing selection never matches, which is how ValidateChosenBranches rejects a branch
        // choice with no resolved counterpart.
        if (selected is null) return false;
        var selectedIndex = -1;
        for (var index = 0; index < source.OptionIds.Count; index++)
        {
            if (!string.Equals(source.OptionIds[index], selected.SelectedOptionId, StringComparison.Ordinal)) continue;
            selectedIndex = index;
            break;
        }
        return selectedIndex >= 0 && (selected.SelectedOptionIndex == -1 || selected.SelectedOptionIndex == selectedIndex);
    }

    private static bool EquivalentStep(ScriptStepDescriptor left, ScriptStepDescriptor right) =>
        string.Equals(left.StepId, right.StepId, StringComparison.Ordinal) && left.Order == right.Order &&
        string.Equals(left.Kind, right.Kind, StringComparison.Ordinal) &&
        string.Equals(left.StableKey, right.StableKey, StringComparison.Ordinal);

    /// <summary>
    /// Throws on the first repeat and stops reading; an empty sequence passes.
    /// </summary>
    private static void RequireUnique<T>(IEnumerable<T> values, string description)
    {
        var seen = new HashSet<T>();
        foreach (var value in values)
            if (!seen.Add(value))
                throw new ArgumentException($"Duplicate {description} are not allowed.", nameof(values));
    }

    /// <summary>
    /// Equal neighbours fail, so 1, 2, 2 throws, while gaps such as 1, 5, 9 are allowed; empty or
    /// single-element sequences pass.
    /// </summary>
    private static void RequireStrictOrder(IEnumerable<int> values, string description)
    {
        int? previous = null;
        foreach (var value in values)
        {
            if (previous is not null && value <= previous.Value)
                throw new ArgumentException($"The {description} order is not strictly increasing.", nameof(values));
            previous = value;
        }
    }
}
