/*
 * Holds one orrery body as values copied from a Spansh Body, with fallbacks so that size, mass and
 * orbit numbers are set even when the source omits them. RefreshFrom does all the mapping and can
 * be called again on an existing instance; the constructor that takes a body only calls it. Angles
 * are converted to radians and wrapped into 0 to 2π. The orbital period is either taken from the
 * source or made up from the virtual distance, and OrbitalPeriodIsGiven records which.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDDBInfo.Models.Spansh;


namespace EliteG19s.Orreries
{
    public class CelestialBody
    {
        private const float TwoPi = (float)(2 * Math.PI);
        private const float Pi = (float)Math.PI;

        public string Name { get; private set; } = null!;
        public string? Type { get; private set; }
        public string? SubType { get; private set; }

        /// <summary>
        /// Distance holds the virtual distance passed in by the caller, while GivenDistance keeps
        /// the source's DistanceToArrival.
        /// </summary>
        public double Distance { get; set; }
        public double? GivenDistance { get; private set; }
        public double SolarMasses { get; private set; }
        public double SolarRadius { get; private set; }
        public double Radius { get; private set; }
        public double OrbitalPeriod { get; set; }
        /// <summary>
        /// True only when the source gave a period, a semi-major axis and parents, and the body is
        /// not a barycentre.
        /// </summary>
        public bool OrbitalPeriodIsGiven { get; set; }
        public double EarthMasses { get; private set; }
        public double SurfaceTemperature { get; private set; }
        public double SurfacePressure { get; private set; }

        public string? AtmosphereComposition { get; private set; }
        public Dictionary<string, double>? AtmosphereCompositionData { get; private set; }

        public double? SemiMajorAxis { get; private set; }
        public float OrbitalInclination { get; private set; }
        public double ArgOfPeriapsis { get; private set; }
        public float AxialTilt { get; private set; }
        public double OrbitalEccentricity { get; private set; }

        public bool HasMaterials { get; private set; }
        public bool IsLandable { get; private set; }
        public bool HasRings { get; private set; }

        public IEnumerable<Ring>? Rings { get; private set; }
        public Signals? Signals { get; private set; }
        public bool IsSelfDiscovered { get; set; }
        
        public double? Age { get; private set; }
        public double? AbsoluteMagnitude { get; private set; }
        public double? Gravity { get; private set; }
        public double? RotationalPeriod { get; private set; }
        public bool? RotationalPeriodTidallyLocked { get; private set; }
        public string? Luminosity { get; private set; }
        public string? SpectralClass { get; private set; }
        public string? TerraformingState { get; private set; }
        public string? VolcanismType { get; private set; }
        public string? ReserveLevel { get; private set; }
        public bool IsSuspiciousDistance { get; set; }
        public bool IsStar { get; private set; }
        public bool IsScoopable { get; private set; }
        public bool IsBarycenter { get; private set; }

        public DateTime UpdateTime { get; set; }
        public double MeanAnomaly { get; set; }
        public double AscendingNode { get; set; }

        public Dictionary<string, double>? Materials { get; set; }



        public CelestialBody()
        {
        }

        public CelestialBody(Body actual, double virtualDistance, int level)
        {
            RefreshFrom(actual, virtualDistance, level);
        }

        public void RefreshFrom(Body actual, double virtualDistance, int level)
        {
            // A null body throws before any property changes.
            if (actual == null) throw new ArgumentNullException(nameof(actual));

            // Example: level 1 gives 1, level 2 gives 0.1, level 3 gives 0.01; only the Radius and
            // EarthMasses fallbacks use it.
            float metersPerSolarRadius = (float)Math.Pow(10, -(level - 1));

            Name = actual.Name ?? "Unknown";
            Type = actual.Type ?? string.Empty;

            IsStar = actual.IsStar;
            IsScoopable = actual.IsScoopable;
            // Any of these three Type strings marks a barycentre, which keeps it out of the
            // given-period branch below.
            IsBarycenter = actual.Type == "Barycentre" || actual.Type == "Barycenter" || actual.Type == "Null";

            SubType = actual.SubType;
            Distance = virtualDistance;
            GivenDistance = actual.DistanceToArrival;

            SolarRadius = actual.SolarRadius ?? 1.0;
            // Fallback chain: a missing mass takes the radius, and a missing radius is 1.0.
            SolarMasses = actual.SolarMasses ?? SolarRadius;
            // Example: with no radius at level 1, Radius becomes 5000.
            Radius = actual.Radius ?? (metersPerSolarRadius * 5000f);

            var eccentricity = actual.OrbitalEccentricity ?? 0.0;
            OrbitalEccentricity = eccentricity;
            SemiMajorAxis = actual.SemiMajorAxis;

            if (actual.SemiMajorAxis != null && actual.OrbitalPeriod != null && actual.Parents != null && !IsBarycenter)
            {
                OrbitalPeriod = actual.OrbitalPeriod.Value;
                OrbitalPeriodIsGiven = true;
            }
            else
            {
                const double absoluteMinimumOrbitalPeriod = 0.00069444444;
                // Example: with no period, a virtual distance of 12 gives 30 and one of 45 gives
                // 45. A period of -5 on a body without parents gives 5 through Math.Abs, raised to
                // the minimum if smaller.
                var fakeOrbitalPeriod = actual.OrbitalPeriod ?? Math.Max(30, virtualDistance);
                OrbitalPeriod = Math.Max(absoluteMinimumOrbitalPeriod, Math.Abs(fakeOrbitalPeriod));
                OrbitalPeriodIsGiven = false;
            }

            // A solar mass is scaled by 332946 to earth masses; with neither mass known, the level
            // factor is used.
            EarthMasses = actual.EarthMasses
                          ?? (actual.SolarMasses != null ? actual.SolarMasses.Value * 332946 : metersPerSolarRadius);

            SurfaceTemperature = actual.SurfaceTemperature ?? 0.0;
            SurfacePressure = actual.SurfacePressure ?? 0.0;
            AtmosphereComposition = actual.AtmosphereType;

            // Adding 2π before the modulo wraps negative angles. Example: -90° is -1.5708 rad,
            // which becomes 4.7124.
            ArgOfPeriapsis = (TwoPi + DegreesToRadians((float)(actual.ArgOfPeriapsis ?? 0.0))) % TwoPi;
            // The axial tilt is wrapped the same way but taken as given, without degree
            // conversion.
            AxialTilt = (TwoPi + (float)(actual.AxialTilt ?? 0.0)) % TwoPi;
            OrbitalInclination = (TwoPi + DegreesToRadians((float)(actual.OrbitalInclination ?? 0.0))) % TwoPi;

            // Only a period taken from the source can be negative here. Example: -10 with a 30°
            // inclination (0.5236 rad) becomes 10 with 3.6652 rad.
            if (OrbitalPeriod < 0)
            {
                OrbitalPeriod = -OrbitalPeriod;
                OrbitalInclination = (OrbitalInclination + Pi) % TwoPi;
            }

            // These flags are true only when the collection exists and is not empty.
            HasMaterials = actual.Materials != null && actual.Materials.Any();
            HasRings = actual.Rings != null && actual.Rings.Any();

            Rings = actual.Rings;
            Signals = actual.Signals;

            IsLandable = actual.IsLandable ?? false;

            Age = actual.Age;
            AbsoluteMagnitude = actual.AbsoluteMagnitude;
            Gravity = actual.Gravity;
            RotationalPeriod = actual.RotationalPeriod;
            RotationalPeriodTidallyLocked = actual.RotationalPeriodTidallyLocked;
            Luminosity = actual.Luminosity;
            SpectralClass = actual.SpectralClass;
            TerraformingState = actual.TerraformingState;
            VolcanismType = actual.VolcanismType;
            ReserveLevel = actual.ReserveLevel;
            AtmosphereCompositionData = actual.AtmosphereComposition;

            MeanAnomaly = actual.MeanAnomaly ?? 0.0;
            AscendingNode = actual.AscendingNode ?? 0.0;
            Materials = actual.Materials;

            UpdateTime = actual.UpdateTime;
        }

        private static float DegreesToRadians(float degrees)
        {
            return degrees * (Pi / 180f);
        }
    }
}
