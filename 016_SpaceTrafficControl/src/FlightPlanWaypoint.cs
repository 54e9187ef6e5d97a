/*
 * Holds one immutable flight-plan waypoint: its ID and name, roles, an optional position with
 * data-quality flags, port and body references, and optional route placement. The constructor
 * checks the ID, the name, the route fraction and the slot ordinal, trims the text, and fills a
 * missing geometry source with "unknown". Several properties are second names that return the same
 * stored values.
 */
using System;
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl
{
    public sealed class FlightPlanWaypoint
    {
        public FlightPlanWaypoint(string id, string name, FlightPlanWaypointRole role,
            NavigationPosition? position, NavigationDataQuality quality,
            NavigationPortIdentity? portIdentity = null,
            NavigationBodyIdentity? anchorBodyIdentity = null,
            NavigationBodyIdentity? fromBodyIdentity = null,
            NavigationBodyIdentity? toBodyIdentity = null,
            NavigationWaypointRole? navigationRole = null,
            PortRoutePointRole?     portRole = null,
            WaypointNamingProfile   namingProfile = WaypointNamingProfile.Legacy,
            double?                 routeFraction = null,
            string                  geometrySource = null,
            int?                    bigSlotOrdinal = null)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("A flight-plan waypoint ID is required.", nameof(id));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A flight-plan waypoint name is required.", nameof(name));
            // IsFinite is needed because NaN compares false against both bounds and would
            // otherwise pass. Valid fractions run from 0 to 1 inclusive.
            if (routeFraction.HasValue && (!double.IsFinite(routeFraction.Value) ||
                routeFraction.Value < 0 || routeFraction.Value > 1))
                throw new ArgumentOutOfRangeException(nameof(routeFraction));
            // Ordinals start at 1; zero and negatives are rejected, and null means no slot.
            if (bigSlotOrdinal.HasValue && bigSlotOrdinal.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(bigSlotOrdinal));
            Id = id.Trim();
            Name = name.Trim();
            Role = role;
            Position = position;
            Quality = quality;
            PortIdentity = portIdentity;
            AnchorBodyIdentity = anchorBodyIdentity;
            FromBodyIdentity = fromBodyIdentity;
            ToBodyIdentity = toBodyIdentity;
            NavigationRole = navigationRole;
            PortRole = portRole;
            NamingProfile = namingProfile;
            RouteFraction = routeFraction;
            // Blank or missing sources become "unknown", and others are trimmed.
            GeometrySource = string.IsNullOrWhiteSpace(geometrySource) ? "unknown" : geometrySource.Trim();
            BigSlotOrdinal = bigSlotOrdinal;
        }

        public string Id { get; }
        public string Name { get; }
        public FlightPlanWaypointRole Role { get; }
        /// <summary>
        /// SemanticRole, CanonicalPosition, Port, AnchorBody, FromBody and ToBody each return the
        /// matching stored property unchanged.
        /// </summary>
        public FlightPlanWaypointRole SemanticRole => Role;
        public NavigationPosition? Position { get; }
        public NavigationPosition? CanonicalPosition => Position;
        public NavigationDataQuality Quality { get; }
        /// <summary>True when the point is useful for planning but not authoritative.</summary>
        public bool IsApproximate => Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
        /// <summary>True only when a real, non-approximate position is attached.</summary>
        public bool HasAuthoritativePosition =>
            Position.HasValue &&
            !Quality.HasFlag(NavigationDataQuality.MissingPosition) &&
            !Quality.HasFlag(NavigationDataQuality.ApproximateGeometry);
        public NavigationPortIdentity? PortIdentity { get; }
        public NavigationPortIdentity? Port => PortIdentity;
        public NavigationBodyIdentity? AnchorBodyIdentity { get; }
        public NavigationBodyIdentity? AnchorBody => AnchorBodyIdentity;
        public NavigationBodyIdentity? FromBodyIdentity { get; }
        public NavigationBodyIdentity? FromBody => FromBodyIdentity;
        public NavigationBodyIdentity? ToBodyIdentity { get; }
        public NavigationBodyIdentity? ToBody => ToBodyIdentity;
        public NavigationWaypointRole? NavigationRole { get; }
        public PortRoutePointRole? PortRole { get; }
        public WaypointNamingProfile NamingProfile { get; }
        public int? BigSlotOrdinal { get; }
        public double? RouteFraction { get; }
        /// <summary>
        /// Scales the fraction to a percentage, so 0.25 gives 25; null when no fraction was given.
        /// </summary>
        public double? RoutePercent => RouteFraction.HasValue ? RouteFraction.Value * 100 : null;
        public string GeometrySource { get; }
    }
}
