/*
 * Turns a station's market data and the carried cargo into formatted text lines for a small
 * station screen, grouped as carried cargo, station buy and station sell. Build gets a market
 * context and asks LargeStatusMarketPanelStateBuilder for three opportunity lists. It removes
 * duplicate commodities from each list and caps the buy and sell lists at three. Each remaining
 * snapshot becomes an immutable MonoStationCommodityLine with a formatted price, a signed price
 * delta, a level icon and width-fitted text. The lines come back in
 * MonoStationCommodityPresentation, both per section and as one combined sequence.
 */
using EliteG19s.Memories;
using EliteG19s.Screens.Status;
using EliteG19s.Utilities;
using EDDBInfo.Models.Spansh;
using System.Collections.ObjectModel;
using System.Globalization;

namespace EliteG19s.MonoScreens;

internal static class MonoStationCommodityPolicy
{
    /// <summary>
    /// Both caps apply after deduplication, so a repeated commodity does not use up one of the
    /// three slots; carried cargo lines have no cap at all.
    /// </summary>
    internal const int MaximumBuyLines = 3;
    internal const int MaximumSellLines = 3;
    /// <summary>
    /// Upper bound for text fitting, because NormalizeTextWidth clamps any larger width down to it.
    /// It equals the content width that MonoStationLayoutPolicy.MeasureCanvas gives for the default
    /// 160-wide canvas with a margin of 1 on each side.
    /// </summary>
    internal const float DefaultAvailableTextWidth = 158f;
    /// <summary>
    /// Shown for a missing or non-positive price, and for a delta whose average or market price is
    /// missing or non-positive.
    /// </summary>
    internal const string MissingValueText = "n/a";

    /// <summary>
    /// Overload that first captures a market context for the given system and station, then
    /// delegates to the context overload.
    /// </summary>
    internal static MonoStationCommodityPresentation Build(
        StarSystem? system,
        Station? station,
        IReadOnlyDictionary<string, CargoItem>? cargo,
        IReadOnlyDictionary<string, CommodityAveragePrice>? averagePrices,
        float availableTextWidth = DefaultAvailableTextWidth,
        Func<string, float>? measureText = null)
    {
        LargeStatusMarketContext context = LargeStatusMarketPanelStateBuilder.Capture(true, system, station);
        return Build(context, cargo, averagePrices, availableTextWidth, measureText);
    }

    internal static MonoStationCommodityPresentation Build(
        LargeStatusMarketContext context,
        IReadOnlyDictionary<string, CargoItem>? cargo,
        IReadOnlyDictionary<string, CommodityAveragePrice>? averagePrices,
        float availableTextWidth = DefaultAvailableTextWidth,
        Func<string, float>? measureText = null)
    {
        // Cargo sell snapshots are deduplicated but not trimmed, so every distinct carried
        // commodity the builder returns gets a line.
        IReadOnlyList<MarketCommoditySnapshot> sellSnapshots = DeduplicateByIdentity(LargeStatusMarketPanelStateBuilder
            .BuildCargoSellOpportunities(context, cargo, averagePrices));
        // Deduplication runs before Take; trimming first could leave fewer than three distinct
        // commodities when the builder's list repeats one near the top.
        IReadOnlyList<MarketCommoditySnapshot> buySnapshots = Take(
            DeduplicateByIdentity(LargeStatusMarketPanelStateBuilder.BuildTopBuyOpportunities(context, averagePrices)),
            MaximumBuyLines);
        IReadOnlyList<MarketCommoditySnapshot> sellOpportunitySnapshots = Take(
            DeduplicateByIdentity(LargeStatusMarketPanelStateBuilder.BuildTopSellOpportunities(context, averagePrices)),
            MaximumSellLines);

        // Each section is converted separately so every line keeps its section tag, which decides
        // its icon in CreateLine.
        IReadOnlyList<MonoStationCommodityLine> cargoLines = CreateLines(
            sellSnapshots,
            MonoStationCommoditySection.CarriedCargo,
            availableTextWidth,
            measureText);
        IReadOnlyList<MonoStationCommodityLine> buyLines = CreateLines(
            buySnapshots,
            MonoStationCommoditySection.StationBuy,
            availableTextWidth,
            measureText);
        IReadOnlyList<MonoStationCommodityLine> sellLines = CreateLines(
            sellOpportunitySnapshots,
            MonoStationCommoditySection.StationSell,
            availableTextWidth,
            measureText);

        // Sequence order is cargo, then station buy, then station sell. With 2 cargo lines and
        // full buy and sell lists it holds 8 lines: indexes 0–1 are cargo, 2–4 are buy and 5–7 are
        // sell.
        List<MonoStationCommodityLine> sequence = new(cargoLines.Count + buyLines.Count + sellLines.Count);
        sequence.AddRange(cargoLines);
        sequence.AddRange(buyLines);
        sequence.AddRange(sellLines);

        return new MonoStationCommodityPresentation(
            cargoLines,
            buyLines,
            sellLines,
            new ReadOnlyCollection<MonoStationCommodityLine>(sequence));
    }

    /// <summary>
    /// Maps a demand level to one of four icons. NormalizeLevel clamps first, so -2 gives
    /// DemandLevel0 and 9 gives DemandLevel3.
    /// </summary>
    internal static IconType GetDemandIconType(int demandLevel)
    {
        return NormalizeLevel(demandLevel) switch
        {
            0 => IconType.DemandLevel0,
            1 => IconType.DemandLevel1,
            2 => IconType.DemandLevel2,
            _ => IconType.DemandLevel3
        };
    }

    /// <summary>
    /// Same clamped four-way mapping as GetDemandIconType, but to the supply icons.
    /// </summary>
    internal static IconType GetSupplyIconType(int supplyLevel)
    {
        return NormalizeLevel(supplyLevel) switch
        {
            0 => IconType.SupplyLevel0,
            1 => IconType.SupplyLevel1,
            2 => IconType.SupplyLevel2,
            _ => IconType.SupplyLevel3
        };
    }

    /// <summary>
    /// Formats with invariant thousands separators and a "cr" suffix, so 1234567 becomes
    /// "1,234,567cr". Null, zero and negative prices all give MissingValueText.
    /// </summary>
    internal static string FormatPrice(long? price)
    {
        if (!price.HasValue || price.Value <= 0)
        {
            return MissingValueText;
        }

        return price.Value.ToString("#,0", CultureInfo.InvariantCulture) + "cr";
    }

    /// <summary>
    /// Formats the delta with an explicit sign, so 250 gives "+250" and -1500 gives "-1,500". The
    /// delta is shown only when both the average and the market price are present and positive;
    /// otherwise the result is MissingValueText even if a delta value exists.
    /// </summary>
    internal static string FormatDelta(long? delta, long? averagePrice, long? marketPrice)
    {
        if (!delta.HasValue || !averagePrice.HasValue || averagePrice.Value <= 0 ||
            !marketPrice.HasValue || marketPrice.Value <= 0)
        {
            return MissingValueText;
        }

        if (delta.Value > 0)
        {
            return "+" + delta.Value.ToString("#,0", CultureInfo.InvariantCulture);
        }

        if (delta.Value < 0)
        {
            return "-" + Math.Abs(delta.Value).ToString("#,0", CultureInfo.InvariantCulture);
        }

        // A zero delta is shown as plain "0", with no sign.
        return "0";
    }

    /// <summary>
    /// Converts snapshots to lines in their given order, skips null entries and wraps the result as
    /// read-only.
    /// </summary>
    private static IReadOnlyList<MonoStationCommodityLine> CreateLines(
        IReadOnlyList<MarketCommoditySnapshot> snapshots,
        MonoStationCommoditySection section,
        float availableTextWidth,
        Func<string, float>? measureText)
    {
        List<MonoStationCommodityLine> lines = new();
        foreach (MarketCommoditySnapshot snapshot in snapshots)
        {
            if (snapshot == null)
            {
                continue;
            }

            lines.Add(CreateLine(snapshot, section, availableTextWidth, measureText));
        }

        return new ReadOnlyCollection<MonoStationCommodityLine>(lines);
    }

    private static MonoStationCommodityLine CreateLine(
        MarketCommoditySnapshot snapshot,
        MonoStationCommoditySection section,
        float availableTextWidth,
        Func<string, float>? measureText)
    {
        // Only station-buy lines use the supply level icon; carried-cargo and station-sell lines
        // use the demand level icon.
        bool buySection = section == MonoStationCommoditySection.StationBuy;
        IconType iconType = buySection
            ? GetSupplyIconType(snapshot.SupplyLevel)
            : GetDemandIconType(snapshot.DemandLevel);

        // A null, empty or whitespace-only name falls back to the literal "Commodity", so a line
        // never has a blank name.
        string name = NormalizeLineText(snapshot.CommodityName);
        if (string.IsNullOrEmpty(name))
        {
            name = "Commodity";
        }

        string price = FormatPrice(snapshot.MarketPrice);
        string delta = FormatDelta(snapshot.PriceDelta, snapshot.GalacticAveragePrice, snapshot.MarketPrice);
        // Price and delta form one text, such as "12,345cr +1,234". FullText puts the name in
        // front of it as an untruncated version.
        string priceDelta = price + " " + delta;
        string fullText = name + " " + priceDelta;
        // The name and the price-delta text are fitted to the same clamped width independently, so
        // each is truncated on its own rather than as one combined string.
        float normalizedWidth = NormalizeTextWidth(availableTextWidth);
        string fittedNameText = FitText(name, normalizedWidth, measureText);
        string fittedPriceDeltaText = FitText(priceDelta, normalizedWidth, measureText);
        // A line counts as truncated when either fitted text differs from its source. At width 0
        // both fit to empty, so every line is marked truncated, since neither the name nor the
        // price-delta text is ever empty here.
        bool truncated = !string.Equals(fittedNameText, name, StringComparison.Ordinal) ||
                         !string.Equals(fittedPriceDeltaText, priceDelta, StringComparison.Ordinal);

        return new MonoStationCommodityLine(
            section,
            snapshot.CommodityIdentityKey,
            name,
            fittedNameText,
            fullText,
            iconType,
            snapshot.Action,
            snapshot.MarketPrice,
            snapshot.GalacticAveragePrice,
            snapshot.PriceDelta,
            snapshot.Trend,
            snapshot.Demand,
            snapshot.DemandLevel,
            snapshot.Supply,
            snapshot.SupplyLevel,
            snapshot.CargoQuantity,
            price,
            delta,
            priceDelta,
            fittedPriceDeltaText,
            truncated);
    }

    /// <summary>
    /// Returns the longest prefix of the value that fits maximumWidth, with trailing spaces trimmed
    /// and "…" appended. Text that already fits comes back unchanged, and the result is empty when
    /// even the ellipsis alone is too wide. The binary search assumes measured width grows with
    /// prefix length.
    /// </summary>
    private static string FitText(
        string value,
        float maximumWidth,
        Func<string, float>? measureText)
    {
        string normalized = NormalizeLineText(value);
        if (normalized.Length == 0 || maximumWidth <= 0F)
        {
            return string.Empty;
        }

        if (MeasureText(normalized, measureText) <= maximumWidth)
        {
            return normalized;
        }

        if (MeasureText("…", measureText) > maximumWidth)
        {
            return string.Empty;
        }

        // With the character-count fallback, "Painite" at width 5 runs like this: middle 3 gives
        // "Pai…" (4, fits), middle 5 gives "Paini…" (6, too wide), middle 4 gives "Pain…" (5,
        // fits), and the search ends with "Pain…".
        int low = 0;
        int high = normalized.Length;
        string best = "…";
        while (low <= high)
        {
            int middle = low + ((high - low) / 2);
            // When middle equals the length, the candidate is the full text, which already failed
            // the earlier check, so that step moves high down.
            string candidate = middle == normalized.Length
                ? normalized
                : normalized[..middle].TrimEnd() + "…";
            if (MeasureText(candidate, measureText) <= maximumWidth)
            {
                best = candidate;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return best;
    }

    /// <summary>
    /// Keeps the first snapshot for each identity key in original order, comparing keys
    /// case-sensitively and skipping nulls. A snapshot with a blank CommodityIdentityKey gets a key
    /// from CommodityTickerDataPolicy.GetCanonicalKey, built from its id (0 when missing) and its
    /// name. A snapshot whose key is still blank after that is dropped.
    /// </summary>
    private static IReadOnlyList<MarketCommoditySnapshot> DeduplicateByIdentity(
        IReadOnlyList<MarketCommoditySnapshot>? snapshots)
    {
        if (snapshots == null || snapshots.Count == 0)
        {
            return Array.Empty<MarketCommoditySnapshot>();
        }

        List<MarketCommoditySnapshot> distinct = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (MarketCommoditySnapshot snapshot in snapshots)
        {
            if (snapshot == null)
            {
                continue;
            }

            string key = snapshot.CommodityIdentityKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                key = CommodityTickerDataPolicy.GetCanonicalKey(
                    snapshot.CommodityId ?? 0L,
                    null,
                    snapshot.CommodityName);
            }

            if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
            {
                distinct.Add(snapshot);
            }
        }

        return distinct;
    }

    /// <summary>
    /// Returns the first maximumCount entries in order, so 3 of a 5-item list gives items 0–2. A
    /// shorter list comes back whole as a new list, and null, empty or a non-positive count gives
    /// an empty array.
    /// </summary>
    private static IReadOnlyList<MarketCommoditySnapshot> Take(
        IReadOnlyList<MarketCommoditySnapshot>? snapshots,
        int maximumCount)
    {
        if (snapshots == null || snapshots.Count == 0 || maximumCount <= 0)
        {
            return Array.Empty<MarketCommoditySnapshot>();
        }

        int maximum = Math.Min(maximumCount, snapshots.Count);
        List<MarketCommoditySnapshot> selected = new(maximum);
        for (int index = 0; index < maximum; index++)
        {
            selected.Add(snapshots[index]);
        }

        return selected;
    }

    private static int NormalizeLevel(int level)
    {
        return Math.Clamp(level, 0, 3);
    }

    /// <summary>
    /// Non-finite widths become 0, which makes FitText return empty strings. Finite widths are
    /// clamped to 0–158, so 200 is treated as 158 and -5 as 0.
    /// </summary>
    private static float NormalizeTextWidth(float width)
    {
        if (!FiniteValueHelper.IsFinite(width))
        {
            return 0F;
        }

        return Math.Clamp(width, 0F, DefaultAvailableTextWidth);
    }

    /// <summary>
    /// Uses the caller's measure when one is given and character count otherwise. A NaN, infinite
    /// or negative result from the measure also falls back to character count. Text is normalized
    /// first, so whitespace-only text measures 0.
    /// </summary>
    private static float MeasureText(string value, Func<string, float>? measureText)
    {
        string normalized = NormalizeLineText(value);
        if (normalized.Length == 0)
        {
            return 0F;
        }

        float measured = measureText == null
            ? normalized.Length
            : measureText(normalized);
        return FiniteValueHelper.IsFinite(measured) && measured >= 0F
            ? measured
            : normalized.Length;
    }

    /// <summary>
    /// Turns CR and LF into spaces and trims the result, so a multi-line name stays on one line;
    /// null becomes empty.
    /// </summary>
    private static string NormalizeLineText(string? value)
    {
        return (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }
}

/// <summary>
/// Immutable, fully formatted row for one commodity in one section. Null strings passed to the
/// constructor become empty strings, so readers need no null checks.
/// </summary>
internal sealed class MonoStationCommodityLine
{
    internal MonoStationCommodityLine(
        MonoStationCommoditySection section,
        string? commodityIdentityKey,
        string? commodityName,
        string? fittedText,
        string? fullText,
        IconType iconType,
        MarketActionKind action,
        long? marketPrice,
        long? galacticAveragePrice,
        long? priceDelta,
        MarketTrend trend,
        long demand,
        int demandLevel,
        long supply,
        int supplyLevel,
        long cargoQuantity,
        string? priceText,
        string? deltaText,
        string? priceDeltaText,
        string? fittedPriceDeltaText,
        bool isTextTruncated)
    {
        Section = section;
        CommodityIdentityKey = commodityIdentityKey ?? string.Empty;
        CommodityName = commodityName ?? string.Empty;
        FittedNameText = fittedText ?? string.Empty;
        FullText = fullText ?? string.Empty;
        IconType = iconType;
        Action = action;
        MarketPrice = marketPrice;
        GalacticAveragePrice = galacticAveragePrice;
        PriceDelta = priceDelta;
        Trend = trend;
        Demand = demand;
        DemandLevel = demandLevel;
        Supply = supply;
        SupplyLevel = supplyLevel;
        CargoQuantity = cargoQuantity;
        PriceText = priceText ?? string.Empty;
        DeltaText = deltaText ?? string.Empty;
        PriceDeltaText = priceDeltaText ?? string.Empty;
        FittedPriceDeltaText = fittedPriceDeltaText ?? string.Empty;
        IsTextTruncated = isTextTruncated;
    }

    internal MonoStationCommoditySection Section { get; }
    internal string CommodityIdentityKey { get; }
    internal string CommodityName { get; }
    internal string FittedNameText { get; }
    /// <summary>
    /// Alias for FittedNameText; it holds the fitted name only, not the fitted full text.
    /// </summary>
    internal string FittedText => FittedNameText;
    internal string FullText { get; }
    internal IconType IconType { get; }
    internal MarketActionKind Action { get; }
    internal long? MarketPrice { get; }
    internal long? GalacticAveragePrice { get; }
    internal long? PriceDelta { get; }
    internal MarketTrend Trend { get; }
    internal long Demand { get; }
    internal int DemandLevel { get; }
    internal long Supply { get; }
    internal int SupplyLevel { get; }
    internal long CargoQuantity { get; }
    internal string PriceText { get; }
    internal string DeltaText { get; }
    internal string PriceDeltaText { get; }
    internal string FittedPriceDeltaText { get; }
    /// <summary>
    /// True when either FittedNameText or FittedPriceDeltaText differs from its source text.
    /// </summary>
    internal bool IsTextTruncated { get; }
}

/// <summary>
/// Holds the three section lists and their combined Sequence. Each is copied into a new read-only
/// list, so later changes to the caller's lists do not show here, and null lists become empty.
/// </summary>
internal sealed class MonoStationCommodityPresentation
{
    internal MonoStationCommodityPresentation(
        IReadOnlyList<MonoStationCommodityLine>? cargoLines,
        IReadOnlyList<MonoStationCommodityLine>? buyLines,
        IReadOnlyList<MonoStationCommodityLine>? sellLines,
        IReadOnlyList<MonoStationCommodityLine>? sequence)
    {
        CargoLines = Copy(cargoLines);
        BuyLines = Copy(buyLines);
        SellLines = Copy(sellLines);
        Sequence = Copy(sequence);
    }

    internal IReadOnlyList<MonoStationCommodityLine> CargoLines { get; }
    internal IReadOnlyList<MonoStationCommodityLine> BuyLines { get; }
    internal IReadOnlyList<MonoStationCommodityLine> SellLines { get; }
    internal IReadOnlyList<MonoStationCommodityLine> Sequence { get; }
    /// <summary>
    /// Looks only at Sequence. Build fills Sequence with every section's lines, so for its results
    /// this means all three sections are empty.
    /// </summary>
    internal bool IsEmpty => Sequence.Count == 0;

    private static IReadOnlyList<MonoStationCommodityLine> Copy(IReadOnlyList<MonoStationCommodityLine>? values)
    {
        return new ReadOnlyCollection<MonoStationCommodityLine>(values == null
            ? new List<MonoStationCommodityLine>()
            : new List<MonoStationCommodityLine>(values));
    }
}
