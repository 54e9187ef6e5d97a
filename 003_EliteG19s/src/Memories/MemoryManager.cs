using System.Diagnostics;
using CompanionService;
using EDDBInfo;
using EDDBInfo.Models.Spansh;
using EliteG19s.Models;
using EliteG19s.Music;
using EliteG19s.Security;
using EliteJournalReader;
using EliteJournalReader.Events;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteG19s.Memories
{
    /// <summary>
    /// The commander's persistent memory: one Memory per commander (name, beta flag, platform), the
    /// journal scan/signal/docking stores, star system caches, commodity average prices and the
    /// music library state, all in memory.db (LiteDB, shared mode) in the data folder. API keys and
    /// the companion authorization go to the encrypted secret store in the same file.
    /// </summary>
    public class MemoryManager : ICacheProvider, IMemoryProvider, IMemoryManager, ICompanionMemoryManager
    {
        private const string MemoriesCollection = "memories";
        private static readonly JsonSerializerSettings MemoryJson = new() { ObjectCreationHandling = ObjectCreationHandling.Replace, NullValueHandling = NullValueHandling.Ignore };
        private static readonly JsonSerializerSettings SystemJson = new() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };

        internal readonly ConnectionString dbPath;
        internal readonly string memoryPath;
        internal readonly Dictionary<MemoryKey, Memory> memories = [];
        internal JArray legacyMemoriesJson;

        private readonly object sync = new();
        private readonly EliteG19sOptions options;
        private readonly SecretStore secrets;
        private Dictionary<string, CommodityAveragePrice> commodityAveragePrices = new(StringComparer.Ordinal);
        private string commanderName;
        private string frontierId;
        private string platform;

        static MemoryManager()
        {
            // The back-references and child lists live in their own collections.
            BsonMapper.Global.Entity<Podcast>().Ignore(p => p.Episodes);
            BsonMapper.Global.Entity<PodcastEpisode>().Ignore(e => e.Feed);
        }

        public MemoryManager(string dataFolder, EliteG19sOptions options)
        {
            this.options = options;
            Directory.CreateDirectory(dataFolder);
            dbPath = new ConnectionString { Filename = Path.Combine(dataFolder, "memory.db"), Connection = ConnectionType.Shared };
            memoryPath = Path.Combine(dataFolder, "memory.json");
            try { secrets = new SecretStore(dataFolder); }
            catch (Exception ex) { Trace.TraceWarning("MemoryManager: no secret store: " + ex.Message); }
            LoadMemories();
            LoadCommodityAveragePrices();
            var last = options?.LastCommander;
            if (last != null && !last.IsEmpty)
            {
                commanderName = last.Name;
                frontierId = last.FrontierId;
                platform = last.Platform;
            }
        }

        /// <summary>All stored memories; the settings pages edit them and Save writes them back.</summary>
        public Dictionary<MemoryKey, Memory> Memories => memories;

        public EventProcessor EventProcessor { get; set; }

        public bool IsBetaAccount { get; set; }

        private MemoryKey CurrentKey => new() { CommanderName = commanderName, IsBetaAccount = IsBetaAccount, Platform = platform };

        /// <summary>
        /// The memory of the current commander, created on first use. Without a commander it is
        /// the placeholder that allows no uploads.
        /// </summary>
        public Memory Memory
        {
            get
            {
                if (string.IsNullOrEmpty(commanderName))
                    return Memory.DUMMY;
                lock (sync)
                {
                    var key = CurrentKey;
                    if (!memories.TryGetValue(key, out var memory))
                    {
                        memory = new Memory(commanderName, platform) { FrontierId = frontierId };
                        LoadSecrets(key, memory);
                        memories[key] = memory;
                    }
                    return memory;
                }
            }
        }

        public void SetCommanderName(string name, string frontierId, string platform)
        {
            lock (sync)
            {
                commanderName = name;
                this.frontierId = frontierId;
                this.platform = platform;
                var memory = Memory;
                if (memory != Memory.DUMMY)
                {
                    memory.FrontierId = frontierId ?? memory.FrontierId;
                    memory.Platform = platform;
                }
            }
        }

        public void UpdateAuthorizationInfo(string commanderName, string platform, AuthorizationInfo auth)
        {
            lock (sync)
            {
                var key = new MemoryKey { CommanderName = commanderName, IsBetaAccount = IsBetaAccount, Platform = platform };
                if (!memories.TryGetValue(key, out var memory))
                    memories[key] = memory = new Memory(commanderName, platform);
                memory.CompanionAPI = auth;
            }
        }

        /// <summary>Writes every memory to the database and its keys to the secret store.</summary>
        public void Save()
        {
            try
            {
                lock (sync)
                {
                    using var db = new LiteDatabase(dbPath);
                    var col = db.GetCollection(MemoriesCollection);
                    var keep = new HashSet<string>();
                    foreach (var kv in memories)
                    {
                        var id = IdOf(kv.Key);
                        keep.Add(id);
                        col.Upsert(new BsonDocument
                        {
                            ["_id"] = id,
                            ["CommanderName"] = kv.Key.CommanderName ?? "",
                            ["IsBetaAccount"] = kv.Key.IsBetaAccount,
                            ["Platform"] = kv.Key.Platform ?? "",
                            ["FrontierId"] = kv.Value.FrontierId ?? "",
                            ["Json"] = JsonConvert.SerializeObject(kv.Value, MemoryJson)
                        });
                        SaveSecrets(kv.Key, kv.Value);
                    }
                    // Memories deleted on the settings pages leave the database too.
                    foreach (var doc in col.FindAll().ToList())
                        if (!keep.Contains(doc["_id"].AsString))
                            col.Delete(doc["_id"]);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("MemoryManager: saving memories failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            EventProcessor?.Stop();
            Save();
        }

        private static string IdOf(MemoryKey key) => $"{key.CommanderName}|{(key.IsBetaAccount ? "beta" : "live")}|{key.Platform}";

        private void LoadMemories()
        {
            try
            {
                if (File.Exists(memoryPath))
                    legacyMemoriesJson = JArray.Parse(File.ReadAllText(memoryPath));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("MemoryManager: cannot read " + memoryPath + ": " + ex.Message);
            }

            try
            {
                using var db = new LiteDatabase(dbPath);
                // Dates are stored as UTC; read them back as UTC too (a database setting, kept in the file).
                db.UtcDate = true;
                foreach (var doc in db.GetCollection(MemoriesCollection).FindAll().ToList())
                {
                    var key = new MemoryKey { CommanderName = doc["CommanderName"].AsString, IsBetaAccount = doc["IsBetaAccount"].AsBoolean, Platform = doc["Platform"].AsString };
                    var memory = JsonConvert.DeserializeObject<Memory>(doc["Json"].AsString, MemoryJson) ?? new Memory(key.CommanderName, key.Platform);
                    memory.Name = key.CommanderName;
                    memory.Platform = key.Platform;
                    memory.FrontierId = doc["FrontierId"].AsString;
                    LoadSecrets(key, memory);
                    memories[key] = memory;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("MemoryManager: loading memories failed: " + ex.Message);
            }

            // The first start after the JSON era takes the commanders from memory.json.
            if (memories.Count == 0 && legacyMemoriesJson != null)
            {
                foreach (var entry in legacyMemoriesJson)
                {
                    try
                    {
                        var key = entry["Key"]?.ToObject<MemoryKey>();
                        var memory = entry["Memory"]?.ToObject<Memory>(Newtonsoft.Json.JsonSerializer.Create(MemoryJson));
                        if (key == null || memory == null)
                            continue;
                        memory.Name = key.CommanderName;
                        memory.Platform = key.Platform;
                        memories[key] = memory;
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("MemoryManager: skipped a legacy memory: " + ex.Message);
                    }
                }
                if (memories.Count > 0)
                    Save();
            }
        }

        /// <summary>Lets memory.json go once the conversion has read it.</summary>
        internal void ClearLegacyMemoriesJson() => legacyMemoriesJson = null;

        private void LoadSecrets(MemoryKey key, Memory memory)
        {
            if (secrets == null || string.IsNullOrEmpty(key.CommanderName))
                return;
            try
            {
                memory.EDSMApiKey ??= secrets.GetString(SecretStoreKeys.MemoryEdsmApiKey(key));
                memory.InaraApiKey ??= secrets.GetString(SecretStoreKeys.MemoryInaraApiKey(key));
                memory.CompanionAPI ??= secrets.Get<AuthorizationInfo>(SecretStoreKeys.MemoryCompanionAuthorization(key));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("MemoryManager: cannot read the secrets of " + key.CommanderName + ": " + ex.Message);
            }
        }

        private void SaveSecrets(MemoryKey key, Memory memory)
        {
            if (secrets == null || string.IsNullOrEmpty(key.CommanderName))
                return;
            try
            {
                secrets.SetString(SecretStoreKeys.MemoryEdsmApiKey(key), memory.EDSMApiKey);
                secrets.SetString(SecretStoreKeys.MemoryInaraApiKey(key), memory.InaraApiKey);
                if (memory.CompanionAPI != null)
                    secrets.Set(SecretStoreKeys.MemoryCompanionAuthorization(key), memory.CompanionAPI);
                else
                    secrets.Delete(SecretStoreKeys.MemoryCompanionAuthorization(key));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("MemoryManager: cannot store the secrets of " + key.CommanderName + ": " + ex.Message);
            }
        }

        // ---- Storage helpers ----

        private T Read<T>(Func<LiteDatabase, T> read, T fallback)
        {
            try
            {
                using var db = new LiteDatabase(dbPath);
                return read(db);
            }
            catch (Exception ex)
            {
                Trace.TraceError("MemoryManager: read failed: " + ex.Message);
                return fallback;
            }
        }

        private void Write(Action<LiteDatabase> write)
        {
            try
            {
                using var db = new LiteDatabase(dbPath);
                write(db);
            }
            catch (Exception ex)
            {
                Trace.TraceError("MemoryManager: write failed: " + ex.Message);
            }
        }

        private static string BodyKey(long systemAddress, int bodyId) => $"{systemAddress}:{bodyId}";

        private List<T> BySystem<T>(string collection, long systemAddress) where T : JournalEventArgs
            => Read(db => db.GetCollection<T>(collection).Find(Query.EQ("SystemAddress", systemAddress)).ToList(), []);

        private T ByBody<T>(string collection, long systemAddress, int bodyId) where T : JournalEventArgs
            => Read(db => db.GetCollection<T>(collection).FindById(BodyKey(systemAddress, bodyId)), null);

        private void Upsert<T>(string collection, BsonValue id, T item)
            => Write(db =>
            {
                var col = db.GetCollection<T>(collection);
                col.EnsureIndex("SystemAddress");
                col.Upsert(id, item);
            });

        private void Delete(string collection, BsonValue id) => Write(db => db.GetCollection(collection).Delete(id));

        // ---- Journal event stores (same collections and keys as MemoryConverter) ----

        public IEnumerable<ScanEvent.ScanEventArgs> GetScanEvents(long systemAddress) => BySystem<ScanEvent.ScanEventArgs>("scans", systemAddress);
        public IEnumerable<ScanBaryCentreEvent.ScanBaryCentreEventArgs> GetScanBaryCentreEvents(long systemAddress) => BySystem<ScanBaryCentreEvent.ScanBaryCentreEventArgs>("barycenter_scans", systemAddress);
        public IEnumerable<FSSBodySignalsEvent.FSSBodySignalsEventArgs> GetFSSBodySignalsEvents(long systemAddress) => BySystem<FSSBodySignalsEvent.FSSBodySignalsEventArgs>("fss_body_signals", systemAddress);
        public IEnumerable<SAASignalsFoundEvent.SAASignalsFoundEventArgs> GetSAASignalsFoundEvents(long systemAddress) => BySystem<SAASignalsFoundEvent.SAASignalsFoundEventArgs>("saa_signals_found", systemAddress);
        public IEnumerable<DockedEvent.DockedEventArgs> GetDockedEvents(long systemAddress) => BySystem<DockedEvent.DockedEventArgs>("docked", systemAddress);

        public ScanEvent.ScanEventArgs GetScanEvent(long systemAddress, int bodyId) => ByBody<ScanEvent.ScanEventArgs>("scans", systemAddress, bodyId);
        public ScanBaryCentreEvent.ScanBaryCentreEventArgs GetScanBaryCentreEvent(long systemAddress, int bodyId) => ByBody<ScanBaryCentreEvent.ScanBaryCentreEventArgs>("barycenter_scans", systemAddress, bodyId);
        public FSSBodySignalsEvent.FSSBodySignalsEventArgs GetFSSBodySignalsEvent(long systemAddress, int bodyId) => ByBody<FSSBodySignalsEvent.FSSBodySignalsEventArgs>("fss_body_signals", systemAddress, bodyId);
        public SAASignalsFoundEvent.SAASignalsFoundEventArgs GetSAASignalsFoundEvent(long systemAddress, int bodyId) => ByBody<SAASignalsFoundEvent.SAASignalsFoundEventArgs>("saa_signals_found", systemAddress, bodyId);

        /// <summary>A scan never replaces a more detailed scan of the same body.</summary>
        public void SaveScanEvent(ScanEvent.ScanEventArgs scanArgs)
        {
            if (scanArgs == null || scanArgs.SystemAddress == 0)
                return;
            var existing = GetScanEvent(scanArgs.SystemAddress, scanArgs.BodyID);
            if (existing != null && existing.ScanType > scanArgs.ScanType)
                return;
            Upsert("scans", BodyKey(scanArgs.SystemAddress, scanArgs.BodyID), scanArgs);
        }

        public void SaveScanEvent(ScanBaryCentreEvent.ScanBaryCentreEventArgs scanArgs)
        {
            if (scanArgs != null && scanArgs.SystemAddress != 0)
                Upsert("barycenter_scans", BodyKey(scanArgs.SystemAddress, scanArgs.BodyID), scanArgs);
        }

        public void SaveScanEvent(FSSBodySignalsEvent.FSSBodySignalsEventArgs scanArgs)
        {
            if (scanArgs != null && scanArgs.SystemAddress != 0)
                Upsert("fss_body_signals", BodyKey(scanArgs.SystemAddress, scanArgs.BodyID), scanArgs);
        }

        public void SaveScanEvent(SAASignalsFoundEvent.SAASignalsFoundEventArgs scanArgs)
        {
            if (scanArgs != null && scanArgs.SystemAddress != 0)
                Upsert("saa_signals_found", BodyKey(scanArgs.SystemAddress, scanArgs.BodyID), scanArgs);
        }

        public void DeleteScanBaryCentreEvent(long systemAddress, int bodyId) => Delete("barycenter_scans", BodyKey(systemAddress, bodyId));
        public void DeleteFSSBodySignalsEvent(long systemAddress, int bodyId) => Delete("fss_body_signals", BodyKey(systemAddress, bodyId));

        public void SaveDockedEvent(DockedEvent.DockedEventArgs e)
        {
            if (e != null && e.SystemAddress != 0)
                Upsert("docked", e.MarketID != 0 ? $"{e.SystemAddress}:MID:{e.MarketID}" : $"{e.SystemAddress}:NAME:{e.StationName}", e);
        }

        public void DeleteDockedEvent(long systemAddress, long marketId) => Delete("docked", $"{systemAddress}:MID:{marketId}");

        // ---- Ships and drives (from the EDDB import) ----

        public void SaveShipsData(IEnumerable<ShipData> ships)
            => Write(db =>
            {
                var col = db.GetCollection<ShipData>("ships");
                foreach (var ship in ships.Where(s => !string.IsNullOrEmpty(s?.FdName)))
                    col.Upsert(ship.FdName.ToLowerInvariant(), ship);
            });

        private ShipData GetShipData(string fdName)
            => string.IsNullOrEmpty(fdName) ? null : Read(db => db.GetCollection<ShipData>("ships").FindById(fdName.ToLowerInvariant()), null);

        public bool HasShipData() => Read(db => db.GetCollection<ShipData>("ships").Count() > 0, false);

        /// <summary>The ship's display name, or the journal name itself when the ship is unknown.</summary>
        public string GetShipNameByFdName(string fdName) => GetShipData(fdName)?.Name ?? fdName;

        /// <summary>"Small", "Medium" or "Large"; null when the ship is unknown.</summary>
        public string GetShipSizeByFdName(string fdName) => GetShipData(fdName)?.Size switch
        {
            1 => "Small",
            2 => "Medium",
            3 => "Large",
            _ => null
        };

        public void SaveFsdData(IEnumerable<FrameShiftDriveData> drives) => Write(db => db.GetCollection<FrameShiftDriveData>("fsds").Upsert(drives));

        public FrameShiftDriveData GetFsdBySymbol(string symbol)
            => string.IsNullOrEmpty(symbol) ? null : Read(db => db.GetCollection<FrameShiftDriveData>("fsds").FindById(symbol) ?? db.GetCollection<FrameShiftDriveData>("fsds").FindById(symbol.ToLowerInvariant()), null);

        // ---- Commodity average prices ----

        /// <summary>Keyed by the normalized commodity name.</summary>
        public IReadOnlyDictionary<string, CommodityAveragePrice> CommodityAveragePrices => commodityAveragePrices;

        private void LoadCommodityAveragePrices()
        {
            var rows = Read(db => db.GetCollection<CommodityAveragePrice>("commodity_average_prices").FindAll().ToList(), []);
            commodityAveragePrices = ToPriceMap(rows);
        }

        private static Dictionary<string, CommodityAveragePrice> ToPriceMap(IEnumerable<CommodityAveragePrice> rows)
        {
            var map = new Dictionary<string, CommodityAveragePrice>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var key = CommodityNameNormalizer.Normalize(row?.CommodityName);
                if (key.Length > 0)
                    map[key] = row;
            }
            return map;
        }

        internal void ReplaceCommodityAveragePrices(IEnumerable<CommodityAveragePrice> commodities, DateTime dataTimestampUtc, DateTime? sourceLatestTimestampUtc, string sourceUrl, long sourceFileLength, long sourceFileLastWriteTicks)
        {
            var map = ToPriceMap(commodities);
            foreach (var kv in map)
                kv.Value.Id = kv.Key;
            Write(db =>
            {
                var col = db.GetCollection<CommodityAveragePrice>("commodity_average_prices");
                col.DeleteAll();
                col.InsertBulk(map.Values);
                db.GetCollection<CommodityAveragePriceMeta>("commodity_average_prices_meta").Upsert(new CommodityAveragePriceMeta
                {
                    Id = "lastImport",
                    DataTimestampUtc = dataTimestampUtc,
                    ImportedAtUtc = DateTime.UtcNow,
                    SourceLatestTimestampUtc = sourceLatestTimestampUtc,
                    SourceUrl = sourceUrl,
                    SourceFileLength = sourceFileLength,
                    SourceFileLastWriteTicks = sourceFileLastWriteTicks,
                    RecordCount = map.Count
                });
            });
            commodityAveragePrices = map;
        }

        public long? GetAverageBuyPrice(string commodityName)
            => commodityAveragePrices.TryGetValue(CommodityNameNormalizer.Normalize(commodityName), out var p) && p.AverageBuyPrice > 0 ? p.AverageBuyPrice : null;

        public long? GetAverageSellPrice(string commodityName)
            => commodityAveragePrices.TryGetValue(CommodityNameNormalizer.Normalize(commodityName), out var p) && p.AverageSellPrice > 0 ? p.AverageSellPrice : null;

        // ---- Star system caches (EDDBInfo.ICacheProvider) ----

        private sealed class CachedSystems
        {
            public string Id { get; set; }
            public DateTime CachedAtUtc { get; set; }
            public string Json { get; set; }
        }

        private Task<T> ReadCached<T>(string collection, string id, TimeSpan ttl) where T : class
            => Task.Run(() => Read(db =>
            {
                var row = db.GetCollection<CachedSystems>(collection).FindById(id);
                return row == null || DateTime.UtcNow - row.CachedAtUtc > ttl ? null : JsonConvert.DeserializeObject<T>(row.Json, SystemJson);
            }, null));

        private Task WriteCached(string collection, string id, object value)
        {
            var json = JsonConvert.SerializeObject(value, SystemJson);
            return Task.Run(() => Write(db => db.GetCollection<CachedSystems>(collection).Upsert(new CachedSystems { Id = id, CachedAtUtc = DateTime.UtcNow, Json = json })));
        }

        public async Task<StarSystem> GetCachedStarSystemAsync(long id64, TimeSpan ttl)
        {
            var system = await ReadCached<StarSystem>("starsystems", id64.ToString(), ttl).ConfigureAwait(false);
            system?.UpdateLinks();
            return system;
        }

        public Task SetCachedStarSystemAsync(long id64, StarSystem system) => system == null ? Task.CompletedTask : WriteCached("starsystems", id64.ToString(), system);

        public async Task<List<StarSystem>> GetCachedNearbySystemsAsync(string cacheKey, TimeSpan ttl)
        {
            var systems = await ReadCached<List<StarSystem>>("nearby_starsystems", cacheKey, ttl).ConfigureAwait(false);
            systems?.ForEach(s => s?.UpdateLinks());
            return systems;
        }

        public Task SetCachedNearbySystemsAsync(string cacheKey, IEnumerable<StarSystem> systems) => WriteCached("nearby_starsystems", cacheKey, systems?.ToList() ?? []);

        /// <summary>A populated system's coordinates, imported from the populated systems list.</summary>
        public class PopulatedSystem
        {
            [BsonId]
            public long Id64 { get; set; }
            public decimal X { get; set; }
            public decimal Y { get; set; }
            public decimal Z { get; set; }
        }

        public IEnumerable<PopulatedSystemRecord> GetPopulatedSystemsNearby(decimal x, decimal y, decimal z, double maxDistanceLy)
        {
            var d = (decimal)maxDistanceLy;
            var rows = Read(db => db.GetCollection<PopulatedSystem>("populated_systems")
                .Find(Query.And(Query.Between("X", x - d, x + d), Query.Between("Y", y - d, y + d), Query.Between("Z", z - d, z + d))).ToList(), []);
            double max2 = maxDistanceLy * maxDistanceLy;
            return rows.Where(p => Sq(p.X - x) + Sq(p.Y - y) + Sq(p.Z - z) <= max2)
                .Select(p => new PopulatedSystemRecord { Id64 = p.Id64, X = p.X, Y = p.Y, Z = p.Z }).ToList();

            static double Sq(decimal v) => (double)v * (double)v;
        }

        // ---- Music library state ----

        public List<MusicFolder> GetMusicFolders() => Read(db => db.GetCollection<MusicFolder>("music_folders").FindAll().ToList(), []);
        public void SaveMusicFolder(MusicFolder folder) => Write(db => db.GetCollection<MusicFolder>("music_folders").Upsert(folder));

        public List<AudiobookPlaybackState> GetAudiobookPlaybackStates() => Read(db => db.GetCollection<AudiobookPlaybackState>("audiobook_playback_states").FindAll().ToList(), []);
        public void SaveAudiobookPlaybackState(AudiobookPlaybackState state) => Write(db => db.GetCollection<AudiobookPlaybackState>("audiobook_playback_states").Upsert(state));

        public List<CachedAudiobookMetadata> GetCachedAudiobookMetadata() => Read(db => db.GetCollection<CachedAudiobookMetadata>("audiobook_metadata").FindAll().ToList(), []);
        public void SaveCachedAudiobookMetadata(CachedAudiobookMetadata metadata) => Write(db => db.GetCollection<CachedAudiobookMetadata>("audiobook_metadata").Upsert(metadata));

        /// <summary>A podcast with its episodes, or null when the feed was never stored.</summary>
        public Podcast GetPodcast(string url) => Read(db => WithEpisodes(db, db.GetCollection<Podcast>("podcasts").FindById(url)), null);

        public List<Podcast> GetPodcasts() => Read(db => db.GetCollection<Podcast>("podcasts").FindAll().ToList().Select(p => WithEpisodes(db, p)).ToList(), []);

        private static Podcast WithEpisodes(LiteDatabase db, Podcast podcast)
        {
            if (podcast == null)
                return null;
            // Newest first, as feeds list them (the store does not keep the feed's order).
            podcast.Episodes = db.GetCollection<PodcastEpisode>("podcast_episodes").Find(Query.EQ("PodcastId", podcast.Id)).OrderByDescending(e => e.Date).ToList();
            podcast.Episodes.ForEach(e => e.Feed = podcast);
            return podcast;
        }

        public void SavePodcast(Podcast podcast)
        {
            if (podcast == null)
                return;
            podcast.Id ??= podcast.Url?.ToString();
            Write(db => db.GetCollection<Podcast>("podcasts").Upsert(podcast));
        }

        public void SavePodcastEpisode(PodcastEpisode episode)
        {
            if (episode == null)
                return;
            episode.Id ??= episode.Url?.ToString();
            episode.PodcastId ??= episode.Feed?.Id ?? episode.Feed?.Url?.ToString();
            Write(db => db.GetCollection<PodcastEpisode>("podcast_episodes").Upsert(episode));
        }

        /// <summary>Stores the feed and its episodes, keeping the play state of known episodes.</summary>
        public void UpdatePodcastFeed(Podcast podcast)
        {
            if (podcast == null)
                return;
            SavePodcast(podcast);
            Write(db =>
            {
                var col = db.GetCollection<PodcastEpisode>("podcast_episodes");
                col.EnsureIndex("PodcastId");
                foreach (var episode in podcast.Episodes ?? [])
                {
                    episode.Id ??= episode.Url?.ToString();
                    episode.PodcastId = podcast.Id;
                    var known = episode.Id == null ? null : col.FindById(episode.Id);
                    if (known != null)
                    {
                        episode.Position = known.Position;
                        episode.LastPlayed = known.LastPlayed;
                        episode.LocalPath ??= known.LocalPath;
                        episode.IsDownloaded |= known.IsDownloaded;
                    }
                    col.Upsert(episode);
                }
            });
        }
    }
}
