/*
 * Loads a JSON seed of commodity average prices into the LiteDB store, but only when the file
 * differs from what the last import recorded. The path comes from the caller or from a lookup that
 * prefers the per-user application-data folder over the application folder. The seed is parsed and
 * checked for usable rows, then compared against the stored metadata record. Only then is the full
 * set handed to MemoryManager.ReplaceCommodityAveragePrices, along with the file's size and write
 * time. That call must run after the skip check, because the check reads the metadata that the
 * previous replacement stored.
 */
namespace EliteG19s.Memories
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using LiteDB;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class CommodityAveragePriceImporter
    {
        internal const string DefaultFileName = "commodity_average_prices.json";
        /// <summary>
        /// Recorded as the source when the seed itself names none.
        /// </summary>
        internal const string DefaultSourceUrl = "https://api.ardent-insight.com/v2/commodities";

        /// <summary>
        /// Convenience entry that uses the default seed location; a missing file makes the inner
        /// overload return false.
        /// </summary>
        internal static bool ImportIfNeeded(MemoryManager memoryManager, ISplashScreen splash)
        {
            if (memoryManager == null)
            {
                throw new ArgumentNullException(nameof(memoryManager));
            }

            return ImportIfNeeded(
                memoryManager,
                ResolveDefaultSeedPath(),
                splash);
        }

        /// <summary>
        /// Both directories can be overridden for testing other locations. When neither candidate
        /// exists, it returns the application-data path anyway, so callers get a definite path
        /// whose absence they detect themselves.
        /// </summary>
        internal static string ResolveDefaultSeedPath(
            string appDataDirectory = null,
            string applicationBaseDirectory = null)
        {
            appDataDirectory ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EliteG19s");

            applicationBaseDirectory ??= AppContext.BaseDirectory;

            var appDataCandidate = Path.Combine(
                appDataDirectory,
                DefaultFileName);

            if (File.Exists(appDataCandidate))
            {
                return appDataCandidate;
            }

            var applicationDirectoryCandidate = Path.Combine(
                applicationBaseDirectory,
                DefaultFileName);

            return File.Exists(applicationDirectoryCandidate)
                ? applicationDirectoryCandidate
                : appDataCandidate;
        }

        /// <summary>
        /// Returns true only when rows were replaced. It returns false for a missing file or an
        /// unchanged import, and throws InvalidDataException when the seed has no usable rows or is
        /// neither a JSON object nor an array.
        /// </summary>
        internal static bool ImportIfNeeded(
            MemoryManager memoryManager,
            string seedPath,
            ISplashScreen splash = null)
        {
            if (memoryManager == null)
            {
                throw new ArgumentNullException(nameof(memoryManager));
            }

            if (string.IsNullOrWhiteSpace(seedPath) || !File.Exists(seedPath))
            {
                return false;
            }

            var fileInfo = new FileInfo(seedPath);
            DateTime fileWriteUtc = fileInfo.LastWriteTimeUtc;
            CommodityAveragePriceSeed seed = ReadSeed(seedPath, fileWriteUtc);
            List<CommodityAveragePrice> commodities = seed.Commodities ?? [];
            if (!commodities.Any(IsUsableRow))
            {
                throw new InvalidDataException(
                    $"Commodity average-price seed contains no usable rows: {seedPath}");
            }

            // Counts distinct normalized names, so rows named "Tritium" and "tritium" count once;
            // this must match what the store holds for the skip check to pass.
            int expectedRecordCount = commodities
                .Where(IsUsableRow)
                .Select(row => CommodityNameNormalizer.Normalize(row.CommodityName))
                .Distinct(StringComparer.Ordinal)
                .Count();
            // A bare array seed gets the file write time here via ReadSeed, so re-saving such a
            // file with a newer timestamp is enough to trigger a reimport.
            DateTime dataTimestampUtc = seed.DownloadedAtUtc.HasValue
                ? CommodityNameNormalizer.ToUtc(seed.DownloadedAtUtc.Value)
                : fileWriteUtc;

            // This database handle is disposed when the block ends, which happens before
            // ReplaceCommodityAveragePrices runs.
            using (var db = new LiteDatabase(memoryManager.dbPath))
            {
                ILiteCollection<CommodityAveragePrice> collection =
                    db.GetCollection<CommodityAveragePrice>(
                        "commodity_average_prices");
                ILiteCollection<CommodityAveragePriceMeta> metaCollection =
                    db.GetCollection<CommodityAveragePriceMeta>(
                        "commodity_average_prices_meta");
                CommodityAveragePriceMeta current = metaCollection.FindById(new BsonValue("lastImport"));
                // Skips only if every condition holds: a prior import record exists, the
                // collection is not empty and the stored timestamp is not older. The file length
                // must also match, and the stored count must equal both the expected distinct
                // count and the actual collection size. Any change in size, row count or newer
                // download time forces a full replacement.
                if (current != null
                    && collection.Count() > 0
                    && current.DataTimestampUtc >= dataTimestampUtc
                    && current.SourceFileLength == fileInfo.Length
                    && current.RecordCount == expectedRecordCount
                    && collection.Count() == current.RecordCount)
                {
                    return false;
                }
            }

            splash?.UpdateStatus("Importing commodity average prices...");

            DateTime? sourceLatestTimestampUtc = seed.SourceLatestTimestampUtc;
            // Falls back to the newest row timestamp, converted to UTC; null rows and rows without
            // timestamps are ignored, and if none remain the value stays null.
            if (!sourceLatestTimestampUtc.HasValue)
            {
                DateTime[] rowTimestamps = commodities
                    .Where(row => row?.SourceTimestampUtc != null)
                    .Select(row => CommodityNameNormalizer.ToUtc(row.SourceTimestampUtc.Value))
                    .ToArray();
                if (rowTimestamps.Length > 0)
                {
                    sourceLatestTimestampUtc = rowTimestamps.Max();
                }
            }

            // The complete parsed list is passed on, including rows that IsUsableRow rejected.
            memoryManager.ReplaceCommodityAveragePrices(
                commodities,
                dataTimestampUtc,
                sourceLatestTimestampUtc,
                string.IsNullOrWhiteSpace(seed.SourceUrl)
                    ? DefaultSourceUrl
                    : seed.SourceUrl,
                fileInfo.Length,
                fileWriteUtc.Ticks);

            splash?.UpdateStatus("Importing commodity average prices... 100%");
            // The logged count is read from the manager after replacement, not from the seed.
            Trace.TraceInformation(
                "Imported " +
                $"{memoryManager.CommodityAveragePrices.Count} commodity average prices " +
                $"from {seedPath}; data timestamp={dataTimestampUtc:O}.");

            return true;
        }

        /// <summary>
        /// Malformed JSON fails inside JToken.Parse, and that exception propagates to the caller.
        /// </summary>
        private static CommodityAveragePriceSeed ReadSeed(
            string seedPath,
            DateTime fileWriteUtc)
        {
            string json = File.ReadAllText(seedPath);
            JToken root = JToken.Parse(json);

            // An array seed has no download time of its own, so the file write time stands in as
            // the data timestamp.
            if (root.Type == JTokenType.Array)
            {
                return new CommodityAveragePriceSeed
                {
                    DownloadedAtUtc = fileWriteUtc,
                    Commodities = root.ToObject<List<CommodityAveragePrice>>()
                };
            }

            // Scalars such as a string or number at the root are rejected.
            if (root.Type != JTokenType.Object)
            {
                throw new InvalidDataException(
                    $"Commodity average-price seed must be a JSON object or array: {seedPath}");
            }

            return root.ToObject<CommodityAveragePriceSeed>(
                       Newtonsoft.Json.JsonSerializer.CreateDefault())
                   ?? throw new InvalidDataException(
                       $"Commodity average-price seed is empty: {seedPath}");
        }

        /// <summary>
        /// A row counts when it is not null, its name normalizes to a non-empty key and at least
        /// one price is above zero. Buy null with sell 120 passes; both 0 fails; a name of "--"
        /// fails.
        /// </summary>
        private static bool IsUsableRow(CommodityAveragePrice row)
        {
            return row != null
                   && !string.IsNullOrEmpty(
                       CommodityNameNormalizer.Normalize(row.CommodityName))
                   && ((row.AverageBuyPrice.GetValueOrDefault() > 0)
                       || (row.AverageSellPrice.GetValueOrDefault() > 0));
        }
    }
}
