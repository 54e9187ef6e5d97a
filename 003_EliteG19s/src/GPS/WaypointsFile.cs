/*
 * Holds all waypoint data as sorted dictionaries of WaypointsBody entries nested under two string
 * keys.
 */
namespace EliteG19s.GPS;

public class WaypointsFile
{
    public SortedDictionary<string, SortedDictionary<string, WaypointsBody>> Systems { get; set; } = new SortedDictionary<string, SortedDictionary<string, WaypointsBody>>();
}
