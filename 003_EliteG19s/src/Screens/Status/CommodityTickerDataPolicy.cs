/*
 * Turns raw market rows into one row per commodity. Rows are identified by a canonical key built
 * from the commodity id, else a normalized symbol, else a normalized name, and rows with no usable
 * key are dropped. The import and export paths filter on demand or supply and keep the best-priced
 * row per key. The market path instead merges all rows for a key into a fresh combined copy.
 * ResolveAveragePrice looks up a remembered average under several names in turn.
 */
using System.Collections.Generic;
using System.Linq;
using EDDBInfo.Models.Spansh;
using EliteG19s.Memories;

namespace EliteG19s.Screens.Status;

internal static class CommodityTickerDataPolicy
{
    /// <summary>
    /// Import rows are those with demand, and the highest sell price wins among duplicates.
    /// </summary>
    internal static IReadOnlyList<Commodity> NormalizeForImport(IEnumerable<Commodity> commodities)
    {
        return NormalizeForAction(commodities, MarketActionKind.Sell);
    }

    /// <summary>
    /// Export rows are those with supply, and the lowest buy price wins among duplicates.
    /// </summary>
    internal static IReadOnlyList<Commodity> NormalizeForExport(IEnumerable<Commodity> commodities)
    {
        return NormalizeForAction(commodities, MarketActionKind.Buy);
    }

    /// <summary>
    /// Output order follows the first occurrence of each key, and later rows with that key are
    /// merged into the earlier slot. A null input gives an empty list.
    /// </summary>
    internal static IReadOnlyList<Commodity> NormalizeForMarket(IEnumerable<Commodity> commodities)
    {
        var normalized = new List<Commodity>();
        var indexesByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (Commodity commodity in commodities ?? [])
        {
            string? key = GetCanonicalKey(commodity);
            if (key == null)
            {
                continue;
            }

            if (indexesByKey.TryGetValue(key, out int existingIndex))
            {
                normalized[existingIndex] = MergeMarketRows(normalized[existingIndex], commodity);
                continue;
            }

            indexesByKey.Add(key, normalized.Count);
            normalized.Add(CopyCommodity(commodity));
        }

        return normalized;
    }

    internal static string? GetCanonicalKey(Commodity? commodity)
    {
        return commodity == null
            ? null
            : GetCanonicalKey(commodity.CommodityId, commodity.Symbol, commodity.Name);
    }

    /// <summary>
    /// Id beats symbol, which beats name, and the prefix keeps the three kinds apart. Id 42 gives
    /// "id:42" even when a symbol is present, and an id of 0 or less falls through to the symbol.
    /// Rows merge only when they produce the same key.
    /// </summary>
    internal static string? GetCanonicalKey(long commodityId, string? symbol, string? name)
    {
        if (commodityId > 0)
        {
            return $"id:{commodityId}";
        }

        string normalizedSymbol = NormalizeIdentityText(symbol);
        if (!string.IsNullOrEmpty(normalizedSymbol))
        {
            return $"symbol:{normalizedSymbol}";
        }

        string normalizedName = NormalizeIdentityText(name);
        return string.IsNullOrEmpty(normalizedName) ? null : $"name:{normalizedName}";
    }

    /// <summary>
    /// Tries each name in order, skipping null or blank ones, and returns the first positive
    /// average. Zero, negative or missing results fall through, and null is returned when nothing
    /// qualifies or lookup is null.
    /// </summary>
    internal static long? ResolveAveragePrice(Func<string, long?> lookup, params string?[] names)
    {
        if (lookup == null)
        {
            return null;
        }

        foreach (string? name in names ?? [])
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            long? avgPrice = lookup(name);
            if (avgPrice.HasValue && avgPrice.Value > 0)
            {
                return avgPrice.Value;
            }
        }

        return null;
    }

    internal static string NormalizeIdentityText(string? value)
    {
        return CommodityNameNormalizer.Normalize(value);
    }

    /// <summary>
    /// Returns the caller's own Commodity instances, not copies.
    /// </summary>
    private static IReadOnlyList<Commodity> NormalizeForAction(IEnumerable<Commodity> commodities, MarketActionKind action)
    {
        var normalized = new List<Commodity>();
        var indexesByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (Commodity commodity in commodities ?? [])
        {
            // Null rows are dropped, as are sell rows with no demand and, for any other action,
            // rows with no supply.
            if (commodity == null ||
                action == MarketActionKind.Sell && commodity.Demand <= 0 ||
                action != MarketActionKind.Sell && commodity.Supply <= 0)
            {
                continue;
            }

            string? key = GetCanonicalKey(commodity);
            if (key == null)
            {
                continue;
            }

            if (indexesByKey.TryGetValue(key, out int existingIndex))
            {
                Commodity existing = normalized[existingIndex];
                // The earlier row wins ties because IsPreferred needs a strictly better price.
                if (IsPreferred(commodity, existing, action))
                {
                    normalized[existingIndex] = commodity;
                }

                continue;
            }

            indexesByKey.Add(key, normalized.Count);
            normalized.Add(commodity);
        }

        return normalized;
    }

    private static bool IsPreferred(Commodity candidate, Commodity existing, MarketActionKind action)
    {
        return action != MarketActionKind.Sell
            ? candidate.BuyPrice < existing.BuyPrice
            : candidate.SellPrice > existing.SellPrice;
    }

    /// <summary>
    /// Builds a new row: the first positive id, the first non-blank trimmed text fields, the lowest
    /// positive buy price, and the highest sell price, demand and supply.
    /// </summary>
    private static Commodity MergeMarketRows(Commodity existing, Commodity candidate)
    {
        return new Commodity
        {
            CommodityId = existing.CommodityId > 0 ? existing.CommodityId : candidate.CommodityId,
            Symbol = FirstNonBlank(existing.Symbol, candidate.Symbol),
            Name = FirstNonBlank(existing.Name, candidate.Name),
            BuyPrice = SelectLowestPositive(existing.BuyPrice, candidate.BuyPrice),
            SellPrice = Math.Max(existing.SellPrice, candidate.SellPrice),
            Demand = Math.Max(existing.Demand, candidate.Demand),
            Supply = Math.Max(existing.Supply, candidate.Supply),
            Category = FirstNonBlank(existing.Category, candidate.Category)
        };
    }

    private static Commodity CopyCommodity(Commodity commodity)
    {
        return new Commodity
        {
            CommodityId = commodity.CommodityId,
            Symbol = commodity.Symbol,
            Name = commodity.Name,
            BuyPrice = commodity.BuyPrice,
            SellPrice = commodity.SellPrice,
            Demand = commodity.Demand,
            Supply = commodity.Supply,
            Category = commodity.Category
        };
    }

    /// <summary>
    /// Zero and negative prices count as missing: (90, 120) gives 90, (0, 120) gives 120, and (0,
    /// 0) gives 0.
    /// </summary>
    private static int SelectLowestPositive(int first, int second)
    {
        if (first > 0 && second > 0)
        {
            return Math.Min(first, second);
        }

        return first > 0 ? first : (second > 0 ? second : 0);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; if none qualifies, an empty
    /// string.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
