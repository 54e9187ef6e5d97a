/*
 * Converts a flight plan waypoint's position into an orrery position, keeping the light-second
 * coordinates unchanged. It returns null when the waypoint or its position is missing, or when any
 * coordinate is NaN or infinite.
 */
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries
{
    internal static class OrreryFlightProjectionValueHelpers
    {
        internal static OrreryPosition? ToLogicalPosition(SpaceTrafficControl.FlightPlanWaypoint waypoint)
        {
            if (waypoint?.Position.HasValue != true)
            {
                return null;
            }

            NavigationPosition position = waypoint.Position.Value;
            // A single bad axis rejects the whole point, so (1, NaN, 3) yields null rather than a
            // partial position.
            if (!double.IsFinite(position.XLightSeconds) ||
                !double.IsFinite(position.YLightSeconds) ||
                !double.IsFinite(position.ZLightSeconds))
            {
                return null;
            }

            return new OrreryPosition(
                position.XLightSeconds,
                position.YLightSeconds,
                position.ZLightSeconds);
        }
    }
}
