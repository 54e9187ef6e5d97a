/*
 * Carries a planet location: body name, optional latitude and longitude, and timestamp.
 */
using System;

namespace EliteG19s
{
    public class PlanetLocationReceivedEventArgs
    {
        public string? BodyName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
