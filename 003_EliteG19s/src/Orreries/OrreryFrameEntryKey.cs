/*
 * Holds one body's quantized appearance in one frame: projected centre, radius, depth and
 * visibility flags, plus orbit phase, orbit geometry, and ring and orbit counts. Every field is
 * already an integer bucket produced by OrreryFrameSignature, so equality is exact field-by-field
 * comparison, while float jitter inside a bucket still compares equal. The change detector
 * compares accepted and candidate keys through these operators to decide whether a body moved
 * visibly.
 */
using System;
using System.Numerics;
using SharpDX;

using SysVector3 = System.Numerics.Vector3;

#nullable enable

namespace EliteG19s.Orreries
{
    internal readonly struct OrreryFrameEntryKey : IEquatable<OrreryFrameEntryKey>
    {
        /// <summary>
        /// Stores values as given; CreateEntryKey encodes a null body with int.MinValue in every
        /// quantized field, zero visibility and zero counts.
        /// </summary>
        public OrreryFrameEntryKey(
            uint stableOrdinal,
            int centerX,
            int centerY,
            int visibleRadius,
            int depth,
            uint visibility,
            int orbitPhase,
            int orbitRadiusX,
            int orbitRadiusZ,
            int focalOffsetX,
            int focalOffsetZ,
            int ringCount,
            int orbitCount)
        {
            StableOrdinal = stableOrdinal;
            CenterX = centerX;
            CenterY = centerY;
            VisibleRadius = visibleRadius;
            Depth = depth;
            Visibility = visibility;
            OrbitPhase = orbitPhase;
            OrbitRadiusX = orbitRadiusX;
            OrbitRadiusZ = orbitRadiusZ;
            FocalOffsetX = focalOffsetX;
            FocalOffsetZ = focalOffsetZ;
            RingCount = ringCount;
            OrbitCount = orbitCount;
        }

        public uint StableOrdinal { get; }
        public int CenterX { get; }
        public int CenterY { get; }
        public int VisibleRadius { get; }
        public int Depth { get; }
        public uint Visibility { get; }
        public int OrbitPhase { get; }
        public int OrbitRadiusX { get; }
        public int OrbitRadiusZ { get; }
        public int FocalOffsetX { get; }
        public int FocalOffsetZ { get; }
        public int RingCount { get; }
        public int OrbitCount { get; }

        /// <summary>
        /// Includes StableOrdinal, so an identical appearance at a different active-list position
        /// counts as a change.
        /// </summary>
        public bool Equals(OrreryFrameEntryKey other)
        {
            return StableOrdinal == other.StableOrdinal &&
                CenterX == other.CenterX &&
                CenterY == other.CenterY &&
                VisibleRadius == other.VisibleRadius &&
                Depth == other.Depth &&
                Visibility == other.Visibility &&
                OrbitPhase == other.OrbitPhase &&
                OrbitRadiusX == other.OrbitRadiusX &&
                OrbitRadiusZ == other.OrbitRadiusZ &&
                FocalOffsetX == other.FocalOffsetX &&
                FocalOffsetZ == other.FocalOffsetZ &&
                RingCount == other.RingCount &&
                OrbitCount == other.OrbitCount;
        }

        public override bool Equals(object? obj)
        {
            return obj is OrreryFrameEntryKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            // Mixes every field that Equals compares, so keys that are equal always hash alike.
            int hash = 17;
            hash = hash * 31 + StableOrdinal.GetHashCode();
            hash = hash * 31 + CenterX;
            hash = hash * 31 + CenterY;
            hash = hash * 31 + VisibleRadius;
            hash = hash * 31 + Depth;
            hash = hash * 31 + Visibility.GetHashCode();
            hash = hash * 31 + OrbitPhase;
            hash = hash * 31 + OrbitRadiusX;
            hash = hash * 31 + OrbitRadiusZ;
            hash = hash * 31 + FocalOffsetX;
            hash = hash * 31 + FocalOffsetZ;
            hash = hash * 31 + RingCount;
            return hash * 31 + OrbitCount;
        }

        public static bool operator ==(OrreryFrameEntryKey left, OrreryFrameEntryKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(OrreryFrameEntryKey left, OrreryFrameEntryKey right)
        {
            return !left.Equals(right);
        }
    }
}
