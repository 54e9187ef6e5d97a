/*
 * Turns a stream of MotionData samples into a MotionAttitude held in radians, by one of two paths
 * that share the same state. UpdateFromRates, which Update forwards to, treats Roll, Pitch and Yaw
 * as rates. It integrates them over the time since the previous sample while shrinking the prior
 * attitude exponentially. UpdateFromTelemetryAttitude instead overwrites the attitude with the
 * sample's angles. Both paths record the sample time in lastTimestamp and keep the result in
 * current, and Reset returns the estimator to its unseeded state.
 */
namespace EliteMotionTelemetry;

public readonly struct MotionAttitude
{
    public float RollRadians { get; init; }

    public float PitchRadians { get; init; }

    public float YawRadians { get; init; }

    public float RollDegrees => RollRadians * 180.0f / MathF.PI;

    public float PitchDegrees => PitchRadians * 180.0f / MathF.PI;

    public float YawDegrees => YawRadians * 180.0f / MathF.PI;

    public DateTime Timestamp { get; init; }

    public static MotionAttitude Zero => new()
    {
        RollRadians = 0.0f,
        PitchRadians = 0.0f,
        YawRadians = 0.0f,
        Timestamp = DateTime.UtcNow
    };
}

/// <summary>
/// Converts normalized body-rate values into a relative attitude signal.
/// The integrated attitude decays exponentially towards zero over time.
/// </summary>
public sealed class MotionAttitudeEstimator
{
    /// <summary>
    /// A 2 s gap is treated as 0.25 s, so retention bottoms out at exp(-1.5) ≈ 0.22 and one sample
    /// adds at most 0.25 s of rate.
    /// </summary>
    private const double MaxIntegrationSeconds = 0.25;
    private const float RateAttitudeDecayPerSecond = 6.0f;
    /// <summary>
    /// Half a degree in radians. Magnitudes below it snap to zero, but only where
    /// NormalizeAndClampRadians is used.
    /// </summary>
    private const float AttitudeDeadbandRadians = 0.5f * MathF.PI / 180.0f;

    private bool hasSample;
    private DateTime lastTimestamp;

    public MotionAttitude Current => current;
    private MotionAttitude current;

    public void Reset()
    {
        hasSample = false;
        lastTimestamp = default;
        current = default;
    }

    public MotionAttitude Update(MotionData sample)
    {
        return UpdateFromRates(sample);
    }

    public MotionAttitude UpdateFromRates(MotionData sample)
    {
        DateTime timestamp = NormalizeTimestamp(sample.Timestamp);

        // The first rate sample only seeds the clock. With no earlier time there is no interval,
        // so its rates are dropped.
        if (!hasSample)
        {
            hasSample = true;
            lastTimestamp = timestamp;
            current = new MotionAttitude { Timestamp = timestamp };
            return current;
        }

        double elapsedSeconds = (timestamp - lastTimestamp).TotalSeconds;
        // This is updated before the checks below, so an out-of-order timestamp still becomes the
        // new reference.
        lastTimestamp = timestamp;

        // Zero or negative intervals keep the angles unchanged and apply no decay.
        if (elapsedSeconds <= 0)
        {
            current = new MotionAttitude
            {
                RollRadians = current.RollRadians,
                PitchRadians = current.PitchRadians,
                YawRadians = current.YawRadians,
                Timestamp = timestamp
            };
            return current;
        }

        if (elapsedSeconds > MaxIntegrationSeconds)
        {
            elapsedSeconds = MaxIntegrationSeconds;
        }

        var elapsed = (float)elapsedSeconds;
        var attitudeRetention = MathF.Exp(-RateAttitudeDecayPerSecond * elapsed);

        // An axis whose rate is exactly zero only decays and is snapped to zero inside the
        // deadband, so it settles at 0. Otherwise rate × elapsed is added with no deadband, e.g. a
        // rate of 1.0 over 0.05 s adds 0.05 rad.
        current = new MotionAttitude
        {
            RollRadians = sample.Roll == 0.0f
                ? NormalizeAndClampRadians(current.RollRadians * attitudeRetention)
                : NormalizeRadians((current.RollRadians * attitudeRetention) + (sample.Roll * elapsed)),
            PitchRadians = sample.Pitch == 0.0f
                ? NormalizeAndClampRadians(current.PitchRadians * attitudeRetention)
                : NormalizeRadians((current.PitchRadians * attitudeRetention) + (sample.Pitch * elapsed)),
            YawRadians = sample.Yaw == 0.0f
                ? NormalizeAndClampRadians(current.YawRadians * attitudeRetention)
                : NormalizeRadians((current.YawRadians * attitudeRetention) + (sample.Yaw * elapsed)),
            Timestamp = timestamp
        };

        return current;
    }

    /// <summary>
    /// This also seeds the state, so a following rate update integrates from this attitude and
    /// time.
    /// </summary>
    public MotionAttitude UpdateFromTelemetryAttitude(MotionData sample)
    {
        DateTime timestamp = NormalizeTimestamp(sample.Timestamp);

        hasSample = true;
        lastTimestamp = timestamp;

        current = new MotionAttitude
        {
            RollRadians = NormalizeAndClampRadians(sample.Roll),
            PitchRadians = NormalizeAndClampRadians(sample.Pitch),
            YawRadians = NormalizeAndClampRadians(sample.Yaw),
            Timestamp = timestamp
        };

        return current;
    }

    /// <summary>
    /// Unspecified kinds are relabelled as UTC without shifting the clock value.
    /// </summary>
    private static DateTime NormalizeTimestamp(DateTime timestamp)
    {
        if (timestamp == default)
        {
            return DateTime.UtcNow;
        }

        if (timestamp.Kind == DateTimeKind.Utc)
        {
            return timestamp;
        }

        if (timestamp.Kind == DateTimeKind.Local)
        {
            return timestamp.ToUniversalTime();
        }

        return DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
    }

    private static float NormalizeAndClampRadians(float value)
    {
        value = NormalizeRadians(value);
        return MathF.Abs(value) < AttitudeDeadbandRadians ? 0.0f : value;
    }

    /// <summary>
    /// Wraps by whole turns into [-π, π], e.g. 4 rad becomes 4 − 2π ≈ -2.28. NaN passes through
    /// unchanged, since both comparisons are false.
    /// </summary>
    private static float NormalizeRadians(float value)
    {
        while (value > MathF.PI)
        {
            value -= 2.0f * MathF.PI;
        }

        while (value < -MathF.PI)
        {
            value += 2.0f * MathF.PI;
        }

        return value;
    }
}
