/*
 * Models EDSM responses (bodies, stations, factions, commodities, nearby systems) as
 * JSON-deserialised classes whose Clone methods reattach children to a given parent system.
 * StarPosition stores coordinates as integer thousandths, so equality and hashing compare
 * positions rounded to three decimals. Two Newtonsoft converters handle different response shapes.
 * One turns an array found where a system information object is expected into an empty
 * SystemInformation. The other builds a StarSystem from either an object or the first element of
 * an array, copies the flattened information fields onto it, and returns null on any failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EDDBInfo.Models.Edsm
{
    public class Body
    {
        public int Id { get; set; }
        public long Id64 { get; set; }
        public StarSystem System { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public double? Offset { get; set; }
        public double? DistanceToArrival { get; set; }
        public bool? IsMainStar { get; set; }
        public bool? IsScoopable { get; set; }
        public double? Age { get; set; }
        public double? AbsoluteMagnitude { get; set; }
        public double? SolarMasses { get; set; }
        public double? SolarRadius { get; set; }
        public double? SurfaceTemperature { get; set; }
        public double? OrbitalPeriod { get; set; }
        public double? SemiMajorAxis { get; set; }
        public double? OrbitalEccentricity { get; set; }
        public double? OrbitalInclination { get; set; }
        public double? ArgOfPeriapsis { get; set; }
        public double? RotationalPeriod { get; set; }
        public bool? RotationalPeriodTidallyLocked { get; set; }
        public double? AxialTilt { get; set; }
        public IEnumerable<Ring> Rings { get; set; }
        public bool? IsLandable { get; set; }
        public double? Gravity { get; set; }
        public double? EarthMasses { get; set; }
        public double? Radius { get; set; }
        public double? SurfacePressure { get; set; }
        public string VolcanismType { get; set; }
        public string AtmosphereType { get; set; }
        public Dictionary<string, double> AtmosphereComposition { get; set; }
        public string TerraformingState { get; set; }
        public Dictionary<string, double> Materials { get; set; }
        public int? BodyId { get; set; }
        public IEnumerable<Parent> Parents { get; set; }
        /// <summary>
        /// Placeholder star with an empty name and unit radius and orbital period; it is one shared
        /// static instance, so any change made to it is seen by every user.
        /// </summary>
        public static readonly Body Dummy = new Body() { Name = string.Empty, SolarRadius = 1, OrbitalPeriod = 1, Type = "Star", IsMainStar = true };

        /// <summary>
        /// Ordinal, case-sensitive match on Type; a null Type gives false rather than throwing
        /// because the literal is the receiver.
        /// </summary>
        public bool IsStar => "Star".Equals(Type);
        public bool IsPlanet => "Planet".Equals(Type);
        public bool IsSelfDiscovered { get; set; }
        public DateTime UpdateTime { get; set; } = DateTime.UtcNow;
        public double AscendingNode { get; set; }
        /// <summary>
        /// Starts at -1 unless set, whereas AscendingNode has no such default and starts at zero.
        /// </summary>
        public double MeanAnomaly { get; set; } = -1;

        /// <summary>
        /// Copies scalars with MemberwiseClone, then points the copy at parentSystem and gives it
        /// its own dictionaries. Rings and Parents become deferred Select queries over the source
        /// sequences, so each enumeration of the copy builds fresh clones and reflects later
        /// changes to the original's sequences.
        /// </summary>
        internal Body Clone(StarSystem parentSystem)
        {
            var body = (Body)MemberwiseClone();
            body.System = parentSystem;
            body.Rings = Rings?.Select(r => r.Clone());
            body.AtmosphereComposition = AtmosphereComposition == null ? null : new Dictionary<string, double>(AtmosphereComposition);
            body.Materials = Materials == null ? null : new Dictionary<string, double>(Materials);
            body.Parents = Parents?.Select(p => p.Clone());
            return body;
        }
    }

    public class Commodity
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int BuyPrice { get; set; }
        public long Stock { get; set; }
        public int SellPrice { get; set; }
        public long Demand { get; set; }
        public int StockBracket { get; set; }

        internal Commodity Clone()
        {
            return (Commodity)MemberwiseClone();
        }
    }

    public class Faction
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Allegiance { get; set; }
        public string Government { get; set; }
        public double? Influence { get; set; }
        public string State { get; set; }
        public IEnumerable<FactionState> RecoveringStates { get; set; }
        public IEnumerable<FactionState> PendingStates { get; set; }
        public bool? IsPlayer { get; set; }
        public long? LastUpdate { get; set; }

        /// <summary>
        /// Same deferred-Select pattern as Body.Clone: the state lists are re-cloned on each
        /// enumeration, and null lists stay null.
        /// </summary>
        public Faction Clone()
        {
            var faction = (Faction)MemberwiseClone();

            faction.RecoveringStates = RecoveringStates?.Select(s => s.Clone());
            faction.PendingStates = PendingStates?.Select(s => s.Clone());

            return faction;
        }
    }

    public class FactionState
    {
        public string State { get; set; }
        public int Trend { get; set; }

        public FactionState Clone()
        {
            return (FactionState)MemberwiseClone();
        }
    }

    public class NearbySystem
    {
        public double Distance { get; set; }
        public long Id { get; set; }
        public long? Id64 { get; set; }
        public string Name { get; set; }
        public StarPosition Coords { get; set; }

        /// <summary>
        /// The converter accepts an array in place of an object here and maps it to an empty
        /// SystemInformation.
        /// </summary>
        [JsonConverter(typeof(JsonSystemInformationConverter))]
        public SystemInformation Information { get; set; }
    }

    /// <summary>
    /// Setting Null, Star or Planet records both the kind and BodyId, so a JSON object like
    /// {"Star": 2} yields Type Star and BodyId 2; reading a property of a different kind gives -1.
    /// </summary>
    public class Parent
    {
        public int Null
        {
            get { return Type == ParentType.Null ? BodyId : -1; }
            set { Type = ParentType.Null; BodyId = value; }
        }
        public int Star
        {
            get { return Type == ParentType.Star ? BodyId : -1; }
            set { Type = ParentType.Star; BodyId = value; }
        }
        public int Planet
        {
            get { return Type == ParentType.Planet ? BodyId : -1; }
            set { Type = ParentType.Planet; BodyId = value; }
        }
        public ParentType Type { get; set; }
        /// <summary>
        /// -1 means no body id until one of the kind setters runs.
        /// </summary>
        public int BodyId { get; set; } = -1;

        internal Parent Clone()
        {
            return (Parent)MemberwiseClone();
        }
    }

    public class Ring
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public double? Mass { get; set; }
        public double? InnerRadius { get; set; }
        public double? OuterRadius { get; set; }

        internal Ring Clone()
        {
            return (Ring)MemberwiseClone();
        }
    }

    public class Ship
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class StarPosition
    {
        public static readonly StarPosition ZERO = new StarPosition(Decimal.Zero, Decimal.Zero, Decimal.Zero);
        /// <summary>
        /// Sentinel for missing coordinates; 999999 scaled by 1000 is 999999000, which still fits
        /// in an int.
        /// </summary>
        public static readonly StarPosition UNKNOWN = new StarPosition(new Decimal(999999), new Decimal(999999), new Decimal(999999));

        /// <summary>
        /// _x/_y/_z keep the values exactly as assigned, for ToArray, while x/y/z hold them rounded
        /// to three decimals and scaled by 1000, which the getters, equality and hashing use.
        /// </summary>
        private decimal _x, _y, _z;
        private int x, y, z;

        public decimal X
        {
            get { return (Decimal)x / 1000; }
            // For example, 12.3456 rounds to 12.346 and is stored as 12346, so X then reads
            // 12.346. Magnitudes above about 2,147,483 overflow the int cast and throw
            // OverflowException.
            set { x = (int)(Round(value) * 1000); _x = value; }
        }
        public decimal Y
        {
            get { return (Decimal)y / 1000; }
            set { y = (int)(Round(value) * 1000); _y = value; }
        }
        public decimal Z
        {
            get { return (Decimal)z / 1000; }
            set { z = (int)(Round(value) * 1000); _z = value; }
        }

        public StarPosition() { }
        public StarPosition(decimal x, decimal y, decimal z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public StarPosition(decimal[] xyzArray)
        {
            // A null array, or one without exactly three entries, falls back to the UNKNOWN
            // coordinates.
            if ((xyzArray == null) || (xyzArray.Length != 3))
            {
                xyzArray = UNKNOWN.ToArray();
            }
            X = xyzArray[0];
            Y = xyzArray[1];
            Z = xyzArray[2];
        }

        /// <summary>
        /// Rounds half away from zero: 1.0005 becomes 1.001 and -1.0005 becomes -1.001.
        /// </summary>
        private static decimal Round(decimal value) => System.Math.Round(value, 3, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Compares after rounding, so 0.0004 on every axis counts as zero.
        /// </summary>
        [JsonIgnore] public bool IsZero => Equals(ZERO);
        [JsonIgnore] public bool IsUnknown => Equals(UNKNOWN);

        internal StarPosition Clone()
        {
            return (StarPosition)MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            var that = obj as StarPosition;
            return (that != null) && Equals(that);
        }
        /// <summary>
        /// Compares the scaled integers, so positions that differ only past the third decimal are
        /// equal.
        /// </summary>
        public bool Equals(StarPosition that) => (this.x == that.x && this.y == that.y && this.z == that.z);
        public bool Equals(decimal x, decimal y, decimal z)
        {
            var that = new StarPosition(x, y, z);
            return Equals(that);
        }

        /// <summary>
        /// Multiplies together factors of 31 plus each component's hash, wrapping on overflow;
        /// equal scaled components give equal hashes, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 23;
            hash *= 31 + x.GetHashCode();
            hash *= 31 + y.GetHashCode();
            hash *= 31 + z.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Returns the unrounded values as assigned, unlike X/Y/Z; passing the array back to the
        /// array constructor reproduces the same rounded position.
        /// </summary>
        public decimal[] ToArray()
        {
            return new decimal[] { _x, _y, _z };
        }

        public override string ToString()
        {
            // Invariant culture keeps the dot as the decimal separator, so the commas only
            // separate the three axes.
            return FormattableString.Invariant($"{X},{Y},{Z}");
        }

        /// <summary>
        /// Euclidean distance on the rounded coordinates: (0,0,0) to (3,4,0) gives 5. A null other
        /// position gives null instead of a number.
        /// </summary>
        internal double? GetDistanceFrom(StarPosition otherPosition)
        {
            if (otherPosition == null)
            {
                return null;
            }
            var dx = (double)(this.X - otherPosition.X);
            var dy = (double)(this.Y - otherPosition.Y);
            var dz = (double)(this.Z - otherPosition.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    internal class JsonSystemInformationConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartArray) // empty array
            {
                // The array is loaded to its end and discarded so the reader moves past it; any
                // array, empty or not, yields an empty SystemInformation.
                var _ = JArray.Load(reader);
                return new SystemInformation();
            }

            var jObj = JObject.Load(reader);
            return jObj.ToObject<SystemInformation>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts every type; it is chosen through the JsonConverter attribute on
        /// NearbySystem.Information.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }

    public class StarSystemJsonConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Every failure below, including a missing id or a value of the wrong type, is caught,
            // traced and turned into null.
            try
            {
                JObject jObject = null;

                // When the system comes wrapped in an array, only its first element is used; an
                // empty array or a non-object element gives null.
                if (reader.TokenType == JsonToken.StartArray)
                {
                    var array = JArray.Load(reader);
                    if (array.Count > 0)
                    {
                        jObject = array[0] as JObject;
                    }
                }
                else
                {
                    jObject = JObject.Load(reader);
                }

                if (jObject == null)
                {
                    return null;
                }

                var system = new StarSystem
                {
                    Id = (int)jObject["id"],
                    Id64 = (long)jObject["id64"],
                    Name = (string)jObject["name"],
                    Coords = jObject["coords"]?.ToObject<StarPosition>() ?? StarPosition.UNKNOWN,
                };
                // Falls back to the EDSM id when id64 is absent.
                system.SystemAddress = system.Id64 ?? system.Id;

                var information = jObject["information"];
                // Information fields are copied flat onto the system; a non-object value such as
                // an array is skipped and leaves them unset.
                if (information != null && information is JObject info)
                {
                    system.Allegiance = (string)info["allegiance"];
                    system.Government = (string)info["government"];
                    var factionName = (string)info["faction"];
                    var factionState = (string)info["factionState"];
                    // A controlling faction is created only when a faction name is present, and
                    // its state may still be null.
                    if (factionName != null)
                    {
                        system.ControllingFaction = new Faction
                        {
                            Name = factionName,
                            State = factionState,
                        };
                    }
                    system.Population = (long?)info["population"];
                    system.Security = (string)info["security"];
                    system.Economy = (string)info["economy"];
                    system.SecondEconomy = (string)info["secondEconomy"];
                    system.Reserve = (string)info["reserve"];
                }

                return system;
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Error reading response: " + e.Message);
                Trace.TraceInformation(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Writing is left to the default serializer.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(StarSystem);
        }
    }

    public class Station
    {
        public int Id { get; set; }
        public StarSystem System { get; set; }

        public long MarketId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Type { get; set; }

        [JsonProperty(PropertyName = "body")]
        public StationLocation StationLocation { get; set; }
        public double? DistanceToArrival { get; set; }

        public string Allegiance { get; set; }
        public string Government { get; set; }
        public string Economy { get; set; }
        public string SecondEconomy { get; set; }

        public bool? HaveMarket { get; set; }
        public bool? HaveShipyard { get; set; }
        public bool? HaveOutfitting { get; set; }

        public string[] OtherServices { get; set; }

        public Faction ControllingFaction { get; set; }

        /// <summary>
        /// True whenever the JSON "body" object was present.
        /// </summary>
        public bool IsPlanetary => this.StationLocation != null;

        public IEnumerable<Commodity> ImportCommodities { get; set; }
        public IEnumerable<Commodity> ExportCommodities { get; set; }
        public IEnumerable<string> SellingShips { get; set; }

        /// <summary>
        /// Points the copy at parentSystem and looks up its controlling faction by Id in
        /// parentSystem.Factions, so the copy shares that faction instance, or gets null if none
        /// matches. Both ControllingFaction and parentSystem.Factions are dereferenced and must be
        /// non-null. SellingShips and OtherServices stay shared with the original, while the
        /// commodity lists become deferred Select clones.
        /// </summary>
        internal Station Clone(StarSystem parentSystem)
        {
            var station = (Station)MemberwiseClone();
            station.System = parentSystem;
            station.StationLocation = this.StationLocation?.Clone();
            station.ControllingFaction = parentSystem.Factions.FirstOrDefault(f => f.Id == ControllingFaction.Id);
            station.ImportCommodities = ImportCommodities?.Select(c => c.Clone());
            station.ExportCommodities = ExportCommodities?.Select(c => c.Clone());
            return station;
        }
    }

    public class StationLocation
    {
        /// <summary>
        /// Maps the id and name of the nested body object onto the body-prefixed properties.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int BodyId { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string BodyName { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        internal StationLocation Clone()
        {
            return (StationLocation)MemberwiseClone();
        }
    }

    public class StationCommodities
    {
        /// <summary>
        /// A public field rather than a property; Newtonsoft still populates it.
        /// </summary>
        public IEnumerable<Commodity> Commodities;
    }

    public class StationShips
    {
        public IEnumerable<Ship> Ships { get; set; }
    }

    public class SystemBodies
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<Body> Bodies { get; set; }
    }

    public class SystemFactions
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Faction ControllingFaction { get; set; }
        public Faction[] Factions { get; set; }
    }

    public class SystemInformation
    {
        public string Allegiance { get; set; }
        public string Faction { get; set; }
        public long Population { get; set; }
        public string Security { get; set; }
        public string Economy { get; set; }
        public string SecondEconomy { get; set; }
    }

    public class SystemStations
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<Station> Stations { get; set; }
    }

    public enum ParentType
    {
        Unknown,
        Null,
        Star,
        Planet,
        Belt,
        Moon,
    }
}
