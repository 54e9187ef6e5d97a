/*
 * Holds the inputs for one framing computation: the viewport, the body selection and preset, and
 * the time at which bodies are placed. It also carries an optional target and camera direction,
 * whether to fit compactly around the target, and extra world points to keep in view. The struct
 * is immutable. Its constructor stores every value as given except the point constraints, which it
 * filters and copies.
 */
using System;
using System.Collections.Generic;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries
{
    internal readonly struct OrreryFramingRequest
    {
        internal OrreryFramingRequest(
            OrreryViewport viewport,
            OrreryBodySelection selection,
            OrreryFramingPreset preset,
            DateTime bodyTimeUtc,
            Vector3? target = null,
            Vector3? cameraDirection = null,
            bool useCompactTargetFit = false,
            IReadOnlyList<Vector3> pointConstraints = null)
        {
            Viewport = viewport;
            Selection = selection;
            Preset = preset;
            BodyTimeUtc = bodyTimeUtc;
            Target = target;
            CameraDirection = cameraDirection;
            UseCompactTargetFit = useCompactTargetFit;
            PointConstraints = CopyFinitePointConstraints(pointConstraints);
        }

        public OrreryViewport Viewport { get; }
        public OrreryBodySelection Selection { get; }
        public OrreryFramingPreset Preset { get; }
        public DateTime BodyTimeUtc { get; }
        public Vector3? Target { get; }
        public Vector3? CameraDirection { get; }
        public bool UseCompactTargetFit { get; }
        public IReadOnlyList<Vector3> PointConstraints { get; }

        private static IReadOnlyList<Vector3> CopyFinitePointConstraints(IReadOnlyList<Vector3> pointConstraints)
        {
            // Null or empty input yields the shared empty array, as does input whose points are
            // all non-finite, so PointConstraints is never null.
            if (pointConstraints == null || pointConstraints.Count == 0) { return Array.Empty<Vector3>(); }
            List<Vector3> finitePoints = new List<Vector3>(pointConstraints.Count);
            for (int index = 0; index < pointConstraints.Count; index++)
            {
                Vector3 point = pointConstraints[index];
                if (FiniteValueHelper.IsFinite(point)) { finitePoints.Add(point); }
            }
            // The kept points are copied into a new array behind a read-only wrapper, so later
            // changes to the caller's list do not reach the request.
            return finitePoints.Count == 0 ? Array.Empty<Vector3>() : Array.AsReadOnly(finitePoints.ToArray());
        }
    }
}
