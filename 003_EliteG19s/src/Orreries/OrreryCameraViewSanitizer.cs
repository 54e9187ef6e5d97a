/*
 * Animates the camera from one pose to another over a span of TimeSpan ticks, replacing non-finite
 * poses along the way. The constructor sanitizes poses in a chain: fallback to default, start to
 * fallback, destination to start. GetProgress maps ticks to linear 0–1 progress and
 * GetEasedProgress applies quadratic ease-in-out. Sample blends target and distance linearly and
 * direction by yaw and pitch. Rebase and Retarget begin a new transition from the currently
 * sampled pose, so a redirect during an animation does not make the camera jump. A duration of
 * zero means the transition is instant.
 */
using System;
using SharpDX;
using EliteG19s.Utilities;

namespace EliteG19s.Orreries;

internal readonly struct OrreryCameraTransition
{
    internal const double DefaultDurationMilliseconds = 600d;

    internal OrreryCameraTransition(
        OrreryCameraPose startPose,
        OrreryCameraPose destinationPose,
        long startTicks,
        long durationTicks,
        OrreryCameraPose? fallbackPose = null)
    {
        // Each pose is replaced by the previous link in the chain when it is not finite, and
        // SanitizePose falls back to the default pose when both are bad. As a result, all stored
        // poses are finite.
        OrreryCameraPose defaultPose = CreateDefaultPose();
        OrreryCameraPose fallback = SanitizePose(fallbackPose ?? defaultPose, defaultPose);
        StartPose = SanitizePose(startPose, fallback);
        // A bad destination becomes the start pose, so the transition stays in place instead of
        // moving toward garbage.
        DestinationPose = SanitizePose(destinationPose, StartPose);
        StartTicks = startTicks;
        DurationTicks = NormalizeDuration(durationTicks);
    }

    internal OrreryCameraPose StartPose { get; }
    internal OrreryCameraPose DestinationPose { get; }
    internal System.Int64 StartTicks { get; }
    internal System.Int64 DurationTicks { get; }
    internal bool IsInstant => DurationTicks == 0;

    internal static long DefaultDurationTicks =>
        DurationTicksFromMilliseconds(DefaultDurationMilliseconds);

    /// <summary>
    /// For example, 600 ms × 10,000,000 ticks per second / 1000 gives 6,000,000 ticks. Non-finite
    /// or non-positive input gives 0, which means instant. Very large values clamp to
    /// long.MaxValue.
    /// </summary>
    internal static long DurationTicksFromMilliseconds(double milliseconds)
    {
        if (!FiniteValueHelper.IsFinite(milliseconds) || milliseconds <= 0d)
        {
            return 0L;
        }

        double ticks = milliseconds * TimeSpan.TicksPerSecond / 1000d;
        if (double.IsNaN(ticks) || ticks <= 0d)
        {
            return 0L;
        }
        if (ticks >= long.MaxValue)
        {
            return long.MaxValue;
        }
        // Tiny positive durations such as 0.00001 ms work out to 0.1 ticks and are raised to 1, so
        // a requested animation never becomes instant by rounding down.
        return Math.Max(1L, (long)ticks);
    }

    internal float GetProgress(long ticks)
    {
        if (DurationTicks == 0)
        {
            return 1f;
        }

        // Ticks before StartTicks give 0. With StartTicks 1000, DurationTicks 6,000,000 and ticks
        // 3,001,000, progress is 0.5.
        double elapsedTicks = unchecked((double)ticks - StartTicks);
        if (elapsedTicks <= 0d)
        {
            return 0f;
        }
        if (elapsedTicks >= DurationTicks)
        {
            return 1f;
        }

        double progress = elapsedTicks / DurationTicks;
        if (double.IsNaN(progress) || progress <= 0d)
        {
            return 0f;
        }
        if (double.IsInfinity(progress) || progress >= 1d)
        {
            return 1f;
        }
        return (float)progress;
    }

    internal float GetEasedProgress(long ticks)
    {
        float progress = GetProgress(ticks);
        if (progress <= 0f)
        {
            return 0f;
        }
        if (progress >= 1f)
        {
            return 1f;
        }

        // Quadratic ease-in-out: 0.25 becomes 0.125 and 0.75 becomes 1 − 0.5²/2 = 0.875. Both
        // halves meet at 0.5, so the curve has no jump.
        double eased = progress < 0.5d
            ? 2d * progress * progress
            : 1d - (Math.Pow(-2d * progress + 2d, 2d) / 2d);
        if (double.IsNaN(eased) || eased <= 0d)
        {
            return 0f;
        }
        if (double.IsInfinity(eased) || eased >= 1d)
        {
            return 1f;
        }
        return (float)eased;
    }

    internal bool IsComplete(long ticks)
    {
        return GetProgress(ticks) >= 1f;
    }

    internal bool IsActive(long ticks)
    {
        return DurationTicks > 0 && !IsComplete(ticks);
    }

    /// <summary>
    /// The endpoints return the stored poses exactly, so interpolation rounding never affects the
    /// first or last frame.
    /// </summary>
    internal OrreryCameraPose Sample(long ticks)
    {
        float progress = GetProgress(ticks);
        if (progress <= 0f)
        {
            return StartPose;
        }
        if (progress >= 1f)
        {
            return DestinationPose;
        }

        OrreryCameraPose pose = Interpolate(StartPose, DestinationPose, GetEasedProgress(ticks));
        // If the blend produces a non-finite pose, the camera snaps to whichever endpoint the
        // eased progress is closer to.
        return pose.IsFinite ? pose : GetEasedProgress(ticks) < 0.5f ? StartPose : DestinationPose;
    }

    /// <summary>
    /// The new start is the pose sampled now and the clock restarts at ticks. Duration defaults to
    /// this transition's duration; no fallback pose is passed, so the default pose is the fallback.
    /// </summary>
    internal OrreryCameraTransition Rebase(
        long ticks,
        OrreryCameraPose destinationPose,
        long? durationTicks = null)
    {
        return new OrreryCameraTransition(
            Sample(ticks),
            destinationPose,
            ticks,
            durationTicks ?? DurationTicks);
    }

    /// <summary>
    /// Behaves exactly like Rebase.
    /// </summary>
    internal OrreryCameraTransition Retarget(
        long ticks,
        OrreryCameraPose destinationPose,
        long? durationTicks = null)
    {
        return Rebase(ticks, destinationPose, durationTicks);
    }

    /// <summary>
    /// Returns pose if finite, else fallbackPose if finite, else the default pose.
    /// </summary>
    internal static OrreryCameraPose SanitizePose(OrreryCameraPose pose, OrreryCameraPose fallbackPose)
    {
        if (pose.IsFinite)
        {
            return pose;
        }
        if (fallbackPose.IsFinite)
        {
            return fallbackPose;
        }
        return CreateDefaultPose();
    }

    /// <summary>
    /// Direction and distance are blended separately, so the camera swings around the moving target
    /// instead of cutting straight between the two positions.
    /// </summary>
    private static OrreryCameraPose Interpolate(
        OrreryCameraPose start,
        OrreryCameraPose destination,
        float progress)
    {
        Vector3 target = Lerp(start.Target, destination.Target, progress);
        float distance = Lerp(start.Distance, destination.Distance, progress);
        Vector3 direction = InterpolateDirection(
            start.Position - start.Target,
            destination.Position - destination.Target,
            progress);
        Vector3 position = target + direction * distance;
        return new OrreryCameraPose(position, target, distance);
    }

    /// <summary>
    /// Yaw is atan2(X, Z), so yaw 0 faces +Z. IEEERemainder wraps the yaw change into −π to π so
    /// the camera turns the short way: a turn from 170° to −170° becomes +20°, not −340°. Pitch is
    /// blended linearly, and the result is a unit vector because cos² + sin² = 1.
    /// </summary>
    private static Vector3 InterpolateDirection(
        Vector3 startOffset,
        Vector3 destinationOffset,
        float progress)
    {
        Vector3 startDirection = NormalizeDirection(startOffset);
        Vector3 destinationDirection = NormalizeDirection(destinationOffset);
        float startYaw = (float)Math.Atan2(startDirection.X, startDirection.Z);
        float destinationYaw = (float)Math.Atan2(destinationDirection.X, destinationDirection.Z);
        float yawDelta = (float)Math.IEEERemainder(destinationYaw - startYaw, (float)(Math.PI * 2d));
        float startPlanar = (float)Math.Sqrt(startDirection.X * startDirection.X + startDirection.Z * startDirection.Z);
        float destinationPlanar = (float)Math.Sqrt(
            destinationDirection.X * destinationDirection.X +
            destinationDirection.Z * destinationDirection.Z);
        float startPitch = (float)Math.Atan2(startDirection.Y, startPlanar);
        float destinationPitch = (float)Math.Atan2(destinationDirection.Y, destinationPlanar);

        float yaw = startYaw + yawDelta * progress;
        float pitch = startPitch + (destinationPitch - startPitch) * progress;
        float planar = (float)Math.Cos(pitch);
        return new Vector3(
            planar * (float)Math.Sin(yaw),
            (float)Math.Sin(pitch),
            planar * (float)Math.Cos(yaw));
    }

    /// <summary>
    /// Offsets that are non-finite or shorter than 0.0001 have no usable direction and are replaced
    /// by the default camera direction.
    /// </summary>
    private static Vector3 NormalizeDirection(Vector3 offset)
    {
        float length = offset.Length();
        if (!FiniteValueHelper.IsFinite(length) || length < 0.0001f)
        {
            return OrreryViewportCalculator.DefaultCameraDirectionVector;
        }
        return offset / length;
    }

    private static Vector3 Lerp(Vector3 start, Vector3 destination, float progress)
    {
        return start + (destination - start) * progress;
    }

    private static float Lerp(float start, float destination, float progress)
    {
        return start + (destination - start) * progress;
    }

    /// <summary>
    /// Negative durations count as zero, which makes the transition instant.
    /// </summary>
    private static long NormalizeDuration(long durationTicks)
    {
        if (durationTicks <= 0L)
        {
            return 0L;
        }

        return durationTicks;
    }

    /// <summary>
    /// Targets the origin from the default direction at the default distance; Distance is taken
    /// from the position's actual length.
    /// </summary>
    private static OrreryCameraPose CreateDefaultPose()
    {
        Vector3 target = Vector3.Zero;
        Vector3 position = OrreryViewportCalculator.DefaultCameraDirectionVector *
            OrreryViewportCalculator.DefaultCameraDistance;
        return new OrreryCameraPose(position, target, position.Length());
    }
}

/// <summary>
/// Pairs a camera pose with flags for whether a transition is running and whether one has just
/// completed.
/// </summary>
internal readonly struct OrreryCameraViewSample
{
    internal OrreryCameraViewSample(OrreryCameraPose pose, bool isTransitionActive, bool completed)
    {
        Pose = pose;
        IsTransitionActive = isTransitionActive;
        Completed = completed;
    }

    internal OrreryCameraPose Pose { get; }
    internal bool IsTransitionActive { get; }
    internal bool Completed { get; }
}
