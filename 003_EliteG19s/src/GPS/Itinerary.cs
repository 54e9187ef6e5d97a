using Newtonsoft.Json;

namespace EliteG19s.GPS;

/// <summary>
/// A named list of waypoints (a trip or a race route), stored in waypoints.json. Generated race variants get a
/// factory instead, and their waypoints are built on first use.
/// </summary>
public class Itinerary
{
    private List<Position>? waypoints;
    private Func<List<Position>>? waypointFactory;

    public string? Name { get; set; }

    public List<Position> Waypoints
    {
        get
        {
            if (waypoints == null)
            {
                waypoints = waypointFactory?.Invoke() ?? new List<Position>();
                waypointFactory = null;
            }
            return waypoints;
        }
        set => waypoints = value;
    }

    /// <summary>Sets how the waypoints are built when first read; a list already built is dropped.</summary>
    internal void SetWaypointFactory(Func<List<Position>> factory)
    {
        waypointFactory = factory;
        waypoints = null;
    }
}
