using System.Diagnostics;

namespace SpaceTrafficControl;

/// <summary>
/// Calls the tick callback once per clock cycle while running. A failing tick is recorded and the
/// beat goes on; Stop and Dispose end the loop.
/// </summary>
internal sealed class RouteHeartbeat : IDisposable
{
    private readonly IRouteHeartbeatClock clock;
    private readonly Func<long, Task> tick;
    private readonly object sync = new();
    private CancellationTokenSource cancellation;
    private Task loop;

    internal RouteHeartbeat(IRouteHeartbeatClock clock, Func<long, Task> tick)
    {
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.tick = tick ?? throw new ArgumentNullException(nameof(tick));
    }

    internal RouteHeartbeatState State { get; private set; }

    internal RouteHeartbeatFailure LastFailure { get; private set; }

    internal void Start()
    {
        lock (sync)
        {
            if (State is RouteHeartbeatState.Running or RouteHeartbeatState.Disposed)
                return;
            cancellation = new CancellationTokenSource();
            State = RouteHeartbeatState.Running;
            CancellationToken token = cancellation.Token;
            loop = Task.Run(() => RunAsync(token));
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await tick(clock.GetTimestamp()).ConfigureAwait(false);
            }
            catch (Exception error) when (!token.IsCancellationRequested)
            {
                LastFailure = new RouteHeartbeatFailure(error);
                Trace.TraceInformation("RouteHeartbeat: tick failed: " + error.Message);
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                await clock.WaitForNextCycleAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    internal void Stop()
    {
        lock (sync)
        {
            if (State != RouteHeartbeatState.Running)
                return;
            State = RouteHeartbeatState.Stopping;
            cancellation.Cancel();
            State = RouteHeartbeatState.Stopped;
        }
    }

    public void Dispose()
    {
        Stop();
        lock (sync)
        {
            State = RouteHeartbeatState.Disposed;
            cancellation?.Dispose();
        }
    }
}
