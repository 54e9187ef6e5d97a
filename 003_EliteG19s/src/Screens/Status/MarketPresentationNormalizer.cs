/*
 * Pure helpers that turn raw market prices and quantities into display values: the difference from
 * the galactic average, an up, down or neutral trend, and 0-to-3 activity levels for the demand
 * and supply icons.
 */
using System;

namespace EliteG19s.Screens.Status
{
    public static class MarketPresentationNormalizer
    {
        public static long? CalculatePriceDelta(long? marketPrice, long? averagePrice)
        {
            return marketPrice == null || averagePrice == null ? null : marketPrice.Value - averagePrice.Value;
        }

        /// <summary>
        /// Returns a fraction, not a percent: 1200 against 1000 gives 0.2. Returns null when either
        /// price is missing or the average is not positive.
        /// </summary>
        public static double? CalculatePriceDeltaPercent(long? marketPrice, long? averagePrice)
        {
            if (marketPrice == null || averagePrice == null || averagePrice.Value <= 0)
            {
                return null;
            }

            return (double)(marketPrice.Value - averagePrice.Value) / averagePrice.Value;
        }

        public static MarketTrend CalculateTrend(long? marketPrice, long? averagePrice)
        {
            long? delta = CalculatePriceDelta(marketPrice, averagePrice);
            // The result is also Unknown when the average is zero or negative, even if both prices
            // exist.
            if (delta == null || averagePrice == null || averagePrice.Value <= 0)
            {
                return MarketTrend.Unknown;
            }

            return delta.Value > 0 ? MarketTrend.Up : (delta.Value < 0 ? MarketTrend.Down : MarketTrend.Neutral);
        }

        /// <summary>
        /// Derives a coarse activity bracket from a commodity quantity, one step per power of ten.
        /// </summary>
        public static int CalculateActivityBracket(long quantity)
        {
            if (quantity <= 0)
            {
                return 0;
            }

            // Counts the digits beyond the first: 7 gives 0, 45 gives 1, 1500 gives 3 and 25000
            // gives 4; only the Normalize methods cap the result at 3.
            int level = 0;
            while (quantity >= 10)
            {
                quantity /= 10;
                level++;
            }

            return level;
        }

        public static int NormalizeDemandLevel(int demandBracket)
        {
            return ClampActivityLevel(demandBracket);
        }

        public static int NormalizeSupplyLevel(int supplyBracket)
        {
            return ClampActivityLevel(supplyBracket);
        }

        /// <summary>
        /// The long overloads take a raw quantity, and the int overloads take an existing bracket.
        /// An int argument binds to the bracket overload, so a quantity must be passed as long.
        /// </summary>
        public static int NormalizeDemandLevel(long demandQuantity)
        {
            return ClampActivityLevel(CalculateActivityBracket(demandQuantity));
        }

        public static int NormalizeSupplyLevel(long supplyQuantity)
        {
            return ClampActivityLevel(CalculateActivityBracket(supplyQuantity));
        }

        public static int ClampActivityLevel(int level)
        {
            return Math.Max(0, Math.Min(3, level));
        }
    }
}
