using System;
using System.Collections.Generic;
using System.Linq;

namespace EliteG19s.GPS
{
    /// <summary>
    /// Provides utilities for generating procedural races on planetary surfaces,
    /// including race instancing, races, checkpoints and time calculations.
    /// </summary>
    public class RaceGenerator
    {
        /// <summary>
        /// Shared fallback RNG for public calls that take no seed; seeded paths pass their own
        /// Random so results repeat for the same system and body.
        /// </summary>
        private readonly System.Random _random;
        private readonly EDDBInfo.Models.Spansh.Body? _body;
        private readonly EliteG19s.Options.GPSOptions _gpsOptions;

        /// <summary>
        /// Terrain-aware speed assumption for SRV vehicles (meters per second).
        /// </summary>
        private const double SrvTerrainAwareSpeed = 10.0;

        /// <summary>
        /// Terrain-aware speed assumption for SLF vehicles (meters per second).
        /// </summary>
        private const double SlfTerrainAwareSpeed = 100.0;

        /// <summary>
        /// Fixed spacing between checkpoints in minutes.
        /// </summary>
        private const int CheckpointSpacingMinutes = 1;

        /// <summary>
        /// Creates a default RaceGenerator with a random seed.
        /// </summary>
        public RaceGenerator() : this(null)
        {
        }

        /// <summary>
        /// Creates a RaceGenerator with optional body context and optional random seed for deterministic testing.
        /// </summary>
        public RaceGenerator(EDDBInfo.Models.Spansh.Body? body, System.Random? random = null)
        {
            // This constructor leaves _gpsOptions null, so ApplyCheckpointTolerances falls back to
            // its built-in defaults of 75 m for SLF and 20 m for SRV.
            _body = body;
            _random = random ?? new System.Random();
        }

        /// <summary>
        /// Creates a RaceGenerator with body context and GPS options for configurable checkpoint tolerances.
        /// </summary>
        public RaceGenerator(EDDBInfo.Models.Spansh.Body? body, EliteG19s.Options.GPSOptions? gpsOptions, System.Random? random = null)
        {
            _body = body;
            // A null options argument becomes a default GPSOptions, so the configured-tolerance
            // branch is always taken for instances built here.
            _gpsOptions = gpsOptions ?? new EliteG19s.Options.GPSOptions();
            _random = random ?? new System.Random();
        }

        /// <summary>
        /// Computes a deterministic seed integer from systemAddress and bodyId.
        /// The result is always non-negative and avoids int.MinValue.
        /// </summary>
        private int ComputeSeedInt(long systemAddress, int bodyId)
        {
            // Folds the 64-bit address into 32 bits by XOR of its low and high halves, then mixes
            // in bodyId, so nearby addresses still give different seeds.
            int hash = (int)(systemAddress & 0xFFFFFFFF);
            hash ^= (int)((systemAddress >> 32) & 0xFFFFFFFF);
            hash ^= bodyId;
            // Negating int.MinValue overflows back to itself, so it is mapped to int.MaxValue
            // first to keep the result non-negative.
            if (hash == int.MinValue) hash = int.MaxValue;
            if (hash < 0) hash = -hash;
            return hash;
        }

        /// <summary>
        /// Returns a deterministic RNG derived from systemAddress and bodyId.
        /// </summary>
        private System.Random SeedFromBody(long systemAddress, int bodyId)
        {
            return new System.Random(ComputeSeedInt(systemAddress, bodyId));
        }

        /// <summary>
        /// Returns a deterministic RNG derived from systemAddress, bodyId and an additional salt (e.g. variant index).
        /// </summary>
        private System.Random SeedFromBody(long systemAddress, int bodyId, int salt)
        {
            // The salt is XORed after the base seed is computed, so the sign can flip again and
            // the same MinValue and negation guard is repeated.
            int hash = ComputeSeedInt(systemAddress, bodyId) ^ salt;
            if (hash == int.MinValue) hash = int.MaxValue;
            if (hash < 0) hash = -hash;
            return new System.Random(hash);
        }

        /// <summary>
        /// Computes a deterministic random start position within the provided tight spawn region.
        /// </summary>
        private (double, double) GenerateProceduralLocationInRegion(System.Random? seed, (double minLat, double maxLat, double minLon, double maxLon) region)
        {
            // A seeded Random gives a repeatable start point; only the fallbacks make it vary
            // between calls.
            var rnd = seed ?? _random ?? new System.Random();
            double lat = region.minLat + rnd.NextDouble() * (region.maxLat - region.minLat);
            double lon = region.minLon + rnd.NextDouble() * (region.maxLon - region.minLon);
            return (lat, lon);
        }

        /// <summary>
        /// Calculates the number of spawn regions for a body using bands of about 50 km
        /// along its circumference. Large planets will have more regions (and thus more races)
        /// while small planets will have fewer, maintaining consistent density.
        /// </summary>
        /// <param name="body">The planetary body.</param>
        /// <returns>Number of spawn regions, capped at 2000.</returns>
        public int CalculateRaceCount(EDDBInfo.Models.Spansh.Body? body)
        {
            // With no body or a missing or non-positive radius, a fixed count of 20 is returned
            // instead of a size-based one.
            if (body is null) return 20;
            double radius = body.Radius ?? 0.0;
            if (radius <= 0)
            {
                return 20;
            }

            // Radii above 20000 are taken as metres and scaled to kilometres; smaller values are
            // taken as kilometres already. For example, 2,500,000 becomes 2500 km.
            if (radius > 20000)
            {
                radius = radius / 1000.0;
            }

            // Number of latitude bands: half circumference split into 50 km bands
            int latitudeBands = Math.Max(2, (int)Math.Ceiling(Math.PI * radius / 50.0));

            // Number of longitude bands: full circumference split into 50 km bands
            int longitudeBands = Math.Max(2, (int)Math.Ceiling(2 * Math.PI * radius / 50.0));

            // Total potential spawn regions on the surface
            int potentialRegions = latitudeBands * longitudeBands;

            // Cap the result to a reasonable maximum to avoid performance issues
            // and diminishing returns on extremely large bodies
            return Math.Min(potentialRegions, 2000);
        }

        /// <summary>
        /// Calculates the number of checkpoints based on race difficulty level.
        /// Each checkpoint is spaced 1 minute apart, so checkpoint count directly
        /// determines the race duration.
        ///
        /// Difficulty levels:
        /// - Novice: 5-10 Checkpoints (5-10 minutes)
        /// - Expert: 15-25 Checkpoints (15-25 minutes)
        /// - Dangerous: 30-40 Checkpoints (30-40 minutes)
        /// - Elite: 50-60 Checkpoints (50-60 minutes)
        /// </summary>
        /// <param name="level">Race difficulty level determines the range.</param>
        /// <returns>Number of checkpoints based on difficulty level.</returns>
        public int CalculateCheckpointCount(RaceLevel level)
        {
            return CalculateCheckpointCount(_random ?? new System.Random(), level);
        }

        private static int CalculateCheckpointCount(System.Random rnd, RaceLevel level)
        {
            // Random.Next's upper bound is exclusive, so each range below ends one above its
            // stated maximum. Unknown levels use the Novice range.
            rnd = rnd ?? new System.Random();
            switch (level)
            {
                case RaceLevel.Novice:
                    // Novice: 5-10 Checkpoints
                    return rnd.Next(5, 11);
                case RaceLevel.Expert:
                    // Expert: 15-25 Checkpoints
                    return rnd.Next(15, 26);
                case RaceLevel.Dangerous:
                    // Dangerous: 30-40 Checkpoints
                    return rnd.Next(30, 41);
                case RaceLevel.Elite:
                    // Elite: 50-60 Checkpoints
                    return rnd.Next(50, 61);
                default:
                    return rnd.Next(5, 11);
            }
        }

        /// <summary>
        /// Calculates the spacing between checkpoints in meters based on vehicle type.
        /// All race checkpoints are now spaced 1 minute apart using terrain-aware speed assumptions.
        /// </summary>
        /// <param name="vehicleType">SRV or SLF (Ship Launched Fighter).</param>
        /// <returns>Distance in meters between checkpoints: 600m for SRV (10 m/s × 60s) or 6000m for SLF (100 m/s × 60s).</returns>
        public double CalculateCheckpointSpacing(VehicleType vehicleType)
        {
            // Fixed 1-minute spacing at terrain-aware speeds
            return vehicleType switch
            {
                VehicleType.SLF => SlfTerrainAwareSpeed * CheckpointSpacingMinutes * 60.0,  // 100 m/s * 60s = 6000m
                _ => SrvTerrainAwareSpeed * CheckpointSpacingMinutes * 60.0                  // 10 m/s * 60s = 600m
            };
        }

        /// <summary>
        /// Estimates the race duration based on checkpoint count.
        /// Since checkpoints are spaced 1 minute apart, duration equals checkpoint count minutes.
        /// </summary>
        /// <param name="checkpointCount">Number of checkpoints.</param>
        /// <param name="vehicleType">Vehicle type (unused, kept for API compatibility).</param>
        /// <returns>TimeSpan for the race duration (1 minute per checkpoint).</returns>
        public System.TimeSpan CalculateEstimatedDuration(int checkpointCount, VehicleType vehicleType)
        {
            // Zero or negative counts give a zero duration rather than a negative TimeSpan.
            if (checkpointCount <= 0)
            {
                return TimeSpan.Zero;
            }

            // Each checkpoint is 1 minute apart, so total duration = checkpoint count minutes
            return TimeSpan.FromMinutes(checkpointCount);
        }

        private System.Collections.Generic.List<Position> GeneratePointToPointCheckpoints(
            System.Random? seed,
            EDDBInfo.Models.Spansh.Body body,
            int checkpointCount,
            VehicleType vehicleType,
            (double minLat, double maxLat, double minLon, double maxLon) startRegion)
        {
            var rnd = seed ?? _random ?? new System.Random();
            var checkpoints = new System.Collections.Generic.List<Position>();
            if (body is null || checkpointCount <= 0)
            {
                return checkpoints;
            }

            // Radius falls back to the constructor body and then to 1000, and goes through the
            // same metre/kilometre rule, so radiusMeters is always in metres.
            double radius = body.Radius ?? this._body?.Radius ?? 1000.0;
            if (radius > 20000) radius /= 1000.0;
            double radiusMeters = radius * 1000.0;

            double lat = startRegion.minLat + rnd.NextDouble() * (startRegion.maxLat - startRegion.minLat);
            double lon = startRegion.minLon + rnd.NextDouble() * (startRegion.maxLon - startRegion.minLon);
            double alt = 0.0;
            // The random draws happen in a fixed order: start latitude, start longitude, heading,
            // then per step turn, sign, length and any fallback offsets. Changing that order
            // changes every seeded route.
            double heading = rnd.NextDouble() * 360.0;

            // The start point's last argument is a speed constant, not a tolerance, but
            // ApplyCheckpointTolerances later overwrites it for every waypoint.
            var current = new Position(null, lat, lon, alt, heading, SrvTerrainAwareSpeed);
            checkpoints.Add(current);

            double spacing = CalculateCheckpointSpacing(vehicleType);

            double currentHeading = heading;
            for (int i = 1; i < checkpointCount; i++)
            {
                double prevHeading = currentHeading;
                // Gentle curvature: ±50 degrees turn for smoother standard point-to-point race
                double turnDegrees = rnd.NextDouble() * 50.0 + 0.0;
                if (rnd.Next(0, 2) == 0) turnDegrees = -turnDegrees;
                double newHeading = prevHeading + turnDegrees;
                // Wraps the heading into [0, 360), including negative sums; for example, -30
                // becomes 330.
                newHeading = (newHeading % 360.0 + 360.0) % 360.0;

                // Step length varies by ±10% of the spacing; for SRV that is 540–660 m per leg.
                double step = spacing * (1.0 + (rnd.NextDouble() * 2.0 - 1.0) * 0.1);
                double headingRad = GPSUtil.DegreeToRadians(newHeading);
                Position next = GPSUtil.CalculateDestinationPosition(radiusMeters, current, headingRad, step);
                // If the destination cannot be computed, the next point is a random offset of up
                // to 0.01 degrees in each axis instead, so the count of checkpoints stays the
                // same.
                if (next.IsUnknown)
                {
                    double lat2 = current.Latitude + (rnd.NextDouble() * 2.0 - 1.0) * 0.01;
                    double lon2 = current.Longitude + (rnd.NextDouble() * 2.0 - 1.0) * 0.01;
                    next = new Position(null, lat2, lon2, alt, newHeading, SrvTerrainAwareSpeed);
                }

                // Rebuilt so every checkpoint sits at altitude 0 and carries the heading it was
                // reached on.
                next = new Position(next.Name, next.Latitude, next.Longitude, alt, newHeading, next.RadiusMeters);
                checkpoints.Add(next);
                current = next;
                currentHeading = newHeading;
            }

            if (checkpoints.Count > 1)
            {
                double distLastToStart = GPSUtil.CalculateDistance(body, checkpoints[0], checkpoints[^1]);
                // A one-way route that ends within 1 km of its start is pushed out by moving the
                // last point two spacings at 90 degrees to its heading. A negative distance skips
                // this step.
                if (distLastToStart >= 0 && distLastToStart < 1000.0)
                {
                    double outHeading = (currentHeading + 90.0) % 360.0;
                    double outHeadingRad = GPSUtil.DegreeToRadians(outHeading);
                    double outDistance = spacing * 2.0;
                    Position outward = GPSUtil.CalculateDestinationPosition(radiusMeters, checkpoints[^1], outHeadingRad, outDistance);
                    if (!outward.IsUnknown)
                    {
                        outward = new Position(outward.Name, outward.Latitude, outward.Longitude, alt, outHeading, outward.RadiusMeters);
                        checkpoints[^1] = outward;
                    }
                }
            }

            return checkpoints;
        }

        private System.Collections.Generic.List<Position> GenerateCircularCheckpoints(
            System.Random? seed,
            EDDBInfo.Models.Spansh.Body body,
            int checkpointCount,
            VehicleType vehicleType,
            (double minLat, double maxLat, double minLon, double maxLon) centerRegion)
        {
            var rnd = seed ?? _random ?? new System.Random();
            var checkpoints = new System.Collections.Generic.List<Position>();
            if (body is null || checkpointCount <= 0)
            {
                return checkpoints;
            }

            double radius = body.Radius ?? this._body?.Radius ?? 1000.0;
            if (radius > 20000) radius /= 1000.0;
            double radiusMeters = radius * 1000.0;

            double spacing = CalculateCheckpointSpacing(vehicleType);

            // Sizes the circle so its circumference equals count × spacing; for example, 10 SRV
            // checkpoints give 6000/(2π), about 955 m.
            double arcRadius = (spacing * checkpointCount) / (2 * Math.PI);
            // Caps the circle radius at 5% of the planet radius, with a 500 m floor for small
            // bodies.
            double maxRadius = Math.Max(500.0, radiusMeters * 0.05);
            arcRadius = Math.Min(arcRadius, maxRadius);

            double centerLat = centerRegion.minLat + rnd.NextDouble() * (centerRegion.maxLat - centerRegion.minLat);
            double centerLon = centerRegion.minLon + rnd.NextDouble() * (centerRegion.maxLon - centerRegion.minLon);
            double alt = 0.0;

            var centerPos = new Position(null, centerLat, centerLon, alt, 0.0, radiusMeters);

            for (int i = 0; i < checkpointCount; i++)
            {
                // Checkpoints are evenly spaced bearings around the center starting at north, so
                // without the fix below the last one does not coincide with the first.
                double bearingDegrees = ((double)i / checkpointCount) * 360.0;
                double bearingRad = GPSUtil.DegreeToRadians(bearingDegrees);
                Position p = GPSUtil.CalculateDestinationPosition(radiusMeters, centerPos, bearingRad, arcRadius);
                if (p.IsUnknown)
                {
                    double lat = centerLat + (rnd.NextDouble() * 2.0 - 1.0) * 0.01;
                    double lon = centerLon + (rnd.NextDouble() * 2.0 - 1.0) * 0.01;
                    p = new Position(null, lat, lon, alt, bearingDegrees, radiusMeters);
                }

                p = new Position(p.Name, p.Latitude, p.Longitude, alt, bearingDegrees, p.RadiusMeters);
                checkpoints.Add(p);
            }

            if (checkpoints.Count > 1)
            {
                double distLastToStart = GPSUtil.CalculateDistance(body, checkpoints[0], checkpoints[^1]);
                // If the last point lies more than 100 m from the first, it is replaced by the
                // first so the loop closes. The constant used as the threshold is the SLF speed
                // value.
                if (distLastToStart >= 0 && distLastToStart > SlfTerrainAwareSpeed)
                {
                    checkpoints[^1] = checkpoints[0];
                }
            }

            return checkpoints;
        }

        private static string NormalizeRaceName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Race";
            }

            // Keep the name shape as a preview name such as "Long Race" or "Circular Challenge".
            if (name.StartsWith("SRV: ", System.StringComparison.OrdinalIgnoreCase))
            {
                // Strips a vehicle prefix, matched case-insensitively, so only the plain name is
                // shown.
                return name.Substring("SRV: ".Length);
            }
            if (name.StartsWith("SLF: ", System.StringComparison.OrdinalIgnoreCase))
            {
                return name.Substring("SLF: ".Length);
            }

            return name;
        }

        /// <summary>
        /// Calculates the distance from a player's current position to the race start.
        /// Useful for determining if the player needs suggestions to reach the start without dying.
        /// </summary>
        /// <param name="currentLocation">Current player GPS coordinates.</param>
        /// <param name="raceStart">Race start position.</param>
        /// <returns>Distance in meters, or -1 if unable to calculate.</returns>
        public double CalculateDistanceToStart(Position currentLocation, Position raceStart)
        {
            if (currentLocation.IsUnknown || raceStart.IsUnknown)
            {
                // -1 marks that the distance is unknown; callers must check for it before using
                // the value as metres.
                return -1;
            }

            try
            {
                // If the body-based distance call throws, the distance is recomputed from the
                // radius alone, again treating it as kilometres.
                return GPSUtil.CalculateDistance(_body, currentLocation, raceStart);
            }
            catch
            {
                double radiusMeters = (_body?.Radius ?? 1000.0) * 1000.0;
                return GPSUtil.CalculateDistance(radiusMeters, currentLocation, raceStart);
            }
        }

        /// <summary>
        /// Generates a single itinerary (checkpoint route) for a specific vehicle type and layout only.
        /// This is used by the preview system to show one race at a time.
        /// </summary>
        /// <param name="systemAddress">System address for seeding RNG.</param>
        /// <param name="bodyId">Body ID for seeding RNG.</param>
        /// <param name="body">Planetary body.</param>
        /// <param name="vehicleType">SRV or SLF.</param>
        /// <param name="layout">PSP (point-to-point) or Circular.</param>
        /// <param name="difficulty">Checkpoint load - count range.</param>
        /// <returns>An itinerary with checkpoints and name.</returns>
        public Itinerary GenerateSingleItinerary(long systemAddress, int bodyId,
            EDDBInfo.Models.Spansh.Body body, VehicleType vehicleType, RaceLayout layout, RaceLevel difficulty)
        {
            // Without a variant index every call for the same system and body yields the same
            // route, count and name.
            var rng = SeedFromBody(systemAddress, bodyId);

            var cpCount = CalculateCheckpointCount(rng, difficulty);

            // The region spans the whole globe, so the start may fall anywhere on the surface.
            var tightRegion = (-90.0, 90.0, -180.0, 180.0);
            List<Position> waypoints;
            if (layout == RaceLayout.Circular)
            {
                waypoints = GenerateCircularCheckpoints(rng, body!, cpCount, vehicleType, tightRegion);
            }
            else
            {
                waypoints = GeneratePointToPointCheckpoints(rng, body!, cpCount, vehicleType, tightRegion);
            }

            // Overwrites each waypoint's radius with the vehicle tolerance; this must come after
            // generation, which stores other values there.
            ApplyCheckpointTolerances(waypoints, vehicleType);

            var firstStart = waypoints != null && waypoints.Count > 0 ? waypoints[0] : Position.UNKNOWN;
            string raceName = RaceNameGenerator.GenerateRaceName(body!, firstStart);
            var it = new Itinerary { Name = raceName };
            foreach (var w in waypoints)
            {
                it.Waypoints.Add(w);
            }
            return it;
        }

        /// <summary>
        /// Generates a single itinerary (checkpoint route) with a variant index for deterministic variations.
        /// </summary>
        /// <param name="systemAddress">System address for seeding RNG.</param>
        /// <param name="bodyId">Body ID for seeding RNG.</param>
        /// <param name="body">Planetary body.</param>
        /// <param name="vehicleType">SRV or SLF.</param>
        /// <param name="layout">PSP (point-to-point) or Circular.</param>
        /// <param name="difficulty">Checkpoint load - count range.</param>
        /// <param name="variantIndex">Deterministic variation index to produce different routes for the same body.</param>
        /// <returns>An itinerary with checkpoints and name.</returns>
        public Itinerary GenerateSingleItinerary(long systemAddress, int bodyId,
            EDDBInfo.Models.Spansh.Body body, VehicleType vehicleType, RaceLayout layout, RaceLevel difficulty, int variantIndex)
        {
            // Use a combined seed for variants of the same body
            var rng = SeedFromBody(systemAddress, bodyId, variantIndex);

            // Deterministic checkpoint count based on difficulty range
            var cpCount = CalculateCheckpointCount(rng, difficulty);

            // Generate waypoints anywhere on the body's surface.
            var tightRegion = (-90.0, 90.0, -180.0, 180.0);

            List<Position> waypoints;
            if (layout == RaceLayout.Circular)
            {
                waypoints = GenerateCircularCheckpoints(rng, body!, cpCount, vehicleType, tightRegion);
            }
            else
            {
                waypoints = GeneratePointToPointCheckpoints(rng, body!, cpCount, vehicleType, tightRegion);
            }

            ApplyCheckpointTolerances(waypoints, vehicleType);

            var firstStart = waypoints != null && waypoints.Count > 0 ? waypoints[0] : Position.UNKNOWN;
            string raceName = RaceNameGenerator.GenerateRaceName(body!, firstStart);
            var it = new Itinerary { Name = raceName };
            foreach (var w in waypoints)
            {
                it.Waypoints.Add(w);
            }
            return it;
        }

        /// <summary>
        /// Generates a single race (without competitors) with an initial checkpoint route.
        /// </summary>
        /// <param name="gpsManager">GPS manager for tracking.</param>
        /// <param name="systemAddress">System address for seeding RNG.</param>
        /// <param name="bodyId">Body ID for seeding RNG.</param>
        /// <param name="body">Planetary body.</param>
        /// <param name="vehicleType">SRV or SLF.</param>
        /// <param name="layout">PSP (point-to-point) or Circular.</param>
        /// <param name="difficulty">Checkpoint load - count range.</param>
        /// <param name="mode">Timed or endless race mode.</param>
        /// <param name="musicTrack">Track to play (or "None").</param>
        /// <returns>A Race object with generated checkpoints.</returns>
        public Race GenerateSingleRace(GPSManager gpsManager, long systemAddress, int bodyId,
            EDDBInfo.Models.Spansh.Body body, VehicleType vehicleType, RaceLayout layout, RaceLevel difficulty,
            RaceMode mode = RaceMode.Timed, string musicTrack = "None")
        {
            if (gpsManager is null) throw new ArgumentNullException(nameof(gpsManager));

            // Generate an itinerary for the selected vehicle type and layout only
            var itinerary = GenerateSingleItinerary(systemAddress, bodyId, body, vehicleType, layout, difficulty);

            // Create race with initial checkpoints
            var race = new Race(gpsManager, mode, difficulty, musicTrack);

            // Store the itinerary in the race's Variants dictionary
            if (itinerary is not null)
            {
                race.Variants[(vehicleType, layout)] = itinerary;
            }

            race.VehicleType = vehicleType;
            race.RaceLayout = layout;
            race.RaceDifficulty = difficulty;
            // The start waypoint is not counted, so a route with N waypoints gives N-1
            // checkpoints; an empty route gives 0.
            race.CheckpointCount = itinerary?.Waypoints?.Count > 0 ? itinerary.Waypoints.Count - 1 : 0;
            race.EstimatedDuration = CalculateEstimatedDuration(race.CheckpointCount, vehicleType);
            // Only the SLF variant gets a 150 m height ceiling; SRV races get 0.
            race.MaxHeightMeters = vehicleType == VehicleType.SLF ? 150.0 : 0.0;
            race.Name = NormalizeRaceName(itinerary?.Name);

            return race;
        }

        /// <summary>
        /// Builds a shuffled list of spawn regions using a grid of roughly 50 km bands sized by the planet's radius.
        /// Regions are deterministic based on systemAddress and bodyId.
        /// </summary>
        public System.Collections.Generic.List<(double minLat, double maxLat, double minLon, double maxLon)> BuildShuffledRegions(
            long systemAddress, int bodyId, EDDBInfo.Models.Spansh.Body body)
        {
            double radius = body.Radius.GetValueOrDefault(1000.0);
            if (radius > 20000)
            {
                radius = radius / 1000.0;
            }

            int latBands = Math.Max(2, (int)Math.Ceiling(Math.PI * radius / 50.0));
            int lonBands = Math.Max(2, (int)Math.Ceiling(2 * Math.PI * radius / 50.0));

            double latStep = 180.0 / latBands;
            double lonStep = 360.0 / lonBands;

            var spawnRegions = new List<(double minLat, double maxLat, double minLon, double maxLon)>();
            for (int latIndex = 0; latIndex < latBands; latIndex++)
            {
                for (int lonIndex = 0; lonIndex < lonBands; lonIndex++)
                {
                    double minLatGrid = -90.0 + latIndex * latStep;
                    double maxLatGrid = minLatGrid + latStep;
                    double minLonGrid = -180.0 + lonIndex * lonStep;
                    double maxLonGrid = minLonGrid + lonStep;
                    spawnRegions.Add((minLatGrid, maxLatGrid, minLonGrid, maxLonGrid));
                }
            }

            // Deterministically shuffle so generated races are distributed.
            var shuffleRng = SeedFromBody(systemAddress, bodyId);
            // Fisher–Yates shuffle with a seed from the system and body, so the region order
            // repeats across runs.
            for (int i = spawnRegions.Count - 1; i > 0; i--)
            {
                int j = shuffleRng.Next(i + 1);
                var region = spawnRegions[i];
                spawnRegions[i] = spawnRegions[j];
                spawnRegions[j] = region;
            }

            return spawnRegions;
        }

        /// <summary>
        /// Generates races from shuffled spawn regions.
        /// Each yielded race gets a Race object with a static Variants dictionary containing 8 itineraries.
        /// </summary>
        public IEnumerable<Race> GenerateRacesFromRegions(
            long systemAddress, int bodyId,
            EDDBInfo.Models.Spansh.Body body,
            System.Collections.Generic.IReadOnlyList<(double minLat, double maxLat, double minLon, double maxLon)> shuffledRegions,
            Position playerPosition = default)
        {
            var vehicles = new[] { VehicleType.SRV, VehicleType.SLF };
            var layouts = new[] { RaceLayout.PointToPoint, RaceLayout.Circular };
            var levels = new[] { RaceLevel.Novice, RaceLevel.Expert, RaceLevel.Dangerous, RaceLevel.Elite };

            int raceIndex = 0;

            // Order spawn regions by the proximity of their start location to the player.
            var proceduralDescriptors = shuffledRegions
                .Select((region, index) => new ProceduralRegionDescriptor(
                    region,
                    GenerateProceduralLocationInRegion(SeedFromBody(systemAddress, bodyId, unchecked(index)), region),
                    unchecked(index)))
                .OrderBy(descriptor =>
                {
                    // Calculate distance to race start using Manhattan distance (simple and fast)
                    double deltaLat = Math.Abs(descriptor.StartLocation.lat - playerPosition.Latitude);
                    // Longitude wrap-around is ignored, so regions near ±180 can rank far from a
                    // player just across the line. With a default position, regions are ranked by
                    // distance from 0,0.
                    double deltaLon = Math.Abs(descriptor.StartLocation.lon - playerPosition.Longitude);
                    return deltaLat + deltaLon;
                });

            foreach (var descriptor in proceduralDescriptors)
            {
                // At most 2000 races are yielded, matching the cap in CalculateRaceCount.
                if (raceIndex >= 2000) yield break;

                var tightRegion = descriptor.TightRegion;
                var startLocation = descriptor.StartLocation;
                var baseVariantIndex = descriptor.BaseVariantIndex;

                // Select vehicle type: alternate between SRV and SLF
                VehicleType vehicle = vehicles[(baseVariantIndex % 2)];

                // Select layout: alternate every two regions
                RaceLayout layout = layouts[((baseVariantIndex / 2) % 2)];

                // Select level: cycle through Novice, Expert, Dangerous, Elite
                RaceLevel level = levels[baseVariantIndex % 4];

                // Deterministic checkpoint count and RNG seed for path generation
                var rng = SeedFromBody(systemAddress, bodyId, baseVariantIndex);
                // This count comes from a fresh seeded RNG and matches the first draw made in
                // GenerateCheckpointsFromLocation, so the stored CheckpointCount and the built
                // route agree.
                int cpCount = CalculateCheckpointCount(rng, level);

                // Create a Race object whose Variants dictionary contains lazily generated routes.
                var race = new Race((GPSManager)null!, RaceMode.Timed, level, "None");
                race.VehicleType = vehicle;
                race.RaceLayout = layout;
                race.RaceDifficulty = level;
                race.CheckpointCount = cpCount;
                race.EstimatedDuration = CalculateEstimatedDuration(cpCount, vehicle);
                race.MaxHeightMeters = vehicle == VehicleType.SLF ? 150.0 : 0.0;

                // Create 8 itinerary placeholders in the Variants dictionary.
                // Each placeholder generates its checkpoints on demand.
                for (int v = 0; v < 8; v++)
                {
                    // Variants 0–3 are SRV and 4–7 are SLF, with layouts alternating in pairs.
                    // Pairs repeat, so later writes overwrite the same key and only four distinct
                    // entries remain.
                    VehicleType variantVehicle = vehicles[v / 4];
                    RaceLayout variantLayout = layouts[(v / 2) % 2];

                    var itinerary = GenerateSingleItineraryWithRegion(
                        systemAddress, bodyId, body, variantVehicle, variantLayout, level, baseVariantIndex,
                        tightRegion, startLocation);

                    race.Variants[(variantVehicle, variantLayout)] = itinerary;
                }

                yield return race;
                raceIndex++;
            }
        }

        /// <summary>
        /// Generates all available races for a single body from its shuffled spawn regions.
        /// Race generation randomness comes from offsets within each region.
        /// </summary>
        /// <param name="systemAddress">System address (non-negative).</param>
        /// <param name="bodyId">Body ID.</param>
        /// <param name="body">Planetary body.</param>
        /// <param name="playerPosition">Player's current position for determining nearest races.</param>
        public IEnumerable<Race> GenerateAllRacesForBody(long systemAddress, int bodyId, EDDBInfo.Models.Spansh.Body body, Position playerPosition = default)
        {
            if (body is null) yield break;

            // Build a shuffled list of spawn regions sized by the planet radius.
            var shuffledRegions = BuildShuffledRegions(systemAddress, bodyId, body);

            // Iterate through shuffled regions to generate races.
            int count = 0;
            foreach (var race in GenerateRacesFromRegions(systemAddress, bodyId, body, shuffledRegions, playerPosition))
            {
                // Second 2000 cap; it is redundant with the one in GenerateRacesFromRegions but
                // also bounds any change there.
                if (count >= 2000) yield break;
                yield return race;
                count++;
            }
        }

        private Itinerary GenerateSingleItineraryWithRegion(
            long systemAddress, int bodyId,
            EDDBInfo.Models.Spansh.Body body, VehicleType vehicleType, RaceLayout layout,
            RaceLevel difficulty, int variantIndex,
            (double minLat, double maxLat, double minLon, double maxLon) region,
            (double lat, double lon) startLocation)
        {
            // First, generate a preview name with a temporarily placeholder waypoint.
            // The actual name will be recomputed inside the factory based on the
            // regenerated deterministic first waypoint.
            double radius = body.Radius ?? this._body?.Radius ?? 1000.0;
            if (radius > 20000) radius /= 1000.0;
            double radiusMeters = radius * 1000.0;

            // The name comes from the pinned start location, which the factory also writes into
            // waypoint 0, so the preview name matches the built route's start.
            var tempStart = new Position(null, startLocation.lat, startLocation.lon, 0, 0, radiusMeters);
            string previewName = RaceNameGenerator.GenerateRaceName(body, tempStart);
            var it = new Itinerary { Name = previewName };

            // Capture locals for closure so lazy generation is deterministic and does not
            // rely on Race internals for reconstruction.
            long capturedSystemAddress = systemAddress;
            int capturedBodyId = bodyId;
            var capturedBody = body;
            var capturedVehicleType = vehicleType;
            var capturedLayout = layout;
            var capturedDifficulty = difficulty;
            int capturedVariantIndex = variantIndex;
            var capturedRegion = region;
            var capturedStartLocation = startLocation;

            // Attach a lazy factory that will regenerate checkpoints on-demand using a deterministic seed.
            it.SetWaypointFactory(() =>
            {
                // Each call rebuilds the RNG from the same inputs, so every run of the factory
                // returns identical checkpoints.
                var rng = SeedFromBody(capturedSystemAddress, capturedBodyId, capturedVariantIndex);

                // Build checkpoints from the same start location and region using the captured vehicle,
                // layout, and difficulty. Note that checkpoint count is regenerated with the same
                // deterministic RNG seed and difficulty.
                var checkpoints = GenerateCheckpointsFromLocation(
                    rng,
                    capturedBody,
                    capturedVehicleType,
                    capturedLayout,
                    capturedDifficulty,
                    capturedStartLocation,
                    capturedRegion);

                // Re-apply global GPS checkpoint tolerances based on vehicle type
                ApplyCheckpointTolerances(checkpoints, capturedVehicleType);

                return checkpoints;
            });

            return it;
        }

        /// <summary>
        /// Generates checkpoints based on vehicle type, layout, and difficulty.
        /// Difficulty determines the checkpoint count range (Novice: 5-10, Expert: 15-25, Dangerous: 30-40, Elite: 50-60).
        ///
        /// Layout types:
        /// - Point-to-Point (PSP): Point A, B, C,.. linear path, one way, from pinned location
        /// - Circular: starts and ends at the same pinned start location
        /// </summary>
        private List<Position> GenerateCheckpointsFromLocation(
            System.Random? seed,
            EDDBInfo.Models.Spansh.Body body,
            VehicleType vehicleType,
            RaceLayout layout,
            RaceLevel difficulty,
            (double lat, double lon) startLocation,
            (double minLat, double maxLat, double minLon, double maxLon) region)
        {
            var rnd = seed ?? _random ?? new System.Random();
            // This draw must stay first on the RNG so the count matches the one computed in
            // GenerateRacesFromRegions.
            var cpCount = CalculateCheckpointCount(rnd, difficulty);

            List<Position> waypoints;
            if (layout == RaceLayout.Circular)
            {
                // The route is generated inside the whole region, and is then shifted as a whole
                // so that waypoint 0 sits on the pinned start.
                waypoints = GenerateCircularCheckpoints(rnd, body!, cpCount, vehicleType, region);
            }
            else
            {
                waypoints = GeneratePointToPointCheckpoints(rnd, body!, cpCount, vehicleType, region);
            }

            if (waypoints == null || waypoints.Count == 0)
            {
                return waypoints ?? new List<Position>();
            }

            var firstCp = waypoints[0];
            double shiftLat = startLocation.lat - firstCp.Latitude;
            double shiftLon = startLocation.lon - firstCp.Longitude;
            for (int i = 1; i < waypoints.Count; i++)
            {
                var wp = waypoints[i];
                waypoints[i] = new Position(wp.Name, wp.Latitude + shiftLat, wp.Longitude + shiftLon, wp.Altitude, wp.HeadingDegrees, wp.RadiusMeters);
            }
            double headingDeg = rnd.NextDouble() * 360.0;
            double startAltitude = firstCp.Altitude;
            waypoints[0] = new Position(firstCp.Name, startLocation.lat, startLocation.lon, startAltitude, headingDeg, firstCp.RadiusMeters);

            if (layout == RaceLayout.Circular && waypoints.Count > 1)
            {
                // A circular route ends on the moved start so the loop still closes after the
                // start is pinned.
                waypoints[waypoints.Count - 1] = waypoints[0];
            }

            return waypoints;
        }

        /// <summary>
        /// Applies globally configured checkpoint tolerances to all waypoints based on vehicle type.
        /// SRV vehicles use CheckpointToleranceSrvMeters, SLF vehicles use CheckpointToleranceSlfMeters.
        /// </summary>
        private void ApplyCheckpointTolerances(List<Position>? waypoints, VehicleType vehicleType)
        {
            if (waypoints is null || waypoints.Count == 0)
            {
                return;
            }

            double tolerance;
            if (_gpsOptions != null)
            {
                tolerance = vehicleType == VehicleType.SLF
                    ? _gpsOptions.CheckpointToleranceSlfMeters
                    : _gpsOptions.CheckpointToleranceSrvMeters;
            }
            else
            {
                // Fallback defaults if no options provided
                tolerance = vehicleType == VehicleType.SLF ? 75.0 : 20.0;
            }

            // Positions are replaced, not mutated, so any earlier copies keep their old radius.
            for (int i = 0; i < waypoints.Count; i++)
            {
                var wp = waypoints[i];
                // Create new waypoint with updated radius (checkpoint tolerance)
                waypoints[i] = new Position(
                    wp.Name,
                    wp.Latitude,
                    wp.Longitude,
                    wp.Altitude,
                    wp.HeadingDegrees,
                    tolerance
                );
            }
        }

        /// <summary>
        /// Bundles a spawn region, its seeded start location and its index in the shuffled list;
        /// the index later seeds vehicle, layout, level and route.
        /// </summary>
        private sealed class ProceduralRegionDescriptor
        {
            public ProceduralRegionDescriptor((double minLat, double maxLat, double minLon, double maxLon) tightRegion, (double lat, double lon) startLocation, int baseVariantIndex)
            {
                TightRegion = tightRegion;
                StartLocation = startLocation;
                BaseVariantIndex = baseVariantIndex;
            }

            public (double minLat, double maxLat, double minLon, double maxLon) TightRegion { get; }
            public (double lat, double lon) StartLocation { get; }
            public int BaseVariantIndex { get; }
        }
    }

    /// <summary>
    /// Event arguments for race goto start events, containing the effective race mode.
    /// </summary>
    public class RaceGotoStartEventArgs : EventArgs
    {
        /// <summary>
        /// The actual mode used for the goto operation.
        /// </summary>
        public RaceMode Mode { get; set; }
    }

    /// <summary>
    /// Event arguments for race lost events.
    /// </summary>
    public class RaceLostEventArgs : EventArgs
    {
        /// <summary>
        /// Final score for the player at the time of losing.
        /// </summary>
        public int FinalScore { get; set; }

        /// <summary>
        /// Number of checkpoints the player completed before losing.
        /// </summary>
        public int CheckpointsCompleted { get; set; }

        /// <summary>
        /// Number of checkpoints remaining when lost.
        /// </summary>
        public int CheckpointsRemaining { get; set; }

        /// <summary>
        /// Total number of checkpoints in the race.
        /// </summary>
        public int TotalCheckpoints { get; set; }

        /// <summary>
        /// The race mode (Timed or Endless).
        /// </summary>
        public RaceMode Mode { get; set; }

        /// <summary>
        /// Total elapsed time from race start to loss.
        /// </summary>
        public TimeSpan TotalTime { get; set; }
    }
}
