using System;

namespace EliteG19s.Screens.Ticker;

public sealed class GalnetFeedSnapshotChangedEventArgs(GalnetFeedSnapshot snapshot) : EventArgs
{
    public GalnetFeedSnapshot Snapshot { get; } = snapshot ?? GalnetFeedSnapshot.Empty;
}
