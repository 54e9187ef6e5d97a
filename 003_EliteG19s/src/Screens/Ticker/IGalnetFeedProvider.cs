/*
 * Serves the current Galnet snapshot, announces changes through an event, and refreshes
 * asynchronously with an optional force flag and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EliteG19s.Options;

namespace EliteG19s.Screens.Ticker;

public interface IGalnetFeedProvider
{
    event EventHandler<GalnetFeedSnapshotChangedEventArgs>? SnapshotChanged;

    GalnetFeedSnapshot Snapshot { get; }

    Task<GalnetFeedSnapshot> RefreshAsync(bool force = false, CancellationToken cancellationToken = default);
}
