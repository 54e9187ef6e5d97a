/*
 * Walks a navigation route leg by leg, estimates the fuel for each jump from the ship's mass and
 * frame shift drive data, and reports how far the current fuel reaches. AnalyzeAsync first
 * resolves every route element to a star system through the info provider, keeping nulls so list
 * indexes match route positions. It then fills one LegInfo per consecutive pair of systems using
 * ComputeFuelForJump. The last reachable index bounds two backward searches: one for the nearest
 * scoopable main star and one for a refuel station that fits the ship's landing pad, ranked by a
 * weighted score. It returns null for a null or empty route, or when cancellation is requested
 * during the lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteJournalReader;
using EliteG19s.Memories;
using EliteG19s.Models;

namespace EliteG19s
{
    /// <summary>
    /// Analyzes NAV route based on ship parameters with route leg breakdown.
    /// </summary>
    public class NavRouteAnalyzer
    {
        /// <summary>
        /// Optional source of FSD data looked up by module symbol; when it is null, no FSD data is
        /// found and every jump uses the distance-halving fallback in ComputeFuelForJump.
        /// </summary>
        private readonly MemoryManager? _memoryManager;

        public NavRouteAnalyzer(MemoryManager? memoryManager = null) {
            _memoryManager = memoryManager;
        }

        /// <summary>
        /// Computes fuel required for a single jump given distance, fuel levels, and FSD data.
        /// Formula: FuelMultiplier * (distance * (shipMass / optimalMass))^FuelPower
        /// </summary>
        private double ComputeFuelForJump(ShipInfo ship, double distanceLy, double fuelLevel,
            double fuelReserve, double fsdOptimalMass, FrameShiftDriveData? fsdData = null)
        {
            // Without known FSD data or an unladen mass, the estimate is half the distance, so a
            // 20 ly jump costs 10.
            if (fsdData == null || ship == null || ship.UnladenMass == 0) {
                return distanceLy / 2;
            }

            // Mass adds the fuel still aboard, the reserve and the cargo count to the unladen
            // mass; fuel that has run negative later in the route counts as zero.
            double shipMass = ship.UnladenMass + Math.Max(0, fuelLevel) + fuelReserve + ship.CurrentCargoCount;
            // Worked example: a multiplier of 0.01, a power of 2, a 10 ly jump and a mass equal to
            // the optimal mass give 0.01 * 10^2 = 1. Extra mass scales the base before the power
            // is applied.
            double fuel = fsdData.FuelMultiplier * Math.Pow(distanceLy * (shipMass / fsdOptimalMass), fsdData.FuelPower);

            return fuel;
        }

        /// <summary>
        /// Analyzes NAV route based on ship parameters with detailed route leg breakdown.
        /// </summary>
        /// <param name="ship">Ship with fuel and range information</param>
        /// <param name="route">List of route elements</param>
        /// <param name="infoProvider">Provider for star system information</param>
        /// <returns>NAV route analysis result or null if route is empty</returns>
        public async Task<NavRouteAnalysis?> AnalyzeAsync(ShipInfo ship, IEnumerable<RouteElement>? route,
            IStarSystemInfoProvider infoProvider, CancellationToken token)
        {
            var analysis = new NavRouteAnalysis();
            if (route == null) {
                return null;
            }

            // Reuses the array when the caller passed one, so the sequence is enumerated only
            // once.
            var routeElements = route as RouteElement[] ?? route.ToArray();
            if (routeElements.Length == 0) {
                return null;
            }

            // Get FSD data: prefer MemoryManager by symbol, fallback to fixed mass if available
            var knownFsdData = _memoryManager?.GetFsdBySymbol(ship.FsdModuleItem);
            // The defaulted instance only supplies the optimal-mass fallback and the class, rating
            // and max-fuel fill-ins below; fuel estimates receive knownFsdData, so a failed lookup
            // means the halving fallback.
            var fsdData = knownFsdData ?? new FrameShiftDriveData();

            double fuelLevel = ship.FuelLevel;
            // Ship-reported optimal mass wins; otherwise the FSD record's value is used, else 0.
            double optimalMass = ship.FsdOptimalMass > 0 ? ship.FsdOptimalMass : fsdData?.OptimalMass ?? 0;
            if (ship.MaxFuelPerJump > 0) {
                fsdData.MaxFuel = ship.MaxFuelPerJump;
            }

            // A non-positive class becomes 5 and an empty rating becomes C on the FSD object.
            if (fsdData.Class <= 0) {
                fsdData.Class = 5;
            }

            if (string.IsNullOrEmpty(fsdData.Rating)) {
                fsdData.Rating = "C";
            }

            var systems = new List<StarSystem?>();
            foreach (var element in routeElements) {
                // Checked before each lookup, so a cancelled token yields null rather than a
                // partial analysis.
                if (token.IsCancellationRequested) {
                    return null;
                }
                // Lookups run one at a time in route order; a null result is still added so
                // systems[i] lines up with routeElements[i].
                var starSystem = await infoProvider.RetrieveStarSystem(element.SystemAddress, element.StarSystem!, token);
                systems.Add(starSystem);
            }

            analysis.StartSystem = systems.FirstOrDefault();
            analysis.DestinationSystem = systems.LastOrDefault();

            analysis.TotalFuelAvailable = ship.FuelLevel;
            analysis.TotalFuelCapacity = ship.MaxFuel;

            int lastReachableIndex = -1; // Index of reachable star system
            // One leg per consecutive pair, so n systems give n-1 legs; a single-system route
            // produces none and leaves the reachable index at -1.
            for (int i = 0; i < systems.Count - 1; i++) {
                var fromStarSystem = systems[i];
                var toStarSystem = systems[i + 1];

                // Compute distance in light years using provided 3D coordinates.
                // Fall back to zero if systems or coordinates are missing.
                double distance = 0.0;
                if (fromStarSystem?.Coords != null && toStarSystem?.Coords != null)
                {
                    var dx = fromStarSystem.Coords.X - toStarSystem.Coords.X;
                    var dy = fromStarSystem.Coords.Y - toStarSystem.Coords.Y;
                    var dz = fromStarSystem.Coords.Z - toStarSystem.Coords.Z;
                    // Euclidean distance in coordinate units; offsets of 3, 4 and 0 give 5.
                    distance = Math.Sqrt((double)(dx*dx + dy*dy + dz*dz));
                }

                // Uses the fuel left before this leg, so later jumps are computed with a lighter
                // ship as fuel burns off.
                double fuelConsumed = ComputeFuelForJump(ship, distance, fuelLevel, ship.FuelReserve, optimalMass, knownFsdData);

                // The destination counts as scoopable when the first body flagged as main star is
                // scoopable; no bodies or no main star reads as false.
                var leg = new LegInfo
                {
                    FromIndex = i,
                    ToIndex = i + 1,
                    FromSystem = fromStarSystem?.Name,
                    ToSystem = toStarSystem?.Name,
                    DistanceLy = distance,
                    ShipMassTons = ship.UnladenMass,
                    FuelBefore = fuelLevel,
                    FuelConsumed = fuelConsumed,
                    FuelAfter = fuelLevel - fuelConsumed,
                    ToSystemScoopable = toStarSystem?.Bodies?.FirstOrDefault(bb => bb.MainStar.GetValueOrDefault())?.IsScoopable ?? false
                };

                analysis.LegDetails.Add(leg);

                // A leg that leaves fuel above zero extends the reach to its destination system.
                if (leg.FuelAfter > 0) {
                    lastReachableIndex = i + 1;
                }
                else {
                    // Runs at most once because the flag is cleared here; reach then stops at the
                    // failing leg's start system.
                    if (analysis.EnoughFuelForRoute) {
                        lastReachableIndex = i;
                        analysis.EnoughFuelForRoute = false;
                    }
                }

                // fuelLevel keeps dropping below zero after running dry, so later legs and
                // RemainingFuelAfterLast show the deficit.
                fuelLevel -= fuelConsumed;
            }

            analysis.LastReachableIndex = lastReachableIndex;
            analysis.LastReachableSystem = lastReachableIndex >= 0 ? systems[lastReachableIndex]?.Name : null;
            analysis.RemainingFuelAfterLast = fuelLevel;
            // The route starts at index 0, so the reachable index equals the number of jumps: with
            // four systems all reachable it is 3. An index of -1 reports 0.
            analysis.JumpsPossible = Math.Max(0, lastReachableIndex);

            if (analysis.EnoughFuelForRoute) {
                // Stored as a fraction of capacity, so 8 left out of 32 gives 0.25.
                analysis.FuelLevelAtDestinationPercentage = fuelLevel / ship.MaxFuel;
            }

            // Determine last scoopable star along the reachable portion of the route
            for (int idx = analysis.LastReachableIndex; idx >= 0; idx--) {
                // Walking backward from the furthest reachable system picks the scoopable main
                // star closest to where reach ends; with an index of -1 the loop doesn't run.
                var sys = systems[idx];
                if (sys == null) continue;
                var mainstar = sys.Bodies?.FirstOrDefault(b => b.MainStar.GetValueOrDefault());
                if (mainstar != null && mainstar.IsScoopable) {
                    analysis.LastScoopableIndex = idx;
                    analysis.LastScoopableSystem = sys;
                    analysis.LastScoopableStar = mainstar.Name;
                    break;
                }
            }

            // Find preferred refuel station in the reachable portion of the route
            var helper = ship.LandingPadSize switch
            {
                "Large" => "Large",
                "Medium" => "Medium",
                _ => "Small"
            };

            // Lower scores win; starting at MaxValue means the first eligible station is always
            // taken.
            double bestScore = double.MaxValue;
            Station? bestStation = null;
            StarSystem? bestStationSystem = null;
            int bestStationSystemIndex = -1;

            int maxIndex = analysis.LastReachableIndex; // may be -1
            double wJumps = 1.0; // weight for jumps away
            double wPlanet = 1.0; // penalty if station is planetary
            // Arrival distance is divided by 20000 ls and capped at 1, so it adds at most 0.8 and
            // never outweighs a whole jump.
            double wArrival = 0.8; // weight for ls distance (scaled)
            double maxArrival = 20000.0; // normalization for ls distance

            for (int idx = maxIndex; idx >= 0; idx--)
            {
                var sys = systems[idx];
                if (sys == null) continue;
                var stations = sys.GetAllStations();
                if (stations == null) continue;
                // One point per system back from the last reachable one. An orbital station at
                // 2000 ls in the last reachable system scores 0 + 0 + 0.1*0.8 = 0.08, while a
                // planetary one at 500 ls a system earlier scores 1 + 1 + 0.02 = 2.02.
                double jumpsAway = (maxIndex - idx) * wJumps;
                // Jumps-away only grows as idx falls, and the other terms are not negative for
                // non-negative arrival distances, so once this term alone exceeds the best score
                // no earlier system can win.
                if (jumpsAway > bestScore) break; // can't improve further
                foreach (var st in stations)
                {
                    if (st == null) continue;
                    if (!st.HasService("Refuel")) continue;
                    if (st.IsFleetCarrier()) continue;
                    // check pad fit
                    bool padOk = (helper == "Large" && st.LandingPads?.Large is > 0)
                        || (helper == "Medium" && (st.LandingPads?.Medium is > 0 || st.LandingPads?.Large is > 0))
                        || (helper == "Small" && (st.LandingPads?.Small is > 0 || st.LandingPads?.Medium is > 0 || st.LandingPads?.Large is > 0));
                    // A pad of the ship's size or larger fits, so a Medium ship accepts Medium or
                    // Large pads; an unrecognised pad size is treated as Small.
                    if (!padOk) continue;

                    double distanceScore = jumpsAway;
                    double planetScore = st.IsPlanetary ? wPlanet : 0.0;
                    // DistanceToArrival is in light-seconds; normalize to [0,1]
                    double dist = st.DistanceToArrival ?? 1000.0;
                    double distNorm = Math.Min(1.0, dist / maxArrival);
                    // We want the closest arrival -> farther stations get a larger penalty
                    double distancePenalty = distNorm * wArrival;

                    double score = distanceScore + planetScore + distancePenalty;
                    // Strict less-than keeps the first station found on ties, which is the one in
                    // the later route system.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestStation = st;
                        bestStationSystem = sys;
                        bestStationSystemIndex = idx;
                    }
                }
            }

            if (bestStation != null && bestStationSystem != null)
            {
                analysis.PreferredRefuelStation = bestStation.DisplayName;
                analysis.PreferredRefuelSystem = bestStationSystem;
                analysis.PreferredRefuelDistanceLs = bestStation.DistanceToArrival;
                // This is an index from the route start, so it counts jumps from the start system,
                // not from the last reachable one.
                analysis.JumpsToPreferredRefuelStation = bestStationSystemIndex;
            }

            return analysis;
        }
    }
}
