/*
 * Updates one controller's activity state in place on each call from its aim pose and trigger and
 * grip values, and returns whether it counts as active plus a ranking score. Movement is measured
 * twice: against the previous call's pose with the larger activation thresholds, and against the
 * last pose that counted as activity with the smaller activity thresholds. A capped motion-sample
 * counter smooths activation movement, and a retention window keeps a previously active controller
 * active.
 */
using System;
using System.Numerics;

namespace EliteG19s.OpenXR;

internal static class OpenXRControllerActivityTracker
{
    internal const float ActivationLinearMovementThreshold = 0.01f;
    internal const float ActivationAngularMovementThreshold = 0.05f;
    internal const float ActivityLinearMovementThreshold = 0.005f;
    internal const float ActivityAngularMovementThreshold = 0.03f;
    /// <summary>
    /// MotionSamples is capped at this value, so motion alone needs two qualifying calls in a row,
    /// or one if the counter already sits at 1.
    /// </summary>
    internal const int MotionSamplesRequired = 2;

    public static OpenXRControllerActivitySnapshot Update(
        OpenXRControllerActivityState state,
        Vector3 aimPosition,
        Quaternion aimRotation,
        float trigger,
        float grip,
        bool wasActiveController,
        DateTime now,
        TimeSpan activeControllerRetention,
        float triggerPressedThreshold,
        float gripActiveThreshold)
    {
        var activationMovement = false;
        var activityMovement = false;

        // On the first call there is no previous pose, so activation movement stays false.
        if (state.HasPose)
        {
            var positionDelta = (aimPosition - state.LastAimPosition).Length();
            var rotationDelta = QuaternionAngleDelta(state.LastAimRotation, aimRotation);
            activationMovement =
                positionDelta >= ActivationLinearMovementThreshold ||
                rotationDelta >= ActivationAngularMovementThreshold;
        }

        // Seeding the activity anchor here makes the first call's activity deltas zero.
        if (!state.HasActivityPose)
        {
            state.LastActivityAimPosition = aimPosition;
            state.LastActivityAimRotation = aimRotation;
            state.HasActivityPose = true;
        }

        var activityPositionDelta = (aimPosition - state.LastActivityAimPosition).Length();
        var activityRotationDelta = QuaternionAngleDelta(state.LastActivityAimRotation, aimRotation);
        activityMovement =
            activityPositionDelta >= ActivityLinearMovementThreshold ||
            activityRotationDelta >= ActivityAngularMovementThreshold;

        var directInput = trigger >= triggerPressedThreshold || grip >= gripActiveThreshold;
        // The counter rises on activation movement or input, holds on small activity-only
        // movement, and decays only when fully still.
        if (activationMovement || directInput)
        {
            state.MotionSamples = Math.Min(MotionSamplesRequired, state.MotionSamples + 1);
        }
        else if (!activityMovement)
        {
            state.MotionSamples = Math.Max(0, state.MotionSamples - 1);
        }

        // The anchor moves only when something counts, so slow drift adds up against it until it
        // crosses a threshold.
        if (activityMovement || activationMovement || directInput)
        {
            state.LastActivityUtc = now;
            state.LastActivityAimPosition = aimPosition;
            state.LastActivityAimRotation = aimRotation;
            state.HasActivityPose = true;
        }

        state.LastAimPosition = aimPosition;
        state.LastAimRotation = aimRotation;
        state.HasPose = true;

        // MinValue means no activity yet, which makes sticky false and the score very negative.
        var secondsSinceActivity = state.LastActivityUtc == DateTime.MinValue
            ? float.MaxValue
            : (float)(now - state.LastActivityUtc).TotalSeconds;
        var sticky = wasActiveController &&
                     secondsSinceActivity <= activeControllerRetention.TotalSeconds;
        // This reduces to sticky, or enough motion samples, or direct input.
        var active = ((sticky || state.MotionSamples >= MotionSamplesRequired) && !directInput) || directInput;
        // Example: direct input, previously active, two samples, trigger 0.8 and activity just now
        // gives 10+5+2+0.8-0 = 17.8.
        var score = (directInput ? 10f : 0f) +
                    (sticky ? 5f : 0f) +
                    state.MotionSamples +
                    MathF.Max(trigger, grip) -
                    secondsSinceActivity;

        return new OpenXRControllerActivitySnapshot(active, score);
    }

    private static float QuaternionAngleDelta(Quaternion previous, Quaternion current)
    {
        var left = NormalizeOrIdentity(previous);
        var right = NormalizeOrIdentity(current);
        // The absolute value treats q and -q as the same orientation, and the clamp keeps Acos
        // away from NaN when rounding pushes the dot above 1.
        var dot = MathF.Abs(Quaternion.Dot(left, right));
        dot = MathF.Min(1f, dot);
        return 2f * MathF.Acos(dot);
    }

    private static Quaternion NormalizeOrIdentity(Quaternion value)
    {
        // Zero, near-zero or NaN-length quaternions become identity.
        return !(value.LengthSquared() > 0.000001f)
            ? Quaternion.Identity
            : Quaternion.Normalize(value);
    }
}
