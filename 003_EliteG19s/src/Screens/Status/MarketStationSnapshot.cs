/*
 * Immutable market data: a station with its commodity list, and each commodity's prices with
 * demand and supply. Demand and supply are clamped at zero and then turned into bracket and level
 * values by MarketPresentationNormalizer. Everything is fixed at construction.
 */
using SpaceTrafficControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace EliteG19s.Screens.Status
{
    public sealed class MarketStationSnapshot
    {
        /// <summary>
        /// Internal, so only code in this assembly builds snapshots, and every property is get-only
        /// and set here once.
        /// </summary>
        internal MarketStationSnapshot(
            string identityKey,
            long? stationId,
            string name,
            double? distanceToArrival,
            IEnumerable<MarketCommodityObservation> commodities)
        {
            IdentityKey = identityKey ?? string.Empty;
            StationId = stationId;
            // Null becomes an empty string and surrounding whitespace is trimmed, so Name is never
            // null.
            Name = name?.Trim() ?? string.Empty;
            DistanceToArrival = distanceToArrival;
            // Copies the sequence into a new list before wrapping it, so later changes to the
            // caller's collection don't show through. A null sequence gives an empty list, not a
            // null Commodities.
            Commodities = new ReadOnlyCollection<MarketCommodityObservation>(
                commodities == null
                    ? new List<MarketCommodityObservation>()
                    : new List<MarketCommodityObservation>(commodities));
        }

        public string IdentityKey { get; }

        public long? StationId { get; }

        public string Name { get; }

        public double? DistanceToArrival { get; }

        public IReadOnlyList<MarketCommodityObservation> Commodities { get; }
    }

    public sealed class MarketCommodityObservation
    {
        internal MarketCommodityObservation(
            string identityKey,
            long commodityId,
            string symbol,
            string name,
            int buyPrice,
            int sellPrice,
            long demand,
            long supply)
        {
            IdentityKey = identityKey ?? string.Empty;
            CommodityId = commodityId;
            Symbol = symbol?.Trim() ?? string.Empty;
            Name = name?.Trim() ?? string.Empty;
            BuyPrice = buyPrice;
            SellPrice = sellPrice;
            // Negative demand is clamped to zero. The bracket and level below read the clamped
            // property, not the raw argument, so demand -40 gives Demand 0 and both derived values
            // for 0.
            Demand = Math.Max(0, demand);
            DemandBracket = MarketPresentationNormalizer.CalculateActivityBracket(Demand);
            DemandLevel = MarketPresentationNormalizer.NormalizeDemandLevel(Demand);
            // Supply is clamped the same way, but its level comes from the supply normalizer, not
            // the demand one.
            Supply = Math.Max(0, supply);
            SupplyBracket = MarketPresentationNormalizer.CalculateActivityBracket(Supply);
            SupplyLevel = MarketPresentationNormalizer.NormalizeSupplyLevel(Supply);
        }

        public string IdentityKey { get; }

        public long CommodityId { get; }

        public string Symbol { get; }

        public string Name { get; }

        public int BuyPrice { get; }

        public int SellPrice { get; }

        public long Demand { get; }
        public int DemandBracket { get; } 
        public int DemandLevel { get; }

        public long Supply { get; }
        public int SupplyBracket { get; }
        public int SupplyLevel { get; }
    }
}
