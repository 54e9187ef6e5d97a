/*
 * Contract for a motion telemetry source: it starts against a game process ID, takes version,
 * edition and vehicle hints, raises motion updates, and stops synchronously or asynchronously.
 */
namespace EliteMotionTelemetry;

public interface IMotionTelemetryService : IDisposable
{
    event EventHandler<MotionData>? MotionDataUpdated;
    event EventHandler? SelfDisabled;
    bool IsRunning { get; }
    void Start(int eliteProcessId);
    void Stop();
    void SetGameVersion(string gameVersion);
    void SetExplicitOdyssey(bool? isOdyssey);
    void SetVehicleState(bool? isSrv);
    MotionData? CurrentAlternateMotionData { get; }
    bool IsVersionSupported(string gameVersion);
    Task StopAsync(CancellationToken cancellationToken = default);
}
