/*
 * Holds one commander's state, which is persisted as JSON: ships and missions keyed by id, cargo,
 * shopping list, overlay and buzz settings, alarms, upload permission flags, and two UTC
 * timestamps kept as tick counts so threads can read and advance them atomically. The companion
 * authorization and the EDSM and Inara keys are read from JSON under their public names through
 * private properties, but those getters return null, so the real values are not written back.
 * Name, FrontierId and Platform are excluded from JSON. Clear resets only the name, the current
 * ship and the ship, mission and cargo collections.
 */
using CompanionService;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EliteG19s.Memories
{
    public class Memory
    {
        /// <summary>
        /// A single shared instance with empty name and platform and every upload and download flag
        /// turned off; its collections are shared by every caller that uses it.
        /// </summary>
        public static readonly Memory DUMMY = new("", "") { IsEDSMUploadAllowed = false, IsInaraUploadAllowed = false, IsJournalUploadAllowed = false, IsMarketDataDownloadAllowed = false, IsMarketDataUploadAllowed = false };

        /// <summary>
        /// UTC ticks, touched only through Interlocked so 64-bit reads and writes are not torn.
        /// </summary>
        private long lastTimestampTicks;
        private long lastEdsmUploadTicks;

        public DateTime LastTimestamp
        {
            get => new DateTime(Interlocked.Read(ref lastTimestampTicks), DateTimeKind.Utc);
            // Converts to UTC before storing; a value of Unspecified kind is treated as local time
            // by ToUniversalTime.
            set => Interlocked.Exchange(ref lastTimestampTicks, value.ToUniversalTime().Ticks);
        }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public string FrontierId { get; set; }

        [JsonIgnore]
        public string Platform { get; set; }

        public long CurrentShipId { get; set; }

        [JsonIgnore]
        public Ship CurrentShip
        {
            // Null when CurrentShipId has no entry in Ships, as after Clear sets it to 0.
            get => Ships.TryGetValue(CurrentShipId, out var ship) ? ship : null;
        }

        public Dictionary<long, Ship> Ships { get; set; } = [];

        public Dictionary<long, Mission> Missions { get; set; } = [];

        public Dictionary<string, CargoItem> Cargo { get; set; } = new Dictionary<string, CargoItem>();

        public Dictionary<string, int> ShoppingList { get; set; } = [];

        public Dictionary<string, MemoryOverlayTransform> OverlayTransforms { get; set; } = [];

        public Dictionary<string, WeaponFireBuzzContextRoutes> WeaponFireBuzzRoutes { get; set; } = [];

        public List<Alarm> Alarms { get; set; } = [];

        public DateTime LastEdsmUploadTimestamp
        {
            get => new DateTime(Interlocked.Read(ref lastEdsmUploadTicks), DateTimeKind.Utc);
            set => Interlocked.Exchange(ref lastEdsmUploadTicks, value.ToUniversalTime().Ticks);
        }

        public bool IsEDSMUploadAllowed { get; set; } = true;

        public bool IsJournalUploadAllowed { get; set; } = true;

        public bool IsInaraUploadAllowed { get; set; } = true;

        public bool IsMarketDataDownloadAllowed { get; set; } = true;

        public bool IsMarketDataUploadAllowed { get; set; } = true;

        /// <summary>
        /// Moves the EDSM timestamp forward only. With 100 ticks stored, an argument of 90 or 100
        /// returns false, while 120 is swapped in and returns true. If another thread changes the
        /// value between the read and the swap, the loop re-reads and tests again.
        /// </summary>
        public bool TryUpdateLastEdsmUploadTimestamp(DateTime newTimestamp)
        {
            long newValue = newTimestamp.ToUniversalTime().Ticks;

            while (true)
            {
                long current = Interlocked.Read(ref lastEdsmUploadTicks);
                if (newValue <= current)
                {
                    return false;
                }

                if (Interlocked.CompareExchange(ref lastEdsmUploadTicks, newValue, current) == current)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Same forward-only compare-and-swap as above, unlike the LastTimestamp setter, which also
        /// accepts older values.
        /// </summary>
        public bool TryUpdateLastTimestamp(DateTime newTimestamp)
        {
            long newValue = newTimestamp.ToUniversalTime().Ticks;

            while (true)
            {
                long current = Interlocked.Read(ref lastTimestampTicks);
                if (newValue <= current)
                {
                    return false;
                }

                if (Interlocked.CompareExchange(ref lastTimestampTicks, newValue, current) == current)
                {
                    return true;
                }
            }
        }

        [JsonIgnore]
        public AuthorizationInfo CompanionAPI { get; set; }

        /// <summary>
        /// Lets older saved files fill CompanionAPI on load while serializing null in its place.
        /// </summary>
        [JsonProperty(nameof(CompanionAPI))]
        private AuthorizationInfo LegacyCompanionApi
        {
            get => null;
            set => CompanionAPI = value;
        }

        [JsonIgnore]
        public string EDSMApiKey { get; set; }

        [JsonProperty(nameof(EDSMApiKey))]
        private string LegacyEdsmApiKey
        {
            get => null;
            set => EDSMApiKey = value;
        }

        [JsonIgnore]
        public string InaraApiKey { get; set; }

        [JsonProperty(nameof(InaraApiKey))]
        private string LegacyInaraApiKey
        {
            get => null;
            set => InaraApiKey = value;
        }

        public List<object> UnsentInaraEvents { get; set; }
        public long LastSyncedColonisationConstructionDepot { get; set; }

        public Memory(string name, string platform)
        {
            this.Name = name;
            this.Platform = platform;
        }

        internal void Clear()
        {
            Name = null;
            CurrentShipId = 0;
            Ships.Clear();
            Missions.Clear();
            Cargo.Clear();
        }

        public double? GetAveragePrice(string commodityName)
        {
            // Returns null for missing cargo or a blank name instead of averaging an empty set.
            if (Cargo == null || Cargo.Count == 0 || string.IsNullOrWhiteSpace(commodityName))
            {
                return null;
            }

            var cargoEntries = Cargo.Values
                .Where(cargo => cargo != null && string.Equals(cargo.CommodityName, commodityName, StringComparison.OrdinalIgnoreCase));

            if (!cargoEntries.Any())
            {
                return null;
            }

            // Unweighted mean, where each matching entry counts once: entries averaging 100 and
            // 200 give 150.
            return cargoEntries.Average(cargo => cargo.AverageValue);
        }

        public int GetCargoCount(string commodityName)
        {
            // Counts matching dictionary entries, not units of the commodity.
            if (Cargo.Any())
            {
                return Cargo.Count(c => c.Value.CommodityName.Equals(commodityName, StringComparison.OrdinalIgnoreCase));
            }

            return 0;
        }
    }
}
