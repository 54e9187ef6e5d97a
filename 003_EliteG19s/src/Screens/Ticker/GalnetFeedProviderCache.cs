using System;
using System.Collections.Concurrent;

namespace EliteG19s.Screens.Ticker;

/// <summary>
/// One provider per feed address, so every ticker and panel showing the same feed shares its
/// downloads and snapshot.
/// </summary>
public static class GalnetFeedProviderCache
{
    private static readonly ConcurrentDictionary<string, GalnetFeedProvider> Providers = new(StringComparer.OrdinalIgnoreCase);

    public static GalnetFeedProvider Get(Uri sourceUrl)
    {
        if (sourceUrl == null)
        {
            throw new ArgumentNullException(nameof(sourceUrl));
        }
        return Providers.GetOrAdd(sourceUrl.AbsoluteUri, _ => new GalnetFeedProvider(sourceUrl));
    }
}
