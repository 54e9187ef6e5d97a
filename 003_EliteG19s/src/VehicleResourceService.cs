using System;

namespace EliteG19s;

/// <summary>
/// Cargo and fuel figures for the current vehicle. Fuel is valid only while HasFuelLevel is true.
/// </summary>
public class VehicleResourceInfo
{
    public int CurrentCargoCount { get; set; }

    /// <summary>
    /// Remaining fuel tonnage.
    /// </summary>
    public double FuelLevel { get; set; }

    /// <summary>
    /// Remaining tonnage in the fuel reserve.
    /// </summary>
    public double FuelReserve { get; set; }

    /// <summary>
    /// True once a fuel level has been set.
    /// FuelLevel defaults to 0.0, so this distinguishes real zero fuel from "unknown".
    /// </summary>
    public bool HasFuelLevel { get; set; }

    /// <summary>
    /// Clearing HasFuelLevel makes a zero FuelLevel mean unknown rather than empty.
    /// </summary>
    internal void ResetFuelLevel()
    {
        FuelLevel = 0;
        FuelReserve = 0;
        HasFuelLevel = false;
    }

    /// <summary>
    /// This overload leaves FuelReserve unchanged, so a reserve from an earlier reading is kept.
    /// </summary>
    internal void SetFuelLevel(double fuelLevel)
    {
        FuelLevel = fuelLevel;
        HasFuelLevel = true;
    }

    internal void SetFuelLevel(double fuelLevel, double fuelReserve)
    {
        FuelLevel = fuelLevel;
        FuelReserve = fuelReserve;
        HasFuelLevel = true;
    }
}

/// <summary>
/// Immutable identity of a vessel's launch: the pair of <c>LaunchId</c> and
/// <c>LaunchLoadout</c>, compared by value with ordinal string comparison.
/// </summary>
internal readonly record struct VesselIdentity(
    long LaunchId,
    string LaunchLoadout)
{
    /// <summary>
    /// True when the identity carries a <c>LaunchId</c> greater than zero and a
    /// non-blank <c>LaunchLoadout</c>.
    /// </summary>
    public bool IsComplete => LaunchId > 0 && !string.IsNullOrWhiteSpace(LaunchLoadout);

    /// <summary>
    /// LaunchLoadout is compared by ordinal, so "A1" and "a1" are different identities. Two null
    /// loadouts are equal.
    /// </summary>
    public bool Equals(VesselIdentity other)
        => LaunchId == other.LaunchId && StringComparer.Ordinal.Equals(LaunchLoadout, other.LaunchLoadout);

    /// <summary>
    /// This must stay consistent with Equals. A null loadout hashes as 0, and ordinal hashing
    /// matches ordinal equality.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(LaunchId, LaunchLoadout == null ? 0 : StringComparer.Ordinal.GetHashCode(LaunchLoadout));
}

/// <summary>
/// Minimal launch payload whose fields may be missing. See
/// <see cref="VesselIdentity"/> for the strictly typed form.
/// </summary>
internal readonly record struct VesselLaunchDescriptor(
    long? LaunchId,
    string? LaunchLoadout)
{
    /// <summary>
    /// Promotes this loosely-typed descriptor into a strictly typed
    /// <see cref="VesselIdentity"/>. Returns <see langword="false"/> when the id is
    /// missing or not positive, or the loadout is blank.
    /// </summary>
    public bool TryGetIdentity(out VesselIdentity identity)
    {
        // `is > 0` is false for null, so a missing id fails just like 0 or -5. A loadout of "  "
        // also fails.
        if (LaunchId is > 0 && !string.IsNullOrWhiteSpace(LaunchLoadout))
        {
            identity = new VesselIdentity(LaunchId.Value, LaunchLoadout!);
            return true;
        }

        // The default identity has LaunchId 0 and a null loadout, so its IsComplete is false.
        identity = default;
        return false;
    }
}

/// <summary>
/// Snapshot of the vessel classification state.
/// </summary>
internal readonly record struct VesselClassificationState(
    VesselClassificationKind Kind,
    VesselLaunchDescriptor Launch)
{
    /// <summary>Initial state — no vessel, launch fields blank.</summary>
    public static VesselClassificationState None { get; } = new(
        VesselClassificationKind.None,
        default);

    /// <summary>True when the classification is an active vessel.</summary>
    public bool IsInVessel => Kind == VesselClassificationKind.ActiveVessel;
}

/// <summary>
/// Outcome of a vessel state transition: previous and current state, the effect,
/// an optional identity to remember and the VR context key it belongs to.
/// </summary>
internal readonly record struct VesselTransition(
    VesselClassificationState Previous,
    VesselClassificationState Current,
    VesselTransitionEffect Effect,
    VesselIdentity? IdentityToRemember = null,
    string? VrContextKey = null)
{
    /// <summary>True when the transition carries an identity to remember.</summary>
    public bool RequiresPersistence => IdentityToRemember.HasValue;
}

/// <summary>
/// Builds the per-context VR routing key stored alongside a remembered
/// <see cref="VesselIdentity"/>.
/// </summary>
internal static class VesselContextKey
{
    /// <summary>
    /// The loadout is appended untrimmed. For example, "abc" gives "SLV_abc" and " abc" gives "SLV_
    /// abc".
    /// </summary>
    private const string VesselPrefix = "SLV_";

    /// <summary>
    /// Builds the per-context VR routing key. Returns <see langword="null"/> for
    /// blank loadouts so callers can treat "no key" uniformly.
    /// </summary>
    public static string? ForLoadout(string? loadout)
        => string.IsNullOrWhiteSpace(loadout) ? null : VesselPrefix + loadout;
}
