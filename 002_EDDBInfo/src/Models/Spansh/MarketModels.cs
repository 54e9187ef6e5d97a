/*
 * Maps a station market from JSON: the market holds commodity lists and an update time, and each
 * commodity keeps its prices, stock levels and two derived brackets. The bracket values are never
 * read from JSON. The Demand and Supply setters work them out from the quantity each time it
 * changes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EDDBInfo.Models.Spansh
{
    public class Market
    {
        /// <summary>
        /// Full path: market/commodities
        /// </summary>
        [JsonProperty("commodities")]
        public List<Commodity>? Commodities { get; set; }


        /// <summary>
        /// Full path: market/prohibitedCommodities
        /// </summary>
        [JsonProperty("prohibitedCommodities")]
        public List<string>? ProhibitedCommodities { get; set; }


        /// <summary>
        /// Full path: market/updateTime
        /// </summary>
        [JsonProperty("updateTime")]
        public DateTime UpdateTime { get; set; }

        public override int GetHashCode()
        {
            // The hash uses only the update time and the two list sizes, not the list contents, so
            // markets with different goods but equal counts hash alike.
            return HashCode.Combine(UpdateTime, Commodities?.Count ?? 0, ProhibitedCommodities?.Count ?? 0);
        }
        public override string ToString()
        {
            return $"Market: Commodities={Commodities?.Count ?? 0}, Prohibited={ProhibitedCommodities?.Count ?? 0}, Updated={UpdateTime.ToString()}";
        }
    }
    public class Commodity
    {
        /// <summary>
        /// These fields back Demand and Supply so that their setters can refresh the matching
        /// bracket on every change.
        /// </summary>
        private long bridgingDemandStore;
        private long bridgingSupplyStore;

        /// <summary>
        /// Full path: marketCommodity/buyPrice
        /// </summary>
        [JsonProperty("buyPrice")]
        public int BuyPrice { get; set; }


        /// <summary>
        /// Full path: marketCommodity/category
        /// </summary>
        [JsonProperty("category")]
        public string? Category { get; set; }


        /// <summary>
        /// Full path: marketCommodity/commodityId
        /// </summary>
        [JsonProperty("commodityId")]
        public long CommodityId { get; set; }


        /// <summary>
        /// Full path: marketCommodity/demand
        /// </summary>
        [JsonProperty("demand")]
        public long Demand
        {
            get => bridgingDemandStore;
            set
            {
                // DemandBracket starts at 0, which equals CalculateBracket(0). Recomputing only on
                // a change therefore keeps the bracket in line with Demand.
                if (bridgingDemandStore != value)
                {
                    DemandBracket = CalculateBracket(value);
                    bridgingDemandStore = value;
                }
            }
        }


        /// <summary>
        /// Calculated from demand.
        /// </summary>
        [JsonIgnore]
        public int DemandBracket { get; private set; }


        /// <summary>
        /// Full path: marketCommodity/name
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }


        /// <summary>
        /// Full path: marketCommodity/sellPrice
        /// </summary>
        [JsonProperty("sellPrice")]
        public int SellPrice { get; set; }


        /// <summary>
        /// Full path: marketCommodity/supply
        /// </summary>
        [JsonProperty("supply")]
        public long Supply
        {
            get => bridgingSupplyStore;
            set
            {
                if (bridgingSupplyStore != value)
                {
                    // This works the same as for Demand: the bracket is set before the stored
                    // quantity, and a repeated value leaves both unchanged.
                    SupplyBracket = CalculateBracket(value);
                    bridgingSupplyStore = value;
                }
            }
        }


        /// <summary>
        /// Calculated from supply.
        /// </summary>
        [JsonIgnore]
        public int SupplyBracket { get; private set; }


        /// <summary>
        /// Full path: marketCommodity/symbol
        /// </summary>
        [JsonProperty("symbol")]
        public string? Symbol { get; set; }

        private static int CalculateBracket(long quantity)
        {
            // This gives the order of magnitude, with the fraction cut off. For example, 1 to 9
            // gives 0, 10 to 99 gives 1, and 1500 gives 3, since log10 of 1500 is about 3.18. Zero
            // or negative quantities give 0 without calling Log10.
            return quantity > 0 ? (int)Math.Log10(quantity) : 0;
        }

        public override int GetHashCode()
        {
            // Only identity fields go into the hash. Prices and stock can change without changing
            // it.
            return HashCode.Combine(CommodityId, Name, Category, Symbol);
        }
        public override string ToString()
        {
            return $"Commodity: {Name ?? "<null>"} ({CommodityId.ToString() ?? "<no-id>"})";
        }
    }
}
