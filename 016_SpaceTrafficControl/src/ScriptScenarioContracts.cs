/*
 * Defines the immutable contracts for scripted routes: path and branch metadata built from step
 * and choice descriptors, the scenario resolved from one chosen path, and the binding of a flight
 * plan to that scenario. Each constructor first checks identities and enum values through
 * FlightRouteContractValidation and passes incoming sequences through ScenarioContractCopy. It
 * then runs the matching ScenarioContractValidation check on the stored values, so a constructed
 * instance has passed its checks. Data moves from ScriptRouteMetadata into ResolvedScriptScenario,
 * which takes one path's steps and computes a signature. BoundFlightScenario then pairs that
 * scenario with a FlightPlan under a PlanScenarioIdentity and resolves typed event bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SpaceTrafficControl;

/// <summary>
/// Immutable identity of a flight plan together with its scenario signature.
/// </summary>
public sealed class PlanScenarioIdentity : IEquatable<PlanScenarioIdentity>
{
        /// <summary>
        /// Both parts are stored as returned by RequireIdentity, and equality and hashing below
        /// work on those stored values.
        /// </summary>
        public PlanScenarioIdentity(string planId, string scenarioSignature)
        {
                PlanId = FlightRouteContractValidation.RequireIdentity(planId, nameof(planId));
                ScenarioSignature = FlightRouteContractValidation.RequireIdentity(
                        scenarioSignature,
                        nameof(scenarioSignature));
        }

        public string PlanId { get; }
        public string ScenarioSignature { get; }

        /// <summary>
        /// Both parts are compared ordinally and case-sensitively, so "P1"/"S" and "p1"/"S" are
        /// different identities; a null argument gives false.
        /// </summary>
        public bool Equals(PlanScenarioIdentity? other)
                => other != null &&
                   string.Equals(PlanId, other.PlanId, StringComparison.Ordinal) &&
                   string.Equals(ScenarioSignature, other.ScenarioSignature, StringComparison.Ordinal);

        /// <summary>
        /// ReferenceEquals makes two nulls equal; a null left with a non-null right falls through
        /// to "?? false" and gives false.
        /// </summary>
        public static bool operator ==(PlanScenarioIdentity? left, PlanScenarioIdentity? right)
                => ReferenceEquals(left, right) || (left?.Equals(right) ?? false);

        public static bool operator !=(PlanScenarioIdentity? left, PlanScenarioIdentity? right)
                => !(left == right);

        public override bool Equals(object? obj) => Equals(obj as PlanScenarioIdentity);

        /// <summary>
        /// Uses ordinal string hashes so that the hash code agrees with the ordinal comparison in
        /// Equals.
        /// </summary>
        public override int GetHashCode()
                => HashCode.Combine(
                        StringComparer.Ordinal.GetHashCode(PlanId),
                        StringComparer.Ordinal.GetHashCode(ScenarioSignature));

        /// <summary>
        /// Plan "P1" with signature "S" renders as "P1/S"; this text is for display and is not
        /// parsed back anywhere in this code.
        /// </summary>
        public override string ToString() => PlanId + "/" + ScenarioSignature;
}

/// <summary>
/// Typed transport identity for a Script step.
/// </summary>
public sealed class ScriptStepDescriptor
{
        /// <summary>
        /// The order must be zero or more, and -1 throws. The step id is checked before the order
        /// and the kind after it, so with several bad arguments the step id is reported first.
        /// </summary>
        public ScriptStepDescriptor(string stepId, int order, string kind, string? stableKey = null)
        {
                StepId = FlightRouteContractValidation.RequireIdentity(stepId, nameof(stepId));
                if (order < 0) throw new ArgumentOutOfRangeException(nameof(order));
                Order = order;
                Kind = FlightRouteContractValidation.RequireIdentity(kind, nameof(kind));
                // The stable key is optional and is stored as Normalize returns it, which may be
                // null.
                StableKey = FlightRouteContractValidation.Normalize(stableKey);
        }

        /// <summary>Overload taking the kind before the order.</summary>
        public ScriptStepDescriptor(string stepId, string kind, int order, string? stableKey = null)
                : this(stepId, order, kind, stableKey)
        {
        }

        public string StepId { get; }
        public int Order { get; }
        public string Kind { get; }
        public string? StableKey { get; }
}

/// <summary>
/// Describes one choice point and its option ids; unless told otherwise it is marked route neutral
/// and not structural.
/// </summary>
public sealed class ScriptChoiceDescriptor
{
        public ScriptChoiceDescriptor(
                string choiceId,
                int order,
                IEnumerable<string> optionIds,
                bool isRouteNeutral = true,
                bool isStructural = false)
        {
                ChoiceId = FlightRouteContractValidation.RequireIdentity(choiceId, nameof(choiceId));
                // Same rule as for steps: a negative order throws ArgumentOutOfRangeException
                // after the choice id has been validated.
                if (order < 0) throw new ArgumentOutOfRangeException(nameof(order));
                Order = order;
                // The resolver falls back to OptionIds[0] when the graph made no selection for
                // this choice, so that path relies on at least one option being present.
                OptionIds = ScenarioContractCopy.RequiredStrings(optionIds, nameof(optionIds));
                IsRouteNeutral = isRouteNeutral;
                IsStructural = isStructural;
        }

        /// <summary>Overload taking the option ids before the order.</summary>
        public ScriptChoiceDescriptor(
                string choiceId,
                IEnumerable<string> optionIds,
                int order,
                bool isRouteNeutral = true,
                bool isStructural = false)
                : this(choiceId, order, optionIds, isRouteNeutral, isStructural)
        {
        }

        public string ChoiceId { get; }
        public int Order { get; }
        public IReadOnlyList<string> OptionIds { get; }
        public bool IsRouteNeutral { get; }
        public bool IsStructural { get; }
}

/// <summary>
/// Carries the same four values as ScriptStepDescriptor with the same checks.
/// ResolvedScriptScenario creates one of these for each step of the chosen path, in the same order
/// and with values unchanged.
/// </summary>
public sealed class ResolvedScriptStepDescriptor
{
        public ResolvedScriptStepDescriptor(string stepId, int order, string kind, string? stableKey = null)
        {
                StepId = FlightRouteContractValidation.RequireIdentity(stepId, nameof(stepId));
                if (order < 0) throw new ArgumentOutOfRangeException(nameof(order));
                Order = order;
                Kind = FlightRouteContractValidation.RequireIdentity(kind, nameof(kind));
                StableKey = FlightRouteContractValidation.Normalize(stableKey);
        }

        /// <summary>Overload taking the kind before the order.</summary>
        public ResolvedScriptStepDescriptor(
                string stepId,
                string kind,
                int order,
                string? stableKey = null)
                : this(stepId, order, kind, stableKey)
        {
        }

        public string StepId { get; }
        public int Order { get; }
        public string Kind { get; }
        public string? StableKey { get; }
}

public sealed class ResolvedScriptChoiceDescriptor
{
        /// <summary>
        /// The selected option index defaults to -1, meaning unknown. Nothing here checks it
        /// against the number of options on the matching ScriptChoiceDescriptor.
        /// </summary>
        public ResolvedScriptChoiceDescriptor(string choiceId, int order, string selectedOptionId, int selectedOptionIndex = -1)
        {
                ChoiceId = FlightRouteContractValidation.RequireIdentity(choiceId, nameof(choiceId));
                if (order < 0) throw new ArgumentOutOfRangeException(nameof(order));
                Order = order;
                SelectedOptionId = FlightRouteContractValidation.RequireIdentity(
                        selectedOptionId,
                        nameof(selectedOptionId));
                // Only values below -1 are rejected, so -1, 0, 1 and any larger index are
                // accepted.
                if (selectedOptionIndex < -1) throw new ArgumentOutOfRangeException(nameof(selectedOptionIndex));
                SelectedOptionIndex = selectedOptionIndex;
        }

        /// <summary>Overload taking the selected option id before the order.</summary>
        public ResolvedScriptChoiceDescriptor(
                string choiceId,
                string selectedOptionId,
                int order,
                int selectedOptionIndex = -1)
                : this(choiceId, order, selectedOptionId, selectedOptionIndex)
        {
        }

        public string ChoiceId { get; }
        public int Order { get; }

        /// <summary>Stable option identity.</summary>
        public string SelectedOptionId { get; }

        /// <summary>Zero-based index of <see cref="SelectedOptionId"/>, or -1 when unknown.</summary>
        public int SelectedOptionIndex { get; }
}

/// <summary>
/// One route path: a required list of steps, an optional list of choices, a route family and a
/// destination kind.
/// </summary>
public sealed class ScriptRoutePathMetadata
{
        public ScriptRoutePathMetadata(
                string pathId,
                FlightRouteFamily routeFamily,
                IEnumerable<ScriptStepDescriptor> steps,
                IEnumerable<ScriptChoiceDescriptor>? choices = null,
                string? structuralPathKey = null,
                ScriptDestinationKind destinationKind = ScriptDestinationKind.Any)
        {
                PathId = FlightRouteContractValidation.RequireIdentity(pathId, nameof(pathId));
                // Both enums must be defined values before anything is stored.
                FlightRouteContractValidation.RequireDefined(routeFamily, nameof(routeFamily));
                FlightRouteContractValidation.RequireDefined(destinationKind, nameof(destinationKind));
                RouteFamily = routeFamily;
                DestinationKind = destinationKind;
                Steps = ScenarioContractCopy.Required(steps, nameof(steps));
                // A null choices argument is allowed here, unlike the steps, which go through
                // Required.
                Choices = ScenarioContractCopy.Copy(choices);
                StructuralPathKey = FlightRouteContractValidation.Normalize(structuralPathKey);
                // Path validation runs last, so it sees the stored lists rather than the caller's
                // sequences.
                ScenarioContractValidation.ValidatePath(RouteFamily, Steps, Choices);
        }

        public string PathId { get; }
        public FlightRouteFamily RouteFamily { get; }
        public ScriptDestinationKind DestinationKind { get; }
        public IReadOnlyList<ScriptStepDescriptor> Steps { get; }
        public IReadOnlyList<ScriptChoiceDescriptor> Choices { get; }
        /// <summary>
        /// Internal only; the resolver uses a graph-side structural key instead when it builds a
        /// scenario.
        /// </summary>
        internal string? StructuralPathKey { get; }
}

/// <summary>Metadata for one selectable branch across route paths.</summary>
public sealed class ScriptRouteBranchMetadata
{
        public ScriptRouteBranchMetadata(
                string branchId,
                IEnumerable<ScriptRoutePathMetadata> paths,
                IEnumerable<ScriptChoiceDescriptor>? choices = null,
                bool isRouteNeutral = true)
        {
                // The branch id is validated before the paths, so a bad id is reported first.
                BranchId = FlightRouteContractValidation.RequireIdentity(branchId, nameof(branchId));
                Paths = ScenarioContractCopy.Required(paths, nameof(paths));
                Choices = ScenarioContractCopy.Copy(choices);
                IsRouteNeutral = isRouteNeutral;
                // Validation receives the neutrality flag, so the same paths and choices can pass
                // or fail depending on IsRouteNeutral.
                ScenarioContractValidation.ValidateBranch(Paths, Choices, IsRouteNeutral);
        }

        public string BranchId { get; }
        public IReadOnlyList<ScriptRoutePathMetadata> Paths { get; }

        /// <summary>Alias for <see cref="Paths"/>.</summary>
        public IReadOnlyList<ScriptRoutePathMetadata> Options => Paths;

        public IReadOnlyList<ScriptChoiceDescriptor> Choices { get; }
        public bool IsRouteNeutral { get; }
}

/// <summary>
/// Top-level route metadata for a Script, holding its paths and the branches that group them;
/// ResolvedScriptScenario and the resolver read from it.
/// </summary>
public sealed class ScriptRouteMetadata
{
        public ScriptRouteMetadata(
                FlightRouteFamily routeFamily,
                IEnumerable<ScriptRoutePathMetadata> paths,
                IEnumerable<ScriptRouteBranchMetadata>? branches = null)
        {
                FlightRouteContractValidation.RequireDefined(routeFamily, nameof(routeFamily));
                RouteFamily = routeFamily;
                Paths = ScenarioContractCopy.Required(paths, nameof(paths));
                // The metadata's destination kind is the first path's. For example, if the first
                // path has kind X and later paths differ, the metadata still reports X, and an
                // empty path list gives Any.
                DestinationKind = Paths.Count == 0 ? ScriptDestinationKind.Any : Paths[0].DestinationKind;
                Branches = ScenarioContractCopy.Copy(branches);
                // Runs after every property is set, so it checks the stored family, paths and
                // branches together.
                ScenarioContractValidation.ValidateMetadata(RouteFamily, Paths, Branches);
        }

        /// <summary>Overload taking the paths before the route family.</summary>
        public ScriptRouteMetadata(
                IEnumerable<ScriptRoutePathMetadata> paths,
                FlightRouteFamily routeFamily,
                IEnumerable<ScriptRouteBranchMetadata>? branches = null)
                : this(routeFamily, paths, branches)
        {
        }

        public FlightRouteFamily RouteFamily { get; }
        public ScriptDestinationKind DestinationKind { get; }
        public IReadOnlyList<ScriptRoutePathMetadata> Paths { get; }
        public IReadOnlyList<ScriptRouteBranchMetadata> Branches { get; }
}

/// <summary>
/// A resolved scenario is either built from given steps and choices by the first constructor, or
/// derived from route metadata by the second. CreateFromSelectedConversationPath uses the first
/// constructor and then sets the metadata links through init.
/// </summary>
public sealed class ResolvedScriptScenario
{
        public ResolvedScriptScenario(
                string scenarioSignature,
                FlightRouteFamily routeFamily,
                IEnumerable<ResolvedScriptStepDescriptor> steps,
                IEnumerable<ResolvedScriptChoiceDescriptor> choices,
                string? chosenPathId = null,
                IEnumerable<string>? chosenBranchIds = null,
                string? scriptId = null,
                int deterministicSeed = 0,
                ScriptDestinationKind destinationKind = ScriptDestinationKind.Any)
        {
                // Here the signature is taken as given and never recomputed. SourceMetadata and
                // ChosenPathMetadata stay null unless an object initializer inside this class sets
                // them.
                ScenarioSignature = FlightRouteContractValidation.RequireIdentity(
                        scenarioSignature,
                        nameof(scenarioSignature));
                FlightRouteContractValidation.RequireDefined(routeFamily, nameof(routeFamily));
                FlightRouteContractValidation.RequireDefined(destinationKind, nameof(destinationKind));
                RouteFamily = routeFamily;
                DestinationKind = destinationKind;
                Steps = ScenarioContractCopy.Required(steps, nameof(steps));
                Choices = ScenarioContractCopy.Copy(choices);
                ChosenPathId = FlightRouteContractValidation.Normalize(chosenPathId);
                // A null chosenBranchIds becomes an empty array before the check, so null means
                // "no branches" rather than an error.
                ChosenBranchIds = ScenarioContractCopy.RequiredStrings(
                        chosenBranchIds ?? Array.Empty<string>(),
                        nameof(chosenBranchIds));
                ScriptId = FlightRouteContractValidation.Normalize(scriptId);
                DeterministicSeed = deterministicSeed;
                ScenarioContractValidation.ValidatePath(RouteFamily, Steps, Choices);
                // Runs after ValidatePath, so path-level errors are reported before errors about
                // chosen descriptors.
                ScenarioContractValidation.ValidateChosenDescriptors(Choices, ChosenBranchIds);
        }

        /// <summary>
        /// Resolves the scenario from route metadata and the chosen path and branch identities.
        /// </summary>
        public ResolvedScriptScenario(
                ScriptRouteMetadata metadata,
                string chosenPathId,
                IEnumerable<string> chosenBranchIds,
                IEnumerable<ResolvedScriptChoiceDescriptor>? choices = null,
                string? scenarioSignature = null,
                string? scriptId = null,
                int deterministicSeed = 0)
        {
                // The metadata constructor: it locates the chosen path, derives the steps from it
                // and computes the signature itself.
                SourceMetadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
                ChosenPathId = FlightRouteContractValidation.RequireIdentity(
                        chosenPathId,
                        nameof(chosenPathId));
                ChosenBranchIds = ScenarioContractCopy.RequiredStrings(
                        chosenBranchIds ?? Array.Empty<string>(),
                        nameof(chosenBranchIds));
                // The branch ids are also passed to the search; a null result throws
                // ArgumentException naming chosenPathId.
                ChosenPathMetadata = ScenarioContractValidation.FindChosenPath(
                        metadata,
                        ChosenPathId,
                        ChosenBranchIds);
                if (ChosenPathMetadata == null)
                {
                        throw new ArgumentException(
                                "The selected path is not present in the route metadata.",
                                nameof(chosenPathId));
                }

                // Route family and destination kind come from the chosen path, not from the
                // metadata as a whole.
                RouteFamily = ChosenPathMetadata.RouteFamily;
                DestinationKind = ChosenPathMetadata.DestinationKind;
                Choices = ScenarioContractCopy.Copy(choices);
                // Branch choices are checked against the full metadata before any steps are built.
                ScenarioContractValidation.ValidateChosenBranches(metadata, ChosenBranchIds, Choices);
                // Each metadata step becomes one resolved step with the same id, order, kind and
                // stable key, in the same order.
                Steps = new ReadOnlyCollection<ResolvedScriptStepDescriptor>(
                        ChosenPathMetadata.Steps
                                .Select(step => new ResolvedScriptStepDescriptor(
                                        step.StepId,
                                        step.Order,
                                        step.Kind,
                                        step.StableKey))
                                .ToArray());

                ScriptId = FlightRouteContractValidation.Normalize(scriptId);
                // The signature is derived from the chosen path, the branch ids, the choices, the
                // script id and the seed, so changing any of them gives a different scenario
                // identity.
                var resolvedSignature = ScenarioContractValidation.CreateSignature(
                        ChosenPathMetadata,
                        ChosenBranchIds,
                        Choices,
                        ScriptId,
                        deterministicSeed);
                // A null signature skips the check. A non-null one that differs ordinally throws,
                // and in either case the stored value is the computed one.
                if (scenarioSignature != null &&
                    !string.Equals(scenarioSignature, resolvedSignature, StringComparison.Ordinal))
                {
                        throw new ArgumentException(
                                "The supplied scenario signature does not match the immutable scenario content.",
                                nameof(scenarioSignature));
                }

                ScenarioSignature = resolvedSignature;
                DeterministicSeed = deterministicSeed;
                ScenarioContractValidation.ValidatePath(RouteFamily, Steps, Choices);
                ScenarioContractValidation.ValidateChosenDescriptors(Choices, ChosenBranchIds);
                // Runs last, after the derived steps and choices are stored, to compare them with
                // the chosen path metadata.
                ScenarioContractValidation.ValidateExactPath(ChosenPathMetadata, RouteFamily, Steps, Choices);
        }

        /// <summary>Factory form of the metadata constructor.</summary>
        public static ResolvedScriptScenario Resolve(
                ScriptRouteMetadata metadata,
                string chosenPathId,
                IEnumerable<string> chosenBranchIds,
                IEnumerable<ResolvedScriptChoiceDescriptor>? choices = null,
                string? scenarioSignature = null,
                string? scriptId = null,
                int deterministicSeed = 0)
                => new(metadata, chosenPathId, chosenBranchIds, choices, scenarioSignature,
                        scriptId, deterministicSeed);

        /// <summary>
        /// Builds a scenario from a path projected from the graph. chosenConversationPathId becomes
        /// ChosenPathId and may differ from selectedPath.PathId, while RouteIntentPathId reports
        /// the path's own id.
        /// </summary>
        internal static ResolvedScriptScenario CreateFromSelectedConversationPath(
                ScriptRouteMetadata sourceMetadata,
                ScriptRoutePathMetadata selectedPath,
                string chosenConversationPathId,
                IEnumerable<string> chosenBranchIds,
                IEnumerable<ResolvedScriptChoiceDescriptor> choices,
                string scriptId,
                int deterministicSeed)
        {
                if (sourceMetadata is null) throw new ArgumentNullException(nameof(sourceMetadata));
                if (selectedPath is null) throw new ArgumentNullException(nameof(selectedPath));

                var steps = selectedPath.Steps
                        .Select(step => new ResolvedScriptStepDescriptor(
                                step.StepId,
                                step.Order,
                                step.Kind,
                                step.StableKey))
                        .ToArray();
                // Unlike the public constructors, choices are required here and go through
                // Required instead of Copy.
                var choiceCopy = ScenarioContractCopy.Required(choices, nameof(choices));
                var chosenBranchIdCopy = ScenarioContractCopy.RequiredStrings(
                        chosenBranchIds ?? Array.Empty<string>(),
                        nameof(chosenBranchIds));
                // The signature is computed here from the projected path and handed to the direct
                // constructor, which stores it as given.
                var signature = ScenarioContractValidation.CreateSignature(
                        selectedPath,
                        chosenBranchIdCopy,
                        choiceCopy,
                        scriptId,
                        deterministicSeed);
                // The object initializer runs after the constructor's validation. The private init
                // setters allow only code in this class to attach the source metadata and chosen
                // path.
                return new ResolvedScriptScenario(
                        signature,
                        selectedPath.RouteFamily,
                        steps,
                        choiceCopy,
                        chosenConversationPathId,
                        chosenBranchIdCopy,
                        scriptId,
                        deterministicSeed,
                        selectedPath.DestinationKind)
                {
                        SourceMetadata = sourceMetadata,
                        ChosenPathMetadata = selectedPath
                };
        }

        public string ScenarioSignature { get; }

        /// <summary>Identity of the Script the scenario was resolved from.</summary>
        public string? ScriptId { get; }

        /// <summary>Alias for <see cref="ScriptId"/>.</summary>
        public string? SelectedScriptIdentity => ScriptId;
        public int DeterministicSeed { get; }
        public FlightRouteFamily RouteFamily { get; }
        public ScriptDestinationKind DestinationKind { get; }
        public string? ChosenPathId { get; }
        /// <summary>
        /// When chosen path metadata is attached, its PathId wins. For example, the resolver may
        /// store a structural key "k" as ChosenPathId while this still reports the projected path's
        /// id.
        /// </summary>
        public string? RouteIntentPathId => ChosenPathMetadata?.PathId ?? ChosenPathId;
        public IReadOnlyList<string> ChosenBranchIds { get; }
        public IReadOnlyList<ResolvedScriptStepDescriptor> Steps { get; }
        public IReadOnlyList<ResolvedScriptChoiceDescriptor> Choices { get; }
        /// <summary>
        /// Set only by the metadata constructor or through init in
        /// CreateFromSelectedConversationPath; otherwise null.
        /// </summary>
        public ScriptRouteMetadata? SourceMetadata { get; private init; }
        public ScriptRoutePathMetadata? ChosenPathMetadata { get; private init; }
}

/// <summary>
/// Binds a flight plan to its resolved scenario; construction validates the pair.
/// </summary>
public sealed class BoundFlightScenario
{
        /// <summary>
        /// Binds without executable elements, so the checks of the selected executable path and of
        /// the typed event bindings are skipped.
        /// </summary>
        public BoundFlightScenario(FlightPlan flightPlan, ResolvedScriptScenario scenario)
                : this(flightPlan, scenario, executableElements: null, requireSelectedPath: false)
        {
        }

        /// <summary>
        /// Requires executable elements: although the parameter type is nullable, a null argument
        /// throws ArgumentNullException in the private constructor.
        /// </summary>
        public BoundFlightScenario(
                FlightPlan flightPlan,
                ResolvedScriptScenario scenario,
                IEnumerable<ScriptElement>? executableElements)
                : this(flightPlan, scenario, executableElements, requireSelectedPath: true)
        {
        }

        /// <summary>
        /// The order of steps matters. First come null checks and the binding check, then the
        /// optional check of the selected path, then the identity. After that the route catalog is
        /// checked under that identity, then typed events are bound and, when strict, checked, and
        /// the bound plan contract is validated last.
        /// </summary>
        private BoundFlightScenario(
                FlightPlan flightPlan,
                ResolvedScriptScenario scenario,
                IEnumerable<ScriptElement>? executableElements,
                bool requireSelectedPath)
        {
                FlightPlan = flightPlan ?? throw new ArgumentNullException(nameof(flightPlan));
                Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
                ScenarioContractValidation.ValidateScenarioBinding(FlightPlan, Scenario);
                // The sequence is materialized once, so every consumer below sees the same array;
                // it stays null when no elements were given.
                var elements = executableElements?.ToArray();
                if (requireSelectedPath)
                {
                        ScriptActivationContractValidation.ValidateSelectedExecutablePath(
                                FlightPlan,
                                Scenario,
                                elements ?? throw new ArgumentNullException(nameof(executableElements)));
                }
                // PlanId comes from GetPlanId and is not read from the scenario; it is paired with
                // the scenario's signature into the identity.
                PlanId = FlightRouteContractValidation.GetPlanId(FlightPlan);
                ScenarioSignature = Scenario.ScenarioSignature;
                Identity = new PlanScenarioIdentity(PlanId, ScenarioSignature);
                ScriptActivationContractValidation.ValidateRouteCatalog(
                        FlightPlan,
                        Identity,
                        FlightPlan.RouteCatalog);
                // Binding runs in both modes; in the non-strict mode the elements passed in are
                // null.
                BoundTypedEvents = ScriptTypedEventBindingResolver.Bind(
                        Identity,
                        FlightPlan,
                        Scenario,
                        elements);
                if (requireSelectedPath)
                {
                        ScriptActivationContractValidation.ValidateTypedEventBindings(
                                FlightPlan,
                                Identity,
                                Scenario,
                                elements,
                                BoundTypedEvents);
                }
                // Runs after every property is set, so the final plan-versus-scenario check covers
                // the complete binding.
                ScenarioContractValidation.ValidateBoundPlanContract(FlightPlan, Scenario);
        }

        /// <summary>Overload taking the scenario before the flight plan.</summary>
        public BoundFlightScenario(ResolvedScriptScenario scenario, FlightPlan flightPlan)
                : this(flightPlan, scenario)
        {
        }

        /// <summary>
        /// The two-argument Bind overloads use the non-strict path; only the overload with
        /// executable elements validates the selected path and the typed events.
        /// </summary>
        public static BoundFlightScenario Bind(FlightPlan flightPlan, ResolvedScriptScenario scenario)
                => new(flightPlan, scenario);

        public static BoundFlightScenario Bind(
                FlightPlan flightPlan,
                ResolvedScriptScenario scenario,
                IEnumerable<ScriptElement> executableElements)
                => new(flightPlan, scenario, executableElements);

        public static BoundFlightScenario Bind(ResolvedScriptScenario scenario, FlightPlan flightPlan)
                => new(flightPlan, scenario);

        public FlightPlan FlightPlan { get; }
        public FlightPlanRouteCatalog RouteCatalog => FlightPlan.RouteCatalog;
        public ResolvedScriptScenario Scenario { get; }
        public PlanScenarioIdentity Identity { get; }
        public string PlanId { get; }
        public string ScenarioSignature { get; }
        public FlightRouteFamily RouteFamily => FlightPlan.RouteFamily;
        public IReadOnlyList<BoundScriptTypedEvent> BoundTypedEvents { get; }

        /// <summary>Alias for <see cref="BoundTypedEvents"/>.</summary>
        public IReadOnlyList<BoundScriptTypedEvent> TypedEvents => BoundTypedEvents;

        /// <summary>
        /// Uses the ordinal equality of PlanScenarioIdentity, so a null argument gives false.
        /// </summary>
        public bool Matches(PlanScenarioIdentity identity) => Identity.Equals(identity);

        /// <summary>Returns the exact transport binding chosen for a concrete script step.</summary>
        public BoundScriptTypedEvent? FindTypedEvent(string stepId)
                => BoundTypedEvents.FirstOrDefault(binding =>
                        string.Equals(binding.StepId, stepId, StringComparison.Ordinal));
}
