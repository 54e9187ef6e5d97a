/*
 * Mutable settings that default to disabled, a 50 ms interval and five failures.
 */
namespace EliteMotionTelemetry;

public sealed class MotionTelemetryOptions
{
    public bool IsEnabled { get; set; }

    public int PollingIntervalMs { get; set; } = 50;

    public int MaxConsecutiveFailures { get; set; } = 5;
}
