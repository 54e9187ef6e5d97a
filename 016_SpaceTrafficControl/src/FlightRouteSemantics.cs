/*
 * Enumerations that label why a flight route ends and how each route segment was resolved; both
 * hold only constants and no logic.
 */
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

public enum FlightRouteTerminalReason
{
    None = 0,
    ServiceHandoff = 1,
    ControlledSpaceExited = 2
}

public enum FlightRouteSegmentResolutionReason
{
    BodyLineTransit = 0,
    PlannedHold,
    AggregateDurationUnknown,
    NonTransitLeg,
    InsufficientWaypoints,
    MissingBodyPair,
    IncompleteGeometry,
    SegmentTimingUnavailable,
    SegmentEndpointsUnavailable
}
