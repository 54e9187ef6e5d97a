/*
 * Immutable value types and snapshot classes describe a star system, its bodies and its ports:
 * identities, positions in light-seconds, system coordinates in light-years, orbital elements,
 * computed orbital state, epoch metadata and data-quality flags. The identity structs compare on
 * their strongest known key first. That key is a 64-bit id, then a body number for bodies, then a
 * name compared without case. They hash on the same key, so they work as dictionary keys. The
 * position, coordinate and orbital-element constructors reject NaN and infinity. Orbital-state and
 * epoch times are brought to UTC. Snapshot classes are filled once through their constructors and
 * offer many read-only aliases that return the same stored values.
 */
using System;
using System.Collections.Generic;

namespace SpaceTrafficControl.Navigation;

public readonly partial struct NavigationSystemIdentity : IEquatable<NavigationSystemIdentity>
{
    /// <summary>
    /// Empty has neither an id nor a name, so IsKnown is false. It equals every other identity that
    /// lacks both, because two null names compare equal.
    /// </summary>
    public static NavigationSystemIdentity Empty { get; } = new(null, null);

    public long? Id64 { get; }

    public string? Name { get; }

    public bool IsKnown => Id64.HasValue || Name is not null;

    /// <summary>
    /// An Id64 on either side decides the result alone: both sides must carry one and the two must
    /// match, so (5, "Sol") does not equal (null, "Sol"). Names are compared, ignoring case, only
    /// when neither side has an Id64, so (null, "Sol") equals (null, "SOL").
    /// </summary>
    public bool Equals(NavigationSystemIdentity other)
    {
        if (Id64.HasValue || other.Id64.HasValue)
        {
            return Id64.HasValue && other.Id64.HasValue && Id64.Value == other.Id64.Value;
        }

        return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj) => obj is NavigationSystemIdentity other && Equals(other);

    /// <summary>
    /// Hashes the same key Equals uses: the Id64 when present, otherwise the name through the
    /// case-insensitive comparer, so "Sol" and "SOL" hash alike. The leading 1 or 0 keeps id-keyed
    /// and name-keyed hashes apart.
    /// </summary>
    public override int GetHashCode() => Id64.HasValue
        ? HashCode.Combine(1, Id64.Value)
        : HashCode.Combine(0, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));

    public static bool operator ==(NavigationSystemIdentity left, NavigationSystemIdentity right) => left.Equals(right);

    public static bool operator !=(NavigationSystemIdentity left, NavigationSystemIdentity right) => !left.Equals(right);

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public readonly partial struct NavigationBodyIdentity : IEquatable<NavigationBodyIdentity>
{
    /// <summary>
    /// Empty has no Id64, no BodyId and no name, so IsKnown is false.
    /// </summary>
    public static NavigationBodyIdentity Empty { get; } = new(null, null, null);

    public long? Id64 { get; }

    public int? BodyId { get; }

    public string? Name { get; }

    public bool IsKnown => Id64.HasValue || BodyId.HasValue || Name is not null;

    /// <summary>
    /// Three tiers are checked in order: the Id64 if either side has one, else the BodyId if either
    /// side has one, else the name ignoring case. A lower tier is never reached while a higher one
    /// is present on either side. So (null, 3, "A") equals (null, 3, "B"), but (null, 3, "A") does
    /// not equal (null, null, "A").
    /// </summary>
    public bool Equals(NavigationBodyIdentity other)
    {
        if (Id64.HasValue || other.Id64.HasValue)
        {
            return Id64.HasValue && other.Id64.HasValue && Id64.Value == other.Id64.Value;
        }

        if (BodyId.HasValue || other.BodyId.HasValue)
        {
            return BodyId.HasValue && other.BodyId.HasValue && BodyId.Value == other.BodyId.Value;
        }

        return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj) => obj is NavigationBodyIdentity other && Equals(other);

    /// <summary>
    /// Follows the tiers of Equals and tags the id, body-number and name hashes with 1, 2 and 0, so
    /// equal bodies hash alike.
    /// </summary>
    public override int GetHashCode() => Id64.HasValue
        ? HashCode.Combine(1, Id64.Value)
        : BodyId.HasValue
            ? HashCode.Combine(2, BodyId.Value)
            : HashCode.Combine(0, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));

    public static bool operator ==(NavigationBodyIdentity left, NavigationBodyIdentity right) => left.Equals(right);

    public static bool operator !=(NavigationBodyIdentity left, NavigationBodyIdentity right) => !left.Equals(right);

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public readonly partial struct NavigationPortIdentity : IEquatable<NavigationPortIdentity>
{
    public long? StationId { get; }

    /// <summary>
    /// Another name for StationId, not a separate value.
    /// </summary>
    public long? Id => StationId;

    public string? Name { get; }

    public static NavigationPortIdentity Empty { get; } = new(null, null);

    public bool IsKnown => StationId.HasValue || Name is not null;

    /// <summary>
    /// Same rule as the system identity, with StationId as the key: a station id on either side
    /// decides alone; otherwise the names are compared ignoring case.
    /// </summary>
    public bool Equals(NavigationPortIdentity other)
    {
        if (StationId.HasValue || other.StationId.HasValue)
        {
            return StationId.HasValue && other.StationId.HasValue && StationId.Value == other.StationId.Value;
        }

        return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj) => obj is NavigationPortIdentity other && Equals(other);

    public override int GetHashCode() => StationId.HasValue
        ? HashCode.Combine(1, StationId.Value)
        : HashCode.Combine(0, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));

    public static bool operator ==(NavigationPortIdentity left, NavigationPortIdentity right) => left.Equals(right);

    public static bool operator !=(NavigationPortIdentity left, NavigationPortIdentity right) => !left.Equals(right);
}

/// <summary>
/// Two 64-bit halves fingerprint a navigation source. IsKnown is false only when both halves are
/// zero, which is the value Empty holds.
/// </summary>
public readonly record struct NavigationSourceFingerprint(ulong Primary, ulong Secondary)
{
    public static NavigationSourceFingerprint Empty { get; } = new(0, 0);

    public bool IsKnown => Primary != 0 || Secondary != 0;

    /// <summary>
    /// Prints each half as 16 lowercase hex digits with a colon between them, so halves with
    /// leading zeros keep a fixed width.
    /// </summary>
    public override string ToString() => $"{Primary:x16}:{Secondary:x16}";
}

/// <summary>
/// A point in light-seconds. Its coordinates are fixed at construction and exposed twice, once
/// under unit-named properties and once as X, Y and Z.
/// </summary>
public readonly struct NavigationPosition : IEquatable<NavigationPosition>
{
    public const string UnitName = "light-seconds";

    /// <summary>
    /// A NaN or infinite coordinate throws ArgumentOutOfRangeException naming that parameter, so a
    /// constructed position holds only finite values.
    /// </summary>
    public NavigationPosition(double xLightSeconds, double yLightSeconds, double zLightSeconds)
    {
        XLightSeconds = Validate(nameof(xLightSeconds), xLightSeconds);
        YLightSeconds = Validate(nameof(yLightSeconds), yLightSeconds);
        ZLightSeconds = Validate(nameof(zLightSeconds), zLightSeconds);
    }

    public double XLightSeconds { get; }

    public double YLightSeconds { get; }

    public double ZLightSeconds { get; }

    public double X => XLightSeconds;

    public double Y => YLightSeconds;

    public double Z => ZLightSeconds;

    /// <summary>
    /// Always true for values from the constructor. It is also true for
    /// default(NavigationPosition), which is the zero vector.
    /// </summary>
    public bool IsFinite => double.IsFinite(XLightSeconds)
        && double.IsFinite(YLightSeconds)
        && double.IsFinite(ZLightSeconds);

    public double Length => Magnitude(XLightSeconds, YLightSeconds, ZLightSeconds);

    /// <summary>
    /// Euclidean distance in light-seconds. From (0, 0, 0) to (3, 4, 0) the difference is (3, 4,
    /// 0), giving sqrt(9 + 16 + 0) = 5.
    /// </summary>
    public double DistanceTo(NavigationPosition other) => Magnitude(
        XLightSeconds - other.XLightSeconds,
        YLightSeconds - other.YLightSeconds,
        ZLightSeconds - other.ZLightSeconds);

    /// <summary>
    /// Exact double comparison with no tolerance, so two positions that differ only by rounding are
    /// unequal. GetHashCode combines the same three values.
    /// </summary>
    public bool Equals(NavigationPosition other) => XLightSeconds == other.XLightSeconds
        && YLightSeconds == other.YLightSeconds
        && ZLightSeconds == other.ZLightSeconds;

    public override bool Equals(object? obj) => obj is NavigationPosition other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(XLightSeconds, YLightSeconds, ZLightSeconds);

    public static bool operator ==(NavigationPosition left, NavigationPosition right) => left.Equals(right);

    public static bool operator !=(NavigationPosition left, NavigationPosition right) => !left.Equals(right);

    /// <summary>
    /// Interpolation formats the numbers with the current culture, so the decimal separator can
    /// differ between machines.
    /// </summary>
    public override string ToString() => $"({XLightSeconds}, {YLightSeconds}, {ZLightSeconds}) {UnitName}";

    private static double Validate(string parameterName, double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }

    private static double Magnitude(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);
}

/// <summary>
/// System coordinates in light-years, checked the same way as NavigationPosition and compared
/// exactly. Unlike NavigationPosition, this type offers no distance helper.
/// </summary>
public readonly struct NavigationSystemCoordinates : IEquatable<NavigationSystemCoordinates>
{
    public const string UnitName = "light-years";

    /// <summary>
    /// A NaN or infinite value on any axis throws ArgumentOutOfRangeException naming that axis.
    /// </summary>
    public NavigationSystemCoordinates(double xLightYears, double yLightYears, double zLightYears)
    {
        XLightYears = Validate(nameof(xLightYears), xLightYears);
        YLightYears = Validate(nameof(yLightYears), yLightYears);
        ZLightYears = Validate(nameof(zLightYears), zLightYears);
    }

    public double XLightYears { get; }

    public double YLightYears { get; }

    public double ZLightYears { get; }

    public bool Equals(NavigationSystemCoordinates other) => XLightYears == other.XLightYears
        && YLightYears == other.YLightYears
        && ZLightYears == other.ZLightYears;

    public override bool Equals(object? obj) => obj is NavigationSystemCoordinates other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(XLightYears, YLightYears, ZLightYears);

    public static bool operator ==(NavigationSystemCoordinates left, NavigationSystemCoordinates right) => left.Equals(right);

    public static bool operator !=(NavigationSystemCoordinates left, NavigationSystemCoordinates right) => !left.Equals(right);

    private static double Validate(string parameterName, double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }
}

/// <summary>
/// Keplerian-style orbital elements in which each value may be absent.
/// </summary>
public sealed class NavigationOrbitalElements
{
    public NavigationOrbitalElements(
        double? semiMajorAxisAstronomicalUnits,
        double? orbitalPeriodDays,
        double? eccentricity,
        double? inclinationRadians,
        double? argumentOfPeriapsisRadians,
        double? ascendingNodeRadians,
        double? meanAnomalyRadians,
        double? axialTiltRadians)
    {
        // Null means unknown and is accepted. A present value that is NaN or infinite throws
        // ArgumentOutOfRangeException with that parameter's name. Any finite value is kept as
        // given, with no further range check.
        SemiMajorAxisAstronomicalUnits = ValidateNullable(nameof(semiMajorAxisAstronomicalUnits), semiMajorAxisAstronomicalUnits);
        OrbitalPeriodDays = ValidateNullable(nameof(orbitalPeriodDays), orbitalPeriodDays);
        Eccentricity = ValidateNullable(nameof(eccentricity), eccentricity);
        InclinationRadians = ValidateNullable(nameof(inclinationRadians), inclinationRadians);
        ArgumentOfPeriapsisRadians = ValidateNullable(nameof(argumentOfPeriapsisRadians), argumentOfPeriapsisRadians);
        AscendingNodeRadians = ValidateNullable(nameof(ascendingNodeRadians), ascendingNodeRadians);
        MeanAnomalyRadians = ValidateNullable(nameof(meanAnomalyRadians), meanAnomalyRadians);
        AxialTiltRadians = ValidateNullable(nameof(axialTiltRadians), axialTiltRadians);
    }

    public double? SemiMajorAxisAstronomicalUnits { get; }

    public double? SemiMajorAxisAu => SemiMajorAxisAstronomicalUnits;

    public double? OrbitalPeriodDays { get; }

    public double? Eccentricity { get; }

    public double? InclinationRadians { get; }

    public double? ArgumentOfPeriapsisRadians { get; }

    public double? AscendingNodeRadians { get; }

    public double? MeanAnomalyRadians { get; }

    public double? AxialTiltRadians { get; }

    /// <summary>
    /// True as soon as any one element is set; an instance built from eight nulls reports false.
    /// </summary>
    public bool HasAnyValue => SemiMajorAxisAstronomicalUnits.HasValue
        || OrbitalPeriodDays.HasValue
        || Eccentricity.HasValue
        || InclinationRadians.HasValue
        || ArgumentOfPeriapsisRadians.HasValue
        || AscendingNodeRadians.HasValue
        || MeanAnomalyRadians.HasValue
        || AxialTiltRadians.HasValue;

    private static double? ValidateNullable(string parameterName, double? value)
    {
        if (value is { } finiteCandidate && !double.IsFinite(finiteCandidate))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }
}

/// <summary>
/// A computed orbital position at one instant. The constructor does no finiteness checks of its
/// own. Only the two NavigationPosition values are already finite, because their own constructor
/// enforces it.
/// </summary>
public sealed class NavigationOrbitalState
{
    public NavigationOrbitalState(
        DateTime utc,
        double meanAnomalyRadians,
        double eccentricAnomalyRadians,
        double trueAnomalyRadians,
        double effectiveMeanAnomalyRadians,
        double effectiveEccentricAnomalyRadians,
        double? semiMajorAxisAstronomicalUnits,
        double? semiMajorAxisLightSeconds,
        double eccentricity,
        double argumentOfPeriapsisRadians,
        double inclinationRadians,
        double ascendingNodeRadians,
        NavigationPosition relativePosition,
        NavigationPosition position)
    {
        Utc = NormalizeUtc(utc);
        MeanAnomalyRadians = meanAnomalyRadians;
        EccentricAnomalyRadians = eccentricAnomalyRadians;
        TrueAnomalyRadians = trueAnomalyRadians;
        EffectiveMeanAnomalyRadians = effectiveMeanAnomalyRadians;
        EffectiveEccentricAnomalyRadians = effectiveEccentricAnomalyRadians;
        SemiMajorAxisAstronomicalUnits = semiMajorAxisAstronomicalUnits;
        SemiMajorAxisLightSeconds = semiMajorAxisLightSeconds;
        Eccentricity = eccentricity;
        ArgumentOfPeriapsisRadians = argumentOfPeriapsisRadians;
        InclinationRadians = inclinationRadians;
        AscendingNodeRadians = ascendingNodeRadians;
        RelativePosition = relativePosition;
        Position = position;
    }

    public DateTime Utc { get; }

    public double MeanAnomalyRadians { get; }

    public double EccentricAnomalyRadians { get; }

    public double TrueAnomalyRadians { get; }

    public double EffectiveMeanAnomalyRadians { get; }

    public double EffectiveEccentricAnomalyRadians { get; }

    public double? SemiMajorAxisAstronomicalUnits { get; }

    public double? SemiMajorAxisAu => SemiMajorAxisAstronomicalUnits;

    public double? SemiMajorAxisLightSeconds { get; }

    public double Eccentricity { get; }

    public double ArgumentOfPeriapsisRadians { get; }

    public double InclinationRadians { get; }

    public double AscendingNodeRadians { get; }

    public NavigationPosition RelativePosition { get; }

    public NavigationPosition Position { get; }

    /// <summary>
    /// A Utc value stays as it is. An Unspecified value is relabelled as UTC without shifting the
    /// clock reading. A Local value is converted with ToUniversalTime. So a Local 12:00 in a UTC+2
    /// zone becomes 10:00 UTC, while an Unspecified 12:00 stays 12:00.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        _ => value.ToUniversalTime(),
    };
}

public readonly struct NavigationEpochMetadata : IEquatable<NavigationEpochMetadata>
{
    /// <summary>
    /// Built with DateTimeKind.Utc, so NormalizeUtc passes it through unchanged.
    /// </summary>
    public static readonly DateTime FallbackUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The epoch and the optional source timestamp go through the same UTC normalization as the
    /// orbital state. A null source timestamp stays null.
    /// </summary>
    public NavigationEpochMetadata(DateTime utc, bool isFallback, string? source, DateTime? sourceTimestampUtc = null)
    {
        Utc = NormalizeUtc(utc);
        IsFallback = isFallback;
        Source = source;
        SourceTimestampUtc = sourceTimestampUtc is { } timestamp ? NormalizeUtc(timestamp) : null;
    }

    public DateTime Utc { get; }

    public DateTime CanonicalUtc => Utc;

    public bool IsFallback { get; }

    /// <summary>
    /// The exact inverse of IsFallback.
    /// </summary>
    public bool IsSourceEpoch => !IsFallback;

    public string? Source { get; }

    public DateTime? SourceTimestampUtc { get; }

    /// <summary>
    /// Source is compared ordinally and with case, unlike the identity names. Two values are equal
    /// only when all four fields match after normalization.
    /// </summary>
    public bool Equals(NavigationEpochMetadata other) => Utc == other.Utc
        && IsFallback == other.IsFallback
        && string.Equals(Source, other.Source, StringComparison.Ordinal)
        && SourceTimestampUtc == other.SourceTimestampUtc;

    public override bool Equals(object? obj) => obj is NavigationEpochMetadata other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Utc, IsFallback, Source, SourceTimestampUtc);

    public static bool operator ==(NavigationEpochMetadata left, NavigationEpochMetadata right) => left.Equals(right);

    public static bool operator !=(NavigationEpochMetadata left, NavigationEpochMetadata right) => !left.Equals(right);

    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        _ => value.ToUniversalTime(),
    };
}

/// <summary>
/// A port as seen in one snapshot. It holds its identity, its kind and how its host body was found,
/// plus optional geometry whose trust level comes from the quality flags.
/// </summary>
public sealed class NavigationPortSnapshot
{
    public NavigationPortSnapshot(
        NavigationPortIdentity identity,
        NavigationPortKind kind,
        string? type,
        bool isFleetCarrier,
        NavigationBodyIdentity? hostBodyIdentity,
        double? arrivalDistanceLightSeconds,
        NavigationDataQuality quality,
        NavigationPosition? position = null,
        NavigationBodyIdentity? sourceHostBodyIdentity = null,
        NavigationHostResolutionSource hostResolutionSource = NavigationHostResolutionSource.Missing)
    {
        Identity = identity;
        Kind = kind;
        // A blank or whitespace-only type becomes null; any other type is trimmed.
        Type = string.IsNullOrWhiteSpace(type) ? null : type.Trim();
        IsFleetCarrier = isFleetCarrier;
        HostBodyIdentity = hostBodyIdentity;
        ArrivalDistanceLightSeconds = arrivalDistanceLightSeconds;
        Quality = quality;
        Position = position;
        SourceHostBodyIdentity = sourceHostBodyIdentity;
        // HostResolutionSource is Missing when the caller passes none.
        HostResolutionSource = hostResolutionSource;
    }

    public NavigationPortIdentity Identity { get; }

    public NavigationPortIdentity PortIdentity => Identity;

    public string? Name => Identity.Name;

    public long? StationId => Identity.StationId;

    public NavigationPortKind Kind { get; }

    public bool IsPlanetary => Kind == NavigationPortKind.Planetary;

    public string? Type { get; }

    public bool IsFleetCarrier { get; }

    public NavigationBodyIdentity? HostBodyIdentity { get; }

    public NavigationBodyIdentity? HostBody => HostBodyIdentity;

    public NavigationBodyIdentity? SourceHostBodyIdentity { get; }

    public NavigationHostResolutionSource HostResolutionSource { get; }

    public double? ArrivalDistanceLightSeconds { get; }

    public NavigationDataQuality Quality { get; }

    public NavigationPosition? Position { get; }

    public NavigationPosition? CanonicalPosition => Position;

    public NavigationPosition? CurrentPosition => Position;

    public bool HasPosition => Position.HasValue;

    /// <summary>
    /// Requires a position and neither the MissingPosition nor the ApproximateGeometry flag. A port
    /// whose position is flagged approximate therefore has HasPosition true but
    /// HasAuthoritativePosition false.
    /// </summary>
    public bool HasAuthoritativePosition => Position.HasValue
        && !Quality.HasFlag(NavigationDataQuality.MissingPosition)
        && !Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
}

/// <summary>
/// A body as seen in one snapshot. It records the body's place in the parent tree, its star and
/// barycenter markers, its geometry, its orbital data and the ports it hosts.
/// </summary>
public sealed class NavigationBodySnapshot
{
    public NavigationBodySnapshot(
        NavigationBodyIdentity identity,
        bool isRoot,
        NavigationBodyIdentity? parentIdentity,
        string? type,
        bool isStar,
        bool isMainStar,
        bool isBarycenter,
        bool isSynthetic,
        NavigationPosition? position,
        double? radiusKilometres,
        double? arrivalDistanceLightSeconds,
        double? physicalDistanceFromParentLightSeconds,
        double? arrivalDistanceSeparationLightSeconds,
        NavigationOrbitalElements orbitalElements,
        NavigationOrbitalState? orbitalState,
        NavigationDataQuality quality,
        IEnumerable<NavigationPortSnapshot>? ports)
    {
        Identity = identity;
        IsRoot = isRoot;
        ParentIdentity = parentIdentity;
        // The type is trimmed, and a blank type becomes null, the same as for ports.
        Type = string.IsNullOrWhiteSpace(type) ? null : type.Trim();
        IsStar = isStar;
        IsMainStar = isMainStar;
        IsBarycenter = isBarycenter;
        IsSynthetic = isSynthetic;
        Position = position;
        RadiusKilometres = radiusKilometres;
        ArrivalDistanceLightSeconds = arrivalDistanceLightSeconds;
        PhysicalDistanceFromParentLightSeconds = physicalDistanceFromParentLightSeconds;
        ArrivalDistanceSeparationLightSeconds = arrivalDistanceSeparationLightSeconds;
        OrbitalElements = orbitalElements;
        OrbitalState = orbitalState;
        Quality = quality;
        Ports = SnapshotCollections.Copy(ports);
    }

    public NavigationBodyIdentity Identity { get; }

    public NavigationBodyIdentity BodyIdentity => Identity;

    public long? Id64 => Identity.Id64;

    public int? BodyId => Identity.BodyId;

    public string? Name => Identity.Name;

    public bool IsRoot { get; }

    public NavigationBodyIdentity? ParentIdentity { get; }

    public NavigationBodyIdentity? Parent => ParentIdentity;

    public string? Type { get; }

    public bool IsStar { get; }

    public bool IsMainStar { get; }

    public bool IsBarycenter { get; }

    public bool IsSynthetic { get; }

    public NavigationPosition? Position { get; }

    public NavigationPosition? CanonicalPosition => Position;

    public NavigationPosition? CurrentPosition => Position;

    public bool HasPosition => Position.HasValue;

    /// <summary>
    /// Only MissingPosition rules a position out here, so an approximate body position still counts
    /// as authoritative, unlike a port's. IsApproximate reports that flag on its own.
    /// </summary>
    public bool HasAuthoritativePosition => Position.HasValue && !Quality.HasFlag(NavigationDataQuality.MissingPosition);

    public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);

    public double? RadiusKilometres { get; }

    public double? RadiusKm => RadiusKilometres;

    public double? ArrivalDistanceLightSeconds { get; }

    public double? PhysicalDistanceFromParentLightSeconds { get; }

    /// <summary>
    /// Alias of PhysicalDistanceFromParentLightSeconds, not a separately computed distance.
    /// </summary>
    public double? CurrentPositionDistanceFromParentLightSeconds => PhysicalDistanceFromParentLightSeconds;

    public double? ArrivalDistanceSeparationLightSeconds { get; }

    public NavigationOrbitalElements OrbitalElements { get; }

    public NavigationOrbitalState? OrbitalState { get; }

    public NavigationDataQuality Quality { get; }

    public IReadOnlyList<NavigationPortSnapshot> Ports { get; }
}

/// <summary>
/// System-level facts for one snapshot: identity, population, galactic coordinates, source time,
/// quality flags and allegiance.
/// </summary>
public sealed class NavigationSystemSnapshot
{
    public NavigationSystemSnapshot(
        NavigationSystemIdentity identity,
        long? population,
        NavigationSystemCoordinates? coordinates,
        DateTime? sourceTimestampUtc,
        NavigationDataQuality quality,
        string? allegiance = null)
    {
        Identity = identity;
        Population = population;
        Coordinates = coordinates;
        // Stored as passed in, without the UTC normalization that the epoch and orbital-state
        // types apply.
        SourceTimestampUtc = sourceTimestampUtc;
        Quality = quality;
        // The allegiance passes through WaypointNaming.NormalizeAllegiance before it is stored.
        // SystemAllegiance returns that stored result.
        Allegiance = WaypointNaming.NormalizeAllegiance(allegiance);
    }

    public NavigationSystemIdentity Identity { get; }

    public NavigationSystemIdentity SystemIdentity => Identity;

    public long? Id64 => Identity.Id64;

    public string? Name => Identity.Name;

    public long? Population { get; }

    public NavigationSystemCoordinates? Coordinates { get; }

    public NavigationSystemCoordinates? SystemCoordinates => Coordinates;

    public DateTime? SourceTimestampUtc { get; }

    public NavigationDataQuality Quality { get; }

    public string? Allegiance { get; }

    public string? SystemAllegiance => Allegiance;

    /// <summary>
    /// Empty has no known identity, population, coordinates, timestamp or allegiance. It is flagged
    /// as missing both a position and system coordinates.
    /// </summary>
    public static NavigationSystemSnapshot Empty { get; } = new(NavigationSystemIdentity.Empty, null, null, null,
        NavigationDataQuality.MissingPosition | NavigationDataQuality.MissingSystemCoordinates);
}
