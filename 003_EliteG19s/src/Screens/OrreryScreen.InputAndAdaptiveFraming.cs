/*
 * Handles user input and automatic camera framing for the orrery screen. Zoom, camera moves and
 * tilt all run the same steps first: they drop follow-highlight, suspend adaptive framing, and
 * cancel any camera transition. Only then do they change the pose, so no automatic motion
 * overrides the user. Clicks either highlight a body or send the camera to a framing. Keys change
 * the simulation speed. Adaptive framing works in two steps: candidate bodies are picked when the
 * body generation changes, and then on each evaluation their projected disks are scored into a
 * stabilized pose that the view controller animates to. The rest covers body tooltips, marker
 * signs drawn above highlighted bodies, and teardown of the screen's resources.
 */
using EliteG19s.Animations;
using EliteG19s.Orreries;
using EliteJournalReader.Events;
using MeThreeD;
using Newtonsoft.Json;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using SpaceTrafficControl;
using SpaceTrafficControl.Navigation;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Brush = SharpDX.Direct2D1.Brush;
using Color = SharpDX.Color;
using Math = System.Math;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = SharpDX.RectangleF;
using ThreeVector = System.Numerics.Vector3;

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        #region Speed

        /// <summary>
        /// Immutable triple that ties a speed step to a velocity and the message shown for it; all
        /// values are fixed at construction.
        /// </summary>
        internal readonly struct OrrerySpeedSetting
        {
            internal OrrerySpeedSetting(int speed, double velocity, string message)
            {
                Speed = speed;
                Velocity = velocity;
                Message = message;
            }

            internal int Speed { get; }

            internal double Velocity { get; }

            internal string Message { get; }
        }

        /// <summary>
        /// Records which mechanism currently drives the camera. Adaptive framing checks for
        /// TalkingFlight both to decide whether to run and to pick its transition duration.
        /// </summary>
        internal enum OrreryCameraViewOwner
        {
            None,
            Manual,
            AdaptiveFraming,
            BodySequence,
            TalkingFlight
        }

        #endregion //Speed

        /// <summary>
        /// Static readonly, so it is shared by every instance and cannot be reassigned; Y lifts the
        /// point above the XZ plane and Z sets it back along the depth axis.
        /// </summary>
        public static readonly Vector3 DEFAULT_POSITION = new Vector3(0f, 0.35f, 1f);

        #region Camera

        /// <summary>
        /// Returns false when there is no wheel movement, when the modifiers do not call for a
        /// dolly, or when the pointer is over a blocked area, which leaves the event unhandled.
        /// </summary>
        public override bool HandleMouseWheel(int delta, Point location, Keys modifiers)
        {
            if (delta == 0 ||
                !ShouldHandleCameraDolly(modifiers) ||
                IsCameraInputBlocked(location))
            {
                return false;
            }

            return ApplyZoom(delta);
        }

        /// <summary>
        /// Each call counts as one wheel notch of +1 (here) or -1 (below); the handled result is
        /// discarded.
        /// </summary>
        private void ZoomCameraIn()
        {
            _ = ApplyZoom(1);
        }

        private void ZoomCameraOut()
        {
            _ = ApplyZoom(-1);
        }

        /// <summary>
        /// Returns false without touching state when the delta is zero or the view cannot animate.
        /// Otherwise the manual-input steps run first, and the transition is cancelled before the
        /// dolly. That way the new pose starts from the current camera and is not replaced by an
        /// older request.
        /// </summary>
        private bool ApplyZoom(int wheelDelta)
        {
            if (wheelDelta == 0 ||
                !CanAnimateCameraView)
            {
                return false;
            }

            DisableFollowHighlightForManualInput();
            SuspendAdaptiveFramingForManualInput();
            CancelCameraViewTransition(GetCameraRequestTicks(), true);
            ApplyInteractiveRelativePose(
                CalculateCameraDollyPose(
                    cameraPosition,
                    cameraTarget,
                    wheelDelta));
            Display?.RequestRedraw();
            return true;
        }

        /// <summary>
        /// The base handler gets the first chance. After that, the click is always consumed,
        /// whether it hits a body or lands on empty space.
        /// </summary>
        public override bool HandleMouseClick(int x, int y)
        {
            if (base.HandleMouseClick(x, y))
                return true;

            // One tick stamp serves every request made by this click, so the highlight and camera
            // requests share a time base.
            long requestTicks = GetCameraRequestTicks();

            if (drawOrder != null)
            {
                // Walks the draw order from the last entry back to the first; the first body whose
                // rendered disk contains the point ends the search.
                for (int i = drawOrder.Count - 1; i >= 0; i--)
                {
                    if (drawOrder[i] is not OrreryDrawBody body)
                        continue;

                    if (!IsRenderedBodyHit(
                        x,
                        y,
                        body.RenderedPosition,
                        body.RenderedRadius))
                    {
                        continue;
                    }

                    // Clicking the body that is already highlighted asks for an animated
                    // neighbourhood framing around it. Clicking any other body highlights it
                    // instead.
                    if (ReferenceEquals(
                        body,
                        currentHighlightedBody?.Value))
                    {
                        _ = RequestCameraView(
                            body,
                            CurrentFramingPreset,
                            OrreryFramingMode.Neighborhood,
                            OrreryCameraViewTransitionKind.Animated,
                            requestTicks);
                    }
                    else
                    {
                        HighlightBody(
                            body,
                            requestTicks,
                            604800d,
                            true);

                        // A new camera sequence starts only when the helper agrees, given the
                        // follow state, whether the body is already the camera focus, and whether
                        // a transition is running.
                        if (ShouldStartNewBodyCameraSequence(
                            isFollowingHighlight,
                            ReferenceEquals(body, CameraFocus),
                            cameraViewController?.IsTransitionActive == true))
                        {
                            BeginNewBodyCameraSequence(
                                body.Body.Name,
                                requestTicks);
                        }
                    }

                    return true;
                }
            }

            // A miss, or a click with no draw order, clears the highlight and resets the
            // highlight-switch time. It then animates back to a full-system framing around the
            // main star's draw body.
            ClearHighlightedBody();
            nextHighlightSwitchTicks = 0;
            _ = RequestCameraView(
                MainStarDrawBody?.Search(
                    b => b.Body == orrerySystem!.MainStar)!,
                CurrentFramingPreset,
                OrreryFramingMode.FullSystem,
                OrreryCameraViewTransitionKind.Animated,
                requestTicks);

            return true;
        }

        /// <summary>
        /// Returns false if there is no render session, no body under the point, or blank tooltip
        /// text. If the same body still has the same text, the existing target is kept and only its
        /// bounds are updated; otherwise a new target is built.
        /// </summary>
        private bool TryHandleBodyTooltip(int x, int y)
        {
            if (renderSession == null ||
                !renderSession.TryGetRenderedBodyAtPoint(x, y, out OrreryDrawBody body))
            {
                return false;
            }

            string text = OrreryBodyHitTesting.GetTooltipText(body);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var hitRegion = new OrreryBodyHitRegion(body);
            RectangleF bounds = OrreryBodyHitTesting.GetTooltipBounds(
                hitRegion,
                Vector2.Zero);

            if (bodyTooltipTarget == null ||
                !ReferenceEquals(bodyTooltipBody, body) ||
                !string.Equals(bodyTooltipTarget.Text, text, StringComparison.Ordinal))
            {
                bodyTooltipBody = body;
                bodyTooltipTarget = new TooltipTarget(
                    bodyTooltipOwner,
                    text,
                    bounds,
                    TooltipPlacement.Auto);
            }
            else
            {
                bodyTooltipTarget.UpdateGeometry(bounds, bounds);
            }

            Display.TooltipPresenter.SetTarget(bodyTooltipTarget);
            return true;
        }

        /// <summary>
        /// Comma lowers the speed by one step, period raises it by one, and Space restores the
        /// default. Every other key returns false so it can be handled elsewhere.
        /// </summary>
        public override bool HandleKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Oemcomma: ChangeSpeed(-1); return true;
                case Keys.OemPeriod: ChangeSpeed(1); return true;
                case Keys.Space: SetSpeed(DefaultSpeed); return true;
                default: return false;
            }
        }

        #endregion

        #region World

        /// <summary>
        /// Shifts position and target by their own deltas. Orbit angles are then recomputed from
        /// the new position so later tilt or orbit steps start from this pose, and the controller
        /// is synced so its current pose matches.
        /// </summary>
        public void MoveCamera(Vector3 positionDelta, Vector3 targetDelta)
        {
            DisableFollowHighlightForManualInput();
            SuspendAdaptiveFramingForManualInput();
            CancelCameraViewTransition(GetCameraRequestTicks(), true);

            (cameraPosition, cameraTarget) = TranslateCameraPose(
                cameraPosition,
                cameraTarget,
                positionDelta,
                targetDelta);
            UpdateAnglesFromPosition();
            SynchronizeCameraViewController();
        }

        /// <summary>
        /// Tilt changes but the distance to the target does not. For example, a position at
        /// (0,0,10) with the target at the origin keeps radius 10, and only its direction is
        /// rebuilt from the normalized angles.
        /// </summary>
        public void AdjustTilt(float delta)
        {
            DisableFollowHighlightForManualInput();
            SuspendAdaptiveFramingForManualInput();
            CancelCameraViewTransition(GetCameraRequestTicks(), true);
            tiltAngle += delta;
            NormalizeAngles();
            float radius = (cameraPosition - cameraTarget).Length();
            RecalculatePositionFromAngles(radius);
            SynchronizeCameraViewController();
        }

        /// <summary>
        /// The first Advance on an instance returns the current (resolved) preset and asks for a
        /// reset. Every later call cycles one preset forward. For example, press 1 on preset P
        /// resets P, and press 2 moves to the next preset. Nothing in the class clears the flag.
        /// </summary>
        internal sealed class ResetFramingButtonSequence
        {
            private bool hasResetCurrentFraming;

            internal OrreryFramingPreset Advance(
                OrreryFramingPreset currentPreset,
                out bool shouldResetCurrentFraming)
            {
                currentPreset = ResolveFramingPreset(currentPreset);
                shouldResetCurrentFraming = !hasResetCurrentFraming;
                hasResetCurrentFraming = true;
                return shouldResetCurrentFraming
                    ? currentPreset
                    : CycleFramingPreset(currentPreset, 1);
            }
        }

        /// <summary>
        /// Runs only when the gate allows it, given the disposed, suspended, preset, transition,
        /// sequence, highlight-hold and talking-flight states. It also needs a render session and
        /// at least one candidate, so an empty candidate list after a reset stops it here.
        /// </summary>
        private void EvaluateAdaptiveFraming(long ticks)
        {
            if (!ShouldEvaluateAdaptiveFraming(
                    disposedValue,
                    adaptiveFramingSuspended,
                    adaptiveFramingPreset,
                    cameraViewController?.IsTransitionActive == true,
                    cameraViewSequence?.IsActive == true,
                    cameraViewSequence?.IsHighlightHolding == true,
                    cameraViewOwner == OrreryCameraViewOwner.TalkingFlight) ||
                renderSession is null ||
                adaptiveCandidateOrdinals.Length == 0)
            {
                return;
            }

            // Fills the projected disks for this frame's candidates; the evaluation call below
            // reads them.
            renderSession.PopulateRenderedAdaptiveDisks(
                adaptiveCandidateOrdinals,
                adaptiveProjectedDisks);
            if (!renderSession.TryEvaluateAdaptiveFraming(
                    adaptiveFramingPolicy,
                    adaptiveFramingPreset,
                    ticks,
                    cameraViewController!.CurrentPose,
                    adaptiveCandidateOrdinals,
                    adaptivePrimaryStarOrdinal,
                    adaptiveSelectionIsFullSystem,
                    adaptiveProjectedDisks,
                    out OrreryAdaptiveFramingDecision decision,
                    out OrreryCameraPose stabilizedPose))
            {
                return;
            }

            // On success, adaptive framing takes ownership unless the resolver keeps the current
            // owner. A talking-flight owner gets its own transition duration.
            cameraViewOwner = ResolveAdaptiveFramingCameraOwner(cameraViewOwner);
            bool isTalkingFlightOwner =
                cameraViewOwner == OrreryCameraViewOwner.TalkingFlight;
            cameraViewController.Request(
                stabilizedPose,
                OrreryCameraViewTransitionKind.Animated,
                ticks,
                ResolveAdaptiveFramingTransitionDurationTicks(
                    isTalkingFlightOwner));
            // The pending focus stays on the current focus, and it follows the body only while a
            // highlight is being held.
            PendingCameraFocus = CameraFocus;
            pendingCameraFocusFollowsBody =
                cameraViewSequence?.IsHighlightHolding == true;

            // If the request left no transition running, the pose is committed immediately rather
            // than after a transition.
            if (!cameraViewController.IsTransitionActive)
                CommitCameraView(cameraViewController.CurrentPose);

            Display?.RequestRedraw();
        }

        /// <summary>
        /// Sets the suspended flag that the evaluation gate checks; nothing here clears it again.
        /// </summary>
        private void SuspendAdaptiveFramingForManualInput()
        {
            adaptiveFramingSuspended = true;
            ResetAdaptiveFramingTracking();
        }

        /// <summary>
        /// Emptying the candidates makes EvaluateAdaptiveFraming return early until
        /// RefreshAdaptiveCandidateSelection fills them again; -1 marks that there is no primary
        /// star.
        /// </summary>
        private void ResetAdaptiveFramingTracking()
        {
            ResetAdaptiveFramingHistory(adaptiveFramingPolicy);
            adaptiveCandidateOrdinals = Array.Empty<int>();
            adaptiveProjectedDisks.Clear();
            adaptivePrimaryStarOrdinal = -1;
            adaptiveSelectionIsFullSystem = false;
        }

        /// <summary>
        /// Acts only for the Gas and Optimal presets; for any other preset the candidates stay as
        /// they are. The current view direction (position minus target) is passed in, or null when
        /// there is no controller.
        /// </summary>
        private void RefreshAdaptiveCandidateSelection()
        {
            if (renderSession == null ||
                renderSession.IsDisposed ||
                (adaptiveFramingPreset != OrreryFramingPreset.Gas &&
                    adaptiveFramingPreset != OrreryFramingPreset.Optimal))
            {
                return;
            }

            OrreryFramingResult result = renderSession.CalculateFraming(
                adaptiveFramingPreset,
                adaptiveFramingMode,
                adaptiveFocalBodyId64,
                adaptiveFocalBodyId,
                adaptiveFocalBodyName,
                adaptiveRequestedTarget,
                cameraViewController is null
                    ? null
                    : cameraViewController.CurrentPose.Position -
                        cameraViewController.CurrentPose.Target,
                SystemOrreryClock.Instance.UtcNow,
                adaptiveUseOrbitPlaneAwareCamera);
            // A non-finite framing result leaves the previous candidates in place.
            if (!result.IsFinite)
                return;

            adaptiveCandidateOrdinals = renderSession.GetAdaptiveFitCandidateOrdinals(
                result,
                out adaptivePrimaryStarOrdinal,
                out adaptiveSelectionIsFullSystem);
        }

        /// <summary>
        /// Keeps an open tooltip aligned with its body as the view moves. If the tooltip text no
        /// longer equals the body's hit-region name, the tooltip is cleared instead of being moved.
        /// </summary>
        private void RefreshBodyTooltipGeometry()
        {
            if (bodyTooltipBody is null || bodyTooltipTarget is null)
                return;

            var hitRegion = new OrreryBodyHitRegion(bodyTooltipBody);
            if (!string.Equals(
                    bodyTooltipTarget.Text,
                    hitRegion.Name,
                    StringComparison.Ordinal))
            {
                ClearBodyTooltip();
                return;
            }

            RectangleF bounds = OrreryBodyHitTesting.GetTooltipBounds(
                hitRegion,
                Vector2.Zero);
            bodyTooltipTarget.UpdateGeometry(bounds, bounds);
        }

        /// <summary>
        /// Clears the presenter first and then drops both references, so the next hover builds a
        /// fresh target.
        /// </summary>
        private void ClearBodyTooltip()
        {
            Display?.TooltipPresenter.Clear(bodyTooltipOwner);
            bodyTooltipTarget = null;
            bodyTooltipBody = null;
        }

        /// <summary>
        /// Uses -1 when there is no session. When the helper reports a generation change, the
        /// tooltip is dropped because it points at an old body, and adaptive tracking is reset and
        /// rebuilt. The current generation is stored on every call.
        /// </summary>
        private void ObserveBodyGeneration()
        {
            long currentGeneration = renderSession?.BodyGeneration ?? -1;
            if (ShouldClearBodyTooltipForGeneration(bodyGeneration, currentGeneration))
            {
                ClearBodyTooltip();
                ResetAdaptiveFramingTracking();
                RefreshAdaptiveCandidateSelection();
            }
            bodyGeneration = currentGeneration;
        }

        #endregion //World

        #region Drawing handlers

        /// <summary>
        /// Draws a marker bitmap above a body that is highlighted either for information or as the
        /// current position; its Initialize and Update do nothing.
        /// </summary>
        private class OrrerySign : IOrreryDrawObject, IDisposable
        {
            private readonly OrreryDrawBody drawBody;
            private readonly OrreryScreen screen;
            /// <summary>
            /// Position reports the mesh position minus this tiny offset along the forward axis, so
            /// the sign sits just off the body's centre in depth.
            /// </summary>
            private readonly Vector3 depthNudge = Vector3.ForwardLH * 0.0001f;
            private readonly float markerScale;
            private bool disposedValue;

            public OrrerySign(OrreryDrawBody body, OrreryScreen screen)
            {
                drawBody = body;
                this.screen = screen;
                // Markers scale with the square root of the display height relative to 240. For
                // example, a height of 240 gives 0.15, so the information marker is 11.4 by 19.2
                // pixels; a height of 480 gives about 0.212.
                var displayScale = Display.Height / 240f;
                markerScale = (float)(Math.Sqrt(displayScale) * 0.15);
            }

            public OrreryBody Body => drawBody.Body;

            public Vector3 Position => drawBody.Mesh.Position - depthNudge;
            private Display Display => screen.Display;

            public void Initialize()
            {
            }

            public void Update(long ticks)
            {
            }

            public void Draw(Camera camera, long ticks)
            {
                // ShowInformation wins; the current-position marker is drawn only when that flag
                // is absent. The information marker is lifted by 1.1 times the scaled radius,
                // while the position marker below uses the raw radius.
                if (drawBody.HighlightType.HasFlag(HighlightTypes.ShowInformation))
                {
                    var h = drawBody.Radius * drawBody.RadiusScale * 1.1f;
                    var pos = drawBody.Mesh.Position;
                    pos.Y += h;
                    var pt = camera.RenderWithZ(pos);
                    if (IsVisible(pt))
                    {
                        var width = 76f * markerScale;
                        var height = 128f * markerScale;
                        // Centred horizontally on the projected point, with its bottom edge on
                        // that point, so the pin tip touches the spot above the body.
                        var rect = new RectangleF(pt.ScreenPoint.X - 0.5f * width, pt.ScreenPoint.Y - height, width, height);
                        var bmp = screen.Display.LoadBitmap(
                            "EliteG19s.Images.Marker-128-orange.png");
                        if (bmp != null)
                            Display.DrawBitmap(
                                bmp,
                                rect,
                                0.7f);
                    }
                }
                else if (drawBody.HighlightType.HasFlag(HighlightTypes.CurrentPosition))
                {
                    var h = drawBody.Radius * 1.1f;
                    var pos = drawBody.Mesh.Position;
                    pos.Y += h;
                    var pt = camera.RenderWithZ(pos);
                    if (IsVisible(pt))
                    {
                        var width = 79f * markerScale;
                        var height = 128f * markerScale;
                        var rect = new RectangleF(
                            pt.ScreenPoint.X - 0.5f * width,
                            pt.ScreenPoint.Y - height,
                            width,
                            height);
                        var bmp = screen.Display.LoadBitmap(
                            "EliteG19s.Images.Marker2-128-blue.png");
                        if (bmp != null)
                            Display.DrawBitmap(
                                bmp,
                                rect,
                                0.7f);
                    }
                }
            }

            /// <summary>
            /// Depth must lie strictly between 0 and 1, and the point strictly inside the display;
            /// a point exactly on an edge counts as hidden.
            /// </summary>
            protected bool IsVisible((Vector2 position, float z) pt) =>
                (pt.z > 0 &&
                 pt.z < 1f &&
                 pt.position.X > 0 &&
                 pt.position.X < Display.Width &&
                 pt.position.Y > 0 &&
                 pt.position.Y < Display.Height);

            /// <summary>
            /// Only flips the flag; the sign owns no resources of its own.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
        }

        #endregion //Drawing handlers

        #region dispose

        /// <summary>
        /// Prefixes the shown text so the message reads as a framing change; the speed message
        /// below does the same.
        /// </summary>
        private class FramingInformationMessage : InformationMessage
        {
            public FramingInformationMessage(
                Display display,
                float y,
                string message) : base(display, y, "Framing: " + message)
            {
            }
        }

        private class SpeedInformationMessage : InformationMessage
        {
            public SpeedInformationMessage(
                Display display,
                float y,
                string message) : base(display, y, "Speed: " + message)
            {
            }
        }
        internal enum CameraDragMode
        {
            None,
            Pan,
            Orbit
        }

        /// <summary>
        /// The tooltip is cleared before the base dispose and on every call, even a repeated one.
        /// Managed teardown runs only once and only when disposing. The flag is still set when
        /// disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ClearBodyTooltip();
            base.Dispose(disposing);
            if (!disposedValue)
            {
                if (disposing)
                {
                    UnsubscribeFromFlightVisualization();
                    ClearFlightMarkerPresentation();
                    flightMarkerBodyPositions.Clear();
                    // The transition is cancelled before the controller reference is dropped, and
                    // the render session is disposed before it is nulled.
                    CancelCameraViewTransition();
                    cameraViewController = null;
                    renderSession?.Dispose();
                    renderSession = null;
                    bodyGeneration = -1;
                    camera = null;
                    MainStarDrawBody = null;
                    orreryGraphicsProvider = null;
                    orrerySystem = null;
                    PrimaryFocus = null;
                    CameraFocus = null;
                    CurrentPosition = null;
                    bodiesLinkedList = null;
                    currentHighlightedBody = null;
                    bodiesDictionary = null;
                    drawOrder.Clear();
                    scratchBodies.Clear();
                    speakingFlightRouteSegments.Clear();

                    // Drains queued UI actions without running them, so none run against the
                    // torn-down state.
                    while (uiThreadActions.TryDequeue(out _))
                    {
                    }
                    skybox?.Dispose();
                    skybox = null;
                    // The skybox is disposed, and then the skybox cache kept for this display is
                    // emptied as well.
                    Skybox.ClearCache(Display);

                    highlightLabel?.Dispose();
                    highlightLabel = null;

                    highlightDescription?.Dispose();
                    highlightDescription = null;

                    labelBrush?.Dispose();
                    labelBrush = null;

                    title?.Dispose();
                    title = null;

                    noDataText?.Dispose();
                    noDataText = null;

                    noDataBrush?.Dispose();
                    noDataBrush = null;
                }

                disposedValue = true;
            }
        }

        #endregion
    }

    /// <summary>
    /// Speed starts at the screen's default step; a null FramingPreset means no preset has been
    /// stored.
    /// </summary>
    public class OrreryScreenSettings
    {
        public int Speed { get; set; } = OrreryScreen.DefaultSpeed;

        public OrreryFramingPreset? FramingPreset { get; set; }
    }
}
