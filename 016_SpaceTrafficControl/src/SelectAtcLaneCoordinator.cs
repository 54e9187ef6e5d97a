/*
 * Internal states for a route-authority lane: why its state is cleaned up, whether it is running,
 * stopping or disposed, and which timeline change it applies.
 */
using SpaceTrafficControl.Navigation;

namespace SpaceTrafficControl;

internal enum RouteAuthorityCleanupReason
{
    TrafficStateCleared = 0,
    SystemChanged,
    ListeningStopped,
    ManagerStopping,
    ManagerDisposed
}

internal enum RouteAuthorityLaneState
{
    Running = 0,
    Stopping,
    Disposed
}

internal enum RouteAuthorityTimelineMutationKind
{
    BeginEntry = 0,
    MarkSpeechGranted,
    CompleteTimedEntry,
    CompleteNonSpeechEntry,
    FailScript
}
