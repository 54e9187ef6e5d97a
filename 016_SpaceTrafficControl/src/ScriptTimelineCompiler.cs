/*
 * Builds an immutable ScriptTimeline from a resolved scenario and its selected executable path,
 * one entry per scenario step. Compile checks the path and its typed-event bindings, then walks
 * the steps in order, choosing each element's entry kind and completion mode and, for typed events
 * only, a timing. Travel timings are chained: each travel event's window is measured from the
 * cumulative values of the previous travel event, so travel targets must appear in nondecreasing
 * plan order. Hold and inspection timings sample the policy's fixed ranges. Every sample comes
 * from a Random seeded from a key built from the seed, plan, scenario, step and event marker.
 */
using System.Globalization;

namespace SpaceTrafficControl;

/// <summary>Stateless construction of immutable script timelines.</summary>
internal static class ScriptTimelineCompiler
{
    /// <summary>
    /// Uses no flight plan, the scenario's own seed and the default policy. Without a plan, any
    /// travel event fails in CompileTravelTiming, because travel timing needs the plan's duration.
    /// </summary>
    internal static ScriptTimeline Compile(PlanScenarioIdentity identity,
        ResolvedScriptScenario scenario,
        IEnumerable<ScriptElement> executableElements)
        => Compile(identity, scenario, executableElements, null,
            scenario.DeterministicSeed, ScriptTimelineTimingPolicy.Default);

    /// <summary>
    /// The order is argument checks, then path shape and validation, then bound-scenario matching
    /// and binding resolution, and only then the per-step loop. Every entry is built before the
    /// timeline is constructed.
    /// </summary>
    internal static ScriptTimeline Compile(PlanScenarioIdentity identity,
        ResolvedScriptScenario scenario,
        IEnumerable<ScriptElement> executableElements,
        FlightPlan? flightPlan,
        int deterministicSeed,
        ScriptTimelineTimingPolicy? timingPolicy = null,
        BoundFlightScenario? boundScenario = null)
    {
        if (identity == null)
            throw new ArgumentNullException(nameof(identity));
        if (scenario == null)
            throw new ArgumentNullException(nameof(scenario));
        if (executableElements == null)
            throw new ArgumentNullException(nameof(executableElements));
        // An explicit null policy also falls back to the default, not just an omitted argument.
        timingPolicy ??= ScriptTimelineTimingPolicy.Default;

        // The path is materialized once so that its indexes line up with scenario.Steps and the
        // enumerable is not enumerated twice.
        ScriptElement[] selectedPath = executableElements.ToArray();
        if (selectedPath.Length != scenario.Steps.Count)
        {
            throw new ArgumentException(
                "The selected executable path must contain one element for every resolved scenario step.",
                nameof(executableElements));
        }

        ScriptActivationContractValidation.ValidateSelectedExecutablePath(
            flightPlan, scenario, selectedPath);

        // A bound scenario must match the identity. Its plan id is compared only when a flight
        // plan is also supplied.
        if (boundScenario != null
            && (!boundScenario.Matches(identity)
            || (flightPlan != null
            && !string.Equals(boundScenario.FlightPlan.PlanId,
                flightPlan.PlanId, StringComparison.Ordinal))))
        {
            throw new ArgumentException(
                "The supplied bound scenario does not match the timeline identity or plan.",
                nameof(boundScenario));
        }

        // Bindings carried by a bound scenario are used as given. Otherwise they are resolved now
        // from the selected path.
        IReadOnlyList<BoundScriptTypedEvent> typedBindings =
            boundScenario?.BoundTypedEvents
            ?? ScriptTypedEventBindingResolver.Bind(identity, flightPlan,
                scenario, selectedPath);
        // Binding validation is skipped only when there are no bindings and the path holds no
        // typed event.
        if (typedBindings.Count > 0 || selectedPath.Any(element => element is ScriptTypedEvent))
        {
            ScriptActivationContractValidation.ValidateTypedEventBindings(
                flightPlan, identity, scenario, selectedPath, typedBindings);
        }

        // ToDictionary throws on a duplicate Order, so two bindings for one step fail here.
        IReadOnlyDictionary<int, BoundScriptTypedEvent> bindingByOrder =
            typedBindings.ToDictionary(binding => binding.Order);
        var entries = new ScriptTimelineEntry[selectedPath.Length];
        // Holds this state across iterations. It is updated only after travel events, so holds and
        // inspections between two travels do not affect the second travel's baseline.
        ScriptTimelineTiming? previousTravelTiming = null;

        for (var index = 0; index < selectedPath.Length; index++)
        {
            ResolvedScriptStepDescriptor step = scenario.Steps[index];
            // Steps must be numbered 0..n-1 in path order, because the binding lookup and the
            // entry slot both use the loop index.
            if (step.Order != index)
            {
                throw new ArgumentException(
                    "Resolved scenario steps must have contiguous selected-path order.",
                    nameof(scenario));
            }

            ScriptElement element = selectedPath[index];
            ScriptTypedEvent? typedEvent = element as ScriptTypedEvent;
            BoundScriptTypedEvent? typedEventBinding = null;
            // A binding is required only for typed events. A binding stored at the order of an
            // untyped element is ignored.
            if (typedEvent != null && !bindingByOrder.TryGetValue(
                index, out typedEventBinding))
            {
                throw new ArgumentException(
                    "Every typed event must have one immutable selected-plan binding before activation.",
                    nameof(executableElements));
            }

            ScriptTimelineEntryKind kind = GetEntryKind(element, typedEvent);
            // A typed event waits on an external event and a plain ScriptLine becomes a speech
            // task. Anything else, such as a delay or a structural element, completes trivially.
            ScriptTimelineCompletionMode completion =
                typedEvent is not null
                    ? ScriptTimelineCompletionMode.ExternalEvent
                    : element is ScriptLine
                        ? ScriptTimelineCompletionMode.SpeechTask
                        : ScriptTimelineCompletionMode.Trivial;
            // Speech, delay and structural entries carry no timing.
            ScriptTimelineTiming? timing = typedEvent is null
                ? null
                : CompileTiming(identity, step, typedEvent, typedEventBinding,
                    flightPlan, deterministicSeed, timingPolicy,
                    previousTravelTiming);
            if (typedEvent is not null
                && typedEvent.Kind == ScriptTypedEventKind.Travel)
            {
                // For the sequence Travel A, Hold, Travel B, travel B is measured from A's
                // cumulative values.
                previousTravelTiming = timing;
            }

            // Travel and hold events never yield a speech line. Any other element is used as one
            // only if it is a ScriptLine.
            ScriptLine? speechLine = typedEvent?.Kind is ScriptTypedEventKind.Travel
                or ScriptTypedEventKind.Hold
                ? null
                : element as ScriptLine;
            // Travel and hold targets come from the binding, which is non-null here because typed
            // events without a binding were rejected above. Speech lines resolve their target
            // against the plan, and everything else has none.
            ScenarioWaypointLocation? resolvedTargetLocation =
                typedEvent?.Kind is ScriptTypedEventKind.Travel
                    or ScriptTypedEventKind.Hold
                    ? typedEventBinding!.TargetLocation
                    : speechLine == null
                        ? null
                        : ScriptActivationContractValidation
                            .ResolveSpeechRouteTarget(flightPlan, speechLine);
            // Each entry repeats the timeline's identity, script id and path id, which the
            // ScriptTimeline constructor requires to match.
            entries[index] = new ScriptTimelineEntry(identity,
                scenario.ScriptId, scenario.ChosenPathId, step, element, kind,
                completion, typedEvent, timing, typedEventBinding,
                resolvedTargetLocation);
        }

        // The constructor rechecks contiguous order and matching identity, and rejects duplicate
        // step ids.
        return new ScriptTimeline(identity, scenario.ScriptId,
            scenario.ChosenPathId, entries);
    }

    /// <summary>
    /// The typed-event kind wins. Otherwise a ScriptLine becomes Speech, a ScriptDelay becomes
    /// Delay, and anything else becomes Structural.
    /// </summary>
    private static ScriptTimelineEntryKind GetEntryKind(
        ScriptElement element, ScriptTypedEvent? typedEvent)
        => typedEvent?.Kind switch
        {
            ScriptTypedEventKind.Travel => ScriptTimelineEntryKind.Travel,
            ScriptTypedEventKind.Hold => ScriptTimelineEntryKind.Hold,
            ScriptTypedEventKind.Inspection => ScriptTimelineEntryKind.Inspection,
            _ => element is ScriptLine
                ? ScriptTimelineEntryKind.Speech
                : element is ScriptDelay
                    ? ScriptTimelineEntryKind.Delay
                    : ScriptTimelineEntryKind.Structural
        };

    private static ScriptTimelineTiming CompileTiming(
        PlanScenarioIdentity identity, ResolvedScriptStepDescriptor step,
        ScriptTypedEvent typedEvent,
        BoundScriptTypedEvent? typedEventBinding,
        FlightPlan? flightPlan, int deterministicSeed,
        ScriptTimelineTimingPolicy timingPolicy,
        ScriptTimelineTiming? previousTravelTiming)
    {
        // Hold events need this check here because they do not pass through CompileTravelTiming,
        // which repeats it for travel.
        if ((typedEvent.Kind == ScriptTypedEventKind.Travel
             || typedEvent.Kind == ScriptTypedEventKind.Hold)
            && (typedEventBinding == null || !typedEventBinding.HasRouteTarget))
        {
            throw new ArgumentException(
                "Travel and contextual hold events require one immutable selected-plan location binding.",
                nameof(typedEventBinding));
        }

        // Only travel timing uses the plan and the previous travel. Holds and inspections sample
        // policy ranges under separate source tags and get no cumulative values.
        return typedEvent.Kind switch
        {
            ScriptTypedEventKind.Travel => CompileTravelTiming(identity, step,
                typedEvent, typedEventBinding!, flightPlan, deterministicSeed,
                previousTravelTiming),
            ScriptTypedEventKind.Hold => SampleTiming(
                timingPolicy.HoldNominalDuration,
                timingPolicy.HoldMinimumDuration,
                timingPolicy.HoldMaximumDuration, identity, step, typedEvent,
                deterministicSeed, "script-timeline-hold-v1"),
            ScriptTypedEventKind.Inspection => SampleTiming(
                timingPolicy.OperationNominalDuration,
                timingPolicy.OperationMinimumDuration,
                timingPolicy.OperationMaximumDuration, identity, step, typedEvent,
                deterministicSeed, "script-timeline-operation-v1"),
            _ => throw new ArgumentOutOfRangeException(nameof(typedEvent))
        };
    }

    private static ScriptTimelineTiming CompileTravelTiming(
        PlanScenarioIdentity identity, ResolvedScriptStepDescriptor step,
        ScriptTypedEvent typedEvent, BoundScriptTypedEvent typedEventBinding,
        FlightPlan? flightPlan, int deterministicSeed,
        ScriptTimelineTiming? previousTravelTiming)
    {
        if (typedEventBinding == null || !typedEventBinding.HasRouteTarget)
        {
            throw new ArgumentException(
                "Travel timing requires one immutable selected-plan target binding.",
                nameof(typedEventBinding));
        }

        // Both a missing plan and a plan without a planned duration end here.
        TimeSpan routeDuration = flightPlan?.PlannedDuration
            ?? throw new ArgumentException(
                "Travel timing requires a complete bound route duration.",
                nameof(flightPlan));
        // The pattern extracts the leg, the waypoint and the target position, and rejects any that
        // is null as well as a non-finite position.
        if (typedEventBinding.LegSequence is not int legSequence
            || typedEventBinding.WaypointIndex is not int waypointIndex
            || typedEventBinding.TargetWaypoint?.Position is not Navigation.NavigationPosition targetPosition
            || !targetPosition.IsFinite)
        {
            throw new ArgumentException(
                "Travel timing requires a finite bound-plan target position.",
                nameof(typedEventBinding));
        }

        TimeSpan? targetElapsed = flightPlan?.EstimateElapsedToWaypoint(
            legSequence, waypointIndex);
        if (targetElapsed == null)
        {
            throw new ArgumentException(
                "Travel timing requires a finite elapsed target position.",
                nameof(typedEventBinding));
        }
        // The target's estimated elapsed time must lie within the route's planned duration.
        if (targetElapsed.Value > routeDuration)
        {
            throw new ArgumentException(
                "A travel target cannot lie beyond the bound route duration.",
                nameof(typedEventBinding));
        }

        // The previous travel's cumulative nominal duration equals its target's elapsed time, or
        // zero for the first travel.
        TimeSpan previousElapsed = previousTravelTiming?.CumulativeNominalDuration
            ?? TimeSpan.Zero;
        // For example, if the previous target was at 20 min, a target estimated at 15 min is
        // rejected.
        if (targetElapsed.Value < previousElapsed)
        {
            throw new ArgumentException(
                "Travel targets must have monotonic bound-plan positions.",
                nameof(typedEventBinding));
        }

        // A zero-length route gives position 0 instead of dividing by zero.
        double routePosition = routeDuration.Ticks == 0
            ? 0d
            : (double)targetElapsed.Value.Ticks / routeDuration.Ticks;
        double previousRoutePosition = previousTravelTiming?.RoutePosition ?? 0d;
        // The route position must not fall behind the previous travel's position and must not pass
        // the route end.
        if (!double.IsFinite(routePosition) || routePosition < previousRoutePosition
            || routePosition > 1d)
        {
            throw new ArgumentException(
                "Travel targets must have finite monotonic route positions.",
                nameof(typedEventBinding));
        }

        // Uncertainty widens the route duration equally in both directions. Without a plan value
        // it is zero, so the minimum and maximum equal the nominal duration.
        TimeSpan estimateUncertainty = flightPlan?.DurationUncertainty ?? TimeSpan.Zero;
        // The subtraction floors at zero, so an uncertainty larger than the route yields a zero
        // minimum.
        TimeSpan minimumRouteDuration = SubtractDuration(routeDuration, estimateUncertainty);
        TimeSpan maximumRouteDuration = AddDuration(routeDuration, estimateUncertainty);
        // The target's elapsed time is scaled to the shortest and longest routes. Example: a 100
        // min route with 10 min uncertainty and a target at 40 min gives a 36 min minimum and a 44
        // min maximum.
        TimeSpan scaledCumulativeDuration = ScaleCumulativeDuration(
            targetElapsed.Value, routeDuration, minimumRouteDuration);
        TimeSpan scaledCumulativeMaximum = ScaleCumulativeDuration(
            targetElapsed.Value, routeDuration, maximumRouteDuration);
        TimeSpan previousMinimum = previousTravelTiming?.CumulativeMinimumDuration
            ?? TimeSpan.Zero;
        TimeSpan previousMaximum = previousTravelTiming?.CumulativeMaximumDuration
            ?? TimeSpan.Zero;
        // Continuing the example with a previous travel at 20/18/22 min: the nominal delta is 20,
        // the minimum delta 18 and the maximum delta 22.
        TimeSpan nominalDelta = SubtractDuration(targetElapsed.Value, previousElapsed);
        TimeSpan minimumDelta = SubtractDuration(scaledCumulativeDuration,
            previousMinimum);
        TimeSpan maximumDelta = SubtractDuration(scaledCumulativeMaximum,
            previousMaximum);
        // These clamps widen the range so that it always contains the nominal delta.
        if (minimumDelta > nominalDelta)
            minimumDelta = nominalDelta;
        if (maximumDelta < nominalDelta)
            maximumDelta = nominalDelta;
        if (maximumDelta < minimumDelta)
        {
            throw new ArgumentException(
                "Travel target timing produced an invalid duration range.",
                nameof(typedEventBinding));
        }

        // The cumulative values are returned so that the next travel can chain from them. The
        // cumulative resolved duration adds this sample to the previous travel's total.
        return SampleTiming(
            nominalDelta,
            minimumDelta,
            maximumDelta,
            identity, step, typedEvent, deterministicSeed,
            "flight-plan-target-geometry-v2",
            targetElapsed.Value,
            scaledCumulativeDuration,
            scaledCumulativeMaximum,
            previousTravelTiming?.CumulativeResolvedDuration
                ?? TimeSpan.Zero,
            routePosition);
    }

    private static ScriptTimelineTiming SampleTiming(TimeSpan nominalDuration,
        TimeSpan minimumDuration, TimeSpan maximumDuration,
        PlanScenarioIdentity identity, ResolvedScriptStepDescriptor step,
        ScriptTypedEvent typedEvent, int deterministicSeed, string source,
        TimeSpan? cumulativeNominalDuration = null,
        TimeSpan? cumulativeMinimumDuration = null,
        TimeSpan? cumulativeMaximumDuration = null,
        TimeSpan? previousCumulativeResolvedDuration = null,
        double? routePosition = null)
    {
        // The invariant culture keeps the numeric key parts identical across locales.
        string[] keyParts = new[]
        {
            deterministicSeed.ToString(CultureInfo.InvariantCulture),
            identity.PlanId, identity.ScenarioSignature, step.StepId,
            step.Order.ToString(CultureInfo.InvariantCulture), typedEvent.Marker
        };
        Random random = new(Navigation.WorldRevisionSeed.FromLegacyInput(
            Navigation.WorldRevisionSeed.BuildMaterial(source, keyParts)));
        // A range of zero skips the random draw entirely.
        long range = maximumDuration.Ticks - minimumDuration.Ticks;
        // NextDouble returns a value in [0, 1), so the resolved duration lies in [minimum,
        // maximum) unless the range is zero. Example: 18 to 22 min with a draw of 0.5 gives 20
        // min.
        long sampledOffset = range == 0 ? 0 : (long)(range * random.NextDouble());
        TimeSpan resolved = new(minimumDuration.Ticks + sampledOffset);
        // A cumulative resolved duration is produced only when cumulative nominal input is given,
        // which is the travel case.
        return new ScriptTimelineTiming(nominalDuration, minimumDuration,
            maximumDuration, resolved, source,
            cumulativeNominalDuration,
            cumulativeMinimumDuration,
            cumulativeMaximumDuration,
            cumulativeNominalDuration is null
                ? null
                : AddDuration(previousCumulativeResolvedDuration ?? TimeSpan.Zero,
                    resolved),
            routePosition);
    }

    /// <summary>
    /// Scales a cumulative duration by scaledTotal / total. Example: 40 of 100 min onto 90 min
    /// gives 36 min.
    /// </summary>
    private static TimeSpan ScaleCumulativeDuration(TimeSpan cumulativeDuration,
        TimeSpan totalDuration, TimeSpan scaledTotalDuration)
    {
        // A zero or negative input yields zero.
        if (cumulativeDuration <= TimeSpan.Zero
            || totalDuration <= TimeSpan.Zero
            || scaledTotalDuration <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Decimal arithmetic keeps large tick counts exact, and the result is rounded to whole
        // ticks with banker's rounding.
        decimal ticks = decimal.Round(
            (decimal)cumulativeDuration.Ticks / totalDuration.Ticks
                * scaledTotalDuration.Ticks,
            0, MidpointRounding.ToEven);
        // The clamp keeps the result inside the TimeSpan range before the cast.
        return new TimeSpan((long)Math.Clamp(ticks, 0m, TimeSpan.MaxValue.Ticks));
    }

    /// <summary>
    /// Saturating subtraction that floors at zero instead of going negative.
    /// </summary>
    private static TimeSpan SubtractDuration(TimeSpan left, TimeSpan right)
        => left > right ? left - right : TimeSpan.Zero;

    /// <summary>
    /// Saturating addition that caps at TimeSpan.MaxValue instead of overflowing.
    /// </summary>
    private static TimeSpan AddDuration(TimeSpan left, TimeSpan right)
        => right <= TimeSpan.MaxValue - left ? left + right : TimeSpan.MaxValue;
}
