/*
 * Holds an unchanging picture of one navigation system at one epoch: its bodies, ports, source
 * fingerprint, model revision and data quality. The constructor copies both input sequences into
 * read-only lists through SnapshotCollections.Copy and indexes the ports by identity for FindPort,
 * while FindBody scans the body list each time. Empty builds a placeholder with no bodies or ports
 * and quality flags marking missing data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl.Navigation
{
    public sealed class NavigationSnapshot
    {
        /// <summary>
        /// Holds the first port seen for each identity, so a later duplicate stays in Ports but is
        /// never returned by FindPort.
        /// </summary>
        private readonly Dictionary<NavigationPortIdentity, NavigationPortSnapshot> portsByIdentity;

        public NavigationSnapshot(
            NavigationSystemSnapshot system,
            NavigationEpochMetadata epoch,
            NavigationSourceFingerprint sourceFingerprint,
            long modelRevision,
            IEnumerable<NavigationBodySnapshot> bodies,
            IEnumerable<NavigationPortSnapshot> ports,
            NavigationDataQuality quality)
        {
            // System is the only argument checked for null, since SystemIdentity and
            // IsDataAvailable read through it.
            this.System = system ?? throw new ArgumentNullException(nameof(system));
            Epoch = epoch;
            SourceFingerprint = sourceFingerprint;
            ModelRevision = modelRevision;
            Bodies = SnapshotCollections.Copy(bodies);
            Ports = SnapshotCollections.Copy(ports);
            portsByIdentity = new Dictionary<NavigationPortIdentity, NavigationPortSnapshot>();
            foreach (var port in Ports)
            {
                // Null entries and repeated identities are skipped rather than throwing: ports A,
                // B, A give two keys while Ports keeps three items.
                if (port != null && !portsByIdentity.ContainsKey(port.Identity))
                    portsByIdentity.Add(port.Identity, port);
            }
            Quality = quality;
        }

        public NavigationSystemSnapshot System { get; }
        public NavigationSystemIdentity SystemIdentity => System.Identity;
        public NavigationEpochMetadata Epoch { get; }
        public DateTime CanonicalEpochUtc => Epoch.Utc;
        public NavigationSourceFingerprint SourceFingerprint { get; }
        public long ModelRevision { get; }
        public IReadOnlyList<NavigationBodySnapshot> Bodies { get; }
        public IReadOnlyList<NavigationPortSnapshot> Ports { get; }
        public NavigationDataQuality Quality { get; }
        /// <summary>
        /// Needs both a known system identity and at least one body; ports play no part.
        /// </summary>
        public bool IsDataAvailable => System.Identity.IsKnown && Bodies.Count > 0;
        internal NavigationPortSnapshot FindPort(NavigationPortIdentity identity)
        {
            return portsByIdentity.TryGetValue(identity, out var port) ? port : null;
        }

        public NavigationBodySnapshot FindBody(NavigationBodyIdentity identity)
        {
            // Returns the first matching body, or null when none matches.
            return Bodies.FirstOrDefault(body => body.Identity == identity);
        }

        public static NavigationSnapshot Empty(
            NavigationEpochMetadata? epoch = null,
            NavigationSourceFingerprint? sourceFingerprint = null)
        {
            return new NavigationSnapshot(
                NavigationSystemSnapshot.Empty,
                epoch ?? new NavigationEpochMetadata(NavigationEpochMetadata.FallbackUtc, true, "fixed-fallback"),
                sourceFingerprint ?? NavigationSourceFingerprint.Empty,
                0,
                Array.Empty<NavigationBodySnapshot>(),
                Array.Empty<NavigationPortSnapshot>(),
                NavigationDataQuality.MissingPosition | NavigationDataQuality.MissingSystemCoordinates);
        }
    }

    internal static class SnapshotCollections
    {
        public static IReadOnlyList<T> Copy<T>(IEnumerable<T> values)
        {
            // A null sequence yields an empty list, and ToArray takes a copy, so later changes to
            // the source do not reach the snapshot.
            return new System.Collections.ObjectModel.ReadOnlyCollection<T>((values ?? Enumerable.Empty<T>()).ToArray());
        }
    }
}
