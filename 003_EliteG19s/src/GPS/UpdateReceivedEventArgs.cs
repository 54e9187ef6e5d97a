/*
 * Carries one navigation update: position, distances, heading, bearing, speed, ETA and the current
 * race. Every property is settable.
 */
namespace EliteG19s.GPS;

public class UpdateReceivedEventArgs : EventArgs
{
    public Position CurrentPosition { get; set; }
    public double DistanceTraveled { get; set; }
    public double DistanceToNextWaypoint { get; set; }
    public double Heading { get; set; }
    public double BearingToNextWaypoint { get; set; }
    public double Speed { get; set; }
    public TimeSpan ETA { get; set; }
    public Race Race { get; set; }
}
