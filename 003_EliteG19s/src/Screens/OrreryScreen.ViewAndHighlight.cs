/*
 * Handles the orrery screen's camera, its framing presets and simulation speed, the drawing of
 * each frame, and the highlight that moves from body to body. Position events and RestoreView pass
 * a new system to UpdateSystem, which only records it as pending under `locker`. The next
 * DrawScreen sees the switching flag, initializes the orrery and applies any pending new-body
 * name. Each frame copies shared fields under the lock, runs queued UI actions, advances the
 * render session and rebinds focus and highlight if the body generation changed. It then places
 * the camera, draws depth-sorted objects outside the lock and overlays the title and highlight
 * text. The camera pose is kept both as a position and target relative to the focus body and as
 * yaw/tilt angles, and the two angle helpers convert between these forms.
 */
using EDDBInfo.Models.Spansh;
using EliteG19s.Orreries;
using EliteG19s.Screens.Buttons;
using EliteG19s.Utilities;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace EliteG19s.Screens
{
    public partial class OrreryScreen : RegularScreen<OrreryScreenSettings>
    {
        /// <summary>
        /// Stacks the buttons in one column at the right edge, just below the header. Each button
        /// is 25 pixels square with a 4-pixel gap. For example, on a 320-pixel-wide display every
        /// button has X = 293, the first starts at HeaderHeight + 2 and each later one sits 29
        /// pixels lower.
        /// </summary>
        private void RepositionButtons()
        {
            if (this.Buttons == null || this.Buttons.Count == 0)
            {
                return;
            }

            var buttonSize = 25f;
            var buttonMargin = 4f;
            var bounds = new RectangleF(
                this.Display.Width - buttonSize - 2,
                this.HeaderHeight + 2,
                buttonSize,
                buttonSize);

            foreach (var button in this.Buttons)
            {
                button.BoundingBox = bounds;
                bounds.Y += buttonSize + buttonMargin;
            }
        }

        /// <summary>
        /// Undoes the screen's live state: ends drags, event subscriptions, flight markers and
        /// transitions. Resetting orrerySystem to EMPTY means RestoreView's reference comparison
        /// sees a different system later, so the current system is loaded again unless the status
        /// manager itself returns EMPTY.
        /// </summary>
        public override void StopScreen()
        {
            this.ResetCameraDragState();
            this.ScreenManager.StatusManager.OnPositionUpdated -= OnPositionUpdated;
            this.UnsubscribeFromFlightVisualization();
            this.ClearFlightMarkerPresentation();
            this.CancelCameraViewTransition();
            this.orrerySystem = OrrerySystem.EMPTY;
        }

        /// <summary>
        /// Stops any framing message that is still showing, so only the new label stays on screen.
        /// The label text comes from the resolved preset, and unknown values are shown as
        /// "default".
        /// </summary>
        private void ShowFramingInformation(OrreryFramingPreset framingPreset)
        {
            var messages = this.FindAnimation<FramingInformationMessage>().ToArray();
            foreach (var previousMessage in messages)
            {
                previousMessage.StopRunning();
            }

            var label = ResolveFramingPreset(framingPreset) switch
            {
                OrreryFramingPreset.Optimal => "optimal",
                OrreryFramingPreset.FullSystem => "full system",
                _ => "default"
            };
            this.AddAnimation(new FramingInformationMessage(this.Display, zoomMessageY, label));
        }

        /// <summary>
        /// Calculates the current yaw and tilt angles from the existing cameraPosition and cameraTarget.
        /// </summary>
        private void UpdateAnglesFromPosition()
        {
            // 1. Calculate the vector pointing from the target to the camera
            Vector3 offset = cameraPosition - cameraTarget;

            // The offset is relative to cameraTarget, so the angles describe where the camera sits
            // around the target, not where it sits in the world.
            float x = offset.X;
            float y = offset.Y;
            float z = offset.Z;

            // 2. Calculate Yaw (Horizontal)
            yawAngle = (float)Math.Atan2(x, z);

            // 3. Calculate Tilt (Vertical)
            // Project the X and Z components onto a 2D horizontal plane to find the length of the ground projection
            float distanceOnGround = (float)Math.Sqrt(x * x + z * z);

            // Atan2(y, groundDistance) calculates the angle relative to the horizontal plane, 
            // yielding our strict -90 to 90 degree range 
            tiltAngle = (float)Math.Atan2(y, distanceOnGround);

            NormalizeAngles();
        }


        /// <summary>
        /// Rebuilds cameraPosition from yawAngle, tiltAngle and the given distance, and leaves
        /// cameraTarget unchanged. Because the distance is passed in, callers can zoom or orbit
        /// separately. For example, yaw 0, tilt 0 and distance 10 place the camera at target + (0,
        /// 0, 10).
        /// </summary>
        private void RecalculatePositionFromAngles(float distance)
        {
            // 1. Normalize to keep bounds safe

            NormalizeAngles();

            // 2. Pre-calculate sin/cos values for absolute rotational clarity
            float cosTilt = (float)Math.Cos(tiltAngle);
            float sinTilt = (float)Math.Sin(tiltAngle);

            float cosYaw = (float)Math.Cos(yawAngle);
            float sinYaw = (float)Math.Sin(yawAngle);

            // 3. Polar to Cartesian conversion for Offset XYZ
            // x = distance * cos(tilt) * sin(yaw)
            // y = distance * sin(tilt)
            // z = distance * cos(tilt) * cos(yaw)

            float offsetX = distance * cosTilt * sinYaw;
            float offsetY = distance * sinTilt;
            float offsetZ = distance * cosTilt * cosYaw;

            // 4. Set the final matching camera creation coordinates

            cameraPosition = cameraTarget + new Vector3(offsetX, offsetY, offsetZ);
        }

        /// <summary>
        /// Both angles are passed by reference, so the shared helper's bounds are written straight
        /// back into the fields.
        /// </summary>
        private void NormalizeAngles()
        {
            NormalizeCameraAngles(ref yawAngle, ref tiltAngle);
        }

        /// <summary>
        /// Moves one step through a three-preset cycle: forward goes Default → Optimal → FullSystem
        /// → Default, and backward goes the other way. Only the sign of direction counts, so
        /// direction 5 from Optimal still gives FullSystem. A direction of 0 returns the resolved
        /// preset unchanged.
        /// </summary>
        internal static OrreryFramingPreset CycleFramingPreset(OrreryFramingPreset framingPreset, int direction)
        {
            var currentPreset = ResolveFramingPreset(framingPreset);
            if (direction == 0)
            {
                return currentPreset;
            }

            // The `_` arms catch FullSystem and any other resolved value: moving forward from
            // there wraps to Default, and moving backward goes to Optimal.
            return direction > 0
                ? currentPreset switch
                {
                    OrreryFramingPreset.Default => OrreryFramingPreset.Optimal,
                    OrreryFramingPreset.Optimal => OrreryFramingPreset.FullSystem,
                    _ => OrreryFramingPreset.Default
                }
                : currentPreset switch
                {
                    OrreryFramingPreset.Default => OrreryFramingPreset.FullSystem,
                    OrreryFramingPreset.Optimal => OrreryFramingPreset.Default,
                    _ => OrreryFramingPreset.Optimal
                };
        }

        /// <summary>
        /// Steps from the current preset and applies the result with an animated camera move.
        /// </summary>
        public void CycleFramingPreset(int direction)
        {
            var nextPreset = CycleFramingPreset(this.CurrentFramingPreset, direction);
            this.ApplyFramingPreset(nextPreset, OrreryCameraViewTransitionKind.Animated, this.GetCameraRequestTicks());
        }

        private void OnResetFramingButtonClick()
        {
            // The button sequence decides each click: it either gives the next preset or says to
            // reset the framing instead.
            OrreryFramingPreset nextPreset = this.resetFramingButtonSequence.Advance(this.CurrentFramingPreset, out bool resetFraming);
            if (resetFraming)
            {
                this.ResetFraming();
                return;
            }

            this.ApplyFramingPreset(nextPreset, OrreryCameraViewTransitionKind.Animated, this.GetCameraRequestTicks());
        }

        /// <summary>
        /// Turns the camera back to the default direction while keeping its distance, then frames
        /// the current preset again with an animation.
        /// </summary>
        public void ResetFraming()
        {
            this.ResetInteractivePoseToDefaultDirection();
            this.ApplyFramingPreset(this.CurrentFramingPreset, OrreryCameraViewTransitionKind.Animated, this.GetCameraRequestTicks());
        }

        private void ResetInteractivePoseToDefaultDirection()
        {
            // A running transition is cancelled first, so it can't overwrite the pose written
            // next.
            if (this.cameraViewController?.IsTransitionActive == true)
            {
                this.CancelCameraViewTransition(this.GetCameraRequestTicks());
            }

            // After the position changes, the yaw/tilt angles and the view controller are brought
            // back in line with it, in that order.
            this.cameraPosition = CalculateDefaultDirectionPosition(this.cameraPosition, this.cameraTarget);
            this.UpdateAnglesFromPosition();
            this.SynchronizeCameraViewController();
        }

        /// <summary>
        /// Keeps the camera's distance from the target but points it along the default direction.
        /// For example, a position of (0, 0, 30) with the target at the origin gives distance 30,
        /// so the result is DefaultCameraDirectionVector * 30.
        /// </summary>
        internal static Vector3 CalculateDefaultDirectionPosition(Vector3 position, Vector3 target)
        {
            var cameraDistance = (position - target).Length();
            // A zero, NaN or infinite distance, such as a camera sitting on its target, falls back
            // to the length of DEFAULT_POSITION.
            if (!float.IsFinite(cameraDistance) || cameraDistance <= 0)
            {
                cameraDistance = DEFAULT_POSITION.Length();
            }

            return target + OrreryViewportCalculator.DefaultCameraDirectionVector * cameraDistance;
        }
        /// <summary>
        /// Sets adaptive framing going again, stores the preset unless told not to, and shows the
        /// framing message. If a render session and root body exist, it then reframes the session
        /// and either snaps or animates the camera to the primary focus.
        /// </summary>
        private void ApplyFramingPreset(
            OrreryFramingPreset framingPreset,
            OrreryCameraViewTransitionKind transitionKind,
            long startTicks,
            bool persistPreset = true)
        {
            framingPreset = ResolveFramingPreset(framingPreset);
            this.adaptiveFramingSuspended = false;
            this.ResetAdaptiveFramingTracking();
            if (persistPreset)
            {
                this.Options.FramingPreset = framingPreset;
            }

            // The message is shown before the render-session check, so the user sees the new
            // preset even when nothing has been loaded yet.
            this.ShowFramingInformation(framingPreset);
            if (this.renderSession == null || this.renderSession.IsDisposed || this.MainStarDrawBody == null)
            {
                return;
            }

            // The session is always framed in FullSystem mode, with the preset passed along. Root
            // and Camera are read again afterwards, so the fields point to whatever the session
            // holds after reframing.
            this.renderSession.SetFraming(OrreryFramingMode.FullSystem, null, null, null, framingPreset);
            this.MainStarDrawBody = this.renderSession.Root;
            this.camera = this.renderSession.Camera;
            // When animation isn't possible, the camera jumps straight to the session's pose
            // around the primary focus, and the controller is brought in line so later transitions
            // start from there.
            if (!this.CanAnimateCameraView)
            {
                this.CancelCameraViewTransition();
                this.CameraFocus = this.PrimaryFocus;
                this.SynchronizeInteractivePose(this.renderSession.CameraPose, this.CameraFocus);
                this.SynchronizeCameraViewController();
                return;
            }

            this.RequestCameraView(
                this.PrimaryFocus,
                framingPreset,
                OrreryFramingMode.FullSystem,
                transitionKind,
                startTicks);
        }

        /// <summary>
        /// Does nothing while a system switch is pending, because DrawScreen is about to rebuild
        /// the orrery. Otherwise it frames the saved preset again, reapplies the saved speed and
        /// loads the current system if it has changed.
        /// </summary>
        private void RestoreView()
        {
            if (this.isSwitchingSystem)
            {
                return;
            }

            if (this.Options == null)
            {
                this.Options = new OrreryScreenSettings();
            }

            // Writes back the resolved form of a saved preset, so later reads see a value the
            // preset cycle knows.
            if (this.Options.FramingPreset.HasValue)
            {
                this.Options.FramingPreset = ResolveFramingPreset(this.Options.FramingPreset.Value);
            }

            // persistPreset is false here because this only restores what is already stored, so
            // the saved choice is not overwritten.
            this.ApplyFramingPreset(this.CurrentFramingPreset, OrreryCameraViewTransitionKind.Animated, this.GetCameraRequestTicks(), persistPreset: false);
            SetSpeed(this.Options.Speed);
            // The system is compared by reference. A custom orrery on display blocks this reload.
            var orrerySystem = this.ScreenManager.StatusManager.GetOrrerySystem(this.ScreenManager.StatusManager.CurrentSystem, true);
            if (!this.isShowingCustomOrrery && !ReferenceEquals(orrerySystem, this.orrerySystem))
            {
                UpdateSystem(this.ScreenManager.StatusManager.CurrentSystem, orrerySystem, false, false);

                // With no closest body, the CurrentPosition flag is removed and the field is
                // cleared. If the name isn't in bodiesDictionary, CurrentPosition and its flag
                // stay as they were.
                if (this.ScreenManager.StatusManager.ClosestBody == null)
                {
                    if (CurrentPosition != null)
                    {
                        CurrentPosition.HighlightType &= ~HighlightTypes.CurrentPosition;
                    }
                    CurrentPosition = null;
                    return;
                }
                if (this.bodiesDictionary != null && this.bodiesDictionary.TryGetValue(this.ScreenManager.StatusManager.ClosestBody.Name, out var body))
                {
                    CurrentPosition = body;
                    CurrentPosition.HighlightType |= HighlightTypes.CurrentPosition;
                }
            }
        }

        /// <summary>
        /// The new speed is clamped before use. For example, a delta of +1 at the top speed stays
        /// at the top speed, depending on ClampSpeed's limits.
        /// </summary>
        public void ChangeSpeed(int delta)
        {
            var low = ClampSpeed(this.Options.Speed + delta);
            SetSpeed(low);
        }

        /// <summary>
        /// Returns early while no system is loaded, so the speed is neither stored nor shown. The
        /// saved speed is the one ResolveSpeed returns, which can differ from the one asked for.
        /// </summary>
        private void SetSpeed(int speed)
        {
            if (MainStarDrawBody == null) return;

            var speedSetting = ResolveSpeed(speed);
            speed = speedSetting.Speed;
            this.Options.Speed = speed;

            if (this.subscribedTrafficManager != null)
            {
                this.QueueFlightMarkerRefresh();
            }

            // The new velocity is only pushed through the body tree when it differs from the
            // root's.
            if (speedSetting.Velocity != MainStarDrawBody.Velocity)
            {
                UpdateVelocity(MainStarDrawBody, speedSetting.Velocity);
            }

            // In realtime mode, bodies are placed at absolute positions for the current ticks. The
            // jump is run through RunOnUiThread, tried twice, and a second failure is ignored. The
            // outer catch only logs failures thrown by RunOnUiThread itself.
            if (speed == RealtimeSpeed)
            {
                try
                {
                    RunOnUiThread(ticks =>
                    {
                        try
                        {
                            this.renderSession?.AdvanceTo(ticks);
                        }
                        catch (Exception)
                        {
                            // If we are not able to update the position, try again
                            try
                            {
                                this.renderSession?.AdvanceTo(ticks);
                            }
                            catch
                            {
                                // If we are still not able to update the position, we just ignore it
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Failed to recalculate bodies for realtime mode: " + ex.Message);
                }
            }
            // Any earlier speed message is stopped, so the new message replaces it instead of
            // stacking on top.
            var previousMessages = FindAnimation<SpeedInformationMessage>();
            foreach (var previousMessage in previousMessages)
            {
                previousMessage.StopRunning();
            }
            this.AddAnimation(new SpeedInformationMessage(this.Display, speedMessageY, speedSetting.Message));
        }

        /// <summary>
        /// Applies changed settings: flight markers are queued for refresh, the render style goes
        /// to the session and the graphics provider, and the lines of existing orbits are given the
        /// new color. If there is no graphics provider, the orbit lines keep their old color.
        /// </summary>
        public void OnUpdatedSettings()
        {
            this.QueueFlightMarkerRefresh();

            var renderStyle = this.GetRenderStyle();
            this.renderSession?.SetStyle(renderStyle);
            var orbitLineColor = renderStyle.OrbitLineColor;
            if (this.orreryGraphicsProvider == null) return;
            this.orreryGraphicsProvider.OrbitLineColor = orbitLineColor;
            this.orreryGraphicsProvider.RingStepSize = renderStyle.RingStepSize;
            this.orreryGraphicsProvider.OrbitLineLength = renderStyle.OrbitLineLength;
            if (this.MainStarDrawBody == null)
            {
                return;
            }

            var bodies = this.GetBodies(this.MainStarDrawBody);
            foreach (var body in bodies)
            {
                foreach (var orbitLine in body.OrbitDrawObjects)
                {
                    orbitLine.Color = orbitLineColor;
                    // Each orbit line is initialized again after its color changes.
                    orbitLine.Initialize();
                }
            }
        }

        private Vector4 GetOrbitLineColor() => this.GetRenderStyle().OrbitLineColor;

        private float GetRingDensity() => this.GetRenderStyle().RingStepSize;

        private float GetOrbitLineLength() => this.GetRenderStyle().OrbitLineLength;

        /// <summary>
        /// Updates the velocity of a body entity and all its orbiting bodies.
        /// </summary>
        private void UpdateVelocity(OrreryDrawBody body, double velocity)
        {
            body.Velocity = velocity;
            body.Children.ForEach(c => UpdateVelocity(c, velocity));
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            // The flag is read under the lock, but the lock is not held while initializing, which
            // can take a while.
            bool switchingSystem;
            lock (locker)
            {
                switchingSystem = isSwitchingSystem;
            }

            if (switchingSystem)
            {
                // Initialize synchronously so a single new-body event still preserves the opening sequence.
                InitializeOrrery(ticks);

                // Applies a new body saved by OnPositionUpdated. The CurrentPosition flag moves to
                // that body, and the camera sequence for a new body starts.
                lock (locker)
                {
                    if (this.newBodyName != null && this.bodiesDictionary != null
                        && this.bodiesDictionary.TryGetValue(this.newBodyName, out OrreryDrawBody? body))
                    {
                        if (CurrentPosition != null)
                        {
                            CurrentPosition.HighlightType &= ~HighlightTypes.CurrentPosition;
                        }
                        CurrentPosition = body;
                        CurrentPosition.HighlightType |= HighlightTypes.CurrentPosition;
                        this.BeginNewBodyCameraSequence(body.Body.Name, ticks);
                        this.newBodyName = null;
                    }
                    // Always clear so a failed lookup doesn't carry over to the next refinement event.
                    this.newBodyName = null;
                }
            }

            // A no-data text chooses between drawing the orrery and drawing the no-data panel.
            DisplayText? nodata;
            lock (locker)
            {
                nodata = noDataText;
            }

            var highlightBrush = this.Display.GetBrush(EliteBrush.Orange);
            var noDataHighlightBrush = this.Display.GetBrush(EliteBrush.LightBlue);

            if (nodata == null)
            {
                OrreryRenderSession? renderSession;
                OrreryBody? primaryFocusBody;
                OrreryBody? cameraFocusBody;
                OrreryBody? currentPositionBody;
                OrreryBody? pendingCameraFocusBody;
                OrreryBody? highlightedBody;
                bool wasFollowingBodyOnPendingTransition;
                bool wasFollowingHighlight;
                OrreryCameraPose preTransitionPose;
                bool wasTransitioning;
                Camera? cameraSnapshot;
                long lastObservedBodyGeneration;
                // Before the session advances, the state is saved, so RebindAfterModelUpdate can
                // map the old focus, position, pending and highlight bodies, and the old camera
                // pose, onto the newly built bodies.
                lock (locker)
                {
                    if (MainStarDrawBody == null) return;
                    renderSession = this.renderSession;
                    primaryFocusBody = this.PrimaryFocus?.Body;
                    cameraFocusBody = this.CameraFocus?.Body;
                    currentPositionBody = this.CurrentPosition?.Body;
                    pendingCameraFocusBody = this.PendingCameraFocus?.Body;
                    highlightedBody = this.currentHighlightedBody?.Value?.Body;
                    wasFollowingBodyOnPendingTransition = this.pendingCameraFocusFollowsBody;
                    wasFollowingHighlight = this.currentHighlightedBody?.Value?.HighlightType.HasFlag(HighlightTypes.ShowInformation) == true;
                    preTransitionPose = this.cameraViewController?.CurrentPose ?? GetWorldCameraPose();
                    wasTransitioning = this.cameraViewController?.IsTransitionActive == true;
                    cameraSnapshot = this.camera;
                    lastObservedBodyGeneration = renderSession?.BodyGeneration ?? -1L;
                }

                // Queued UI actions receive this frame's ticks. An exception from one action is
                // logged, and the rest of the queue still runs.
                while (uiThreadActions.TryDequeue(out var action))
                {
                    try
                    {
                        action?.Invoke(ticks);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error in UI action: " + ex.GetErrorMessage());
                    }
                }

                if (renderSession != null)
                {
                    // Suspended speeds (realtime and negative) compute the orrery at absolute phases
                    // derived from ticks. Advancing them through the animated update would compound
                    // prepared-step-size * rendered-fraction every frame and flip direction near zero.
                    if (ShouldUseAbsoluteRealtimePhase(this.Options.Speed))
                    {
                        renderSession.AdvanceTo(ticks);
                    }
                    else
                    {
                        renderSession.UpdateAnimated(ticks);
                    }
                }

                // When animation advanced, reset the Mesh.Position.Z lag and angular phase trackers so
                // the next pose sync / transition baseline measures from the new geometry, not stale phases.
                if (renderSession != null &&
                    (renderSession.BodyGeneration != lastObservedBodyGeneration
                     || renderSession.BodyGeneration != bodyGeneration))
                {
                    this.RebindAfterModelUpdate(
                        renderSession,
                        primaryFocusBody,
                        cameraFocusBody,
                        currentPositionBody,
                        pendingCameraFocusBody,
                        wasFollowingBodyOnPendingTransition,
                        highlightedBody,
                        wasFollowingHighlight,
                        preTransitionPose,
                        wasTransitioning,
                        cameraSnapshot,
                        ticks);
                }

                this.ObserveBodyGeneration();

                // Flight markers get both a Stopwatch timestamp and the frame's ticks. With force
                // false, the refresh may be skipped on this frame.
                this.RefreshFlightMarkers(Stopwatch.GetTimestamp(), ticks, force: false);

                DisplayText? labelTextSnapshot;
                OrreryDrawBody? mainStarSnapshot;
                Bitmap? skyboxSnapshot;
                DisplayText? titleTextSnapshot;
                DisplayText? highlightLabelTextSnapshot;
                DisplayText? highlightDescriptionTextSnapshot;
                lock (locker)
                {
                    // A frame with no camera focus resets the framing, which is done here while
                    // the lock is held.
                    if (CameraFocus == null)
                    {
                        this.ResetFraming();
                    }

                    labelTextSnapshot = noDataText;
                    mainStarSnapshot = MainStarDrawBody;
                    skyboxSnapshot = skybox;
                    titleTextSnapshot = title;
                    highlightLabelTextSnapshot = highlightLabel;
                    highlightDescriptionTextSnapshot = highlightDescription;
                }

                // noDataText is read again here. If it appeared after the first check, or the main
                // star is gone, the frame ends without drawing.
                if (labelTextSnapshot != null || mainStarSnapshot == null)
                {
                    return;
                }

                if (this.currentHighlightedBody != null)
                {
                    // HighlightBody stores a negative switch time while ticks are still 0 or less.
                    // This turns it into an absolute time: with the stored value -D, the result is
                    // ticks + D + HighlightDuration, so the highlight lasts its full requested
                    // time counted from the first frame.
                    if (nextHighlightSwitchTicks <= 0)
                    {
                        nextHighlightSwitchTicks = (ticks - nextHighlightSwitchTicks) + HighlightDuration.ToAppTicks();
                    }

                    if (ShouldAdvanceHighlight(this.currentHighlightedBody != null, ticks, nextHighlightSwitchTicks))
                    {
                        HighlightNextBody(ticks);
                    }
                }

                // Order matters here: the camera sequence advances, a pending focus that follows a
                // moving body gets its current mesh position, and only then is the transition pose
                // applied.
                this.AdvanceCameraViewSequence(ticks);
                if (this.cameraViewController?.IsTransitionActive == true
                    && this.pendingCameraFocusFollowsBody
                    && this.PendingCameraFocus != null)
                {
                    this.cameraViewController.UpdateFocusPosition(this.PendingCameraFocus.Mesh.Position, ticks);
                }
                bool usedAuthoritativePose = this.ApplyCameraViewTransition(ticks);
                this.FollowHighlightHold();
                if (!usedAuthoritativePose)
                {
                    // cameraPosition and cameraTarget are relative to the focus body. Adding the
                    // body's mesh position makes the camera move with the orbiting body. For
                    // example, a focus at (100, 0, 0) with a relative pose (0, 0, 10) → (0, 0, 0)
                    // gives a world camera at (100, 0, 10) looking at (100, 0, 0).
                    var worldCameraPosition = this.cameraPosition;
                    var worldCameraTarget = this.cameraTarget;
                    if (this.CameraFocus != null)
                    {
                        var focusOffset = this.CameraFocus.Mesh.Position;
                        worldCameraPosition += focusOffset;
                        worldCameraTarget += focusOffset;
                    }
                    this.camera.SetPose(worldCameraPosition, worldCameraTarget, this.camera.Rotation);
                }
                mainStarSnapshot.Render(this.camera);
                this.ObserveBodyGeneration();
                // Tooltip geometry is updated after Render, so it uses this frame's camera and
                // body positions.
                this.RefreshBodyTooltipGeometry();

                // The skybox is drawn before the sorted objects, so bodies and orbits appear on
                // top of it.
                if (skyboxSnapshot != null && this.ScreenManager.Options.OrreryOptions.ShowBackground)
                {
                    this.Display.DrawBitmap(skyboxSnapshot, ResolveSkyboxOpacity(this.Display), BitmapInterpolationMode.Linear);
                }

                lock (locker)
                {
                    drawOrder.Clear();
                    renderSession?.AppendDrawObjects(null, true, drawOrder);
                    OrreryDrawBody.SortDrawObjects(drawOrder, camera, drawOrderComparer);  // Sorting by distance to draw order from back to front
                }

                // The draw list is copied into a pooled array while locked, so drawing happens
                // without the lock. The array is rented with at least one slot, and may be longer
                // than needed, so the loop stops at drawCount.
                IOrreryDrawObject[]? rentedDraw = null;
                int drawCount = 0;
                lock (locker)
                {
                    drawCount = drawOrder.Count;
                    rentedDraw = ArrayPool<IOrreryDrawObject>.Shared.Rent(drawCount == 0 ? 1 : drawCount);
                    drawOrder.CopyTo(0, rentedDraw, 0, drawCount);
                }
                try
                {
                    for (int i = 0; i < drawCount; i++)
                    {
                        rentedDraw[i].Draw(camera, ticks);
                    }
                }
                finally
                {
                    if (rentedDraw != null)
                    {
                        // clearArray drops the draw-object references, so the shared pool does not
                        // keep them alive.
                        ArrayPool<IOrreryDrawObject>.Shared.Return(rentedDraw, clearArray: true);
                    }
                }

                // Adaptive framing is checked after the objects are drawn, using this frame's
                // geometry.
                this.EvaluateAdaptiveFraming(ticks);

                if (titleTextSnapshot != null)
                {
                    var titlePosition = new Vector2(15, vector.Y);
                    titleTextSnapshot.Draw(titlePosition, highlightBrush, DrawTextOptions.None);
                }

                if (highlightLabelTextSnapshot != null)
                {
                    // The label sits 25 pixels above the bottom edge and moves up to leave room
                    // for the description below it. For a height of 240, a label 16 pixels high
                    // and a description 14 pixels high: 240 - 25 - 16 = 199, then 199 - 16 = 183
                    // for the label, and 183 + 16 + 2 = 201 for the description.
                    vector = new Vector2(5, this.Display.Height - 25 - highlightLabelTextSnapshot.Metrics.Height);

                    if (highlightDescriptionTextSnapshot != null)
                    {
                        vector.Y -= highlightDescriptionTextSnapshot.Metrics.Height + 2;
                    }

                    highlightLabelTextSnapshot.Draw(vector, this.labelBrush, DrawTextOptions.None);

                    if (highlightDescriptionTextSnapshot != null)
                    {
                        vector.X = 2;
                        vector.Y += highlightLabelTextSnapshot.Metrics.Height + 2;
                        const float SCROLL_MARGIN = 0.25f; // 25%
                        // Only text wider than the display scrolls, moving back and forth over 75%
                        // of the display width. When the text fits, scrollX equals vector.X, so
                        // the description starts at x = 4.
                        float scrollX = highlightDescriptionTextSnapshot.Metrics.Width <= this.Display.Width
                            ? vector.X
                            : ScrollHelper.PingPongHorizontal(highlightDescriptionTextSnapshot.Metrics.Width, this.Display.Width - (this.Display.Width * SCROLL_MARGIN), ticks, ref this.descScrollAnimStartTicks, ref this.descAnimDirection);
                        var descriptionPosition = new Vector2(vector.X + scrollX, vector.Y);
                        highlightDescriptionTextSnapshot.Draw(descriptionPosition, this.labelBrush, DrawTextOptions.None);
                        vector.Y += highlightDescriptionTextSnapshot.Metrics.Height + 2;
                    }
                }
            }
            else
            {
                // The no-data panel is a filled rounded rectangle with an orange border and
                // light-blue text inside.
                this.Display.RenderTarget.FillRoundedRectangle(this.noDataRect, this.noDataBrush);
                this.Display.RenderTarget.DrawRoundedRectangle(this.noDataRect, this.Display.GetBrush(EliteBrush.Orange));
                var position = new Vector2(10, this.noDataRect.Rect.Top + 5);

                this.noDataText.Draw(position, noDataHighlightBrush, DrawTextOptions.None);
            }

        }

        /// <summary>
        /// Takes away the information flag and disposes the labels, but keeps the linked-list node,
        /// so HighlightNextBody can still move on from it.
        /// </summary>
        private void ClearHighlightPresentation()
        {
            if (currentHighlightedBody != null && currentHighlightedBody.Value != null)
            {
                currentHighlightedBody.Value.HighlightType &= ~HighlightTypes.ShowInformation;
            }
            this.highlightLabel?.Dispose();
            this.highlightLabel = null;
            this.highlightDescription?.Dispose();
            this.highlightDescription = null;
        }

        /// <summary>
        /// Also drops the node, so the next HighlightNextBody call starts again from the first
        /// body.
        /// </summary>
        private void ClearHighlightedBody()
        {
            ClearHighlightPresentation();
            this.currentHighlightedBody = null;
        }

        private void HighlightNextBody(long ticks)
        {
            var previousBody = this.currentHighlightedBody?.Value;
            string? previousBodyName = previousBody?.Body?.Name;
            // After the last node, the highlight wraps around to the first node in the list.
            var nextBody = this.currentHighlightedBody?.Next ?? this.bodiesLinkedList?.First;

            // Have to clear before setting the new body
            // (otherwise clear flags won't find the previously highlighted body)
            ClearHighlightPresentation();

            this.currentHighlightedBody = nextBody;
            if (this.currentHighlightedBody == null) return;

            int iteration = 0;
            // Steps past barycenter nodes while a next node exists. The step count is capped at
            // the list length.
            while (this.currentHighlightedBody.Value.Body.IsBarycenter && this.currentHighlightedBody.Next != null
                && iteration++ < bodiesLinkedList.Count)
            {
                this.currentHighlightedBody = this.currentHighlightedBody.Next ?? this.bodiesLinkedList.First;
            }

            if (this.currentHighlightedBody?.Value != null)
            {
                this.currentHighlightedBody.Value.HighlightType |= HighlightTypes.ShowInformation;

                this.CreateHighlightLabels();
                if (this.highlightDescription != null)
                {
                    descScrollAnimStartTicks = ticks;
                    // The scroll duration grows with how wide the description is compared with the
                    // display: 7.5 × 10,000,000 per display width. A description twice the display
                    // width gives 150,000,000.
                    this.descAnimDuration = (long)(((double)this.highlightDescription.Metrics.Width / this.Display.Width) * 7.5 * 1000 * 1000 * 10);
                }
                this.nextHighlightSwitchTicks = ticks + HighlightDuration.ToAppTicks();

                // The camera tour starts only when the highlight lands on a body different from
                // the previous one.
                if (ShouldStartHighlightTour(this.isFollowingHighlight, !ReferenceEquals(previousBody, this.currentHighlightedBody.Value), requestCameraView: true))
                {
                    this.BeginHighlightCameraTour(ticks, previousBodyName);
                }
            }
        }

        /// <summary>
        /// Requires currentHighlightedBody to be set. A node with no Body gets no labels.
        /// </summary>
        private void CreateHighlightLabels()
        {
            var body = this.currentHighlightedBody.Value.Body;
            if (body is null)
            {
                highlightLabel = null;
                highlightDescription = null;
                return;
            }

            highlightLabel = CreateNameLabel(body);
            highlightDescription = CreateDescription(body);
        }

        /// <summary>
        /// Finds the node for this exact object by reference, starting from the list head. If it
        /// isn't found, the highlight ends up cleared with no node. The default duration is 604,800
        /// seconds, which is one week.
        /// </summary>
        private void HighlightBody(OrreryDrawBody body, long ticks, double duration = 60 * 60 * 24 * 7, bool requestCameraView = true)
        {
            var previousBody = this.currentHighlightedBody?.Value;
            string? previousBodyName = previousBody?.Body?.Name;
            ClearHighlightPresentation();

            this.currentHighlightedBody = this.bodiesLinkedList.First;
            while (this.currentHighlightedBody != null && !ReferenceEquals(this.currentHighlightedBody.Value, body))
            {
                this.currentHighlightedBody = this.currentHighlightedBody.Next;
            }

            if (this.currentHighlightedBody?.Value != null)
            {
                this.currentHighlightedBody.Value.HighlightType |= HighlightTypes.ShowInformation;

                this.CreateHighlightLabels();
                if (this.highlightDescription != null)
                {
                    descScrollAnimStartTicks = ticks;
                    this.descAnimDuration = (long)(((double)this.highlightDescription.Metrics.Width / this.Display.Width) * 7.5 * 1000 * 1000 * 10);
                }
                if (ticks <= 0)
                {
                    // We are in early initialization phase, we do not want to set a highlight to 7 days after the app starting time.
                    this.nextHighlightSwitchTicks = -TimeSpan.FromSeconds(duration).ToAppTicks();
                }
                else
                {
                    this.nextHighlightSwitchTicks = ticks + TimeSpan.FromSeconds(duration).ToAppTicks();
                }

                if (this.isFollowingHighlight && requestCameraView)
                {
                    // Ticks of 0 or less are replaced by the camera's request ticks, so any
                    // transition starts at a real time.
                    long requestTicks = ticks > 0 ? ticks : this.GetCameraRequestTicks();
                    bool nextHighlight = !ReferenceEquals(previousBody, this.currentHighlightedBody.Value);
                    if (ShouldStartHighlightTour(this.isFollowingHighlight, nextHighlight, requestCameraView))
                    {
                        this.BeginHighlightCameraTour(requestTicks, previousBodyName);
                    }
                    else if (!nextHighlight)
                    {
                        this.RequestCameraView(
                            this.currentHighlightedBody.Value,
                            this.CurrentFramingPreset,
                            OrreryFramingMode.Neighborhood,
                            OrreryCameraViewTransitionKind.Animated,
                            requestTicks);
                    }
                }
            }
        }

        /// <summary>
        /// Runs under `locker` because DrawScreen reads the same pending fields. Jump and new-body
        /// flags are passed on only for live events. The old position highlight is cleared, and the
        /// body name is kept for DrawScreen to apply once the orrery has been rebuilt.
        /// </summary>
        private void OnPositionUpdated(object sender, PositionUpdatedEventArgs e)
        {
            lock (locker)
            {
                // If we are showing the custom orrery, updating the position is a waste of time
                if (ShouldUpdateSystemForPositionChange(e.IsSystemChange, e.IsNewBody, this.isShowingCustomOrrery))
                {
                    UpdateSystem(e.StarSystem, e.OrrerySystem, e.IsSystemChange && e.IsLive, e.IsNewBody && e.IsLive);

                    if (CurrentPosition != null)
                    {
                        CurrentPosition.HighlightType &= ~HighlightTypes.CurrentPosition;
                        CurrentPosition = null;
                    }

                    newBodyName = e.Body?.Name;
                }
            }
        }

        /// <summary>
        /// Only records the pending system. The heavy rebuild happens in DrawScreen once it sees
        /// isSwitchingSystem. The tooltip is cleared outside the lock, and any camera transition is
        /// cancelled inside it, so nothing keeps animating toward bodies that are being replaced.
        /// </summary>
        private void UpdateSystem(StarSystem system, OrrerySystem orrerySystem, bool newSystemJumped, bool newBodyFound)
        {
            ClearBodyTooltip();
            lock (locker)
            {
                this.CancelCameraViewTransition();
                isSwitchingSystem = true;
                newSystem = system;
                newOrrerySystem = orrerySystem;
                this.newSystemJumped = newSystemJumped;
                this.newBodyFound = newBodyFound;
            }
        }
    }
}
