/*
 * Supplies scrolling item animations to the ticker from either a generic RSS feed or a Galnet
 * provider, chosen by which constructor is used. Each frame, Draw runs under a lock: it advances
 * and prunes the animations, passes the highlight from item to item, and appends a new item once
 * the last one is fully on screen. UpdateFeedAsync refreshes the source and sets IsActive, which
 * controls the highlight.
 */
using SharpDX;
namespace EliteG19s.Screens.Ticker;

public class RssTicker : ITicker, IDisposable
{
    private readonly RssReader.RssFeedManager feed;
    private readonly GalnetFeedProvider? galnetFeed;
    private GalnetFeedSnapshot? displayedSnapshot;
    /// <summary>
    /// Position within displayedSnapshot's items. It is reset whenever the provider returns a
    /// different snapshot instance.
    /// </summary>
    private int nextGalnetItemIndex;
    private readonly CreateAnimation createAnimationCallback;
    private readonly float activeMargin;
    private readonly ScreenManager screenManager;

    public delegate ScrollItemTickerAnimation CreateAnimation(RssReader.RssItem item);

    public bool IsActive { get; set; }
    public ScrollItemTickerAnimation? ActiveAnimation { get; set; }

    private readonly List<ScrollItemTickerAnimation> animations = new();
    private readonly object animationsLock = new();

    public RssTicker(Uri url, float activeMargin, CreateAnimation createAnimationCallback, ScreenManager screenManager)
    {
        IsActive = false;
        this.createAnimationCallback = createAnimationCallback;
        this.screenManager = screenManager;
        this.activeMargin = activeMargin;
        feed = new RssReader.RssFeedManager(url);
    }

    public RssTicker(GalnetFeedProvider galnetFeed, float activeMargin, CreateAnimation createAnimationCallback, ScreenManager screenManager)
    {
        ArgumentNullException.ThrowIfNull(galnetFeed);
        IsActive = false;
        this.createAnimationCallback = createAnimationCallback;
        this.screenManager = screenManager;
        this.activeMargin = activeMargin;
        // feed stays null here; Draw and UpdateFeedAsync pick the source by checking whether
        // galnetFeed is set.
        this.galnetFeed = galnetFeed;
    }

    public void Draw(Vector2 startPosition, long ticks, bool isClicked, Vector2 clickLocation)
    {
        lock (animationsLock)
        {
            ScrollItemTickerAnimation? lastAnimation = null;
            for (int i = 0; i < animations.Count; i++)
            {
                ScrollItemTickerAnimation animation = animations[i];
                lastAnimation = animation;

                // When no item is highlighted, the first item reached in this pass takes the
                // highlight.
                if (RssTickerAnimationPolicy.ShouldActivate(IsActive, ActiveAnimation != null))
                {
                    ActiveAnimation = animation;
                    animation.IsActive = true;
                }
                // Clears the highlight when the ticker goes inactive, or when the highlighted
                // item's right edge drops below activeMargin. A later item in the same pass can
                // then take the highlight over.
                if (!IsActive || (ActiveAnimation != null && RssTickerAnimationPolicy.IsPastActiveMargin(ActiveAnimation.Right, activeMargin)))
                {
                    animation.IsActive = false;
                    ActiveAnimation = null;
                }
                animation.Draw(startPosition, ticks);

                if (animation.IsFinished)
                {
                    // Stepping i back stops the following item from being skipped. Clearing
                    // lastAnimation stops a removed item from triggering an add in this frame.
                    animations.RemoveAt(i);
                    i--;
                    lastAnimation = null;
                }
                else if (isClicked && animation.IsHit(clickLocation))
                {
                    animation.Activate(screenManager);
                }
            }

            // A new item is added when the list is empty or the last item's right edge is within
            // the screen.
            bool addNextItem = RssTickerAnimationPolicy.ShouldAddNextItem(
                animations.Count != 0,
                lastAnimation != null && lastAnimation.IsFullyVisible);
            if (addNextItem)
            {
                RssReader.RssItem? item = galnetFeed is null ? feed.NextItem() : NextGalnetItem();
                if (item is not null)
                {
                    ScrollItemTickerAnimation animation = createAnimationCallback(item);
                    animations.Add(animation);
                }
            }
        }
    }

    public void Pause()
    {
        lock (animationsLock)
        {
            animations.ForEach(a => a.Pause());
        }
    }

    public async Task UpdateFeedAsync()
    {
        if (galnetFeed != null)
        {
            await galnetFeed.RefreshAsync().ConfigureAwait(false);
            // IsActive reflects whether the refreshed source has any items.
            IsActive = galnetFeed.Snapshot.HasUsableItems;
            return;
        }

        await feed.UpdateFeedAsync().ConfigureAwait(false);
        IsActive = feed.RssItems.Count > 0;
    }

    private RssReader.RssItem? NextGalnetItem()
    {
        GalnetFeedSnapshot snapshot = galnetFeed!.Snapshot;
        // Reference identity, not Equals, decides the reset, so every new snapshot instance
        // restarts at its first item.
        if (!ReferenceEquals(snapshot, displayedSnapshot))
        {
            displayedSnapshot = snapshot;
            nextGalnetItemIndex = 0;
        }

        if (!snapshot.HasUsableItems)
        {
            return null;
        }

        // The modulo makes the items cycle; e.g. with 3 items, index 4 returns the item at
        // position 1.
        RssReader.RssItem item = snapshot.Items[nextGalnetItemIndex % snapshot.Items.Count];
        nextGalnetItemIndex++;
        return item;
    }

    #region IDisposable
    private bool disposedValue;
    /// <summary>
    /// Nothing is released here; the method only records that disposal happened.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
