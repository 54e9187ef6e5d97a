/*
 * Keeps the flight overlay's draw objects in step with the latest presentation and hands them to a
 * caller's draw list. These objects are marker dots, route waypoint dots, route leg lines and
 * callsign callouts. BindTarget creates the marker layers for a root body and graphics provider,
 * and SetPresentation swaps the presentation and rebuilds all objects through ApplyPresentation.
 * AppendDrawObjects and TryGetCallsignAtPoint first lay out the callouts for the given camera,
 * reusing the last layout when nothing relevant changed. Every entry point takes the same lock,
 * and once disposed BindTarget, SetPresentation, AppendDrawObjects and TryGetCallsignAtPoint
 * throw.
 */
using EliteG19s.Utilities;
using MeThreeD;
using SharpDX;
using System;
using System.Collections.Generic;

namespace EliteG19s.Orreries
{
    internal sealed class OrreryFlightOverlayRenderer : IDisposable
    {
        /// <summary>
        /// Opacity shared by the speech-route waypoint dots and the speech-route legs (light blue);
        /// the hover value below does the same for the orange hover route.
        /// </summary>
        private const float SpeechRouteOpacity = 0.55f;
        private const float HoverRouteOpacity = 0.75f;

        /// <summary>
        /// Never null: SetPresentation and Dispose substitute Empty for a missing presentation.
        /// </summary>
        private OrreryFlightOverlayPresentation presentation = OrreryFlightOverlayPresentation.Empty;
        /// <summary>
        /// Leg pools reused by index across rebuilds; surplus legs are disposed and removed, so
        /// each pool holds exactly the legs currently shown.
        /// </summary>
        private readonly List<OrreryFlightLeg> speechRouteLegs = new List<OrreryFlightLeg>();
        private readonly List<OrreryFlightLeg> hoverRouteLegs = new List<OrreryFlightLeg>();
        /// <summary>
        /// Callouts are keyed by marker key so a callout object survives from one presentation to
        /// the next while its key stays present.
        /// </summary>
        private readonly Dictionary<OrreryFlightMarkerKey, OrreryFlightCallout> callouts =
            new Dictionary<OrreryFlightMarkerKey, OrreryFlightCallout>();
        /// <summary>
        /// Scratch set for one RebuildCallouts pass; it also drops duplicate keys within a single
        /// presentation.
        /// </summary>
        private readonly HashSet<OrreryFlightMarkerKey> retainedCalloutKeys = new HashSet<OrreryFlightMarkerKey>();
        /// <summary>
        /// Stale keys are gathered first because removing from the dictionary while enumerating its
        /// Keys would throw.
        /// </summary>
        private readonly List<OrreryFlightMarkerKey> staleCalloutKeys = new List<OrreryFlightMarkerKey>();
        /// <summary>
        /// Callouts in CallsignMarkers order after filtering; layout plan i belongs to callout i,
        /// and hit testing walks this list backwards.
        /// </summary>
        private readonly List<OrreryFlightCallout> calloutOrder = new List<OrreryFlightCallout>();
        /// <summary>
        /// Reused layout buffers, cleared before and after each layout pass.
        /// </summary>
        private readonly List<OrreryFlightMarkerCalloutLayoutInput> calloutLayoutInputs =
            new List<OrreryFlightMarkerCalloutLayoutInput>(16);
        private readonly List<OrreryFlightMarkerCalloutLayoutPlan> calloutLayoutPlans =
            new List<OrreryFlightMarkerCalloutLayoutPlan>(16);
        private readonly List<OrreryFlightMarkerCalloutBounds> calloutPlacedBounds =
            new List<OrreryFlightMarkerCalloutBounds>(16);
        private readonly object synchronizationLock = new object();

        private OrreryDrawBody root;
        private IOrreryGraphicsProvider graphicsProvider;
        private OrreryFlightMarkerLayer currentMarkerLayer;
        private OrreryFlightMarkerLayer speechRouteWaypointLayer;
        private OrreryFlightMarkerLayer hoverRouteWaypointLayer;
        /// <summary>
        /// Snapshot of the inputs used for the last callout layout; PrepareCallouts relays out only
        /// when the dirty flag is set or one of these differs.
        /// </summary>
        private bool calloutLayoutDirty = true;
        private Vector3 calloutLayoutCameraPosition;
        private Vector3 calloutLayoutCameraTarget;
        private Vector3 calloutLayoutCameraRotation;
        private float calloutLayoutMinimumLabelY;
        private float calloutLayoutScale;
        private int calloutLayoutWidth;
        private int calloutLayoutHeight;
        private bool disposed;

        internal OrreryFlightOverlayPresentation Presentation
        {
            get
            {
                lock (synchronizationLock)
                {
                    return presentation;
                }
            }
        }

        internal int DrawObjectCount
        {
            get
            {
                lock (synchronizationLock)
                {
                    // Matches the number of objects AppendDrawObjects adds, with unbound layers
                    // counting as zero.
                    return (currentMarkerLayer?.Count ?? 0)
                        + (speechRouteWaypointLayer?.Count ?? 0)
                        + (hoverRouteWaypointLayer?.Count ?? 0)
                        + speechRouteLegs.Count
                        + hoverRouteLegs.Count
                        + calloutOrder.Count;
                }
            }
        }

        /// <summary>
        /// A null root is accepted: the provider is stored but no layers are built, so
        /// ApplyPresentation does nothing and nothing is drawn. A null provider throws before any
        /// existing resources are released.
        /// </summary>
        internal void BindTarget(OrreryDrawBody root, IOrreryGraphicsProvider graphicsProvider)
        {
            lock (synchronizationLock)
            {
                EnsureNotDisposed();
                if (graphicsProvider == null)
                {
                    throw new ArgumentNullException(nameof(graphicsProvider));
                }

                // Monitor locks are reentrant, so calling UnbindTarget while holding the lock is
                // fine; it disposes the previous target's layers, legs and callouts.
                UnbindTarget();
                this.root = root;
                this.graphicsProvider = graphicsProvider;
                if (root == null)
                {
                    return;
                }

                // Markers of kind SpeakingFlight get light blue dots; every other kind gets blue.
                currentMarkerLayer = new OrreryFlightMarkerLayer(marker =>
                    new OrreryDot(
                        graphicsProvider,
                        marker.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight
                            ? EliteColors.LightBlue
                            : EliteColors.Blue), false);
                speechRouteWaypointLayer = new OrreryFlightMarkerLayer(marker =>
                    new OrreryScreenSpaceDot(graphicsProvider, EliteColors.LightBlue, SpeechRouteOpacity), false);
                hoverRouteWaypointLayer = new OrreryFlightMarkerLayer(
                    marker => new OrreryScreenSpaceDot(graphicsProvider, EliteColors.Orange, HoverRouteOpacity), false);
                // Replays the current presentation onto the freshly created layers so the new
                // target shows the same state at once.
                ApplyPresentation();
            }
        }

        /// <summary>
        /// Does not check for disposal, so calling it after Dispose simply finds nothing left to
        /// release.
        /// </summary>
        internal void UnbindTarget()
        {
            lock (synchronizationLock)
            {
                DisposeTargetResources();
                root = null;
                graphicsProvider = null;
            }
        }

        internal bool SetPresentation(OrreryFlightOverlayPresentation nextPresentation)
        {
            lock (synchronizationLock)
            {
                EnsureNotDisposed();
                if (nextPresentation == null)
                {
                    nextPresentation = OrreryFlightOverlayPresentation.Empty;
                }
                // Only reference identity is compared. Passing the same instance again returns
                // false with no rebuild, while a new instance with equal contents still rebuilds.
                // Two null calls in a row both map to Empty and the second returns false.
                if (ReferenceEquals(presentation, nextPresentation))
                {
                    return false;
                }

                presentation = nextPresentation;
                ApplyPresentation();
                return true;
            }
        }

        internal void AppendDrawObjects(List<IOrreryDrawObject> destination)
        {
            AppendDrawObjects(destination, null);
        }

        /// <summary>
        /// With a null camera every callout receives an empty layout plan but is still appended.
        /// </summary>
        internal void AppendDrawObjects(List<IOrreryDrawObject> destination, Camera camera)
        {
            lock (synchronizationLock)
            {
                EnsureNotDisposed();
                if (destination == null)
                {
                    throw new ArgumentNullException(nameof(destination));
                }

                // Layout runs before anything is appended so the callouts carry a plan for this
                // camera; callouts are added after all markers, waypoints and legs.
                PrepareCallouts(camera);
                currentMarkerLayer?.AppendDrawObjects(destination);
                speechRouteWaypointLayer?.AppendDrawObjects(destination);
                hoverRouteWaypointLayer?.AppendDrawObjects(destination);
                AppendLegs(speechRouteLegs, destination);
                AppendLegs(hoverRouteLegs, destination);
                for (int index = 0; index < calloutOrder.Count; index++)
                {
                    destination.Add(calloutOrder[index]);
                }
            }
        }

        /// <summary>
        /// Walks the callouts from last to first, so where callouts overlap the one appended latest
        /// wins. If the first callout hit has no marker, the method returns false rather than
        /// testing callouts further down.
        /// </summary>
        internal bool TryGetCallsignAtPoint(Camera camera, float x, float y, out OrreryFlightMarker marker)
        {
            lock (synchronizationLock)
            {
                EnsureNotDisposed();
                marker = null;
                PrepareCallouts(camera);
                for (int index = calloutOrder.Count - 1; index >= 0; index--)
                {
                    OrreryFlightCallout callout = calloutOrder[index];
                    if (!callout.TryHitTest(x, y))
                    {
                        continue;
                    }

                    marker = callout.Marker;
                    return marker != null;
                }

                return false;
            }
        }

        /// <summary>
        /// Idempotent; a second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            lock (synchronizationLock)
            {
                if (disposed)
                {
                    return;
                }

                DisposeTargetResources();
                root = null;
                graphicsProvider = null;
                presentation = OrreryFlightOverlayPresentation.Empty;
                disposed = true;
            }
        }

        /// <summary>
        /// Needs all three layers, which exist only after BindTarget with a non-null root. Without
        /// a live render target, every leg is disposed and RebuildCallouts clears the callouts.
        /// </summary>
        private void ApplyPresentation()
        {
            if (root == null ||
                currentMarkerLayer == null ||
                speechRouteWaypointLayer == null ||
                hoverRouteWaypointLayer == null)
            {
                return;
            }

            currentMarkerLayer.Rebuild(root, presentation.CurrentMarkers);
            speechRouteWaypointLayer.Rebuild(root, presentation.SpeechRouteWaypoints);
            hoverRouteWaypointLayer.Rebuild(root, presentation.HoverRouteWaypoints);
            RebuildCallouts();
            if (graphicsProvider.RenderTarget == null || graphicsProvider.RenderTarget.IsDisposed)
            {
                TrimLegs(speechRouteLegs, 0);
                TrimLegs(hoverRouteLegs, 0);
                return;
            }

            SyncSpeechRouteLegs();
            SyncRouteLegs(
                hoverRouteLegs,
                presentation.HoverRouteSegments,
                EliteColors.Orange,
                HoverRouteOpacity);
        }

        /// <summary>
        /// Both sources share one counter and one pool, so legs from speaking markers take the low
        /// indices and route segments follow. Example: two speaking markers with finite leg ends
        /// and three segments, one of them non-finite, give legCount 4, and the pool is trimmed to
        /// 4.
        /// </summary>
        private void SyncSpeechRouteLegs()
        {
            int legCount = 0;
            for (int index = 0; index < presentation.CurrentMarkers.Count; index++)
            {
                OrreryFlightMarker marker = presentation.CurrentMarkers[index];
                // Skips null markers, markers that are not speaking, and markers missing either
                // leg endpoint.
                if (marker?.IsSpeaking != true ||
                    !marker.LegStart.HasValue ||
                    !marker.LegEnd.HasValue)
                {
                    continue;
                }

                Vector3 start = marker.LegStart.Value;
                Vector3 end = marker.LegEnd.Value;
                if (!FiniteValueHelper.IsFinite(start) || !FiniteValueHelper.IsFinite(end))
                {
                    continue;
                }

                OrreryFlightLeg leg = GetOrCreateLeg(
                    speechRouteLegs,
                    legCount++,
                    EliteColors.LightBlue,
                    SpeechRouteOpacity);
                leg.SetEndpoints(start, end);
            }

            for (int index = 0; index < presentation.SpeechRouteSegments.Count; index++)
            {
                OrreryFlightRouteSegment segment = presentation.SpeechRouteSegments[index];
                if (!segment.HasFiniteEndpoints)
                {
                    continue;
                }

                OrreryFlightLeg leg = GetOrCreateLeg(
                    speechRouteLegs,
                    legCount++,
                    EliteColors.LightBlue,
                    SpeechRouteOpacity);
                leg.SetEndpoints(segment.Start, segment.End);
            }

            TrimLegs(speechRouteLegs, legCount);
        }

        /// <summary>
        /// Fills the pool from the finite segments in order, then trims it; it is used for the
        /// hover route.
        /// </summary>
        private void SyncRouteLegs(
            List<OrreryFlightLeg> legs,
            IReadOnlyList<OrreryFlightRouteSegment> segments,
            Vector4 color,
            float opacity)
        {
            int legCount = 0;
            for (int index = 0; index < segments.Count; index++)
            {
                OrreryFlightRouteSegment segment = segments[index];
                if (!segment.HasFiniteEndpoints)
                {
                    continue;
                }

                OrreryFlightLeg leg = GetOrCreateLeg(legs, legCount++, color, opacity);
                leg.SetEndpoints(segment.Start, segment.End);
            }

            TrimLegs(legs, legCount);
        }

        /// <summary>
        /// The caller's index increases by one from zero, so it is never more than legs.Count and
        /// Add always lands at that index. Parent is reassigned on reuse so every leg hangs under
        /// the current root.
        /// </summary>
        private OrreryFlightLeg GetOrCreateLeg(
            List<OrreryFlightLeg> legs,
            int index,
            Vector4 color,
            float opacity)
        {
            if (index >= legs.Count)
            {
                legs.Add(
                    new OrreryFlightLeg(graphicsProvider, color, opacity)
                    {
                        Parent = root
                    });
            }

            OrreryFlightLeg leg = legs[index];
            leg.Parent = root;
            return leg;
        }

        /// <summary>
        /// Removes from the end so the remaining indices stay valid; an activeCount of 0 empties
        /// the pool.
        /// </summary>
        private static void TrimLegs(List<OrreryFlightLeg> legs, int activeCount)
        {
            for (int index = legs.Count - 1; index >= activeCount; index--)
            {
                legs[index].Dispose();
                legs.RemoveAt(index);
            }
        }

        /// <summary>
        /// Without a bound root and a live render target, all callouts are disposed. Otherwise
        /// callouts are reused or created per marker key, and callouts whose keys are gone are
        /// disposed. The layout is marked dirty because the order or contents may have changed.
        /// </summary>
        private void RebuildCallouts()
        {
            if (root == null ||
                graphicsProvider == null ||
                graphicsProvider.RenderTarget == null ||
                graphicsProvider.RenderTarget.IsDisposed)
            {
                ClearCallouts();
                return;
            }

            retainedCalloutKeys.Clear();
            calloutOrder.Clear();
            for (int index = 0; index < presentation.CallsignMarkers.Count; index++)
            {
                OrreryFlightMarker marker = presentation.CallsignMarkers[index];
                string label = marker == null
                    ? null
                    : OrreryCurrentFlightMarkerProjection.AbbreviateFlightCode(marker.FlightCode);
                // Null markers and markers whose abbreviated flight code is empty get no callout.
                // Because HashSet.Add returns false for a repeated key, the first marker with a
                // given key wins.
                if (marker == null ||
                    string.IsNullOrEmpty(label) ||
                    !retainedCalloutKeys.Add(marker.Key))
                {
                    continue;
                }
                if (!callouts.TryGetValue(marker.Key, out OrreryFlightCallout callout))
                {
                    callout = new OrreryFlightCallout(graphicsProvider);
                    callouts.Add(marker.Key, callout);
                }

                callout.SetPresentation(marker);
                calloutOrder.Add(callout);
            }

            staleCalloutKeys.Clear();
            foreach (OrreryFlightMarkerKey key in callouts.Keys)
            {
                if (!retainedCalloutKeys.Contains(key))
                {
                    staleCalloutKeys.Add(key);
                }
            }

            for (int index = 0; index < staleCalloutKeys.Count; index++)
            {
                OrreryFlightMarkerKey key = staleCalloutKeys[index];
                callouts[key].Dispose();
                callouts.Remove(key);
            }
            // Cached layout plans no longer match calloutOrder, so the next PrepareCallouts must
            // relay out.
            calloutLayoutDirty = true;
        }

        private void ClearCallouts()
        {
            foreach (OrreryFlightCallout callout in callouts.Values)
            {
                callout.Dispose();
            }

            callouts.Clear();
            calloutOrder.Clear();
            retainedCalloutKeys.Clear();
            staleCalloutKeys.Clear();
            calloutLayoutInputs.Clear();
            calloutLayoutPlans.Clear();
            calloutPlacedBounds.Clear();
            calloutLayoutDirty = true;
        }

        /// <summary>
        /// Computes layout plans lazily and skips the work when the camera pose, viewport size,
        /// label floor and scale all match the last pass and nothing is dirty.
        /// </summary>
        private void PrepareCallouts(Camera camera)
        {
            if (calloutOrder.Count == 0)
            {
                return;
            }

            // Marking the layout dirty here forces a full relayout on the next call with a camera,
            // even if that camera matches the cached pose.
            if (camera == null)
            {
                for (int index = 0; index < calloutOrder.Count; index++)
                {
                    calloutOrder[index].SetLayout(new OrreryFlightMarkerCalloutLayoutPlan());
                }

                calloutLayoutDirty = true;
                return;
            }

            // Label floor: non-finite becomes 0 and negatives clamp to 0. Scale: non-finite
            // becomes 1 and values below 0.75 clamp to 0.75. For example, a scale of 0.5 becomes
            // 0.75 and NaN becomes 1.
            float minimumLabelY = float.IsFinite(presentation.CalloutMinimumLabelY)
                ? Math.Max(0f, presentation.CalloutMinimumLabelY)
                : 0f;
            float scale = float.IsFinite(presentation.CalloutScale)
                ? Math.Max(0.75f, presentation.CalloutScale)
                : 1f;
            // Exact vector equality, so any movement at all, however small, triggers a relayout.
            bool cameraChanged =
                camera.Position != calloutLayoutCameraPosition ||
                camera.Target != calloutLayoutCameraTarget ||
                camera.Rotation != calloutLayoutCameraRotation;
            bool viewportChanged =
                graphicsProvider.Width != calloutLayoutWidth ||
                graphicsProvider.Height != calloutLayoutHeight ||
                minimumLabelY != calloutLayoutMinimumLabelY ||
                scale != calloutLayoutScale;
            if (!calloutLayoutDirty && !cameraChanged && !viewportChanged)
            {
                return;
            }

            calloutLayoutInputs.Clear();
            for (int index = 0; index < calloutOrder.Count; index++)
            {
                // Each callout is prepared for the camera before its layout input is read. Inputs
                // are added in calloutOrder order so plan indices line up with callouts.
                calloutOrder[index].PrepareForOrdering(camera);
                calloutLayoutInputs.Add(calloutOrder[index].GetLayoutInput(camera));
            }

            OrreryFlightMarkerCalloutLayoutPlanner.Plan(
                calloutLayoutInputs,
                graphicsProvider.Width,
                graphicsProvider.Height,
                minimumLabelY,
                scale,
                calloutLayoutPlans,
                calloutPlacedBounds);

            // The planner may return fewer plans than callouts; callouts without a plan get an
            // empty one. With 5 callouts and 3 plans, the last 2 are reset.
            int planCount = Math.Min(calloutOrder.Count, calloutLayoutPlans.Count);
            for (int index = 0; index < planCount; index++)
            {
                calloutOrder[index].SetLayout(calloutLayoutPlans[index]);
            }

            for (int index = planCount; index < calloutOrder.Count; index++)
            {
                calloutOrder[index].SetLayout(new OrreryFlightMarkerCalloutLayoutPlan());
            }

            calloutLayoutInputs.Clear();
            // Records what this layout was computed for, so an unchanged frame can skip the next
            // pass.
            calloutLayoutCameraPosition = camera.Position;
            calloutLayoutCameraTarget = camera.Target;
            calloutLayoutCameraRotation = camera.Rotation;
            calloutLayoutWidth = graphicsProvider.Width;
            calloutLayoutHeight = graphicsProvider.Height;
            calloutLayoutMinimumLabelY = minimumLabelY;
            calloutLayoutScale = scale;
            calloutLayoutDirty = false;
        }

        private static void AppendLegs(List<OrreryFlightLeg> legs, List<IOrreryDrawObject> destination)
        {
            for (int index = 0; index < legs.Count; index++)
            {
                destination.Add(legs[index]);
            }
        }

        /// <summary>
        /// Shared by UnbindTarget and Dispose. Nulling the layers makes ApplyPresentation and
        /// AppendDrawObjects skip them until BindTarget runs again.
        /// </summary>
        private void DisposeTargetResources()
        {
            ClearCallouts();
            currentMarkerLayer?.Dispose();
            speechRouteWaypointLayer?.Dispose();
            hoverRouteWaypointLayer?.Dispose();
            currentMarkerLayer = null;
            speechRouteWaypointLayer = null;
            hoverRouteWaypointLayer = null;
            DisposeLegs(speechRouteLegs);
            DisposeLegs(hoverRouteLegs);
        }

        private static void DisposeLegs(List<OrreryFlightLeg> legs)
        {
            for (int index = 0; index < legs.Count; index++)
            {
                legs[index].Dispose();
            }

            legs.Clear();
        }

        private void EnsureNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(OrreryFlightOverlayRenderer));
            }
        }
    }
}
