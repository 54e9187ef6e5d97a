/*
 * Holds the header and one quantized key per active body for a frame, and supplies the
 * quantization rules that keys and headers share. Each float is divided by its tolerance and
 * rounded to the nearest integer, ties to even, so two values landing on the same integer count as
 * unchanged. NaN, infinities and out-of-range results map to fixed codes, so even broken
 * projections still compare deterministically. The change detector owns two instances and swaps
 * them instead of copying arrays.
 */
using System;
using System.Collections.Generic;

namespace EliteG19s.Orreries
{
    internal sealed class OrreryFrameSignature
    {
        /// <summary>
        /// Each tolerance is a bucket width: a value is divided by it and rounded.
        /// </summary>
        internal const float PositionTolerancePixels = 0.25f;
        internal const float RadiusTolerancePixels = 0.25f;
        internal const float DepthTolerance = 0.005f;
        internal const double OrbitPhaseTolerance = 0.000244140625;
        internal const float WorldStateTolerance = 0.001f;
        internal const float StyleTolerance = 0.001f;

        /// <summary>
        /// Keys exposes this array itself, so the detector writes candidate keys in place.
        /// </summary>
        private readonly OrreryFrameEntryKey[] keys;

        internal OrreryFrameSignature(int entryCount)
        {
            if (entryCount < 0) { throw new ArgumentOutOfRangeException(nameof(entryCount)); }
            keys = new OrreryFrameEntryKey[entryCount];
            EntryCount = entryCount;
        }

        internal int EntryCount { get; }
        internal OrreryFrameHeader Header { get; set; }
        internal OrreryFrameEntryKey[] Keys => keys;

        internal OrreryFrameEntryKey GetKey(int index) => keys[index];

        internal static OrreryFrameEntryKey CreateEntryKey(OrreryDrawBody body, uint stableOrdinal, in OrreryFrameProjection projection)
        {
            // A null body gets a fixed sentinel key, so a slot that turns null reads as a change.
            if (body == null)
            {
                return new OrreryFrameEntryKey(stableOrdinal, int.MinValue, int.MinValue, int.MinValue, int.MinValue, 0U,
                    int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue, 0, 0);
            }

            projection.ProjectBody(body, out float x, out float y, out float radius, out float depth);
            // Bit 1 means depth in [0, 1], bit 2 that the bounding square of the circle overlaps
            // the width-by-height area, bit 4 that depth is in range and radius positive; any
            // non-finite value leaves every bit clear.
            uint flags = 0U;
            bool finite = EliteG19s.Utilities.FiniteValueHelper.IsFinite(x)
                && EliteG19s.Utilities.FiniteValueHelper.IsFinite(y)
                && EliteG19s.Utilities.FiniteValueHelper.IsFinite(radius)
                && EliteG19s.Utilities.FiniteValueHelper.IsFinite(depth);
            if (finite)
            {
                if (depth >= 0f && depth <= 1f) { flags |= 1U; }
                if (radius > 0f && x + radius >= 0f && x - radius <= projection.Width && y + radius >= 0f && y - radius <= projection.Height)
                {
                    flags |= 2U;
                }
                if (depth >= 0f && depth <= 1f && radius > 0f) { flags |= 4U; }
            }

            // A null ring list counts as zero rings; orbit geometry uses only the X and Z
            // components.
            List<OrreryRingObject> activeRingObjects = body.RingDrawObjects;
            return new OrreryFrameEntryKey(
                stableOrdinal,
                QuantizePixels(x), QuantizePixels(y), QuantizePixels(radius), QuantizeDepth(depth), flags,
                QuantizeOrbitPhase(body.Theta), QuantizeWorld(body.DistanceVector.X), QuantizeWorld(body.DistanceVector.Z),
                QuantizeWorld(body.FocalPoint.X), QuantizeWorld(body.FocalPoint.Z), activeRingObjects?.Count ?? 0, body.ActiveOrbitDrawObjectCount);
        }

        internal bool EqualsExact(OrreryFrameSignature other)
        {
            // Entry count, header and every key in order must all match; null gives false.
            if (other == null || EntryCount != other.EntryCount || Header != other.Header) { return false; }
            for (int i = 0; i < EntryCount; i++)
            {
                if (keys[i] != other.keys[i]) { return false; }
            }
            return true;
        }

        internal static int QuantizePixels(float value, float tolerance = PositionTolerancePixels) => Quantize(value, tolerance);
        internal static int QuantizeDepth(float value) => Quantize(value, DepthTolerance);
        internal static int QuantizeWorld(float value) => Quantize(value, WorldStateTolerance);
        internal static int QuantizeStyle(float value) => Quantize(value, StyleTolerance);

        internal static int QuantizeOrbitPhase(double value)
        {
            // Uses the same codes and clamping as the float version, but on a double phase.
            if (double.IsNaN(value)) { return int.MinValue; }
            if (double.IsPositiveInfinity(value)) { return int.MaxValue; }
            if (double.IsNegativeInfinity(value)) { return int.MinValue + 1; }
            double quantized = value / OrbitPhaseTolerance;
            if (quantized >= int.MaxValue) { return int.MaxValue; }
            if (quantized <= int.MinValue + 1) { return int.MinValue + 1; }
            return (int)Math.Round(quantized, MidpointRounding.ToEven);
        }

        private static int Quantize(float value, float tolerance)
        {
            // NaN alone gets int.MinValue, because clamping stops at int.MinValue + 1, so it stays
            // apart from negative infinity and huge negatives.
            if (float.IsNaN(value)) { return int.MinValue; }
            if (float.IsPositiveInfinity(value)) { return int.MaxValue; }
            if (float.IsNegativeInfinity(value)) { return int.MinValue + 1; }
            double quantized = value / tolerance;
            if (quantized >= int.MaxValue) { return int.MaxValue; }
            if (quantized <= int.MinValue + 1) { return int.MinValue + 1; }
            // With tolerance 0.25, 1.3 gives 5.2 and rounds to 5; 0.375 gives 1.5 and rounds to 2;
            // 0.625 gives 2.5 and also rounds to 2.
            return (int)Math.Round(quantized, MidpointRounding.ToEven);
        }
    }
}
