/*
 * Carries the reached waypoint and whether it was the last one.
 */
namespace EliteG19s.GPS;

public class WaypointReachedEventArgs : EventArgs
{
    public Position Waypoint { get; set; }
    public bool IsLast { get; set; }
}
