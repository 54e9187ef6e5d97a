/*
 * Converts an EDSM star system into the Spansh model, first swapping in a fuller record fetched by
 * name when a provider is given. Stations not flagged planetary are attached to the system, while
 * each body collects fresh copies of every station whose location points at it by body id or name.
 * Factions, parents and body data are copied field by field, station service names pass through
 * StationServiceNormalizer, and UpdateLinks is called once the system is built.
 */
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;
using Faction = EDDBInfo.Models.Spansh.Faction;
using Body = EDDBInfo.Models.Spansh.Body;
using Parent = EDDBInfo.Models.Edsm.Parent;
using StarPosition = EDDBInfo.Models.Edsm.StarPosition;

namespace EDDBInfo.Spansh
{
    public static class EdsmToSpanshMapper
    {
        /// <summary>
        /// Returns null only for null input; otherwise it maps whichever record it ends up with. A
        /// cancelled token skips the fetch but not the mapping, Id64 falls back to the EDSM Id, and
        /// missing coordinates become StarPosition.UNKNOWN.
        /// </summary>
        public static async Task<StarSystem?> Map(EDDBInfo.Models.Edsm.StarSystem? edsm, IEDSMInfoProvider? edsmProvider = null, CancellationToken token = default)
        {
            if (edsm == null)
                return null;

            // 1. Fetch full details from EDSM if provider exists
            if (edsmProvider != null && !string.IsNullOrEmpty(edsm.Name) && !token.IsCancellationRequested)
            {
                // The catch takes every exception, including a cancellation thrown by the fetch,
                // so the caller's record is mapped instead and no error escapes from this step.
                try
                {
                    var full = await edsmProvider.RetrieveStarSystem(edsm.Name, token).ConfigureAwait(false);
                    // A null result from the provider leaves the caller's record in place rather
                    // than emptying the system.
                    if (full != null)
                        edsm = full;
                }
                catch
                {
                    /* keep original on failure */
                }
            }

            // 2. Map to Spansh system
            var result = new StarSystem
            {
                Name = edsm.Name,
                Id64 = edsm.Id64 ?? edsm.Id,
                Coords = edsm.Coords ?? StarPosition.UNKNOWN,
                Allegiance = edsm.Allegiance,
                Government = edsm.Government,
                Population = edsm.Population,
                PrimaryEconomy = edsm.Economy,
                SecondaryEconomy = edsm.SecondEconomy,
                Security = edsm.Security,
                Stations = MapStations(edsm.Stations?.Where(s => !s.IsPlanetary)).ToList(),
                Factions = MapFactions(edsm.Factions).ToList(),
                Bodies = MapBodies(edsm.Bodies, edsm.Stations).ToList(),
                BodyCount = edsm.Bodies?.Count()
            };

            // The controlling faction goes through MapFaction, so its EDSM Id lands in FactionId
            // just as for the faction list.
            if (edsm.ControllingFaction != null)
                result.ControllingFaction = MapFaction(edsm.ControllingFaction);

            result.UpdateLinks();
            return result;
        }

        private static Faction? MapFaction(EDDBInfo.Models.Edsm.Faction f)
        {
            if (f == null)
                return null;

            return new Faction
            {
                Name = f.Name,
                Allegiance = f.Allegiance,
                Government = f.Government,
                State = f.State,
                Influence = f.Influence,
                FactionId = f.Id,
            };
        }

        /// <summary>
        /// Builds an eager list with one Spansh station per input. UpdateTime is stamped with the
        /// current UTC time at mapping rather than taken from EDSM, and State comes from the
        /// station's controlling faction.
        /// </summary>
        private static IEnumerable<Station> MapStations(IEnumerable<EDDBInfo.Models.Edsm.Station>? stations)
        {
            if (stations == null)
                return Enumerable.Empty<Station>();

            var result = new List<Station>();

            foreach (var s in stations)
            {
                var sp = new Station
                {
                    Id = s.Id,
                    Name = s.Name,
                    Type = s.Type,
                    Allegiance = s.Allegiance,
                    Government = s.Government,
                    DistanceToArrival = s.DistanceToArrival,
                    PrimaryEconomy = s.Economy,
                    Services = GetEdsmServices(s),
                    State = s.ControllingFaction?.State,
                    UpdateTime = DateTime.UtcNow
                };

                // Coordinates are copied only when a location exists; otherwise Latitude and
                // Longitude keep their defaults.
                if (s.StationLocation != null)
                {
                    sp.Latitude = s.StationLocation.Latitude;
                    sp.Longitude = s.StationLocation.Longitude;
                }

                // Minimal shipyard list if any (EDSM only gives names)
                if (s.SellingShips != null && s.SellingShips.Any())
                {
                    // EDSM supplies only ship names, so each Ship gets just a Name; a null or
                    // empty list leaves Shipyard unset.
                    var ships = s.SellingShips.Select(name => new EDDBInfo.Models.Spansh.Ship { Name = name }).ToList();
                    sp.Shipyard = new EDDBInfo.Models.Spansh.Shipyard { Ships = ships, UpdateTime = DateTime.UtcNow };
                }

                result.Add(sp);
            }

            return result;
        }

        /// <summary>
        /// Copies OtherServices into a new list so the EDSM collection is not extended, then adds a
        /// name for each flag that is true (null counts as false). Example: ["Commodity market",
        /// "refuel"] with HaveMarket true becomes ["Commodity market", "refuel", "Market"], which
        /// normalizes to ["Market", "Refuel"] because the appended "Market" repeats the first
        /// entry's canonical form.
        /// </summary>
        private static List<string> GetEdsmServices(EDDBInfo.Models.Edsm.Station s)
        {
            var services = s.OtherServices?.ToList() ?? new();
            if (s.HaveMarket == true) services.Add("Market");
            if (s.HaveShipyard == true) services.Add("Shipyard");
            if (s.HaveOutfitting == true) services.Add("Outfitting");

            // Map known EDSM names to canonical names
            return new List<string>(StationServiceNormalizer.Normalize(services));
        }

        /// <summary>
        /// Returns a lazy sequence; Map materializes it with ToList.
        /// </summary>
        private static IEnumerable<Faction> MapFactions(IEnumerable<EDDBInfo.Models.Edsm.Faction>? factions)
        {
            if (factions == null) return Enumerable.Empty<Faction>();
            return factions.Select(f => new Faction
            {
                Name = f.Name,
                Allegiance = f.Allegiance,
                Government = f.Government,
                State = f.State,
                Influence = f.Influence,
                FactionId = f.Id != null ? (long?)f.Id : null
            });
        }

        /// <summary>
        /// Returns a lazy sequence evaluated when Map calls ToList. A missing BodyId becomes 0 and
        /// Radius falls back to SolarRadius; the atmosphere and material dictionaries are copied so
        /// the two models share no dictionary instance.
        /// </summary>
        private static IEnumerable<Body> MapBodies(
    IEnumerable<EDDBInfo.Models.Edsm.Body>? bodies,
    IEnumerable<EDDBInfo.Models.Edsm.Station>? stations)
        {
            if (bodies == null)
                return Enumerable.Empty<Body>();

            // Every EDSM station is considered here, planetary or not. Matching uses the original
            // nullable BodyId, so a body without an id is matched only by name and picks up no
            // stations at body id 0. Each body calls MapStations again, so its stations are
            // separate objects from those on the system list.
            return bodies.Select(b => new Body
            {
                Name = b.Name,
                Type = b.Type,
                SubType = b.SubType,
                BodyId = b.BodyId ?? 0,
                Id64 = b.Id64,
                DistanceToArrival = b.DistanceToArrival,
                Radius = b.Radius ?? b.SolarRadius,
                Gravity = b.Gravity,
                SurfaceTemperature = b.SurfaceTemperature,
                IsLandable = b.IsLandable,
                SolarRadius = b.SolarRadius,
                SolarMasses = b.SolarMasses,
                SurfacePressure = b.SurfacePressure,
                VolcanismType = b.VolcanismType,
                AtmosphereType = b.AtmosphereType,
                AtmosphereComposition = b.AtmosphereComposition != null
                ? new Dictionary<string, double>(b.AtmosphereComposition)
                : null,
                Materials = b.Materials != null
                ? new Dictionary<string, double>(b.Materials)
                : null,
                OrbitalPeriod = b.OrbitalPeriod,
                SemiMajorAxis = b.SemiMajorAxis,
                OrbitalEccentricity = b.OrbitalEccentricity,
                OrbitalInclination = b.OrbitalInclination,
                ArgOfPeriapsis = b.ArgOfPeriapsis,
                // EDSM -1 is a sentinel for "unknown/not applicable"
                MeanAnomaly = b.MeanAnomaly == -1 ? null : b.MeanAnomaly,
                AscendingNode = b.AscendingNode,
                Parents = MapParents(b.Parents),

                // Calculate station array for each body
                Stations = new List<Station>(
               MapStations(stations
                  ?.Where(s => s != null
                    && s.StationLocation != null
                    && ((b.BodyId != null && s.StationLocation.BodyId == b.BodyId.Value)
                       || (!string.IsNullOrEmpty(s.StationLocation.BodyName)
                          && string.Equals(s.StationLocation.BodyName, b.Name, StringComparison.OrdinalIgnoreCase))
                      )
                    )
                  .ToList()
             )
         )
            });
        }

        /// <summary>
        /// A null sequence yields an empty list rather than null, and null entries are skipped, so
        /// Body.Parents is never null.
        /// </summary>
        private static List<Parent> MapParents(IEnumerable<EDDBInfo.Models.Edsm.Parent> parents)
        {
            if (parents == null)
                return new List<Parent>();
            return parents
        .Where(p => p != null)
        .Select(p => new Parent { Type = p.Type, BodyId = p.BodyId })
        .ToList();
        }
    }
}
