using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;

namespace EliteG19s
{
    /// <summary>
    /// Event data when a body is added or updated in a GPU orrery.
    /// </summary>
    public sealed class OrreryBodyAddedEventArgs : EventArgs
    {
        public OrreryBodyAddedEventArgs(
            OrrerySystem orrerySystem,
            Body sourceBody,
            OrreryModelIdentity modelIdentity,
            long modelUpdateVersion,
            DateTime timestamp,
            OrreryUpdateSource updateSource)
        {
            OrrerySystem = orrerySystem ?? throw new ArgumentNullException(nameof(orrerySystem));
            SourceBody = sourceBody ?? throw new ArgumentNullException(nameof(sourceBody));
            // Identity and version are stored unchecked; consumers can compare them to drop events
            // that arrive late for a model.
            ModelIdentity = modelIdentity;
            ModelUpdateVersion = modelUpdateVersion;
            Timestamp = timestamp;
            UpdateSource = updateSource;
        }

        /// <summary>
        /// The orrery system this body belongs to.
        /// </summary>
        public OrrerySystem OrrerySystem { get; }

        /// <summary>
        /// The source body from the server.
        /// </summary>
        public Body SourceBody { get; }

        /// <summary>
        /// Convenience alias for <see cref="SourceBody"/>.
        /// </summary>
        public Body Body => SourceBody;

        /// <summary>
        /// The authoritative scene identity for the orrery that emitted this event.
        /// </summary>
        public OrreryModelIdentity ModelIdentity { get; }

        /// <summary>
        /// Monotonically increasing version for this model instance.
        /// </summary>
        public long ModelUpdateVersion { get; }

        /// <summary>
        /// UTC timestamp captured when the model update was produced.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Describes whether the update came from initial load, a server refresh, or a local event.
        /// </summary>
        public OrreryUpdateSource UpdateSource { get; }
    }

    /// <summary>
    /// Event data when any body changes in a GPU orrery.
    /// </summary>
    public sealed class OrrerySystemChangedEventArgs : EventArgs
    {
        public OrrerySystemChangedEventArgs(
            OrrerySystem orrerySystem,
            IEnumerable<Body> addedBodies,
            IEnumerable<Body> updatedBodies,
            IEnumerable<Body> reparentedBodies,
            bool topologyChanged,
            OrreryModelIdentity modelIdentity,
            long modelUpdateVersion,
            DateTime timestamp,
            OrreryUpdateSource updateSource)
        {
            OrrerySystem = orrerySystem ?? throw new ArgumentNullException(nameof(orrerySystem));
            // Each list is copied at construction time, so handlers see a fixed snapshot even if
            // the orrery keeps changing.
            AddedBodies = Freeze(addedBodies);
            UpdatedBodies = Freeze(updatedBodies);
            ReparentedBodies = Freeze(reparentedBodies);
            TopologyChanged = topologyChanged;
            ModelIdentity = modelIdentity;
            ModelUpdateVersion = modelUpdateVersion;
            Timestamp = timestamp;
            UpdateSource = updateSource;
        }

        /// <summary>
        /// The orrery system that changed.
        /// </summary>
        public OrrerySystem OrrerySystem { get; }

        public IReadOnlyList<Body> AddedBodies { get; }

        public IReadOnlyList<Body> UpdatedBodies { get; }

        public IReadOnlyList<Body> ReparentedBodies { get; }

        public bool TopologyChanged { get; }

        public OrreryModelIdentity ModelIdentity { get; }

        public long ModelUpdateVersion { get; }

        public DateTime Timestamp { get; }

        public OrreryUpdateSource UpdateSource { get; }

        /// <summary>
        /// A private copy is taken so later changes to the caller's collection cannot show through.
        /// A null argument becomes an empty list, so these properties are never null.
        /// </summary>
        private static IReadOnlyList<Body> Freeze(IEnumerable<Body>? bodies) => new ReadOnlyCollection<Body>(new List<Body>(bodies ?? Array.Empty<Body>()));
    }
}
