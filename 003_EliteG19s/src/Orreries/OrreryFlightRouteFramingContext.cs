/*
 * Pairs a six-part key for a flight route with a fixed, read-only copy of its 3D point
 * constraints.
 */
using System.Collections.ObjectModel;
using SharpDX;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries;

/// <summary>
/// As a record struct, two keys are equal only when all six members are equal.
/// </summary>
internal readonly record struct OrreryFlightRouteFramingKey(
    NavigationSystemIdentity SystemIdentity,
    string FlightIdentity,
    string FlightInstanceId,
    string PlanId,
    string PreviousAnchorKey,
    string NextAnchorKey);

internal sealed class OrreryFlightRouteFramingContext
{
    internal OrreryFlightRouteFramingContext(
        OrreryFlightRouteFramingKey key,
        IEnumerable<Vector3> pointConstraints)
    {
        Key = key;
        // A null sequence becomes an empty list, and ToArray copies the points so later changes to
        // the source do not reach this context.
        PointConstraints = new ReadOnlyCollection<Vector3>(
            (pointConstraints ?? System.Linq.Enumerable.Empty<Vector3>()).ToArray());
    }

    internal OrreryFlightRouteFramingKey Key { get; }
    internal IReadOnlyList<Vector3> PointConstraints { get; }
}
