/*
 * Builds the per-port traffic record that pairs a station, or a whole system used as an endpoint,
 * with a world revision, a deterministic radio channel and a route bundle. Station callers go
 * through CreateDeterministic or TryCreateDeterministic. These check the station, resolve its host
 * body, reuse a matching navigation snapshot or build a one-port snapshot, generate the route
 * bundle and then run the private station constructor. CreateRemoteSystemEndpoint takes the
 * system-only path, which has no bundle. Both constructors derive the channel from a
 * world-revision seed keyed by port or system identity, so the same inputs give the same channel.
 * Route-point and waypoint accessors prefer the bundle and fall back to a five-name legacy array,
 * while equality and hashing use the station id or, for endpoints, the system identity.
 */
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using SpaceTrafficControl.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime;

namespace SpaceTrafficControl
{
    public class StationTraffic
    {
        /// <summary>
        /// Length of the legacy Waypoints array; every slot holds the same port waypoint name.
        /// </summary>
        private const int waypointCount = 5; // number of waypoints to keep up with

        /// <summary>
        /// Lowest channel value, added to the seed-derived offset so channels start at 100.0.
        /// </summary>
        private const double minimumChannel = 100; // minimum channel number
        /// <summary>
        /// Modulus applied to the channel seed; after dividing by ten it gives an offset of 0.0 to
        /// 899.9 for a non-negative seed, so channels span 100.0 to 999.9.
        /// </summary>
        private const int channelSteps = 9000;
        /// <summary>
        /// Set only by the system-endpoint constructor; together with a null Station it marks the
        /// instance as a system endpoint.
        /// </summary>
        private readonly EDDBInfo.Models.Spansh.StarSystem remoteSystem;

        /// <summary>
        /// Deprecated compatibility adapter. New phrase selection uses <see cref="RouteBundle"/>.
        /// </summary>
        public Station Station { get; private set; }

        /// <summary>
        /// The channel label passed through NATOPhoneticAlphabet.TranslateWord in the requested
        /// language.
        /// </summary>
        public string Frequency { get; private set; }

        /// <summary>
        /// Deprecated compatibility adapter. New speech assembly uses <see cref="RouteBundle"/>.
        /// </summary>
        public string[] Waypoints { get; private set; }

        public WorldRevision WorldRevision { get; }

        public NavigationPortIdentity PortIdentity { get; }

        /// <summary>
        /// Host body identity as reported by the host resolution step; ResolvedHostBodyIdentity
        /// reads the bundle's host instead, so the two can differ.
        /// </summary>
        public NavigationBodyIdentity? SourceHostBodyIdentity { get; }

        public NavigationHostResolutionSource HostResolutionSource { get; }

        /// <summary>
        /// Null for system endpoints, which carry no route bundle.
        /// </summary>
        public NavigationBodyIdentity? ResolvedHostBodyIdentity => RouteBundle?.HostBodyIdentity;

        public PortRouteBundle RouteBundle { get; }

        public string ChannelLabel { get; }

        public double ChannelValue { get; }

        /// <summary>
        /// True only for instances made by the system-endpoint constructor, since the station
        /// constructor rejects a null station.
        /// </summary>
        public bool IsSystemEndpoint => Station == null && remoteSystem != null;

        /// <summary>
        /// Station constructor, reached from TryCreateDeterministic only after the bundle has been
        /// checked against this revision and port.
        /// </summary>
        private StationTraffic(
            Station station,
            WorldRevision worldRevision,
            CultureInfo language,
            NavigationPortIdentity portIdentity,
            PortRouteBundle routeBundle,
            NavigationBodyIdentity? sourceHostBodyIdentity,
            NavigationHostResolutionSource hostResolutionSource)
        {
            Station = station ?? throw new ArgumentNullException(nameof(station));
            WorldRevision = worldRevision ?? throw new ArgumentNullException(nameof(worldRevision));
            PortIdentity = portIdentity;
            SourceHostBodyIdentity = sourceHostBodyIdentity;
            HostResolutionSource = hostResolutionSource;
            RouteBundle = routeBundle ?? throw new ArgumentNullException(nameof(routeBundle));
            // The seed is keyed by station id when present, else by the normalized stable port
            // name, so a port keeps its channel within one world revision.
            var channelSeed = worldRevision.GetSeed("channels", "port", CreatePortSeedKey(portIdentity));
            // Worked example: a seed of 12345 gives 12345 % 9000 = 3345, then 334.5, then a
            // channel of 434.5.
            ChannelValue = minimumChannel + (channelSeed % channelSteps) / 10.0;
            // Invariant culture keeps a period as the decimal separator on any locale; the format
            // pads to three integer digits and one decimal.
            ChannelLabel = ChannelValue.ToString("000.0", CultureInfo.InvariantCulture);
            Frequency = NATOPhoneticAlphabet.TranslateWord(ChannelLabel, language);
            // Five copies of the bundle's port waypoint name, or "unknown" when the bundle has
            // none.
            Waypoints = CreateLegacyWaypoints(routeBundle);
        }

        /// <summary>
        /// System-endpoint constructor: leaves Station null, uses an empty port identity, marks the
        /// host as missing and stores no route bundle.
        /// </summary>
        private StationTraffic(EDDBInfo.Models.Spansh.StarSystem system, WorldRevision worldRevision, CultureInfo language)
        {
            remoteSystem = system ?? throw new ArgumentNullException(nameof(system));
            WorldRevision = worldRevision ?? throw new ArgumentNullException(nameof(worldRevision));
            PortIdentity = NavigationPortIdentity.Empty;
            SourceHostBodyIdentity = null;
            HostResolutionSource = NavigationHostResolutionSource.Missing;
            RouteBundle = null;
            // Same channel formula as the station constructor, but seeded under "system" with an
            // id64- or name-based key.
            var channelSeed = worldRevision.GetSeed("channels", "system", CreateSystemSeedKey(system));
            ChannelValue = minimumChannel + (channelSeed % channelSteps) / 10.0;
            ChannelLabel = ChannelValue.ToString("000.0", CultureInfo.InvariantCulture);
            Frequency = NATOPhoneticAlphabet.TranslateWord(ChannelLabel, language);
            // Empty, so GetLegacyRoutePointName returns null and GetLegacyWaypointSpeechName falls
            // back to "unknown".
            Waypoints = Array.Empty<string>();
        }

        /// <summary>
        /// Throwing wrapper around TryCreateDeterministic; a false return becomes
        /// InvalidOperationException.
        /// </summary>
        public static StationTraffic CreateDeterministic(
            Station station,
            WorldRevision worldRevision,
            CultureInfo language,
            PortRouteBundle routeBundle = null)
        {
            if (!TryCreateDeterministic(station, worldRevision, language, out var stationTraffic, routeBundle))
            {
                throw new InvalidOperationException("A deterministic port route bundle could not be created.");
            }

            return stationTraffic;
        }

        internal static StationTraffic CreateRemoteSystemEndpoint(
            EDDBInfo.Models.Spansh.StarSystem system,
            WorldRevision worldRevision,
            CultureInfo language)
        {
            return new StationTraffic(system, worldRevision, language);
        }

        /// <summary>
        /// Overload that discards the port snapshot.
        /// </summary>
        internal static bool TryCreateDeterministic(
            Station station,
            WorldRevision worldRevision,
            CultureInfo language,
            out StationTraffic stationTraffic,
            PortRouteBundle routeBundle = null)
        {
            return TryCreateDeterministic(
                station,
                worldRevision,
                language,
                out stationTraffic,
                out _,
                routeBundle);
        }

        /// <summary>
        /// Full creation path. Host resolution must run before CreatePortIdentity and snapshot
        /// building because it may replace station.Body. portSnapshot stays null when the caller
        /// supplies a bundle.
        /// </summary>
        internal static bool TryCreateDeterministic(
            Station station,
            WorldRevision worldRevision,
            CultureInfo language,
            out StationTraffic stationTraffic,
            out NavigationPortSnapshot portSnapshot,
            PortRouteBundle routeBundle = null,
            NavigationSnapshot navigationSnapshot = null)
        {
            stationTraffic = null;
            portSnapshot = null;

            if (station == null)
            {
                throw new ArgumentNullException(nameof(station));
            }

            if (worldRevision == null)
            {
                throw new ArgumentNullException(nameof(worldRevision));
            }

            // A null, zero or negative Population all fail this check, because a lifted comparison
            // with null is false.
            if (!(station.System?.Population > 0))
            {
                throw new InvalidOperationException("A deterministic station route requires a populated system.");
            }

            var hostResolution = NavigationSourceAdapter.ResolveStationHostBodyDetails(
                station.System,
                station);
            if (hostResolution.HostBody != null)
            {
                // Mutates the caller's station so that later steps, including snapshot and port
                // building, see the resolved host; when nothing resolves, the existing Body is
                // kept.
                station.Body = hostResolution.HostBody;
            }

            var portIdentity = CreatePortIdentity(station);
            if (routeBundle == null)
            {
                // Reuses the caller's snapshot only when it describes this system at the same
                // epoch and source fingerprint and contains this port.
                portSnapshot = FindCompatiblePortSnapshot(
                    station,
                    worldRevision,
                    navigationSnapshot,
                    portIdentity);

                if (portSnapshot == null)
                {
                    // Replaces navigationSnapshot so the generator below receives the one-port
                    // snapshot whose single port is taken next.
                    navigationSnapshot = CreateNavigationSnapshot(
                        station,
                        worldRevision,
                        hostResolution.SourceHostBodyIdentity,
                        hostResolution.Source);
                    portSnapshot = navigationSnapshot.Ports[0];
                }

                routeBundle = new PortRouteBundleGenerator(null).GenerateForPort(
                    navigationSnapshot,
                    portSnapshot,
                    worldRevision);
            }

            // A supplied bundle is non-null here, so this is reached only when the generator
            // returned null.
            if (routeBundle == null)
            {
                return false;
            }

            // A caller-supplied bundle for another revision or port would yield wrong route names,
            // so a mismatch throws instead of returning false.
            if (routeBundle.WorldRevision != worldRevision)
            {
                throw new ArgumentException(
                    "The route bundle belongs to a different world revision.",
                    nameof(routeBundle));
            }

            if (routeBundle.PortIdentity != portIdentity)
            {
                throw new ArgumentException(
                    "The route bundle belongs to a different station.",
                    nameof(routeBundle));
            }

            stationTraffic = new StationTraffic(
                station,
                worldRevision,
                language,
                portIdentity,
                routeBundle,
                hostResolution.SourceHostBodyIdentity,
                hostResolution.Source);
            return true;
        }

        /// <summary>
        /// Returns null when there is no snapshot, or when its system identity, canonical epoch or
        /// source fingerprint differ from this station and revision; otherwise it returns the port
        /// lookup, which is null when the port is absent.
        /// </summary>
        private static NavigationPortSnapshot FindCompatiblePortSnapshot(
            Station station,
            WorldRevision worldRevision,
            NavigationSnapshot navigationSnapshot,
            NavigationPortIdentity portIdentity)
        {
            if (navigationSnapshot == null ||
                navigationSnapshot.SystemIdentity !=
                    new NavigationSystemIdentity(
                        station.System.Id64 > 0 ? station.System.Id64 : null,
                        station.System.Name) ||
                navigationSnapshot.CanonicalEpochUtc != worldRevision.CanonicalEpochUtc ||
                navigationSnapshot.SourceFingerprint != worldRevision.SourceFingerprint)
            {
                return null;
            }

            return navigationSnapshot.FindPort(portIdentity);
        }

        /// <summary>
        /// The station's system for station records, and the stored remote system for system
        /// endpoints.
        /// </summary>
        public StarSystem System => Station?.System ?? remoteSystem;

        public string Name
        {
            get
            {
                if (Station == null)
                {
                    return System?.Name;
                }

                // The display name prefers RealName over DisplayName, unlike GetStablePortName,
                // which puts Name first for identity.
                return Station.RealName ?? Station.DisplayName;
            }
        }

        public bool IsPlanetary => Station?.IsPlanetary ?? false;

        public double? DistanceToStar => Station?.DistanceToArrival;

        public PortRoutePoint FindRoutePoint(PortRoutePointRole role)
        {
            return RouteBundle?.FindPoint(role);
        }

        public string GetRoutePointName(PortRoutePointRole role)
        {
            // The legacy fallback answers only for PortWaypoint, so other roles yield null when
            // the bundle lacks them or is absent.
            return FindRoutePoint(role)?.Name ?? GetLegacyRoutePointName(role);
        }

        public string GetRoutePointSpeechName(PortRoutePointRole role, CultureInfo language)
        {
            var point = FindRoutePoint(role);
            var name = point?.Name ?? GetLegacyRoutePointName(role);
            // The naming profile comes from the most specific source available: the point, then
            // the bundle's revision, then this instance's revision, then Legacy.
            var namingProfile = point?.NamingProfile ??
                                RouteBundle?.WorldRevision?.NamingProfile ??
                                WorldRevision?.NamingProfile ??
                                WaypointNamingProfile.Legacy;
            return WaypointNaming.RenderSpeech(name, namingProfile, language);
        }

        /// <summary>
        /// Deprecated compatibility adapter for the five-name waypoint array.
        /// </summary>
        public string GetLegacyWaypointSpeechName(int index, CultureInfo language)
        {
            // Any out-of-range index, including a negative one, renders "unknown"; system
            // endpoints have an empty array and always get "unknown".
            var name = Waypoints != null && index >= 0 && index < Waypoints.Length
                ? Waypoints[index]
                : "unknown";
            var namingProfile = RouteBundle?.WorldRevision?.NamingProfile ??
                                WorldRevision?.NamingProfile ??
                                WaypointNamingProfile.Legacy;
            return WaypointNaming.RenderSpeech(name, namingProfile, language);
        }

        public string PortWaypoint => GetRoutePointName(PortRoutePointRole.PortWaypoint);

        /// <summary>
        /// Prefers a positive Id64, otherwise a normalized name: "  Alpha   Centauri " becomes
        /// "name:alpha centauri". The same key feeds the channel seed and the endpoint hash code.
        /// </summary>
        private static string CreateSystemSeedKey(StarSystem system)
        {
            if (system.Id64 > 0)
            {
                return $"id64:{system.Id64.ToString(CultureInfo.InvariantCulture)}";
            }

            return $"name:{Normalize(system.Name ?? "unknown-system")}";
        }

        /// <summary>
        /// Same scheme for ports: the station id when present, else the normalized identity name.
        /// </summary>
        private static string CreatePortSeedKey(NavigationPortIdentity portIdentity)
        {
            if (portIdentity.StationId.HasValue)
            {
                return $"id:{portIdentity.StationId.Value.ToString(CultureInfo.InvariantCulture)}";
            }

            return $"name:{Normalize(portIdentity.Name ?? "unknown-port")}";
        }

        /// <summary>
        /// Pairs the station id with the stable name; TryCreateDeterministic compares this pair
        /// against the bundle's PortIdentity.
        /// </summary>
        private static NavigationPortIdentity CreatePortIdentity(Station station)
        {
            return new NavigationPortIdentity(station.Id, GetStablePortName(station));
        }

        private static NavigationBodyIdentity? CreateBodyIdentity(Body body)
        {
            if (body == null)
            {
                return null;
            }

            return new NavigationBodyIdentity(
                body.Id64 > 0 ? body.Id64 : null,
                body.BodyId,
                body.Name);
        }

        /// <summary>
        /// Returns the first non-blank of Name and RealName, else CarrierName as it stands, even
        /// when blank.
        /// </summary>
        private static string GetStablePortName(Station station)
        {
            return string.IsNullOrWhiteSpace(station.Name)
                ? (string.IsNullOrWhiteSpace(station.RealName)
                    ? station.CarrierName
                    : station.RealName)
                : station.Name;
        }

        /// <summary>
        /// Fills every slot with the same name; the array serves only the legacy accessors.
        /// </summary>
        private static string[] CreateLegacyWaypoints(PortRouteBundle routeBundle)
        {
            var name = routeBundle.FindPoint(PortRoutePointRole.PortWaypoint)?.Name ?? "unknown";
            var names = new string[waypointCount];
            for (var index = 0; index < names.Length; index += 1)
            {
                names[index] = name;
            }

            return names;
        }

        private string GetLegacyRoutePointName(PortRoutePointRole role)
        {
            return role == PortRoutePointRole.PortWaypoint && Waypoints?.Length > 0
                ? Waypoints[0]
                : null;
        }

        /// <summary>
        /// Trims the value, splits it on any whitespace run, rejoins with single spaces and
        /// lowercases invariantly; null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.Join(
                " ",
                (value ?? string.Empty).Trim().Split(
                    (char[])null,
                    StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }

        /// <summary>
        /// Builds a one-port snapshot when there is no compatible caller snapshot. If the station
        /// has a host body and the system lists bodies, the full system is adapted so the host gets
        /// real geometry. Otherwise a bare body record or a star placeholder stands in.
        /// </summary>
        private static NavigationSnapshot CreateNavigationSnapshot(
            Station station,
            WorldRevision revision,
            NavigationBodyIdentity? sourceHostBodyIdentity,
            NavigationHostResolutionSource hostResolutionSource)
        {
            var sourceHost = station.Body;
            NavigationBodySnapshot hostSnapshot = null;
            if (sourceHost != null && station.System?.Bodies?.Count > 0)
            {
                var adaptedSnapshot = NavigationSourceAdapter.CreateSnapshot(
                    new OrrerySystem(station.System),
                    revision.CanonicalEpochUtc,
                    revision.SourceFingerprint);
                var body = new NavigationBodyIdentity(
                    sourceHost.Id64 > 0 ? sourceHost.Id64 : null,
                    sourceHost.BodyId,
                    sourceHost.Name);
                // May be null when the adapted snapshot has no body with this identity;
                // CreateBodySnapshot then supplies a bare record.
                hostSnapshot = adaptedSnapshot.FindBody(body);
            }

            var bodies = new List<NavigationBodySnapshot>
            {
                hostSnapshot ?? CreateBodySnapshot(sourceHost)
            };
            // With no host at all, CreateBodySnapshot returned null, so the single entry becomes a
            // star placeholder carrying the system id and name and flagged as lacking position and
            // radius.
            if (sourceHost == null)
            {
                bodies[0] = new NavigationBodySnapshot(
                    new NavigationBodyIdentity(
                        revision.SystemId64,
                        0,
                        revision.SystemIdentity.Name),
                    true,
                    null,
                    "Star",
                    true,
                    true,
                    false,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    NavigationDataQuality.MissingPosition |
                    NavigationDataQuality.ApproximateGeometry |
                    NavigationDataQuality.MissingRadius,
                    Array.Empty<NavigationPortSnapshot>());
            }

            // Only the adapted host snapshot is passed, so a bare host record never supplies a
            // position and the port is flagged accordingly.
            var portSnapshot = CreatePortSnapshot(
                station,
                revision,
                new NavigationSourceAdapter.StationHostResolution(
                    station.Body,
                    sourceHostBodyIdentity,
                    hostResolutionSource),
                hostSnapshot);

            // The snapshot's overall quality mirrors the port's quality flags.
            return new NavigationSnapshot(
                new NavigationSystemSnapshot(
                    revision.SystemIdentity,
                    station.System?.Population,
                    null,
                    revision.Epoch.SourceTimestampUtc,
                    NavigationDataQuality.None,
                    revision.SystemAllegiance),
                revision.Epoch,
                revision.SourceFingerprint,
                0L,
                bodies,
                new[] { portSnapshot },
                portSnapshot.Quality);
        }

        /// <summary>
        /// Bare body record with no position, flagged as missing position and approximate.
        /// MissingRadius is added, and the radius stored as null, when the radius is not a positive
        /// finite number.
        /// </summary>
        private static NavigationBodySnapshot CreateBodySnapshot(Body body)
        {
            if (body == null)
            {
                return null;
            }

            var quality = NavigationDataQuality.MissingPosition |
                          NavigationDataQuality.ApproximateGeometry;
            if (!HasPositiveFinite(body.Radius))
            {
                quality |= NavigationDataQuality.MissingRadius;
            }

            var identity = new NavigationBodyIdentity(
                body.Id64 > 0 ? body.Id64 : null,
                body.BodyId,
                body.Name);
            return new NavigationBodySnapshot(
                identity,
                false,
                null,
                body.Type,
                body.IsStar,
                body.MainStar ?? false,
                body.IsBaryCenter,
                false,
                null,
                HasPositiveFinite(body.Radius) ? body.Radius : null,
                body.DistanceToArrival,
                null,
                null,
                null,
                null,
                quality,
                Array.Empty<NavigationPortSnapshot>());
        }

        private static NavigationPortSnapshot CreatePortSnapshot(
            Station station,
            WorldRevision revision,
            NavigationSourceAdapter.StationHostResolution hostResolution,
            NavigationBodySnapshot hostSnapshot)
        {
            // Flags accumulate: a station with no body ends with MissingHost, MissingPosition and
            // ApproximateGeometry.
            var quality = NavigationDataQuality.None;
            var host = station.Body == null
                ? (NavigationBodyIdentity?)null
                : new NavigationBodyIdentity(
                    station.Body.Id64 > 0 ? station.Body.Id64 : null,
                    station.Body.BodyId,
                    station.Body.Name);
            if (!host.HasValue)
            {
                quality |= NavigationDataQuality.MissingHost |
                           NavigationDataQuality.ApproximateGeometry;
            }

            var position = hostSnapshot?.Position;
            // A position counts only when the host snapshot has one with finite components; a
            // usable position still inherits ApproximateGeometry from its host.
            if (hostSnapshot == null || !position.HasValue || !position.Value.IsFinite)
            {
                quality |= NavigationDataQuality.MissingPosition |
                           NavigationDataQuality.ApproximateGeometry;
            }
            else if (hostSnapshot.Quality.HasFlag(NavigationDataQuality.ApproximateGeometry))
            {
                quality |= NavigationDataQuality.ApproximateGeometry;
            }

            var identity = CreatePortIdentity(station);
            // DistanceToArrival is kept only when it is finite; NaN or infinity becomes null.
            return new NavigationPortSnapshot(
                identity,
                station.IsPlanetary
                    ? NavigationPortKind.Planetary
                    : NavigationPortKind.Space,
                station.Type,
                station.IsFleetCarrier(),
                host,
                HasFinite(station.DistanceToArrival)
                    ? station.DistanceToArrival
                    : null,
                quality,
                position,
                hostResolution.SourceHostBodyIdentity,
                hostResolution.Source);
        }

        /// <summary>
        /// False for null, NaN, infinities, zero and negative values.
        /// </summary>
        private static bool HasPositiveFinite(double? value)
        {
            return value.HasValue && double.IsFinite(value.Value) && value.Value > 0;
        }

        private static bool HasFinite(double? value)
        {
            return value.HasValue && double.IsFinite(value.Value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StationTraffic);
        }

        /// <summary>
        /// System endpoints equal only other system endpoints of the same system; station records
        /// compare by Station.Id.
        /// </summary>
        public bool Equals(StationTraffic that)
        {
            if (that == null)
            {
                return false;
            }

            if (IsSystemEndpoint || that.IsSystemEndpoint)
            {
                return IsSystemEndpoint &&
                       that.IsSystemEndpoint &&
                       AreSameSystemIdentity(System, that.System);
            }

            return Station.Id == that.Station.Id;
        }

        /// <summary>
        /// Matches Equals: stations hash their id, and endpoints hash the seed key, built from Id64
        /// or a lowercased name, so equal systems hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (!IsSystemEndpoint)
            {
                return Station.Id.GetHashCode();
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(CreateSystemSeedKey(System));
        }

        /// <summary>
        /// When neither system has a positive Id64 they compare by normalized name, so "Sol " and
        /// "sol" match; when only one has a positive Id64 they never match.
        /// </summary>
        private static bool AreSameSystemIdentity(StarSystem left, StarSystem right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (left.Id64 <= 0 && right.Id64 <= 0)
            {
                return string.Equals(
                    Normalize(left.Name),
                    Normalize(right.Name),
                    StringComparison.Ordinal);
            }

            return left.Id64 > 0 && right.Id64 > 0 && left.Id64 == right.Id64;
        }
    }
}
