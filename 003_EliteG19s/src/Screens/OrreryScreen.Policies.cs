/*
 * Holds the orrery screen's resize and render-target handling plus many small static policy
 * functions that decide camera ownership, adaptive and talking-flight framing, redraw needs, speed
 * settings and flight-marker refresh timing. It also holds the mouse-driven pan, orbit and dolly
 * math and the diagnostic text builders. The instance members share the locked screen state:
 * stored width and height, camera position and target, the camera view controller and the render
 * session. Most static helpers depend only on their arguments, so callers combine them to decide
 * what the instance code does next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using EliteG19s.Orreries;
using EliteG19s.Options;
using EliteG19s.Utilities;
using EliteJournalReader;
using MeThreeD;
using SharpDX;

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        /// <summary>
        /// Reacts to a display size change by rebuilding size-dependent resources, the title text
        /// and the header layout offsets, all under the screen lock.
        /// </summary>
        public override void HandleResize()
        {
            // The tooltip is cleared before taking the lock, so it is cleared even when the size
            // turns out unchanged.
            ClearBodyTooltip();
            lock (locker)
            {
                float width = Display.Width;
                float height = Display.Height;
                // The stored fields are compared with the new size within a 0.1 tolerance. For
                // example, 320 against 320.05 counts as unchanged and returns before any resource
                // is touched.
                if (!HasDisplaySizeChanged(this.width, this.height, width, height))
                {
                    return;
                }

                CancelCameraViewTransition();
                this.width = width;
                this.height = height;

                // Whether a live session existed is read before the resources are recreated,
                // because recreation can replace or dispose it.
                bool hadSession = renderSession != null && !renderSession.IsDisposed;
                RecreateRenderTargetDependentResources();
                // A rebuild is queued only when a session existed and no system switch is running,
                // which leaves the switch to build its own bodies.
                if (ShouldQueueSessionRebuild(hadSession, isSwitchingSystem))
                {
                    RebuildOrreryDrawBodiesOnNextFrame();
                }
                if (title != null && currentSystemName?.Length > 0)
                {
                    title.Dispose();
                    // Displays narrower than 640 get the small title font. The text wraps at the
                    // display width minus 30.
                    bool small = this.Display.Width < 640;
                    this.title = Display.CreateText(EliteFont.Orbitron, small ? FontSize.Small : FontSize.Medium, currentSystemName, this.Display.Width - 30);
                    this.title.Layout.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                }
                // The zoom line sits a quarter of the title height below the title. For example, a
                // title 20 high gives HeaderHeight + 25. With no title it sits at 60, and the
                // speed line is one info line below it.
                this.zoomMessageY = this.title != null ? HeaderHeight + this.title.Metrics.Height * 1.25f : 60;
                this.speedMessageY = this.zoomMessageY + this.infoLineHeight;
                RepositionButtons();
            }
        }


        /// <summary>
        /// Unlike HandleResize, this always cancels the camera transition and queues a body
        /// rebuild, with no size comparison and no check for a session.
        /// </summary>
        protected override void OnRenderTargetRecreated()
        {
            ClearBodyTooltip();
            lock (locker)
            {
                CancelCameraViewTransition();
                RecreateRenderTargetDependentResources();
                RebuildOrreryDrawBodiesOnNextFrame();
            }
        }

        /// <summary>
        /// OrreryRenderStyle.FromOptions turns the current orrery options into a style. Its
        /// RingDensity input ends up as the provider's RingStepSize.
        /// </summary>
        private OrreryRenderStyle GetRenderStyle()
        {
            var options = ScreenManager.Options.OrreryOptions;
            return OrreryRenderStyle.FromOptions(
                options.OrbitLineColor,
                options.OrbitLineLength,
                options.RingDensity);
        }

        /// <summary>
        /// Builds a graphics provider for the given display from the style, so each new provider
        /// reflects the options at the moment it is created.
        /// </summary>
        private OrreryGraphicsProvider CreateOrreryGraphicsProvider(Display display)
        {
            var renderStyle = GetRenderStyle();
            return new OrreryGraphicsProvider(display)
            {
                OrbitLineColor = renderStyle.OrbitLineColor,
                OrbitLineLength = renderStyle.OrbitLineLength,
                RingStepSize = renderStyle.RingStepSize
            };
        }

        /// <summary>
        /// Compares the raw speed value with RealtimeSpeed. Unlike ShouldUseAbsoluteRealtimePhase,
        /// it does not first normalize the speed through ResolveSpeed.
        /// </summary>
        internal static bool ShouldRenderRealtimeFlightMarkers(int speed, bool showFlightVisualization = true)
        {
            return showFlightVisualization && speed == RealtimeSpeed;
        }

        /// <summary>
        /// Unlisted speeds go through ResolveSpeed's default arm, which falls back to realtime. So
        /// a value such as 99 also yields true here.
        /// </summary>
        internal static bool ShouldUseAbsoluteRealtimePhase(int speed)
        {
            return ResolveSpeed(speed).Speed == RealtimeSpeed;
        }

        internal static bool ShouldClearFlightPresentation(
            bool hasTrafficManager,
            bool hasRoot,
            bool hasSystem)
        {
            // The flight presentation is cleared if any one of the traffic manager, root or system
            // is missing.
            return !hasTrafficManager || !hasRoot || !hasSystem;
        }

        internal static OrreryFlightOverlayPresentation CreateFlightOverlayPresentation(
            IReadOnlyList<OrreryFlightMarker> currentMarkers,
            IReadOnlyList<OrreryFlightMarker> callsignMarkers,
            IReadOnlyList<OrreryFlightMarker> speechRouteWaypoints,
            IReadOnlyList<OrreryFlightRouteSegment> speechRouteSegments,
            float headerHeight,
            float displayHeight,
            IReadOnlyList<OrreryFlightMarker> hoverRouteWaypoints = null,
            IReadOnlyList<OrreryFlightRouteSegment> hoverRouteSegments = null)
        {
            // Overlay sizing scales with display height, taking 240 as scale 1 with a floor of
            // 0.75. For example, 480 high gives scale 2 and a top offset of header + 4, while 120
            // high clamps to 0.75 and gives header + 1.5.
            float scale = Math.Max(0.75f, displayHeight / 240f);
            return new OrreryFlightOverlayPresentation(
                currentMarkers,
                callsignMarkers,
                speechRouteWaypoints,
                speechRouteSegments,
                hoverRouteWaypoints,
                hoverRouteSegments,
                headerHeight + 2f * scale,
                scale);
        }

        internal static OrreryFlightMarker ResolveTalkingFlightMarker(
            IReadOnlyList<OrreryFlightMarker> markers)
        {
            // Returns the first marker whose kind is SpeakingFlight. Null entries are skipped by
            // the conditional access, and a null or empty list yields null.
            return markers?.Count > 0
                ? markers.FirstOrDefault(marker =>
                    marker?.MarkerKind == OrreryFlightMarkerKind.SpeakingFlight)
                : null;
        }

        internal static bool ShouldFrameTalkingFlight(
            int speed,
            bool showFlightVisualization,
            bool isTrackingTalkingFlight,
            bool isFollowingHighlight,
            bool hasConversationFlight)
        {
            // Framing the talking flight needs all four conditions: tracking is on, realtime
            // markers are shown, highlight-follow is off, and a conversation flight exists.
            return isTrackingTalkingFlight &&
                ShouldRenderRealtimeFlightMarkers(speed, showFlightVisualization) &&
                !isFollowingHighlight &&
                hasConversationFlight;
        }

        internal static bool ShouldRefitTalkingFlight(
            bool ownsTalkingCamera,
            bool isSameFlight,
            OrreryFlightRouteFramingKey? currentRouteKey,
            OrreryFlightRouteFramingKey requestedRouteKey,
            bool isTransitionActive,
            bool isFollowingMarker)
        {
            // A camera the talking flight does not own, or a different flight, always forces a
            // refit.
            if (!ownsTalkingCamera || !isSameFlight)
            {
                return true;
            }

            // For the same owned flight, a refit happens when no route key is known yet, when the
            // key changed, or when the camera is neither transitioning nor following the marker.
            return !currentRouteKey.HasValue ||
                !currentRouteKey.Value.Equals(requestedRouteKey) ||
                (!isTransitionActive && !isFollowingMarker);
        }

        /// <summary>
        /// Yields a short reason label for a refit. The checks run in a fixed order, so the first
        /// one that matches decides the label.
        /// </summary>
        internal static string ResolveTalkingFlightRefitReason(
            bool wasTalkingFlightCameraOwner,
            bool isSameFlight,
            OrreryFlightRouteFramingKey? currentRouteKey,
            OrreryFlightRouteFramingKey requestedRouteKey)
        {
            if (!wasTalkingFlightCameraOwner)
            {
                return "initial-acquisition";
            }
            if (!isSameFlight)
            {
                return "flight-changed";
            }
            if (!currentRouteKey.HasValue)
            {
                return "route-context-acquired";
            }
            OrreryFlightRouteFramingKey currentKey = currentRouteKey.Value;
            // The anchor keys are compared ordinally on their own. This separates a change of the
            // physical route point pair from a change in the key's other fields.
            if (!string.Equals(
                    currentKey.PreviousAnchorKey,
                    requestedRouteKey.PreviousAnchorKey,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    currentKey.NextAnchorKey,
                    requestedRouteKey.NextAnchorKey,
                    StringComparison.Ordinal))
            {
                return "physical-route-point-pair-changed";
            }
            // With the same anchors, any other difference in the key is reported as a route
            // context change. Fully equal keys mean tracking resumed.
            return !currentKey.Equals(requestedRouteKey)
                ? "route-context-changed"
                : "tracking-resumed";
        }

        internal static string CreateTalkingFlightRefitDiagnostic(
            string flightCode,
            OrreryFlightRouteFramingKey routeKey,
            string reason,
            float? routePairSpan = null,
            float? fitDistance = null)
        {
            // Produces one semicolon-separated key=value line. Each text field goes through the
            // sanitizer and each distance through the distance formatter, so the line keeps a
            // fixed shape.
            return "Orrery DEBUG camera-refit: flightCode=" +
                FormatTalkingFlightDiagnosticField(flightCode) +
                ";flightInstanceId=" +
                FormatTalkingFlightDiagnosticField(routeKey.FlightInstanceId) +
                ";reason=" +
                FormatTalkingFlightDiagnosticField(reason) +
                ";plan=" +
                FormatTalkingFlightDiagnosticField(routeKey.PlanId) +
                ";routePoints=" +
                FormatTalkingFlightDiagnosticField(routeKey.PreviousAnchorKey) +
                "->" +
                FormatTalkingFlightDiagnosticField(routeKey.NextAnchorKey) +
                ";pairSpanLs=" +
                FormatTalkingFlightDiagnosticDistance(routePairSpan) +
                ";fitDistanceLs=" +
                FormatTalkingFlightDiagnosticDistance(fitDistance);
        }

        internal static string CreateTalkingFlightFollowOnlyDiagnostic(
            string flightCode,
            OrreryFlightRouteFramingKey routeKey,
            bool isFollowingOnly,
            string reason)
        {
            // Same layout as the refit line, but it starts with whether follow-only mode was
            // entered or exited, and it has no distance fields.
            return "Orrery DEBUG camera-follow-only: state=" +
                (isFollowingOnly ? "entered" : "exited") +
                ";flightCode=" +
                FormatTalkingFlightDiagnosticField(flightCode) +
                ";flightInstanceId=" +
                FormatTalkingFlightDiagnosticField(routeKey.FlightInstanceId) +
                ";reason=" +
                FormatTalkingFlightDiagnosticField(reason) +
                ";plan=" +
                FormatTalkingFlightDiagnosticField(routeKey.PlanId) +
                ";routePoints=" +
                FormatTalkingFlightDiagnosticField(routeKey.PreviousAnchorKey) +
                "->" +
                FormatTalkingFlightDiagnosticField(routeKey.NextAnchorKey);
        }

        internal static void ResetAdaptiveFramingHistory(OrreryAdaptiveFramingPolicy policy)
        {
            policy?.Reset();
        }

        /// <summary>
        /// Null or whitespace values become "&lt;unknown&gt;". Control characters become spaces,
        /// and whitespace runs collapse to one space. For example, "  AB\tC\n " becomes "AB C".
        /// </summary>
        private static string FormatTalkingFlightDiagnosticField(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "<unknown>";
            }

            string sanitized = new string(value.Trim().Select(c =>
                    char.IsControl(c) ? ' ' : c)
                .ToArray());
            // A null separator array makes Split break on any whitespace. RemoveEmptyEntries then
            // drops the gaps, so the join leaves single spaces.
            sanitized = string.Join(" ", sanitized.Split(
                (char[])null,
                StringSplitOptions.RemoveEmptyEntries));
            // Values longer than 64 characters keep their first 61 and gain "...", which makes
            // exactly 64.
            return sanitized.Length <= 64
                ? sanitized
                : sanitized.Substring(0, 61) + "...";
        }

        private static string FormatTalkingFlightDiagnosticDistance(float? value)
        {
            // Missing, NaN, infinite or negative distances print as "<unknown>".
            if (!value.HasValue ||
                !float.IsFinite(value.Value) ||
                value.Value < 0)
            {
                return "<unknown>";
            }

            // Values are capped at 1000000 and printed with up to two decimals in the invariant
            // culture. For example, 3.5 prints as "3.5" and 2000000 prints as "1000000".
            return Math.Min(value.Value, 1000000f).ToString(
                "0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void LogTalkingFlightRefit(
            string flightCode,
            OrreryFlightRouteFramingKey routeKey,
            string reason,
            float? routePairSpan,
            float? fitDistance)
        {
        }

        private static void LogTalkingFlightFollowOnly(
            string flightCode,
            OrreryFlightRouteFramingKey routeKey,
            bool isFollowingOnly,
            string reason)
        {
        }

        /// <summary>
        /// Talking-flight framing always waits while a camera view sequence runs or while manual
        /// input or a body sequence owns the camera.
        /// </summary>
        internal static bool ShouldDeferTalkingFlightFraming(
            bool cameraViewSequenceActive,
            bool cameraTransitionActive,
            OrreryCameraViewOwner currentOwner)
        {
            if (cameraViewSequenceActive ||
                currentOwner == OrreryCameraViewOwner.Manual ||
                currentOwner == OrreryCameraViewOwner.BodySequence)
            {
                return true;
            }

            // During any other transition it waits, unless the talking flight or adaptive framing
            // already owns the camera.
            return cameraTransitionActive &&
                currentOwner != OrreryCameraViewOwner.TalkingFlight &&
                currentOwner != OrreryCameraViewOwner.AdaptiveFraming;
        }

        internal static OrreryCameraViewOwner ResolveAdaptiveFramingCameraOwner(
            OrreryCameraViewOwner currentOwner)
        {
            // Adaptive framing leaves talking-flight ownership in place and otherwise claims the
            // camera for itself.
            return currentOwner == OrreryCameraViewOwner.TalkingFlight
                ? OrreryCameraViewOwner.TalkingFlight
                : OrreryCameraViewOwner.AdaptiveFraming;
        }

        internal static long TalkingFlightTransitionDurationTicks =>
            OrreryCameraTransition.DefaultDurationTicks;

        internal static long ResolveAdaptiveFramingTransitionDurationTicks(
            bool talkingFlightOwnsCamera)
        {
            // When the talking flight owns the camera, adaptive framing reuses the talking-flight
            // duration. Otherwise it uses the fixed 50000000-tick value.
            return talkingFlightOwnsCamera
                ? TalkingFlightTransitionDurationTicks
                : 50000000L;
        }

        /// <summary>
        /// The interval is 0.075 seconds of Stopwatch ticks, with a floor of 1 tick so it is never
        /// zero.
        /// </summary>
        internal static long FlightMarkerRefreshIntervalTicks =>
            Math.Max(
                1,
                (long)(System.Diagnostics.Stopwatch.Frequency * 0.075));

        internal static bool ShouldRefreshFlightMarkers(
            long sampleTicks,
            long nextRefreshTicks,
            bool isDirty)
        {
            // Markers refresh when marked dirty, when no refresh has been scheduled yet (zero or
            // negative), or once the sample time reaches the scheduled time.
            return isDirty ||
                nextRefreshTicks <= 0 ||
                sampleTicks >= nextRefreshTicks;
        }

        private static long AddFlightMarkerRefreshInterval(long sampleTicks)
        {
            long interval = FlightMarkerRefreshIntervalTicks;
            // Adds the interval but saturates at long.MaxValue instead of overflowing.
            return sampleTicks <= long.MaxValue - interval
                ? sampleTicks + interval
                : long.MaxValue;
        }

        internal static OrrerySpeedSetting ResolveSpeed(int speed)
        {
            // The second argument is Earth days per real second, as the labels show: 1 for one day
            // and 1.0/86400 for realtime. Any value not listed falls back to realtime.
            return speed switch
            {
                RealtimeSpeed => new OrrerySpeedSetting(RealtimeSpeed, 1.0 / 86400, "realtime"),
                -3 => new OrrerySpeedSetting(-3, 1.0 / 1440, "1 second is 1 Earth minute"),
                -2 => new OrrerySpeedSetting(-2, 1.0 / 24, "1 second is 1 Earth hour"),
                -1 => new OrrerySpeedSetting(-1, 0.25, "1 second is 6 Earth hours"),
                0 => new OrrerySpeedSetting(0, 0.5, "1 second is 12 Earth hours"),
                1 => new OrrerySpeedSetting(1, 1, "1 second is 1 Earth day"),
                2 => new OrrerySpeedSetting(2, 7, "1 second is 1 Earth week"),
                3 => new OrrerySpeedSetting(3, 28, "1 second is 4 Earth weeks"),
                4 => new OrrerySpeedSetting(4, 91.06, "1 second is 13 Earth weeks"),
                5 => new OrrerySpeedSetting(5, 182.12, "1 second is 26 Earth weeks"),
                6 => new OrrerySpeedSetting(6, 365.24, "1 second is 1 Earth year"),
                7 => new OrrerySpeedSetting(7, 3652.4, "1 second is 10 Earth years"),
                8 => new OrrerySpeedSetting(8, 7304.8, "1 second is 20 Earth years"),
                9 => new OrrerySpeedSetting(9, 10957.2, "1 second is 30 Earth years"),
                10 => new OrrerySpeedSetting(10, 14609.6, "1 second is 40 Earth years"),
                11 => new OrrerySpeedSetting(11, 18262, "1 second is 50 Earth years"),
                12 => new OrrerySpeedSetting(12, 36524, "1 second is 100 Earth years"),
                13 => new OrrerySpeedSetting(13, 365240, "1 second is 1000 Earth years"),
                _ => new OrrerySpeedSetting(RealtimeSpeed, 1.0 / 86400, "realtime")
            };
        }

        internal static bool HasDisplaySizeChanged(
            float oldWidth,
            float oldHeight,
            float newWidth,
            float newHeight)
        {
            // Either dimension moving by 0.1 or more counts as a change.
            return Math.Abs(newWidth - oldWidth) >= 0.1f
                || Math.Abs(newHeight - oldHeight) >= 0.1f;
        }

        internal static bool ShouldQueueSessionRebuild(
            bool hasSession,
            bool isSwitchingSystem)
        {
            return hasSession && !isSwitchingSystem;
        }

        internal static bool ShouldKeepContinuousRedraw(
            bool isDisposed,
            bool cameraTransitionActive,
            bool sessionTransitionActive,
            bool highlightHoldActive = false,
            bool adaptiveDwellPending = false)
        {
            // Redraw continues while any transition, highlight hold or pending adaptive dwell is
            // active, and never after disposal.
            return !isDisposed &&
                (cameraTransitionActive ||
                    sessionTransitionActive ||
                    highlightHoldActive ||
                    adaptiveDwellPending);
        }

        internal static bool ShouldEvaluateAdaptiveFraming(
            bool isDisposed,
            bool isSuspended,
            OrreryFramingPreset preset,
            bool cameraTransitionActive,
            bool highlightSequenceActive,
            bool highlightHoldActive,
            bool talkingFlightOwnsCamera = false)
        {
            // Adaptive framing runs only for the Crew or Optimal presets. It waits out any
            // transition or talking-flight ownership, and during a highlight sequence it runs only
            // in its hold phase.
            return !isDisposed &&
                !isSuspended &&
                !talkingFlightOwnsCamera &&
                !cameraTransitionActive &&
                (preset == OrreryFramingPreset.Crew ||
                    preset == OrreryFramingPreset.Optimal) &&
                (!highlightSequenceActive || highlightHoldActive);
        }

        /// <summary>
        /// A missing controller, session or sequence counts as inactive through the null-coalescing
        /// defaults.
        /// </summary>
        protected override bool RequiresContinuousRedrawForScreen =>
            ShouldKeepContinuousRedraw(
                disposedValue,
                cameraViewController?.IsTransitionActive ?? false,
                renderSession?.IsFramingTransitionActive ?? false,
                cameraViewSequence?.IsHighlightHolding ?? false,
                adaptiveFramingPolicy.HasPendingClearStateDwell);

        internal static bool ShouldClearBodyTooltipForGeneration(
            long previousGeneration,
            long currentGeneration)
        {
            // A negative previous generation never triggers a clear, so the first recorded
            // generation does not remove a tooltip.
            return previousGeneration >= 0 && previousGeneration != currentGeneration;
        }

        internal static int ClampSpeed(int speed)
        {
            // Limits the speed index to the range -4 to 13.
            return Math.Max(-4, Math.Min(13, speed));
        }

        internal static (Vector3 Position, Vector3 Target) TranslateCameraPose(
            Vector3 position,
            Vector3 target,
            Vector3 positionDelta,
            Vector3 targetDelta)
        {
            return (position + positionDelta, target + targetDelta);
        }

        internal static float CameraMaximumTiltRadians => (float)(Math.PI / 2.0 - 0.01);

        internal static bool HasExceededCameraDragThreshold(
            System.Drawing.Point start,
            System.Drawing.Point current,
            int threshold = CameraDragThresholdPixels)
        {
            // A negative threshold is treated as 0, so any movement counts. Working in long with
            // squared distances avoids a square root and int overflow. For example, a move of (3,
            // 4) gives 25, which meets a threshold of 5 (also 25).
            threshold = Math.Max(0, threshold);
            long dx = (long)current.X - start.X;
            long dy = (long)current.Y - start.Y;
            long distanceSquared = dx * dx + dy * dy;
            long thresholdSquared = (long)threshold * threshold;
            return distanceSquared >= thresholdSquared;
        }

        internal static CameraDragMode ResolveCameraDragMode(
            MouseButtons button,
            bool canAnimate,
            bool inputBlocked)
        {
            // A left drag pans and a middle drag orbits. Any other button, or a screen that cannot
            // animate or has input blocked, gives None.
            return canAnimate && !inputBlocked
                ? button switch
                {
                    MouseButtons.Left => CameraDragMode.Pan,
                    MouseButtons.Middle => CameraDragMode.Orbit,
                    _ => CameraDragMode.None,
                }
                : CameraDragMode.None;
        }

        internal static bool ShouldActivateCameraDrag(
            CameraDragMode mode,
            System.Drawing.Point start,
            System.Drawing.Point current)
        {
            // A drag becomes active only once its mode is set and the pointer has moved past the
            // default pixel threshold.
            return mode != CameraDragMode.None &&
                HasExceededCameraDragThreshold(start, current);
        }

        internal static bool ShouldHandleCameraDolly(Keys modifiers)
        {
            // Any modifier combination that includes Control returns false, so the dolly is
            // skipped.
            return !modifiers.HasFlag(Keys.Control);
        }

        internal static OrreryCameraPose CalculateCameraPanPose(
            Vector3 position,
            Vector3 target,
            float deltaX,
            float deltaY,
            float viewportWidth,
            float viewportHeight)
        {
            // The same delta is added to both position and target, which keeps the view direction
            // and distance while moving the camera sideways.
            OrreryCameraPose currentPose =
                OrreryViewportCalculator.SanitizeCameraInput(
                    position,
                    target,
                    currentDirection: position - target);
            Vector3 delta = CalculateCameraLocalPanTranslation(
                currentPose.Position,
                currentPose.Target,
                deltaX,
                deltaY,
                viewportWidth,
                viewportHeight);

            return OrreryViewportCalculator.SanitizeCameraInput(
                currentPose.Position + delta,
                currentPose.Target + delta,
                currentDirection: currentPose.Position - currentPose.Target);
        }

        internal static Vector3 CalculateCameraLocalPanTranslation(
            Vector3 position,
            Vector3 target,
            float deltaX,
            float deltaY,
            float viewportWidth,
            float viewportHeight)
        {
            if (!TryCalculateCameraBasis(
                    position,
                    target,
                    out Vector3 right,
                    out Vector3 up,
                    out OrreryCameraPose currentPose))
            {
                return Vector3.Zero;
            }

            // A non-finite or non-positive viewport height is replaced with 1 to avoid dividing by
            // zero.
            float usableHeight = FiniteValueHelper.IsFinite(viewportHeight) && viewportHeight > 0
                ? viewportHeight
                : 1f;
            // World units per pixel assume a half vertical field of view of 30 degrees (tan is
            // about 0.577). For example, distance 100 and height 240 give about 0.481 units per
            // pixel, so a 10-pixel drag moves about 4.81.
            float halfVerticalFovTangent = (float)Math.Tan(Math.PI / 6.0);
            float worldUnitsPerPixel = 2f * currentPose.Distance *
                halfVerticalFovTangent / usableHeight;
            // A positive deltaX moves the camera opposite the right vector, and a positive deltaY
            // moves it along up. A non-finite result becomes no movement.
            var translation = -right * (deltaX * worldUnitsPerPixel) +
                up * (deltaY * worldUnitsPerPixel);
            return FiniteValueHelper.IsFinite(translation) ? translation : Vector3.Zero;
        }

        internal static OrreryCameraPose CalculateCameraOrbitPose(
            Vector3 position,
            Vector3 target,
            float deltaX,
            float deltaY,
            float radiansPerPixel = CameraOrbitRadiansPerPixel)
        {
            OrreryCameraPose currentPose =
                OrreryViewportCalculator.SanitizeCameraInput(
                    position,
                    target,
                    currentDirection: position - target);
            // The offset from the target is turned into a yaw (atan2 of X and Z) and a tilt above
            // the XZ plane. Pixel deltas are subtracted from these before the offset is rebuilt at
            // the same distance.
            Vector3 offset = currentPose.Position - currentPose.Target;
            float horizontal = (float)Math.Sqrt(
                offset.X * offset.X + offset.Z * offset.Z);
            float yawAngle =
                (float)Math.Atan2(offset.X, offset.Z) - deltaX * radiansPerPixel;
            float tiltAngle =
                (float)Math.Atan2(offset.Y, horizontal) - deltaY * radiansPerPixel;
            // Clamping tilt keeps the camera short of straight up or down, where the pan basis
            // would have to fall back to its second axis.
            NormalizeCameraAngles(ref yawAngle, ref tiltAngle);
            float cosTilt = (float)Math.Cos(tiltAngle);
            Vector3 positionOffset =
                new Vector3(
                    currentPose.Distance * cosTilt * (float)Math.Sin(yawAngle),
                    currentPose.Distance * (float)Math.Sin(tiltAngle),
                    currentPose.Distance * cosTilt * (float)Math.Cos(yawAngle));
            return OrreryViewportCalculator.SanitizeCameraInput(
                currentPose.Target + positionOffset,
                currentPose.Target,
                currentDirection: positionOffset);
        }

        internal static OrreryCameraPose CalculateCameraDollyPose(
            Vector3 position,
            Vector3 target,
            int delta)
        {
            OrreryCameraPose currentPose =
                OrreryViewportCalculator.SanitizeCameraInput(
                    position,
                    target,
                    currentDirection: position - target);
            if (delta == 0)
            {
                return currentPose;
            }

            // Each wheel step multiplies the distance by CameraDollyScale once, so positive and
            // negative steps scale in opposite directions.
            double nextDistance = currentPose.Distance * Math.Pow(CameraDollyScale, delta);
            // If the power overflows or turns non-finite, a positive delta snaps to the minimum
            // distance and a negative one to the maximum. The result is then clamped into that
            // range.
            float clampedDistance = !double.IsFinite(nextDistance)
                ? delta > 0 ? OrreryViewportCalculator.MinimumCameraDistance : OrreryViewportCalculator.MaximumCameraDistance
                : (float)nextDistance;
            clampedDistance = Math.Max(
                OrreryViewportCalculator.MinimumCameraDistance,
                Math.Min(
                    OrreryViewportCalculator.MaximumCameraDistance,
                    clampedDistance));
            Vector3 direction = currentPose.Position - currentPose.Target;
            // Dividing by the pose distance makes the offset a unit direction, so the new position
            // sits at exactly the clamped distance along the same line.
            direction /= currentPose.Distance;
            return OrreryViewportCalculator.SanitizeCameraInput(
                currentPose.Target + direction * clampedDistance,
                currentPose.Target,
                currentDirection: direction);
        }

        /// <summary>
        /// Builds unit right and up vectors for the camera. It returns false with zero vectors
        /// whenever the distance or any intermediate length is zero or non-finite.
        /// </summary>
        private static bool TryCalculateCameraBasis(
            Vector3 position,
            Vector3 target,
            out Vector3 right,
            out Vector3 up,
            out OrreryCameraPose currentPose)
        {
            currentPose = OrreryViewportCalculator.SanitizeCameraInput(
                position,
                target,
                currentDirection: position - target);
            Vector3 forward = currentPose.Target - currentPose.Position;
            float distance = forward.Length();
            if (!FiniteValueHelper.IsFinite(distance) || distance <= 0f)
            {
                right = Vector3.Zero;
                up = Vector3.Zero;
                return false;
            }
            forward /= distance;
            // Right is forward crossed with world up. When forward is nearly vertical that cross
            // is almost zero, so world Z is used instead.
            right = Vector3.Cross(forward, Vector3.UnitY);
            if (right.LengthSquared() <= 0.000001f)
            {
                right = Vector3.Cross(forward, Vector3.UnitZ);
            }
            float rightLength = right.Length();
            if (!FiniteValueHelper.IsFinite(rightLength) || rightLength <= 0f)
            {
                right = Vector3.Zero;
                up = Vector3.Zero;
                return false;
            }
            right /= rightLength;
            // Up is recomputed from right and forward, so the three axes are mutually
            // perpendicular.
            up = Vector3.Cross(right, forward);
            float upLength = up.Length();
            if (!FiniteValueHelper.IsFinite(upLength) || upLength <= 0f)
            {
                right = Vector3.Zero;
                up = Vector3.Zero;
                return false;
            }
            up /= upLength;
            return FiniteValueHelper.IsFinite(right) && FiniteValueHelper.IsFinite(up);
        }

        internal static void NormalizeCameraAngles(ref float yawAngle, ref float tiltAngle)
        {
            const float pi = (float)Math.PI;
            const float pi2 = 2f * pi;
            // IEEERemainder wraps yaw into the range -pi to pi. For example, 4 radians becomes
            // about -2.283.
            if (yawAngle > pi || yawAngle < -pi)
            {
                yawAngle = (float)Math.IEEERemainder(yawAngle, pi2);
            }
            float maxTilt = CameraMaximumTiltRadians;
            // Tilt is clamped to the maximum tilt in both directions.
            tiltAngle = Math.Max(-maxTilt, Math.Min(maxTilt, tiltAngle));
            if (yawAngle > pi || yawAngle < -pi)
            {
                yawAngle = (float)Math.IEEERemainder(yawAngle, pi2);
            }
        }

        internal static bool IsRenderedBodyHit(
            int x,
            int y,
            (Vector2 Position, float Radius, float ProjectionWNormal) renderedPosition,
            float renderedRadius)
        {
            // Forwards to the shared hit-testing helper with the rendered position, radius and
            // projection data unchanged.
            return OrreryBodyHitTesting.IsRenderedBodyHit(
                x,
                y,
                renderedPosition,
                renderedRadius);
        }

        internal static bool ShouldUpdateSystemForPositionChange(
            bool isSystemChange,
            bool isNewBody,
            bool isShowingCustomOrrery)
        {
            // Position changes never update the system while a custom orrery is shown. Otherwise a
            // system change or a new body triggers the update.
            return !isShowingCustomOrrery && (isSystemChange || isNewBody);
        }

        internal static bool ShouldAdvanceHighlight(long ticks, long deadline)
        {
            // Assumes a highlighted body is present.
            return ShouldAdvanceHighlight(true, ticks, deadline);
        }

        internal static bool ShouldAdvanceHighlight(
            bool hasHighlightedBody,
            long ticks,
            long deadline)
        {
            // The deadline itself does not advance the highlight; only a later tick does.
            return hasHighlightedBody && ticks > deadline;
        }

        internal static bool ShouldStartNewBodyCameraSequence(
            bool isFollowingHighlight,
            bool bodyIsCameraFocus,
            bool cameraTransitionActive)
        {
            // Starts a new body camera sequence unless highlight-follow is on. When the body is
            // already the focus, it starts only if a transition is still running.
            return !isFollowingHighlight &&
                (!bodyIsCameraFocus || cameraTransitionActive);
        }

        internal static void ApplyCameraPose(
            Camera camera,
            Vector3 position,
            Vector3 target,
            Vector3 rotation)
        {
            // A null camera is ignored.
            if (camera == null)
            {
                return;
            }

            camera.SetPose(position, target, rotation);
        }

        internal static OrreryCameraPose ResolveInitialCameraPose(
            OrreryCameraPose sessionPose,
            OrreryCameraPose fallbackPose)
        {
            // The session's pose is preferred whenever it is finite; otherwise the fallback is
            // used.
            return !sessionPose.IsFinite
                ? fallbackPose
                : sessionPose;
        }

        internal static OrreryFramingPreset ResolveTalkingFlightFramingPreset()
        {
            return OrreryFramingPreset.Optimal;
        }

        internal static long HighlightTourStageDurationTicks =>
            TimeSpan.FromSeconds(1).ToAppTicks();

        internal static bool ShouldStartHighlightTour(
            bool isFollowingHighlight,
            bool highlightChanged,
            bool requestCameraView = true)
        {
            // A highlight tour starts only when following highlights, when the highlight changed,
            // and when a camera view was requested.
            return isFollowingHighlight && highlightChanged && requestCameraView;
        }

        internal static bool ResolveFollowHighlightAfterManualInput(
            bool isFollowingHighlight,
            bool inputAccepted)
        {
            // Accepted manual input always turns highlight-follow off. Rejected input leaves it as
            // it was.
            return inputAccepted
                ? false
                : isFollowingHighlight;
        }

        private OrreryCameraPose GetWorldCameraPose()
        {
            // The stored camera position and target are relative to the focus body's mesh. Adding
            // the mesh position converts them to world space, and with no focus the origin is
            // used.
            Vector3 offset = CameraFocus?.Mesh?.Position ?? Vector3.Zero;
            return OrreryViewportCalculator.SanitizeCameraInput(
                cameraPosition + offset,
                cameraTarget + offset,
                currentDirection: cameraPosition - cameraTarget);
        }

        private void EnsureCameraViewController()
        {
            // Created lazily from the current world pose. Later calls keep the existing
            // controller.
            cameraViewController ??= new OrreryCameraViewController(GetWorldCameraPose());
        }

        private long GetCameraRequestTicks()
        {
            return TimeProvider.NowToAppTicks();
        }

        private OrreryFramingPreset CurrentFramingPreset =>
            ResolveFramingPreset(
                Options?.FramingPreset,
                Display.Width,
                Display.Height);

        /// <summary>
        /// Animation needs an undisposed screen, no system switch in progress, a main star draw
        /// body and a camera.
        /// </summary>
        private bool CanAnimateCameraView =>
            !disposedValue &&
            !isSwitchingSystem &&
            MainStarDrawBody != null &&
            camera != null;

        /// <summary>
        /// Makes sure the controller exists, then overwrites its pose with the current world pose
        /// so it matches any direct camera changes.
        /// </summary>
        private void SynchronizeCameraViewController()
        {
            EnsureCameraViewController();
            cameraViewController.SetPose(GetWorldCameraPose());
        }

        private OrreryCameraPose CalculateSharedCameraPose(
            OrreryFramingPreset framingPreset,
            OrreryFramingMode framingMode,
            OrreryDrawBody focusBody,
            out OrreryFramingResult framingResult,
            Vector3? target = null,
            bool useOrbitPlaneAwareCamera = false)
        {
            // With no usable render session, framingResult stays at its default and the
            // controller's current pose (or the world pose) is returned.
            framingResult = default;
            OrreryCameraPose defaultPose =
                cameraViewController?.CurrentPose ?? GetWorldCameraPose();
            if (renderSession == null || renderSession.IsDisposed)
            {
                return defaultPose;
            }

            // Body identity is passed only for neighborhood framing with a focus body. The Id64 is
            // sent only when positive; otherwise null is passed.
            bool isNeighborhoodFocus =
                framingMode == OrreryFramingMode.Neighborhood && focusBody != null;
            framingResult = renderSession.CalculateFraming(
                ResolveFramingPreset(framingPreset),
                framingMode,
                isNeighborhoodFocus && focusBody.Body.Id64 > 0
                    ? focusBody.Body.Id64
                    : null,
                isNeighborhoodFocus ? focusBody.Body.BodyId : null,
                isNeighborhoodFocus ? focusBody.Body.Name : null,
                target,
                defaultPose.Position - defaultPose.Target,
                SystemOrreryClock.Instance.UtcNow,
                useOrbitPlaneAwareCamera);
            // A non-finite framing result falls back to the default pose, so the camera is never
            // given non-finite values from here.
            return framingResult.IsFinite ? framingResult.Camera : defaultPose;
        }
    }
}
