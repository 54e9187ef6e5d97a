/*
 * Holds an immutable snapshot of a Galnet feed that keeps at most the first three usable items,
 * meaning items that are non-null with non-blank title and text. Create stamps the refresh time,
 * defaulting to now. Empty, and any input with no usable items, share one empty read-only list.
 * Equality and hashing compare the source URI case-insensitively and the items in order by title,
 * date, text and link. RefreshedAtUtc is ignored, so a refresh that returns the same items
 * produces an equal snapshot.
 */
namespace EliteG19s.Screens.Ticker;

using System;
using System.Collections.Generic;

public sealed class GalnetFeedSnapshot : IEquatable<GalnetFeedSnapshot>
{
    private static readonly IReadOnlyList<RssReader.RssItem> EmptyItems = new System.Collections.ObjectModel.ReadOnlyCollection<RssReader.RssItem>(Array.Empty<RssReader.RssItem>());

    private GalnetFeedSnapshot(Uri? sourceUrl, IEnumerable<RssReader.RssItem>? items, DateTimeOffset refreshedAtUtc)
    {
        SourceUrl = sourceUrl;
        Items = Normalize(items);
        RefreshedAtUtc = refreshedAtUtc;
    }

    /// <summary>
    /// Uses DateTimeOffset.MinValue as its refresh time, which is earlier than any Create call that
    /// takes the default.
    /// </summary>
    public static GalnetFeedSnapshot Empty { get; } = new(null, null, DateTimeOffset.MinValue);

    public Uri? SourceUrl { get; }
    public IReadOnlyList<RssReader.RssItem> Items { get; }
    public DateTimeOffset RefreshedAtUtc { get; }
    public bool HasUsableItems => Items.Count > 0;

    public static GalnetFeedSnapshot Create(
        IEnumerable<RssReader.RssItem>? items,
        Uri? sourceUrl = null,
        DateTimeOffset? refreshedAtUtc = null)
    {
        return new GalnetFeedSnapshot(sourceUrl, items, refreshedAtUtc ?? DateTimeOffset.UtcNow);
    }

    public bool Equals(GalnetFeedSnapshot? other)
    {
        // Counts are compared first, so the loop below cannot index past the end of the other
        // list.
        if (other == null || !UriEquals(SourceUrl, other.SourceUrl) || Items.Count != other.Items.Count)
        {
            return false;
        }

        for (int i = 0; i < Items.Count; i++)
        {
            if (!ItemsEqual(Items[i], other.Items[i]))
            {
                return false;
            }
        }
        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as GalnetFeedSnapshot);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Mirrors Equals: the URI is hashed case-insensitively and the item fields ordinally, so
        // equal snapshots hash alike.
        hash.Add(SourceUrl?.AbsoluteUri, StringComparer.OrdinalIgnoreCase);
        foreach (RssReader.RssItem item in Items)
        {
            hash.Add(item?.Title, StringComparer.Ordinal);
            hash.Add(item?.Date, StringComparer.Ordinal);
            hash.Add(item?.Text, StringComparer.Ordinal);
            hash.Add(item?.Link?.AbsoluteUri, StringComparer.OrdinalIgnoreCase);
        }
        return hash.ToHashCode();
    }

    internal static bool IsUsable(RssReader.RssItem? item)
    {
        return item is not null
            && !String.IsNullOrWhiteSpace(item.Title)
            && !String.IsNullOrWhiteSpace(item.Text);
    }

    private static IReadOnlyList<RssReader.RssItem> Normalize(IEnumerable<RssReader.RssItem>? items)
    {
        if (items == null)
        {
            return EmptyItems;
        }

        // Filtering happens before Take; e.g. items [blank, A, B, C, D] keep A, B and C.
        List<RssReader.RssItem> usable = items.Where(IsUsable).Take(3).ToList();
        if (usable.Count == 0)
        {
            return EmptyItems;
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<RssReader.RssItem>(usable);
    }

    private static bool UriEquals(Uri? first, Uri? second)
    {
        // Two null URIs compare as equal.
        return String.Equals(first?.AbsoluteUri, second?.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ItemsEqual(RssReader.RssItem first, RssReader.RssItem second)
    {
        return first is not null
            && second is not null
            && String.Equals(first.Title, second.Title, StringComparison.Ordinal)
            && String.Equals(first.Date, second.Date, StringComparison.Ordinal)
            && String.Equals(first.Text, second.Text, StringComparison.Ordinal)
            && UriEquals(first.Link, second.Link);
    }
}
