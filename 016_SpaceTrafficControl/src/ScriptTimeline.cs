using System.Collections.ObjectModel;

namespace SpaceTrafficControl;

/// <summary>A complete immutable identity-owning schedule over one bound executable path.</summary>
public sealed class ScriptTimeline
{
    /// <summary>
    /// Per-entry executable elements are kept in a separate list so that each read of
    /// ExecutableElements avoids re-projecting over Entries.
    /// </summary>
    private readonly IReadOnlyList<ScriptElement> executableElements;

    internal ScriptTimeline(PlanScenarioIdentity identity, string scriptId,
        string chosenPathId, IEnumerable<ScriptTimelineEntry> entries)
    {
        Identity = identity
            ?? throw new ArgumentNullException(nameof(identity));
        ScriptId = FlightRouteContractValidation.Normalize(scriptId);
        ChosenPathId = FlightRouteContractValidation
            .RequireIdentity(chosenPathId, nameof(chosenPathId));
        if (entries == null)
            throw new ArgumentNullException(nameof(entries));

        // The input is copied once so validation and storage see the same sequence, even if the
        // caller's enumerable would yield different items on a second pass.
        var ordered = entries.ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            ScriptTimelineEntry? entry = ordered[index]
                ?? throw new ArgumentException(
                    "Timeline entries cannot be null.",
                    nameof(entries));
            // Each entry's Order must equal its position, so entry N has Order N and indexing by
            // order matches indexing by position.
            if (entry.Order != index)
            {
                throw new ArgumentException(
                    "A compiled timeline must have contiguous selected-path order.",
                    nameof(entries));
            }

            // Every entry must carry the same identity, normalized script id and path id as the
            // timeline; path and script ids compare ordinally, so casing differences are rejected.
            if (entry.Identity != identity
                || !string.Equals(entry.ScriptId, ScriptId, StringComparison.Ordinal)
                || !string.Equals(entry.ChosenPathId, ChosenPathId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Timeline entry identity must match the compiled timeline.",
                    nameof(entries));
            }
        }

        // Step ids must be unique under ordinal comparison; two entries with "A" would be
        // rejected, while "A" and "a" are accepted.
        if (ordered.GroupBy(entry => entry.StepId, StringComparer.Ordinal)
            .Any(group => group.Count() != 1))
        {
            throw new ArgumentException(
                "Timeline step identities must be unique within the selected path.",
                nameof(entries));
        }

        // Both lists wrap the validated array and are never handed out as mutable arrays.
        Entries = new ReadOnlyCollection<ScriptTimelineEntry>(ordered);
        executableElements = new ReadOnlyCollection<ScriptElement>(
            ordered.Select(entry => entry.ExecutableElement).ToArray());
    }

    /// <summary>The schedule identity from which the timeline was compiled.</summary>
    public PlanScenarioIdentity Identity { get; }

    /// <summary>The immutable plan identity boundary shared with the schedule.</summary>
    public string PlanId => Identity.PlanId;

    /// <summary>The immutable scenario identity boundary shared with the schedule.</summary>
    public string ScenarioSignature => Identity.ScenarioSignature;

    /// <summary>The original immutable script identity for diagnostics.</summary>
    public string ScriptId { get; }

    /// <summary>The exact validated governing-path identity.</summary>
    public string ChosenPathId { get; }

    /// <summary>All schedule-owning entries in selected-path order.</summary>
    public IReadOnlyList<ScriptTimelineEntry> Entries { get; }

    /// <summary>The number of schedule-owning entries.</summary>
    public int Count => Entries.Count;

    /// <summary>Returns one zero-based schedule-owning entry.</summary>
    public ScriptTimelineEntry this[int order]
    {
        get
        {
            // Negative orders are rejected here with the parameter name; an order past the end
            // still fails in the underlying list indexer.
            if (order < 0)
                throw new ArgumentOutOfRangeException(nameof(order));
            return Entries[order];
        }
    }

    internal IReadOnlyList<ScriptElement> ExecutableElements => executableElements;
}
