/*
 * Drives the orrery screen's camera: single view requests, multi-step camera sequences, and
 * re-binding of focus and camera state after the body model is rebuilt. Every request goes through
 * RequestSharedCameraView, which brings the view controller up to the current pose, works out or
 * accepts a destination pose, records the adaptive-framing inputs and hands the destination to the
 * controller. When a transition finishes, either at once or later through
 * ApplyCameraViewTransition, CommitCameraView moves PendingCameraFocus into CameraFocus, stores
 * the pose as focus-relative interactive coordinates and advances any active sequence, which
 * starts its next step. cameraViewOwner, the talking-flight keys, the pending focus and the
 * sequence object are shared state that both cancel paths reset together.
 */
namespace EliteG19s.Screens;

using MeThreeD;
using Orreries;
using SharpDX;
using SharpDX.Direct2D1;
using Utilities;

public partial class OrreryScreen
{
	/// <summary>
	/// Public entry with no pose override, so any talking-flight framing is released and the owner
	/// becomes Manual unless a sequence stage is being applied; returns false when the camera
	/// cannot animate or Neighborhood mode has no focus body.
	/// </summary>
	internal bool RequestCameraView(OrreryDrawBody focusBody, OrreryFramingPreset framingPreset,
		OrreryFramingMode framingMode, OrreryCameraViewTransitionKind transitionKind,
		long startTicks, long? durationTicks = null, bool preserveCurrentTarget = false,
		Vector3? target = null, bool followBodyPosition = false,
		bool useOrbitPlaneAwareCamera = false) =>
		RequestSharedCameraView(focusBody, framingPreset, framingMode, transitionKind, startTicks, durationTicks,
			preserveCurrentTarget, target, followBodyPosition, useOrbitPlaneAwareCamera);

	/// <summary>
	/// Frames a fixed world point in Neighborhood mode, passing the point as an explicit target
	/// while a reference body keeps the shared path's focus rule satisfied.
	/// </summary>
	private bool RequestCameraViewAtPosition(Vector3 focusPosition, OrreryDrawBody relativeFocusBody,
		OrreryFramingPreset framingPreset, OrreryCameraViewTransitionKind transitionKind,
		long startTicks, long? durationTicks = null, OrreryCameraPose? destinationPoseOverride = null,
		OrreryFramingResult? destinationFramingResultOverride = null,
		bool preserveTalkingFlightOwnership = false, bool explicitTargetTracksIndependently = false)
	{
		// Non-finite coordinates are refused before anything is released or cleared, so the
		// current view, owner and sequence stay as they were.
		if (!float.IsFinite(focusPosition.X) || !float.IsFinite(focusPosition.Y) || !float.IsFinite(focusPosition.Z))
			return false;

		// If all three are null, the shared path refuses the Neighborhood request and false is
		// returned.
		OrreryDrawBody referenceBody = relativeFocusBody ?? CameraFocus ?? PrimaryFocus;
		// preserveCurrentTarget and followBodyPosition are false here, so the pending focus
		// follows the reference body unless explicitTargetTracksIndependently is set.
		return RequestSharedCameraView(referenceBody, framingPreset, OrreryFramingMode.Neighborhood,
			transitionKind, startTicks, durationTicks, false, focusPosition, false, false,
			destinationPoseOverride, destinationFramingResultOverride, preserveTalkingFlightOwnership,
			explicitTargetTracksIndependently);
	}

	private bool RequestSharedCameraView(OrreryDrawBody focusBody, OrreryFramingPreset framingPreset,
		OrreryFramingMode framingMode, OrreryCameraViewTransitionKind transitionKind,
		long startTicks, long? durationTicks, bool preserveCurrentTarget, Vector3? target,
		bool followBodyPosition = false, bool useOrbitPlaneAwareCamera = false,
		OrreryCameraPose? destinationPoseOverride = null,
		OrreryFramingResult? destinationFramingResultOverride = null,
		bool preserveTalkingFlightOwnership = false, bool explicitTargetTracksIndependently = false)
	{
		// Neighborhood framing needs either a focus body or the preserved current target; other
		// modes may run with a null body.
		if (!CanAnimateCameraView ||
			focusBody == null && framingMode == OrreryFramingMode.Neighborhood && !preserveCurrentTarget)
			return false;

		// Callers that keep talking-flight ownership skip the release, so that framing is not torn
		// down by its own requests.
		if (!preserveTalkingFlightOwnership)
			ReleaseTalkingFlightFraming(startTicks, true);

		// Precedence: a sequence stage wins, then talking flight, otherwise the request counts as
		// manual.
		cameraViewOwner = isApplyingCameraViewSequenceStage
			? OrreryCameraViewOwner.BodySequence
			: preserveTalkingFlightOwnership
				? OrreryCameraViewOwner.TalkingFlight
				: OrreryCameraViewOwner.Manual;
		// A manual request ends any running sequence; a stage request must not, or the sequence
		// would clear itself while starting its own step.
		if (!isApplyingCameraViewSequenceStage && !preserveTalkingFlightOwnership)
			ClearCameraViewSequence();

		EnsureCameraViewController();
		// Mid-transition the controller is sampled at startTicks so the new move starts from where
		// the camera is now; otherwise it is seeded from the world pose instead of a stale stored
		// pose.
		if (cameraViewController.IsTransitionActive)
			cameraViewController.Sample(startTicks);
		else
			cameraViewController.SetPose(GetWorldCameraPose());

		// Reads the target of the pose that was just sampled or seeded, and ignores the target
		// argument.
		Vector3? requestedTarget = preserveCurrentTarget ? cameraViewController.CurrentPose.Target : target;
		OrreryFramingResult result;
		OrreryCameraPose destination;
		// An override skips the framing calculation; without a result override the result is
		// default, and the adaptive candidate list is only rebuilt when that result reports
		// finite.
		if (destinationPoseOverride != null)
		{
			destination = destinationPoseOverride.Value;
			result = destinationFramingResultOverride ?? default;
		}
		else
		{
			destination = CalculateSharedCameraPose(framingPreset, framingMode, focusBody,
				out result, requestedTarget, useOrbitPlaneAwareCamera);
		}
		// The adaptive fields are reset first and then refilled from this request's preset, mode,
		// focus identity and target.
		ResetAdaptiveFramingTracking();
		adaptiveFramingPreset = ResolveFramingPreset(framingPreset);
		adaptiveFramingMode = framingMode;
		// Only a positive Id64 is kept; zero, negative or a missing body gives null, since a
		// lifted comparison with null is false.
		adaptiveFocalBodyId64 = focusBody?.Body?.Id64 > 0L ? focusBody.Body.Id64 : null;
		adaptiveFocalBodyId = focusBody?.Body?.BodyId;
		adaptiveFocalBodyName = focusBody?.Body?.Name;
		adaptiveRequestedTarget = requestedTarget;
		adaptiveUseOrbitPlaneAwareCamera = useOrbitPlaneAwareCamera;
		if (result.IsFinite)
		{
			adaptiveCandidateOrdinals = renderSession.GetAdaptiveFitCandidateOrdinals(
				result,
				out adaptivePrimaryStarOrdinal,
				out adaptiveSelectionIsFullSystem);
		}
		cameraViewController.Request(destination, transitionKind, startTicks, durationTicks);
		PendingCameraFocus = focusBody;
		// Following is on when asked for, and otherwise only in Neighborhood mode when neither the
		// current target is kept nor the explicit target tracks on its own.
		pendingCameraFocusFollowsBody = followBodyPosition ||
			!explicitTargetTracksIndependently && !preserveCurrentTarget &&
			framingMode == OrreryFramingMode.Neighborhood;
		// An animated move asks the display to redraw and is committed later when a frame sample
		// completes it; if the controller reports no active transition after Request, the view is
		// committed immediately.
		if (cameraViewController.IsTransitionActive)
			Display?.RequestRedraw();
		if (!cameraViewController.IsTransitionActive)
			CommitCameraView(cameraViewController.CurrentPose);
		return true;
	}

	private void RequestCameraViewSequenceStage(OrreryDrawBody focusBody, OrreryFramingPreset framingPreset,
		OrreryFramingMode framingMode, OrreryCameraViewTransitionKind transitionKind,
		long startTicks, long? durationTicks = null, bool preserveCurrentTarget = false,
		Vector3? target = null, bool followBodyPosition = false,
		bool useOrbitPlaneAwareCamera = false,
		OrreryCameraPose? destinationPoseOverride = null,
		OrreryFramingResult? destinationFramingResultOverride = null)
	{
		// The flag is true only for the duration of this call, which makes the owner BodySequence
		// and stops the shared path from clearing the sequence.
		isApplyingCameraViewSequenceStage = true;
		RequestSharedCameraView(focusBody, framingPreset, framingMode, transitionKind, startTicks, durationTicks,
			preserveCurrentTarget, target, followBodyPosition, useOrbitPlaneAwareCamera,
			destinationPoseOverride, destinationFramingResultOverride);
		isApplyingCameraViewSequenceStage = false;
	}

	/// <summary>
	/// A blank name is ignored and leaves any current sequence running; otherwise the current
	/// sequence is replaced and its first step started at ticks.
	/// </summary>
	private void BeginNewBodyCameraSequence(string bodyName, long ticks)
	{
		if (string.IsNullOrWhiteSpace(bodyName))
			return;

		ClearCameraViewSequence();
		cameraViewSequence = OrreryCameraViewSequence.CreateNewBody(bodyName, CurrentFramingPreset,
			TimeSpan.FromSeconds(1).ToAppTicks(), TimeSpan.FromSeconds(2).ToAppTicks(),
			CurrentFramingPreset);
		StartCurrentCameraViewSequenceStep(ticks);
	}

	/// <summary>
	/// With no highlighted body name the tour is not built and any running sequence is cleared;
	/// each of the three stage durations is the same value.
	/// </summary>
	private void BeginHighlightCameraTour(long ticks, string previousBodyName = null)
	{
		string bodyName = currentHighlightedBody?.Value?.Body?.Name;
		if (string.IsNullOrWhiteSpace(bodyName))
		{
			ClearCameraViewSequence();
			return;
		}

		long duration = HighlightTourStageDurationTicks;
		ClearCameraViewSequence();
		cameraViewSequence = OrreryCameraViewSequence.CreateHighlightTour(
			bodyName, duration, duration, duration, previousBodyName);
		StartCurrentCameraViewSequenceStep(ticks);
	}

	/// <summary>
	/// Without a primary focus nothing changes; otherwise any sequence is replaced by a jump
	/// sequence whose first step starts at ticks.
	/// </summary>
	private void BeginSystemJumpCameraSequence(long ticks)
	{
		if (PrimaryFocus == null)
			return;

		ClearCameraViewSequence();
		cameraViewSequence = OrreryCameraViewSequence.CreateSystemJump(CurrentFramingPreset,
			TimeSpan.FromSeconds(1).ToAppTicks(), TimeSpan.FromSeconds(2).ToAppTicks(),
			TimeSpan.FromSeconds(1).ToAppTicks());
		StartCurrentCameraViewSequenceStep(ticks);
	}

	/// <summary>
	/// Turns the sequence's current step into one camera request; hold steps issue none and are
	/// left to AdvanceCameraViewSequence and FollowHighlightHold.
	/// </summary>
	private void StartCurrentCameraViewSequenceStep(long ticks)
	{
		if (cameraViewSequence == null || !cameraViewSequence.IsActive)
			return;

		OrreryCameraViewSequenceStep step = cameraViewSequence.CurrentStep;
		if (step.IsHold)
			return;

		OrreryDrawBody focusBody = null;
		OrreryFramingMode framingMode = OrreryFramingMode.Neighborhood;
		Vector3? target = null;
		OrreryCameraPose? poseOverride = null;
		OrreryFramingResult? resultOverride = null;

		// Zoom-out before a jump frames the whole system around the camera focus, or the primary
		// focus when there is none.
		if (step.Stage == OrreryCameraViewSequenceStage.JumpZoomOut)
		{
			focusBody = CameraFocus ?? PrimaryFocus;
			framingMode = OrreryFramingMode.FullSystem;
		}
		else if (step.Stage == OrreryCameraViewSequenceStage.HighlightZoomOut)
		{
			// Frames the highlighted body together with the previously highlighted one; a missing
			// or identical previous body leaves the highlighted body alone, and failures cancel
			// the transition, which also clears the sequence.
			OrreryDrawBody bodyA = FindBodyByName(step.BodyName);
			if (bodyA == null)
			{
				CancelCameraViewTransition(ticks);
				return;
			}

			OrreryDrawBody bodyB = FindBodyByName(step.PreviousBodyName);
			if (ReferenceEquals(bodyB, bodyA))
				bodyB = null;
			focusBody = bodyB ?? bodyA;
			framingMode = OrreryFramingMode.ExplicitBodies;
			if (renderSession == null || renderSession.IsDisposed)
			{
				CancelCameraViewTransition(ticks);
				return;
			}

			EnsureCameraViewController();
			// Sampling brings CurrentPose.Distance up to ticks, and that distance is passed as the
			// minimum when the override pose is built below.
			cameraViewController.Sample(ticks);
			DateTime bodyTimeUtc = SystemOrreryClock.Instance.UtcNow;
			Vector3 relativeTarget = focusBody.CalculatePositionAt(bodyTimeUtc);
			// The focus body comes first in the list: the previous body when present, then the
			// highlighted one.
			OrreryDrawBody[] focusBodies = bodyB == null ? [bodyA] : [bodyB, bodyA];
			OrreryFramingResult result = renderSession.CalculateFramingForBodies(
				OrreryFramingPreset.Optimal, focusBodies, relativeTarget,
				OrreryViewportCalculator.DefaultCameraDirectionVector, bodyTimeUtc);
			if (!result.IsFinite)
			{
				CancelCameraViewTransition(ticks);
				return;
			}
			poseOverride = OrreryViewportCalculator.EnforceMinimumCameraDistance(
				result.Camera, cameraViewController.CurrentPose.Distance);
		}
		else if (!string.IsNullOrWhiteSpace(step.BodyName))
		{
			// An unknown body name ends the sequence without cancelling any transition already in
			// progress.
			focusBody = FindBodyByName(step.BodyName);
			if (focusBody == null)
			{
				ClearCameraViewSequence();
				return;
			}

			if (step.Stage == OrreryCameraViewSequenceStage.FocusBody)
				HighlightBody(focusBody, ticks, 30d, false);
			if (step.FollowBodyPosition)
				target = focusBody.Mesh.Position;
			// CreatePoseAtTarget reads target.Value, so this option relies on FollowBodyPosition
			// having set target from the mesh position.
			if (step.PreserveDistanceAndDirection)
			{
				EnsureCameraViewController();
				cameraViewController.Sample(ticks);
				poseOverride = cameraViewController.CreatePoseAtTarget(target.Value);
			}
			else if (step.Stage == OrreryCameraViewSequenceStage.HighlightFocus &&
				renderSession != null && !renderSession.IsDisposed)
			{
				// The framing call is used only for its result; when finite, the pose is replaced
				// by a projected-diameter pose built with 0.25f, otherwise the shared path
				// calculates the pose itself.
				CalculateSharedCameraPose(step.FramingPreset, framingMode, focusBody,
					out OrreryFramingResult result, target, step.UseOrbitPlaneAwareCamera);
				if (result.IsFinite)
				{
					resultOverride = result;
					poseOverride = OrreryViewportCalculator.CalculateProjectedDiameterPose(
						focusBody, renderSession.Viewport, result.Target,
						result.CameraDirection, result.Request.BodyTimeUtc,
						0.25f);
				}
			}
		}
		else
		{
			// A step without a body name frames from the primary focus: JumpZoomIn uses explicit
			// bodies, every other stage the full system.
			focusBody = PrimaryFocus;
			framingMode = step.Stage == OrreryCameraViewSequenceStage.JumpZoomIn
				? OrreryFramingMode.ExplicitBodies
				: OrreryFramingMode.FullSystem;
		}

		// Without a focus body only steps that keep the current target can still run.
		if (focusBody == null && !step.PreserveCurrentTarget)
		{
			ClearCameraViewSequence();
			return;
		}

		// A positive duration gives an animated move of that length; zero or less gives an instant
		// move with a null duration.
		RequestCameraViewSequenceStage(focusBody, step.FramingPreset, framingMode,
			step.DurationTicks > 0L ? OrreryCameraViewTransitionKind.Animated : OrreryCameraViewTransitionKind.Instant,
			ticks, step.DurationTicks > 0L ? step.DurationTicks : null, step.PreserveCurrentTarget, target,
			step.FollowBodyPosition, step.UseOrbitPlaneAwareCamera,
			poseOverride, resultOverride);
		// When no transition is running after the request, the step is treated as done and the
		// sequence advances at the same ticks.
		if (cameraViewController?.IsTransitionActive != true)
			AdvanceCameraViewSequence(ticks);
	}

	/// <summary>
	/// Nothing happens while a transition runs or during a highlight hold; a timed hold moves on
	/// only when AdvanceHold reports it is over, and otherwise the finished transition step is
	/// completed and the next step started.
	/// </summary>
	private void AdvanceCameraViewSequence(long ticks)
	{
		if (cameraViewSequence == null || !cameraViewSequence.IsActive)
			return;

		if (cameraViewController?.IsTransitionActive == true)
			return;

		if (cameraViewSequence.IsHighlightHolding)
			return;

		if (cameraViewSequence.IsHolding)
		{
			if (!cameraViewSequence.AdvanceHold(ticks))
				return;
			StartCurrentCameraViewSequenceStep(ticks);
			return;
		}

		cameraViewSequence.CompleteTransition(ticks);
		// Once the sequence reports inactive after completing a step, the field is dropped so
		// later checks see no sequence.
		if (cameraViewSequence == null || !cameraViewSequence.IsActive)
		{
			cameraViewSequence = null;
			return;
		}
		StartCurrentCameraViewSequenceStep(ticks);
	}

	/// <summary>
	/// During a highlight hold with no transition running, re-centres the camera on the held body's
	/// current mesh position; a missing or non-finite mesh ends the sequence.
	/// </summary>
	private void FollowHighlightHold()
	{
		if (cameraViewSequence?.IsHighlightHolding != true || cameraViewController == null ||
			cameraViewController.IsTransitionActive)
			return;

		OrreryDrawBody body = FindBodyByName(cameraViewSequence.CurrentStep.BodyName);
		if (body?.Mesh == null || !FiniteValueHelper.IsFinite(body.Mesh.Position))
		{
			ClearCameraViewSequence();
			return;
		}

		OrreryCameraPose pose = cameraViewController.FollowFocusPosition(body.Mesh.Position);
		CameraFocus = body;
		SynchronizeInteractivePose(pose, body);
	}

	/// <summary>
	/// The dictionary lookup comes first; the linked list is scanned with ordinal comparison when
	/// the dictionary is null or lacks the name. Blank names never match.
	/// </summary>
	private OrreryDrawBody FindBodyByName(string bodyName)
	{
		if (string.IsNullOrWhiteSpace(bodyName))
			return null;
		if (bodiesDictionary != null && bodiesDictionary.TryGetValue(bodyName, out OrreryDrawBody body))
			return body;
		for (var node = bodiesLinkedList?.First; node != null; node = node.Next)
		{
			if (string.Equals(node.Value?.Body?.Name, bodyName, StringComparison.Ordinal))
				return node.Value;
		}
		return null;
	}

	/// <summary>
	/// Matches by reference to the core body, so after a rebuild the new draw body wrapping the
	/// same OrreryBody instance is found; the first match wins.
	/// </summary>
	private static OrreryDrawBody FindDrawBodyByCore(IReadOnlyList<OrreryDrawBody> bodies, OrreryBody coreBody)
	{
		if (bodies == null || coreBody == null)
			return null;
		for (int i = 0; i < bodies.Count; i++)
		{
			if (ReferenceEquals(bodies[i]?.Body, coreBody))
				return bodies[i];
		}
		return null;
	}

	private static LinkedListNode<OrreryDrawBody> FindBodyNodeByCore(
		LinkedList<OrreryDrawBody> bodies, OrreryBody coreBody)
	{
		if (bodies == null || coreBody == null)
			return null;
		for (var node = bodies.First; node != null; node = node.Next)
		{
			if (ReferenceEquals(node.Value?.Body, coreBody))
				return node;
		}
		return null;
	}

	/// <summary>
	/// Re-attaches screen state to the draw bodies of a rebuilt session by core-body identity,
	/// under locker; a session that is no longer current or is disposed is ignored.
	/// </summary>
	private void RebindAfterModelUpdate(OrreryRenderSession session, OrreryBody previousPrimaryBody,
		OrreryBody previousCameraFocusBody, OrreryBody previousCurrentPositionBody,
		OrreryBody previousPendingCameraFocusBody, bool previousPendingCameraFocusFollowsBody,
		OrreryBody previousHighlightedBody, bool previousHighlightVisible,
		OrreryCameraPose previousWorldPose, bool previousCameraTransitionActive,
		Camera previousCamera, long ticks)
	{
		lock (locker)
		{
			if (!ReferenceEquals(renderSession, session) || session.IsDisposed)
				return;

			MainStarDrawBody = session.Root;
			camera = session.Camera;
			// A session without a root clears every focus, highlight and lookup, leaving nothing
			// to re-attach.
			if (MainStarDrawBody == null)
			{
				PrimaryFocus = null;
				CameraFocus = null;
				CurrentPosition = null;
				PendingCameraFocus = null;
				pendingCameraFocusFollowsBody = false;
				ClearHighlightPresentation();
				currentHighlightedBody = null;
				bodiesLinkedList = null;
				bodiesDictionary = null;
				return;
			}

			IReadOnlyList<OrreryDrawBody> replacementBodies = GetBodies(MainStarDrawBody);
			scratchBodies.Clear();
			scratchBodies.AddRange(replacementBodies);
			// Bodies are ordered by the X of TotalDistanceVector, and the linked list keeps that
			// order; for duplicate names the dictionary keeps the first in that order.
			scratchBodies.Sort((a, b) => a.TotalDistanceVector.X.CompareTo(b.TotalDistanceVector.X));
			bodiesLinkedList = new LinkedList<OrreryDrawBody>(scratchBodies);
			bodiesDictionary = new Dictionary<string, OrreryDrawBody>(scratchBodies.Count);
			for (int i = 0; i < scratchBodies.Count; i++)
			{
				OrreryDrawBody body = scratchBodies[i];
				if (body != null)
				{
					if (body.Body?.Name != null && !bodiesDictionary.ContainsKey(body.Body.Name))
						bodiesDictionary[body.Body.Name] = body;
				}
				// Signs are created only while system data is available.
				if (orrerySystem?.IsDataAvailable == true)
					CreateSign(body);
			}

			OrrerySystem model = orrerySystem ?? session.Model;
			// The primary focus falls back from the previous primary's replacement to the model's
			// main star, then to the root.
			OrreryDrawBody replacementMainStar = FindDrawBodyByCore(replacementBodies, previousPrimaryBody);
			if (replacementMainStar == null)
				replacementMainStar = FindDrawBodyByCore(replacementBodies, model?.MainStar) ?? MainStarDrawBody;
			PrimaryFocus = replacementMainStar;
			// A non-root primary is dropped back to the root when its distance vector is shorter
			// than 0.5 or its orbit lasts under 15 seconds of ticks; a 10-second orbit, for
			// example, gives the root.
			if (!ReferenceEquals(PrimaryFocus, MainStarDrawBody) &&
				(PrimaryFocus.DistanceVector.Length() < 0.5f ||
				 PrimaryFocus.OrbitTicks < 15L * OrreryDrawBody.TicksPerSecond))
			{
				PrimaryFocus = MainStarDrawBody;
			}

			// When the previous camera focus has no replacement, the camera focus becomes the
			// primary focus.
			CameraFocus = FindDrawBodyByCore(replacementBodies, previousCameraFocusBody) ?? PrimaryFocus;
			CurrentPosition = FindDrawBodyByCore(replacementBodies, previousCurrentPositionBody);
			if (CurrentPosition != null)
				CurrentPosition.HighlightType |= HighlightTypes.CurrentPosition;
			OrreryDrawBody replacementPendingFocus =
				FindDrawBodyByCore(replacementBodies, previousPendingCameraFocusBody);
			// A pending focus that vanished in the rebuild cancels any running transition, so the
			// move cannot commit onto a missing body; a null previous pending focus stays null.
			if (previousPendingCameraFocusBody != null && replacementPendingFocus == null)
			{
				PendingCameraFocus = null;
				pendingCameraFocusFollowsBody = false;
				if (cameraViewController?.IsTransitionActive == true)
					cameraViewController.Cancel();
			}
			else
			{
				PendingCameraFocus = replacementPendingFocus;
				pendingCameraFocusFollowsBody = previousPendingCameraFocusFollowsBody &&
					replacementPendingFocus != null;
			}
			ClearHighlightPresentation();
			// A highlight that was visible but whose body is gone moves on to the next body,
			// provided the list is not empty.
			currentHighlightedBody = FindBodyNodeByCore(bodiesLinkedList, previousHighlightedBody);
			if (currentHighlightedBody?.Value != null && previousHighlightVisible)
			{
				currentHighlightedBody.Value.HighlightType |= HighlightTypes.ShowInformation;
				CreateHighlightLabels();
			}
			else if (previousHighlightVisible && bodiesLinkedList.First != null)
			{
				currentHighlightedBody = null;
				HighlightNextBody(ticks);
			}

			bool cameraChanged = !ReferenceEquals(previousCamera, camera);
			// A transition that was running before the rebuild and still is keeps going; only the
			// interactive coordinates are resynchronized to its current pose.
			if (cameraViewController?.IsTransitionActive == true && previousCameraTransitionActive)
			{
				SynchronizeInteractivePose(cameraViewController.CurrentPose, CameraFocus);
				return;
			}

			// A new camera object takes the session's pose, the same camera keeps the previous
			// world pose; if that is non-finite the session pose is tried, then the relative
			// offsets.
			OrreryCameraPose pose = cameraChanged
				? session.CameraPose
				: previousWorldPose;
			if (!pose.IsFinite)
			{
				// The last fallback rebuilds a pose from the stored relative offsets, with the
				// minimum and maximum camera distances passed as the distance limits.
				pose = session.CameraPose.IsFinite
					? session.CameraPose
					: OrreryViewportCalculator.SanitizeCameraInput(
						cameraPosition, cameraTarget, OrreryViewportCalculator.MinimumCameraDistance, OrreryViewportCalculator.MaximumCameraDistance, cameraPosition - cameraTarget);
			}

			SynchronizeInteractivePose(pose, CameraFocus);
			// Seeding the controller lets the next request start from the re-bound pose.
			cameraViewController?.SetPose(pose);
		}
	}

	/// <summary>
	/// Per-frame step; returns true while a transition is still running after this sample. The
	/// camera keeps its rotation and takes the sampled position and target.
	/// </summary>
	private bool ApplyCameraViewTransition(long ticks)
	{
		if (cameraViewController == null || !cameraViewController.IsTransitionActive)
			return false;

		OrreryCameraViewSample sample = cameraViewController.Sample(ticks);
		if (camera != null)
			ApplyCameraPose(camera, sample.Pose.Position, sample.Pose.Target, camera.Rotation);

		if (sample.Completed)
		{
			// Committing may start the next sequence step, so the result is read again from the
			// controller instead of returning false.
			CommitCameraView(sample.Pose);
			return cameraViewController?.IsTransitionActive == true;
		}
		return true;
	}

	private void CommitCameraView(OrreryCameraPose worldPose)
	{
		// Talking-flight ownership with a framing key survives the commit and switches following
		// on; any other owner is reset to None.
		bool wasSequenced = cameraViewOwner == OrreryCameraViewOwner.TalkingFlight && talkingFlightFramingKey.HasValue;
		OrreryDrawBody focusBody = PendingCameraFocus;
		SynchronizeInteractivePose(worldPose, focusBody);
		CameraFocus = focusBody;
		PendingCameraFocus = null;
		pendingCameraFocusFollowsBody = false;
		if (wasSequenced)
		{
			talkingFlightFollowActive = true;
		}
		else
		{
			cameraViewOwner = OrreryCameraViewOwner.None;
			talkingFlightFollowActive = false;
		}
		// The sequence advances at GetCameraRequestTicks rather than at the ticks of the sample
		// that finished.
		AdvanceCameraViewSequence(GetCameraRequestTicks());
	}

	private void SynchronizeInteractivePose(OrreryCameraPose worldPose, OrreryDrawBody focusBody)
	{
		// Stores the pose relative to the focus mesh, or to the origin without one; a focus at
		// (10,0,0) with the camera at (10,0,5) gives cameraPosition (0,0,5).
		Vector3 focusPosition = focusBody?.Mesh?.Position ?? Vector3.Zero;
		cameraPosition = worldPose.Position - focusPosition;
		cameraTarget = worldPose.Target - focusPosition;
		// The relative pose is limited to the minimum and maximum camera distances, with the world
		// offset as the last argument; only the stored relative values and angles take the
		// sanitized result, while the camera gets the world pose as passed.
		OrreryCameraPose sanitized = OrreryViewportCalculator.SanitizeCameraInput(
			cameraPosition, cameraTarget, OrreryViewportCalculator.MinimumCameraDistance, OrreryViewportCalculator.MaximumCameraDistance,
			worldPose.Position - worldPose.Target);
		cameraPosition = sanitized.Position;
		cameraTarget = sanitized.Target;
		UpdateAnglesFromPosition();
		if (camera != null)
			ApplyCameraPose(camera, worldPose.Position, worldPose.Target, camera.Rotation);
	}

	private void ClearCameraViewSequence()
	{
		// The sequence is cancelled before the reference is dropped.
		cameraViewSequence?.Cancel();
		cameraViewSequence = null;
	}

	/// <summary>
	/// With an active transition the pose is taken at ticks; otherwise the controller is seeded
	/// from the world pose before cancelling. The suppressed key is kept only when
	/// suppressTalkingFlight is true.
	/// </summary>
	private void CancelCameraViewTransition(long ticks, bool suppressTalkingFlight = false)
	{
		ReleaseTalkingFlightFraming(ticks, suppressTalkingFlight);
		if (!suppressTalkingFlight)
			talkingFlightSuppressedKey = null;
		if (cameraViewController == null)
		{
			PendingCameraFocus = null;
			pendingCameraFocusFollowsBody = false;
			cameraViewOwner = OrreryCameraViewOwner.None;
			talkingFlightFramingKey = null;
			talkingFlightRouteFramingKey = null;
			talkingFlightFlightCode = null;
			talkingFlightFollowActive = false;
			ClearCameraViewSequence();
			return;
		}

		OrreryCameraPose pose;
		if (cameraViewController.IsTransitionActive)
		{
			pose = cameraViewController.Cancel(ticks);
		}
		else
		{
			cameraViewController.SetPose(GetWorldCameraPose());
			pose = cameraViewController.Cancel();
		}
		SynchronizeInteractivePose(pose, CameraFocus);
		PendingCameraFocus = null;
		pendingCameraFocusFollowsBody = false;
		cameraViewOwner = OrreryCameraViewOwner.None;
		talkingFlightFramingKey = null;
		talkingFlightRouteFramingKey = null;
		talkingFlightFlightCode = null;
		talkingFlightFollowActive = false;
		ClearCameraViewSequence();
	}

	/// <summary>
	/// Unlike the overload with ticks, this one never calls ReleaseTalkingFlightFraming, always
	/// clears the suppressed key and cancels an active transition without a time.
	/// </summary>
	private void CancelCameraViewTransition()
	{
		if (cameraViewController == null)
		{
			PendingCameraFocus = null;
			pendingCameraFocusFollowsBody = false;
			cameraViewOwner = OrreryCameraViewOwner.None;
			talkingFlightFramingKey = null;
			talkingFlightRouteFramingKey = null;
			talkingFlightFlightCode = null;
			talkingFlightSuppressedKey = null;
			talkingFlightFollowActive = false;
			ClearCameraViewSequence();
			return;
		}

		OrreryCameraPose pose;
		if (cameraViewController.IsTransitionActive)
		{
			pose = cameraViewController.Cancel();
		}
		else
		{
			cameraViewController.SetPose(GetWorldCameraPose());
			pose = cameraViewController.Cancel();
		}
		SynchronizeInteractivePose(pose, CameraFocus);
		PendingCameraFocus = null;
		pendingCameraFocusFollowsBody = false;
		cameraViewOwner = OrreryCameraViewOwner.None;
		talkingFlightFramingKey = null;
		talkingFlightRouteFramingKey = null;
		talkingFlightFlightCode = null;
		talkingFlightSuppressedKey = null;
		talkingFlightFollowActive = false;
		ClearCameraViewSequence();
	}

	/// <summary>
	/// Rebuilds the graphics provider, brushes, labels and skybox for the current Display,
	/// disposing each old resource first; the skybox cache is cleared and a new one made only when
	/// data is available and the background option is on.
	/// </summary>
	private void RecreateRenderTargetDependentResources()
	{
		orreryGraphicsProvider = CreateOrreryGraphicsProvider(Display);
		ClearFlightMarkerPresentation();
		MarkFlightMarkerRefreshDirty();
		labelBrush?.Dispose();
		labelBrush = null;
		labelBrush = Display.CreateBrush(EliteColors.Blue);
		highlightLabel?.Dispose();
		highlightLabel = null;
		highlightDescription?.Dispose();
		highlightDescription = null;
		noDataBrush?.Dispose();
		noDataBrush = null;
		noDataBrush = Display.CreateBrush(EliteColors.BackgroundHighlight, 0.8f);
		skybox?.Dispose();
		skybox = null;
		Skybox.ClearCache(Display);
		if (orrerySystem?.IsDataAvailable == true && ScreenManager.Options.OrreryOptions.ShowBackground)
			skybox = Display.DXManager.ConvertBitmap(
				Skybox.GetSkybox(Display, orrerySystem), Display.RenderTarget, skybox);
	}

	/// <summary>
	/// Clears the tooltip, camera work and flight markers, then queues a switch to the current
	/// orrery system, or the status manager's current system when there is none; an already pending
	/// switch is left untouched.
	/// </summary>
	private void RebuildOrreryDrawBodiesOnNextFrame()
	{
		ClearBodyTooltip();
		CancelCameraViewTransition();
		ClearFlightMarkerPresentation();
		MarkFlightMarkerRefreshDirty();
		if (isSwitchingSystem)
			return;

		newSystem = orrerySystem?.StarSystem ?? ScreenManager.StatusManager.CurrentSystem;
		newOrrerySystem = orrerySystem;
		// The queued switch starts with both the jumped and body-found flags false.
		newSystemJumped = false;
		newBodyFound = false;
		isSwitchingSystem = true;
	}
}
