using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Reads one news feed through the RSS reader and keeps its latest snapshot. Concurrent refreshes
/// share one download, a recent snapshot with items is reused unless a refresh is forced, and a
/// failed download keeps the previous snapshot.
/// </summary>
public sealed class GalnetFeedProvider : IGalnetFeedProvider
{
    private static readonly TimeSpan MinimumRefreshInterval = TimeSpan.FromMinutes(10);
    private readonly RssReader.RssFeedManager feed;
    private readonly Uri sourceUrl;
    private readonly object sync = new();
    private Task<GalnetFeedSnapshot>? pendingRefresh;

    public GalnetFeedProvider(Uri sourceUrl)
    {
        this.sourceUrl = sourceUrl ?? throw new ArgumentNullException(nameof(sourceUrl));
        feed = new RssReader.RssFeedManager(sourceUrl);
    }

    public event EventHandler<GalnetFeedSnapshotChangedEventArgs>? SnapshotChanged;

    public GalnetFeedSnapshot Snapshot { get; private set; } = GalnetFeedSnapshot.Empty;

    public Task<GalnetFeedSnapshot> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            if (!force && Snapshot.HasUsableItems && DateTimeOffset.UtcNow - Snapshot.RefreshedAtUtc < MinimumRefreshInterval)
            {
                return Task.FromResult(Snapshot);
            }

            pendingRefresh ??= DownloadAsync();
            return cancellationToken.CanBeCanceled ? pendingRefresh.WaitAsync(cancellationToken) : pendingRefresh;
        }
    }

    private async Task<GalnetFeedSnapshot> DownloadAsync()
    {
        try
        {
            await feed.UpdateFeedAsync().ConfigureAwait(false);
            var next = GalnetFeedSnapshot.Create(feed.RssItems, sourceUrl);
            GalnetFeedSnapshot previous;
            lock (sync)
            {
                previous = Snapshot;
                Snapshot = next;
            }

            if (!next.Equals(previous))
            {
                SnapshotChanged?.Invoke(this, new GalnetFeedSnapshotChangedEventArgs(next));
            }
            return next;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"News feed {sourceUrl} could not be read: {ex.Message}");
            throw;
        }
        finally
        {
            lock (sync)
            {
                pendingRefresh = null;
            }
        }
    }
}
