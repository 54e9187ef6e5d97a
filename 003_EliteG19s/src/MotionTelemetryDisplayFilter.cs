/*
 * Smooths motion telemetry for display. Each GetFilteredValues call reads the current rate and
 * acceleration sample and the attitude from the StatusManager. It then either restarts from the
 * raw sample or blends it into the values it returned last time, and zeroes any component whose
 * magnitude is under a deadband. The filtered values, the last timestamp and the last vehicle
 * label persist between calls. In an SRV the blend factors are smaller and the deadbands wider, so
 * readings move more slowly and settle to zero more readily.
 */
using System;
using EliteMotionTelemetry;

namespace EliteG19s;

internal sealed class MotionTelemetryDisplayFilter
{
    /// <summary>
    /// If sample timestamps jump forward by more than this, the smoothed state is discarded instead
    /// of blended across the gap.
    /// </summary>
    private static readonly TimeSpan ResetAfterGap = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Null means the next sample starts fresh from deadbanded raw values.
    /// </summary>
    private MotionData? filteredMotionData;
    private MotionAttitude? filteredMotionAttitude;
    /// <summary>
    /// Default means no sample has been seen yet, which turns off the gap check and the
    /// backwards-time check.
    /// </summary>
    private DateTime lastSampleTimestamp;
    private string? lastVehicleLabel;

    public (MotionData? MotionData, MotionAttitude? MotionAttitude) GetFilteredValues(StatusManager statusManager)
    {
        // Clearing state here means that when telemetry restarts, the first sample is not blended
        // with stale values.
        if (statusManager == null ||
            !statusManager.IsMotionTelemetryEnabled ||
            !statusManager.IsMotionTelemetryRunning)
        {
            Reset();
            return (null, null);
        }

        MotionData? rawMotionData = statusManager.CurrentMotionData;
        if (!rawMotionData.HasValue)
        {
            Reset();
            return (null, null);
        }

        MotionAttitude? rawMotionAttitude = statusManager.CurrentMotionAttitude;
        string vehicleLabel = MotionTelemetryFormatter.GetVehicleLabel(statusManager);
        bool isSrv = statusManager.IsInSrv;
        DateTime sampleTimestamp = rawMotionData.Value.Timestamp;

        // A reset happens when there is nothing to blend with, the vehicle label changed (SRV and
        // other vehicles use different constants), time ran backwards, or the forward gap exceeds
        // one second. Example: last sample at t=10.0 s and this one at t=11.5 s resets, while
        // t=10.5 s blends.
        bool shouldReset = !filteredMotionData.HasValue ||
            !string.Equals(lastVehicleLabel, vehicleLabel, StringComparison.Ordinal) ||
            (lastSampleTimestamp != default &&
             sampleTimestamp > lastSampleTimestamp &&
             (sampleTimestamp - lastSampleTimestamp) > ResetAfterGap) ||
            (lastSampleTimestamp != default && sampleTimestamp < lastSampleTimestamp);

        if (shouldReset)
        {
            filteredMotionData = ApplyDeadband(rawMotionData.Value, isSrv);
            filteredMotionAttitude = rawMotionAttitude.HasValue ? ApplyDeadband(rawMotionAttitude.Value, isSrv) : null;
        }
        else if (sampleTimestamp != lastSampleTimestamp)
        {
            filteredMotionData = FilterMotionData(filteredMotionData!.Value, rawMotionData.Value, isSrv);
            // Missing raw attitude clears the filtered attitude, so when attitude comes back it
            // restarts from its raw value.
            filteredMotionAttitude = rawMotionAttitude.HasValue
                ? FilterMotionAttitude(filteredMotionAttitude, rawMotionAttitude.Value, isSrv)
                : null;
        }

        lastSampleTimestamp = sampleTimestamp;
        lastVehicleLabel = vehicleLabel;

        return (filteredMotionData, filteredMotionAttitude);
    }

    public void Reset()
    {
        filteredMotionData = null;
        filteredMotionAttitude = null;
        lastSampleTimestamp = default;
        lastVehicleLabel = null;
    }

    /// <summary>
    /// Each component moves a fraction alpha toward the new sample and is then deadbanded. Example
    /// for Roll outside an SRV: previous 0.20, current 0.60 and alpha 0.35 give 0.20 + 0.40 × 0.35
    /// = 0.34, which is above the 1° (about 0.0175 rad) threshold and is kept. Speed is only
    /// clamped at zero.
    /// </summary>
    private static MotionData FilterMotionData(MotionData previous, MotionData current, bool isSrv)
    {
        float rateAlpha = isSrv ? 0.18f : 0.35f;
        float linearAlpha = isSrv ? 0.14f : 0.28f;

        return new MotionData
        {
            Roll = ApplyDeadband(Blend(previous.Roll, current.Roll, rateAlpha), isSrv ? DegreesToRadians(2.5f) : DegreesToRadians(1.0f)),
            Pitch = ApplyDeadband(Blend(previous.Pitch, current.Pitch, rateAlpha), isSrv ? DegreesToRadians(2.5f) : DegreesToRadians(1.0f)),
            Yaw = ApplyDeadband(Blend(previous.Yaw, current.Yaw, rateAlpha), isSrv ? DegreesToRadians(2.5f) : DegreesToRadians(1.0f)),
            Speed = MathF.Max(0.0f, Blend(previous.Speed, current.Speed, linearAlpha)),
            Surge = ApplyDeadband(Blend(previous.Surge, current.Surge, linearAlpha), isSrv ? 0.1f : 0.05f),
            Sway = ApplyDeadband(Blend(previous.Sway, current.Sway, linearAlpha), isSrv ? 0.1f : 0.05f),
            Heave = ApplyDeadband(Blend(previous.Heave, current.Heave, linearAlpha), isSrv ? 0.1f : 0.05f),
            Timestamp = current.Timestamp,
        };
    }

    /// <summary>
    /// With no previous attitude, this returns the deadbanded raw sample and does not blend.
    /// </summary>
    private static MotionAttitude FilterMotionAttitude(MotionAttitude? previous, MotionAttitude current, bool isSrv)
    {
        if (!previous.HasValue)
        {
            return ApplyDeadband(current, isSrv);
        }

        float attitudeAlpha = isSrv ? 0.12f : 0.22f;
        return new MotionAttitude
        {
            RollRadians = ApplyDeadband(BlendAngle(previous.Value.RollRadians, current.RollRadians, attitudeAlpha), isSrv ? DegreesToRadians(3.0f) : DegreesToRadians(1.5f)),
            PitchRadians = ApplyDeadband(BlendAngle(previous.Value.PitchRadians, current.PitchRadians, attitudeAlpha), isSrv ? DegreesToRadians(3.0f) : DegreesToRadians(1.5f)),
            YawRadians = ApplyDeadband(BlendAngle(previous.Value.YawRadians, current.YawRadians, attitudeAlpha), isSrv ? DegreesToRadians(4.0f) : DegreesToRadians(2.0f)),
            Timestamp = current.Timestamp,
        };
    }

    private static MotionData ApplyDeadband(MotionData sample, bool isSrv)
    {
        float rateThreshold = isSrv ? DegreesToRadians(2.5f) : DegreesToRadians(1.0f);
        float linearThreshold = isSrv ? 0.1f : 0.05f;

        return new MotionData
        {
            Roll = ApplyDeadband(sample.Roll, rateThreshold),
            Pitch = ApplyDeadband(sample.Pitch, rateThreshold),
            Yaw = ApplyDeadband(sample.Yaw, rateThreshold),
            Speed = MathF.Max(0.0f, sample.Speed),
            Surge = ApplyDeadband(sample.Surge, linearThreshold),
            Sway = ApplyDeadband(sample.Sway, linearThreshold),
            Heave = ApplyDeadband(sample.Heave, linearThreshold),
            Timestamp = sample.Timestamp,
        };
    }

    private static MotionAttitude ApplyDeadband(MotionAttitude sample, bool isSrv)
    {
        return new MotionAttitude
        {
            RollRadians = ApplyDeadband(sample.RollRadians, isSrv ? DegreesToRadians(3.0f) : DegreesToRadians(1.5f)),
            PitchRadians = ApplyDeadband(sample.PitchRadians, isSrv ? DegreesToRadians(3.0f) : DegreesToRadians(1.5f)),
            YawRadians = ApplyDeadband(sample.YawRadians, isSrv ? DegreesToRadians(4.0f) : DegreesToRadians(2.0f)),
            Timestamp = sample.Timestamp,
        };
    }

    private static float DegreesToRadians(float degrees)
    {
        return degrees * MathF.PI / 180.0f;
    }

    private static float Blend(float previous, float current, float alpha)
    {
        return previous + ((current - previous) * alpha);
    }

    /// <summary>
    /// Blends along the shorter arc. Example: previous 3.0, current -3.0, alpha 0.22; the
    /// difference -6.0 normalizes to about 0.283, so the result is 3.0 + 0.062 = 3.062 instead of a
    /// swing through zero.
    /// </summary>
    private static float BlendAngle(float previous, float current, float alpha)
    {
        return NormalizeRadians(previous + (NormalizeRadians(current - previous) * alpha));
    }

    private static float NormalizeRadians(float value)
    {
        while (value > MathF.PI)
        {
            value -= MathF.PI * 2.0f;
        }

        while (value < -MathF.PI)
        {
            value += MathF.PI * 2.0f;
        }

        return value;
    }

    /// <summary>
    /// The comparison is strict, so a value exactly equal to the threshold is kept.
    /// </summary>
    private static float ApplyDeadband(float value, float threshold)
    {
        return MathF.Abs(value) < threshold ? 0.0f : value;
    }
}
