/*
 * Carries the outcome of framing: the request it answered, the viewport, bounds and bodies used
 * for the fit, the fit mode, and whether orbit paths were counted. It also holds the chosen
 * target, camera direction and camera pose. Selection, SelectedBodies and Preset are read through
 * the stored request rather than stored again, so they always match it.
 */
using System.Collections.Generic;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries
{
    internal readonly struct OrreryFramingResult
    {
        internal OrreryFramingResult(
            OrreryFramingRequest request,
            OrreryViewport viewport,
            OrreryBounds bounds,
            IReadOnlyList<OrreryDrawBody> fitBodies,
            OrreryViewportFitMode fitMode,
            bool includesOrbitPaths,
            Vector3 target,
            Vector3 cameraDirection,
            OrreryCameraPose camera)
        {
            Request = request;
            Viewport = viewport;
            Bounds = bounds;
            FitBodies = fitBodies;
            FitMode = fitMode;
            IncludesOrbitPaths = includesOrbitPaths;
            Target = target;
            CameraDirection = cameraDirection;
            Camera = camera;
        }

        public OrreryFramingRequest Request { get; }
        public OrreryViewport Viewport { get; }
        public OrreryBounds Bounds { get; }
        public OrreryBodySelection Selection => Request.Selection;
        /// <summary>
        /// Null when the request has no selection, as in a default-constructed result.
        /// </summary>
        public IReadOnlyList<OrreryDrawBody> SelectedBodies => Selection?.Bodies;
        public IReadOnlyList<OrreryDrawBody> FitBodies { get; }
        public OrreryFramingPreset Preset => Request.Preset;
        public OrreryViewportFitMode FitMode { get; }
        public bool IncludesOrbitPaths { get; }
        public Vector3 Target { get; }
        public Vector3 CameraDirection { get; }
        public OrreryCameraPose Camera { get; }

        /// <summary>
        /// True only when the viewport, bounds, target, camera direction and camera pose are all
        /// finite. The request and the body lists are not checked.
        /// </summary>
        public bool IsFinite => Viewport.IsFinite && Bounds.IsFinite && FiniteValueHelper.IsFinite(Target)
                              && FiniteValueHelper.IsFinite(CameraDirection) && Camera.IsFinite;
    }
}
