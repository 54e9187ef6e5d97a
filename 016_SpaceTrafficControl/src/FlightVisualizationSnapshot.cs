/*
 * Builds immutable presentation snapshots of a flight from its current or retained runtime
 * snapshot. The constructor requires the identity and instance id to agree with the runtime
 * snapshot under ordinal comparison and the version to be non-negative, and it copies the flight
 * plan from that snapshot. TryCreateCurrent checks the version and then decides whether the flight
 * is presentable right now. It returns false rather than throwing for flights that are inactive,
 * lack a route coordinator or runtime, belong to another instance, or have a terminal route while
 * not retained, not in conversation and not cancelled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using EDDBInfo.Models.Spansh;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

/// <summary>
/// Presentation facts about one flight instance: its stable route display data,
/// current system identity, scalar runtime version and optional sharp conversation
/// marker. The shared view asks this value which flight instance it represents;
/// snapshot identity is deliberately not used as identity.
/// </summary>
public sealed class FlightVisualizationSnapshot
{
    internal FlightVisualizationSnapshot(
        string flightIdentity,
        NavigationSystemIdentity currentSystemIdentity,
        FlightRuntimeSnapshot runtimeSnapshot,
        bool isActive,
        string? flightInstanceId = null,
        long visualizationVersion = 0L,
        bool isPresentationRetained = false,
        bool isConversationActive = false)
    {
        if (string.IsNullOrWhiteSpace(flightIdentity))
            throw new ArgumentException("A flight identity is required.", nameof(flightIdentity));

        RuntimeSnapshot = runtimeSnapshot
            ?? throw new ArgumentNullException(nameof(runtimeSnapshot));

        // The identity is compared untrimmed and then stored trimmed, so padded input passes only
        // when the runtime identity carries the same padding.
        if (!string.Equals(
            flightIdentity,
            runtimeSnapshot.FlightIdentity,
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The visualization identity must match the runtime snapshot.",
                nameof(flightIdentity));
        }

        FlightIdentity = flightIdentity.Trim();
        // A blank instance id falls back to the runtime's. A given one is trimmed before the
        // ordinal comparison below.
        FlightInstanceId = string.IsNullOrWhiteSpace(flightInstanceId)
            ? runtimeSnapshot.FlightInstanceId
            : flightInstanceId.Trim();

        if (!string.Equals(
            FlightInstanceId,
            runtimeSnapshot.FlightInstanceId,
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The visualization instance identity must match the runtime snapshot.",
                nameof(flightInstanceId));
        }

        if (visualizationVersion < 0L)
            throw new ArgumentOutOfRangeException(nameof(visualizationVersion));

        CurrentSystemIdentity = currentSystemIdentity;
        FlightPlan = runtimeSnapshot.FlightPlan;
        IsActive = isActive;
        IsPresentationRetained = isPresentationRetained;
        IsConversationActive = isConversationActive;
        VisualizationVersion = visualizationVersion;
    }

    public string FlightIdentity { get; }

    /// <summary>
    /// Compatibility alias for the stable presentation identity.
    /// </summary>
    public string Identity => FlightIdentity;

    public string FlightInstanceId { get; }

    /// <summary>
    /// Diagnostic-facing name for the same live identity used by focus,
    /// selection and the shared table.
    /// </summary>
    public string DiagnosticFlightInstanceId => FlightInstanceId;

    public NavigationSystemIdentity CurrentSystemIdentity { get; }

    public NavigationSystemIdentity SystemIdentity => CurrentSystemIdentity;

    public FlightPlan FlightPlan { get; }

    public FlightRuntimeSnapshot RuntimeSnapshot { get; }

    public long RuntimeVersion => RuntimeSnapshot.RuntimeVersion;

    public long CapturedAtTicks => RuntimeSnapshot.CapturedAtTicks;

    public long VisualizationVersion { get; }

    public bool IsActive { get; }

    public bool IsPresentationRetained { get; }

    public bool IsConversationActive { get; }

    public string PlanId => this.FlightPlan.PlanId;

    internal static bool TryCreateCurrent(
        Flight flight,
        long visualizationVersion,
        [NotNullWhen(true)] out FlightVisualizationSnapshot? snapshot)
    {
        if (visualizationVersion < 0L)
            throw new ArgumentOutOfRangeException(nameof(visualizationVersion));

        return TryCreateCore(flight, visualizationVersion, out snapshot);
    }

    private static bool TryCreateCore(
        Flight? flight,
        long visualizationVersion,
        [NotNullWhen(true)] out FlightVisualizationSnapshot? snapshot)
    {
        snapshot = null;
        // Rejected up front: a missing flight, an inactive flight, or one without a route
        // coordinator.
        if (flight is null || !flight.IsActiveState || flight.RouteCoordinator is null)
            return false;

        bool isRetained = flight.IsPresentationRetained;
        // A retained flight is presented from its retained snapshot, any other from its current
        // snapshot.
        FlightRuntimeSnapshot? runtime = isRetained
            ? flight.RetainedPresentationSnapshot
            : flight.CurrentSnapshot;

        // A terminal route is hidden unless the flight is retained, in conversation or cancelled.
        // IsActiveState is checked again after the snapshot has been read.
        if (runtime is null ||
            !string.Equals(
                runtime.FlightInstanceId,
                flight.FlightInstanceId,
                StringComparison.Ordinal) ||
            (!isRetained &&
                runtime.IsRouteTerminal &&
                !flight.IsConversationActive &&
                runtime.RouteLifecycle != FlightRouteLifecycle.Cancelled) ||
            !flight.IsActiveState)
        {
            return false;
        }

        StarSystem? currentSystem = flight.CurrentSystem;
        // The flight's current system is used when known; otherwise the plan's traffic system
        // stands in.
        NavigationSystemIdentity currentSystemIdentity =
            currentSystem is null
                ? runtime.FlightPlan.TrafficSystem
                : new NavigationSystemIdentity(currentSystem.Id64, currentSystem.Name);

        snapshot = new FlightVisualizationSnapshot(
            runtime.FlightIdentity,
            currentSystemIdentity,
            runtime,
            isActive: true,
            flightInstanceId: flight.FlightInstanceId,
            visualizationVersion: visualizationVersion,
            isPresentationRetained: isRetained,
            isConversationActive: flight.IsConversationActive);
        return true;
    }
}
