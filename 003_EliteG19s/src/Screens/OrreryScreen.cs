/*
 * Flight traffic from the subscribed traffic manager is drawn as an overlay on the orrery in this
 * part of the screen. Traffic-manager events only set a dirty flag and queue one coalesced action
 * on the UI-thread queue. The refresh then runs under the screen lock: it collects rendered body
 * positions, resolves station ports, and projects flight snapshots into markers, callouts and
 * speaking and hover routes. It also decides whether the talking flight owns the camera, and hands
 * the result to the render session. Body positions must be published before ports are resolved,
 * because port placement reads them back.
 */
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        public const string NAME = "Orrery";

        private float height;
        private float width;
        private bool isSwitchingSystem;
        private StarSystem newSystem;
        private OrrerySystem newOrrerySystem;
        private bool newSystemJumped;
        private bool newBodyFound;
        private string newBodyName;
        private OrreryRenderSession renderSession;
        private MeThreeD.Camera camera;
        private OrrerySystem orrerySystem;
        private OrreryGraphicsProvider orreryGraphicsProvider;
        private LinkedList<OrreryDrawBody> bodiesLinkedList;
        private LinkedListNode<OrreryDrawBody> currentHighlightedBody;
        private long nextHighlightSwitchTicks;
        /// <summary>
        /// Argument 1 is formatted as a grouped integer followed by the light-second unit; the
        /// no-break spaces keep the glyph, number and unit together if the title wraps.
        /// </summary>
        private const string titleTemplateLs = "{2} {0}{3} \uF124\u00A0{1:#,0}\u00A0ls";
        /// <summary>
        /// Same layout as titleTemplateLs but without the distance, so the remaining arguments
        /// shift down by one index.
        /// </summary>
        private const string titleTemplate = "{1} {0}{2}";
        private DisplayText highlightLabel;
        private DisplayText highlightDescription;
        private Brush labelBrush;
        private Dictionary<string, OrreryDrawBody> bodiesDictionary;
        private DisplayText title;
        private DisplayText noDataText;
        private string currentSystemName;
        private RoundedRectangle noDataRect;
        private Brush noDataBrush;
        private bool isMenuVisible;
        private bool isFollowingHighlight;
        private bool isTrackingTalkingFlight;
        private SharpDX.Direct2D1.Bitmap skybox;
        private bool isShowingCustomOrrery;
        private TooltipTarget bodyTooltipTarget;
        private OrreryDrawBody bodyTooltipBody;
        private bool disposedValue;
        private SpaceTrafficControl.TrafficManager subscribedTrafficManager;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked so that at most one refresh action sits in the
        /// UI-thread queue at a time.
        /// </summary>
        private int flightMarkerRefreshQueued;
        /// <summary>
        /// Tick value, in the same units as the marker sample ticks, before which an unforced
        /// refresh is skipped unless the dirty flag is set.
        /// </summary>
        private long nextFlightMarkerRefreshTicks;
        private OrreryFlightMarker speakingFlightMarker;
        private OrreryFlightMarker talkingFlightMarker;
        /// <summary>
        /// Records who currently drives the camera; clearing the flight presentation returns it to
        /// None only when the talking flight held it.
        /// </summary>
        private OrreryCameraViewOwner cameraViewOwner;
        private OrreryFlightMarkerKey? talkingFlightFramingKey;
        /// <summary>
        /// Flight whose framing was released with suppression; every release path shown here passes
        /// false and then resets this to null.
        /// </summary>
        private OrreryFlightMarkerKey? talkingFlightSuppressedKey;
        private OrreryFlightRouteFramingKey? talkingFlightRouteFramingKey;
        private string talkingFlightFlightCode;
        private bool talkingFlightFollowActive;
        /// <summary>
        /// Instance id of the flight whose route is drawn on hover; null means no hover route is
        /// projected.
        /// </summary>
        private string hoveredFlightInstanceId;
        private Vector3 cameraPosition;
        private Vector3 cameraTarget;
        private OrreryCameraViewController cameraViewController;
        private CameraDragMode cameraDragMode;
        private MouseButtons cameraDragButton;
        private System.Drawing.Point cameraDragStartLocation;
        private System.Drawing.Point cameraDragLastLocation;
        private bool cameraDragActive;
        private bool pendingCameraFocusFollowsBody;
        private OrreryCameraViewSequence cameraViewSequence;
        private bool isApplyingCameraViewSequenceStage;
        private bool adaptiveSelectionIsFullSystem;
        private OrreryFramingMode adaptiveFramingMode;
        private long? adaptiveFocalBodyId64;
        private int? adaptiveFocalBodyId;
        private string adaptiveFocalBodyName;
        private Vector3? adaptiveRequestedTarget;
        private bool adaptiveUseOrbitPlaneAwareCamera;
        private bool adaptiveFramingSuspended;
        private long descScrollAnimStartTicks;
        private long descAnimDuration;
        private float tiltAngle;
        private float yawAngle;

        internal const int RealtimeSpeed = -4;
        /// <summary>
        /// Equal to RealtimeSpeed, so a screen at its default speed is already at the realtime
        /// value.
        /// </summary>
        internal const int DefaultSpeed = -4;
        internal const int CameraDragThresholdPixels = 4;
        internal const float CameraOrbitRadiansPerPixel = 0.01f;
        internal const float CameraOrbitPoleMarginRadians = 0.01f;
        internal const float CameraDollyScale = 0.9f;

        /// <summary>
        /// Returns the display's own content opacity when it implements the overlay opacity
        /// provider, otherwise 1 for full opacity; a null display also falls through to 1 because
        /// the as-cast yields null.
        /// </summary>
        internal static float ResolveSkyboxOpacity(object display)
        {
            var opacityProvider = display as EliteG19s.OpenXR.IOverlayContentOpacityProvider;
            if (opacityProvider == null)
            {
                return 1f;
            }

            return opacityProvider.ContentOpacity;
        }

        /// <summary>
        /// Small displays cap flight callouts at 10; large displays pass null to the callout
        /// selector instead of a count.
        /// </summary>
        internal static int? ResolveFlightCalloutLimit(bool isLargeDisplay)
        {
            if (!isLargeDisplay)
            {
                return 10;
            }

            return null;
        }

        /// <summary>
        /// Queues work for the UI thread; the long handed to the action is used by callers as the
        /// render tick of the frame that runs it. A null action is dropped rather than enqueued.
        /// </summary>
        private void RunOnUiThread(Action<long> action)
        {
            if (action == null)
            {
                return;
            }

            uiThreadActions.Enqueue(action);
        }

        /// <summary>
        /// Subscribing again to the same manager is a no-op. Switching managers first detaches from
        /// the old one so handlers are never attached twice, then queues a refresh so the markers
        /// reflect the new source immediately.
        /// </summary>
        private void SubscribeToFlightVisualization()
        {
            var trafficManager = ScreenManager.SpaceTrafficManager;
            if (trafficManager == null || ReferenceEquals(subscribedTrafficManager, trafficManager))
            {
                return;
            }

            // Must precede the field assignment, because Unsubscribe reads
            // subscribedTrafficManager to know which instance to detach from.
            UnsubscribeFromFlightVisualization();
            subscribedTrafficManager = trafficManager;
            subscribedTrafficManager.OnFlightVisualizationChanged += OnFlightVisualizationChanged;
            subscribedTrafficManager.OnSpeechStart += OnTrafficSpeechChanged;
            subscribedTrafficManager.OnSpeechEnd += OnTrafficSpeechChanged;
            QueueFlightMarkerRefresh();
        }

        /// <summary>
        /// Detaches all three handlers and nulls the field; a null manager is what later makes the
        /// refresh clear the whole flight presentation.
        /// </summary>
        private void UnsubscribeFromFlightVisualization()
        {
            if (subscribedTrafficManager == null)
            {
                return;
            }

            subscribedTrafficManager.OnFlightVisualizationChanged -= OnFlightVisualizationChanged;
            subscribedTrafficManager.OnSpeechStart -= OnTrafficSpeechChanged;
            subscribedTrafficManager.OnSpeechEnd -= OnTrafficSpeechChanged;
            subscribedTrafficManager = null;
        }

        /// <summary>
        /// Event handlers never touch render state; they only mark and queue a refresh, which then
        /// runs through the UI-thread queue under the lock.
        /// </summary>
        private void OnFlightVisualizationChanged(object sender, SpaceTrafficControl.FlightVisualizationChangedEventArgs e)
        {
            QueueFlightMarkerRefresh();
        }

        private void OnTrafficSpeechChanged(object sender, SpaceTrafficControl.SpeechEventArgs e)
        {
            QueueFlightMarkerRefresh();
        }

        /// <summary>
        /// The dirty flag is always set, but only the first caller since the last run enqueues an
        /// action. For example, three speech events in a row produce one queued refresh with dirty
        /// still 1.
        /// </summary>
        private void QueueFlightMarkerRefresh()
        {
            System.Threading.Interlocked.Exchange(ref flightMarkerRefreshDirty, 1);
            if (System.Threading.Interlocked.Exchange(ref flightMarkerRefreshQueued, 1) != 0)
            {
                return;
            }

            RunOnUiThread(renderTicks =>
            {
                // Reset before refreshing so an event arriving during the refresh can queue
                // another run instead of being swallowed.
                System.Threading.Interlocked.Exchange(ref flightMarkerRefreshQueued, 0);
                if (!disposedValue)
                {
                    // Forced, so the throttle interval is bypassed; marker sampling uses the
                    // current stopwatch time while camera work uses the frame's render ticks.
                    RefreshFlightMarkers(System.Diagnostics.Stopwatch.GetTimestamp(), renderTicks, force: true);
                }
            });
            Display?.RequestRedraw();
        }

        /// <summary>
        /// Sets only the dirty flag; no action is queued, so the change is picked up by the next
        /// unforced refresh check.
        /// </summary>
        private void MarkFlightMarkerRefreshDirty()
        {
            System.Threading.Interlocked.Exchange(ref flightMarkerRefreshDirty, 1);
        }

        /// <summary>
        /// Captured before cameraViewOwner is reset below, because it decides whether adaptive
        /// framing tracking must also be reset at the end.
        /// </summary>
        private void ClearFlightMarkerPresentation()
        {
            bool clearedTalkingFlightView = cameraViewOwner == OrreryCameraViewOwner.TalkingFlight;
            if (renderSession != null && !renderSession.IsDisposed)
            {
                renderSession.ClearFlightOverlay();
            }
            // All projection, callout, waypoint and route buffers are emptied so nothing stale
            // survives into the next overlay submission.
            flightMarkerProjectionResults.Clear();
            flightMarkerCalloutProjectionResults.Clear();
            speakingFlightWaypointProjectionResults.Clear();
            speakingFlightRouteSegments.Clear();
            hoverFlightWaypointProjectionResults.Clear();
            hoverFlightRouteSegments.Clear();
            speakingFlightMarker = null;
            talkingFlightMarker = null;
            hoveredFlightInstanceId = null;
            // The release is logged before the talking-flight fields are nulled, since the log
            // needs the flight code and the route key.
            if (IsTalkingFlightFollowOnlyFramingKey(talkingFlightRouteFramingKey))
            {
                var clearedRouteFramingKey = talkingFlightRouteFramingKey;
                if (clearedRouteFramingKey.HasValue)
                {
                    LogTalkingFlightFollowOnly(
                        talkingFlightFlightCode,
                        clearedRouteFramingKey.GetValueOrDefault(),
                        isFollowingOnly: false,
                        "tracking-released");
                }
            }
            // Another owner, such as a user-driven view, keeps the camera; only the talking
            // flight's ownership is dropped.
            cameraViewOwner = cameraViewOwner == OrreryCameraViewOwner.TalkingFlight
                ? OrreryCameraViewOwner.None
                : cameraViewOwner;
            talkingFlightFramingKey = null;
            talkingFlightRouteFramingKey = null;
            talkingFlightFlightCode = null;
            talkingFlightSuppressedKey = null;
            talkingFlightFollowActive = false;
            if (clearedTalkingFlightView)
            {
                ResetAdaptiveFramingTracking();
            }
        }

        /// <summary>
        /// Negative tick values are ignored outright. An unforced call proceeds only when
        /// ShouldRefreshFlightMarkers allows it given the next due tick and the dirty flag.
        /// </summary>
        private void RefreshFlightMarkers(long markerSampleTicks, long cameraTicks, bool force = false)
        {
            if (markerSampleTicks < 0L || cameraTicks < 0L)
            {
                return;
            }

            if (!force && !ShouldRefreshFlightMarkers(
                markerSampleTicks,
                nextFlightMarkerRefreshTicks,
                System.Threading.Volatile.Read(ref flightMarkerRefreshDirty) != 0))
            {
                return;
            }

            // Cleared before taking the lock so that an event landing during this refresh sets it
            // again and is seen next time.
            System.Threading.Interlocked.Exchange(ref flightMarkerRefreshDirty, 0);
            lock (locker)
            {
                // Checked inside the lock so that disposal racing a queued action cannot let it
                // touch released state.
                if (disposedValue)
                {
                    return;
                }
                // With no traffic manager, no main star or no loaded system there is nothing to
                // project against. The camera is released and the overlay emptied, but the next
                // due tick is still scheduled.
                if (ShouldClearFlightPresentation(
                    subscribedTrafficManager != null,
                    MainStarDrawBody != null,
                    orrerySystem?.StarSystem != null))
                {
                    ReleaseTalkingFlightFraming(cameraTicks, suppressCurrentFlight: false);
                    talkingFlightSuppressedKey = null;
                    ClearFlightMarkerPresentation();
                    nextFlightMarkerRefreshTicks = AddFlightMarkerRefreshInterval(markerSampleTicks);
                    return;
                }

                // Rebuilt from scratch each refresh from the current draw bodies; entries whose
                // Body is null are skipped.
                flightMarkerBodyPositions.Clear();
                var bodies = GetBodies(MainStarDrawBody);
                for (int index = 0; index < bodies.Count; index++)
                {
                    var drawBody = bodies[index];
                    if (drawBody?.Body == null)
                    {
                        continue;
                    }
                    flightMarkerBodyPositions.Add(new OrreryRenderedBodyPosition(
                        new SpaceTrafficControl.Navigation.NavigationBodyIdentity(drawBody.Body.Id64, drawBody.Body.BodyId, drawBody.Body.Name),
                        drawBody.Position,
                        drawBody.Body.IsMainStar,
                        drawBody.Radius));
                }
                var currentSystem = new SpaceTrafficControl.Navigation.NavigationSystemIdentity(
                    orrerySystem.StarSystem.Id64,
                    orrerySystem.StarSystem.Name);
                // When realtime flight markers are not wanted for the current speed and option, an
                // empty snapshot list flows through. The later steps then clear markers, release
                // framing and leave the routes empty.
                var snapshots = ShouldRenderRealtimeFlightMarkers(Options.Speed, ScreenManager.Options.OrreryOptions.ShowFlightVisualization)
                    ? subscribedTrafficManager.GetFlightVisualizationSnapshots()
                    : Array.Empty<SpaceTrafficControl.FlightVisualizationSnapshot>();

                // First publish bodies alone, so port placement below can look up host bodies.
                // Then publish again with both bodies and ports for the projections.
                flightMarkerRenderedBodies.Update(flightMarkerBodyPositions);
                // Stamped with this refresh's sample time before any projection consults the
                // authority.
                flightSnapshotAuthority.SetRenderRequestedTicks(markerSampleTicks);
                RefreshFlightMarkerPortPositions(snapshots);
                flightMarkerRenderedBodies.Update(flightMarkerBodyPositions, flightMarkerPortPositions);
                // Emptied even when there are no snapshots, so an empty snapshot list leaves no
                // markers.
                flightMarkerProjectionResults.Clear();
                if (snapshots.Count > 0)
                {
                    OrreryCurrentFlightMarkerProjection.AggregateAllInto(
                        snapshots,
                        currentSystem,
                        flightMarkerRenderedBodies,
                        subscribedTrafficManager.CurrentSpeakingFlightIdentity,
                        flightMarkerProjectionResults,
                        flightMarkerSnapshotBuffer,
                        flightMarkerProjectionBuffer,
                        flightSnapshotAuthority);
                }
                // Takes the first marker tagged as the speaking flight, or null when none is.
                speakingFlightMarker = flightMarkerProjectionResults
                    .FirstOrDefault(marker => marker.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight);
                talkingFlightMarker = ResolveTalkingFlightMarker(flightMarkerProjectionResults);
                bool frameTalkingFlight = ShouldFrameTalkingFlight(
                    Options.Speed,
                    ScreenManager.Options.OrreryOptions.ShowFlightVisualization,
                    isTrackingTalkingFlight,
                    isFollowingHighlight,
                    talkingFlightMarker != null);
                // When framing is not wanted, any existing talking-flight framing is released. The
                // normal camera is restored only if a release actually happened, so a user-owned
                // view is left alone.
                if (!frameTalkingFlight)
                {
                    bool clearedTalkingFlightFraming = ReleaseTalkingFlightFraming(
                        cameraTicks,
                        suppressCurrentFlight: false);
                    talkingFlightSuppressedKey = null;
                    if (clearedTalkingFlightFraming)
                    {
                        RestoreNormalCameraFraming(cameraTicks);
                    }
                }
                else
                {
                    FrameTalkingFlight(talkingFlightMarker, snapshots, currentSystem, cameraTicks);
                }
                // The speaking route is projected on every refresh regardless of whether the
                // camera follows the talking flight.
                OrreryCurrentFlightMarkerProjection.ProjectSpeakingRouteInto(
                    snapshots,
                    currentSystem,
                    flightMarkerRenderedBodies,
                    subscribedTrafficManager.CurrentSpeakingFlightInstanceId,
                    speakingFlightWaypointProjectionResults,
                    speakingFlightRouteSegments,
                    flightSnapshotAuthority);
                if (!string.IsNullOrWhiteSpace(hoveredFlightInstanceId))
                {
                    OrreryCurrentFlightMarkerProjection.ProjectHoverRouteInto(
                        snapshots,
                        currentSystem,
                        flightMarkerRenderedBodies,
                        hoveredFlightInstanceId,
                        hoverFlightWaypointProjectionResults,
                        hoverFlightRouteSegments,
                        flightSnapshotAuthority);
                    // No waypoints means the hovered flight is no longer in the snapshots, so the
                    // hover is dropped rather than kept pointing at a vanished flight.
                    if (hoverFlightWaypointProjectionResults.Count == 0)
                    {
                        hoveredFlightInstanceId = null;
                    }
                }
                else
                {
                    hoverFlightWaypointProjectionResults.Clear();
                    hoverFlightRouteSegments.Clear();
                }
                SubmitFlightOverlayPresentation();
                // Scheduled from the sample time, so the throttle interval counts from when
                // markers were sampled.
                nextFlightMarkerRefreshTicks = AddFlightMarkerRefreshInterval(markerSampleTicks);
            }
        }

        /// <summary>
        /// Without a live render session nothing is submitted, though the projection buffers keep
        /// their results.
        /// </summary>
        private void SubmitFlightOverlayPresentation()
        {
            if (renderSession == null || renderSession.IsDisposed)
            {
                return;
            }

            // Callouts are chosen from the projected markers with the speaking flight passed in;
            // the speaking id is null when no manager is subscribed. The limit follows the display
            // size.
            OrreryFlightCalloutSelector.SelectInto(
                flightMarkerProjectionResults,
                subscribedTrafficManager?.CurrentSpeakingFlightInstanceId,
                ResolveFlightCalloutLimit(Display is LargeDisplay),
                flightMarkerCalloutProjectionResults);
            renderSession.SetFlightOverlay(CreateFlightOverlayPresentation(
                flightMarkerProjectionResults,
                flightMarkerCalloutProjectionResults,
                speakingFlightWaypointProjectionResults,
                speakingFlightRouteSegments,
                HeaderHeight,
                Display.Height,
                hoverFlightWaypointProjectionResults,
                hoverFlightRouteSegments));
        }

        /// <summary>
        /// Blank ids are treated as null so whitespace and no hover compare equal. Returns true and
        /// queues a refresh only on a real change. For example, repeated mouse moves over the same
        /// callsign return false without queuing anything.
        /// </summary>
        private bool UpdateHoveredFlight(string flightInstanceId)
        {
            if (string.IsNullOrWhiteSpace(flightInstanceId))
            {
                flightInstanceId = null;
            }

            if (string.Equals(hoveredFlightInstanceId, flightInstanceId, StringComparison.Ordinal))
            {
                return false;
            }

            hoveredFlightInstanceId = flightInstanceId;
            QueueFlightMarkerRefresh();
            return true;
        }

        /// <summary>
        /// Returns true whenever the point lies on a callsign with a usable instance id, even if
        /// that flight was already hovered. Any other point clears the hover and returns false.
        /// </summary>
        private bool TryHandleFlightHover(int x, int y)
        {
            OrreryFlightMarker marker = null;
            if (renderSession != null
                && !renderSession.IsDisposed
                && renderSession.TryGetFlightCallsignAtPoint(x, y, out marker))
            {
                var hoverFlightInstanceId = ResolveHoverFlightInstanceId(marker);
                if (!string.IsNullOrWhiteSpace(hoverFlightInstanceId))
                {
                    UpdateHoveredFlight(hoverFlightInstanceId);
                    return true;
                }
            }

            UpdateHoveredFlight(null);
            return false;
        }

        /// <summary>
        /// A null marker or a blank key id both yield null, which callers treat as no hover.
        /// </summary>
        internal static string ResolveHoverFlightInstanceId(OrreryFlightMarker marker)
        {
            return string.IsNullOrWhiteSpace(marker?.Key.FlightInstanceId)
                ? null
                : marker.Key.FlightInstanceId;
        }

        /// <summary>
        /// Both port buffers are cleared first, so an early return leaves no ports from a previous
        /// refresh.
        /// </summary>
        private void RefreshFlightMarkerPortPositions(
            IReadOnlyList<SpaceTrafficControl.FlightVisualizationSnapshot> snapshots)
        {
            flightMarkerPortPositions.Clear();
            flightMarkerStationHosts.Clear();
            if (snapshots == null || snapshots.Count == 0 || orrerySystem?.StarSystem == null)
            {
                return;
            }

            var stations = orrerySystem.StationTopologySnapshot;
            // Builds the station-to-host-body map; the first station seen for an identity wins and
            // later duplicates are ignored.
            foreach (var station in stations)
            {
                if (station == null)
                {
                    continue;
                }

                var stationIdentity = CreatePortIdentity(station);
                if (stationIdentity.IsKnown && !flightMarkerStationHosts.ContainsKey(stationIdentity))
                {
                    // An Id64 of zero or below is passed as null, leaving the host identified by
                    // body id and name. Hosts that are still unknown are not stored.
                    var hostIdentity = station.Body == null
                        ? SpaceTrafficControl.Navigation.NavigationBodyIdentity.Empty
                        : new SpaceTrafficControl.Navigation.NavigationBodyIdentity(
                            station.Body.Id64 > 0L ? station.Body.Id64 : null,
                            station.Body.BodyId,
                            station.Body.Name);
                    if (hostIdentity.IsKnown)
                    {
                        flightMarkerStationHosts[stationIdentity] = hostIdentity;
                    }
                }
            }

            var fallbackIdentities = new HashSet<SpaceTrafficControl.Navigation.NavigationPortIdentity>();
            var canonicalCandidates = new Dictionary<
                SpaceTrafficControl.Navigation.NavigationPortIdentity,
                SpaceTrafficControl.FlightPlanWaypoint>();
            var routeFallbackCandidates = new Dictionary<
                SpaceTrafficControl.Navigation.NavigationPortIdentity,
                SpaceTrafficControl.FlightPlanWaypoint>();
            // Every waypoint of every leg of every snapshot is visited; null legs contribute no
            // waypoints, and waypoints without a known port identity are skipped.
            foreach (var snapshot in snapshots)
            {
                if (snapshot?.FlightPlan?.Legs == null)
                {
                    continue;
                }

                foreach (var waypoint in snapshot.FlightPlan.Legs
                    .SelectMany(leg => leg?.Waypoints ?? Array.Empty<SpaceTrafficControl.FlightPlanWaypoint>()))
                {
                    var identity = waypoint?.PortIdentity;
                    if (!identity.HasValue || !identity.Value.IsKnown)
                    {
                        continue;
                    }

                    // Every known identity is collected for the fallback pass, and each also
                    // receives a route fallback entry in one of the branches below.
                    fallbackIdentities.Add(identity.Value);
                    // Ports outside the canonical small role keep only the first waypoint seen as
                    // their fallback and take no part in canonical selection.
                    if (!OrreryFlightMarkerProjection.IsCanonicalSmallPortRole(waypoint.PortRole))
                    {
                        if (!routeFallbackCandidates.ContainsKey(identity.Value))
                        {
                            routeFallbackCandidates.Add(identity.Value, waypoint);
                        }
                        continue;
                    }

                    // Among canonical small waypoints for one identity, a later one replaces the
                    // stored one only when IsPreferredCanonicalWaypoint favours it.
                    if (!canonicalCandidates.TryGetValue(identity.Value, out var selected)
                        || IsPreferredCanonicalWaypoint(waypoint, selected))
                    {
                        canonicalCandidates[identity.Value] = waypoint;
                    }
                    if (!routeFallbackCandidates.ContainsKey(identity.Value))
                    {
                        routeFallbackCandidates.Add(identity.Value, waypoint);
                    }
                }
            }

            // Sorting by station id, then ordinal name, makes the port order independent of
            // snapshot and dictionary order.
            foreach (var candidate in canonicalCandidates
                .OrderBy(pair => pair.Key.StationId)
                .ThenBy(pair => pair.Key.Name, StringComparer.Ordinal))
            {
                if (TryCreateRenderedPortPosition(candidate.Key, candidate.Value, true, out var port))
                {
                    flightMarkerPortPositions.Add(port);
                }
            }

            // The fallback pass offers every identity again, including canonical ones already
            // placed above, each with the first waypoint seen for it.
            foreach (var identity in fallbackIdentities
                .OrderBy(identity => identity.StationId)
                .ThenBy(identity => identity.Name, StringComparer.Ordinal))
            {
                var fallbackWaypoint = routeFallbackCandidates.TryGetValue(identity, out var waypoint) ? waypoint : null;
                if (TryCreatePortFallback(identity, fallbackWaypoint, out var port))
                {
                    flightMarkerPortPositions.Add(port);
                }
            }
        }

        /// <summary>
        /// Tries placements in order and reports the first that yields a finite position; on
        /// failure the out value stays default and false is returned.
        /// </summary>
        private bool TryCreateRenderedPortPosition(
            SpaceTrafficControl.Navigation.NavigationPortIdentity identity,
            SpaceTrafficControl.FlightPlanWaypoint waypoint,
            bool isCanonicalSmall,
            out OrreryRenderedPortPosition renderedPort)
        {
            renderedPort = default(OrreryRenderedPortPosition);
            if (waypoint == null)
            {
                return false;
            }

            bool isApproximate = waypoint.IsApproximate;
            // Canonical small ports are first placed relative to their host body, carrying the
            // host centre and visual radius along with the position.
            if (isCanonicalSmall
                && OrreryFlightMarkerProjection.TryGetCanonicalSmallProjection(
                    waypoint,
                    flightMarkerRenderedBodies,
                    out var projection))
            {
                renderedPort = new OrreryRenderedPortPosition(
                    identity,
                    projection.Position,
                    isApproximate,
                    "canonical-small-host",
                    waypoint.Id,
                    waypoint.Name,
                    waypoint.Role,
                    true,
                    projection.HostCenter,
                    projection.HostVisualRadius);
                return true;
            }

            // Non-canonical ports prefer their own light-second position. The source is tagged
            // fallback-center when the projection fell back to a default point.
            if (!isCanonicalSmall && waypoint.Position.HasValue)
            {
                var position = waypoint.Position.Value;
                if (position.IsFinite)
                {
                    var projected = ProjectStationPosition(new OrreryPosition(
                        position.XLightSeconds, position.YLightSeconds, position.ZLightSeconds), out bool defaultUsed);
                    if (FiniteValueHelper.IsFinite(projected))
                    {
                        renderedPort = new OrreryRenderedPortPosition(
                            identity,
                            projected,
                            isApproximate,
                            defaultUsed ? "fallback-center" : "waypoint-position",
                            waypoint.Id,
                            waypoint.Name,
                            waypoint.Role,
                            isCanonicalSmall);
                        return true;
                    }
                }
            }

            // Next, the port sits on its host body's rendered position, if the station map names a
            // host and that body was published this refresh.
            if (flightMarkerStationHosts.TryGetValue(identity, out var host)
                && flightMarkerRenderedBodies.TryGetPosition(host, out var hostPosition)
                && FiniteValueHelper.IsFinite(hostPosition))
            {
                renderedPort = new OrreryRenderedPortPosition(
                    identity,
                    hostPosition,
                    isApproximate,
                    "host-body",
                    waypoint.Id,
                    waypoint.Name,
                    waypoint.Role,
                    isCanonicalSmall);
                return true;
            }

            // For canonical small ports this is the last resort, reached only after both the host
            // projection and the host-body lookup have failed.
            if (waypoint.Position.HasValue)
            {
                var position = waypoint.Position.Value;
                if (position.IsFinite)
                {
                    var projected = ProjectStationPosition(new OrreryPosition(
                        position.XLightSeconds, position.YLightSeconds, position.ZLightSeconds), out bool defaultUsed);
                    if (FiniteValueHelper.IsFinite(projected))
                    {
                        renderedPort = new OrreryRenderedPortPosition(
                            identity,
                            projected,
                            isApproximate,
                            defaultUsed ? "fallback-center" : "waypoint-position",
                            waypoint.Id,
                            waypoint.Name,
                            waypoint.Role,
                            isCanonicalSmall);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
