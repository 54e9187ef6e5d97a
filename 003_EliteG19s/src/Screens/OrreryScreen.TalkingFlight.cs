/*
 * Partial OrreryScreen code that places flight markers and stations in the rendered orrery, steers
 * the camera onto the "talking flight" marker, and builds the screen in its constructor. A station
 * port is placed at the rendered position of its host body. Failing that, it is placed at a
 * waypoint position scaled around the main star. FrameTalkingFlight runs with the current marker
 * and snapshots. It either fits the camera to an exact pair of local route points, or falls back
 * to a "follow-only" mode that tracks the marker without refitting. Both modes share the
 * talkingFlight* fields, which ReleaseTalkingFlightFraming and a failed camera request clear
 * together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EDDBInfo.Models.Spansh;
using EliteG19s.Fonts;
using EliteG19s.Orreries;
using EliteG19s.Screens.Buttons;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.DirectWrite;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;
using FlightRouteSegment = EliteG19s.Orreries.OrreryFlightRouteSegment;

#nullable enable

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        /// <summary>
        /// Actions taking a long argument. A ConcurrentQueue lets several threads enqueue without
        /// taking a lock.
        /// </summary>
        private readonly ConcurrentQueue<Action<long>> uiThreadActions = new ConcurrentQueue<Action<long>>();
        private readonly object locker = new object();
        private float zoomMessageY = 60;
        private float speedMessageY = 90;
        /// <summary>
        /// Starts at 30 but the constructor replaces it with the measured height of "Gg" in
        /// Orbitron at medium size; readonly still allows that assignment inside the constructor.
        /// </summary>
        private readonly float infoLineHeight = 30;
        private readonly object bodyTooltipOwner = new object();
        private readonly List<IOrreryDrawObject> drawOrder = new List<IOrreryDrawObject>();
        private readonly OrreryDrawBody.DrawObjectDistanceComparer drawOrderComparer =
            new OrreryDrawBody.DrawObjectDistanceComparer();
        private int flightMarkerRefreshDirty = 1;
        private readonly List<OrreryRenderedBodyPosition> flightMarkerBodyPositions =
            new List<OrreryRenderedBodyPosition>();
        private readonly List<OrreryRenderedPortPosition> flightMarkerPortPositions =
            new List<OrreryRenderedPortPosition>();
        /// <summary>
        /// Maps a station port to the body it belongs to. TryCreatePortFallback reads it to find
        /// the body whose rendered position stands in for the port.
        /// </summary>
        private readonly Dictionary<NavigationPortIdentity, NavigationBodyIdentity>
            flightMarkerStationHosts =
                new Dictionary<NavigationPortIdentity, NavigationBodyIdentity>();
        /// <summary>
        /// Rendered positions of bodies by identity. It is shared by port placement and by route
        /// framing context resolution in FrameTalkingFlight.
        /// </summary>
        private readonly OrreryRenderedBodyPositionIndex flightMarkerRenderedBodies =
            new OrreryRenderedBodyPositionIndex();
        private readonly List<OrreryFlightMarker> flightMarkerProjectionResults =
            new List<OrreryFlightMarker>();
        private readonly List<OrreryFlightMarker> flightMarkerCalloutProjectionResults =
            new List<OrreryFlightMarker>();
        private readonly List<OrreryFlightMarker> speakingFlightWaypointProjectionResults =
            new List<OrreryFlightMarker>();
        private readonly List<FlightRouteSegment> speakingFlightRouteSegments =
            new List<FlightRouteSegment>();
        private readonly List<OrreryFlightMarker> hoverFlightWaypointProjectionResults =
            new List<OrreryFlightMarker>();
        private readonly List<FlightRouteSegment> hoverFlightRouteSegments =
            new List<FlightRouteSegment>();
        private readonly List<FlightVisualizationSnapshot> flightMarkerSnapshotBuffer =
            new List<FlightVisualizationSnapshot>();
        private readonly Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker>
            flightMarkerProjectionBuffer =
                new Dictionary<OrreryFlightMarkerKey, OrreryFlightMarker>();
        private long bodyGeneration = -1;
        private readonly OrreryFlightSnapshotAuthority flightSnapshotAuthority =
            new OrreryFlightSnapshotAuthority();

        private readonly List<OrreryDrawBody> scratchBodies = new List<OrreryDrawBody>();
        private readonly ResetFramingButtonSequence resetFramingButtonSequence =
            new ResetFramingButtonSequence();
        private readonly OrreryAdaptiveFramingPolicy adaptiveFramingPolicy =
            new OrreryAdaptiveFramingPolicy();
        private readonly List<OrreryAdaptiveProjectedDisk> adaptiveProjectedDisks =
            new List<OrreryAdaptiveProjectedDisk>();
        private int[] adaptiveCandidateOrdinals = Array.Empty<int>();
        private int adaptivePrimaryStarOrdinal = -1;
        private OrreryFramingPreset adaptiveFramingPreset = OrreryFramingPreset.FullSystem;
        /// <summary>
        /// How long a highlight lasts, 15 seconds by default; public so callers can change it.
        /// </summary>
        public TimeSpan HighlightDuration { get; set; } = TimeSpan.FromSeconds(15);
        private bool descAnimDirection = true;
        /// <summary>
        /// Tilt increment of five degrees, stored in radians (about 0.0873).
        /// </summary>
        private readonly float tiltStep = MathUtil.DegreesToRadians(5.0f);

        /// <summary>
        /// Tries two ways to place a port, in order: the rendered position of its host body, then
        /// the waypoint's own position projected around the main star. Returns false with a default
        /// value when neither gives a finite vector.
        /// </summary>
        private bool TryCreatePortFallback(
            NavigationPortIdentity identity,
            FlightPlanWaypoint? waypoint,
            out OrreryRenderedPortPosition fallback)
        {
            fallback = default;
            // The host position is used only when the host is known, the body is in the rendered
            // index, and its position is finite. Otherwise control falls through to the waypoint
            // position.
            if (flightMarkerStationHosts.TryGetValue(identity, out NavigationBodyIdentity host) &&
                flightMarkerRenderedBodies.TryGetPosition(host, out Vector3 hostPosition) &&
                FiniteValueHelper.IsFinite(hostPosition))
            {
                // Marked approximate only when a waypoint exists and says so; a null waypoint
                // gives false and null id, name and role. The "host-body" tag records which route
                // produced the position.
                fallback = new OrreryRenderedPortPosition(
                    identity,
                    hostPosition,
                    waypoint?.IsApproximate == true,
                    "host-body",
                    waypoint?.Id,
                    waypoint?.Name,
                    waypoint?.Role);
                return true;
            }

            // The pattern match also rejects a null waypoint and a missing position, so waypoint
            // is non-null inside this block.
            if (waypoint?.Position is NavigationPosition navigationPosition &&
                navigationPosition.IsFinite)
            {
                // Scaled around the main star, or around the world origin when no main star is
                // set.
                Vector3 projected = ProjectStationPosition(
                    new OrreryPosition(
                        navigationPosition.XLightSeconds,
                        navigationPosition.YLightSeconds,
                        navigationPosition.ZLightSeconds),
                    out bool usedFallbackCenter);
                if (FiniteValueHelper.IsFinite(projected))
                {
                    // This overload passes no waypoint id, name or role. The tag tells a real
                    // waypoint position apart from the fixed offset used when the position had
                    // zero or non-finite length.
                    fallback = new OrreryRenderedPortPosition(
                        identity,
                        projected,
                        waypoint.IsApproximate,
                        usedFallbackCenter ? "fallback-center" : "waypoint-position");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Orders waypoints by ordinal Id, then ordinal Name when the ids are equal. Candidate "A1"
        /// beats existing "B0"; with equal ids, name "Alpha" beats "Beta". An exact tie returns
        /// false, so the existing waypoint is kept. Ordinal comparison sorts null before any
        /// string.
        /// </summary>
        private static bool IsPreferredCanonicalWaypoint(
            FlightPlanWaypoint candidate,
            FlightPlanWaypoint existing)
        {
            int identifierComparison = StringComparer.Ordinal.Compare(
                candidate.Id,
                existing.Id);
            if (identifierComparison == 0)
            {
                return StringComparer.Ordinal.Compare(candidate.Name, existing.Name) < 0;
            }

            return identifierComparison < 0;
        }

        /// <summary>
        /// The display name is the first of Name, then RealName, that is not null or whitespace.
        /// CarrierName is used as a last resort even when it is blank.
        /// </summary>
        private NavigationPortIdentity CreatePortIdentity(Station station)
        {
            return new NavigationPortIdentity(
                station.Id,
                !string.IsNullOrWhiteSpace(station.Name) ? station.Name : !string.IsNullOrWhiteSpace(station.RealName) ? station.RealName : station.CarrierName);
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know whether the fixed fallback
        /// offset was used.
        /// </summary>
        private Vector3 ProjectStationPosition(OrreryPosition position)
        {
            return ProjectStationPosition(position, out _);
        }

        private Vector3 ProjectStationPosition(
            OrreryPosition position,
            out bool usedFallbackCenter)
        {
            // Falls back to the world origin when no main star body exists yet.
            return ProjectStationPosition(
                position,
                MainStarDrawBody?.Position ?? Vector3.Zero,
                out usedFallbackCenter);
        }

        /// <summary>
        /// Scales an orrery position by 0.001 and adds it to origin. For example, (1000, 0, -2000)
        /// around origin (0, 0, 0) becomes (1, 0, -2). Any zero-length or non-finite input is
        /// placed at origin plus 0.5 on X instead, and usedFallbackCenter is set.
        /// </summary>
        internal static Vector3 ProjectStationPosition(
            OrreryPosition position,
            Vector3 origin,
            out bool usedFallbackCenter)
        {
            usedFallbackCenter = false;

            double length = position.Length;
            // A zero length would put the station exactly on the origin body, and a NaN or
            // infinite length cannot be scaled. Both go to the fixed offset.
            if (!double.IsFinite(length) || length <= 0)
            {
                usedFallbackCenter = true;
                return origin + new Vector3(0.5f, 0f, 0f);
            }

            Vector3 offset = new Vector3(
                (float)(position.X * 0.001f),
                (float)(position.Y * 0.001f),
                (float)(position.Z * 0.001f));
            // A finite double can still overflow when cast to float. This check catches results
            // that become infinity after the cast.
            if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || !float.IsFinite(offset.Z))
            {
                usedFallbackCenter = true;
                return origin + new Vector3(0.5f, 0f, 0f);
            }

            return origin + offset;
        }

        /// <summary>
        /// Queues a marker refresh so the marker and camera respond to the new tracking state,
        /// instead of waiting for the next flight update.
        /// </summary>
        private void ToggleTalkingFlightTracking()
        {
            isTrackingTalkingFlight = !isTrackingTalkingFlight;
            QueueFlightMarkerRefresh();
        }

        /// <summary>
        /// The camera aims at the marker's route position. A null marker throws rather than
        /// returning a zero vector.
        /// </summary>
        internal static Vector3 ResolveTalkingFlightCameraTarget(OrreryFlightMarker marker)
        {
            if (marker == null) throw new ArgumentNullException(nameof(marker));
            return marker.RoutePosition;
        }

        private void FrameTalkingFlight(
            OrreryFlightMarker? marker,
            IReadOnlyList<FlightVisualizationSnapshot> snapshots,
            NavigationSystemIdentity systemIdentity,
            long cameraTicks)
        {
            // Does nothing without a marker or while camera animation is unavailable. Existing
            // camera state is left untouched.
            if (marker == null || !CanAnimateCameraView)
            {
                return;
            }

            Vector3 target = ResolveTalkingFlightCameraTarget(marker);
            // A NaN or infinite target would corrupt the camera pose, so such a marker is skipped
            // for this call.
            if (!float.IsFinite(target.X) ||
                !float.IsFinite(target.Y) ||
                !float.IsFinite(target.Z))
            {
                return;
            }

            // A suppressed key blocks framing only for the same marker. The first call with a
            // different marker key clears the suppression for good.
            if (talkingFlightSuppressedKey.HasValue)
            {
                if (talkingFlightSuppressedKey.Value == marker.Key)
                {
                    return;
                }

                talkingFlightSuppressedKey = null;
            }

            // Another camera sequence, transition or owner can take priority. Framing is then
            // skipped for this call.
            if (ShouldDeferTalkingFlightFraming(
                    cameraViewSequence?.IsActive == true,
                    cameraViewController?.IsTransitionActive == true,
                    cameraViewOwner))
            {
                return;
            }

            // Framing needs a body to pose against: the current camera focus, otherwise the
            // primary focus.
            OrreryDrawBody? focus = CameraFocus ?? PrimaryFocus;
            if (focus == null)
            {
                return;
            }

            // A route context exists only when an exact pair of local route points can be
            // resolved. A null result means follow-only mode.
            OrreryFlightRouteFramingContext? routeContext =
                OrreryCurrentFlightMarkerProjection.ResolveRouteFramingContext(
                    snapshots,
                    systemIdentity,
                    marker,
                    flightMarkerRenderedBodies,
                    flightSnapshotAuthority);
            // Previous flight code and route key are captured before any state changes, so the
            // follow-only log can report the flight that was being followed.
            string? previousFlightCode = talkingFlightFlightCode;
            OrreryFlightRouteFramingKey followOnlyKey =
                CreateTalkingFlightFollowOnlyFramingKey(marker);
            OrreryFlightRouteFramingKey? previousRouteKey = talkingFlightRouteFramingKey;
            OrreryFlightRouteFramingKey routeKey = routeContext?.Key ?? followOnlyKey;
            bool ownsCamera = cameraViewOwner == OrreryCameraViewOwner.TalkingFlight;
            // sameFlight also requires that this screen still owns the camera. A matching key left
            // behind after another owner took over does not count.
            bool sameFlightKey = talkingFlightFramingKey.HasValue &&
                talkingFlightFramingKey.Value == marker.Key;
            bool sameFlight = ownsCamera && sameFlightKey;
            bool transitionActive = cameraViewController?.IsTransitionActive == true;
            bool shouldRefit = ShouldRefitTalkingFlight(
                sameFlight,
                sameFlightKey,
                talkingFlightRouteFramingKey,
                routeKey,
                transitionActive,
                talkingFlightFollowActive);
            OrreryFramingResult? routeAwareFraming = null;
            // The reason starts non-null when no route context exists. It is set below when a
            // context exists but the fit fails. Either way the code takes the follow-only branch.
            string? talkingFlightRouteFallbackReason =
                (routeContext == null) ? "no-exact-local-pair" : null;
            if (shouldRefit && routeContext != null)
            {
                if (TryCalculateTalkingFlightRouteFraming(
                        routeContext,
                        target,
                        out OrreryFramingResult routeFraming))
                {
                    routeAwareFraming = routeFraming;
                }
                else
                {
                    // Switching to the follow-only key keeps the stored route key consistent with
                    // a camera that is following rather than fitted.
                    routeKey = followOnlyKey;
                    talkingFlightRouteFallbackReason = "exact-pair-fit-unavailable";
                }
            }

            // Follow-only path: take ownership, stop or reset the animation, then just move the
            // focus to the target without changing the framing distance.
            if (talkingFlightRouteFallbackReason != null)
            {
                // Logging happens only when entering follow-only mode, not on every update while
                // already in it. When a different flight's follow-only state is replaced, its end
                // is logged first.
                bool previousFollowOnly = talkingFlightRouteFramingKey.HasValue &&
                    talkingFlightRouteFramingKey.Value == followOnlyKey;
                if (!previousFollowOnly)
                {
                    if (IsTalkingFlightFollowOnlyFramingKey(talkingFlightRouteFramingKey) &&
                        previousRouteKey.HasValue)
                    {
                        LogTalkingFlightFollowOnly(
                            previousFlightCode,
                            previousRouteKey.Value,
                            false,
                            "flight-changed");
                    }

                    LogTalkingFlightFollowOnly(
                        marker.FlightCode,
                        followOnlyKey,
                        true,
                        talkingFlightRouteFallbackReason);
                }

                cameraViewOwner = OrreryCameraViewOwner.TalkingFlight;
                talkingFlightFramingKey = marker.Key;
                talkingFlightRouteFramingKey = followOnlyKey;
                EnsureCameraViewController();
                // A running transition is cancelled at cameraTicks. Otherwise the controller is
                // reset to the current world pose, so the follow starts from what is on screen.
                if (cameraViewController!.IsTransitionActive)
                {
                    cameraViewController.Cancel(cameraTicks);
                }
                else
                {
                    cameraViewController.SetPose(GetWorldCameraPose());
                }

                // The followed pose is copied into the interactive camera state, and any pending
                // focus change is dropped so it cannot override the follow.
                OrreryCameraPose followedPose =
                    cameraViewController.FollowFocusPosition(target);
                SynchronizeInteractivePose(followedPose, focus);
                CameraFocus = focus;
                PendingCameraFocus = null;
                pendingCameraFocusFollowsBody = false;
                talkingFlightFollowActive = true;
                talkingFlightFlightCode = marker.FlightCode;
                this.Display?.RequestRedraw();
                return;
            }

            // Reached only when a route context exists and either no refit was needed or the fit
            // succeeded.
            shouldRefit = ShouldRefitTalkingFlight(
                sameFlight,
                sameFlightKey,
                talkingFlightRouteFramingKey,
                routeKey,
                transitionActive,
                talkingFlightFollowActive);
            // No refit needed: while an animation runs, only its focus target is moved. When
            // already following, the focus position is updated in place. If neither applies,
            // control falls through to a fresh camera request.
            if (!shouldRefit)
            {
                talkingFlightFlightCode = marker.FlightCode;
                if (transitionActive)
                {
                    cameraViewController!.UpdateFocusPosition(target, cameraTicks);
                    this.Display?.RequestRedraw();
                    return;
                }

                if (talkingFlightFollowActive && cameraViewController != null)
                {
                    OrreryCameraPose followedPose =
                        cameraViewController.FollowFocusPosition(target);
                    SynchronizeInteractivePose(followedPose, focus);
                    this.Display?.RequestRedraw();
                    return;
                }
            }

            // The refit reason is taken from state before ownership and keys are overwritten on
            // the next lines.
            string refitReason = ResolveTalkingFlightRefitReason(
                ownsCamera,
                sameFlightKey,
                talkingFlightRouteFramingKey,
                routeKey);
            cameraViewOwner = OrreryCameraViewOwner.TalkingFlight;
            talkingFlightFramingKey = marker.Key;
            talkingFlightRouteFramingKey = routeKey;
            // An animated request toward the target. It uses the route-aware camera and framing
            // when the fit succeeded; otherwise preset framing is used, with no explicit camera.
            bool requested = RequestCameraViewAtPosition(
                target,
                focus,
                ResolveTalkingFlightFramingPreset(),
                OrreryCameraViewTransitionKind.Animated,
                cameraTicks,
                TalkingFlightTransitionDurationTicks,
                routeAwareFraming?.Camera,
                routeAwareFraming,
                true,
                true);
            // A refused request leaves no partial ownership. Every talking-flight field is cleared
            // so the next call starts from scratch.
            if (!requested)
            {
                cameraViewOwner = OrreryCameraViewOwner.None;
                talkingFlightFramingKey = null;
                talkingFlightRouteFramingKey = null;
                talkingFlightFlightCode = null;
                talkingFlightFollowActive = false;
                return;
            }

            // Leaving follow-only mode is logged as "exact-pair-available" when the system,
            // flight, instance and plan all match the new route key. Otherwise it is logged as
            // "flight-changed".
            if (IsTalkingFlightFollowOnlyFramingKey(previousRouteKey) &&
                previousRouteKey.HasValue)
            {
                OrreryFlightRouteFramingKey previousKey = previousRouteKey.Value;
                bool sameSystemAndFlight =
                    previousKey.SystemIdentity == routeKey.SystemIdentity &&
                    previousKey.FlightIdentity == routeKey.FlightIdentity &&
                    previousKey.FlightInstanceId == routeKey.FlightInstanceId &&
                    previousKey.PlanId == routeKey.PlanId;
                LogTalkingFlightFollowOnly(
                    previousFlightCode,
                    previousKey,
                    false,
                    sameSystemAndFlight ? "exact-pair-available" : "flight-changed");
            }

            LogTalkingFlightRefit(
                marker.FlightCode,
                routeKey,
                refitReason,
                GetTalkingFlightPairSpan(routeContext),
                routeAwareFraming?.Camera.Distance);
            talkingFlightFlightCode = marker.FlightCode;
            // Follow is marked active only when no transition is running. While the animation
            // plays, later calls that need no refit retarget it through UpdateFocusPosition.
            talkingFlightFollowActive =
                cameraViewController?.IsTransitionActive != true;
        }

        /// <summary>
        /// Fits the camera to the route context's point constraints alone; no bodies are passed.
        /// The view direction is kept from the current pose (position minus target), and the
        /// current clock time is used. Returns false without a live render session or when the
        /// result is not finite.
        /// </summary>
        private bool TryCalculateTalkingFlightRouteFraming(
            OrreryFlightRouteFramingContext routeContext,
            Vector3 target,
            out OrreryFramingResult framingResult)
        {
            framingResult = default;
            if (routeContext == null || renderSession == null || renderSession.IsDisposed)
            {
                return false;
            }

            OrreryCameraPose currentView =
                cameraViewController?.CurrentPose ?? GetWorldCameraPose();
            framingResult = renderSession.CalculateRouteContextFraming(
                Array.Empty<OrreryDrawBody>(),
                routeContext.PointConstraints,
                target,
                currentView.Position - currentView.Target,
                SystemOrreryClock.Instance.UtcNow);
            return framingResult.IsFinite;
        }

        /// <summary>
        /// Distance between the two route points, used only for logging the refit. Null unless
        /// there are exactly two points and the distance is finite.
        /// </summary>
        private static float? GetTalkingFlightPairSpan(
            OrreryFlightRouteFramingContext? routeContext)
        {
            if (routeContext?.PointConstraints == null ||
                routeContext.PointConstraints.Count != 2)
            {
                return null;
            }

            float span = Vector3.Distance(
                routeContext.PointConstraints[0],
                routeContext.PointConstraints[1]);
            return float.IsFinite(span) ? span : null;
        }

        /// <summary>
        /// Builds a synthetic key from the marker's system, flight, instance and plan. The fixed
        /// anchor strings "follow-only" and "no-exact-local-pair" mark it as follow-only, and a
        /// missing instance id becomes an empty string.
        /// </summary>
        internal static OrreryFlightRouteFramingKey CreateTalkingFlightFollowOnlyFramingKey(
            OrreryFlightMarker marker)
        {
            return new OrreryFlightRouteFramingKey(
                marker.Key.SystemIdentity,
                marker.FlightIdentity,
                marker.Key.FlightInstanceId ?? string.Empty,
                marker.PlanId,
                "follow-only",
                "no-exact-local-pair");
        }

        /// <summary>
        /// Recognises a follow-only key by both sentinel anchor strings. Null, or a key with only
        /// one of the strings, returns false.
        /// </summary>
        internal static bool IsTalkingFlightFollowOnlyFramingKey(
            OrreryFlightRouteFramingKey? routeKey)
        {
            return routeKey.HasValue &&
                string.Equals(
                    routeKey.Value.PreviousAnchorKey,
                    "follow-only",
                    StringComparison.Ordinal) &&
                string.Equals(
                    routeKey.Value.NextAnchorKey,
                    "no-exact-local-pair",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives the camera back. Any of the three talking-flight indicators counts as ownership,
        /// so partly set state is also cleared. Returns false when nothing was owned. With
        /// suppressCurrentFlight, the current marker key is remembered so FrameTalkingFlight
        /// ignores that flight until another one appears.
        /// </summary>
        private bool ReleaseTalkingFlightFraming(long cameraTicks, bool suppressCurrentFlight)
        {
            bool ownsCamera = cameraViewOwner == OrreryCameraViewOwner.TalkingFlight ||
                talkingFlightFramingKey.HasValue ||
                talkingFlightFollowActive;
            if (!ownsCamera)
            {
                return false;
            }

            if (IsTalkingFlightFollowOnlyFramingKey(talkingFlightRouteFramingKey) &&
                talkingFlightRouteFramingKey.HasValue)
            {
                LogTalkingFlightFollowOnly(
                    talkingFlightFlightCode,
                    talkingFlightRouteFramingKey.Value,
                    false,
                    "tracking-released");
            }

            if (suppressCurrentFlight && talkingFlightFramingKey.HasValue)
            {
                talkingFlightSuppressedKey = talkingFlightFramingKey;
            }

            if (cameraViewController != null)
            {
                // A running animation is cancelled and its current pose becomes the interactive
                // pose, so the view stays where it was. An idle controller is simply reset to the
                // world pose.
                if (cameraViewController.IsTransitionActive)
                {
                    OrreryCameraPose currentPose = cameraViewController.Cancel(cameraTicks);
                    SynchronizeInteractivePose(currentPose, CameraFocus);
                    PendingCameraFocus = null;
                    pendingCameraFocusFollowsBody = false;
                }
                else
                {
                    cameraViewController.SetPose(GetWorldCameraPose());
                }
            }

            // Ownership and keys are cleared last, after the follow-only end has been logged using
            // their old values.
            cameraViewOwner = OrreryCameraViewOwner.None;
            talkingFlightFramingKey = null;
            talkingFlightRouteFramingKey = null;
            talkingFlightFlightCode = null;
            talkingFlightFollowActive = false;
            ResetAdaptiveFramingTracking();
            return true;
        }

        /// <summary>
        /// Animates back to normal framing on the current or primary focus. Full-system mode is
        /// used when that focus is the primary focus, body mode otherwise.
        /// </summary>
        private void RestoreNormalCameraFraming(long cameraTicks)
        {
            if (!CanAnimateCameraView)
            {
                return;
            }

            OrreryDrawBody? focus = CameraFocus ?? PrimaryFocus;
            if (focus == null)
            {
                return;
            }

            RequestCameraView(
                focus,
                CurrentFramingPreset,
                ReferenceEquals(focus, PrimaryFocus) ?
                    OrreryFramingMode.FullSystem :
                    OrreryFramingMode.Body,
                OrreryCameraViewTransitionKind.Animated,
                cameraTicks);
        }

        private OrreryDrawBody? PrimaryFocus { get; set; }

        private OrreryDrawBody? MainStarDrawBody { get; set; }

        private OrreryDrawBody? CameraFocus { get; set; }

        private OrreryDrawBody? PendingCameraFocus { get; set; }

        public OrreryDrawBody? CurrentPosition { get; private set; }

        protected override OrreryScreenSettings CreateDefaultOptions()
        {
            return new OrreryScreenSettings();
        }

        /// <summary>
        /// Guards against out-of-range enum values, for example a cast integer read from saved
        /// settings, by returning Default.
        /// </summary>
        internal static OrreryFramingPreset ResolveFramingPreset(
            OrreryFramingPreset preset)
        {
            return Enum.IsDefined(typeof(OrreryFramingPreset), preset)
                ? preset
                : OrreryFramingPreset.Default;
        }

        /// <summary>
        /// With no saved preset, a display narrower than 640 or shorter than 480 gets Optimal. A
        /// 320x240 screen gets Optimal, and 640x480 gets Default. A saved preset still goes through
        /// the enum range check.
        /// </summary>
        internal static OrreryFramingPreset ResolveFramingPreset(
            OrreryFramingPreset? savedPreset,
            float width,
            float height)
        {
            if (!savedPreset.HasValue)
            {
                return width < 640f || height < 480f
                    ? OrreryFramingPreset.Optimal
                    : OrreryFramingPreset.Default;
            }

            return ResolveFramingPreset(savedPreset.Value);
        }

        public OrreryScreen(Display display)
            : base("Orrery", display)
        {
            // Size and drawing resources are taken from the display before the options and camera
            // that use them are set up.
            height = display.Height;
            width = display.Width;
            orreryGraphicsProvider = CreateOrreryGraphicsProvider(display);
            noDataBrush = display.CreateBrush(EliteColors.BackgroundHighlight, 0.8f);

            this.Options = CreateDefaultOptions();

            // The camera starts aimed at the origin from the default position, and angles are
            // derived from that position. The view controller is seeded with a sanitized copy of
            // the same pose.
            this.cameraTarget = Vector3.Zero;
            this.cameraPosition = DEFAULT_POSITION;
            this.UpdateAnglesFromPosition();
            this.cameraViewController = new OrreryCameraViewController(
                OrreryViewportCalculator.SanitizeCameraInput(
                    this.cameraPosition,
                    this.cameraTarget));

            this.SetSpeed(Options.Speed);

            // Subscribes to position updates and flight visualization during construction. Events
            // can therefore arrive before the first system has been loaded at the end of the
            // constructor.
            this.ScreenManager.StatusManager.OnPositionUpdated += this.OnPositionUpdated;
            this.SubscribeToFlightVisualization();

            this.OnActivated += (s, e) =>
            {
                this.RestoreView();
            };

            labelBrush = Display.CreateBrush(EliteColors.Blue);

            // create buttons

            float buttonSize = 25;
            // Buttons are stacked down the right edge starting just below the header, 25 px each
            // plus a 4 px gap. Each one moves the rectangle down 29 px.
            float buttonMargin = 4;
            FontSize fontSize = FontSize.Medium;
            RectangleF buttonRect = new RectangleF(display.Width - buttonSize - 2, HeaderHeight + 2, buttonSize, buttonSize);

            // On displays taller than 300 px a menu button is added and the following buttons
            // start with IsVisible false. On shorter displays there is no menu button and they
            // start visible.
            bool hide = true;

            if (display.Height > 300)
            {
                AddButton(new InteractiveButton(display, FontAwesome.navicon, "Toggle Menu", fontSize, ToggleMenu), buttonRect);
                buttonRect.Y += buttonSize + buttonMargin;
                hide = false;
            }

            AddButton(new InteractiveButton(display, FontAwesome.search_plus, "Zoom In", fontSize, ZoomCameraIn) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;
            AddButton(new InteractiveButton(display, FontAwesome.search_minus, "Zoom Out", fontSize, ZoomCameraOut) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;

            AddButton(new InteractiveButton(display, FontAwesome.rotate_left, "Reset Framing", fontSize, OnResetFramingButtonClick) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;

            // Flight tracking, highlight following and current position buttons are added only on
            // displays taller than 300 px.
            if (display.Height > 300)
            {
                AddButton(new ToggleButton(display, FontAwesome.crosshairs, "Track Speaking Flight", fontSize, ToggleTalkingFlightTracking, () => isTrackingTalkingFlight) { IsVisible = hide }, buttonRect);
                buttonRect.Y += buttonSize + buttonMargin;

                // Turning highlight following on starts the highlight tour. Turning it off
                // animates back to the full system view of the primary focus. Both use the same
                // request tick.
                AddButton(new ToggleButton(display, FontAwesome.thumb_tack, "Follow Highlight", fontSize, () =>
                {
                    isFollowingHighlight = !isFollowingHighlight;
                    long tour_ticks = GetCameraRequestTicks();
                    if (isFollowingHighlight)
                    {
                        BeginHighlightCameraTour(tour_ticks);
                    }
                    else
                    {
                        RequestCameraView(
                            PrimaryFocus,
                            CurrentFramingPreset,
                            OrreryFramingMode.FullSystem,
                            OrreryCameraViewTransitionKind.Animated,
                            tour_ticks);
                    }
                }, () => { return isFollowingHighlight; }) { IsVisible = hide }, buttonRect);
                buttonRect.Y += buttonSize + buttonMargin;

                // Frames the neighbourhood of the reported current position with the active
                // preset.
                AddButton(new InteractiveButton(display, FontAwesome.map_marker, "Current Position", fontSize,
                    () =>
                    {
                        RequestCameraView(
                            CurrentPosition,
                            CurrentFramingPreset,
                            OrreryFramingMode.Neighborhood,
                            OrreryCameraViewTransitionKind.Animated,
                            GetCameraRequestTicks());
                    }) { IsVisible = hide }, buttonRect);
                buttonRect.Y += buttonSize + buttonMargin;
            }

            AddButton(new InteractiveButton(display, FontAwesome.backward, "Slower", fontSize, () => ChangeSpeed(-1)) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;

            AddButton(new InteractiveButton(display, FontAwesome.play, "Reset Speed", fontSize, () => SetSpeed(DefaultSpeed)) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;

            AddButton(new InteractiveButton(display, FontAwesome.forward, "Faster", fontSize, () => ChangeSpeed(1)) { IsVisible = hide }, buttonRect);
            buttonRect.Y += buttonSize + buttonMargin;

            AddButton(new InteractiveButton(display, FontAwesome.search, "Select Star System", fontSize, ShowSystemSelector) { IsVisible = hide }, buttonRect);

            // The real line height is measured from text with both a capital and a descender
            // ("Gg"), so info lines do not overlap at this font size.
            infoLineHeight = Display.CreateText(EliteFont.Orbitron, FontSize.Medium, "Gg", float.MaxValue, float.MaxValue, TextAlignment.Leading)
                .Metrics.Height;

            // Loads the initial system. When either the current system or its orrery data is
            // missing, both are passed as null, so the screen starts in its no-data state rather
            // than with half the data.
            EDDBInfo.Models.Spansh.StarSystem? system = this.ScreenManager.StatusManager.CurrentSystem;
            OrrerySystem? orrerySystem = this.ScreenManager.StatusManager.GetOrrerySystem(system);
            if (system == null || orrerySystem == null)
            {
                UpdateSystem(null, null, false, false);
            }
            else
            {
                UpdateSystem(system, orrerySystem, false, false);
            }
        }
    }
}
