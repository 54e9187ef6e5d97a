/*
 * Captures an immutable, value-comparable record of what the status screen's orrery should show:
 * which system it is, which revision and fingerprint of its body data, and whether to frame the
 * whole system or the area around the closest body. The Capture overloads read a cached
 * OrrerySystem plus ship state and resolve the closest body against that model. They then either
 * return the previous snapshot when every input matches or build a new one. The constructor
 * normalizes text, clamps ids and derives string identities for the system, closest body and
 * framing, so Equals and GetHashCode can compare snapshots field by field. HasSameModelIdentity
 * gives a narrower test that covers only the system and its body data.
 */
namespace EliteG19s.Screens.Status
{
    using EliteG19s.Orreries;
    using EDDBInfo.Models.Spansh;
    using System;
    using System.Globalization;

    internal sealed class LargeStatusOrrerySnapshot : IEquatable<LargeStatusOrrerySnapshot>
    {
        /// <summary>
        /// Framing identity the constructor derives for FullSystem framing;
        /// ApplyReplayFramingPolicy uses it to recognize snapshots that already show the whole
        /// system.
        /// </summary>
        private const string CompleteSystemFramingIdentity = "complete-system";

        /// <summary>
        /// Stores the inputs after normalizing them: blank strings become null and others are
        /// trimmed, a system id64 of zero or below becomes 0, a closest-body id64 of zero or below
        /// becomes null, and missing identities are derived. For example, systemId64 0 with
        /// systemName " Sol " gives SystemName "Sol" and SystemIdentity "name:Sol", and a null
        /// fingerprint with revision 7 gives "revision:7". An explicit neighborhoodIdentity wins
        /// over the derived one.
        /// </summary>
        internal LargeStatusOrrerySnapshot(
            bool isAvailable,
            long systemId64,
            string systemName,
            long bodyDataRevision,
            bool isInSuperCruise,
            long? closestBodyId64 = null,
            int? closestBodyId = null,
            string closestBodyName = null,
            OrreryFramingMode framingMode = OrreryFramingMode.FullSystem,
            string neighborhoodIdentity = null,
            string bodyDataFingerprint = null,
            bool isDocked = false,
            long modelUpdateVersion = 0)
        {
            IsAvailable = isAvailable;
            SystemId64 = systemId64 > 0L ? systemId64 : 0L;
            SystemName = Normalize(systemName);
            SystemIdentity = CreateSystemIdentity(SystemId64, SystemName);
            BodyDataRevision = bodyDataRevision;
            BodyDataFingerprint = Normalize(bodyDataFingerprint) ?? CreateRevisionFingerprint(bodyDataRevision);
            ModelUpdateVersion = modelUpdateVersion;
            IsInSuperCruise = isInSuperCruise;
            ClosestBodyId64 = closestBodyId64.HasValue && closestBodyId64.Value > 0L ? closestBodyId64 : null;
            ClosestBodyId = closestBodyId;
            ClosestBodyName = Normalize(closestBodyName);
            // The identity is derived from the normalized properties set above, so ClosestBodyId64
            // and ClosestBodyName must be assigned before this line.
            ClosestBodyIdentity = CreateBodyIdentity(ClosestBodyId64, ClosestBodyId, ClosestBodyName);
            IsDocked = isDocked;
            FramingMode = framingMode;
            NeighborhoodIdentity = Normalize(neighborhoodIdentity)
                ?? CreateNeighborhoodIdentity(framingMode, ClosestBodyIdentity);
        }

        /// <summary>
        /// Shared unavailable snapshot that every Capture path returns when it has no usable input.
        /// Its system and closest-body identities are null, its fingerprint is "revision:0" and its
        /// framing identity is "complete-system".
        /// </summary>
        internal static LargeStatusOrrerySnapshot Empty { get; } = new LargeStatusOrrerySnapshot(
            isAvailable: false,
            systemId64: 0L,
            systemName: null,
            bodyDataRevision: 0,
            isInSuperCruise: false,
            bodyDataFingerprint: null,
            isDocked: false);

        public bool IsAvailable { get; }
        /// <summary>
        /// IsDataAvailable and HasUsableData, like Id64, IdentityKey and FramingIdentity below, are
        /// read-only aliases of another property and add no state.
        /// </summary>
        public bool IsDataAvailable => IsAvailable;
        public bool HasUsableData => IsAvailable;
        public long SystemId64 { get; }
        public long Id64 => SystemId64;
        public string SystemName { get; }
        public string SystemIdentity { get; }
        public string IdentityKey => SystemIdentity;
        public long BodyDataRevision { get; }
        public string BodyDataFingerprint { get; }
        public long ModelUpdateVersion { get; }
        public bool IsInSuperCruise { get; }
        public bool IsDocked { get; }
        public long? ClosestBodyId64 { get; }
        public int? ClosestBodyId { get; }
        public string ClosestBodyName { get; }
        public string ClosestBodyIdentity { get; }
        public bool HasClosestBody => ClosestBodyIdentity is not null;
        public OrreryFramingMode FramingMode { get; }
        public string NeighborhoodIdentity { get; }
        public string FramingIdentity => NeighborhoodIdentity;

        /// <summary>
        /// Tells whether two snapshots describe the same body-data model, ignoring ship state,
        /// closest body, framing and ModelUpdateVersion. Both snapshots must be available and have
        /// a non-blank system identity, so two Empty snapshots never match here even though Equals
        /// calls them equal.
        /// </summary>
        internal bool HasSameModelIdentity(LargeStatusOrrerySnapshot other)
        {
            return other is not null
                && IsAvailable && other.IsAvailable
                && !string.IsNullOrWhiteSpace(SystemIdentity)
                && !string.IsNullOrWhiteSpace(other.SystemIdentity)
                && string.Equals(SystemIdentity, other.SystemIdentity, StringComparison.Ordinal)
                && BodyDataRevision == other.BodyDataRevision
                && string.Equals(BodyDataFingerprint, other.BodyDataFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// When not live, replaces any framing with FullSystem so that replayed state shows the
        /// whole system. Live snapshots, unavailable ones and ones already FullSystem with the
        /// "complete-system" identity come back as the same instance. Otherwise a copy is built
        /// that keeps the closest-body data and passes a null neighborhood identity, so the
        /// constructor derives "complete-system".
        /// </summary>
        internal LargeStatusOrrerySnapshot ApplyReplayFramingPolicy(bool isLive)
        {
            if (isLive || !IsAvailable || (FramingMode == OrreryFramingMode.FullSystem
                && string.Equals(FramingIdentity, CompleteSystemFramingIdentity, StringComparison.Ordinal)))
            {
                return this;
            }

            return new LargeStatusOrrerySnapshot(
                IsAvailable,
                SystemId64,
                SystemName,
                BodyDataRevision,
                IsInSuperCruise,
                ClosestBodyId64,
                ClosestBodyId,
                ClosestBodyName,
                OrreryFramingMode.FullSystem,
                null,
                BodyDataFingerprint,
                IsDocked,
                ModelUpdateVersion);
        }

        /// <summary>
        /// Returns Empty when there is no current system; otherwise currentSystem plays no further
        /// part and the result comes from the cached orrery model alone.
        /// </summary>
        internal static LargeStatusOrrerySnapshot Capture(StarSystem currentSystem,
            OrrerySystem cachedOrrerySystem,
            bool isInSuperCruise,
            Body closestBody = null,
            bool isDocked = false,
            LargeStatusOrrerySnapshot previous = null)
        {
            if (currentSystem is null)
            {
                return Empty;
            }

            return Capture(cachedOrrerySystem, isInSuperCruise, closestBody, isDocked, previous);
        }

        /// <summary>
        /// Builds a snapshot from the cached model. It frames the neighborhood of the closest body
        /// only when FindRawBody resolves that body in the model, and frames the whole system
        /// otherwise.
        /// </summary>
        internal static LargeStatusOrrerySnapshot Capture(OrrerySystem cachedOrrerySystem,
            bool isInSuperCruise,
            Body closestBody = null,
            bool isDocked = false,
            LargeStatusOrrerySnapshot previous = null)
        {
            if (cachedOrrerySystem is null || !cachedOrrerySystem.IsDataAvailable)
            {
                return Empty;
            }

            var resolvedClosestBody = cachedOrrerySystem.FindRawBody(closestBody);
            var framingMode = resolvedClosestBody is null
                ? OrreryFramingMode.FullSystem
                : OrreryFramingMode.Neighborhood;
            // The lifted comparison is false when no body was resolved, so both a missing body and
            // an id64 of zero or below leave closestBodyId64 null, matching the constructor's
            // rule.
            long? closestBodyId64 = resolvedClosestBody?.Id64 > 0 ? resolvedClosestBody.Id64 : null;
            int? closestBodyId = resolvedClosestBody?.BodyId;
            var closestBodyName = Normalize(resolvedClosestBody?.Name);
            var closestBodyIdentity = CreateBodyIdentity(closestBodyId64, closestBodyId, closestBodyName);
            var modelIdentity = cachedOrrerySystem.ModelIdentity;
            var systemIdentity = modelIdentity.SystemIdentity;
            var bodyDataRevision = modelIdentity.Revision;
            var bodyDataFingerprint = modelIdentity.Fingerprint.ToString();
            long modelUpdateVersion = cachedOrrerySystem.ModelUpdateVersion;
            // Returning previous when every input matches keeps the same instance, so both a
            // reference comparison and Equals show that nothing changed.
            if (MatchesPrevious(
                previous,
                systemIdentity,
                bodyDataRevision,
                bodyDataFingerprint,
                modelUpdateVersion,
                isInSuperCruise,
                framingMode,
                closestBodyId64,
                closestBodyId,
                closestBodyName,
                isDocked))
            {
                return previous;
            }

            return new LargeStatusOrrerySnapshot(
                isAvailable: true,
                systemId64: systemIdentity.Id64,
                systemName: systemIdentity.Name,
                bodyDataRevision,
                isInSuperCruise,
                closestBodyId64,
                closestBodyId,
                closestBodyName,
                framingMode,
                CreateNeighborhoodIdentity(framingMode, closestBodyIdentity),
                bodyDataFingerprint,
                isDocked,
                modelUpdateVersion);
        }

        /// <summary>
        /// Reads super cruise, docked state and the closest body from the status provider; a null
        /// provider yields Empty before the orrery model is examined.
        /// </summary>
        internal static LargeStatusOrrerySnapshot Capture(IStatusProvider status,
            OrrerySystem cachedOrrerySystem,
            LargeStatusOrrerySnapshot previous = null)
        {
            return status is null
                ? Empty
                : Capture(cachedOrrerySystem, status.IsInSuperCruise, status.ClosestBody, status.IsDocked, previous);
        }

        /// <summary>
        /// Compares the raw inputs of a capture with a previous snapshot: system id and name,
        /// body-data revision and fingerprint, model update version, ship state, framing and
        /// closest-body fields. A null or unavailable previous never matches, so Empty is always
        /// replaced once data is available.
        /// </summary>
        private static bool MatchesPrevious(LargeStatusOrrerySnapshot previous,
            OrrerySystemIdentity systemIdentity,
            long bodyDataRevision,
            string bodyDataFingerprint,
            long modelUpdateVersion,
            bool isInSuperCruise,
            OrreryFramingMode framingMode,
            long? closestBodyId64,
            int? closestBodyId,
            string closestBodyName,
            bool isDocked)
        {
            return previous is not null
                && previous.IsAvailable
                && previous.SystemId64 == systemIdentity.Id64
                && string.Equals(previous.SystemName, systemIdentity.Name, StringComparison.Ordinal)
                && previous.BodyDataRevision == bodyDataRevision
                && string.Equals(previous.BodyDataFingerprint, bodyDataFingerprint, StringComparison.Ordinal)
                && previous.ModelUpdateVersion == modelUpdateVersion
                && previous.IsInSuperCruise == isInSuperCruise
                && previous.FramingMode == framingMode
                && previous.ClosestBodyId64 == closestBodyId64
                && previous.ClosestBodyId == closestBodyId
                && string.Equals(previous.ClosestBodyName, closestBodyName, StringComparison.Ordinal)
                && previous.IsDocked == isDocked;
        }

        /// <summary>
        /// Compares every stored property, including the derived identities, using ordinal string
        /// comparison; the aliases are skipped because they repeat these values.
        /// </summary>
        public bool Equals(LargeStatusOrrerySnapshot other)
        {
            return other is not null
                && IsAvailable == other.IsAvailable
                && SystemId64 == other.SystemId64
                && string.Equals(SystemName, other.SystemName, StringComparison.Ordinal)
                && string.Equals(SystemIdentity, other.SystemIdentity, StringComparison.Ordinal)
                && BodyDataRevision == other.BodyDataRevision
                && string.Equals(BodyDataFingerprint, other.BodyDataFingerprint, StringComparison.Ordinal)
                && ModelUpdateVersion == other.ModelUpdateVersion
                && IsInSuperCruise == other.IsInSuperCruise
                && ClosestBodyId64 == other.ClosestBodyId64
                && ClosestBodyId == other.ClosestBodyId
                && string.Equals(ClosestBodyName, other.ClosestBodyName, StringComparison.Ordinal)
                && string.Equals(ClosestBodyIdentity, other.ClosestBodyIdentity, StringComparison.Ordinal)
                && IsDocked == other.IsDocked
                && FramingMode == other.FramingMode
                && string.Equals(NeighborhoodIdentity, other.NeighborhoodIdentity, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LargeStatusOrrerySnapshot);
        }

        /// <summary>
        /// Hashes the same properties Equals compares, with the same ordinal comparer for strings,
        /// so equal snapshots hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(IsAvailable);
            hash.Add(SystemId64);
            hash.Add(SystemName, StringComparer.Ordinal);
            hash.Add(SystemIdentity, StringComparer.Ordinal);
            hash.Add(BodyDataRevision);
            hash.Add(BodyDataFingerprint, StringComparer.Ordinal);
            hash.Add(ModelUpdateVersion);
            hash.Add(IsInSuperCruise);
            hash.Add(ClosestBodyId64);
            hash.Add(ClosestBodyId);
            hash.Add(ClosestBodyName, StringComparer.Ordinal);
            hash.Add(ClosestBodyIdentity, StringComparer.Ordinal);
            hash.Add(IsDocked);
            hash.Add(FramingMode);
            hash.Add(NeighborhoodIdentity, StringComparer.Ordinal);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Prefers the numeric id: systemId64 42 gives "id64:42" whatever the name. With id 0, a
        /// non-blank name such as "Sol" gives "name:Sol", and otherwise the identity is null.
        /// </summary>
        private static string CreateSystemIdentity(long systemId64, string systemName)
        {
            if (systemId64 > 0)
            {
                return $"id64:{systemId64.ToString(CultureInfo.InvariantCulture)}";
            }

            return string.IsNullOrWhiteSpace(systemName) ? null : $"name:{systemName}";
        }

        /// <summary>
        /// Uses the first present key in the order id64, body id, name. For example, bodyId64 null
        /// with bodyId 3 gives "body:3", and all three missing gives null. The prefixes keep an
        /// id64 and a body id with the same number apart.
        /// </summary>
        private static string CreateBodyIdentity(long? bodyId64, int? bodyId, string bodyName)
        {
            if (bodyId64.HasValue)
            {
                return $"id64:{bodyId64.Value.ToString(CultureInfo.InvariantCulture)}";
            }

            if (bodyId.HasValue)
            {
                return $"body:{bodyId.Value.ToString(CultureInfo.InvariantCulture)}";
            }

            return string.IsNullOrWhiteSpace(bodyName) ? null : $"name:{bodyName}";
        }

        /// <summary>
        /// Neighborhood framing yields "closest-body:" plus the body identity, such as
        /// "closest-body:body:3", or "closest-body:unknown" when there is none; every other mode
        /// yields "complete-system".
        /// </summary>
        private static string CreateNeighborhoodIdentity(OrreryFramingMode framingMode, string closestBodyIdentity)
        {
            return framingMode == OrreryFramingMode.Neighborhood
                ? closestBodyIdentity is null ? "closest-body:unknown" : $"closest-body:{closestBodyIdentity}"
                : CompleteSystemFramingIdentity;
        }

        private static string CreateRevisionFingerprint(long revision)
        {
            return string.Format(CultureInfo.InvariantCulture, "revision:{0}", revision);
        }

        /// <summary>
        /// Treats null, empty and whitespace-only text alike as null and trims everything else, so
        /// identity strings never carry stray spaces.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
