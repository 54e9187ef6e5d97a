using System.Diagnostics;
using EliteMotionTelemetry.MemoryAccess;

namespace EliteMotionTelemetry;

/// <summary>
/// Polls the motion fields from the game's memory through the offset table. Reading another
/// process's memory needs Windows; on any other OS Start leaves the service not running.
/// </summary>
public sealed class MotionTelemetryService : IMotionTelemetryService
{
    private readonly MotionTelemetryOptions options;
    private readonly object sync = new();
    private CancellationTokenSource? cancellation;
    private Task loop = Task.CompletedTask;
    private volatile bool running;
    private volatile string gameVersion = string.Empty;
    private bool? isOdyssey;
    private bool? isSrv;
    private MotionData? alternate;

    public MotionTelemetryService(MotionTelemetryOptions options)
    {
        this.options = options ?? new MotionTelemetryOptions();
    }

    public event EventHandler<MotionData>? MotionDataUpdated;
    public event EventHandler? SelfDisabled;

    public static bool IsPlatformSupported => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public bool IsRunning => running;

    public MotionData? CurrentAlternateMotionData => running ? alternate : null;

    public void SetGameVersion(string gameVersion) => this.gameVersion = gameVersion ?? string.Empty;

    public void SetExplicitOdyssey(bool? isOdyssey) => this.isOdyssey = isOdyssey;

    public void SetVehicleState(bool? isSrv) => this.isSrv = isSrv;

    public bool IsVersionSupported(string gameVersion) => OffsetTable.FindEntries(gameVersion, isSrv, isOdyssey).Length > 0;

    public void Start(int eliteProcessId)
    {
        lock (sync)
        {
            if (running || !options.IsEnabled || !IsPlatformSupported)
                return;

            nint moduleBase;
            try
            {
                moduleBase = Process.GetProcessById(eliteProcessId).MainModule.BaseAddress;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Motion telemetry could not find the game module: {ex.Message}");
                return;
            }

            var reader = new ProcessMemoryReader();
            if (!reader.Open(eliteProcessId))
            {
                reader.Dispose();
                return;
            }

            Trace.TraceInformation("Motion telemetry: " + OffsetTable.DescribeSelection(MotionOffsetSource.LoadCatalog(), gameVersion, isSrv, SelectEntries(isSrv), isOdyssey));
            cancellation = new CancellationTokenSource();
            running = true;
            var token = cancellation.Token;
            loop = Task.Run(() => ReadLoopAsync(reader, moduleBase, token));
        }
    }

    public void Stop()
    {
        lock (sync)
        {
            cancellation?.Cancel();
            cancellation = null;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Stop();
        await Task.WhenAny(loop, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
    }

    public void Dispose() => Stop();

    private MotionOffsetEntry[] SelectEntries(bool? vehicleIsSrv) =>
        OffsetTable.SelectEntries(MotionOffsetSource.LoadCatalog(), gameVersion, vehicleIsSrv, isOdyssey);

    private async Task ReadLoopAsync(ProcessMemoryReader reader, nint moduleBase, CancellationToken token)
    {
        var failures = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Without a known vehicle or a matching entry there is nothing to read, which is
                // not a failure.
                var entry = SelectEntries(isSrv).FirstOrDefault();
                if (entry != null)
                {
                    var sample = Read(reader, moduleBase, entry);
                    alternate = isSrv == false ? Read(reader, moduleBase, SelectEntries(true).FirstOrDefault()) : null;
                    if (sample.HasValue)
                    {
                        failures = 0;
                        MotionDataUpdated?.Invoke(this, sample.Value);
                    }
                    else if (++failures >= Math.Max(1, options.MaxConsecutiveFailures))
                    {
                        Trace.TraceWarning($"Motion telemetry disabled after {failures} failed reads ({OffsetTable.DescribeEntry(entry)}).");
                        running = false;
                        SelfDisabled?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }

                await Task.Delay(Math.Max(1, options.PollingIntervalMs), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            running = false;
            alternate = null;
            reader.Dispose();
        }
    }

    private static MotionData? Read(ProcessMemoryReader reader, nint moduleBase, MotionOffsetEntry? entry)
    {
        if (entry == null)
            return null;

        // Fields that share a chain resolve it once per sample.
        var resolved = new Dictionary<string, nint?>();
        float? Field(long[]? chain, string? key, int? offset)
        {
            if (!offset.HasValue)
                return 0.0f;

            chain ??= entry.PointerChain;
            key ??= entry.PointerChainKey ?? string.Empty;
            if (!resolved.TryGetValue(key, out var address))
                resolved[key] = address = reader.ReadPointerChain(moduleBase, chain);

            return address.HasValue ? reader.ReadFloat(address.Value + offset.Value) : null;
        }

        var roll = Field(entry.RollPointerChain, entry.RollPointerChainKey, entry.RollOffset);
        var pitch = Field(entry.PitchPointerChain, entry.PitchPointerChainKey, entry.PitchOffset);
        var yaw = Field(entry.YawPointerChain, entry.YawPointerChainKey, entry.YawOffset);
        var speed = Field(entry.SpeedPointerChain, entry.SpeedPointerChainKey, entry.SpeedOffset);
        var surge = Field(entry.SurgePointerChain, entry.SurgePointerChainKey, entry.SurgeOffset);
        var sway = Field(entry.SwayPointerChain, entry.SwayPointerChainKey, entry.SwayOffset);
        var heave = Field(entry.HeavePointerChain, entry.HeavePointerChainKey, entry.HeaveOffset);
        if (roll == null || pitch == null || yaw == null || speed == null || surge == null || sway == null || heave == null)
            return null;

        var data = new MotionData
        {
            Roll = roll.Value,
            Pitch = pitch.Value,
            Yaw = yaw.Value,
            Speed = speed.Value,
            Surge = surge.Value,
            Sway = sway.Value,
            Heave = heave.Value,
            Timestamp = DateTime.UtcNow
        };

        return data.IsPlausible() ? data : null;
    }
}
