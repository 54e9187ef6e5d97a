namespace SpaceTrafficControl;

/// <summary>
/// A waypoint of a flight plan together with its leg and its index within that leg.
/// </summary>
internal readonly struct ScenarioWaypointLocation
{
    public ScenarioWaypointLocation(FlightPlanLeg leg, FlightPlanWaypoint waypoint, int waypointIndex)
    {
        Leg = leg;
        Waypoint = waypoint;
        WaypointIndex = waypointIndex;
    }

    public FlightPlanLeg Leg { get; }
    public FlightPlanWaypoint Waypoint { get; }
    public int WaypointIndex { get; }
}
