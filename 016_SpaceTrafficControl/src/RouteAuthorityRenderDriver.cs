using System.Diagnostics;

namespace SpaceTrafficControl;

/// <summary>
/// Heartbeat clock backed by Stopwatch timestamps and a fixed cycle delay.
/// </summary>
internal sealed class StopwatchRouteHeartbeatClock : IRouteHeartbeatClock
{
    /// <summary>
    /// The period is a fixed delay after each call, so processing time within a cycle adds to the
    /// gap between cycles.
    /// </summary>
    internal static readonly TimeSpan CyclePeriod = TimeSpan.FromMilliseconds(100);

    public long GetTimestamp()
    {
        return Stopwatch.GetTimestamp();
    }

    public Task WaitForNextCycleAsync(CancellationToken cancellationToken)
    {
        // Cancelling the token ends the wait with a TaskCanceledException rather than completing
        // normally.
        return Task.Delay(CyclePeriod, cancellationToken);
    }
}

/// <summary>
/// Non-fatal isolated failure record. A failure affects only that measured cycle.
/// </summary>
internal sealed class RouteHeartbeatFailure
{
    internal RouteHeartbeatFailure(Exception error)
    {
        Error = error ?? throw new ArgumentNullException(nameof(error));
    }

    public Exception Error { get; }
}
