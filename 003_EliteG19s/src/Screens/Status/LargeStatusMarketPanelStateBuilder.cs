/*
 * Turns Spansh station data for the current system into immutable market snapshots and ranks trade
 * opportunities from them. Capture takes the docked station alone, or every station of a populated
 * system when not docked, and passes each one through CaptureStation and CaptureCommodities.
 * Duplicates are merged by identity key into one LargeStatusMarketContext. The Build methods then
 * read that context. Cargo sell opportunities match each held cargo item to the best-paying
 * station, while the top sell and buy lists group one commodity across stations and keep its best
 * price. Average prices come from a caller-supplied table or, in the overloads without one, from
 * the static EddbInfo table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.Memories;

namespace EliteG19s.Screens.Status
{
    /// <summary>
    /// Captures market facts from the current Spansh station and projects them into the existing large STATUS market box.
    /// </summary>
    public static class LargeStatusMarketPanelStateBuilder
    {
        /// <summary>
        /// Returns LargeStatusMarketContext.Empty whenever no usable market can be built, so
        /// callers get a non-null value on every path. When docked, only the closest station is
        /// considered; otherwise every non-null station of the system is captured and merged.
        /// </summary>
        public static LargeStatusMarketContext Capture(
            bool isDocked,
            StarSystem currentSystem,
            Station closestStation)
        {
            // Without a positive Id64 or a non-blank name the system counts as unknown, and
            // nothing is captured.
            if (!HasKnownSystemIdentity(currentSystem))
                return LargeStatusMarketContext.Empty;

            if (isDocked)
            {
                if (closestStation == null)
                    return LargeStatusMarketContext.Empty;

                // CaptureStation yields null when the station has no capturable commodities or no
                // identity key, so a docked station without a market gives an empty context rather
                // than falling back to the system's other stations.
                var station = CaptureStation(closestStation);
                if (station == null)
                    return LargeStatusMarketContext.Empty;

                return LargeStatusMarketContext.CreateStationContext(currentSystem, station);
            }

            // A null station list from the system is treated as empty, and null entries are
            // dropped before the population check so they never count as stations.
            var stations = (currentSystem.GetAllStations() ?? Enumerable.Empty<Station>())
                .Where(station => station != null)
                .ToList();
            // Any remaining station makes IsPopulatedSystem true, so this only rejects systems
            // with no stations and no settlement facts. A system with facts but no capturable
            // stations still ends up empty at the count check below.
            if (!IsPopulatedSystem(currentSystem, stations))
                return LargeStatusMarketContext.Empty;

            var capturedStations = CaptureStations(stations);
            if (capturedStations.Count == 0)
                return LargeStatusMarketContext.Empty;

            return LargeStatusMarketContext.CreateSystemContext(currentSystem, capturedStations);
        }

        /// <summary>
        /// A null memory passes null cargo, which the core overload turns into an empty list. This
        /// overload and the next one use the static EddbInfo averages instead of a provided table.
        /// </summary>
        public static IReadOnlyList<MarketCommoditySnapshot> BuildCargoSellOpportunities(
            LargeStatusMarketContext context,
            Memory memory)
        {
            return BuildCargoSellOpportunities(
                context,
                memory?.Cargo,
                averagePrices: null,
                useLegacyStaticAverage: true);
        }

        public static IReadOnlyList<MarketCommoditySnapshot> BuildCargoSellOpportunities(
            LargeStatusMarketContext context,
            IReadOnlyDictionary<string, CargoItem> cargo)
        {
            return BuildCargoSellOpportunities(
                context,
                cargo,
                averagePrices: null,
                useLegacyStaticAverage: true);
        }

        /// <summary>
        /// Uses the supplied averages with the static EddbInfo fallback switched off.
        /// </summary>
        public static IReadOnlyList<MarketCommoditySnapshot> BuildCargoSellOpportunities(
            LargeStatusMarketContext context,
            IReadOnlyDictionary<string, CargoItem> cargo,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices)
        {
            return BuildCargoSellOpportunities(
                context,
                cargo,
                averagePrices,
                useLegacyStaticAverage: false);
        }

        /// <summary>
        /// Produces at most one snapshot per cargo entry: the station paying the highest sell price
        /// among those with positive demand for it. Cargo with no such station is left out of the
        /// result.
        /// </summary>
        private static IReadOnlyList<MarketCommoditySnapshot> BuildCargoSellOpportunities(
            LargeStatusMarketContext context,
            IReadOnlyDictionary<string, CargoItem> cargo,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices,
            bool useLegacyStaticAverage)
        {
            if (context == null || context.IsEmpty || cargo == null || cargo.Count == 0)
                return Array.Empty<MarketCommoditySnapshot>();

            var opportunities = new List<MarketCommoditySnapshot>();

            foreach (var cargoEntry in cargo)
            {
                var cargoItem = cargoEntry.Value;
                // Null entries and non-positive quantities are skipped, so they never appear in
                // the result.
                if (cargoItem == null || cargoItem.Quantity <= 0)
                    continue;

                // The cargo item's own commodity name wins over the dictionary key. When both are
                // blank, the entry cannot be matched and is skipped.
                var cargoName = FirstNonBlank([cargoItem.CommodityName, cargoEntry.Key]);
                if (cargoName.Length == 0)
                    continue;

                // Collects every station's listing that matches either the cargo name or the raw
                // key, keeping the station alongside so the winner still knows where to sell.
                var candidates = context.Stations
                    .Where(station => station != null)
                    .SelectMany(station => station.Commodities
                        .Where(commodity => commodity != null &&
                            CommodityMatchesCargo(commodity, cargoName, cargoEntry.Key))
                        .Select(commodity => new MarketCommodityCandidate(station, commodity)))
                    .ToList();
                // The highest sell price wins. Equal prices go to the station
                // MarketStationComparer orders first: nearest known distance, then name, then id.
                var bestDemand = candidates
                    .Where(candidate => candidate.Commodity.Demand > 0 && candidate.Commodity.SellPrice > 0)
                    .OrderByDescending(candidate => candidate.Commodity.SellPrice)
                    .ThenBy(candidate => candidate.Station, MarketStationComparer.Instance)
                    .FirstOrDefault();

                if (bestDemand == null)
                    continue;

                var commodity = bestDemand.Commodity;
                var station = bestDemand.Station;
                var commodityId = (long?)commodity.CommodityId;
                // The galactic average shown is the sell average, searched by symbol, then name,
                // then the cargo name.
                var galacticAverage = FindAveragePrice(
                    averagePrices,
                    AveragePriceKind.Sell,
                    useLegacyStaticAverage,
                    commodity.Symbol,
                    commodity.Name,
                    cargoName);
                // The buy average is used only as a fallback cargo cost when the cargo item has no
                // usable purchase average of its own.
                var buyAverage = FindAveragePrice(
                    averagePrices,
                    AveragePriceKind.Buy,
                    useLegacyStaticAverage,
                    commodity.Symbol,
                    commodity.Name,
                    cargoName);
                // Example: an AverageValue of 0 with a buy average of 900 gives a cargo cost of
                // 900 and sets usesGalacticAverage. An AverageValue of 1000 is used as is, and the
                // flag stays false.
                var cargoAverage = IsPositiveFinite(cargoItem.AverageValue)
                    ? cargoItem.AverageValue
                    : (double?)buyAverage;
                var usesGalacticAverage = !IsPositiveFinite(cargoItem.AverageValue) && buyAverage.HasValue;
                var marketPrice = (long?)bestDemand.Commodity.SellPrice;
                // Profit is the per-unit margin times quantity: selling at 1200 with a cost of
                // 1000 and 10 units gives 2000. It stays null when no cost is known, and it can be
                // negative.
                var profit = marketPrice.HasValue && cargoAverage.HasValue
                    ? (marketPrice.Value - cargoAverage.Value) * cargoItem.Quantity
                    : (double?)null;

                // Cargo snapshots always mark the cost as estimated. The display name prefers the
                // market name, then the symbol, then the cargo name.
                opportunities.Add(new MarketCommoditySnapshot(
                    commodityId,
                    FirstNonBlank([commodity.Name, commodity.Symbol, cargoName]),
                    MarketActionKind.Sell,
                    marketPrice,
                    galacticAverage,
                    MarketPresentationNormalizer.CalculatePriceDelta(marketPrice, galacticAverage),
                    MarketPresentationNormalizer.CalculatePriceDeltaPercent(
                        marketPrice,
                        galacticAverage),
                    station.StationId,
                    station.Name,
                    station.DistanceToArrival,
                    commodity.Demand,
                    commodity.DemandLevel,
                    commodity.Supply,
                    commodity.SupplyLevel,
                    cargoItem.Quantity,
                    cargoAverage,
                    profit,
                    cargoAverageIsEstimated: true,
                    usesGalacticAverage: usesGalacticAverage,
                    canonicalKey: commodity.IdentityKey));
            }

            // Known positive profits come first, then larger profit, with a null profit ranked as
            // double.MinValue. Ties fall to unit margin, quantity, name and id, so equal inputs
            // always give the same order.
            return opportunities
                .OrderByDescending(opportunity => IsPositiveFinite(opportunity.EstimatedProfit))
                .ThenByDescending(opportunity => opportunity.EstimatedProfit ?? double.MinValue)
                .ThenByDescending(opportunity => CalculateUnitProfit(opportunity))
                .ThenByDescending(opportunity => opportunity.CargoQuantity)
                .ThenBy(opportunity => opportunity.CommodityName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(opportunity => opportunity.CommodityId ?? long.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Without an averages table these use the static EddbInfo averages; the overloads that
        /// take a table switch that fallback off.
        /// </summary>
        public static IReadOnlyList<MarketCommoditySnapshot> BuildTopSellOpportunities(
            LargeStatusMarketContext context)
        {
            return BuildTopMarketOpportunities(
                context,
                MarketActionKind.Sell,
                averagePrices: null,
                useLegacyStaticAverage: true);
        }

        public static IReadOnlyList<MarketCommoditySnapshot> BuildTopSellOpportunities(
            LargeStatusMarketContext context,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices)
        {
            return BuildTopMarketOpportunities(
                context,
                MarketActionKind.Sell,
                averagePrices,
                useLegacyStaticAverage: false);
        }

        public static IReadOnlyList<MarketCommoditySnapshot> BuildTopBuyOpportunities(
            LargeStatusMarketContext context)
        {
            return BuildTopMarketOpportunities(
                context,
                MarketActionKind.Buy,
                averagePrices: null,
                useLegacyStaticAverage: true);
        }

        public static IReadOnlyList<MarketCommoditySnapshot> BuildTopBuyOpportunities(
            LargeStatusMarketContext context,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices)
        {
            return BuildTopMarketOpportunities(
                context,
                MarketActionKind.Buy,
                averagePrices,
                useLegacyStaticAverage: false);
        }

        /// <summary>
        /// Builds one snapshot per distinct commodity across all stations, choosing the station
        /// with the best price for the action.
        /// </summary>
        private static IReadOnlyList<MarketCommoditySnapshot> BuildTopMarketOpportunities(
            LargeStatusMarketContext context,
            MarketActionKind action,
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices,
            bool useLegacyStaticAverage)
        {
            if (context == null || context.IsEmpty)
                return Array.Empty<MarketCommoditySnapshot>();

            // Groups are kept in first-seen order and matched on the first member's identity key,
            // so each group holds one commodity's qualifying listings from every station.
            var groupedCandidates = new List<List<MarketCommodityCandidate>>();
            foreach (var station in context.Stations)
            {
                if (station == null)
                    continue;

                foreach (var commodity in station.Commodities)
                {
                    // Selling needs positive demand and sell price; buying needs positive supply
                    // and buy price. Other listings never enter a group, so no group is ever
                    // empty.
                    if (!IsTopMarketCandidate(commodity, action))
                        continue;

                    var candidate = new MarketCommodityCandidate(station, commodity);
                    var group = groupedCandidates.FirstOrDefault(existing =>
                        existing.Count > 0 && CommodityMatches(existing[0].Commodity, commodity));
                    if (group == null)
                    {
                        group = new List<MarketCommodityCandidate>();
                        groupedCandidates.Add(group);
                    }

                    group.Add(candidate);
                }
            }

            var opportunities = new List<MarketCommoditySnapshot>(groupedCandidates.Count);
            foreach (var group in groupedCandidates)
            {
                // For selling the highest sell price wins, and for buying the lowest buy price.
                // Equal prices go to the nearer station via MarketStationComparer. First cannot
                // throw because every group has at least one candidate.
                var best = action == MarketActionKind.Sell
                    ? group.OrderByDescending(candidate => candidate.Commodity.SellPrice)
                        .ThenBy(candidate => candidate.Station, MarketStationComparer.Instance)
                        .First()
                    : group.OrderBy(candidate => candidate.Commodity.BuyPrice)
                        .ThenBy(candidate => candidate.Station, MarketStationComparer.Instance)
                        .First();
                var commodity = best.Commodity;
                // The average kind follows the action. Only the symbol and name are searched,
                // since there is no cargo name here.
                var galacticAverage = FindAveragePrice(
                    averagePrices,
                    action == MarketActionKind.Sell
                        ? AveragePriceKind.Sell
                        : AveragePriceKind.Buy,
                    useLegacyStaticAverage,
                    commodity.Symbol,
                    commodity.Name);
                var marketPrice = (long)(action == MarketActionKind.Sell
                    ? commodity.SellPrice
                    : commodity.BuyPrice);
                // Top-market snapshots carry no cargo: quantity 0, no cost, no profit, and
                // usesGalacticAverage false.
                opportunities.Add(new MarketCommoditySnapshot(
                    commodity.CommodityId,
                    FirstNonBlank([commodity.Name, commodity.Symbol]),
                    action,
                    marketPrice,
                    galacticAverage,
                    MarketPresentationNormalizer.CalculatePriceDelta(
                        marketPrice,
                        galacticAverage),
                    MarketPresentationNormalizer.CalculatePriceDeltaPercent(
                        marketPrice,
                        galacticAverage),
                    best.Station.StationId,
                    best.Station.Name,
                    best.Station.DistanceToArrival,
                    commodity.Demand,
                    commodity.DemandLevel,
                    commodity.Supply,
                    commodity.SupplyLevel,
                    0,
                    null,
                    null,
                    cargoAverageIsEstimated: true,
                    usesGalacticAverage: false,
                    canonicalKey: commodity.IdentityKey));
            }

            // Buy ranking puts rows with an average first, then those below average (a negative
            // delta), then the largest discount in credits and then in percent. After that come
            // the cheaper price, then name and id.
            if (action == MarketActionKind.Buy)
            {
                return opportunities
                    .OrderByDescending(opportunity => opportunity.GalacticAveragePrice.HasValue)
                    .ThenByDescending(opportunity => IsPositiveBuyDiscount(opportunity))
                    .ThenByDescending(opportunity => GetBuyDiscount(opportunity))
                    .ThenByDescending(opportunity => GetBuyDiscountPercent(opportunity))
                    .ThenBy(opportunity => opportunity.MarketPrice ?? long.MaxValue)
                    .ThenBy(opportunity => opportunity.CommodityName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(opportunity => opportunity.CommodityId ?? long.MaxValue)
                    .ToList();
            }

            // Sell ranking puts rows with an average first, then those with a positive delta, then
            // larger delta and percent, then higher price, then name and id. Missing values rank
            // as the minimum, so they fall below any known one.
            return opportunities
                .OrderByDescending(opportunity => opportunity.GalacticAveragePrice.HasValue)
                .ThenByDescending(opportunity => IsPositiveSellMargin(opportunity))
                .ThenByDescending(opportunity => opportunity.PriceDelta ?? long.MinValue)
                .ThenByDescending(opportunity => opportunity.PriceDeltaPercent ?? double.MinValue)
                .ThenByDescending(opportunity => opportunity.MarketPrice ?? long.MinValue)
                .ThenBy(opportunity => opportunity.CommodityName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(opportunity => opportunity.CommodityId ?? long.MaxValue)
                .ToList();
        }

        private static bool IsTopMarketCandidate(MarketCommodityObservation commodity, MarketActionKind action)
        {
            if (commodity == null)
                return false;

            return action == MarketActionKind.Sell
                ? commodity.Demand > 0 && commodity.SellPrice > 0
                : commodity.Supply > 0 && commodity.BuyPrice > 0;
        }

        private static bool IsPositiveSellMargin(MarketCommoditySnapshot opportunity)
        {
            return opportunity != null && opportunity.PriceDelta is > 0;
        }

        private static bool IsPositiveBuyDiscount(MarketCommoditySnapshot opportunity)
        {
            return opportunity != null && opportunity.PriceDelta is < 0;
        }

        /// <summary>
        /// Flips the delta's sign so bigger discounts sort higher: a delta of -150 gives 150 and
        /// +50 gives -50. A missing delta gives long.MinValue and sorts last.
        /// </summary>
        private static long GetBuyDiscount(MarketCommoditySnapshot opportunity)
        {
            return opportunity != null && opportunity.PriceDelta is < 0
                ? -(opportunity.PriceDelta ?? 0)
                : opportunity != null && opportunity.PriceDelta.HasValue
                    ? -opportunity.PriceDelta.Value
                    : long.MinValue;
        }

        /// <summary>
        /// Applies the same sign flip to the percentage; a missing percent becomes double.MinValue.
        /// </summary>
        private static double GetBuyDiscountPercent(MarketCommoditySnapshot opportunity)
        {
            return opportunity != null && opportunity.PriceDeltaPercent is < 0
                ? -(opportunity.PriceDeltaPercent ?? 0)
                : opportunity != null && opportunity.PriceDeltaPercent.HasValue
                    ? -opportunity.PriceDeltaPercent.Value
                    : double.MinValue;
        }

        /// <summary>
        /// Matches when the symbol or name equals either the resolved cargo name or the raw
        /// dictionary key after normalization. This covers cargo keyed by symbol as well as by
        /// display name.
        /// </summary>
        private static bool CommodityMatchesCargo(
            MarketCommodityObservation commodity,
            string cargoName,
            string cargoKey)
        {
            if (commodity == null)
                return false;

            return CommodityTextMatches(commodity.Symbol, cargoName) ||
                CommodityTextMatches(commodity.Symbol, cargoKey) ||
                CommodityTextMatches(commodity.Name, cargoName) ||
                CommodityTextMatches(commodity.Name, cargoKey);
        }

        private static bool CommodityTextMatches(string first, string second)
        {
            return !string.IsNullOrEmpty(first) &&
                !string.IsNullOrEmpty(second) &&
                string.Equals(
                    NormalizeCommodityText(first),
                    NormalizeCommodityText(second),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased invariantly, so spacing, punctuation and case
        /// do not matter: "Liquid Oxygen" and "liquid-oxygen" both become "LIQUIDOXYGEN".
        /// </summary>
        private static string NormalizeCommodityText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            var trimmed = value.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var character = trimmed[i];
                if (char.IsLetterOrDigit(character))
                    builder.Append(char.ToUpperInvariant(character));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Walks the names in order and returns the first positive average found, so earlier names
        /// take priority. For each name, the provided table is tried through
        /// CommodityTickerDataPolicy.ResolveAveragePrice first. The static EddbInfo value comes
        /// next, only when the flag is set, and only if it is positive.
        /// </summary>
        private static long? FindAveragePrice(
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices,
            AveragePriceKind kind,
            bool useLegacyStaticAverage,
            params string[] names)
        {
            foreach (var name in names ?? Array.Empty<string>())
            {
                var average = CommodityTickerDataPolicy.ResolveAveragePrice(
                    candidateName => FindProvidedAveragePrice(averagePrices, kind, candidateName),
                    [name]);
                if (average != null)
                    return average;

                if (useLegacyStaticAverage)
                {
                    int? normalizedAverage = EddbInfo.GetGalacticAveragePrice(
                        NormalizeDisplayText(name));
                    if (normalizedAverage is > 0)
                        return normalizedAverage.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up the table by the CommodityNameNormalizer form of the name. A missing table,
        /// blank key, missing entry or non-positive price all give null.
        /// </summary>
        private static long? FindProvidedAveragePrice(
            IReadOnlyDictionary<string, CommodityAveragePrice> averagePrices,
            AveragePriceKind kind,
            string name)
        {
            var normalized = CommodityNameNormalizer.Normalize(name);
            if (averagePrices == null ||
                string.IsNullOrEmpty(normalized) ||
                !averagePrices.TryGetValue(normalized, out var average))
            {
                return null;
            }

            var value = kind == AveragePriceKind.Sell ? average.AverageSellPrice : average.AverageBuyPrice;
            return value is > 0 ? value : null;
        }

        /// <summary>
        /// Per-unit margin used as a tie-breaker. Rows lacking a price or cost get double.MinValue,
        /// so they sort last under descending order.
        /// </summary>
        private static double CalculateUnitProfit(MarketCommoditySnapshot opportunity)
        {
            return opportunity == null ||
                opportunity.MarketPrice == null ||
                opportunity.CargoAverageCost == null
                    ? double.MinValue
                    : opportunity.MarketPrice.Value - opportunity.CargoAverageCost.Value;
        }

        /// <summary>
        /// Rejects null, zero, negative, NaN and infinite values. It decides whether a cargo
        /// average or profit counts as known.
        /// </summary>
        private static bool IsPositiveFinite(double? value)
        {
            return value is > 0 && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);
        }

        private static bool HasKnownSystemIdentity(StarSystem system)
        {
            return system != null && (system.Id64 > 0 || !string.IsNullOrWhiteSpace(system.Name));
        }

        /// <summary>
        /// True when the system reports any settlement fact (positive population, government,
        /// economy, security or a non-null faction), or when at least one station is passed in. A
        /// null or empty station collection relies on the facts alone.
        /// </summary>
        internal static bool IsPopulatedSystem(
            StarSystem system,
            IReadOnlyCollection<Station> stations)
        {
            if (system == null)
                return false;

            var hasSettlementFacts = system.Population.GetValueOrDefault() > 0 ||
                !string.IsNullOrWhiteSpace(system.Government) ||
                !string.IsNullOrWhiteSpace(system.PrimaryEconomy) ||
                !string.IsNullOrWhiteSpace(system.Security) ||
                (system.Factions?.Any(faction => faction != null) ?? false);
            var hasSettlementStation = stations?.Count > 0;
            return hasSettlementFacts || hasSettlementStation;
        }

        /// <summary>
        /// Merges stations that share an identity key, compared case-insensitively. The result is
        /// sorted by name, then id with missing ids last, then key.
        /// </summary>
        private static IReadOnlyList<MarketStationSnapshot> CaptureStations(
            IEnumerable<Station> sourceStations)
        {
            var byKey = new Dictionary<string, MarketStationSnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (var station in sourceStations ?? Enumerable.Empty<Station>())
            {
                // Stations with no commodities or no identity are dropped here rather than stored
                // as empty entries.
                var snapshot = CaptureStation(station);
                if (snapshot == null)
                    continue;

                if (byKey.TryGetValue(snapshot.IdentityKey, out var existing))
                    byKey[snapshot.IdentityKey] = MergeStations(existing, snapshot);
                else
                    byKey.Add(snapshot.IdentityKey, snapshot);
            }

            return byKey.Values
                .OrderBy(station => station.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(station => station.StationId ?? long.MaxValue)
                .ThenBy(station => station.IdentityKey, StringComparer.Ordinal)
                .ToList();
        }

        private static MarketStationSnapshot CaptureStation(Station station)
        {
            if (station == null)
                return null;

            // A missing market or commodity list is passed on as null. A station left with no
            // commodities is not captured at all.
            var commodities = CaptureCommodities(station.Market?.Commodities);
            if (commodities.Count == 0)
                return null;

            var name = GetStationDisplayName(station);
            var identityKey = CreateStationIdentityKey(station, name);
            if (identityKey == null)
                return null;

            // Non-positive ids become null, so they sort and merge as unknown.
            var stationId = station.Id > 0 ? station.Id : (long?)null;
            return new MarketStationSnapshot(
                identityKey,
                stationId,
                name,
                NormalizeDistance(station.DistanceToArrival),
                commodities);
        }

        /// <summary>
        /// Listings pass through CommodityTickerDataPolicy.NormalizeForMarket, and duplicates with
        /// the same identity key are folded together by MergeCommodities. The result is sorted by
        /// key with ordinal comparison, so its order does not depend on input order.
        /// </summary>
        private static IReadOnlyList<MarketCommodityObservation> CaptureCommodities(
            IEnumerable<Commodity> sourceCommodities)
        {
            var byKey = new List<MarketCommodityObservation>();
            foreach (var sourceCommodity in CommodityTickerDataPolicy.NormalizeForMarket(sourceCommodities))
            {
                var commodity = CaptureCommodity(sourceCommodity);
                if (commodity == null)
                    continue;

                var existingIndex = byKey.FindIndex(existing => CommodityMatches(existing, commodity));
                if (existingIndex >= 0)
                    byKey[existingIndex] = MergeCommodities(byKey[existingIndex], commodity);
                else
                    byKey.Add(commodity);
            }

            return byKey
                .OrderBy(commodity => commodity.IdentityKey, StringComparer.Ordinal)
                .ToList();
        }

        private static MarketCommodityObservation CaptureCommodity(Commodity commodity)
        {
            // Listings without a positive CommodityId or a canonical key are dropped.
            if (commodity == null || commodity.CommodityId <= 0)
                return null;

            var canonicalKey = CommodityTickerDataPolicy.GetCanonicalKey(commodity);
            if (canonicalKey == null)
                return null;

            // Symbols are trimmed and lower-cased. The name falls back from the listing's own name
            // to the CommodityManager catalog name for that symbol, then to the symbol itself.
            var symbol = NormalizeSymbol(commodity.Symbol);
            string catalogName;
            var name = FirstNonBlank([
                commodity.Name,
                CommodityManager.TryGetCommodityNameBySymbol(symbol, out catalogName) ? catalogName : null,
                symbol]);
            return new MarketCommodityObservation(
                canonicalKey,
                commodity.CommodityId,
                symbol,
                name,
                commodity.BuyPrice,
                commodity.SellPrice,
                commodity.Demand,
                commodity.Supply);
        }

        /// <summary>
        /// Keeps the first snapshot's key, plus its id and name when present, and takes the nearer
        /// of the two distances. Commodities are merged per identity key and re-sorted, matching
        /// the order CaptureCommodities produces.
        /// </summary>
        private static MarketStationSnapshot MergeStations(
            MarketStationSnapshot existing,
            MarketStationSnapshot candidate)
        {
            var commodities = new List<MarketCommodityObservation>(existing.Commodities);
            foreach (var commodity in candidate.Commodities)
            {
                var existingIndex = commodities.FindIndex(previous => CommodityMatches(previous, commodity));
                if (existingIndex >= 0)
                    commodities[existingIndex] = MergeCommodities(commodities[existingIndex], commodity);
                else
                    commodities.Add(commodity);
            }

            return new MarketStationSnapshot(
                existing.IdentityKey,
                existing.StationId ?? candidate.StationId,
                FirstNonBlank([existing.Name, candidate.Name]),
                SelectNearestDistance(existing.DistanceToArrival, candidate.DistanceToArrival),
                commodities
                    .OrderBy(commodity => commodity.IdentityKey, StringComparer.Ordinal)
                    .ToList());
        }

        /// <summary>
        /// Combines two listings of one commodity optimistically: the lowest positive buy price and
        /// the highest sell price, demand and supply. Example: buy prices 0 and 500 give 500, and
        /// 400 and 500 give 400; sell prices 300 and 350 give 350.
        /// </summary>
        private static MarketCommodityObservation MergeCommodities(
            MarketCommodityObservation existing,
            MarketCommodityObservation candidate)
        {
            return new MarketCommodityObservation(
                existing.IdentityKey,
                existing.CommodityId > 0 ? existing.CommodityId : candidate.CommodityId,
                FirstNonBlank([existing.Symbol, candidate.Symbol]),
                FirstNonBlank([existing.Name, candidate.Name]),
                SelectLowestPositive(existing.BuyPrice, candidate.BuyPrice),
                Math.Max(existing.SellPrice, candidate.SellPrice),
                Math.Max(existing.Demand, candidate.Demand),
                Math.Max(existing.Supply, candidate.Supply));
        }

        private static bool CommodityMatches(
            MarketCommodityObservation first,
            MarketCommodityObservation second)
        {
            return first != null &&
                second != null &&
                string.Equals(first.IdentityKey, second.IdentityKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// A zero or negative value counts as no price. Both positive gives the smaller, one
        /// positive gives that one, and neither gives 0.
        /// </summary>
        private static int SelectLowestPositive(int first, int second)
        {
            if (first > 0 && second > 0)
                return Math.Min(first, second);

            return first > 0 ? first : second > 0 ? second : 0;
        }

        /// <summary>
        /// A missing distance never hides a known one; two known distances give the smaller.
        /// </summary>
        private static double? SelectNearestDistance(double? first, double? second)
        {
            if (!first.HasValue)
                return second;
            if (!second.HasValue)
                return first;

            return Math.Min(first.Value, second.Value);
        }

        /// <summary>
        /// A positive station id gives a key such as station:123. Otherwise the trimmed,
        /// upper-cased display name is used under a name: prefix, so the two kinds of key cannot
        /// collide. Null means the station has no identity and is dropped.
        /// </summary>
        private static string CreateStationIdentityKey(Station station, string displayName)
        {
            if (station?.Id > 0)
                return "station:" + station.Id;

            var normalizedName = NormalizeIdentityText(displayName);
            return normalizedName.Length > 0
                ? "name:" + normalizedName
                : null;
        }

        private static string NormalizeSymbol(string value)
        {
            return NormalizeDisplayText(value).ToLowerInvariant();
        }

        /// <summary>
        /// Picks the first non-blank of the display, real, carrier and plain names, trimmed; the
        /// result is empty when all are blank.
        /// </summary>
        private static string GetStationDisplayName(Station station)
        {
            return FirstNonBlank(new[]
            {
                station.DisplayName,
                station.RealName,
                station.CarrierName,
                station.Name
            });
        }

        /// <summary>
        /// Returns the first value that is non-empty after trimming, in trimmed form, or an empty
        /// string; callers test Length rather than null.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            foreach (var value in values)
            {
                var normalized = NormalizeDisplayText(value);
                if (normalized.Length > 0)
                    return normalized;
            }

            return string.Empty;
        }

        private static string NormalizeDisplayText(string value)
        {
            return value?.Trim() ?? string.Empty;
        }

        private static string NormalizeIdentityText(string value)
        {
            return NormalizeDisplayText(value).ToUpperInvariant();
        }

        /// <summary>
        /// Negative, NaN and infinite distances become null, so the comparer treats them as
        /// unknown.
        /// </summary>
        private static double? NormalizeDistance(double? distance)
        {
            return distance.HasValue &&
                distance.Value >= 0 &&
                !double.IsNaN(distance.Value) &&
                !double.IsInfinity(distance.Value)
                    ? distance
                    : null;
        }

        /// <summary>
        /// Pairs a commodity listing with the station it came from, so the winning listing keeps
        /// its station's id, name and distance.
        /// </summary>
        private sealed class MarketCommodityCandidate
        {
            public MarketCommodityCandidate(
                MarketStationSnapshot station,
                MarketCommodityObservation commodity)
            {
                Station = station;
                Commodity = commodity;
            }

            public MarketStationSnapshot Station { get; }
            public MarketCommodityObservation Commodity { get; }
        }

        /// <summary>
        /// Orders stations nearest first, with a known distance before an unknown one, then by
        /// case-insensitive name, then by StationId, where Nullable.Compare puts a null id first.
        /// Null stations sort after all others.
        /// </summary>
        private sealed class MarketStationComparer : IComparer<MarketStationSnapshot>
        {
            public static MarketStationComparer Instance { get; } = new();

            public int Compare(MarketStationSnapshot first, MarketStationSnapshot second)
            {
                if (ReferenceEquals(first, second))
                    return 0;
                if (first == null)
                    return 1;
                if (second == null)
                    return -1;

                var distanceComparison = CompareDistance(first.DistanceToArrival, second.DistanceToArrival);
                if (distanceComparison != 0)
                    return distanceComparison;

                var nameComparison = StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name);
                return nameComparison == 0
                    ? Nullable.Compare(first.StationId, second.StationId)
                    : nameComparison;
            }

            private static int CompareDistance(double? first, double? second)
            {
                if (first.HasValue && second.HasValue)
                    return first.Value.CompareTo(second.Value);
                return first.HasValue ? -1 : second.HasValue ? 1 : 0;
            }
        }

        /// <summary>
        /// Selects whether FindProvidedAveragePrice reads AverageBuyPrice or AverageSellPrice.
        /// </summary>
        private enum AveragePriceKind
        {
            Buy,
            Sell
        }
    }
}
