namespace EliteG19s.Screens.Status;

/// <summary>
/// One commodity card of the market panel: where it trades best, its price against the galactic
/// average and, for cargo, the estimated profit. Compared by value.
/// </summary>
public sealed record MarketCommoditySnapshot
{
    public MarketCommoditySnapshot(
        long? commodityId,
        string commodityName,
        MarketActionKind action,
        long? marketPrice,
        long? galacticAveragePrice,
        long? priceDelta,
        double? priceDeltaPercent,
        long? sourceStationId,
        string sourceStationName,
        double? sourceDistanceToArrival,
        long demand,
        int demandLevel,
        long supply,
        int supplyLevel,
        int cargoQuantity,
        double? cargoAverageCost,
        double? estimatedProfit,
        bool cargoAverageIsEstimated,
        bool usesGalacticAverage,
        string canonicalKey)
    {
        CommodityId = commodityId;
        CommodityName = commodityName ?? string.Empty;
        Action = action;
        MarketPrice = marketPrice;
        GalacticAveragePrice = galacticAveragePrice;
        PriceDelta = priceDelta;
        PriceDeltaPercent = priceDeltaPercent;
        SourceStationId = sourceStationId;
        SourceStationName = sourceStationName;
        SourceDistanceToArrival = sourceDistanceToArrival;
        Demand = demand;
        DemandLevel = demandLevel;
        Supply = supply;
        SupplyLevel = supplyLevel;
        CargoQuantity = cargoQuantity;
        CargoAverageCost = cargoAverageCost;
        EstimatedProfit = estimatedProfit;
        CargoAverageIsEstimated = cargoAverageIsEstimated;
        ProfitUsesGalacticAverage = usesGalacticAverage;
        CommodityIdentityKey = canonicalKey ?? string.Empty;
    }

    public long? CommodityId { get; }
    public string CommodityName { get; }
    public MarketActionKind Action { get; }
    public long? MarketPrice { get; }
    public long? GalacticAveragePrice { get; }
    public long? PriceDelta { get; }
    public double? PriceDeltaPercent { get; }
    public long? SourceStationId { get; }
    public string SourceStationName { get; }
    public double? SourceDistanceToArrival { get; }
    public long Demand { get; }
    public int DemandLevel { get; }
    public long Supply { get; }
    public int SupplyLevel { get; }
    public int CargoQuantity { get; }
    public double? CargoAverageCost { get; }
    public double? EstimatedProfit { get; }
    public bool CargoAverageIsEstimated { get; }
    public bool ProfitUsesGalacticAverage { get; }
    public string CommodityIdentityKey { get; }

    public int DemandBracket => MarketPresentationNormalizer.CalculateActivityBracket(Demand);
    public int SupplyBracket => MarketPresentationNormalizer.CalculateActivityBracket(Supply);
    public MarketTrend Trend => MarketPresentationNormalizer.CalculateTrend(MarketPrice, GalacticAveragePrice);

    /// <summary>A sell card has a local buyer when a station here pays a price for it.</summary>
    public bool HasLocalBuyer => MarketPrice.HasValue;
}
