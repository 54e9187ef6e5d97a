/*
 * Builds one route bundle per port in a navigation snapshot, each holding a single waypoint placed
 * at the port's host body position, plus a holding-pattern label and turn direction picked from a
 * seed tied to the world revision. PortRouteBundleGenerator.Generate checks the revision against
 * the snapshot's system and returns nothing for unpopulated systems or unavailable data. It then
 * sorts ports, drops duplicates by identity key, and calls CreateBundle for each survivor.
 * CreateBundle resolves geometry from the host body, adds points through AddPoint, and derives the
 * bundle ID and holding pattern from string keys built by the private key helpers. PortRoutePoint,
 * PortRouteBundleConfiguration and PortRouteBundle hold the resulting values.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl.Navigation;

/// <summary>
/// A single point on a port route: identity and name, the port and optional host body it belongs
/// to, and an optional position whose trustworthiness is given by Quality flags.
/// </summary>
public sealed class PortRoutePoint
{
    public PortRoutePoint(
        string id,
        string name,
        PortRoutePointRole role,
        NavigationPortIdentity portIdentity,
        NavigationBodyIdentity? hostBodyIdentity,
        NavigationPosition? position,
        NavigationDataQuality quality,
        WaypointNamingProfile namingProfile = WaypointNamingProfile.Legacy)
    {
        // The ID and name must contain a non-whitespace character and are stored trimmed, so "
        // wp1 " becomes "wp1".
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A route-point ID is required.", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A route-point name is required.", nameof(name));
        }

        Id = id.Trim();
        Name = name.Trim();
        Role = role;
        PortIdentity = portIdentity;
        HostBodyIdentity = hostBodyIdentity;
        Position = position;
        Quality = quality;
        NamingProfile = namingProfile;
    }

    public string Id { get; }

    public string Name { get; }

    public PortRoutePointRole Role { get; }

    public NavigationPortIdentity PortIdentity { get; }

    /// <summary>
    /// Port, HostBody and CanonicalPosition return the same values as PortIdentity,
    /// HostBodyIdentity and Position.
    /// </summary>
    public NavigationPortIdentity Port => PortIdentity;

    public NavigationBodyIdentity? HostBodyIdentity { get; }

    public NavigationBodyIdentity? HostBody => HostBodyIdentity;

    public NavigationPosition? Position { get; }

    public NavigationPosition? CanonicalPosition => Position;

    public NavigationDataQuality Quality { get; }

    public WaypointNamingProfile NamingProfile { get; }

    public bool HasPosition => Position is not null;

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    /// <summary>
    /// True only when a position exists and Quality carries neither MissingPosition nor
    /// ApproximateGeometry; a present position flagged approximate still gives false.
    /// </summary>
    public bool HasAuthoritativePosition =>
        Position is not null &&
        !Quality.HasFlag(NavigationDataQuality.MissingPosition) &&
        !Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
}

/// <summary>
/// Limits and timings for bundle generation. Both the minimum and maximum route-point counts are 1,
/// so the constructor accepts only maxRoutePoints = 1 and throws for anything else.
/// </summary>
public sealed class PortRouteBundleConfiguration
{
    public const int MinimumRoutePoints = 1;
    public const int MaximumRoutePoints = 1;
    public const int MaximumRoutePointCount = MaximumRoutePoints;
    public const int DefaultMaxRoutePoints = 1;

    public PortRouteBundleConfiguration(
        int maxRoutePoints = DefaultMaxRoutePoints,
        TimeSpan? nominalDuration = null,
        TimeSpan? nominalHoldingDuration = null)
    {
        // Range check against the constants, for example 0 or 2 both throw
        // ArgumentOutOfRangeException.
        if (maxRoutePoints is < MinimumRoutePoints or > MaximumRoutePoints)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRoutePoints));
        }

        MaxRoutePoints = maxRoutePoints;
        // Null durations fall back to 45 seconds (route) and 30 seconds (holding); an explicit
        // zero or negative value throws rather than falling back.
        NominalDuration = ValidateDuration(
            nameof(nominalDuration),
            nominalDuration ?? TimeSpan.FromSeconds(45));
        NominalHoldingDuration = ValidateDuration(
            nameof(nominalHoldingDuration),
            nominalHoldingDuration ?? TimeSpan.FromSeconds(30));
    }

    public int MaxRoutePoints { get; }

    public int MaximumRoutePointsPerPort => MaxRoutePoints;

    public TimeSpan NominalDuration { get; }

    public TimeSpan NominalHoldingDuration { get; }

    private static void ValidatePositive(string parameterName, double value)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static TimeSpan ValidateDuration(string parameterName, TimeSpan value)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }
}

/// <summary>
/// An immutable route description for one port at one world revision. It carries the points, the
/// holding-pattern label and turn direction, nominal durations, the exit condition and the data
/// quality.
/// </summary>
public sealed class PortRouteBundle
{
    public PortRouteBundle(
        string id,
        WorldRevision worldRevision,
        NavigationPortSnapshot port,
        NavigationBodyIdentity? hostBodyIdentity,
        IEnumerable<PortRoutePoint> points,
        string holdingPatternLabel,
        PortHoldingTurnDirection holdingTurnDirection,
        TimeSpan nominalDuration,
        TimeSpan nominalHoldingDuration,
        PortRouteExitCondition exitCondition,
        NavigationDataQuality quality)
    {
        // Rejects a blank ID, null revision or port, blank holding label, and non-positive
        // durations before any property is assigned.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A route-bundle ID is required.", nameof(id));
        }

        if (worldRevision is null)
        {
            throw new ArgumentNullException(nameof(worldRevision));
        }

        if (port is null)
        {
            throw new ArgumentNullException(nameof(port));
        }

        if (string.IsNullOrWhiteSpace(holdingPatternLabel))
        {
            throw new ArgumentException("A holding-pattern label is required.", nameof(holdingPatternLabel));
        }

        if (nominalDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(nominalDuration));
        }

        if (nominalHoldingDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(nominalHoldingDuration));
        }

        Id = id.Trim();
        WorldRevision = worldRevision;
        Port = port;
        // Identity, kind, source host body and host resolution source are read from the port
        // snapshot, while HostBodyIdentity comes from the caller's separate argument.
        PortIdentity = port.Identity;
        Kind = port.Kind;
        HostBodyIdentity = hostBodyIdentity;
        SourceHostBodyIdentity = port.SourceHostBodyIdentity;
        HostResolutionSource = port.HostResolutionSource;
        Points = SnapshotCollections.Copy(points);
        HoldingPatternLabel = holdingPatternLabel.Trim();
        HoldingTurnDirection = holdingTurnDirection;
        NominalDuration = nominalDuration;
        NominalHoldingDuration = nominalHoldingDuration;
        ExitCondition = exitCondition;
        Quality = quality;
    }

    public string Id { get; }

    public WorldRevision WorldRevision { get; }

    public string RevisionId => WorldRevision.RevisionId;

    /// <summary>
    /// Null when the bundle has no points; otherwise the role of the first point.
    /// </summary>
    public PortRoutePointRole? FirstRole => Points.Count == 0 ? null : Points[0].Role;

    public NavigationPortSnapshot Port { get; }

    public NavigationPortIdentity PortIdentity { get; }

    public NavigationPortKind Kind { get; }

    public bool IsPlanetary => Kind == NavigationPortKind.Planetary;

    public NavigationBodyIdentity? HostBodyIdentity { get; }

    public NavigationBodyIdentity? HostBody => HostBodyIdentity;

    public NavigationBodyIdentity? SourceHostBodyIdentity { get; }

    public NavigationHostResolutionSource HostResolutionSource { get; }

    public IReadOnlyList<PortRoutePoint> Points { get; }

    public IReadOnlyList<PortRoutePoint> RoutePoints => Points;

    public string HoldingPatternLabel { get; }

    public string HoldingPattern => HoldingPatternLabel;

    public PortHoldingTurnDirection HoldingTurnDirection { get; }

    public PortHoldingTurnDirection HoldingOrientation => HoldingTurnDirection;

    public TimeSpan NominalDuration { get; }

    public TimeSpan NominalHoldingDuration { get; }

    public TimeSpan HoldingDuration => NominalHoldingDuration;

    public PortRouteExitCondition ExitCondition { get; }

    public NavigationDataQuality Quality { get; }

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    /// <summary>
    /// Only the PortWaypoint role is looked up, returning the first point with that role or null if
    /// none; any other role returns null without searching. GetPoint gives the same result.
    /// </summary>
    public PortRoutePoint? FindPoint(PortRoutePointRole role) =>
        role == PortRoutePointRole.PortWaypoint
            ? Points.FirstOrDefault(candidate =>
                candidate.Role == PortRoutePointRole.PortWaypoint)
            : null;

    public PortRoutePoint? GetPoint(PortRoutePointRole role) => FindPoint(role);
}

/// <summary>
/// Turns navigation snapshots into port route bundles, using the configuration supplied or a
/// default one.
/// </summary>
public sealed class PortRouteBundleGenerator
{
    private readonly PortRouteBundleConfiguration configuration;

    public PortRouteBundleGenerator(PortRouteBundleConfiguration? configuration = null)
    {
        this.configuration = configuration ?? new PortRouteBundleConfiguration();
    }

    public PortRouteBundleConfiguration Configuration => configuration;

    /// <summary>
    /// Returns an empty list, not null, when the system population is null or not positive, or when
    /// snapshot data is unavailable. The revision is still validated first, so a mismatched
    /// revision throws even for an empty system.
    /// </summary>
    public IReadOnlyList<PortRouteBundle> Generate(
        NavigationSnapshot snapshot,
        WorldRevision? worldRevision = null)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        var revision = worldRevision ?? WorldRevision.Create(snapshot, "stc-navigation-v2");
        ValidateRevision(snapshot, revision, nameof(worldRevision));

        if (snapshot.System.Population is not > 0L ||
            !snapshot.IsDataAvailable)
        {
            return Array.Empty<PortRouteBundle>();
        }

        // Ports are sorted by their sort key, which begins with the identity key. Grouping by
        // identity keeps the first port of each group, so among duplicates the one with the
        // smallest remaining sort fields wins. Ports whose geometry cannot be resolved give null
        // bundles and are filtered out.
        return SnapshotCollections.Copy<PortRouteBundle>(snapshot.Ports
            .Where(port => port is not null)
            .OrderBy(GetPortSortKey, StringComparer.Ordinal)
            .GroupBy(GetPortIdentityKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .Select(port => CreateBundle(snapshot, revision, port))
            .Where(bundle => bundle is not null)!);
    }

    /// <summary>
    /// Builds a bundle for a single given port with the same revision and availability checks as
    /// Generate. It does not check whether the port belongs to the snapshot and does no
    /// deduplication. Returns null when the system is unpopulated, data is unavailable or geometry
    /// fails.
    /// </summary>
    public PortRouteBundle? GenerateForPort(
        NavigationSnapshot snapshot,
        NavigationPortSnapshot port,
        WorldRevision? worldRevision = null)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        if (port is null)
        {
            throw new ArgumentNullException(nameof(port));
        }

        var revision = worldRevision ?? WorldRevision.Create(snapshot, "stc-navigation-v2");
        ValidateRevision(snapshot, revision, nameof(worldRevision));

        if (snapshot.System.Population is not > 0L ||
            !snapshot.IsDataAvailable)
        {
            return null;
        }

        return CreateBundle(snapshot, revision, port);
    }

    /// <summary>
    /// Convenience entry point that builds a generator from the given configuration and runs
    /// Generate.
    /// </summary>
    public static IReadOnlyList<PortRouteBundle> Create(
        NavigationSnapshot snapshot,
        PortRouteBundleConfiguration? configuration = null,
        WorldRevision? worldRevision = null) =>
        new PortRouteBundleGenerator(configuration).Generate(snapshot, worldRevision);

    /// <summary>
    /// Returns null when the port has no usable geometry, when the computed position is not finite,
    /// or when the point count differs from the expected count.
    /// </summary>
    private PortRouteBundle? CreateBundle(
        NavigationSnapshot snapshot,
        WorldRevision revision,
        NavigationPortSnapshot port)
    {
        var portSeedKey = GetPortSeedKey(port);
        // Without a host body identity there is nothing to look up, and TryResolveGeometry will
        // then fail.
        var hostBody = port.HostBodyIdentity is { } hostBodyIdentity
            ? snapshot.FindBody(hostBodyIdentity)
            : null;

        if (!TryResolveGeometry(port, hostBody, out var center, out var geometryQuality))
        {
            return null;
        }

        var points = new List<PortRoutePoint>(configuration.MaxRoutePoints);
        // GetRoutePointRoles yields only PortWaypoint, and MaxRoutePoints is 1, so at most one
        // point is produced. All points use the host body position as the route center.
        foreach (var role in GetRoutePointRoles())
        {
            if (points.Count >= configuration.MaxRoutePoints)
            {
                break;
            }

            var position = center.ToNavigationPosition();
            if (!position.IsFinite)
            {
                return null;
            }

            AddPoint(
                revision,
                port,
                role,
                position,
                geometryQuality,
                points);
        }

        // Min(MaxRoutePoints, 1) is 1 for every accepted configuration, so a bundle must end up
        // with exactly one point.
        var expectedPointCount = Math.Min(configuration.MaxRoutePoints, 1);
        if (points.Count != expectedPointCount)
        {
            return null;
        }

        // The label index and turn direction come from the same seed. For a seed of 6: 6 % 4 = 2
        // gives "Gamma", and 6 & 1 = 0 gives Clockwise. For non-negative seeds, Alpha and Gamma
        // always pair with Clockwise, and Bravo and Delta with Counterclockwise.
        var holdingSeed = revision.GetSeed("port-routes", "holding-pattern", portSeedKey);
        var label = new[] { "Alpha", "Bravo", "Gamma", "Delta" }[holdingSeed % 4];
        var turnDirection = (holdingSeed & 1) == 0
            ? PortHoldingTurnDirection.Clockwise
            : PortHoldingTurnDirection.Counterclockwise;
        // The bundle ID is a hash of a fixed prefix, the revision ID and the port seed key, so the
        // same port in the same revision always gets the same ID.
        var bundleId = "port-route-" + WorldRevisionSeed.ComputeHashHex(
            WorldRevisionSeed.BuildMaterial(
                "port-route-id-v1",
                revision.RevisionId,
                portSeedKey));

        return new PortRouteBundle(
            bundleId,
            revision,
            port,
            port.HostBodyIdentity,
            points,
            label,
            turnDirection,
            configuration.NominalDuration,
            configuration.NominalHoldingDuration,
            PortRouteExitCondition.ApproachClearance,
            geometryQuality);
    }

    /// <summary>
    /// The port must not be flagged as approximate geometry, and the host body must have an
    /// authoritative position. The center is then the host body's position, and the result is true
    /// only if that position is finite. Quality is set to the port's quality even when the method
    /// returns false.
    /// </summary>
    private static bool TryResolveGeometry(
        NavigationPortSnapshot port,
        NavigationBodySnapshot? hostBody,
        out Vector3D center,
        out NavigationDataQuality quality)
    {
        center = default;
        quality = port.Quality;

        if (port.Quality.HasFlag(NavigationDataQuality.ApproximateGeometry) ||
            !HasAuthoritativePosition(hostBody))
        {
            return false;
        }

        center = Vector3D.From(hostBody!.Position!.Value);
        return center.IsFinite;
    }

    /// <summary>
    /// The waypoint ID and display code are both derived from the revision and port identity. The
    /// code becomes the point's name, and its naming profile is stored on the point.
    /// </summary>
    private static void AddPoint(
        WorldRevision revision,
        NavigationPortSnapshot port,
        PortRoutePointRole role,
        NavigationPosition position,
        NavigationDataQuality quality,
        List<PortRoutePoint> points)
    {
        var identifier = WaypointNaming.CreateSmallIdentifier(revision, port.Identity);
        var pointId = WaypointNaming.CreateSmallWaypointId(revision, port.Identity);
        var name = identifier.Code;

        points.Add(new PortRoutePoint(
            pointId,
            name,
            role,
            port.Identity,
            port.HostBodyIdentity,
            position,
            quality,
            identifier.Profile));
    }

    private static IEnumerable<PortRoutePointRole> GetRoutePointRoles()
    {
        yield return PortRoutePointRole.PortWaypoint;
    }

    /// <summary>
    /// A body qualifies only when it exists, is not synthetic, and has a finite position that is
    /// not flagged as missing or approximate.
    /// </summary>
    private static bool HasAuthoritativePosition(NavigationBodySnapshot? body) =>
        body is not null &&
        !body.IsSynthetic &&
        body.Position is not null &&
        body.Position.Value.IsFinite &&
        !body.Quality.HasFlag(NavigationDataQuality.MissingPosition) &&
        !body.Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    /// <summary>
    /// Null revisions throw ArgumentNullException. Revisions whose system identity differs from the
    /// snapshot's system throw ArgumentException. Both use the caller's parameter name.
    /// </summary>
    private static void ValidateRevision(
        NavigationSnapshot snapshot,
        WorldRevision revision,
        string parameterName)
    {
        if (revision is null)
        {
            throw new ArgumentNullException(parameterName);
        }

        if (revision.SystemIdentity != snapshot.System.Identity)
        {
            throw new ArgumentException(
                "The world revision belongs to a different system.",
                parameterName);
        }
    }

    /// <summary>
    /// A small immutable x/y/z value in the same light-second units as NavigationPosition, used
    /// here to carry the host body position into a route point.
    /// </summary>
    private readonly struct Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

        public static Vector3D From(NavigationPosition position) =>
            new(position.XLightSeconds, position.YLightSeconds, position.ZLightSeconds);

        public NavigationPosition ToNavigationPosition() =>
            new(X, Y, Z);

        public static Vector3D operator +(Vector3D left, Vector3D right) =>
            new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static Vector3D operator *(Vector3D value, double multiplier) =>
            new(value.X * multiplier, value.Y * multiplier, value.Z * multiplier);
    }

    /// <summary>
    /// Joins the identity key, kind, normalized type, host body key and arrival distance with "|".
    /// For example, "id:128|Planetary|outpost|id64:42|523.4". The arrival distance uses round-trip
    /// formatting in the invariant culture, and "none" stands in when it is absent.
    /// </summary>
    private static string GetPortSortKey(NavigationPortSnapshot port)
    {
        const string separator = "|";
        return string.Join(
            separator,
            GetPortIdentityKey(port),
            port.Kind,
            Normalize(port.Type),
            GetBodyIdentityKey(port.HostBodyIdentity),
            port.ArrivalDistanceLightSeconds?.ToString(
                "R",
                CultureInfo.InvariantCulture) ?? "none");
    }

    /// <summary>
    /// Known identities use the identity key alone. Unknown ones use the full sort key, so ports
    /// that share a fallback name still differ by kind, type, host or distance.
    /// </summary>
    private static string GetPortSeedKey(NavigationPortSnapshot port) =>
        port.Identity.IsKnown ? GetPortIdentityKey(port) : GetPortSortKey(port);

    /// <summary>
    /// Prefers the numeric station ID, such as "id:128". Otherwise it uses the normalized name, so
    /// "  Port  Alpha " becomes "name:port alpha"; a null name becomes "name:unknown-port".
    /// </summary>
    private static string GetPortIdentityKey(NavigationPortSnapshot port)
    {
        if (port.Identity.StationId is { } stationId)
        {
            return "id:" + stationId.ToString(CultureInfo.InvariantCulture);
        }

        return "name:" + Normalize(port.Identity.Name ?? "unknown-port");
    }

    /// <summary>
    /// Precedence is Id64, then BodyId, then the normalized name, with "none" for a missing
    /// identity.
    /// </summary>
    private static string GetBodyIdentityKey(NavigationBodyIdentity? identity)
    {
        if (identity is null)
        {
            return "none";
        }

        if (identity.Value.Id64 is { } id64)
        {
            return "id64:" + id64.ToString(CultureInfo.InvariantCulture);
        }

        if (identity.Value.BodyId is { } bodyId)
        {
            return "body:" + bodyId.ToString(CultureInfo.InvariantCulture);
        }

        return "name:" + Normalize(identity.Value.Name ?? "unknown-body");
    }

    /// <summary>
    /// Splitting on a null separator array splits on whitespace, so runs of spaces, tabs or
    /// newlines collapse to one space before lowercasing. Null and whitespace-only input give an
    /// empty string.
    /// </summary>
    private static string Normalize(string? value) =>
        string.Join(
            " ",
            (value ?? string.Empty)
                .Trim()
                .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
}
