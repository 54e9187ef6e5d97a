/*
 * Moves legacy data into the LiteDB database named by the MemoryManager and reports progress to an
 * optional splash screen. ConvertHistoricalEvents removes old caches and imports populated-system
 * coordinates and commodity prices. Unless scans_meta holds a "converted" marker, it then collects
 * scan, signal and docking events from the legacy memory JSON and recent journal history, and
 * passes each kind to a Save…Bulk helper that upserts them in chunks of 100 under composite string
 * keys. ConvertMusic separately imports a legacy music.json and then renames it.
 */
using EliteG19s.Music;
using EliteG19s.Utilities;
using EliteJournalReader;
using EliteJournalReader.Events;
using HtmlAgilityPack;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using static EliteG19s.Memories.MemoryManager;

namespace EliteG19s.Memories
{
    /// <summary>
    /// Holds no state of its own: every method receives the MemoryManager or a connection string
    /// and opens each LiteDatabase in a using block, so no database handle outlives the step that
    /// opened it.
    /// </summary>
    public static class MemoryConverter
    {
        /// <summary>
        /// Forwards to CommodityAveragePriceImporter with an explicit JSON path; the bool is
        /// whatever the importer returns.
        /// </summary>
        internal static bool ImportCommodityAveragePricesIfNeeded(MemoryManager memoryManager, string jsonPath, ISplashScreen splash)
        {
            return CommodityAveragePriceImporter.ImportIfNeeded(memoryManager, jsonPath, splash);
        }

        /// <summary>
        /// Same forwarding without a path; this is the overload ConvertHistoricalEvents calls, and
        /// it discards the result.
        /// </summary>
        internal static bool ImportCommodityAveragePricesIfNeeded(MemoryManager memoryManager, ISplashScreen splash)
        {
            return CommodityAveragePriceImporter.ImportIfNeeded(memoryManager, splash);
        }

        /// <summary>
        /// Startup migration entry point. Each cleanup and import step has its own try/catch, so a
        /// failure is logged and the next step still runs. Only the historical-event conversion is
        /// gated by the scans_meta marker; cache cleanup and the two imports run on every call, and
        /// the populated-systems import checks its own metadata to decide whether there is work.
        /// </summary>
        public static void ConvertHistoricalEvents(MemoryManager mm, JournalWatcher jw, ISplashScreen splash)
        {
            try
            {
                // Remove old cache folders (EDSM and Spansh) as we now rely on the new database-backed caches
                try
                {
                    // Old cache folders are looked for in the directory that contains memoryPath;
                    // Directory.Delete with true removes them with all their contents, and any IO
                    // or permission error only logs a warning below.
                    var memoryPathDir = Path.GetDirectoryName(mm.memoryPath);
                    var edsmFolder = Path.Combine(memoryPathDir, "edsm_cache");
                    if (Directory.Exists(edsmFolder))
                    {
                        Trace.TraceInformation($"Deleting old EDSM cache: {edsmFolder}");
                        Directory.Delete(edsmFolder, true);
                    }

                    var spanshFolder = Path.Combine(memoryPathDir, "spansh_cache");
                    if (Directory.Exists(spanshFolder))
                    {
                        Trace.TraceInformation($"Deleting old Spansh cache: {spanshFolder}");
                        Directory.Delete(spanshFolder, true);
                    }
                }
                catch (Exception delEx)
                {
                    Trace.TraceWarning($"Failed to delete old cache folders: {delEx.Message}");
                }

                // Drop old cache collections that are no longer used, they will be replaced
                // by the new `starsystems` and `nearby_starsystems` collections.
                try
                {
                    // LiteDB creates the database file on open if it is missing, so after this
                    // step the marker record read further down, rather than the file's existence,
                    // decides whether conversion runs.
                    using (var db = new LiteDatabase(mm.dbPath))
                    {
                        if (db.CollectionExists("cache"))
                        {
                            Trace.TraceInformation("Dropping old 'cache' collection (migrating to 'starsystems')");
                            db.DropCollection("cache");
                        }

                        if (db.CollectionExists("nearby_cache"))
                        {
                            Trace.TraceInformation("Dropping old 'nearby_cache' collection (migrating to 'nearby_starsystems')");
                            db.DropCollection("nearby_cache");
                        }
                    }
                }
                catch (Exception dropEx)
                {
                    Trace.TraceWarning($"Failed to drop old cache collections: {dropEx.Message}");
                }

                // One-shot: import populated system coordinates if the CSV is newer than last import
                try
                {
                    // A failed import leaves its metadata record unwritten, so it is attempted
                    // again on the next start; the error only skips this one step.
                    ImportPopulatedSystemsIfNeeded(mm, splash);
                }
                catch (Exception impEx)
                {
                    Trace.TraceError($"Error importing populated systems: {impEx.Message}");
                    Trace.TraceInformation(impEx.ToString());
                }

                try
                {
                    ImportCommodityAveragePricesIfNeeded(mm, splash);
                }
                catch (Exception impEx)
                {
                    Trace.TraceError($"Error importing commodity average prices: {impEx.Message}");
                    Trace.TraceInformation(impEx.ToString());
                }

                // The marker is read only when the file exists; with no file there can be no
                // record, so conversion runs straight away.
                bool dbExists = File.Exists(mm.dbPath.Filename);

                // Check scans_meta to determine whether previous conversion fully completed.
                if (dbExists)
                {
                    try
                    {
                        using (var dbCheck = new LiteDatabase(mm.dbPath))
                        {
                            var metaCol = dbCheck.GetCollection<ScansMeta>("scans_meta");
                            var metaRec = metaCol.FindById("converted");
                            // A record whose ConvertedTicks is zero or less counts as not
                            // converted, so the work below runs again.
                            if (metaRec != null && metaRec.ConvertedTicks > 0)
                            {
                                // Conversion already completed previously; nothing to do.
                                return;
                            }
                        }
                    }
                    catch (Exception metaEx)
                    {
                        // If the marker can't be read, conversion proceeds; the keyed upserts
                        // below rewrite the same records on a repeat run instead of adding
                        // duplicates.
                        Trace.TraceError($"Error checking scans_meta for conversion state: {metaEx.Message}");
                    }
                }

                Trace.TraceWarning("Converting memory.json and old journal entries to LiteDB database. This will take a few seconds.");

                // Update splash with conversion status if splash is available
                if (splash != null)
                    splash.UpdateStatus("Updating database, please wait...");

                // Legacy memories are converted first, one at a time, and an exception in one is
                // logged without stopping the others. Journal scans and barycentre scans saved
                // afterwards use the same keys, with scans subject to the detail check in
                // SaveScanEventsBulk.
                foreach (var mem in mm.memories.Values)
                {
                    try
                    {
                        ConvertMemory(mm, mem);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Error converting memory to LiteDB: {ex.GetErrorMessage()}");
                        Trace.TraceInformation(ex.StackTrace);
                    }
                }


                // Without a journal watcher the method returns before the marker is written, so
                // the legacy-memory conversion above repeats on the next start; the finally block
                // still releases the legacy JSON.
                if (jw == null)
                    return;
                // Events at or after this cutoff are kept, and so is any event whose timestamp
                // can't be read; a scan from seven months ago is dropped, one from five months ago
                // is kept.
                var sixMonthsAgo = DateTime.UtcNow.AddMonths(-6);
                // Only these five event types are requested. The callback shows retrieval as the
                // first third of the bar, so a progress value of 0.5 appears as 17%.
                var toConvert = jw.RetrieveHistoricalEvents(
                    (progress) =>
                    {
                        if (splash != null)
                        {
                            splash.UpdateStatus($"Updating database, please wait... {(progress / 3):P0}");
                        }
                    },
                    "Scan", "ScanBarycentre", "FSSBodySignals",
                    "SAASignalsFound", "Docked")
                    .Where(
                        evt => !EventTimestampHelper.TryGetTimestamp(evt, out DateTime ts)
                            || ts >= sixMonthsAgo)
                    ;

                // total sizes the sorting progress below; when it is zero the loop body never
                // runs, so the division by it is never evaluated.
                int total = toConvert.Count();
                int convertedCount = 0;

                // One list per event type; each is handed to its bulk helper only after sorting,
                // so the saves happen type by type.
                var scansToSave = new List<ScanEvent.ScanEventArgs>();
                var barycenterScansToSave = new List<ScanBaryCentreEvent.ScanBaryCentreEventArgs>();
                var fssBodySignalsToSave = new List<FSSBodySignalsEvent.FSSBodySignalsEventArgs>();
                var saaSignalsToSave = new List<SAASignalsFoundEvent.SAASignalsFoundEventArgs>();
                var dockedToSave = new List<DockedEvent.DockedEventArgs>();

                foreach (var item in toConvert)
                {
                    // Sorting fills the bar from 33% to about 66%. With 300 events, the 151st item
                    // shows 0.33 + 150/300/3 = 0.497, about 50%; because of the post-increment the
                    // first item shows 33%.
                    splash?.UpdateStatus($"Updating database, please wait... {((0.33d) + (convertedCount++ / (double)total / 3d)):P0}");

                    // Items are sorted by runtime type; anything matching none of the five types
                    // is ignored.
                    if (item is ScanEvent.ScanEventArgs scan)
                        scansToSave.Add(scan);
                    else if (item is ScanBaryCentreEvent.ScanBaryCentreEventArgs barycenterScan)
                        barycenterScansToSave.Add(barycenterScan);
                    else if (item is FSSBodySignalsEvent.FSSBodySignalsEventArgs fssBodySignalsEvent)
                        fssBodySignalsToSave.Add(fssBodySignalsEvent);
                    else if (item is SAASignalsFoundEvent.SAASignalsFoundEventArgs saaSignalsFoundEvent)
                        saaSignalsToSave.Add(saaSignalsFoundEvent);
                    else if (item is DockedEvent.DockedEventArgs dockedEvent)
                        dockedToSave.Add(dockedEvent);
                }

                // Perform bulk upserts in a transaction for speed during
                // this one-time conversion. Guard with a try/catch so that
                // failures here don't prevent remaining operations.
                try
                {
                    // Each helper gets a fixed band of the bar: 67–80% for scans, then 80–88,
                    // 88–94, 94–99 and 99–100. An empty list is skipped and its band is never
                    // shown.
                    if (scansToSave.Count > 0)
                        SaveScanEventsBulk(mm.dbPath, scansToSave, splash, 0.67, 0.80);

                    if (barycenterScansToSave.Count > 0)
                        SaveScanBaryCentreEventsBulk(mm.dbPath, barycenterScansToSave, splash, 0.80, 0.88);

                    if (fssBodySignalsToSave.Count > 0)
                        SaveFSSBodySignalsEventsBulk(mm.dbPath, fssBodySignalsToSave, splash, 0.88, 0.94);

                    if (saaSignalsToSave.Count > 0)
                        SaveSAASignalsFoundEventsBulk(mm.dbPath, saaSignalsToSave, splash, 0.94, 0.99);

                    if (dockedToSave.Count > 0)
                        SaveDockedEventsBulk(mm.dbPath, dockedToSave, splash, 0.99, 1.0);

                    if (splash != null)
                    {
                        splash.UpdateStatus("Updating database, please wait... 100%");
                    }
                }
                catch (Exception bulkEx)
                {
                    // An exception here skips the remaining bulk saves but is only logged, and the
                    // marker below is still written.
                    Trace.TraceError($"Error during bulk import of historical events: {bulkEx.Message}");
                }

                // Record that conversion completed successfully so we don't
                // repeat this work on future startups.
                try
                {
                    using (var dbWrite = new LiteDatabase(mm.dbPath))
                    {
                        var meta = dbWrite.GetCollection<ScansMeta>("scans_meta");
                        // The single marker record has the fixed id "converted" and Upsert
                        // overwrites it; the UTC ticks make ConvertedTicks positive, which is what
                        // the early-exit check tests.
                        var rec = new ScansMeta { Id = "converted", ConvertedTicks = DateTime.UtcNow.Ticks };
                        meta.Upsert(rec.Id, rec);
                    }
                }
                catch (Exception metaWriteEx)
                {
                    Trace.TraceError($"Error writing scans_meta after conversion: {metaWriteEx.Message}");
                }
            }
            finally
            {
                // Release memory.json (or Newtonsoft JSON parse tree) for GC after any return path.
                mm.ClearLegacyMemoriesJson();
            }
        }

        /// <summary>
        /// Single-record metadata for the populated-systems import, stored under id "lastImport":
        /// the CSV's last-write time in UTC ticks and its length at that import.
        /// </summary>
        private class PopulatedSystemsMeta
        {
            public string Id { get; set; }
            public long LastImportTicks { get; set; }
            public long LastImportFileLength { get; set; }
        }

        /// <summary>
        /// Loads populated-system coordinates from populated_system_coords.csv in the user's
        /// application-data EliteG19s folder into populated_systems. It runs only when the file
        /// exists and its last-write time is later than the ticks recorded last time; an equal time
        /// counts as already imported. The collection is emptied and refilled in full before the
        /// metadata is written, so an exception midway leaves the old metadata and the next start
        /// imports again.
        /// </summary>
        private static void ImportPopulatedSystemsIfNeeded(MemoryManager mm, ISplashScreen splash)
        {
            var csvFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var csvPath = Path.Combine(csvFolder, "EliteG19s", "populated_system_coords.csv");
            if (!File.Exists(csvPath))
                return;

            var lastWriteUtc = File.GetLastWriteTimeUtc(csvPath);
            var fileLen = new FileInfo(csvPath).Length;

            using (var db = new LiteDatabase(mm.dbPath))
            {
                var metaCol = db.GetCollection<PopulatedSystemsMeta>("populated_systems_meta");
                var meta = metaCol.FindById("lastImport");
                if (meta != null && meta.LastImportTicks >= lastWriteUtc.Ticks)
                    return; // already imported

                splash?.UpdateStatus("Importing populated systems...");

                var popCol = db.GetCollection<PopulatedSystem>("populated_systems");
                // Indexes on each coordinate let queries on X, Y or Z use an index; EnsureIndex
                // leaves an existing index in place.
                popCol.EnsureIndex(x => x.X);
                popCol.EnsureIndex(x => x.Y);
                popCol.EnsureIndex(x => x.Z);

                // Counts only rows actually inserted, for the log line at the end.
                int total = 0;

                // Clear existing
                popCol.DeleteAll();

                // FileShare.ReadWrite lets the open succeed even if another process holds the file
                // open for writing.
                using (var fs = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    // Starts at -1 so that the first computed percent, even 0, gets reported.
                    long lastReportedPct = -1;
                    int throttle = 0;

                    // Rows are buffered up to 10,000 and written with InsertBulk in sub-batches of
                    // 5,000.
                    var batch = new List<PopulatedSystem>(10000);
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Blank lines, any line starting with the Id64 header (case-insensitive,
                        // wherever it appears), lines with fewer than four fields and lines whose
                        // numbers don't parse are all skipped silently.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        if (line.StartsWith("Id64", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Plain comma split with no quoting: fields 0–3 are id64, x, y and z, and
                        // extra fields are ignored. For example "123,-10.5,20,30.25" becomes Id64
                        // 123 at (-10.5, 20, 30.25).
                        var parts = line.Split(',');
                        if (parts.Length < 4)
                            continue;

                        if (!long.TryParse(parts[0], out long id64))
                            continue;
                        // Invariant culture means the decimal point is always '.', whatever the
                        // user's locale.
                        if (!decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal x))
                            continue;
                        if (!decimal.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal y))
                            continue;
                        if (!decimal.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal z))
                            continue;

                        var ps = new PopulatedSystem { Id64 = id64, X = x, Y = y, Z = z };
                        batch.Add(ps);

                        if (batch.Count >= 10000)
                        {
                            popCol.InsertBulk(batch, 5000);
                            total += batch.Count;
                            batch.Clear();
                        }

                        // Throttle splash updates to avoid flooding UI with updates.
                        throttle++;
                        // The throttle counts only accepted rows, so the splash is considered once
                        // per 1,000 of them and updated only when the whole percent changes.
                        if (splash != null && throttle >= 1000)
                        {
                            throttle = 0;
                            try
                            {
                                // fs.Position is how far the StreamReader has read ahead, not the
                                // current line, so the percent is approximate; with a
                                // 40,000,000-byte file at position 10,000,000 it shows 25%.
                                long pos = fs.Position;
                                long percent = fileLen > 0 ? (pos * 100 / fileLen) : 0;
                                if (percent != lastReportedPct)
                                {
                                    lastReportedPct = percent;
                                    splash.UpdateStatus($"Importing populated systems... {percent}%");
                                }
                            }
                            catch (Exception impEx)
                            {
                                Trace.TraceInformation(impEx.ToString());
                            }
                        }
                    }

                    // flush remaining
                    if (batch.Count > 0)
                    {
                        // Writes the last partial batch, at most 9,999 rows.
                        popCol.InsertBulk(batch, 5000);
                        total += batch.Count;
                        batch.Clear();
                    }

                    // The final 100% is set after the loop, since throttled updates can stop short
                    // of it.
                    if (splash != null)
                    {
                        splash.UpdateStatus($"Importing populated systems...100%");
                    }
                }

                // record meta
                var m = new PopulatedSystemsMeta { Id = "lastImport", LastImportTicks = lastWriteUtc.Ticks, LastImportFileLength = fileLen };
                // Written only after all rows are in, so the ticks check above skips later imports
                // until the file's write time moves forward.
                metaCol.Upsert(m.Id, m);
                Trace.TraceInformation($"Imported {total} populated systems from {csvPath}.");
            }
        }

        /// <summary>
        /// Imports a legacy music.json once into the podcasts, podcast_episodes,
        /// podcast_playback_states and music_folders collections. Any exception, including a failed
        /// read or deserialization, is logged by the outer catch; in that case the file is not
        /// renamed and the migration is tried again on the next start.
        /// </summary>
        public static void ConvertMusic(MemoryManager mm, ISplashScreen splash = null)
        {
            try
            {
                // Ensure modern collections and indices exist
                using (var db = new LiteDatabase(mm.dbPath))
                {
                    var podCol = db.GetCollection<Podcast>("podcasts");
                    var epCol = db.GetCollection<PodcastEpisode>("podcast_episodes");
                    var psCol = db.GetCollection<PodcastPlaybackState>("podcast_playback_states");
                    var folderCol = db.GetCollection<MusicFolder>("music_folders");

                    // Lets episode queries by PodcastId use an index; this runs on every call,
                    // even when there is nothing to migrate.
                    epCol.EnsureIndex(x => x.PodcastId);
                }

                // 1. Perform One-Time JSON Migration
                var jsonPath = Path.Combine(mm.memoryPath, "..", "MusicCache", "music.json");
                if (File.Exists(jsonPath))
                {
                    using (var db = new LiteDatabase(mm.dbPath))
                    {
                        var podCol = db.GetCollection<Podcast>("podcasts");
                        var epCol = db.GetCollection<PodcastEpisode>("podcast_episodes");
                        var psCol = db.GetCollection<PodcastPlaybackState>("podcast_playback_states");
                        var folderCol = db.GetCollection<MusicFolder>("music_folders");

                        // Only migrate if the database is completely empty for podcasts/folders
                        if (podCol.Count() == 0 && folderCol.Count() == 0)
                        {
                            var json = File.ReadAllText(jsonPath);
                            // Replace swaps collections created by constructors for the JSON
                            // values instead of appending to them; Ignore leaves a property at its
                            // default wherever the JSON has null.
                            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, NullValueHandling = NullValueHandling.Ignore };
                            var legacy = JsonConvert.DeserializeObject<LegacyMusicCache>(json, settings);

                            // Podcasts and folders share one progress count: with 3 podcasts and 1
                            // folder the bar shows 25, 50, 75 and 100%.
                            int total = (legacy.Podcasts?.Count ?? 0) + (legacy.Folders?.Count ?? 0);
                            int processed = 0;
                            int lastReportedPct = -1;

                            var toInsertPodcasts = new List<Podcast>();
                            var toInsertEpisodes = new List<PodcastEpisode>();
                            var toInsertPlaybacks = new List<PodcastPlaybackState>();

                            if (legacy.Podcasts != null)
                            {
                                foreach (var pod in legacy.Podcasts)
                                {
                                    processed++;

                                    if (splash != null && total > 0)
                                    {
                                        int pct = (int)((processed * 100.0) / total);
                                        if (pct != lastReportedPct)
                                        {
                                            lastReportedPct = pct;
                                            splash.UpdateStatus($"Migrating playback history... {pct}%");
                                        }
                                    }

                                    // A podcast without a Url is counted for progress but skipped,
                                    // and its episodes are skipped with it.
                                    if (pod.Url == null)
                                        continue;

                                    // The feed Url becomes the podcast id and each episode's Url
                                    // becomes its id, with PodcastId linking back, so the links
                                    // don't depend on positions in the JSON.
                                    pod.Id = pod.Url.ToString();

                                    if (pod.Episodes != null)
                                    {
                                        foreach (var ep in pod.Episodes)
                                        {
                                            if (ep.Url == null) continue;
                                            ep.Id = ep.Url.ToString();
                                            ep.PodcastId = pod.Id;

                                            // Migrate playback position
                                            if (ep.Position.HasValue)
                                            {
                                                // Only a positive position produces a playback-state
                                                // record, keyed by the episode id; episodes without
                                                // one are still inserted.
                                                if (ep.Position.Value > 0)
                                                {
                                                    toInsertPlaybacks.Add(new PodcastPlaybackState
                                                    {
                                                        Id = ep.Id,
                                                        Position = ep.Position.Value,
                                                        LastPlayed = ep.LastPlayed
                                                    });
                                                }
                                            }

                                            toInsertEpisodes.Add(ep);
                                        }
                                    }

                                    toInsertPodcasts.Add(pod);
                                }
                            }

                            // Podcasts, episodes and playback states are each written with one
                            // InsertBulk call in sub-batches of 5,000, and only when there is
                            // something to write.
                            if (toInsertPodcasts.Count > 0)
                                podCol.InsertBulk(toInsertPodcasts, 5000);

                            if (toInsertEpisodes.Count > 0)
                                epCol.InsertBulk(toInsertEpisodes, 5000);

                            if (toInsertPlaybacks.Count > 0)
                                psCol.InsertBulk(toInsertPlaybacks, 5000);

                            var protoFolders = new List<MusicFolder>();
                            if (legacy.Folders != null)
                            {
                                foreach (var kvp in legacy.Folders)
                                {
                                    processed++;
                                    if (splash != null && total > 0)
                                    {
                                        int pct = (int)((processed * 100.0) / total);
                                        if (pct != lastReportedPct)
                                        {
                                            lastReportedPct = pct;
                                            splash.UpdateStatus($"Migrating playback history... {pct}%");
                                        }
                                    }

                                    // A folder's id is its key in the legacy dictionary.
                                    var f = kvp.Value;
                                    f.Id = kvp.Key;

                                    protoFolders.Add(f);
                                }
                            }

                            if (protoFolders.Count > 0)
                                folderCol.InsertBulk(protoFolders, 5000);

                            if (splash != null)
                            {
                                splash.UpdateStatus($"Migrating playback history... 100%");
                            }
                        }

                        // Rename legacy file so migration doesn't run again next startup
                        try
                        {
                            // Any earlier .bak is deleted first so the move has a free target. A
                            // failure is swallowed; if the file stays, the empty-collection check
                            // keeps already-imported data from being inserted again on the next
                            // start.
                            var bak = jsonPath + ".bak";
                            if (File.Exists(bak)) File.Delete(bak);
                            File.Move(jsonPath, bak);
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"{nameof(MemoryManager)}.{nameof(ConvertMusic)} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Collects one commander's legacy scans from the parsed memory JSON and saves them. It
        /// walks the whole array on each call and keeps only entries whose Key.CommanderName equals
        /// memory.Name exactly (ordinal, so case-sensitive); an entry without a name is compared as
        /// an empty string. A bad item is logged and skipped. An error outside the items ends the
        /// walk, but whatever was gathered up to then is still saved.
        /// </summary>
        private static void ConvertMemory(MemoryManager mm, Memory memory)
        {
            var scansToSave = new List<EliteJournalReader.Events.ScanEvent.ScanEventArgs>();
            var barycenterScansToSave = new List<EliteJournalReader.Events.ScanBaryCentreEvent.ScanBaryCentreEventArgs>();

            if (mm.legacyMemoriesJson != null)
            {
                // Process scan events from legacy JSON payloads parsed by Newtonsoft.Json
                try
                {
                    // `mm.legacyMemoriesJson` is a JArray containing objects shaped like:
                    // { "Key": { "CommanderName": "Name" }, "Memory": { "RecentScanEvents": { "SystemName": [...] }, "RecentScanBaryCentreEvents": {...} } }
                    foreach (var entry in mm.legacyMemoriesJson)
                    {
                        var keyObj = entry["Key"]?.ToObject<MemoryKey>();
                        var entryCommander = keyObj?.CommanderName ?? string.Empty;
                        if (!string.Equals(entryCommander, memory.Name, StringComparison.Ordinal))
                            continue;

                        var memObj = entry["Memory"] as JObject;
                        if (memObj == null)
                            continue;

                        // RecentScanEvents -> Value.RecentScanEvents -> SystemName -> [ { "Type":..., "Value": { ... } }, ... ]
                        if (memObj["RecentScanEvents"] is JObject recentScanEvents && recentScanEvents.HasValues)
                        {
                            foreach (var prop in recentScanEvents.Properties())
                            {
                                var arr = prop.Value as JArray;
                                if (arr == null)
                                    continue;

                                foreach (var item in arr)
                                {
                                    // A scan item may be a wrapper like {"Type": ..., "Value":
                                    // {...}}, in which case the Value object is read; otherwise
                                    // the item itself is treated as the event.
                                    var valueToken = item["Value"] as JObject ?? item as JObject;
                                    if (valueToken == null)
                                        continue;

                                    try
                                    {
                                        var scanObj = valueToken.ToObject<EliteJournalReader.Events.ScanEvent.ScanEventArgs>();
                                        if (scanObj != null)
                                            scansToSave.Add(scanObj);
                                    }
                                    catch (Exception ex)
                                    {
                                        Trace.TraceInformation(ex.ToString());
                                    }
                                }
                            }
                        }

                        // RecentScanBaryCentreEvents -> Value.RecentScanBaryCentreEvents -> SystemName -> [ { "Type":..., "Value": { ... } }, ... ]
                        if (memObj["RecentScanBaryCentreEvents"] is JObject recentBaryCentreEvents && recentBaryCentreEvents.HasValues)
                        {
                            foreach (var prop in recentBaryCentreEvents.Properties())
                            {
                                var arr = prop.Value as JArray;
                                if (arr == null)
                                    continue;

                                foreach (var item in arr)
                                {
                                    // Barycentre items are read directly as the event object, with
                                    // no Value unwrapping.
                                    var valueToken = item as JObject;
                                    if (valueToken == null)
                                        continue;

                                    try
                                    {
                                        var bc = valueToken.ToObject<EliteJournalReader.Events.ScanBaryCentreEvent.ScanBaryCentreEventArgs>();
                                        if (bc != null)
                                            barycenterScansToSave.Add(bc);
                                    }
                                    catch (Exception ex)
                                    {
                                        Trace.TraceInformation(ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            }
            else
            {
                // Nothing is collected in this case, so both save calls below are skipped.
                Trace.TraceWarning("Convert(Memory): legacyMemoriesJson is null; legacy scan events will not be migrated.");
            }

            // Save legacy scan events into their dedicated collections.
            if (scansToSave.Count > 0)
            {
                // Saved with no splash, so UpdateBulkProgress shows nothing for these calls.
                SaveScanEventsBulk(mm.dbPath, scansToSave);
            }

            if (barycenterScansToSave.Count > 0)
            {
                SaveScanBaryCentreEventsBulk(mm.dbPath, barycenterScansToSave);
            }
        }

        /// <summary>
        /// Upserts scans into the scans collection under the key "SystemAddress:BodyID". It opens
        /// the database once per chunk of 100 accepted scans and once more for the remainder. A
        /// stored scan with a higher ScanType is kept and an equal or lower one is replaced, so
        /// with equal types the later scan in the input wins. The progress fractions default to -1,
        /// which turns reporting off.
        /// </summary>
        private static void SaveScanEventsBulk(
            LiteDB.ConnectionString dbPath,
            IEnumerable<EliteJournalReader.Events.ScanEvent.ScanEventArgs> scans,
            ISplashScreen splash = null,
            double startFraction = -1.0,
            double endFraction = -1.0)
        {
            if (scans is null)
                return;

            var pending = new List<ScanEvent.ScanEventArgs>(100);
            // A sequence that is not an ICollection is enumerated once here just to count it;
            // total includes entries that are dropped below.
            var total = (scans as ICollection<ScanEvent.ScanEventArgs>)?.Count ?? scans.ToList().Count;

            var processed = 0;

            foreach (var scan in scans)
            {
                // Entries with zero SystemAddress are dropped. They would otherwise
                // share a "0:…" key and overwrite each other.
                if (scan is null || scan.SystemAddress == 0)
                    continue;

                pending.Add(scan);

                if (pending.Count >= 100)
                {
                    using (var db = new LiteDatabase(dbPath))
                    {
                        var col = db.GetCollection<ScanEvent.ScanEventArgs>("scans");
                        col.EnsureIndex(x => x.SystemAddress);

                        foreach (var item in pending)
                        {
                            // Skip overwriting a higher-detail scan with a lesser one.
                            var existing = col.Query().Where(x => x.SystemAddress == item.SystemAddress && x.BodyID == item.BodyID).FirstOrDefault();

                            // The stored record is found by querying both fields rather than by
                            // the composite key, and it is compared against each item in the chunk
                            // in turn.
                            if (existing != null)
                            {
                                // Determine whether existing is a higher scan-type compared to item
                                var existingTag = existing.ScanType;
                                var newTag = item.ScanType;
                                if (existingTag > newTag)
                                {
                                    continue; // keep the more-detailed existing scan
                                }
                            }

                            // Key example: SystemAddress 123 and BodyID 4 give "123:4", so a later
                            // scan of the same body replaces the earlier record.
                            col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);
                        }
                    }

                    // Progress adds the full chunk size. With the 0.67–0.80 band and 250 scans,
                    // the bar shows 0.67 + 0.4 × 0.13 ≈ 72% after 100, about 77% after 200, and
                    // 80% after the final 50.
                    processed += 100;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }

            if (pending.Count > 0)
            {
                using (var db = new LiteDatabase(dbPath))
                {
                    var col = db.GetCollection<ScanEvent.ScanEventArgs>("scans");
                    col.EnsureIndex(x => x.SystemAddress);

                    // The last partial chunk gets the same detail check as the chunk loop above.
                    foreach (var item in pending)
                    {
                        // Skip overwriting a higher-detail scan with a lesser one.
                        var existing = col.Query().Where(x => x.SystemAddress == item.SystemAddress && x.BodyID == item.BodyID).FirstOrDefault();

                        if (existing != null)
                        {
                            var existingTag = existing.ScanType;
                            var newTag = item.ScanType;
                            if (existingTag > newTag)
                            {
                                continue;
                            }
                        }

                        col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);
                    }

                    processed += pending.Count;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }
        }

        /// <summary>
        /// The same chunked upsert as SaveScanEventsBulk, into barycenter_scans with the
        /// "SystemAddress:BodyID" key, but with no detail check: the last event for a key always
        /// replaces the stored one.
        /// </summary>
        private static void SaveScanBaryCentreEventsBulk(
            LiteDB.ConnectionString dbPath,
            IEnumerable<EliteJournalReader.Events.ScanBaryCentreEvent.ScanBaryCentreEventArgs> scans,
            ISplashScreen splash = null,
            double startFraction = -1.0,
            double endFraction = -1.0)
        {
            if (scans is null)
                return;

            var pending = new List<ScanBaryCentreEvent.ScanBaryCentreEventArgs>(100);
            var total = (scans as ICollection<ScanBaryCentreEvent.ScanBaryCentreEventArgs>)?.Count ?? scans.ToList().Count;

            var processed = 0;

            foreach (var scan in scans)
            {
                if (scan is null || scan.SystemAddress == 0)
                    continue;

                pending.Add(scan);

                if (pending.Count >= 100)
                {
                    using (var db = new LiteDatabase(dbPath))
                    {
                        var col = db.GetCollection<ScanBaryCentreEvent.ScanBaryCentreEventArgs>("barycenter_scans");
                        col.EnsureIndex(x => x.SystemAddress);

                        foreach (var item in pending)
                            col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);
                    }

                    processed += 100;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }

            if (pending.Count > 0)
            {
                using (var db = new LiteDatabase(dbPath))
                {
                    var col = db.GetCollection<ScanBaryCentreEvent.ScanBaryCentreEventArgs>("barycenter_scans");
                    col.EnsureIndex(x => x.SystemAddress);

                    foreach (var item in pending)
                        col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);

                    processed += pending.Count;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }
        }

        /// <summary>
        /// Upserts FSSBodySignals events into fss_body_signals in chunks, like the other helpers.
        /// Besides null and zero-address events it also drops events with BodyID 0, so a body with
        /// id 0 never gets a record here.
        /// </summary>
        private static void SaveFSSBodySignalsEventsBulk(
            LiteDB.ConnectionString dbPath,
            IEnumerable<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs> scans,
            ISplashScreen splash = null,
            double startFraction = -1.0,
            double endFraction = -1.0)
        {
            if (scans is null)
                return;

            var pending = new List<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs>(100);
            var total = (scans as ICollection<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs>)?.Count ?? scans.ToList().Count;

            var processed = 0;

            foreach (var scan in scans)
            {
                if (scan is null || scan.SystemAddress == 0 || scan.BodyID == 0)
                    continue;

                pending.Add(scan);

                if (pending.Count >= 100)
                {
                    using (var db = new LiteDatabase(dbPath))
                    {
                        var col = db.GetCollection<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs>("fss_body_signals");
                        col.EnsureIndex(x => x.SystemAddress);

                        foreach (var item in pending)
                            col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);
                    }

                    processed += 100;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }

            if (pending.Count > 0)
            {
                using (var db = new LiteDatabase(dbPath))
                {
                    var col = db.GetCollection<EliteJournalReader.Events.FSSBodySignalsEvent.FSSBodySignalsEventArgs>("fss_body_signals");
                    col.EnsureIndex(x => x.SystemAddress);

                    foreach (var item in pending)
                        col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);

                    processed += pending.Count;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }
        }

        /// <summary>
        /// Works like the FSS helper but writes to saa_signals_found: null, zero-address and BodyID
        /// 0 events are dropped, and the rest are upserted under "SystemAddress:BodyID".
        /// </summary>
        private static void SaveSAASignalsFoundEventsBulk(
            LiteDB.ConnectionString dbPath,
            IEnumerable<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs> scans,
            ISplashScreen splash = null,
            double startFraction = -1.0,
            double endFraction = -1.0)
        {
            if (scans is null)
                return;

            var pending = new List<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs>(100);
            var total = (scans as ICollection<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs>)?.Count ?? scans.ToList().Count;

            var processed = 0;

            foreach (var scan in scans)
            {
                if (scan is null || scan.SystemAddress == 0 || scan.BodyID == 0)
                    continue;

                pending.Add(scan);

                if (pending.Count >= 100)
                {
                    using (var db = new LiteDatabase(dbPath))
                    {
                        var col = db.GetCollection<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs>("saa_signals_found");
                        col.EnsureIndex(x => x.SystemAddress);

                        foreach (var item in pending)
                            col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);
                    }

                    processed += 100;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }

            if (pending.Count > 0)
            {
                using (var db = new LiteDatabase(dbPath))
                {
                    var col = db.GetCollection<EliteJournalReader.Events.SAASignalsFoundEvent.SAASignalsFoundEventArgs>("saa_signals_found");
                    col.EnsureIndex(x => x.SystemAddress);

                    foreach (var item in pending)
                        col.Upsert(new BsonValue($"{item.SystemAddress}:{item.BodyID}"), item);

                    processed += pending.Count;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }
        }

        /// <summary>
        /// Upserts Docked events into the docked collection, one record per station in a system.
        /// With SystemAddress 123 and MarketID 456 the key is "123:MID:456"; with MarketID 0 it is
        /// "123:NAME:" followed by the station name. Repeated dockings at the same station
        /// therefore collapse into one record, and the last one in the input wins.
        /// </summary>
        private static void SaveDockedEventsBulk(
            LiteDB.ConnectionString dbPath,
            IEnumerable<EliteJournalReader.Events.DockedEvent.DockedEventArgs> events,
            ISplashScreen splash = null,
            double startFraction = -1.0,
            double endFraction = -1.0)
        {
            if (events is null)
                return;

            var pending = new List<EliteJournalReader.Events.DockedEvent.DockedEventArgs>(100);
            var total = (events as ICollection<EliteJournalReader.Events.DockedEvent.DockedEventArgs>)?.Count ?? events.ToList().Count;

            var processed = 0;

            foreach (var evt in events)
            {
                if (evt is null || evt.SystemAddress == 0)
                    continue;

                pending.Add(evt);

                if (pending.Count >= 100)
                {
                    using (var db = new LiteDatabase(dbPath))
                    {
                        var col = db.GetCollection<EliteJournalReader.Events.DockedEvent.DockedEventArgs>("docked");
                        col.EnsureIndex(x => x.SystemAddress);

                        foreach (var item in pending)
                        {
                             // key uses MarketID when available, fall back to station name
                             BsonValue key;
                             if (item.MarketID != 0)
                                 key = new BsonValue($"{item.SystemAddress}:MID:{item.MarketID}");
                             else
                                 key = new BsonValue($"{item.SystemAddress}:NAME:{item.StationName}");

                             col.Upsert(key, item);
                        }
                    }

                    processed += 100;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear();
                }
            }

            if (pending.Count > 0)
            {
                using (var db = new LiteDatabase(dbPath))
                {
                    var col = db.GetCollection<EliteJournalReader.Events.DockedEvent.DockedEventArgs>("docked");
                    col.EnsureIndex(x => x.SystemAddress);

                    foreach (var item in pending)
                    {
                        BsonValue key;
                        if (item.MarketID != 0)
                            key = new BsonValue($"{item.SystemAddress}:MID:{item.MarketID}");
                        else
                            key = new BsonValue($"{item.SystemAddress}:NAME:{item.StationName}");

                        col.Upsert(key, item);
                    }

                    processed += pending.Count;
                    UpdateBulkProgress(splash, processed, total, startFraction, endFraction);
                    pending.Clear()
                    ;
                }
            }
        }
        /// <summary>
        /// Maps the processed share into the caller's band: fraction = start + processed/total ×
        /// (end − start). Nothing is shown without a splash, with a total of zero or less, with a
        /// negative start (the -1 default) or with an end not above the start; exceptions from the
        /// splash are only logged.
        /// </summary>
        private static void UpdateBulkProgress(ISplashScreen splash, int processed, int total, double startFraction, double endFraction)
        {
            if (splash == null || total <= 0 || startFraction < 0 || endFraction <= startFraction)
                return;

            try
            {
                var fraction = startFraction + ((processed / (double)total) * (endFraction - startFraction));
                splash.UpdateStatus($"Updating database, please wait... {fraction:P0}");
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Completion marker for ConvertHistoricalEvents, stored as a single record with id
        /// "converted"; ConvertedTicks holds the UTC ticks at completion, and a positive value
        /// means the conversion is done.
        /// </summary>
        private class ScansMeta
        {
            public string Id { get; set; }
            public long ConvertedTicks { get; set; }
        }
    }
}
