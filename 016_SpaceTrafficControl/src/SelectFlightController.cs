/*
 * Contracts for a route-authority command pipeline and related services: commands expose a kind
 * and an identity, an executor runs one asynchronously into a result, and enums classify
 * admission, completion and shutdown. Also declares a heartbeat clock, a flight-status probe,
 * visualization change kinds, goodbye retention states and a wall clock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace SpaceTrafficControl;

internal enum RouteAuthorityShutdownReason
{
    ManagerStopped = 0,
    ManagerDisposed = 1,
    ReplacedSession = 2
}

internal enum RouteAuthorityAdmissionState
{
    Accepted = 0,
    RejectedCapacity,
    RejectedStopping,
    RejectedDisposed
}

internal enum RouteAuthorityCommandCompletionState
{
    Succeeded = 0,
    Failed,
    IgnoredStale,
    Cancelled,
    Coalesced,
    RejectedCapacity,
    RejectedStopping,
    RejectedDisposed,
    Deferred,
    /// <summary>
    /// Executed is another name for Succeeded (0), so both compare equal.
    /// </summary>
    Executed = Succeeded
}

internal enum RouteAuthorityCommandKind
{
    RouteTick = 0,
    TimelineMutation,
    SpeechDeliveryResult,
    FlightCancellation,
    FlightAdded,
    FlightRemoved,
    CreationCandidateCompleted,
    LifecycleCleanup,
    Shutdown
}

internal interface IRouteAuthorityCommand
{
    RouteAuthorityCommandKind Kind { get; }
    RouteAuthorityCommandIdentity Identity { get; }
}

/// <summary>
/// Candidates implement IDisposable and carry the same identity type as commands.
/// </summary>
internal interface IRouteAuthorityCreationCandidate : IDisposable
{
    RouteAuthorityCommandIdentity Identity { get; }
}

internal interface IRouteAuthorityCommandExecutor
{
    Task<RouteAuthorityCommandExecutionResult> ExecuteAsync(IRouteAuthorityCommand command);
}

internal enum RouteHeartbeatState
{
    Stopped = 0,
    Running,
    Stopping,
    Faulted,
    Disposed
}

/// <summary>
/// Timestamps come back as a long, and the wait takes a CancellationToken so a caller can end a
/// pending wait between cycles.
/// </summary>
internal interface IRouteHeartbeatClock
{
    long GetTimestamp();
    Task WaitForNextCycleAsync(CancellationToken cancellationToken);
}

public interface ISuperCruiseChecker
{
    bool IsInSuperCruise { get; }
    bool IsNearStation { get; }
    bool IsInMainShip { get; }
    bool IsAdditionalInterference { get; }
    bool IsFsdCharging { get; }
    bool IsGlideMode { get; }
    bool IsInWitchspace { get; }
}

/// <summary>
/// No explicit values are given, so FlightCreated is 0 and SystemChanged is 7.
/// </summary>
public enum FlightVisualizationChangeKind
{
    FlightCreated,
    FlightRemoved,
    InactiveFlightCleanup,
    SystemReset,
    FlightStateChanged,
    SpeakingFlightChanged,
    Cleared,
    SystemChanged
}

internal enum GoodbyeRetentionState
{
    Inactive = 0,
    NoGoodbye,
    Selected,
    OpportunityClaimed,
    Queued,
    Speaking,
    PostSpeechRetention,
    Skipped,
    Retired,
    /// <summary>
    /// NotSelected aliases Inactive (0), the default value.
    /// </summary>
    NotSelected = Inactive
}

public interface IFlavorClock
{
    DateTimeOffset UtcNow { get; }
}
