/*
 * Holds one telemetry sample of three angular values, a speed, three linear values and a
 * timestamp, and checks that every value is finite and in range. TryValidate tests the fields in a
 * fixed order and stops at the first failure. It gives a reason with invariant-culture numbers.
 * IsPlausible calls it and keeps only the result.
 */
using System.Globalization;

namespace EliteMotionTelemetry;

public readonly struct MotionData
{
    public float Roll { get; init; }

    public float Pitch { get; init; }

    public float Yaw { get; init; }

    public float Speed { get; init; }

    public float Surge { get; init; }

    public float Sway { get; init; }

    public float Heave { get; init; }

    public DateTime Timestamp { get; init; }

    /// <summary>
    /// With the default limit of 1e12, speed is in practice bounded only by the finite and
    /// non-negative checks.
    /// </summary>
    public bool IsPlausible(float maxSpeed = 1e12f)
    {
        return TryValidate(maxSpeed, out _);
    }

    /// <summary>
    /// Only the first failure is reported: a sample with NaN roll and negative speed yields only
    /// "roll is not finite".
    /// </summary>
    internal bool TryValidate(float maxSpeed, out string? failureReason)
    {
        if (!IsFinite(Roll))
        {
            failureReason = "roll is not finite";
            return false;
        }

        // The bound is inclusive: 720 passes, and 720.01 fails as "roll 720.01 exceeds max
        // 720.00".
        if (Math.Abs(Roll) > 720.0f)
        {
            failureReason = $"roll {FormatFixed(Roll)} exceeds max {FormatFixed(720.0f)}";
            return false;
        }

        if (!IsFinite(Pitch))
        {
            failureReason = "pitch is not finite";
            return false;
        }

        if (Math.Abs(Pitch) > 720.0f)
        {
            failureReason = $"pitch {FormatFixed(Pitch)} exceeds max {FormatFixed(720.0f)}";
            return false;
        }

        if (!IsFinite(Yaw))
        {
            failureReason = "yaw is not finite";
            return false;
        }

        if (Math.Abs(Yaw) > 720.0f)
        {
            failureReason = $"yaw {FormatFixed(Yaw)} exceeds max {FormatFixed(720.0f)}";
            return false;
        }

        if (!IsFinite(Speed))
        {
            failureReason = "speed is not finite";
            return false;
        }

        // -0.0 is not less than zero, so it passes.
        if (Speed < 0.0f)
        {
            failureReason = $"speed {FormatFixed(Speed)} is negative";
            return false;
        }

        // A speed equal to maxSpeed passes.
        if (Speed > maxSpeed)
        {
            failureReason = $"speed {FormatFixed(Speed)} exceeds max {FormatFixed(maxSpeed)}";
            return false;
        }

        if (!IsFinite(Surge))
        {
            failureReason = "surge is not finite";
            return false;
        }

        // Surge, sway and heave share an inclusive ±5000 bound.
        if (Math.Abs(Surge) > 5000.0f)
        {
            failureReason = $"surge {FormatFixed(Surge)} exceeds max {FormatFixed(5000.0f)}";
            return false;
        }

        if (!IsFinite(Sway))
        {
            failureReason = "sway is not finite";
            return false;
        }

        if (Math.Abs(Sway) > 5000.0f)
        {
            failureReason = $"sway {FormatFixed(Sway)} exceeds max {FormatFixed(5000.0f)}";
            return false;
        }

        if (!IsFinite(Heave))
        {
            failureReason = "heave is not finite";
            return false;
        }

        if (Math.Abs(Heave) > 5000.0f)
        {
            failureReason = $"heave {FormatFixed(Heave)} exceeds max {FormatFixed(5000.0f)}";
            return false;
        }

        // failureReason is null only on success.
        failureReason = null;
        return true;
    }

    /// <summary>
    /// NaN and ±infinity fail here, before the range check for that field runs.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Forces a '.' decimal separator so validation messages stay invariant
    /// across locales (a comma-decimal culture such as de-DE would otherwise
    /// format 5750.5 as "5750,50").
    /// </summary>
    private static string FormatFixed(float value)
    {
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A new value is built on each access, so Timestamp is the UTC time of that read.
    /// </summary>
    public static MotionData Zero => new()
    {
        Roll = 0.0f,
        Pitch = 0.0f,
        Yaw = 0.0f,
        Speed = 0.0f,
        Surge = 0.0f,
        Sway = 0.0f,
        Heave = 0.0f,
        Timestamp = DateTime.UtcNow
    };
}
