/*
 * Immutable fix on a body, holding latitude, longitude, altitude, heading, body radius and an
 * optional name. Equality compares the name and all five numbers. The UNKNOWN sentinel is detected
 * through that same equality, so both IsUnknown and ToString depend on Equals. Create builds a
 * position from nullable readings and falls back to UNKNOWN when a coordinate is missing.
 */
using System;
using Newtonsoft.Json;

namespace EliteG19s.GPS
{
    public struct Position : IEquatable<Position>
    {
        /// <summary>
        /// Radius used when none is supplied, or when Create receives a non-positive one.
        /// </summary>
        private const double DEFAULT_RADIUS_METERS = 10.0;
        public static readonly Position ZERO = new Position("ZERO", 0, 0, 0, 0);
        /// <summary>
        /// Sentinel recognised only by full equality, including the name "UNKNOWN". A position with
        /// the same numbers but a different name is not treated as unknown.
        /// </summary>
        public static readonly Position UNKNOWN = new Position("UNKNOWN", double.MaxValue, double.MaxValue, double.MaxValue, DEFAULT_RADIUS_METERS, DEFAULT_RADIUS_METERS);

        public string Name { get; }

        public double Latitude { get; }

        public double Longitude { get; }

        public double Altitude { get; }

        public double HeadingDegrees { get; }
        public double RadiusMeters { get; }
        /// <summary>
        /// Derived from HeadingDegrees in the constructor. It is left out of Equals and
        /// GetHashCode.
        /// </summary>
        public float HeadingRadians { get; }

        /// <summary>
        /// Hidden from JSON because it is computed, not stored.
        /// </summary>
        [JsonIgnore]
        public bool IsUnknown
        {
            get
            {
                return Equals(UNKNOWN);
            }
        }

        public Position(string name, double latitude, double longitude, double altitude, double headingDegrees, double rad = DEFAULT_RADIUS_METERS)
        {
            Name = name;
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            HeadingDegrees = headingDegrees;
            RadiusMeters = rad;
            HeadingRadians = (float)GPSUtil.DegreeToRadians(headingDegrees); //Cache as otherwise this gets quite expensive to recalculate over and over again
        }

        public Position(string name, Position position) :
            this(name, position.Latitude, position.Longitude, position.Altitude, position.HeadingDegrees, position.RadiusMeters)
        {
            //Intentionally Left Blank.
        }

        public override bool Equals(object obj)
        {
            if (obj is Position)
            {
                var position = (Position)obj;
                return Equals(position);
            }
            else
            {
                return false;
            }
        }

        public bool Equals(Position that)
        {
            // Names compare ordinally, and two null names match. Doubles compare exactly, so a
            // value containing NaN is not equal even to itself.
            return (Name?.Equals(that.Name, StringComparison.Ordinal) ?? that.Name == null) &&
                Latitude == that.Latitude &&
                Longitude == that.Longitude &&
                Altitude == that.Altitude &&
                HeadingDegrees == that.HeadingDegrees &&
                RadiusMeters == that.RadiusMeters;
        }

        public static bool operator ==(Position here, Position there)
        {
            return here.Equals(there);
        }

        public static bool operator !=(Position here, Position there)
        {
            return !here.Equals(there);
        }

        public override int GetHashCode()
        {
            // Hashes the same six fields that Equals compares, which keeps equal positions hashing
            // alike.
            return HashCode.Combine(Name, Latitude, Longitude, Altitude, HeadingDegrees, RadiusMeters);
        }

        public override string ToString()
        {
            if (IsUnknown)
            {
                return "Position UNKNOWN";
            }
            else
            {
                return $"Position ({Latitude:N6}, {Longitude:N6},{Altitude:N6},{HeadingDegrees:N2}°, r={RadiusMeters:N2}m)";
            }
        }

        internal static Position Create(double? latitude, double? longitude, double? altitude, double? headingDegrees, double? radius)
        {
            if (latitude.HasValue && longitude.HasValue && altitude.HasValue)
            {
                // Heading defaults to 0 and the name stays null. A missing or non-positive radius
                // becomes 10 m; for example, a radius of -5 yields 10.
                return new Position(null, latitude.Value, longitude.Value, altitude.Value, headingDegrees ?? 0, radius.HasValue ? radius <= 0 ? DEFAULT_RADIUS_METERS : radius.Value : DEFAULT_RADIUS_METERS);
            }
            else
            {
                // Missing latitude, longitude or altitude gives the sentinel; a missing heading or
                // radius alone does not.
                return Position.UNKNOWN;
            }
        }
    }
}
