using System;
using EliteG19s.Utilities;
using SharpDX;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// Owns the current camera pose and optional in-flight transition.
    /// </summary>
    internal sealed class OrreryCameraViewController
    {
        /// <summary>
        /// Holds the last resolved pose. It is always either passed through SanitizePose or taken
        /// from a transition sample or destination, so readers can rely on a finite pose.
        /// </summary>
        private OrreryCameraPose currentPose;
        private OrreryCameraTransition? transition;
        /// <summary>
        /// Unit offset from the target to the camera for the latest destination.
        /// UpdateFocusPosition and FollowFocusPosition rebuild poses from it, so the view angle
        /// survives a moving focus.
        /// </summary>
        private Vector3             destinationDirection;
        /// <summary>
        /// Distance that goes with destinationDirection. SetDestinationGeometry never lets it fall
        /// below 0.25.
        /// </summary>
        private float               destinationDistance;

        /// <summary>
        /// Initializes the camera controller to the supplied optical pose.
        /// </summary>
        internal OrreryCameraViewController(OrreryCameraPose initialPose)
        {
            // No fallback pose exists yet, so a non-finite initial pose is replaced by the default
            // pose along the default direction.
            currentPose = SanitizePose(initialPose);
        }

        /// <summary>
        /// Gets the last resolved camera pose. This is renderer state, not the protected layout state.
        /// </summary>
        internal OrreryCameraPose CurrentPose => currentPose;

        /// <summary>
        /// Gets the requested final camera pose, or the current pose when no transition is active.
        /// </summary>
        internal OrreryCameraPose DestinationPose => transition?.DestinationPose ?? currentPose;

        /// <summary>
        /// Gets whether an optical transition is currently running.
        /// </summary>
        internal bool IsTransitionActive => transition.HasValue;

        /// <summary>
        /// Installs a deterministic pose and clears any transition without sampling one.
        /// </summary>
        internal void SetPose(OrreryCameraPose pose)
        {
            transition = null;
            // The previous pose is the fallback, so an invalid request keeps the last valid view
            // instead of jumping to the default.
            currentPose = SanitizePose(pose, currentPose);
        }

        /// <summary>
        /// Requests a new destination, sampling any active transition first so redirection is continuous.
        /// </summary>
        internal OrreryCameraViewSample Request(OrreryCameraPose destinationPose, OrreryCameraViewTransitionKind transitionKind, long startTicks, long? durationTicks = null)
        {
            // This is captured before sampling because Sample clears the transition when it has
            // settled at startTicks.
            bool wasTransitionActive = transition.HasValue;
            // Sampling first advances currentPose to where the camera really is now, so a redirect
            // starts from the visible pose and does not jump.
            OrreryCameraViewSample sample = Sample(startTicks);
            OrreryCameraPose samplePose = sample.Pose;
            // An invalid destination falls back to the sampled pose, so a bad request leaves the
            // camera where it is.
            destinationPose = SanitizePose(destinationPose, samplePose);
            // Geometry is recorded before the cut branch, so follow and translate calls use the
            // new destination even after a cut.
            SetDestinationGeometry(destinationPose);

            if (transitionKind == OrreryCameraViewTransitionKind.Immediate)
            {
                currentPose = destinationPose;
                transition = null;
                return new OrreryCameraViewSample(currentPose, false, true);
            }

            // An explicit duration wins. Redirecting a transition that is still running reuses its
            // duration. Otherwise the default applies.
            long duration = durationTicks ?? (wasTransitionActive && sample.IsTransitionActive ? transition!.Value.DurationTicks : OrreryCameraTransition.DefaultDurationTicks);

            // A zero or negative duration is treated exactly like a cut and reports that the move
            // has settled.
            if (duration <= 0)
            {
                currentPose = destinationPose;
                transition = null;
                return new OrreryCameraViewSample(currentPose, false, true);
            }

            // Rebase keeps the running transition's motion continuous into the new destination. A
            // fresh transition starts from the sampled pose.
            transition = wasTransitionActive && sample.IsTransitionActive
                ? transition!.Value.Rebase(startTicks, destinationPose, duration)
                : new OrreryCameraTransition(samplePose, destinationPose, startTicks, duration, currentPose);

            // CurrentPose then matches the transition's start, so the first frame does not jump.
            currentPose = samplePose;
            return new OrreryCameraViewSample(currentPose, true, false);
        }

        /// <summary>
        /// Samples the active transition and keeps the current pose stable after it settles.
        /// </summary>
        internal OrreryCameraViewSample Sample(long ticks)
        {
            if (!transition.HasValue)
            {
                return new OrreryCameraViewSample(currentPose, false, false);
            }

            OrreryCameraTransition activeTransition = transition.Value;
            OrreryCameraPose sampledPose = activeTransition.Sample(ticks);

            // On completion the pose snaps to the exact destination, not the eased sample, so a
            // settled camera carries no interpolation error.
            if (activeTransition.IsComplete(ticks))
            {
                currentPose = activeTransition.DestinationPose;
                transition = null;
                return new OrreryCameraViewSample(currentPose, false, true);
            }

            currentPose = sampledPose;
            return new OrreryCameraViewSample(currentPose, true, false);
        }

        /// <summary>
        /// Moves the destination target and position together while an existing transition is active.
        /// </summary>
        internal void UpdateFocusPosition(Vector3 focusPosition, long ticks)
        {
            if (!transition.HasValue)
            {
                return;
            }

            OrreryCameraTransition activeTransition = transition.Value;
            // A non-finite focus resolves to the current destination target, which makes the
            // translation zero.
            Vector3 safeFocusPosition = FiniteValueHelper.IsFinite(focusPosition) ? focusPosition : activeTransition.DestinationPose.Target;
            Vector3 translation = safeFocusPosition - activeTransition.DestinationPose.Target;

            // Huge finite coordinates can still subtract to an infinite vector, and such an update
            // is dropped.
            if (!FiniteValueHelper.IsFinite(translation))
            {
                return;
            }

            // The start pose is shifted too, and start ticks and duration are kept, so the whole
            // arc moves without losing progress. For example, a focus moved by (10, 0, 0) shifts
            // both ends by 10 on x.
            OrreryCameraPose translatedStartPose = TranslatePose(activeTransition.StartPose, translation);
            // The destination is rebuilt from the stored direction and distance rather than
            // translated, so its offset from the focus stays exact.
            OrreryCameraPose translatedDestinationPose = new OrreryCameraPose(safeFocusPosition + destinationDirection * destinationDistance, safeFocusPosition, destinationDistance);

            transition = new OrreryCameraTransition(translatedStartPose, translatedDestinationPose, activeTransition.StartTicks, activeTransition.DurationTicks, currentPose);
        }

        /// <summary>
        /// Translates the settled camera pose immediately to orbit around a newly selected focus body.
        /// </summary>
        /// <param name="focusPosition">Current orrery-local position of the focus body.</param>
        /// <returns>The sanitized current camera pose.</returns>
        internal OrreryCameraPose FollowFocusPosition(Vector3 focusPosition)
        {
            Vector3 safeFocusPosition = FiniteValueHelper.IsFinite(focusPosition) ? focusPosition : currentPose.Target;
            Vector3 offset = currentPose.Position - currentPose.Target;
            float offsetLength = offset.Length();
            // Offsets shorter than 0.25 give an unreliable direction, so the stored destination
            // direction is used instead.
            Vector3 orbitDirection = FiniteValueHelper.IsFinite(offset) && FiniteValueHelper.IsFinite(offsetLength) && offsetLength >= 0.25f ? offset / offsetLength : destinationDirection;

            // The stored distance, which is at least 0.25, also replaces a degenerate length.
            if (!FiniteValueHelper.IsFinite(offsetLength) || offsetLength < 0.25f)
            {
                offsetLength = destinationDistance;
            }

            OrreryCameraPose candidatePose = new OrreryCameraPose(safeFocusPosition + orbitDirection * offsetLength, safeFocusPosition, offsetLength);

            currentPose = SanitizePose(candidatePose, currentPose);
            // The followed pose becomes the new destination geometry, and any transition is
            // dropped so nothing pulls the camera back.
            SetDestinationGeometry(currentPose);
            transition = null;
            return currentPose;
        }

        /// <summary>
        /// Creates a fit pose at an arbitrary target while preserving the current destination direction and distance.
        /// </summary>
        internal OrreryCameraPose CreatePoseAtTarget(Vector3 target)
        {
            // The sanitized current pose is returned unchanged when the target is not finite or
            // the offset is shorter than 0.25.
            OrreryCameraPose destinationPose = SanitizePose(currentPose);
            if (!FiniteValueHelper.IsFinite(target))
            {
                return destinationPose;
            }

            Vector3 offset = destinationPose.Position - destinationPose.Target;
            float distance = offset.Length();
            if (!FiniteValueHelper.IsFinite(distance) || distance < 0.25f)
            {
                return destinationPose;
            }

            Vector3 direction = offset / distance;
            // Example: an offset of (0, 0, 5) and a target of (2, 0, 0) give the position (2, 0,
            // 5) at distance 5.
            return new OrreryCameraPose(target + direction * distance, target, distance);
        }

        /// <summary>
        /// Cancels the active transition with a finite sampled pose.
        /// </summary>
        internal OrreryCameraPose Cancel(long ticks)
        {
            // Sample may settle the transition itself. Either way the sampled pose becomes the
            // resting pose.
            currentPose = Sample(ticks).Pose;
            transition = null;
            return currentPose;
        }

        /// <summary>
        /// Cancels the active transition without requiring a timestamp.
        /// </summary>
        internal OrreryCameraPose Cancel()
        {
            // This keeps whatever pose the last Sample produced, without advancing it to now.
            transition = null;
            return currentPose;
        }

        private void SetDestinationGeometry(OrreryCameraPose destinationPose)
        {
            Vector3 offset = destinationPose.Position - destinationPose.Target;
            float distance = offset.Length();

            // Example: a pose whose position equals its target gets the default direction and its
            // own Distance, clamped to at least 0.25.
            if (!FiniteValueHelper.IsFinite(offset) || !FiniteValueHelper.IsFinite(distance) || distance < 0.25f)
            {
                destinationDirection = OrreryViewportCalculator.DefaultCameraDirectionVector;
                destinationDistance = Math.Max(0.25f, destinationPose.Distance);
                return;
            }

            destinationDirection = offset / distance;
            destinationDistance = distance;
        }

        private static OrreryCameraPose TranslatePose(OrreryCameraPose pose, Vector3 displacement)
        {
            return new OrreryCameraPose(pose.Position + displacement, pose.Target + displacement, pose.Distance);
        }

        private static OrreryCameraPose SanitizePose(OrreryCameraPose pose, OrreryCameraPose? fallbackPose = null)
        {
            // Without a fallback, invalid parts are replaced from the default pose.
            OrreryCameraPose fallback = fallbackPose ?? CreateDefaultPose();
            return OrreryCameraTransition.SanitizePose(pose, fallback);
        }

        private static OrreryCameraPose CreateDefaultPose()
        {
            Vector3 target = Vector3.Zero;
            Vector3 position = OrreryViewportCalculator.DefaultCameraDirectionVector * OrreryViewportCalculator.DefaultCameraDistance;
            // The distance is taken from the built position, so Distance always agrees with the
            // actual offset.
            return new OrreryCameraPose(position, target, position.Length());
        }
    }
}
