/*
 * Indexes where bodies and ports were rendered in the orrery so other code can look up drawn
 * positions. Each Update clears every map and rebuilds it. Bodies are keyed by identity, the first
 * valid entry wins, and the first accepted main-star body is remembered. Ports are keyed by
 * identity plus waypoint id, with side maps for canonical-small ports and waypoint-less fallback
 * ports. Identity lookups prefer canonical over fallback, and waypoint lookups try the exact
 * waypoint key before the identity.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries;

internal readonly struct OrreryRenderedBodyPosition
{
    internal OrreryRenderedBodyPosition(
        NavigationBodyIdentity identity,
        Vector3 position,
        bool isMainStar = false,
        float visualRadius = 0f)
    {
        Identity = identity;
        Position = position;
        IsMainStar = isMainStar;
        // NaN, infinite or negative radii become 0, so a radius of -2 is stored as 0 and 3.5 is
        // kept.
        VisualRadius = float.IsFinite(visualRadius) && visualRadius >= 0f ? visualRadius : 0f;
    }

    internal NavigationBodyIdentity Identity { get; }
    internal Vector3 Position { get; }
    internal bool IsMainStar { get; }
    internal float VisualRadius { get; }
}

/// <summary>
/// As a record struct, equality compares every field, including the init-only extras declared
/// below.
/// </summary>
internal readonly record struct OrreryRenderedPortPosition(
    NavigationPortIdentity Identity,
    Vector3 Position,
    bool IsApproximate,
    string? Source)
{
    /// <summary>
    /// Chains to the positional constructor, then sets the waypoint and host details.
    /// RenderedDirection, RenderedDirectionSource and ConfiguredDisplayGap stay null unless an
    /// object initializer sets them.
    /// </summary>
    internal OrreryRenderedPortPosition(NavigationPortIdentity identity, Vector3 position, bool isApproximate, string? source,
        string? waypointId, string? waypointName, FlightPlanWaypointRole? waypointRole, bool isCanonicalSmall = false,
        Vector3? hostBodyPosition = null, float? hostRadius = null)
        : this(identity, position, isApproximate, source)
    {
        (WaypointId, WaypointName, WaypointRole, IsCanonicalSmall) = (waypointId, waypointName, waypointRole, isCanonicalSmall);
        (RenderedHostCenter, RenderedHostVisualRadius) = (hostBodyPosition, hostRadius);
    }

    internal string? WaypointId { get; init; }
    internal string? WaypointName { get; init; }
    internal FlightPlanWaypointRole? WaypointRole { get; init; }
    internal bool IsCanonicalSmall { get; init; }
    internal Vector3? RenderedHostCenter { get; init; }
    internal float? RenderedHostVisualRadius { get; init; }
    internal Vector3? RenderedDirection { get; init; }
    internal string? RenderedDirectionSource { get; init; }
    internal float? ConfiguredDisplayGap { get; init; }
}

/// <summary>
/// A null WaypointId marks a port-wide fallback entry rather than a waypoint-specific one.
/// </summary>
internal readonly record struct OrreryRenderedPortPositionKey(
    NavigationPortIdentity PortIdentity,
    string? WaypointId)
{
    internal static OrreryRenderedPortPositionKey ForFallback(NavigationPortIdentity identity) =>
        new(identity, null);

    internal static OrreryRenderedPortPositionKey ForWaypoint(
        NavigationPortIdentity identity,
        string waypointId) =>
        new(identity, waypointId);

    /// <summary>
    /// Fallback keys are never known, because they have no waypoint id; a blank waypoint id also
    /// makes the key unknown.
    /// </summary>
    internal bool IsKnown =>
        PortIdentity.IsKnown &&
        !string.IsNullOrWhiteSpace(WaypointId);
}

internal sealed class OrreryRenderedBodyPositionIndex
{
    /// <summary>
    /// Maps each accepted body to its entry; the first entry per identity wins.
    /// </summary>
    private readonly Dictionary<NavigationBodyIdentity, OrreryRenderedBodyPosition> positions = new();
    /// <summary>
    /// Holds every accepted port under its identity-plus-waypoint key.
    /// </summary>
    private readonly Dictionary<OrreryRenderedPortPositionKey, OrreryRenderedPortPosition> portPositions = new();
    /// <summary>
    /// Holds the first accepted canonical-small port per identity, whatever its waypoint id.
    /// </summary>
    private readonly Dictionary<NavigationPortIdentity, OrreryRenderedPortPosition> canonicalPortPositions = new();
    /// <summary>
    /// Holds the first accepted waypoint-less port per identity.
    /// </summary>
    private readonly Dictionary<NavigationPortIdentity, OrreryRenderedPortPosition> fallbackPortPositions = new();
    /// <summary>
    /// Records the first accepted body flagged as main star; it is null when there is none.
    /// </summary>
    private NavigationBodyIdentity? mainStarIdentity;

    internal OrreryRenderedBodyPositionIndex()
    {
    }

    internal OrreryRenderedBodyPositionIndex(IEnumerable<OrreryRenderedBodyPosition> bodies)
    {
        Update(bodies);
    }

    internal OrreryRenderedBodyPositionIndex(
        IEnumerable<OrreryRenderedBodyPosition> bodies,
        IEnumerable<OrreryRenderedPortPosition>? ports)
    {
        Update(bodies, ports);
    }

    internal void Update(IEnumerable<OrreryRenderedBodyPosition> bodies)
    {
        Update(bodies, ports: null);
    }

    internal void Update(
        IEnumerable<OrreryRenderedBodyPosition> bodies,
        IEnumerable<OrreryRenderedPortPosition>? ports)
    {
        if (bodies is null)
            throw new ArgumentNullException(nameof(bodies));

        // Clearing first makes each Update a full replacement. Nothing from an earlier call
        // survives, even when ports is null.
        positions.Clear();
        portPositions.Clear();
        canonicalPortPositions.Clear();
        fallbackPortPositions.Clear();
        mainStarIdentity = null;
        foreach (OrreryRenderedBodyPosition body in bodies)
        {
            // Skips bodies with an unknown identity, a non-finite position or an already-added
            // identity. A duplicate flagged as main star therefore cannot claim the main-star
            // slot.
            if (!body.Identity.IsKnown ||
                !EliteG19s.Utilities.FiniteValueHelper.IsFinite(body.Position) ||
                !positions.TryAdd(body.Identity, body))
            {
                continue;
            }

            if (body.IsMainStar && mainStarIdentity is null)
                mainStarIdentity = body.Identity;
        }

        // With no ports, the port maps stay empty after the clear above.
        if (ports is null)
            return;

        foreach (OrreryRenderedPortPosition port in ports)
        {
            if (!port.Identity.IsKnown ||
                !EliteG19s.Utilities.FiniteValueHelper.IsFinite(port.Position))
            {
                continue;
            }

            // A port without a waypoint id goes under the fallback key; otherwise it goes under
            // its waypoint key.
            OrreryRenderedPortPositionKey key = port.WaypointId is null
                ? OrreryRenderedPortPositionKey.ForFallback(port.Identity)
                : OrreryRenderedPortPositionKey.ForWaypoint(port.Identity, port.WaypointId);
            // A duplicate key is dropped here, before the side maps, so it cannot reach the
            // canonical or fallback map either.
            if (!portPositions.TryAdd(key, port))
            {
                continue;
            }

            // Keyed by identity alone: canonical ports with the same identity but waypoint ids a
            // and b both stay in portPositions, but only a lands here. A canonical port with no
            // waypoint id also enters the fallback map.
            if (port.IsCanonicalSmall)
                canonicalPortPositions.TryAdd(port.Identity, port);

            if (port.WaypointId is null)
                fallbackPortPositions.TryAdd(port.Identity, port);
        }
    }

    /// <summary>
    /// Update already filtered out non-finite positions, so reads only check that the identity is
    /// known and present.
    /// </summary>
    internal bool TryGetPosition(NavigationBodyIdentity identity, out Vector3 position)
    {
        position = default;
        if (!identity.IsKnown ||
            !positions.TryGetValue(identity, out OrreryRenderedBodyPosition body))
        {
            return false;
        }

        position = body.Position;
        return true;
    }

    /// <summary>
    /// On failure both outputs are reset, so the radius reads 0.
    /// </summary>
    internal bool TryGetPosition(
        NavigationBodyIdentity identity,
        out Vector3 position,
        out float visualRadius)
    {
        position = default;
        visualRadius = 0f;
        if (!identity.IsKnown ||
            !positions.TryGetValue(identity, out OrreryRenderedBodyPosition body))
        {
            return false;
        }

        position = body.Position;
        visualRadius = body.VisualRadius;
        return true;
    }

    /// <summary>
    /// Drops the source and delegates to the overload below, which in turn uses the
    /// struct-returning identity lookup.
    /// </summary>
    internal bool TryGetPortPosition(
        NavigationPortIdentity identity,
        out Vector3 position,
        out bool isApproximate)
    {
        return TryGetPortPosition(identity, out position, out isApproximate, out _);
    }

    internal bool TryGetPortPosition(
        NavigationPortIdentity identity,
        out Vector3 position,
        out bool isApproximate,
        out string? source)
    {
        position = default;
        isApproximate = false;
        source = null;
        if (!TryGetPortPosition(identity, out OrreryRenderedPortPosition port))
            return false;

        position = port.Position;
        isApproximate = port.IsApproximate;
        source = port.Source;
        return true;
    }

    internal bool TryGetPortPosition(
        NavigationPortIdentity identity,
        out OrreryRenderedPortPosition port)
    {
        port = default;
        if (!identity.IsKnown)
            return false;

        // Canonical entries win over fallback entries. A port stored only under a waypoint key,
        // and not canonical, is not found here; only the waypoint overload reaches it.
        return canonicalPortPositions.TryGetValue(identity, out port) ||
               fallbackPortPositions.TryGetValue(identity, out port);
    }

    internal bool TryGetPortPosition(
        FlightPlanWaypoint? waypoint,
        out OrreryRenderedPortPosition port)
    {
        port = default;
        // Needs a non-null waypoint whose port identity is known; the pattern binds that identity.
        if (waypoint?.PortIdentity is not { IsKnown: true } identity)
            return false;

        // Tries the exact identity-plus-waypoint entry first. If the waypoint id is null or
        // unmatched, the lookup falls back to canonical, then fallback.
        if (waypoint.Id is { } waypointId &&
            portPositions.TryGetValue(
                OrreryRenderedPortPositionKey.ForWaypoint(identity, waypointId),
                out port))
        {
            return true;
        }

        return TryGetPortPosition(identity, out port);
    }

    internal bool TryGetMainStarPosition(out Vector3 position)
    {
        position = default;
        // The main-star identity is resolved again against the body map instead of caching its
        // position.
        if (mainStarIdentity is null ||
            !positions.TryGetValue(mainStarIdentity.Value, out OrreryRenderedBodyPosition body))
        {
            return false;
        }

        position = body.Position;
        return true;
    }

    internal bool TryGetMainStarIdentity(out NavigationBodyIdentity identity)
    {
        // With no main star recorded, this returns Empty and reports success by that identity's
        // IsKnown.
        identity = mainStarIdentity ?? NavigationBodyIdentity.Empty;
        return identity.IsKnown;
    }
}
