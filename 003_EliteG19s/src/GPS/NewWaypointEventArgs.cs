using System;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Raised by GPSManager when a new navigation target is set, before its first update.
    /// </summary>
    public class NewWaypointEventArgs : EventArgs
    {
        public Position Waypoint { get; set; }
    }
}
