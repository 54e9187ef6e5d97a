/*
 * Records the outcome of placing one flight in the orrery. It holds whether and by which branch it
 * resolved, a failure reason, logical and rendered positions, host body geometry, and flags
 * showing which lookups were attempted, which succeeded and which fallbacks were used. Unresolved
 * builds a failed record, and MergeLookupProvenance folds another record's lookup details into
 * this one without touching its outcome or positions.
 */
using SharpDX;
using SpaceTrafficControl.Navigation;

namespace EliteG19s.Orreries
{
    internal sealed class OrreryFlightProjectionResolution
    {
        internal bool IsResolved { get; set; }

        internal OrreryFlightProjectionBranch Branch { get; set; }

        internal string FailureReason { get; set; }

        internal bool IsApproximate { get; set; }

        /// <summary>
        /// Paired with HasFiniteLogicalWaypoint: the finiteness flag only matters for
        /// HasFiniteCoordinates when this one is set.
        /// </summary>
        internal bool LogicalWaypointWasProvided { get; set; }

        internal bool HasFiniteLogicalWaypoint { get; set; }

        internal OrreryPosition? LogicalStart { get; set; }

        internal OrreryPosition? LogicalEnd { get; set; }

        internal SpaceTrafficControl.FlightPlanWaypointRole? BodyLineFromWaypointRole { get; set; }

        internal OrreryPosition? LogicalWaypoint { get; set; }

        internal NavigationBodyIdentity? HostBodyIdentity { get; set; }

        internal Vector3? RenderedHostCenter { get; set; }

        internal float? RenderedHostVisualRadius { get; set; }

        internal Vector3? RenderedDirection { get; set; }

        internal string DirectionSource { get; set; }

        internal float? ConfiguredDisplayGap { get; set; }

        internal float? HostRelativeRenderedDistance { get; set; }

        internal Vector3? RenderedStart { get; set; }

        internal Vector3? RenderedEnd { get; set; }

        internal Vector3? Position { get; set; }

        internal Vector3? DisplayPosition { get; set; }

        /// <summary>
        /// Each check applies only when its value was supplied. A record with no logical waypoint,
        /// no Position and no RenderedHostCenter counts as finite. A record with a Position but
        /// HasFiniteRenderedPosition false does not.
        /// </summary>
        internal bool HasFiniteCoordinates
        {
            get
            {
                return
                    (!LogicalWaypointWasProvided || HasFiniteLogicalWaypoint) &&
                    (!Position.HasValue || HasFiniteRenderedPosition) &&
                    (!RenderedHostCenter.HasValue || HasFiniteRenderedHostGeometry);
            }
        }

        /// <summary>
        /// Set independently of Position, so it holds only what the producer of this record
        /// reports.
        /// </summary>
        internal bool HasFiniteRenderedPosition { get; set; }

        internal bool HasFiniteRenderedHostGeometry { get; set; }

        internal bool PortLookupAttempted { get; set; }

        internal bool PortLookupSucceeded { get; set; }

        internal bool HostLookupAttempted { get; set; }

        internal bool HostLookupSucceeded { get; set; }

        internal bool MainStarLookupAttempted { get; set; }

        internal bool MainStarLookupSucceeded { get; set; }

        internal bool UsedMainStarFallback { get; set; }

        internal bool UsedFallbackCenter { get; set; }

        internal string StationPositionSource { get; set; }

        internal string PositionSource { get; set; }

        /// <summary>
        /// A null reason becomes "unresolved"; IsResolved keeps its default of false.
        /// </summary>
        internal static OrreryFlightProjectionResolution Unresolved(string reason)
        {
            return new OrreryFlightProjectionResolution
            {
                Branch = OrreryFlightProjectionBranch.Unresolved,
                FailureReason = reason ?? "unresolved"
            };
        }

        /// <summary>
        /// Booleans are OR-ed, so a flag set on either record stays set. Nullable and string fields
        /// keep this record's value and take the other's only where this one is null. Branch,
        /// IsResolved, FailureReason, IsApproximate, the logical start and end, the rendered start
        /// and end, Position and DisplayPosition are left unchanged.
        /// </summary>
        internal void MergeLookupProvenance(OrreryFlightProjectionResolution other)
        {
            if (other == null)
            {
                return;
            }

            PortLookupAttempted |= other.PortLookupAttempted;
            PortLookupSucceeded |= other.PortLookupSucceeded;
            HostLookupAttempted |= other.HostLookupAttempted;
            HostLookupSucceeded |= other.HostLookupSucceeded;
            MainStarLookupAttempted |= other.MainStarLookupAttempted;
            MainStarLookupSucceeded |= other.MainStarLookupSucceeded;
            UsedMainStarFallback |= other.UsedMainStarFallback;
            UsedFallbackCenter |= other.UsedFallbackCenter;
            StationPositionSource = StationPositionSource ?? other.StationPositionSource;
            PositionSource = PositionSource ?? other.PositionSource;
            HostBodyIdentity = HostBodyIdentity ?? other.HostBodyIdentity;
            RenderedHostCenter = RenderedHostCenter ?? other.RenderedHostCenter;
            RenderedHostVisualRadius = RenderedHostVisualRadius ?? other.RenderedHostVisualRadius;
            RenderedDirection = RenderedDirection ?? other.RenderedDirection;
            DirectionSource = DirectionSource ?? other.DirectionSource;
            ConfiguredDisplayGap = ConfiguredDisplayGap ?? other.ConfiguredDisplayGap;
            HostRelativeRenderedDistance = HostRelativeRenderedDistance ?? other.HostRelativeRenderedDistance;
            LogicalWaypointWasProvided |= other.LogicalWaypointWasProvided;
            HasFiniteLogicalWaypoint |= other.HasFiniteLogicalWaypoint;
            HasFiniteRenderedPosition |= other.HasFiniteRenderedPosition;
            HasFiniteRenderedHostGeometry |= other.HasFiniteRenderedHostGeometry;
        }
    }
}
