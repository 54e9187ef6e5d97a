using EDDBInfo.Models.Edsm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
    /// <summary>
    /// A star, planet or barycentre ("Null") in the Spansh dump shape. Units: DistanceToArrival
    /// ls, Gravity g, Radius km, SolarRadius solar radii, SemiMajorAxis AU, periods in days,
    /// SurfacePressure atm, ring radii km. Two bodies are equal when BodyId and name match and
    /// their Id64 values, where both are known, agree.
    /// </summary>
    public class Body
    {
        [JsonProperty("id64")]
        public long Id64 { get; set; }

        [JsonProperty("bodyId")]
        public int BodyId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("subType")]
        public string SubType { get; set; }

        [JsonProperty("distanceToArrival")]
        public double? DistanceToArrival { get; set; }

        [JsonProperty("mainStar")]
        public bool? MainStar { get; set; }

        [JsonProperty("age")]
        public double? Age { get; set; }

        [JsonProperty("spectralClass")]
        public string SpectralClass { get; set; }

        [JsonProperty("luminosity")]
        public string Luminosity { get; set; }

        [JsonProperty("absoluteMagnitude")]
        public double? AbsoluteMagnitude { get; set; }

        [JsonProperty("solarMasses")]
        public double? SolarMasses { get; set; }

        [JsonProperty("solarRadius")]
        public double? SolarRadius { get; set; }

        [JsonProperty("surfaceTemperature")]
        public double? SurfaceTemperature { get; set; }

        [JsonProperty("rotationalPeriod")]
        public double? RotationalPeriod { get; set; }

        [JsonProperty("rotationalPeriodTidallyLocked")]
        public bool? RotationalPeriodTidallyLocked { get; set; }

        [JsonProperty("axialTilt")]
        public double? AxialTilt { get; set; }

        [JsonProperty("belts")]
        [JsonConverter(typeof(RingsToKmConverter))]
        public List<Ring> Belts { get; set; }

        [JsonProperty("rings")]
        [JsonConverter(typeof(RingsToKmConverter))]
        public List<Ring> Rings { get; set; }

        [JsonProperty("stations")]
        public List<Station> Stations { get; set; }

        [JsonProperty("updateTime")]
        public DateTime UpdateTime { get; set; }

        [JsonProperty("isLandable")]
        public bool? IsLandable { get; set; }

        [JsonProperty("gravity")]
        public double? Gravity { get; set; }

        [JsonProperty("earthMasses")]
        public double? EarthMasses { get; set; }

        [JsonProperty("radius")]
        public double? Radius { get; set; }

        [JsonProperty("surfacePressure")]
        public double? SurfacePressure { get; set; }

        [JsonProperty("volcanismType")]
        public string VolcanismType { get; set; }

        [JsonProperty("atmosphereType")]
        public string AtmosphereType { get; set; }

        [JsonProperty("atmosphereComposition")]
        public Dictionary<string, double> AtmosphereComposition { get; set; }

        [JsonProperty("solidComposition")]
        public SolidComposition SolidComposition { get; set; }

        [JsonProperty("terraformingState")]
        public string TerraformingState { get; set; }

        [JsonProperty("materials")]
        public Dictionary<string, double> Materials { get; set; }

        [JsonProperty("signals")]
        public Signals Signals { get; set; }

        [JsonProperty("reserveLevel")]
        public string ReserveLevel { get; set; }

        [JsonProperty("orbitalPeriod")]
        public double? OrbitalPeriod { get; set; }

        [JsonProperty("semiMajorAxis")]
        public double? SemiMajorAxis { get; set; }

        [JsonProperty("orbitalEccentricity")]
        public double? OrbitalEccentricity { get; set; }

        [JsonProperty("orbitalInclination")]
        public double? OrbitalInclination { get; set; }

        [JsonProperty("argOfPeriapsis")]
        public double? ArgOfPeriapsis { get; set; }

        [JsonProperty("meanAnomaly")]
        public double? MeanAnomaly { get; set; }

        [JsonProperty("ascendingNode")]
        public double? AscendingNode { get; set; }

        [JsonProperty("parents")]
        [JsonConverter(typeof(ParentsConverter))]
        public List<Parent> Parents { get; set; }

        [JsonProperty("timestamps")]
        public Dictionary<string, string> Timestamps { get; set; }

        [JsonIgnore]
        public StarSystem System { get; set; }

        [JsonIgnore]
        public bool IsStar => "Star".Equals(Type);

        [JsonIgnore]
        public bool IsPlanet => "Planet".Equals(Type);
        public bool IsMoon => IsPlanet && Parents?.FirstOrDefault()?.Type == ParentType.Planet;

        [JsonIgnore]
        public bool IsBaryCenter => "Null".Equals(Type);

        /// <summary>
        /// Stars of class K, G, B, F, O, A or M (giants included), from the spectral class
        /// ("K5", "M_RedGiant") or else the subtype ("K (Yellow-Orange) Star").
        /// </summary>
        [JsonIgnore]
        public bool IsScoopable
        {
            get
            {
                if (!IsStar)
                    return false;
                if (!string.IsNullOrEmpty(SpectralClass))
                    return "KGBFOAM".IndexOf(SpectralClass[0]) >= 0
                        && (SpectralClass.Length == 1 || char.IsDigit(SpectralClass[1]) || SpectralClass[1] == '_');
                return SubType != null && SubType.Length > 2 && "KGBFOAM".IndexOf(SubType[0]) >= 0 && SubType[1] == ' ' && SubType[2] == '(';
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is not Body that)
                return false;
            if (ReferenceEquals(this, that))
                return true;
            return BodyId == that.BodyId
                && string.Equals(Name, that.Name, StringComparison.OrdinalIgnoreCase)
                && (Id64 <= 0 || that.Id64 <= 0 || Id64 == that.Id64);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(BodyId, Name?.ToUpperInvariant());
        }

        public override string ToString()
        {
            return $"Body: {Name ?? "<null>"} ({BodyId}, {Type ?? "?"})";
        }
    }
}
