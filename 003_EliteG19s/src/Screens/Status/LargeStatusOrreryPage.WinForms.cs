/*
 * Draws a solar-system orrery for a large status page into an offscreen Direct2D bitmap sized to
 * the layout bounds, then copies that bitmap onto the display's render target at a caller-supplied
 * origin. The OrreryRenderSession is created lazily and rebuilt or resized whenever the layout
 * bounds, the display's render target or the display's availability change. The session,
 * renderBuffer and displayTarget are kept from the same generation; if a replacement throws, all
 * three are dropped together. Snapshot updates start framing transitions. Flight overlays project
 * flight-plan waypoints onto rendered body and port positions, then feed markers, callouts and
 * speaking and hover routes to the session. SetLayoutBounds, UpdateSnapshot, Render and Dispose
 * run their work through the display's ExecuteSynchronized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Mathematics.Interop;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Wraps one OrreryRenderSession for one OrrerySystem model, and owns the offscreen buffer and
    /// the scratch collections used to build flight overlays.
    /// </summary>
    internal sealed class LargeStatusOrreryPageRenderSession
        : ILargeStatusOrreryPageSession, ILargeStatusOrreryPageRenderable, ILargeStatusOrreryPageBodyHitTester, ILargeStatusOrreryPageFlightOverlayTarget
    {
        /// <summary>
        /// Supplies the render target, the availability flag, the offscreen background colour and
        /// the synchronization used by every public entry point.
        /// </summary>
        private readonly Display display;
        private readonly OrrerySystem model;
        /// <summary>
        /// Replaced only by a snapshot whose model identity matches the current one.
        /// </summary>
        private LargeStatusOrrerySnapshot snapshot;
        private readonly IOrreryClock clock;
        /// <summary>
        /// Null until the first SetLayoutBoundsCore. It is set back to null by a failed target
        /// replacement or by disposal, and EnsureCurrentTarget then rebuilds it from layoutBounds.
        /// </summary>
        private OrreryRenderSession? renderSession;
        /// <summary>
        /// Offscreen bitmap target that is compatible with the display target and sized to the
        /// ceiling of the layout bounds. It is null while the display is unavailable, and in that
        /// case the provider draws straight to the display target.
        /// </summary>
        private SharpDX.Direct2D1.BitmapRenderTarget? renderBuffer;
        /// <summary>
        /// The display render target captured when the buffer was last created. It is compared by
        /// reference with display.RenderTarget to detect that the display has swapped targets.
        /// </summary>
        private SharpDX.Direct2D1.RenderTarget? displayTarget;
        /// <summary>
        /// Last bounds passed in, kept so that EnsureCurrentTarget can rebuild from Render without
        /// new bounds.
        /// </summary>
        private RectangleF layoutBounds;
        /// <summary>
        /// Availability seen at the last check, so that a change from unavailable to available
        /// forces a rebuild.
        /// </summary>
        private bool lastDisplayAvailable;

        private bool disposed;
        private const float PanelFitMargin = 8f;
        private const int MaximumCurrentFlightCallouts = 5;
        /// <summary>
        /// Shared by the session constructor, every Rebuild call and CreateProvider, which copies
        /// its orbit line colour, orbit line length and ring step size onto each provider.
        /// </summary>
        private static readonly OrreryRenderStyle FixedRenderStyle = new(EliteColors.Orange, 0.4f, 0.12f);
        /// <summary>
        /// The collections from here down are scratch buffers that are cleared and refilled on each
        /// overlay update rather than reallocated. They are touched only by overlay code and by
        /// DisposeCore.
        /// </summary>
        private readonly List<OrreryRenderedBodyPosition> flightMarkerBodyPositions = new();
        private readonly List<OrreryRenderedPortPosition> flightMarkerPortPositions = new();
        /// <summary>
        /// Maps a station's port identity to its host body, built from the model's station
        /// topology. It is used when a waypoint carries no anchor body.
        /// </summary>
        private readonly Dictionary<NavigationPortIdentity, NavigationBodyIdentity> flightMarkerStationHosts = new();
        private readonly HashSet<NavigationPortIdentity> flightMarkerPortIdentities = new();
        /// <summary>
        /// Holds the first waypoint seen per port whose role counts as a canonical small port.
        /// fallbackFlightWaypoints holds the first waypoint per port with any other role.
        /// </summary>
        private readonly Dictionary<NavigationPortIdentity, FlightPlanWaypoint> canonicalFlightWaypoints = new();
        private readonly Dictionary<NavigationPortIdentity, FlightPlanWaypoint> fallbackFlightWaypoints = new();
        /// <summary>
        /// Index of rendered body positions and, after the second Update, of port positions too.
        /// The marker, speaking-route and hover-route projections all read it.
        /// </summary>
        private readonly OrreryRenderedBodyPositionIndex flightMarkerRenderedBodies = new();
        private readonly List<OrreryFlightMarker> flightMarkerProjectionResults = new();
        private readonly List<OrreryFlightMarker> flightMarkerCalloutProjectionResults = new();
        private readonly List<OrreryFlightMarker> speakingFlightWaypointProjectionResults = new();
        private readonly List<OrreryFlightRouteSegment> speakingFlightRouteSegments = new();
        private readonly List<OrreryFlightMarker> hoverFlightWaypointProjectionResults = new();
        private readonly List<OrreryFlightRouteSegment> hoverFlightRouteSegments = new();
        private readonly List<FlightVisualizationSnapshot> flightMarkerSnapshotBuffer = new();
        private readonly Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker> flightMarkerProjectionBuffer = new();
        private readonly OrreryFlightSnapshotAuthority flightSnapshotAuthority = new(0L);

        /// <summary>
        /// Creates no graphics resources. The session and buffer appear on the first
        /// SetLayoutBounds, or on the first Render through EnsureCurrentTarget. A null snapshot
        /// becomes LargeStatusOrrerySnapshot.Empty and a null clock becomes the system clock.
        /// </summary>
        internal LargeStatusOrreryPageRenderSession(Display display, OrrerySystem model, LargeStatusOrrerySnapshot snapshot, IOrreryClock? clock = null)
        {
            this.display = display ?? throw new ArgumentNullException(nameof(display));
            this.model = model ?? throw new ArgumentNullException(nameof(model));
            this.snapshot = snapshot ?? LargeStatusOrrerySnapshot.Empty;
            this.clock = clock ?? SystemOrreryClock.Instance;
        }

        internal OrreryRenderSession? RenderSession => renderSession;

        /// <summary>
        /// Reports 0 when no session exists, so callers can compare generations without a null
        /// check.
        /// </summary>
        long ILargeStatusOrreryPageBodyHitTester.BodyGeneration => renderSession?.BodyGeneration ?? 0L;

        /// <summary>
        /// Returns false with a null body whenever there is no live session. Otherwise it defers to
        /// the session's own hit test.
        /// </summary>
        bool ILargeStatusOrreryPageBodyHitTester.TryGetRenderedBodyAtPoint(float x, float y, out OrreryDrawBody body)
        {
            if (renderSession == null || renderSession.IsDisposed)
            {
                body = null!;
                return false;
            }

            return renderSession.TryGetRenderedBodyAtPoint(x, y, out body);
        }

        internal static OrreryRenderStyle RenderStyle => FixedRenderStyle;

        /// <summary>
        /// The preset hint is Optimal for every snapshot. The snapshot argument does not affect the
        /// result.
        /// </summary>
        internal static OrreryFramingPreset ResolveFramingPreset(LargeStatusOrrerySnapshot snapshot)
        {
            return OrreryFramingPreset.Optimal;
        }

        /// <summary>
        /// A null on either side counts as a change. Framing identities are compared ordinally, so
        /// with the same mode, "Earth" against "earth" counts as a change.
        /// </summary>
        internal static bool HasFramingChanged(LargeStatusOrrerySnapshot? previous, LargeStatusOrrerySnapshot? next)
        {
            return previous == null
                || next == null
                || previous.FramingMode != next.FramingMode
                || !string.Equals(previous.FramingIdentity, next.FramingIdentity, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds or adjusts the render target for the new bounds first, then refreshes the model.
        /// Any model refresh therefore refits against the new viewport.
        /// </summary>
        public void SetLayoutBounds(RectangleF bounds)
        {
            ExecuteSynchronized(() =>
            {
                SetLayoutBoundsCore(bounds);
                RefreshModelAndScaleIfNeeded();
            });
        }

        /// <summary>
        /// Returns false, keeping the old snapshot, when the new snapshot describes a different
        /// model.
        /// </summary>
        public bool UpdateSnapshot(LargeStatusOrrerySnapshot nextSnapshot)
        {
            var updated = false;
            ExecuteSynchronized(() => updated = UpdateSnapshotCore(nextSnapshot));
            return updated;
        }

        /// <summary>
        /// The framing comparison must run before the assignment, because it compares the stored
        /// snapshot with the incoming one. The transition is only started when a session exists.
        /// Without one, the new framing is applied later by ReconcileBodyRadiusScaleAndApplyFraming
        /// when the session is built.
        /// </summary>
        private bool UpdateSnapshotCore(LargeStatusOrrerySnapshot nextSnapshot)
        {
            EnsureNotDisposed();
            if (!snapshot.HasSameModelIdentity(nextSnapshot))
            {
                return false;
            }


            var framingChanged = HasFramingChanged(snapshot, nextSnapshot);

            if (renderSession != null && framingChanged)
            {
                renderSession.BeginFramingTransition(
                    ResolveFramingPreset(nextSnapshot),
                    nextSnapshot.FramingMode,
                    nextSnapshot.ClosestBodyId64,
                    nextSnapshot.ClosestBodyId,
                    nextSnapshot.ClosestBodyName,
                    TimeProvider.NowToAppTicks());
            }

            snapshot = nextSnapshot;
            return true;
        }

        private void SetLayoutBoundsCore(RectangleF bounds)
        {
            EnsureNotDisposed();
            layoutBounds = bounds;
            // Width and height that are NaN, infinite or not positive become 1, so the provider
            // and buffer are never sized at zero.
            var rawWidth = SanitizeDimension(bounds.Width);
            var rawHeight = SanitizeDimension(bounds.Height);

            // First-construction path, also taken after a failed replacement or disposal of the
            // session. The session starts from the FullSystem preset, and the snapshot's framing
            // is then applied by ReconcileBodyRadiusScale.
            if (renderSession == null || renderSession.IsDisposed)
            {
                var oldBuffer = renderBuffer;
                var constructed = false;
                try
                {
                    // CreateProvider has already stored the new buffer and display target at this
                    // point. The finally block below must therefore clear them if the session
                    // constructor or the refit throws.
                    var createdProvider = CreateProvider(rawWidth, rawHeight);

                    renderSession = new OrreryRenderSession(
                        model,
                        createdProvider,
                        clock,
                        PanelFitMargin,
                        FixedRenderStyle,
                        framingPreset: OrreryFramingPreset.FullSystem);
                    ReconcileBodyRadiusScale(snapshot, refitCamera: true);
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        // Dispose of the buffer from before this attempt in both outcomes.
                        // ResetAfterFailedTargetReplacement deliberately skips previousBuffer,
                        // leaving it to this line.
                        ResetAfterFailedTargetReplacement(oldBuffer);
                    }

                    oldBuffer?.Dispose();
                }

                lastDisplayAvailable = renderSession.GraphicsProvider.IsDisplayAvailable;
                return;
            }

            // Change detection for an existing session. displayBecameAvailable is simply the
            // provider's current availability. displayBecameReady is true only when it is now
            // available and was not at the last check.
            var oldProvider = renderSession.GraphicsProvider;
            var displayTargetChanged = !ReferenceEquals(displayTarget, display.RenderTarget);
            var displayBecameAvailable = oldProvider.IsDisplayAvailable;
            var displayBecameReady = displayBecameAvailable && !lastDisplayAvailable;
            // Compares integer ceilings, not raw floats. For example, widths of 239.2 and 239.9
            // both map to 240, so moving between them takes the early return and rebuilds nothing.
            var dimensionsChanged = oldProvider.Width != GetProviderDimension(rawWidth) ||
                                    oldProvider.Height != GetProviderDimension(rawHeight);

            // Nothing relevant changed, so only record availability for the next comparison.
            if (!displayTargetChanged && !displayBecameReady && !dimensionsChanged)
            {
                lastDisplayAvailable = displayBecameAvailable;
                return;
            }

            var oldBufferForReplacement = renderBuffer;
            var targetReplaced = false;
            try
            {
                // A fresh provider and buffer are made in every case. A replaced or newly ready
                // target needs a full Rebuild against the new device target. A pure size change
                // only moves the viewport onto the new provider.
                var replacementProvider = CreateProvider(rawWidth, rawHeight);

                if (displayTargetChanged || displayBecameReady)
                {
                    renderSession.Rebuild(model, replacementProvider, clock, style: FixedRenderStyle);
                }
                else if (dimensionsChanged)
                {
                    renderSession.SetViewport(replacementProvider.Width, replacementProvider.Height, replacementProvider);
                }

                // Refit after either path, because the body radius scale and camera depend on the
                // viewport size.
                ReconcileBodyRadiusScale(snapshot, refitCamera: true);
                lastDisplayAvailable = replacementProvider.IsDisplayAvailable;
                targetReplaced = true;
            }
            finally
            {
                if (!targetReplaced)
                {
                    ResetAfterFailedTargetReplacement(oldBufferForReplacement);
                }

                oldBufferForReplacement?.Dispose();
            }

            // Read back from the session's current provider after the finally block, so the stored
            // flag matches whatever provider the session actually ended up with.
            lastDisplayAvailable = renderSession.GraphicsProvider.IsDisplayAvailable;
        }

        /// <summary>
        /// Drawing happens under the display's synchronization, the same lock that layout and
        /// snapshot changes take.
        /// </summary>
        public void Render(Vector2 origin, long ticksInScene)
        {
            ExecuteSynchronized(() => RenderCore(origin, ticksInScene));
        }

        /// <summary>
        /// The three explicit interface members below forward to the private implementations
        /// without taking the display lock themselves.
        /// </summary>
        void ILargeStatusOrreryPageFlightOverlayTarget.SetFlightOverlay(
            IReadOnlyList<FlightVisualizationSnapshot> snapshots,
            NavigationSystemIdentity systemIdentity,
            string? speakingFlightIdentity,
            string? speakingFlightInstanceId,
            string? hoveredFlightInstanceId)
        {
            SetFlightOverlay(snapshots, systemIdentity, speakingFlightIdentity, speakingFlightInstanceId, hoveredFlightInstanceId);
        }

        void ILargeStatusOrreryPageFlightOverlayTarget.ClearFlightOverlay()
        {
            ClearFlightOverlay();
        }

        bool ILargeStatusOrreryPageFlightOverlayTarget.TryGetFlightCallsignAtPoint(
            float x,
            float y,
            out OrreryFlightMarker marker)
        {
            return TryGetFlightCallsignAtPoint(x, y, out marker);
        }

        /// <summary>
        /// Order matters here. UpdateFlightMarkerProjection fills flightMarkerRenderedBodies and
        /// flightMarkerProjectionResults, and the callout selection and both route projections read
        /// them. The session then receives all six lists in one presentation.
        /// </summary>
        private void SetFlightOverlay(
            IReadOnlyList<FlightVisualizationSnapshot> snapshots,
            NavigationSystemIdentity systemIdentity,
            string? speakingFlightIdentity,
            string? speakingFlightInstanceId,
            string? hoveredFlightInstanceId)
        {
            EnsureNotDisposed();
            // Without a live session the call is ignored, and any overlay already held by an
            // earlier session is not touched here.
            if (renderSession == null || renderSession.IsDisposed)
            {
                return;
            }

            // Uses a raw Stopwatch timestamp, unlike the frame code, which uses TimeProvider app
            // ticks.
            flightSnapshotAuthority.SetRenderRequestedTicks(Stopwatch.GetTimestamp());
            UpdateFlightMarkerProjection(snapshots, systemIdentity, speakingFlightIdentity);
            OrreryFlightCalloutSelector.SelectInto(
                flightMarkerProjectionResults,
                speakingFlightInstanceId,
                MaximumCurrentFlightCallouts,
                flightMarkerCalloutProjectionResults);
            OrreryCurrentFlightMarkerProjection.ProjectSpeakingRouteInto(
                snapshots ?? Array.Empty<FlightVisualizationSnapshot>(),
                systemIdentity,
                flightMarkerRenderedBodies,
                speakingFlightInstanceId,
                speakingFlightWaypointProjectionResults,
                speakingFlightRouteSegments,
                flightSnapshotAuthority);
            OrreryCurrentFlightMarkerProjection.ProjectHoverRouteInto(
                snapshots ?? Array.Empty<FlightVisualizationSnapshot>(),
                systemIdentity,
                flightMarkerRenderedBodies,
                hoveredFlightInstanceId,
                hoverFlightWaypointProjectionResults,
                hoverFlightRouteSegments,
                flightSnapshotAuthority);
            // Scales route strokes with panel height relative to 240 pixels, with a floor of 0.75.
            // A height of 480 gives a scale of 2 and a route width of 4. A height of 120 gives
            // 0.5, which is raised to 0.75, for a route width of 1.5.
            var routeScale = MathF.Max(0.75f, renderSession.GraphicsProvider.Height / 240f);
            renderSession.SetFlightOverlay(new OrreryFlightOverlayPresentation(
                flightMarkerProjectionResults,
                flightMarkerCalloutProjectionResults,
                speakingFlightWaypointProjectionResults,
                speakingFlightRouteSegments,
                hoverFlightWaypointProjectionResults,
                hoverFlightRouteSegments,
                2f * routeScale,
                routeScale));
        }

        /// <summary>
        /// Clears the local projection buffers even when no session exists, so a later
        /// SetFlightOverlay starts from empty lists.
        /// </summary>
        private void ClearFlightOverlay()
        {
            EnsureNotDisposed();
            flightSnapshotAuthority.Clear();
            flightMarkerProjectionResults.Clear();
            flightMarkerCalloutProjectionResults.Clear();
            speakingFlightWaypointProjectionResults.Clear();
            speakingFlightRouteSegments.Clear();
            hoverFlightWaypointProjectionResults.Clear();
            hoverFlightRouteSegments.Clear();
            renderSession?.ClearFlightOverlay();
        }

        /// <summary>
        /// Returns false when there is no live session. The marker is null in that case.
        /// </summary>
        private bool TryGetFlightCallsignAtPoint(float x, float y, out OrreryFlightMarker marker)
        {
            EnsureNotDisposed();
            marker = null!;
            return renderSession != null && !renderSession.IsDisposed && renderSession.TryGetFlightCallsignAtPoint(x, y, out marker);
        }

        /// <summary>
        /// Rebuilds the rendered-port index in four stages. First it collects body positions. Then
        /// it maps stations to host bodies. Then it picks one waypoint per port from all flight
        /// plans. Finally it places each port, canonical small ports first. All marker projection
        /// then runs against the combined body-and-port index.
        /// </summary>
        private void UpdateFlightMarkerProjection(
            IReadOnlyList<FlightVisualizationSnapshot>? snapshots,
            NavigationSystemIdentity systemIdentity,
            string? speakingFlightIdentity)
        {
            var visualizationSnapshots = snapshots ?? Array.Empty<FlightVisualizationSnapshot>();
            // The null-forgiving operator relies on SetFlightOverlay, the only caller, having
            // already returned when no session exists.
            renderSession!.PopulateRenderedBodyPositions(flightMarkerBodyPositions);
            flightMarkerPortPositions.Clear();
            flightMarkerStationHosts.Clear();
            flightMarkerPortIdentities.Clear();
            canonicalFlightWaypoints.Clear();
            fallbackFlightWaypoints.Clear();

            foreach (var station in model.StationTopologySnapshot)
            {
                if (station == null)
                {
                    continue;
                }

                // The port name falls back from Name to RealName to CarrierName, skipping any that
                // are null or whitespace.
                var portIdentity = new NavigationPortIdentity(
                    station.Id,
                    !string.IsNullOrWhiteSpace(station.Name)
                        ? station.Name
                        : !string.IsNullOrWhiteSpace(station.RealName)
                            ? station.RealName
                            : station.CarrierName);
                // The first station with a given port identity whose host is known wins. A station
                // whose host was unknown stores nothing, so a later duplicate can still supply the
                // host.
                if (!portIdentity.IsKnown || flightMarkerStationHosts.ContainsKey(portIdentity))
                {
                    continue;
                }

                // A non-positive Id64 is passed as null, leaving the body ID and name to identify
                // the host.
                var hostIdentity = station.Body is Body body
                    ? new NavigationBodyIdentity(body.Id64 <= 0L ? null : body.Id64, body.BodyId, body.Name)
                    : NavigationBodyIdentity.Empty;
                if (hostIdentity.IsKnown)
                {
                    flightMarkerStationHosts[portIdentity] = hostIdentity;
                }
            }

            // Every known port identity from every leg of every plan is recorded. Each port's
            // first canonical-small waypoint and first other waypoint are kept separately. A port
            // therefore lands in at least one of the two maps.
            foreach (var snapshot in visualizationSnapshots)
            {
                if (snapshot?.FlightPlan?.Legs == null)
                {
                    continue;
                }

                foreach (var waypoint in snapshot.FlightPlan.Legs.SelectMany(leg => leg?.Waypoints ?? Array.Empty<FlightPlanWaypoint>()))
                {
                    if (waypoint?.PortIdentity is not { IsKnown: true } portIdentity)
                    {
                        continue;
                    }

                    flightMarkerPortIdentities.Add(portIdentity);
                    if (OrreryFlightMarkerProjection.IsCanonicalSmallPortRole(waypoint.PortRole))
                    {
                        if (!canonicalFlightWaypoints.ContainsKey(portIdentity))
                        {
                            canonicalFlightWaypoints.Add(portIdentity, waypoint);
                        }
                    }
                    else if (!fallbackFlightWaypoints.ContainsKey(portIdentity))
                    {
                        fallbackFlightWaypoints.Add(portIdentity, waypoint);
                    }
                }
            }

            // The first Update loads bodies only, so that the host lookups in
            // TryCreateRenderedFlightPortPosition can resolve positions before any ports exist.
            flightMarkerRenderedBodies.Update(flightMarkerBodyPositions);
            // Canonical-small waypoints take priority. A port that has both kinds is placed only
            // from its canonical waypoint.
            foreach (var entry in canonicalFlightWaypoints)
            {
                if (TryCreateRenderedFlightPortPosition(entry.Key, entry.Value, isCanonicalSmall: true, out var renderedPort))
                {
                    flightMarkerPortPositions.Add(renderedPort);
                }
            }


            // Ports without a canonical waypoint are placed from their fallback waypoint. Ports
            // that cannot be placed are left out of the index.
            foreach (var portIdentity in flightMarkerPortIdentities)
            {
                if (canonicalFlightWaypoints.ContainsKey(portIdentity))
                {
                    continue;
                }

                fallbackFlightWaypoints.TryGetValue(portIdentity, out var waypoint);
                if (TryCreateRenderedFlightPortPosition(portIdentity, waypoint, isCanonicalSmall: false, out var renderedPort))
                {
                    flightMarkerPortPositions.Add(renderedPort);
                }
            }

            // Second Update, now including the ports, which marker aggregation needs to anchor
            // markers at stations.
            flightMarkerRenderedBodies.Update(flightMarkerBodyPositions, flightMarkerPortPositions);

            // Cleared on every update, so an empty snapshot list leaves no markers from a previous
            // call.
            flightMarkerProjectionResults.Clear();
            if (visualizationSnapshots.Count > 0)
            {
                OrreryCurrentFlightMarkerProjection.AggregateAllInto(
                    visualizationSnapshots,
                    systemIdentity,
                    flightMarkerRenderedBodies,
                    speakingFlightIdentity,
                    flightMarkerProjectionResults,
                    flightMarkerSnapshotBuffer,
                    flightMarkerProjectionBuffer,
                    flightSnapshotAuthority);
            }
        }

        /// <summary>
        /// Places a port by the first rule that succeeds. A canonical small port sits on its host
        /// body. Otherwise a finite waypoint position is projected relative to the main star.
        /// Failing that, the port sits on the host body. Returns false when none apply or the
        /// waypoint is null.
        /// </summary>
        private bool TryCreateRenderedFlightPortPosition(
            NavigationPortIdentity portIdentity,
            FlightPlanWaypoint? waypoint,
            bool isCanonicalSmall,
            out OrreryRenderedPortPosition renderedPort)
        {
            renderedPort = default;
            if (waypoint == null)
            {
                return false;
            }

            // The waypoint's own anchor body takes precedence over the host taken from the station
            // topology.
            var hostIdentity = waypoint.AnchorBodyIdentity
                ?? (flightMarkerStationHosts.TryGetValue(portIdentity, out var resolvedHostIdentity)
                    ? resolvedHostIdentity
                    : NavigationBodyIdentity.Empty);
            var hostPosition = Vector3.Zero;
            var hostRadius = 0f;
            var hostFound = hostIdentity.IsKnown
                && flightMarkerRenderedBodies.TryGetPosition(hostIdentity, out hostPosition, out hostRadius);

            // A canonical small port whose host isn't rendered falls through to the
            // waypoint-position rule. At that point it can no longer land on a host body.
            if (isCanonicalSmall && hostFound)
            {
                renderedPort = new OrreryRenderedPortPosition(
                    portIdentity,
                    hostPosition,
                    waypoint.IsApproximate,
                    "canonical-small-host",
                    waypoint.Id,
                    waypoint.Name,
                    waypoint.Role,
                    isCanonicalSmall: true,
                    hostBodyPosition: hostPosition,
                    hostRadius: hostRadius);
                return true;
            }

            if (waypoint.Position is NavigationPosition navigationPosition
                && navigationPosition.IsFinite)
            {
                // Positions are projected relative to the main star when one is rendered, and
                // relative to the origin otherwise.
                var mainStarPosition = flightMarkerRenderedBodies.TryGetMainStarPosition(out var starPosition)
                    ? starPosition
                    : Vector3.Zero;
                var projectedPosition = OrreryScreen.ProjectStationPosition(
                    new OrreryPosition(
                        navigationPosition.XLightSeconds,
                        navigationPosition.YLightSeconds,
                        navigationPosition.ZLightSeconds),
                    mainStarPosition,
                    out var isProximityAnchored);
                if (FiniteValueHelper.IsFinite(projectedPosition))
                {
                    // The source tag records whether the projection anchored the port by proximity
                    // or used the waypoint's own coordinates. The host position and radius are
                    // attached only when the host was found.
                    var renderPositionSource = isProximityAnchored
                        ? "fallback-center"
                        : "waypoint-position";
                    renderedPort = new OrreryRenderedPortPosition(
                        portIdentity,
                        projectedPosition,
                        waypoint.IsApproximate,
                        renderPositionSource,
                        waypoint.Id,
                        waypoint.Name,
                        waypoint.Role,
                        isCanonicalSmall,
                        hostBodyPosition: hostFound ? hostPosition : null,
                        hostRadius: hostFound ? hostRadius : null);
                    return true;
                }
            }

            // Used when the waypoint has no finite position, or when its projection was not
            // finite.
            if (hostFound)
            {
                renderedPort = new OrreryRenderedPortPosition(
                    portIdentity,
                    hostPosition,
                    waypoint.IsApproximate,
                    "host-body",
                    waypoint.Id,
                    waypoint.Name,
                    waypoint.Role,
                    isCanonicalSmall,
                    hostBodyPosition: hostPosition,
                    hostRadius: hostRadius);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The sequence is: make sure the target is current, refresh the model, sample the frame,
        /// and re-sample after any adaptive framing change. An unchanged frame is blitted from the
        /// cache. A changed frame is redrawn into the buffer and blitted, and the session accepts
        /// it only after both steps succeed.
        /// </summary>
        private void RenderCore(Vector2 origin, long ticksInScene)
        {
            EnsureNotDisposed();
            // This may create or rebuild the session and buffer, so the locals below are read only
            // afterwards.
            EnsureCurrentTarget();
            RefreshModelAndScaleIfNeeded();

            if (renderSession == null || !FiniteValueHelper.IsFinite(origin) || !display.IsAvailable)
            {
                return;
            }

            var provider = renderSession.GraphicsProvider;
            var renderTarget = display.RenderTarget;
            var buffer = renderBuffer;

            if (renderTarget == null || renderTarget.IsDisposed || buffer == null || buffer.IsDisposed || !provider.IsDisplayAvailable)
            {
                return;
            }

            var nowTicks = TimeProvider.NowToAppTicks();
            // If adaptive framing starts a camera transition, the frame is sampled again so the
            // redraw reflects the new pose at the same nowTicks.
            var frameResult = renderSession.SampleVisibleFrame(nowTicks);
            if (renderSession.TryEvaluateAdaptiveFraming(
                    nowTicks,
                    out _,
                    out var adaptiveFramingPose))
            {
                renderSession.BeginAdaptiveFramingTransition(
                    adaptiveFramingPose,
                    nowTicks);
                frameResult = renderSession.SampleVisibleFrame(nowTicks);
            }

            // An unchanged frame normally reuses the cached bitmap. If that blit fails, the cached
            // bitmap is missing, so the code falls through and forces a redraw.
            if (frameResult == OrreryFrameChangeResult.None
                && DrawCachedFrame(renderTarget, origin, provider))
            {
                return;
            }

            if (frameResult == OrreryFrameChangeResult.None)
            {
                // Invalidating makes the next sample report a change, so the buffer is repainted
                // rather than leaving the panel blank.
                renderSession.Invalidate();
                frameResult = renderSession.SampleVisibleFrame(nowTicks);
            }

            if (frameResult == OrreryFrameChangeResult.None)
            {
                return;
            }

            var cachedFramePublished = false;
            try
            {
                buffer.BeginDraw();
                var clipPushed = false;
                try
                {
                    // Each redraw clears the buffer to the display's offscreen background colour
                    // before the clip is pushed.
                    buffer.Clear(display.BackgroundColorForOffscreenRendering);

                    // Keep the offscreen camera square. Clipping the render-buffer bitmap to the
                    // visible rectangle prevents a wide orbit rim from pouring over the rest of
                    // the emulated display.
                    buffer.PushAxisAlignedClip(
                        new RawRectangleF(
                            0,
                            0,
                            provider.Width,
                            provider.Height),
                        SharpDX.Direct2D1.AntialiasMode.PerPrimitive);
                    clipPushed = true;

                    // Reports whether the session produced a frame worth publishing. False skips
                    // the blit and marks publication as failed.
                    cachedFramePublished = renderSession.RenderSampledFrame(nowTicks);
                }
                finally
                {
                    try
                    {
                        if (clipPushed)
                        {
                            buffer.PopAxisAlignedClip();
                        }
                    }
                    finally
                    {
                        // Do not bypass this close on a throw.
                        buffer.EndDraw();
                    }
                }
            }
            catch (SharpDX.SharpDXException)
            {
                renderSession.MarkPublicationFailed();
                throw;
            }
            catch (ObjectDisposedException)
            {
                renderSession.MarkPublicationFailed();
                throw;
            }

            if (!cachedFramePublished)
            {
                renderSession.MarkPublicationFailed();
                return;
            }

            try
            {
                // A failed blit after a successful buffer draw also counts as a failed
                // publication.
                if (!DrawCachedFrame(renderTarget, origin, provider))
                {
                    renderSession.MarkPublicationFailed();
                    return;
                }
            }
            catch (SharpDX.SharpDXException)
            {
                renderSession.MarkPublicationFailed();
                throw;
            }
            catch (ObjectDisposedException)
            {
                renderSession.MarkPublicationFailed();
                throw;
            }
            // Reached only when both the buffer draw and the blit to the display succeeded.
            renderSession.AcceptPublishedFrame();
        }

        /// <summary>
        /// Blits the buffer's bitmap at origin, clipped to the provider size. It returns false
        /// without drawing when the buffer or its bitmap is missing or disposed.
        /// </summary>
        private bool DrawCachedFrame(
            SharpDX.Direct2D1.RenderTarget renderTarget,
            Vector2 origin,
            IOrreryGraphicsProvider provider)
        {
            var buffer = renderBuffer;
            if (buffer == null || buffer.IsDisposed)
            {
                return false;
            }

            var bitmap = buffer.Bitmap;
            if (bitmap == null || bitmap.IsDisposed)
            {
                return false;
            }

            var previousTransform = (Matrix3x2)renderTarget.Transform;
            var transformChanged = false;
            try
            {
                // The translation is applied before the target's existing transform. With origin
                // (10, 20), buffer pixel (0, 0) lands at (10, 20) in the caller's coordinate
                // space, and the clip below is expressed in buffer coordinates.
                renderTarget.Transform = Matrix3x2.Translation(origin) * previousTransform;
                renderTarget.PushAxisAlignedClip(
                    new RawRectangleF(0, 0, provider.Width, provider.Height),
                    SharpDX.Direct2D1.AntialiasMode.PerPrimitive);
                // Set only after the clip push succeeds, so the finally block pops only a clip
                // that was actually pushed. The transform is restored either way.
                transformChanged = true;
                renderTarget.DrawBitmap(
                    bitmap,
                    new RawRectangleF(0, 0, provider.Width, provider.Height),
                    1f,
                    SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
                return true;
            }
            finally
            {
                try
                {
                    if (transformChanged)
                    {
                        renderTarget.PopAxisAlignedClip();
                    }
                }
                finally
                {
                    renderTarget.Transform = previousTransform;
                }
            }
        }

        /// <summary>
        /// Safe to call more than once. Later calls return at once because of the disposed flag.
        /// </summary>
        public void Dispose()
        {
            ExecuteSynchronized(DisposeCore);
        }

        private void DisposeCore()
        {
            if (disposed)
            {
                return;
            }

            // Set first, so any later public call fails in EnsureNotDisposed even if a dispose
            // below throws.
            disposed = true;
            renderSession?.Dispose();
            renderSession = null;
            renderBuffer?.Dispose();
            renderBuffer = null;
            displayTarget = null;
            flightSnapshotAuthority.Clear();
            flightMarkerBodyPositions.Clear();
            flightMarkerPortPositions.Clear();
            flightMarkerStationHosts.Clear();
            flightMarkerPortIdentities.Clear();
            canonicalFlightWaypoints.Clear();
            fallbackFlightWaypoints.Clear();
            flightMarkerProjectionResults.Clear();
            flightMarkerCalloutProjectionResults.Clear();
            speakingFlightWaypointProjectionResults.Clear();
            speakingFlightRouteSegments.Clear();
            hoverFlightWaypointProjectionResults.Clear();
            hoverFlightRouteSegments.Clear();
            flightMarkerSnapshotBuffer.Clear();
            flightMarkerProjectionBuffer.Clear();
        }

        private OrreryCameraPose? ReconcileBodyRadiusScale(LargeStatusOrrerySnapshot targetSnapshot, bool refitCamera)
        {
            return ReconcileBodyRadiusScaleAndApplyFraming(renderSession, targetSnapshot, refitCamera);
        }

        /// <summary>
        /// Returns null and changes nothing when there is no live session. Otherwise it reconciles
        /// the body radius scale against the FullSystem preset. It then applies the snapshot's
        /// framing mode, locked body and preset hint, treating a null snapshot as Empty, and
        /// returns the pose from the reconcile step.
        /// </summary>
        internal static OrreryCameraPose? ReconcileBodyRadiusScaleAndApplyFraming(
            OrreryRenderSession? targetSession,
            LargeStatusOrrerySnapshot targetSnapshot,
            bool refitCamera)
        {
            if (targetSession == null || targetSession.IsDisposed)
            {
                return null;
            }

            var pose = targetSession.ReconcileBodyRadiusScale(OrreryFramingPreset.FullSystem, refitCamera);
            var normalizedSnapshot = targetSnapshot ?? LargeStatusOrrerySnapshot.Empty;
            // Always converge the cached framing snapshot once a live session exists.
            var targetMode = normalizedSnapshot.FramingMode;
            var lockedId = normalizedSnapshot.ClosestBodyId64;
            var lockedLegacyId = normalizedSnapshot.ClosestBodyId;
            var lockedName = normalizedSnapshot.ClosestBodyName;
            var presetHint = ResolveFramingPreset(normalizedSnapshot);
            targetSession.SetFraming(targetMode, lockedId, lockedLegacyId, lockedName, presetHint);
            return pose;
        }

        /// <summary>
        /// Only a model that actually changed triggers a refit of scale and camera.
        /// </summary>
        private void RefreshModelAndScaleIfNeeded()
        {
            if (renderSession != null && renderSession.RefreshModelIfNeeded())
            {
                ReconcileBodyRadiusScale(snapshot, refitCamera: true);
            }
        }

        /// <summary>
        /// Delegates to OrreryBodyScalePolicy.CalculateScale. targetSnapshot does not affect the
        /// result.
        /// </summary>
        internal static float ResolveBodyRadiusScale(LargeStatusOrrerySnapshot targetSnapshot, OrreryDrawBody root, float viewportWidth, float viewportHeight, OrreryCameraPose baselinePose, Vector3 cameraRotation = default)
        {
            return OrreryBodyScalePolicy.CalculateScale(root, viewportWidth, viewportHeight, baselinePose, cameraRotation);
        }

        /// <summary>
        /// The buffer is created only when the display is available and its target is live. It is
        /// sized to the integer ceiling of the bounds, while the provider keeps the raw float size.
        /// Without a buffer, the provider is given the display target itself.
        /// </summary>
        private OrreryGraphicsProvider CreateProvider(float width, float height)
        {
            var target = display.RenderTarget;
            SharpDX.Direct2D1.BitmapRenderTarget? buffer = null;
            if (display.IsAvailable && target != null && !target.IsDisposed)
            {
                buffer = new SharpDX.Direct2D1.BitmapRenderTarget(
                    target,
                    SharpDX.Direct2D1.CompatibleRenderTargetOptions.None,
                    new SharpDX.Size2F(GetProviderDimension(width), GetProviderDimension(height)));
            }

            var provider = new OrreryGraphicsProvider(display, buffer ?? target!, width, height)
            {
                OrbitLineColor = FixedRenderStyle.OrbitLineColor,
                OrbitLineLength = FixedRenderStyle.OrbitLineLength,
                RingStepSize = FixedRenderStyle.RingStepSize
            };
            // Storing these before the caller has finished using the provider is why every caller
            // resets state in a finally block when its rebuild fails.
            renderBuffer = buffer;
            displayTarget = target;
            return provider;
        }

        /// <summary>
        /// With no live session, this falls back to a full SetLayoutBoundsCore using the last known
        /// bounds.
        /// </summary>
        private void EnsureCurrentTarget()
        {
            if (renderSession == null || renderSession.IsDisposed)
            {
                SetLayoutBoundsCore(layoutBounds);
                return;
            }

            var current = display.RenderTarget;
            var provider = renderSession.GraphicsProvider;
            var displayAvailable = provider.IsDisplayAvailable;
            // Rebuilds when the display swapped its target, when the display has just become
            // available, or when the buffer is gone while the display could host one again.
            var bufferMissing = renderBuffer == null || renderBuffer.IsDisposed;
            if (!ReferenceEquals(displayTarget, current) ||
                (displayAvailable && !lastDisplayAvailable) ||
                (bufferMissing && display.IsAvailable && current != null && !current.IsDisposed))
            {
                var oldBuffer = renderBuffer;
                var replacementRenderer = false;
                try
                {
                    var createdProvider = CreateProvider(
                        SanitizeDimension(layoutBounds.Width),
                        SanitizeDimension(layoutBounds.Height));
                    renderSession.Rebuild(model, createdProvider, clock, style: FixedRenderStyle);
                    ReconcileBodyRadiusScale(snapshot, refitCamera: true);
                    lastDisplayAvailable = createdProvider.IsDisplayAvailable;
                    replacementRenderer = true;
                }
                finally
                {
                    if (!replacementRenderer)
                    {
                        ResetAfterFailedTargetReplacement(oldBuffer);
                    }

                    oldBuffer?.Dispose();
                }
                return;
            }

            // No rebuild was needed, so only track availability for the next call.
            lastDisplayAvailable = displayAvailable;
        }

        private void ResetAfterFailedTargetReplacement(SharpDX.Direct2D1.BitmapRenderTarget? previousBuffer)
        {
            // CreateProvider publishes the replacement buffer before the renderer has
            // proved that it can reference the replacement provider. Drop the whole
            // target state instead of leaving displayTarget and renderBuffer from
            // different generations for the next EnsureCurrentTarget comparison.
            renderSession?.Dispose();
            // Clears session, buffer, display target and availability together, so the next
            // EnsureCurrentTarget sees a null session and performs a full reconstruction.
            renderSession = null;
            var failedBuffer = renderBuffer;
            renderBuffer = null;
            displayTarget = null;
            lastDisplayAvailable = false;
            // The previous buffer is skipped because every caller disposes it in its own finally
            // block. Disposing it here too would dispose it twice.
            if (failedBuffer != null && !ReferenceEquals(failedBuffer, previousBuffer))
            {
                failedBuffer.Dispose();
            }
        }

        /// <summary>
        /// For example, -5 becomes 1, NaN becomes 1 and 12.5 stays 12.5.
        /// </summary>
        private static float SanitizeDimension(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 1f : value;
        }

        /// <summary>
        /// Rounds up so the buffer covers fractional bounds. 12.2 becomes 13, and 3e9 is clamped to
        /// int.MaxValue instead of overflowing the cast.
        /// </summary>
        private static int GetProviderDimension(float value)
        {
            var sanitized = Math.Ceiling(SanitizeDimension(value));
            return (int)Math.Min(int.MaxValue, sanitized);
        }

        /// <summary>
        /// Checked at the start of every core operation except DisposeCore, which uses the flag for
        /// idempotence instead.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(LargeStatusOrreryPageRenderSession));
            }
        }

        private void ExecuteSynchronized(Action action)
        {
            display.ExecuteSynchronized(action);
        }
    }
}
