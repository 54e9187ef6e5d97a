/*
 * Captures the identity of one generated world for a star system and derives from it the ID and
 * seeds used by naming and placement. The constructor normalises the system name, allegiance and
 * generator version, and picks a naming profile. It then hashes a revision ID from the stable
 * system key and the body and station counts. Equality, hashing and ToString rely on that ID
 * alone, and GetSeed hands seed derivation to WorldRevisionSeed along with this revision.
 */
using System;
using System.Globalization;

namespace SpaceTrafficControl.Navigation;

public sealed class WorldRevision : IEquatable<WorldRevision>
{
    public const string DefaultGeneratorVersion = "stc-navigation-v2";

    public WorldRevision(
        NavigationSystemIdentity systemIdentity,
        NavigationSourceFingerprint sourceFingerprint,
        NavigationEpochMetadata epoch,
        string generatorVersion = DefaultGeneratorVersion,
        string? allegiance = null,
        int bodyCount = 0,
        int stationCount = 0)
    {
        // Counts feed the revision ID, so negative values are rejected before anything is stored.
        if (bodyCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bodyCount));
        }

        if (stationCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stationCount));
        }

        SystemIdentity = systemIdentity;
        NormalizedSystemName = NormalizeName(systemIdentity.Name);
        StableSystemKey = BuildStableSystemKey(systemIdentity.Id64, NormalizedSystemName);
        SourceFingerprint = sourceFingerprint;
        Epoch = epoch;
        BodyCount = bodyCount;
        StationCount = stationCount;

        // Records whether the epoch came from a fallback; the value is stored but not hashed into
        // the revision ID.
        CanonicalEpochPolicy = epoch.IsFallback ? "fixed-fallback" : "source";
        GeneratorVersion = NormalizeGeneratorVersion(generatorVersion);
        SystemAllegiance = WaypointNaming.NormalizeAllegiance(allegiance);
        NamingProfile = WaypointNaming.GetProfile(SystemAllegiance);
        // Only the stable system key and the two counts are hashed. Revisions that differ in
        // fingerprint, epoch, generator version or allegiance share an ID and compare equal, while
        // adding a body or a port produces a new ID.
        RevisionId = WorldRevisionSeed.ComputeHashHex(
            WorldRevisionSeed.BuildMaterial(
                "world-revision-v2",
                StableSystemKey,
                BodyCount.ToString(CultureInfo.InvariantCulture),
                StationCount.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Counts are taken from the snapshot's bodies and ports, so the ID changes whenever the
    /// snapshot lists a different number of either.
    /// </summary>
    public static WorldRevision Create(
        NavigationSnapshot snapshot,
        string generatorVersion = DefaultGeneratorVersion)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        return new WorldRevision(
            snapshot.System.Identity,
            snapshot.SourceFingerprint,
            snapshot.Epoch,
            generatorVersion,
            snapshot.System.Allegiance,
            snapshot.Bodies.Count,
            snapshot.Ports.Count);
    }

    public NavigationSystemIdentity SystemIdentity { get; }

    public long? SystemId64 => SystemIdentity.Id64;

    public string NormalizedSystemName { get; }

    public string StableSystemKey { get; }

    public NavigationSourceFingerprint SourceFingerprint { get; }

    public NavigationEpochMetadata Epoch { get; }

    public int BodyCount { get; }

    public int StationCount { get; }

    public DateTime CanonicalEpochUtc => Epoch.Utc;

    public string CanonicalEpochPolicy { get; }

    public string GeneratorVersion { get; }

    public string? SystemAllegiance { get; }

    public WaypointNamingProfile NamingProfile { get; }

    public string RevisionId { get; }

    public string Identity => RevisionId;

    /// <summary>
    /// The seed depends on this revision plus the namespace and parts passed in; the derivation
    /// itself happens in WorldRevisionSeed.Derive.
    /// </summary>
    public int GetSeed(string seedNamespace, params object?[] semanticParts)
    {
        return WorldRevisionSeed.Derive(this, seedNamespace, semanticParts);
    }

    /// <summary>
    /// Two revisions are equal when their IDs match ordinally, even if they were built from
    /// different snapshots.
    /// </summary>
    public bool Equals(WorldRevision? other)
    {
        return other is not null
            && string.Equals(RevisionId, other.RevisionId, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is WorldRevision other && Equals(other);
    }

    public override int GetHashCode()
    {
        return StringComparer.Ordinal.GetHashCode(RevisionId);
    }

    public static bool operator ==(WorldRevision? left, WorldRevision? right)
    {
        // ReferenceEquals covers the both-null case; a null left with a non-null right gives false
        // through the null-conditional.
        return ReferenceEquals(left, right) || (left?.Equals(right) ?? false);
    }

    public static bool operator !=(WorldRevision? left, WorldRevision? right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        return RevisionId;
    }

    /// <summary>
    /// Id64 takes precedence over the name; systems with neither all share "unknown-system".
    /// </summary>
    private static string BuildStableSystemKey(long? id64, string normalizedName)
    {
        if (id64.HasValue)
        {
            return "id64:" + id64.Value.ToString(CultureInfo.InvariantCulture);
        }

        return string.IsNullOrEmpty(normalizedName) ? "unknown-system" : "name:" + normalizedName;
    }

    /// <summary>
    /// Blank versions throw; any other value is trimmed.
    /// </summary>
    private static string NormalizeGeneratorVersion(string generatorVersion)
    {
        if (string.IsNullOrWhiteSpace(generatorVersion))
        {
            throw new ArgumentException("A generator version is required.", nameof(generatorVersion));
        }

        return generatorVersion.Trim();
    }

    /// <summary>
    /// Blank names become empty, which BuildStableSystemKey maps to "unknown-system" when there is
    /// also no Id64.
    /// </summary>
    private static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        return string.Join(" ", name.Trim().Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
    }
}
