/*
 * Declares the enums for flight phases, plan legs and milestones, route lifecycle and events,
 * conversation state and failure reasons, and sidecar and mike-broker states. Several declare
 * aliases that share a value with an earlier member. The [Flags] requirements set combines as a
 * bitmask.
 */
using System;

namespace SpaceTrafficControl
{
    /// <summary>
    /// Internal, so it is visible only within its assembly.
    /// </summary>
    internal enum FlavorSidecarState
    {
        Inactive,
        NoPool,
        NoOpportunity,
        WaitingForEligibility,
        OpportunityMissed,
        OpportunityClaimed,
        Queued,
        Speaking,
        Completed,
        Skipped,
        Delivered,
        DeliveryFailed
    }

    /// <summary>
    /// None is 0, so a default-initialised value reads as no failure.
    /// </summary>
    public enum FlightConversationFailureReason
    {
        None,
        ScriptExecutionFailed,
        RouteCancelled
    }

    public enum FlightConversationState
    {
        NotStarted,
        Active,
        Completed,
        Failed
    }

    internal enum FlightMikeBrokerTransitionKind
    {
        Granted,
        Released,
        Invalidated,
        Removed,
        Shutdown
    }

    /// <summary>
    /// Positions do not match FlightPlanMilestoneKind, which starts with other kinds and has a
    /// single EmergencyResponse, so numeric casts between the two do not pair same-named members.
    /// </summary>
    public enum FlightOperationalFactKind
    {
        InspectionStarted,
        InspectionCompleted,
        RefuelingStarted,
        RefuelingCompleted,
        EscortStarted,
        EscortCompleted,
        DockingStarted,
        DockingCompleted,
        LandingStarted,
        LandingCompleted,
        EmergencyResponseStarted,
        EmergencyResolved
    }

    public enum FlightPhase
    {
        PreDeparture,
        Departure,
        Enroute,
        Arrival,
        Holding,
        Approach,
        PortApproach,
        Docking,
        Emergency,
        Completed
    }

    public enum FlightPlanLegKind
    {
        PortDeparture,
        SystemArrival,
        Outbound,
        Enroute,
        InterBodyTransit,
        Holding,
        PortApproach,
        SafeFallback,
        IntrasystemBodyApproach
    }

    public enum FlightPlanMilestoneKind
    {
        LegEntered,
        ReportingFixReached,
        HoldEntered,
        HoldExited,
        ApproachFixReached,
        ServiceTransfer,
        InspectionStarted,
        InspectionCompleted,
        RefuelingStarted,
        RefuelingCompleted,
        EscortStarted,
        EscortCompleted,
        DockingStarted,
        DockingCompleted,
        LandingStarted,
        LandingCompleted,
        EmergencyResponse
    }

    /// <summary>
    /// From value 7 on this order differs from FlightPhase: Completed is 7 here but Docking is 7
    /// there, so a numeric cast maps FlightPhase.Docking to Completed.
    /// </summary>
    public enum FlightPlanPhase
    {
        PreDeparture,
        Departure,
        Enroute,
        Arrival,
        Holding,
        Approach,
        PortApproach,
        Completed,
        Docking,
        TouristBeacon
    }

    /// <summary>
    /// Values are distinct powers of two, so requirements combine with bitwise OR; e.g.
    /// SecurityClearance | RefuelingRequired is 17.
    /// </summary>
    [Flags]
    public enum FlightPlanRequirements
    {
        None = 0,
        SecurityClearance = 1,
        CustomsInspection = 2,
        EmergencyPriority = 4,
        EscortRequired = 8,
        RefuelingRequired = 16
    }

    public enum FlightPlanRouteResolutionReason
    {
        NotRequired,
        GraphRouteSelected,
        GraphMissing,
        GraphNotOperational,
        GraphSystemMismatch,
        GraphRevisionMismatch,
        SystemArrivalBoundaryUnavailable,
        DepartureHostBodyMissing,
        DestinationHostBodyMissing,
        DepartureRouteBundleMissing,
        DestinationRouteBundleMissing,
        DepartureRouteBundleRevisionMismatch,
        DestinationRouteBundleRevisionMismatch,
        DepartureRouteBundlePortMismatch,
        DestinationRouteBundlePortMismatch,
        ArrivalAnchorBodyMissing,
        DirectedGraphLegMissing,
        GraphRouteTooShort
    }

    public enum FlightPlanWaypointRole
    {
        SystemArrival,
        MainStarTransit,
        DepartureGate,
        TransitMidpoint,
        ArrivalGate,
        PortWaypoint,
        Station
    }

    public enum FlightRouteAllowanceState
    {
        Armed,
        HeldAtBoundary,
        Released,
        LimitReached,
        Suspended
    }

    public enum FlightRouteCancellationReason
    {
        None,
        ExplicitCancellation,
        TimingUnavailable,
        MissingSafeAnchor,
        InvalidPlan,
        RouteChanged,
        SpeechDeliveryFailed,
        TrafficDeactivated
    }

    public enum FlightRouteEventKind
    {
        RouteStarted,
        LegEntered,
        WaypointReached,
        LegCompleted,
        ExplicitHoldEntered,
        ExplicitHoldExited,
        ServiceHandoffReached,
        ControlledSpaceExited,
        RouteTerminalReached,
        RouteCancelled
    }

    public enum FlightRouteFamily
    {
        LocalToLocal,
        LocalToRemote,
        RemoteToLocal,
        RemoteToRemote,
        /// <summary>
        /// These aliases share values with earlier members, so each pair is equal. A switch cannot
        /// list both names of a pair as separate cases, and ToString returns only one name per
        /// value.
        /// </summary>
        Local = LocalToLocal,
        ToRemote = LocalToRemote,
        SystemToSystem = RemoteToRemote
    }

    public enum FlightRouteHoldKind
    {
        Explicit,
        /// <summary>
        /// Approach equals Explicit, so this enum has a single underlying value, 0.
        /// </summary>
        Approach = Explicit
    }

    public enum FlightRouteLifecycle
    {
        Planned,
        Active,
        Holding,
        TerminalHandoff,
        Completed,
        Cancelled,
        /// <summary>
        /// Scheduled equals Planned (0) and Terminal equals Completed (4).
        /// </summary>
        Scheduled = Planned,
        Terminal = Completed
    }

    public enum FlightRouteSegmentKind
    {
        BodyLineTransit,
        StationaryAnchor,
        /// <summary>
        /// BodyLine and Body are aliases with the same values as BodyLineTransit and
        /// StationaryAnchor.
        /// </summary>
        BodyLine = BodyLineTransit,
        Body = StationaryAnchor
    }
}
