using System;

namespace SpaceTrafficControl;

/// <summary>
/// Immutable event payload for one successfully published flight
/// visualization-meaning change.
/// </summary>
public sealed class FlightVisualizationChangedEventArgs : EventArgs
{
    internal FlightVisualizationChangedEventArgs(
        FlightVisualizationChangeKind changeKind,
        long version)
    {
        ChangeKind = changeKind;
        Version = version;
    }

    public FlightVisualizationChangeKind ChangeKind { get; }

    /// <summary>
    /// Reason is another name for ChangeKind and always returns the same value.
    /// </summary>
    public FlightVisualizationChangeKind Reason => ChangeKind;

    public long Version { get; }
}
