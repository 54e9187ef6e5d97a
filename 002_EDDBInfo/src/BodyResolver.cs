/*
 * Builds or refreshes a Spansh-style Body inside a StarSystem from an Elite journal Scan event,
 * and keeps the barycentre bodies those scans point to up to date. The async RetrieveBody fetches
 * the system through the injected provider and passes it to the static RetrieveBody. That method
 * matches the scan to an existing body, or adds a new one, then copies the scan's values across.
 * Journal units are converted on the way: seconds to days, metres to km, AU and solar radii, Pa to
 * atm. When the scan's first parent is a barycentre, the method creates that barycentre if it is
 * absent. It then recomputes the barycentre's mass, parents and arrival distance from the bodies
 * that orbit it; UpdateBaryCentre does the same for ScanBaryCentre events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using EliteJournalReader;
using EliteJournalReader.Events;
using static EliteJournalReader.Events.ScanEvent;
using Body = EDDBInfo.Models.Spansh.Body;
using Ring = EDDBInfo.Models.Spansh.Ring;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;

namespace EDDBInfo
{
    /// <summary>
    /// Stateless apart from the provider, so the static members can be called without an instance
    /// against any already loaded StarSystem.
    /// </summary>
    public class BodyResolver
    {

        public BodyResolver(IStarSystemInfoProvider infoProvider)
        {
            this.infoProvider = infoProvider;
        }

        public async Task<Body> RetrieveBody(ScanEventArgs scan, CancellationToken token)
        {
            // The system is looked up by both address and name. A null result flows into the
            // static overload, which then returns null even though the declared Task result type
            // is non-nullable.
            StarSystem? system = await infoProvider.RetrieveStarSystem(scan.SystemAddress, scan.StarSystem, token);
            return RetrieveBody(scan, system);
        }

        public static Body? RetrieveBody(ScanEventArgs scan, StarSystem? system)
        {
            // Either input missing gives null before anything is touched, so callers must handle a
            // null body.
            if (system == null || scan == null)
            {
                return null;
            }
            // Guarantees a list so the lookups below and the Add calls never see a null
            // collection.
            system.Bodies ??= [];
            // Matching runs from strongest to weakest key: BodyId, then case-insensitive name,
            // then name with all whitespace removed. For example "Sol A 1" and "SolA1" match on
            // the third try.
            Body body = system.Bodies.FirstOrDefault(b => b.BodyId == scan.BodyID);
            if (body == null)
            {
                body = system.Bodies.FirstOrDefault(b => b.Name.Equals(scan.BodyName, StringComparison.OrdinalIgnoreCase));
            }
            if (body == null)
            {
                string spacelessBodyName = ReplaceWhitespace(scan.BodyName, string.Empty);
                body = system.Bodies.FirstOrDefault(b =>
                {
                    string spacelessName = ReplaceWhitespace(b.Name, string.Empty);
                    return spacelessName.Equals(spacelessBodyName, StringComparison.OrdinalIgnoreCase);
                });
            }
            // A scan with no match and with neither a planet class nor a star type is not added to
            // the system.
            if (body == null && string.IsNullOrEmpty(scan.PlanetClass) && scan.StarType == StarType.Unknown)
            {
                return null;
            }
            if (body == null)
            {
                // New bodies carry a back-reference to their system and are appended, so later
                // scans of the same body find them by BodyId.
                body = new Body { System = system };
                system.Bodies.Add(body);
            }
            // The name is always overwritten, so a body matched loosely takes the journal's
            // spelling.
            body.Name = scan.BodyName;
            // Most fields use "scan value ?? existing value", so a partial scan keeps what the
            // system already knew. The lines that assign directly (atmosphere, distance,
            // materials, tilt, rotation, luminosity, volcanism) replace the old value even with
            // null.
            body.Age = scan.Age_MY ?? body.Age;
            body.ArgOfPeriapsis = scan.Periapsis ?? body.ArgOfPeriapsis;
            body.AtmosphereType = EnumHelpers.StringValue(scan.AtmosphereType);
            body.AtmosphereComposition = scan.AtmosphereComposition?.Where(c => c != null && !string.IsNullOrEmpty(c.Name)).ToDictionary(c => c.Name!, c => c.Percent);
            body.DistanceToArrival = scan.DistanceFromArrivalLs;
            body.EarthMasses = scan.MassEM ?? body.EarthMasses;
            // Divides by standard gravity, so a scan value of 9.80665 becomes 1.0.
            body.Gravity = scan.SurfaceGravity == null ? body.Gravity : scan.SurfaceGravity / 9.80665;
            // Star versus planet is decided only by StarType; PlanetClass is ignored for stars.
            bool isStar = scan.StarType != StarType.Unknown;
            body.Type = isStar ? "Star" : "Planet";
            if (isStar)
            {
                body.SubType = TranslateStarType(scan.StarType) ?? string.Empty;
            }
            else
            {
                // An empty planet class keeps the earlier subtype instead of blanking it.
                body.SubType = string.IsNullOrEmpty(scan.PlanetClass) ? body.SubType : TranslatePlanetClass(scan.PlanetClass);
            }
            body.IsLandable = scan.Landable ?? body.IsLandable;
            // Once MainStar is true it stays true. Otherwise a body counts as main when its name
            // equals the system name or the system name plus " A".
            body.MainStar = scan.BodyName == system.Name || scan.BodyName == system.Name + " A" || body.MainStar == true;
            body.Materials = scan.Materials?.Where(m => m != null && !string.IsNullOrEmpty(m.Name)).ToDictionary(m => m.Name!, m => m.Percent);
            body.OrbitalEccentricity = scan.Eccentricity ?? body.OrbitalEccentricity;
            body.OrbitalInclination = scan.OrbitalInclination ?? body.OrbitalInclination;
            // Seconds to days: 86400 s gives 1.0.
            body.OrbitalPeriod = (scan.OrbitalPeriod == null ? body.OrbitalPeriod : scan.OrbitalPeriod / 86400.0d);
            // Metres to kilometres: 6,371,000 m gives 6371.
            body.Radius = (scan.Radius == null ? body.Radius : scan.Radius / 1000.0d);

            // With no rings in the scan, the body's existing ring list is left as is.
            if (scan.Rings != null)
            {
                // Rings are merged into a copy of the current list, which then replaces body.Rings
                // at the end.
                var rings = (body.Rings?.ToList()) ?? new List<Ring>();
                foreach (var pr in scan.Rings)
                {
                    // A ring is matched first by non-empty name, ignoring case. Failing that, it
                    // is matched by inner and outer radius each within 0.001 km, after the scan's
                    // metres are turned into km.
                    var existing = rings.FirstOrDefault(er => !string.IsNullOrEmpty(er.Name) && er.Name.Equals(pr.Name, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        existing = rings.FirstOrDefault(er => Math.Abs(er.InnerRadius - pr.InnerRad / 1000.0d) <= 0.001 && Math.Abs(er.OuterRadius - pr.OuterRad / 1000.0d) <= 0.001);
                    }

                    if (existing != null)
                    {
                        // Only non-empty or positive scan values overwrite the matched ring, so a
                        // sparse ring entry does not erase known data.
                        existing.Name = string.IsNullOrEmpty(pr.Name) ? existing.Name : pr.Name;
                        existing.Type = string.IsNullOrEmpty(pr.RingClass) ? existing.Type : NormalizeRingClass(pr.RingClass);
                        if (pr.InnerRad > 0) existing.InnerRadius = pr.InnerRad / 1000.0d;
                        if (pr.OuterRad > 0) existing.OuterRadius = pr.OuterRad / 1000.0d;
                        if (pr.MassMT > 0) existing.Mass = pr.MassMT;
                    }
                    else
                    {
                        rings.Add(new Ring
                        {
                            Name = pr.Name,
                            Type = NormalizeRingClass(pr.RingClass),
                            InnerRadius = pr.InnerRad / 1000.0d,
                            Mass = pr.MassMT,
                            OuterRadius = pr.OuterRad / 1000.0d,
                        });
                    }
                }
                body.Rings = rings;
            }

            body.AxialTilt = scan.AxialTilt;
            // Unlike most fields, a missing rotation period clears the stored value to null.
            body.RotationalPeriod = (scan.RotationPeriod == null ? null : scan.RotationPeriod / 86400.0d);
            // Metres divided by one astronomical unit in metres gives AU.
            body.SemiMajorAxis = (scan.SemiMajorAxis == null ? body.SemiMajorAxis : scan.SemiMajorAxis / 1.495978707E+11d);
            body.SolarMasses = scan.StellarMass ?? body.SolarMasses;
            // The same radius in metres is also stored in solar radii: 695,700,000 m gives 1.0.
            body.SolarRadius = (scan.Radius == null ? body.SolarRadius : scan.Radius / 695700000.0d);
            body.SurfacePressure = (scan.SurfacePressure == null ? body.SurfacePressure : scan.SurfacePressure / 101325.0d); // Conversion from Pa to Atm
            body.SurfaceTemperature = scan.SurfaceTemperature ?? body.SurfaceTemperature;
            body.AbsoluteMagnitude = scan.AbsoluteMagnitude ?? body.AbsoluteMagnitude;
            body.Luminosity = EnumHelpers.StringValue(scan.Luminosity);
            body.SpectralClass = EnumHelpers.StringValue(scan.StarType);
            // A positive subclass is appended as digits after the star type's string value, e.g.
            // subclass 3 adds "3".
            if (scan.StarType != StarType.Unknown && scan.Subclass > 0)
            {
                body.SpectralClass += scan.Subclass.ToString();
            }
            // TerraformState.None leaves the earlier state in place rather than overwriting it.
            body.TerraformingState = scan.TerraformState == TerraformState.None ? body.TerraformingState : scan.TerraformState.ToString();
            body.VolcanismType = scan.Volcanism;
            body.BodyId = scan.BodyID;
            // Each parent entry goes to one slot by its type string: "Null" and "Star" to their
            // own slot, and any other string to Planet.
            body.Parents = scan.Parents?.Select(p =>
            {
                return p.Type switch
                {
                    "Null" => new Parent { Null = p.BodyID },
                    "Star" => new Parent { Star = p.BodyID },
                    _ => new Parent { Planet = p.BodyID },
                };
            }).ToList();
            // A missing mean anomaly is stored as -1 and a missing ascending node as 0.
            body.MeanAnomaly = scan.MeanAnomaly ?? -1;
            body.AscendingNode = scan.AscendingNode ?? 0;

            body.UpdateTime = scan.Timestamp;

            if (body.Parents is not null)
            {
                // Only the nearest parent, the first entry, is checked for a barycentre.
                Parent firstParent = body.Parents.First();
                if (firstParent.Type == ParentType.Null && firstParent.BodyId > 0)
                {
                     // A barycentre the system does not list yet is created as a placeholder of
                     // type "Null", named with its id, so it can hold derived values.
                     Body parentNullBody = system.Bodies.FirstOrDefault(b => b.BodyId == firstParent.BodyId);
                     if (parentNullBody == null)
                     {
                        parentNullBody = new Body
                        {
                            BodyId = firstParent.BodyId,
                            Name = $"(Missing) Barycentre {firstParent.BodyId}",
                            Type = "Null",
                            System = system
                        };
                        system.Bodies.Add(parentNullBody);
                     }
                     // Runs after this body's own fields are set, so the scanned body's mass and
                     // parents count toward the barycentre totals.
                     UpdateBaryCentreMassAndDistance(parentNullBody, system);
                }
                
            }
            return body;
        }

        /// <summary>
        /// Convert Journal scan ringClass to Spansh ring type
        /// Journal adds "eRingClass_" prefix
        /// </summary>
        /// <param name="ringClass"></param>
        /// <returns></returns>
        private static string NormalizeRingClass(string ringClass) =>
            ringClass switch
            {
                "eRingClass_Rocky" => "Rocky",
                "eRingClass_Icy" => "Icy",
                "eRingClass_Metallic" => "Metallic",
                "eRingClass_MetalRich" => "Metal Rich",
                "eRingClass_RockyIce" => "Rocky", // no "rocky ice" type ring option in Spansh, going with close enough
                _ => ringClass // Unknown/unhandled
            };

        /// <summary>
        /// One compiled pattern shared by all callers; it matches runs of one or more whitespace
        /// characters.
        /// </summary>
        private static readonly Regex sWhitespace = new(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Used only by the async RetrieveBody; the static members never touch it.
        /// </summary>
        private readonly IStarSystemInfoProvider infoProvider;

        /// <summary>
        /// Remove whitespace within a string
        /// </summary>
        /// <param name="input"></param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        public static string ReplaceWhitespace(string input, string replacement)
        {
            // Each whitespace run becomes a single replacement, not one per character: "A  1" with
            // "_" gives "A_1".
            return sWhitespace.Replace(input, replacement);
        }

        /// <summary>
        /// Convert StarType to a translatable Spansh's subtype
        /// </summary>
        /// <returns></returns>
        public static string? TranslateStarType(StarType starType)
        {
            // Returns the subtype text for each star type named below. Other types fall back to
            // the enum's StringValue; RetrieveBody turns a null result into an empty string.
            switch (starType)
            {
                // Main Sequence
                case StarType.O: return "O (Blue-White) Star";
                case StarType.B: return "B (Blue-White) Star";
                case StarType.A: return "A (Blue-White) Star";
                case StarType.F: return "F (White) Star"; 
                case StarType.G: return "G (White-Yellow) Star";
                case StarType.K: return "K (Yellow-Orange) Star";
                case StarType.M: return "M (Red dwarf) Star";
                case StarType.L: return "L (Brown dwarf) Star";
                case StarType.T: return "T (Brown dwarf) Star";
                case StarType.Y: return "Y (Brown dwarf) Star";

                // Other types
                case StarType.T_Tauri: return "T Tauri Star";
                case StarType.Herbig_Ae_Be: return "Herbig Ae/Be Star";
                case StarType.WolfRayet: return "Wolf-Rayet Star";
                case StarType.WolfRayet_N: return "Wolf-Rayet N Star";
                case StarType.WolfRayet_NC: return "Wolf-Rayet NC Star";
                case StarType.WolfRayet_C: return "Wolf-Rayet C Star";
                case StarType.WolfRayet_O: return "Wolf-Rayet O Star";
                case StarType.CS:
                case StarType.C:
                case StarType.CN:
                case StarType.CH:
                case StarType.CHd:
                case StarType.CJ:
                    // Uses the enum member's own name, so StarType.CN yields "CN Star".
                    return starType + " Star";
                case StarType.MS: return "MS-type Star";
                case StarType.S: return "S-type Star";

                // White Dwarf
                case StarType.D:
                case StarType.DA:
                case StarType.DAB:
                case StarType.DAO:
                case StarType.DAZ:
                case StarType.DAV:
                case StarType.DB:
                case StarType.DBZ:
                case StarType.DBV:
                case StarType.DO:
                case StarType.DOV:
                case StarType.DQ:
                case StarType.DC:
                case StarType.DCV:
                case StarType.DX:
                    // All white dwarf variants share one label and differ only in the StringValue
                    // placed in the parentheses.
                    return "White Dwarf (" + starType.StringValue() + ") Star";

                case StarType.N: return "Neutron Star";
                case StarType.H: return "Black Hole";
                case StarType.SupermassiveBlackHole: return "Supermassive Black Hole";

                // Giants
                case StarType.SuperGiant_A: return "A (Blue-White super giant) Star";
                case StarType.SuperGiant_F: return "F (White super giant) Star";
                case StarType.SuperGiant_M: return "M (Red super giant) Star";
                case StarType.MGiant: return "M (Red giant) Star";
                case StarType.KGiant: return "K (Yellow-Orange giant) Star";
                default: return starType.StringValue();
            }
        }

        /// <summary>
        /// Translates the planet class into modern version if needed
        /// </summary>
        /// <param name="planetClass"></param>
        /// <returns></returns>
        public static string TranslatePlanetClass(string planetClass)
        {
            // Lower-casing makes the match case-insensitive, e.g. "Sudarsky Class III Gas Giant"
            // gives "Class III Gas Giant". Any other class comes back unchanged, with its original
            // casing.
            switch (planetClass.ToLowerInvariant())
            {
                case "sudarsky class i gas giant": return "Class I Gas Giant";
                case "sudarsky class ii gas giant": return "Class II Gas Giant";
                case "sudarsky class iii gas giant": return "Class III Gas Giant";
                case "sudarsky class iv gas giant": return "Class IV Gas Giant";
                case "sudarsky class v gas giant": return "Class V Gas Giant";
                default: return planetClass;
            }
        }

        /// <summary>
        /// Update Barycentre with orbital parameters
        /// </summary>
        /// <param name="system"></param>
        /// <param name="eventArgs"></param>
        public static void UpdateBaryCentre(StarSystem system, ScanBaryCentreEvent.ScanBaryCentreEventArgs eventArgs)
        {
            // Finds the barycentre by BodyId, or adds a "Null" placeholder so the orbit data has a
            // place to go.
            Body? body = system.Bodies.FirstOrDefault(b => b.BodyId == eventArgs.BodyID);
            if (body == null)
            {
                body = new Body
                {
                    BodyId = eventArgs.BodyID,
                    Name = $"(missing) Barycentre {eventArgs.BodyID}",
                    Type = "Null",
                    System = system
                };

                system.Bodies.Add(body);
            }
            // Given details
            body.SemiMajorAxis = eventArgs.SemiMajorAxis / 1.495978707E+11d;
            body.OrbitalEccentricity = eventArgs.Eccentricity;
            body.OrbitalInclination = eventArgs.OrbitalInclination;
            body.ArgOfPeriapsis = eventArgs.Periapsis;
            body.OrbitalPeriod = eventArgs.OrbitalPeriod / 86400d;
            body.AscendingNode = eventArgs.AscendingNode;
            body.MeanAnomaly = eventArgs.MeanAnomaly;

            // A default timestamp is skipped, so an event without a time does not erase the stored
            // update time.
            if (eventArgs.Timestamp != default(DateTime))
            {
                body.UpdateTime = eventArgs.Timestamp;
            }
            // Recomputes derived mass and distance after the orbit is stored, because the distance
            // uses the new semi-major axis and eccentricity.
            UpdateBaryCentreMassAndDistance(body, system);
        }

        /// <summary>
        /// Set barycentre members MassEM & DistanceToArrival from children/descendate body properties, can only be retrieved once all system bodies known (e.g processing FSDJump journal)
        /// </summary>
        /// <param name="barycentreBody"></param>
        /// <param name="system"></param>
        private static void UpdateBaryCentreMassAndDistance(Body barycentreBody, StarSystem system)
        {
            // No barycentre can be identified for these ids
            if (barycentreBody.BodyId <= 0)
            {
                // Returning here leaves mass, parents and distance untouched.
                return;
            }

            int barycentreBodyId = barycentreBody.BodyId;
            // Children are the bodies whose nearest parent is this barycentre. The query is lazy,
            // so it is re-run over system.Bodies by each Any, Sum, First and Average below.
            IEnumerable<Body> childrenBodies = system.Bodies.Where(b => (b.Parents?.FirstOrDefault()?.Null ?? -1) == barycentreBodyId);

            if (childrenBodies.Any())
            {
                // Solar masses are converted at 332,946 Earth masses each and added to Earth
                // masses, with null counted as 0. Stars of 1.0 and 0.5 solar masses give 499,419.
                barycentreBody.EarthMasses = childrenBodies.Sum(t => (t.SolarMasses ?? 0) * 332946d + (t.EarthMasses ?? 0));

                // Grab parents of the first child and remove the barycenter as we don't want it to reference itself 
                Body childBody = childrenBodies.First();
                // The barycentre takes the first child's parent chain without its own entry, so it
                // points to the next level up and not to itself.
                barycentreBody.Parents = childBody.Parents
                    .Where(p => p.Null != barycentreBodyId).ToList();
            } else
            {
                // With no known children the mass is set to 1 Earth mass.
                barycentreBody.EarthMasses = 1;
            }

            // Distance To Arrival we need to account for elliptical orbit: Calculate distance to centre of elipse at the half way-point
            // of difference between maximum and minimum possible distance, b is the semi-minor axis
            if (barycentreBody.SemiMajorAxis is double semiMajorAuExact)
            {
                // Light-seconds per AU, used to turn the AU result into the same unit as other
                // arrival distances.
                double lightSecondsPerAu = 499.004; // AU to light seconds conversion

                // Eccentricity is capped at 1, and a missing value counts as 0, giving a circle.
                double eccentricity = Math.Min(1.0d, barycentreBody.OrbitalEccentricity.GetValueOrDefault());
                double semiMinorAuExact = semiMajorAuExact * Math.Sqrt(1 - eccentricity * eccentricity);
                // Root mean square of the semi-major and semi-minor axes. For a = 2 AU and e =
                // 0.6: b = 1.6, √((4 + 2.56) / 2) ≈ 1.811 AU, about 903.7 light-seconds.
                double halfWay = Math.Sqrt((semiMajorAuExact * semiMajorAuExact
                                        + semiMinorAuExact * semiMinorAuExact) / 2);

                barycentreBody.DistanceToArrival = halfWay * lightSecondsPerAu;
            } else if (childrenBodies.Any())
            {
                // Without an orbit, the children's mean arrival distance stands in.
                barycentreBody.DistanceToArrival = childrenBodies.Average(t => t.DistanceToArrival); // Simple barycentre calc if we didn't have an orbit
            } else // Final fallback!
            {
                // With neither an orbit nor children, a fixed value of 20 is used.
                barycentreBody.DistanceToArrival = 20;
            }
        }
    }
}
