/*
 * Holds an immutable snapshot of a market panel: its context, system and station identity, three
 * commodity lists, the pages on offer and the chosen page. The constructor trims text into
 * non-null strings and copies every sequence into a read-only list, so later changes to the
 * caller's collections do not reach the state. It then checks the requested selection against the
 * copied pages. WithSelection rebuilds the state through that same constructor, so the selection
 * rule runs again. Equality and hashing compare every field by value, and lists element by element
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EliteG19s.Screens.Status;

public sealed class LargeStatusMarketPanelState : IEquatable<LargeStatusMarketPanelState>
{
    /// <summary>
    /// With no pages this state is not visible, and its SelectedPage resolves to null.
    /// </summary>
    public static LargeStatusMarketPanelState Empty { get; } = new(
        MarketContextKind.None,
        string.Empty,
        null,
        string.Empty,
        null,
        string.Empty,
        null,
        null,
        null,
        null,
        null);

    public LargeStatusMarketPanelState(
        MarketContextKind contextKind,
        string contextLabel,
        long? systemId64,
        string systemName,
        long? stationId,
        string stationName,
        IEnumerable<MarketCommoditySnapshot>? cargoOpportunities,
        IEnumerable<MarketCommoditySnapshot>? sellOpportunities,
        IEnumerable<MarketCommoditySnapshot>? buyOpportunities,
        IEnumerable<MarketPage>? availablePages,
        MarketPage? selectedPage = null)
    {
        ContextKind = contextKind;
        ContextLabel = NormalizeText(contextLabel);
        SystemId64 = systemId64;
        SystemName = NormalizeText(systemName);
        StationId = stationId;
        StationName = NormalizeText(stationName);
        CargoOpportunities = Copy(cargoOpportunities);
        SellOpportunities = Copy(sellOpportunities);
        BuyOpportunities = Copy(buyOpportunities);
        AvailablePages = Copy(availablePages);
        // This must come after AvailablePages is assigned, because the selection is checked
        // against the copied list rather than the raw argument.
        SelectedPage = PreserveSelection(selectedPage, AvailablePages);
    }

    public MarketContextKind ContextKind { get; }
    public string ContextLabel { get; }
    public long? SystemId64 { get; }
    public string SystemName { get; }
    public long? StationId { get; }
    public string StationName { get; }
    public IReadOnlyList<MarketCommoditySnapshot> CargoOpportunities { get; }
    public IReadOnlyList<MarketCommoditySnapshot> SellOpportunities { get; }
    public IReadOnlyList<MarketCommoditySnapshot> BuyOpportunities { get; }
    public IReadOnlyList<MarketPage> AvailablePages { get; }
    public MarketPage? SelectedPage { get; }
    /// <summary>
    /// Visibility depends only on pages, so a state that has commodities but no pages stays hidden.
    /// </summary>
    public bool IsVisible => AvailablePages.Count > 0;
    public bool IsEmpty => !IsVisible;

    public static MarketPage? SelectDefault(IReadOnlyList<MarketPage>? availablePages)
    {
        return availablePages is { Count: > 0 } ? availablePages[0] : null;
    }

    /// <summary>
    /// Example with pages [A, B]: requesting B returns B, while requesting null or an absent page C
    /// falls back to A. An empty page list yields null whatever was requested.
    /// </summary>
    public static MarketPage? PreserveSelection(MarketPage? selectedPage, IReadOnlyList<MarketPage> availablePages)
    {
        if (availablePages == null || availablePages.Count == 0)
            return null;

        if (selectedPage is { } requested)
        {
            for (var i = 0; i < availablePages.Count; i++)
            {
                if (availablePages[i] == requested)
                    return requested;
            }
        }

        return SelectDefault(availablePages);
    }

    public LargeStatusMarketPanelState WithSelection(MarketPage? selectedPage)
    {
        // The existing lists are copied again by the constructor, and the already-trimmed text
        // passes through NormalizeText unchanged.
        return new LargeStatusMarketPanelState(
            ContextKind,
            ContextLabel,
            SystemId64,
            SystemName,
            StationId,
            StationName,
            CargoOpportunities,
            SellOpportunities,
            BuyOpportunities,
            AvailablePages,
            selectedPage);
    }

    /// <summary>
    /// Strings are compared ordinally, so case differences make two states unequal. Lists must
    /// match in both order and content.
    /// </summary>
    public bool Equals(LargeStatusMarketPanelState? other)
    {
        return other != null &&
               ContextKind == other.ContextKind &&
               string.Equals(ContextLabel, other.ContextLabel, StringComparison.Ordinal) &&
               SystemId64 == other.SystemId64 &&
               string.Equals(SystemName, other.SystemName, StringComparison.Ordinal) &&
               StationId == other.StationId &&
               string.Equals(StationName, other.StationName, StringComparison.Ordinal) &&
               SelectedPage == other.SelectedPage &&
               ListsEqual(CargoOpportunities, other.CargoOpportunities) &&
               ListsEqual(SellOpportunities, other.SellOpportunities) &&
               ListsEqual(BuyOpportunities, other.BuyOpportunities) &&
               ListsEqual(AvailablePages, other.AvailablePages);
    }

    public override bool Equals(object? obj) => Equals(obj as LargeStatusMarketPanelState);

    /// <summary>
    /// This mirrors Equals, using ordinal string hashing and adding each list element in order, so
    /// states that compare equal get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ContextKind);
        hash.Add(ContextLabel, StringComparer.Ordinal);
        hash.Add(SystemId64);
        hash.Add(SystemName, StringComparer.Ordinal);
        hash.Add(StationId);
        hash.Add(StationName, StringComparer.Ordinal);
        hash.Add(SelectedPage);
        AddListHash(ref hash, CargoOpportunities);
        AddListHash(ref hash, SellOpportunities);
        AddListHash(ref hash, BuyOpportunities);
        AddListHash(ref hash, AvailablePages);
        return hash.ToHashCode();
    }

    private static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values)
    {
        // A null sequence becomes an empty list, so the list properties are never null.
        return new ReadOnlyCollection<T>(values == null ? new List<T>() : new List<T>(values));
    }

    private static bool ListsEqual<T>(IReadOnlyList<T> left, IReadOnlyList<T> right)
    {
        // The shortcut covers the case where both states share the same list instance.
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null || left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
        {
            if (!EqualityComparer<T>.Default.Equals(left[i], right[i])) return false;
        }
        return true;
    }

    private static void AddListHash<T>(ref HashCode hash, IReadOnlyList<T> values)
    {
        for (var i = 0; i < values.Count; i++)
            hash.Add(values[i]);
    }

    private static string NormalizeText(string? value)
    {
        // A null value becomes empty, and surrounding whitespace is removed, so " Sol " becomes
        // "Sol" and "   " becomes empty.
        return value?.Trim() ?? string.Empty;
    }
}
