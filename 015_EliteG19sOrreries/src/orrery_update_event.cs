/*
 * Packages the outcome of applying an orrery update: the resulting system, where the update came
 * from, which bodies were added, updated or reparented, and the model's identity and version.
 * Results are built inside the assembly and passed to event subscribers wrapped in event args that
 * reject a null result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EliteG19s.Orreries
{
    public sealed class OrreryUpdateAppliedEventArgs : EventArgs
    {
        public OrreryUpdateAppliedEventArgs(OrreryUpdateResult updateResult)
        {
            UpdateResult = updateResult ?? throw new ArgumentNullException(nameof(updateResult));
        }

        public OrreryUpdateResult UpdateResult { get; }
    }

    public sealed class OrreryUpdateResult
    {
        /// <summary>
        /// Each body sequence is copied into a read-only snapshot, so later changes to the caller's
        /// collections do not show through.
        /// </summary>
        internal OrreryUpdateResult(
            OrrerySystem orrerySystem,
            OrreryUpdateSource updateSource,
            System.Collections.Generic.IEnumerable<EDDBInfo.Models.Spansh.Body> addedBodies,
            System.Collections.Generic.IEnumerable<EDDBInfo.Models.Spansh.Body> updatedBodies,
            System.Collections.Generic.IEnumerable<EDDBInfo.Models.Spansh.Body> reparentedBodies,
            bool topologyChanged,
            OrreryModelIdentity modelIdentity,
            long modelUpdateVersion)
        {
            OrrerySystem = orrerySystem;
            UpdateSource = updateSource;
            AddedBodies = Freeze(addedBodies);
            UpdatedBodies = Freeze(updatedBodies);
            ReparentedBodies = Freeze(reparentedBodies);
            TopologyChanged = topologyChanged;
            ModelIdentity = modelIdentity;
            ModelUpdateVersion = modelUpdateVersion;
        }

        public OrrerySystem OrrerySystem { get; }
        public OrreryUpdateSource UpdateSource { get; }
        public IReadOnlyList<EDDBInfo.Models.Spansh.Body> AddedBodies { get; }
        public IReadOnlyList<EDDBInfo.Models.Spansh.Body> UpdatedBodies { get; }
        public IReadOnlyList<EDDBInfo.Models.Spansh.Body> ReparentedBodies { get; }
        public bool TopologyChanged { get; }
        public OrreryModelIdentity ModelIdentity { get; }
        /// <summary>
        /// Returns the same value as ModelIdentity under a second name.
        /// </summary>
        public OrreryModelIdentity SourceIdentity => ModelIdentity;
        public long ModelUpdateVersion { get; }
        /// <summary>
        /// Only the three body lists count here, so a result with empty lists and topologyChanged
        /// true still reports IsNoOp as true.
        /// </summary>
        public bool HasChanges => AddedBodies.Count > 0 || UpdatedBodies.Count > 0 || ReparentedBodies.Count > 0;
        public bool IsNoOp => !HasChanges;

        private static IReadOnlyList<T> Freeze<T>(IEnumerable<T>? values)
        {
            // A null sequence becomes an empty list, so the Count checks above never see null.
            return new ReadOnlyCollection<T>(new List<T>(values ?? Array.Empty<T>()));
        }
    }
}
