/*
 * Records which request holds the broker's slot, with an ID and grant time fixed at construction;
 * only IsReleased changes, set when the lease ends.
 */
using System;

namespace SpaceTrafficControl
{
    internal sealed class FlightMikeLease
    {
        internal FlightMikeLease(string leaseId, FlightMikeRequest request, long grantedAtTicks)
        {
            LeaseId = leaseId ?? throw new ArgumentNullException(nameof(leaseId));
            Request = request ?? throw new ArgumentNullException(nameof(request));
            GrantedAtTicks = grantedAtTicks;
        }

        public string LeaseId { get; }
        public FlightMikeRequest Request { get; }
        public long GrantedAtTicks { get; }
        public bool IsReleased { get; internal set; }
    }
}
