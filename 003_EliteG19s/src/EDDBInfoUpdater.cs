/*
 * Builds EDDN messages from the game's companion API profile, journal events and market data and
 * posts them as JSON over HTTP. Station uploads first check that the local station and system
 * agree with the API's last starport and system. They then copy the API's id, services and
 * commodities onto the local Station before sending commodity, outfitting and shipyard messages in
 * that order. Journal events are deep-copied, given missing location fields, stripped of
 * disallowed properties and sent. Every path ends in UploadMessageToEDDN, which marks beta traffic
 * as test, rechecks the upload permission and throws when the server does not answer OK.
 */
namespace EliteG19s
{
    using AudioStreamer;
    using CompanionService;
    using EDDBInfo;
    using EDDBInfo.Models.Spansh;
    using EliteG19s.Utilities;
    using EliteJournalReader;
    using EliteJournalReader.Events;
    using static EliteJournalReader.Events.MarketEvent;
    using static EliteJournalReader.Events.MarketSellEvent;
    using Microsoft.Web.WebView2.WinForms;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Rectangle = System.Drawing.Rectangle;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Holds no per-upload state beyond the screen manager, HTTP client and module regex, so one
    /// instance can serve every upload kind.
    /// </summary>
    public class EDDBInfoUpdater
    {
        readonly IScreenManager screenManager;
        readonly HttpClient httpClient;

        public EDDBInfoUpdater(IScreenManager screenManager)
            : this(screenManager, HttpHelper.Client)
        {
        }

        /// <summary>
        /// Accepts module symbols that start with Hpt_ or Int_ or contain _Armour_ anywhere; used
        /// only to filter outfitting uploads.
        /// </summary>
        readonly Regex moduleRegex = new Regex("^Hpt_|^Int_|_Armour_", RegexOptions.Compiled);

        /// <summary>
        /// A null client falls back to the shared HttpHelper.Client, so httpClient is never null
        /// after construction.
        /// </summary>
        internal EDDBInfoUpdater(IScreenManager screenManager, HttpClient httpClient)
        {
            this.screenManager = screenManager;
            this.httpClient = httpClient ?? HttpHelper.Client;
        }

        /// <summary>
        /// The manuallyApproved key is written only when a value is given, so a null argument
        /// leaves it out of the header entirely.
        /// </summary>
        internal static JObject CreateEddnHeader(
            string uploaderId,
            string softwareName,
            string softwareVersion,
            string gameVersion,
            string gameBuild,
            bool? manuallyApproved = default)
        {
            JObject ret = new JObject
            {
                ["uploaderID"] = uploaderId,
                ["softwareName"] = softwareName,
                ["softwareVersion"] = softwareVersion,
                ["gameversion"] = gameVersion,
                ["gamebuild"] = gameBuild,
            };

            if (manuallyApproved.HasValue)
            {
                ret["manuallyApproved"] = manuallyApproved.Value;
            }

            return ret;
        }

        /// <summary>
        /// Fills software name and version from options and game version and build from the status
        /// manager, using "CAPI-Legacy-journal" for either one when the status manager has no
        /// value.
        /// </summary>
        private JObject CreateEddnHeader(string uploaderId, bool? manuallyApproved = default)
        {
            return CreateEddnHeader(uploaderId, EliteG19sOptions.AppName, screenManager.Options.Version, screenManager.StatusManager.FromGameVersion ?? "CAPI-Legacy-journal", screenManager.StatusManager.FromGameBuild ?? "CAPI-Legacy-journal", manuallyApproved);
        }

        /// <summary>
        /// Returns whether the API profile had usable market data, not whether the upload worked;
        /// upload errors are caught and logged inside UploadToEDDN.
        /// </summary>
        internal async Task<bool> UploadStationInformationToEDDN(Profile profile, Station station, CancellationToken token)
        {
            if (profile == null || profile.LastStarport == null || token.IsCancellationRequested)
            {
                return false;
            }

            StarSystem currentSystem = screenManager.StatusManager.CurrentSystem;
            if (currentSystem == null)
            {
                Trace.TraceWarning("There is no current system, cannot upload station information to EDDN!");
                return false;
            }

            if (station == null)
            {
                Trace.TraceWarning("There is no current station, cannot upload station information to EDDN!");
                return false;
            }

            // Each guard below rejects the upload for a different disagreement (API station, API
            // system, locally tracked closest station), so data is never attributed to the wrong
            // market.
            if (!IsSameStation(station, profile.LastStarport))
            {
                Trace.TraceInformation("Station mismatch: provided " + $"{station.Name} ({station.Id}), API says " +
                    $"{profile.LastStarport.Name ?? "<empty>"} ({profile.LastStarport.Id ?? "<empty>"}).");
                return false;
            }

            if (!IsSameSystem(station.System, profile.LastSystem))
            {
                Trace.TraceInformation("System mismatch: local Journal/Spansh system " +
                    $"{station.System?.Name ?? "<empty>"} (Id64={station.System?.Id64 ?? 0}), " +
                    $"CAPI system {profile.LastSystem?.Name ?? "<empty>"} (FrontierId={profile.LastSystem?.Id ?? "<empty>"}).");
                return false;
            }

            if (!station.Equals(screenManager.StatusManager.ClosestStation))
            {
                Trace.TraceWarning("Our known station is not the same as the one the API reported. Will not upload to EDDN.");
                return false;
            }

            // Must run before the upload: it overwrites station.Id with the API's market id, which
            // every message then sends as marketId.
            bool hasMarketData = UpdateStationInformation(station, profile);
            await UploadToEDDN(profile, currentSystem, station, token);
            return hasMarketData;
        }

        /// <summary>
        /// Mutates both arguments: station gets the API id, services and market, and a null
        /// commodity array on the profile is replaced with an empty one. Services are replaced only
        /// when normalization yields at least one entry, so an empty API list keeps the existing
        /// services.
        /// </summary>
        internal static bool UpdateStationInformation(Station station, Profile profile)
        {
            // Any id that parses is copied, including zero or negative values.
            if (profile.LastStarport.Id != null && long.TryParse(profile.LastStarport.Id, out long stationId))
            {
                station.Id = stationId;
            }

            IReadOnlyList<string> normalizedServices = StationServiceNormalizer.NormalizeCapiServices(
                profile.LastStarport.Services);
            if (normalizedServices.Count > 0)
            {
                station.Services = normalizedServices.ToList();
            }

            if (profile.LastStarport.Commodities == null)
            {
                profile.LastStarport.Commodities = Array.Empty<StarportCommodity>();
            }

            // Drops commodities whose symbol lookup or id parse failed, because ParsePositiveId
            // yields 0 for those and the filter keeps only ids above zero.
            List<Commodity> normalizedCommodities = profile.LastStarport.Commodities
                .Select(MapCommodity)
                .Where(c => c != null && c.CommodityId > 0)
                .ToList();

            // With nothing left the existing market is left untouched and false tells the caller
            // no market data was applied.
            if (normalizedCommodities.Count == 0)
            {
                return false;
            }

            (station.Market ??= new Market()).Commodities = normalizedCommodities;
            return true;
        }

        /// <summary>
        /// Stock becomes Supply; a null source maps to null, which UpdateStationInformation filters
        /// out.
        /// </summary>
        internal static Commodity MapCommodity(StarportCommodity source)
        {
            if (source == null)
            {
                return null;
            }

            string symbol = GetCommoditySymbol(source);
            return new Commodity
            {
                CommodityId = ParsePositiveId(source.Id),
                Symbol = symbol,
                Name = GetCommodityName(source, symbol),
                BuyPrice = (int)source.BuyPrice,
                SellPrice = (int)source.SellPrice,
                Demand = (int)source.Demand,
                Supply = (int)source.Stock,
            };
        }

        /// <summary>
        /// Tries the three name forms in order and the first one the commodity manager recognises
        /// wins; null when none match.
        /// </summary>
        private static string GetCommoditySymbol(StarportCommodity source)
        {
            if (source == null)
            {
                return null;
            }

            if (CommodityManager.TryGetCommodityKeyByDescription(source.Name_original, out string symbol)
                || CommodityManager.TryGetCommodityKeyByDescription(source.Name, out symbol)
                || CommodityManager.TryGetCommodityKeyByDescription(source.LocName, out symbol))
            {
                return symbol;
            }

            return null;
        }

        /// <summary>
        /// Prefers the localized name, then Name, then Name_original, trimmed; only when all are
        /// blank is the symbol looked up, and an unknown symbol gives an empty string.
        /// </summary>
        private static string GetCommodityName(StarportCommodity source, string symbol)
        {
            string name = FirstNonBlank(source?.LocName, source?.Name, source?.Name_original);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            return CommodityManager.TryGetCommodityNameBySymbol(symbol, out string lookedUp) ? lookedUp : string.Empty;
        }

        /// <summary>
        /// Non-numeric, zero and negative values all become 0, e.g. "-5" gives 0 and "128" gives
        /// 128.
        /// </summary>
        private static long ParsePositiveId(string value)
        {
            return long.TryParse(value, out long parsed) && parsed > 0 ? parsed : 0;
        }

        /// <summary>
        /// Returns the first entry that is not null or whitespace, trimmed, so "  Gold " yields
        /// "Gold"; all blank yields an empty string.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// When both sides have positive ids the ids alone decide, even if the names agree; only if
        /// either id is missing or not positive does a case-insensitive, non-blank name match
        /// apply.
        /// </summary>
        internal static bool IsSameStation(Station station, Starport apiStation)
        {
            if (station == null || apiStation == null)
            {
                return false;
            }

            if (station.Id > 0 && long.TryParse(apiStation.Id, out long apiId) && apiId > 0)
            {
                return station.Id == apiId;
            }

            return !string.IsNullOrWhiteSpace(station.Name)
                && !string.IsNullOrWhiteSpace(apiStation.Name)
                && string.Equals(station.Name, apiStation.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsSameStation, a differing id does not decide here: an id mismatch still falls
        /// through to the case-insensitive name comparison, so matching names alone are enough.
        /// </summary>
        internal static bool IsSameSystem(StarSystem system, LastSystem apiSystem)
        {
            if (system == null || apiSystem == null)
            {
                return false;
            }

            if (system.Id64 > 0 && long.TryParse(apiSystem.Id, out long apiId) && apiId > 0 && system.Id64 == apiId)
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(system.Name)
                && !string.IsNullOrWhiteSpace(apiSystem.Name)
                && string.Equals(system.Name, apiSystem.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the three uploads in a single try, so an exception in one stops the ones after it;
        /// cancellation is also checked between steps.
        /// </summary>
        private async Task UploadToEDDN(Profile profile, StarSystem currentSystem, Station station, CancellationToken token)
        {
            bool isTestMessage = screenManager.StatusManager.IsGameInBeta;

            // The permission check here is repeated inside UploadMessageToEDDN, so a permission
            // change during the sequence stops later messages.
            if (!screenManager.MemoryManager.Memory.IsMarketDataUploadAllowed || token.IsCancellationRequested || station == null)
            {
                return;
            }

            if (!ExternalUploadStationPolicy.ShouldUploadForMarketId(station.Id))
            {
                Trace.TraceInformation($"Skipping EDDN upload for station {station.Name} because market ID {station.Id} is below 128000000.");
                return;
            }

            if (ExternalUploadStationPolicy.IsTemporaryOperationStationName(station.Name))
            {
                Trace.TraceInformation($"Skipping EDDN upload for temporary operation station {station.Name}.");
                return;
            }

            Trace.TraceInformation($"Uploading data for station {station.Name} to EDDN");

            try
            {
                await UploadCommoditiesToEDDN(profile, currentSystem, station, isTestMessage, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await UploadOutfittingToEDDN(profile, currentSystem, station, isTestMessage, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await UploadShipyardToEDDN(profile, currentSystem, station, isTestMessage, token);
            }
            catch (Exception e)
            {
                LogEddnUploadFailure("Error uploading to EDDN", e);
            }
        }

        private async Task UploadCommoditiesToEDDN(Profile profile, StarSystem currentSystem, Station station, bool isTestMessage, CancellationToken token)
        {
            // Skipped silently when the API returned no commodities; the station check is repeated
            // because this method can only trust the profile and station passed in.
            if (profile?.LastStarport?.Commodities != null && profile.LastStarport.Commodities.Length != 0)
            {
                if (!IsSameStation(station, profile.LastStarport))
                {
                    Trace.TraceError($"Trying to upload market data for {station?.Name ?? "<empty>"} ({station?.Id ?? 0}), but profile says it's data for {profile.LastStarport.Name ?? "<empty>"} ({profile.LastStarport.Id ?? "<empty>"})");
                }
                else
                {
                    // Only commodities with no Legality value and not in the NonMarketable
                    // category are sent. Empty statusFlags and null economies or prohibited lists
                    // become null and are then omitted by the serializer's null handling.
                    var msg = new Dictionary<string, object>
                    {
                        ["$schemaRef"] = "https://eddn.edcd.io/schemas/commodity/3",
                        ["header"] = CreateEddnHeader(profile.Commander.Name),
                        ["message"] = new
                        {
                            systemName = currentSystem.Name,
                            stationName = station.Name,
                            marketId = station.Id,
                            timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                            commodities = profile.LastStarport.Commodities
                                .Where(c => string.IsNullOrEmpty(c.Legality) && c.Categoryname_original != "NonMarketable")
                                .Select(c => new
                                {
                                    c.Name_original,
                                    c.MeanPrice,
                                    c.BuyPrice,
                                    c.Stock,
                                    stockBracket = c.StockBracket ?? string.Empty,
                                    c.SellPrice,
                                    c.Demand,
                                    demandBracket = c.DemandBracket ?? string.Empty,
                                    statusFlags = c.StatusFlags != null && c.StatusFlags.Length > 0 ? c.StatusFlags : null
                                }),
                            economies = profile.LastStarport.Economies?.Select(e => e.Value),
                            prohibited = profile.LastStarport.Prohibited?.Select(p => p.Value)
                        }
                    };
                    await UploadMessageToEDDN(msg, isTestMessage, token);
                }
            }
        }

        private async Task UploadOutfittingToEDDN(Profile profile, StarSystem currentSystem, Station station, bool isTestMessage, CancellationToken token)
        {
            // Modules are sent by name only after three filters: the regex, exclusion of
            // Int_PlanetApproachSuite, and a Sku that is either absent or the one
            // planetary-landings value.
            if (profile?.LastStarport?.Modules != null && profile.LastStarport.Modules.Count > 0)
            {
                if (!IsSameStation(station, profile.LastStarport))
                {
                    Trace.TraceError($"Trying to upload outfitting data for {station?.Name ?? "<empty>"} ({station?.Id ?? 0}), but profile says it's data for {profile.LastStarport.Name ?? "<empty>"} ({profile.LastStarport.Id ?? "<empty>"})");
                }
                else
                {
                    var msg = new Dictionary<string, object>
                    {
                        ["$schemaRef"] = "https://eddn.edcd.io/schemas/outfitting/2",
                        ["header"] = CreateEddnHeader(profile.Commander.Name),
                        ["message"] = new
                        {
                            systemName = currentSystem.Name,
                            stationName = station.Name,
                            marketId = station.Id,
                            timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                            modules = profile.LastStarport.Modules
                                .Values
                                .Where(m => moduleRegex.IsMatch(m.Name))
                                .Where(m => m.Name != "Int_PlanetApproachSuite")
                                .Where(m => m.Sku == null || m.Sku == "ELITE_HORIZONS_V_PLANETARY_LANDINGS")
                                .Select(m => m.Name)
                        }
                    };
                    await UploadMessageToEDDN(msg, isTestMessage, token);
                }
            }
        }

        /// <summary>
        /// The returned flag is true only when a message was actually sent, false when there was no
        /// shipyard list or the station did not match.
        /// </summary>
        private async Task<bool> UploadShipyardToEDDN(Profile profile, StarSystem currentSystem, Station station, bool isTestMessage, CancellationToken token)
        {
            if (profile?.LastStarport?.Ships?.Shipyard_list != null && profile.LastStarport.Ships.Shipyard_list.Count > 0)
            {
                if (!IsSameStation(station, profile.LastStarport))
                {
                    Trace.TraceError($"Trying to upload shipyard data for {station?.Name ?? "<empty>"} ({station?.Id ?? 0}), but profile says it's data for {profile.LastStarport.Name ?? "<empty>"} ({profile.LastStarport.Id ?? "<empty>"})");
                }
                else
                {
                    // Available ships come from the shipyard dictionary keys and unavailable ones
                    // are appended by name, so both appear in one ships list.
                    List<string> shipNames = profile.LastStarport.Ships.Shipyard_list.Keys.ToList();
                    shipNames.AddRange(profile.LastStarport.Ships.Unavailable_list.Select(s => s.Name));

                    var msg = new Dictionary<string, object>
                    {
                        ["$schemaRef"] = "https://eddn.edcd.io/schemas/shipyard/2",
                        ["header"] = CreateEddnHeader(profile.Commander.Name),
                        ["message"] = new
                        {
                            systemName = currentSystem.Name,
                            stationName = station.Name,
                            marketId = station.Id,
                            timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                            ships = shipNames
                        }
                    };

                    await UploadMessageToEDDN(msg, isTestMessage, token);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a short error line and then the full exception text at information level.
        /// </summary>
        private static void LogEddnUploadFailure(string description, Exception exception)
        {
            Trace.TraceError(description + ": " + exception.GetErrorMessage() + ".");
            Trace.TraceInformation(exception.ToString());
        }

        /// <summary>
        /// Callers own the message dictionary; the test suffix is appended to its schema reference
        /// in place, so the same dictionary must not be sent twice.
        /// </summary>
        private async Task UploadMessageToEDDN(Dictionary<string, object> msg, bool isTestMessage, CancellationToken token)
        {
            if (isTestMessage)
            {
                // Concatenating a string onto the object-typed entry yields a string, e.g.
                // ".../commodity/3" becomes ".../commodity/3/test".
                msg["$schemaRef"] += "/test";
            }

            // Null-valued members are left out of the JSON rather than sent as null.
            var post = JsonConvert.SerializeObject(msg, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            if (!screenManager.MemoryManager.Memory.IsMarketDataUploadAllowed || token.IsCancellationRequested)
            {
                return;
            }

            using StringContent content = new StringContent(post, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await httpClient.PostAsync("https://eddn.edcd.io:4430/upload/", content)
                                                                  .ConfigureAwait(false);

            string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A success status with any body other than OK, compared ignoring case, still counts
            // as a failure; the HTTP detail is added only when the status itself was unsuccessful.
            if (!response.IsSuccessStatusCode || !"OK".Equals(responseBody, StringComparison.OrdinalIgnoreCase))
            {
                string detail = response.IsSuccessStatusCode
                    ? string.Empty
                    : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase ?? "<no reason>"}. ";

                string responseText = string.IsNullOrWhiteSpace(responseBody) ? "<empty response body>" : responseBody;
                // The thrown exception is caught and logged by each caller rather than passed
                // further up.
                throw new Exception("Upload to EDDN failed. " + detail + "Response: " + responseText);
            }

            Trace.TraceInformation("Uploaded data to EDDN successfully");
        }

        /// <summary>
        /// An explicit isTest overrides the beta check. manuallyApproved goes into the header only
        /// when isManuallyApproved is true, because any other value becomes null and is then left
        /// out.
        /// </summary>
        public async Task SendJournalEvent(JournalEventArgs e, Status.Location location, CancellationToken token, bool? isTest = default, bool? isManuallyApproved = default)
        {
            bool isTestMessage = isTest ?? screenManager.StatusManager.IsGameInBeta;

            try
            {
                var msg = new Dictionary<string, object>
                {
                    ["$schemaRef"] = "https://eddn.edcd.io/schemas/journal/1",
                    ["header"] = CreateEddnHeader(screenManager.StatusManager.Commander.Name, isManuallyApproved == true ? true : null)
                };

                // Deep-copies the event so adding location fields and removing properties never
                // alters the caller's event object.
                var item = (e?.OriginalEvent?.DeepClone() as JObject);
                if (item == null)
                {
                    Trace.TraceError("Cannot upload event to EDDB, cannot create message for\n" + e.OriginalEvent?.ToString());
                    return;
                }

                // This and the other throws below are caught by the handlers at the end of the
                // method, so they end in a logged failure rather than reaching the caller.
                if (location == null)
                {
                    throw new ArgumentNullException(nameof(location));
                }

                // Location fields are filled only when the event lacks them; values already
                // present in the event are kept.
                if (item["StarSystem"] == null)
                {
                    if (location.SystemName == null)
                    {
                        Trace.TraceError("Argument StarSystem cannot be null for this event: " + item.ToString());
                        throw new InvalidOperationException("StarSystem");
                    }
                    item["StarSystem"] = location.SystemName;
                }

                if (item["SystemAddress"] == null)
                {
                    if (location.SystemAddress == 0)
                    {
                        Trace.TraceError("Argument SystemAddress cannot be null for this event: " + item.ToString());
                        throw new InvalidOperationException("StarSystem");
                    }
                    item["SystemAddress"] = location.SystemAddress;
                }

                // StarPos is added from the location only if the event's system name matches it;
                // otherwise the status manager's current-system coordinates are used when its name
                // matches, and with neither the event is dropped.
                if (item["StarPos"] == null)
                {
                    SystemPosition position = location.StarPosition;
                    if (item["StarSystem"].Value<string>() != location.SystemName)
                    {
                        Trace.TraceError($"Event says we're in {item["StarSystem"].Value<string>()}, but location says {location.SystemName}.");
                        if (item["StarSystem"].Value<string>() == screenManager.StatusManager.CurrentSystem?.Name && screenManager.StatusManager.CurrentSystem.Coords != null)
                        {
                            Trace.TraceInformation("However, status manager does agree on event, using it's position");
                            position = new SystemPosition
                            {
                                X = screenManager.StatusManager.CurrentSystem.Coords.X,
                                Y = screenManager.StatusManager.CurrentSystem.Coords.Y,
                                Z = screenManager.StatusManager.CurrentSystem.Coords.Z
                            };
                        }
                        else
                        {
                            Trace.TraceError($"StarPosition will not be accurate, not sending event.");
                            return;
                        }
                    }

                    // A zero position is accepted only for a system named Sol, compared ignoring
                    // case; for any other system it is treated as missing.
                    if (position.IsZero() && !item["StarSystem"].Value<string>().Equals("Sol", StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.TraceError("Argument StarPos cannot be null for this event: " + item.ToString());
                        throw new InvalidOperationException("StarPos");
                    }

                    item["StarPos"] = new JArray
                            {
                                position.X,
                                position.Y,
                                position.Z
                            };
                }

                // Runs last so properties added above, which are not on the removal list, are
                // kept.
                RemoveDisallowedProperties(item);

                msg["message"] = item;

                await UploadMessageToEDDN(msg, isTestMessage, token);
            }
            catch (WebException we)
            {
                LogEddnUploadFailure("Error uploading Journal event to EDDN", we);
            }
            catch (Exception ex)
            {
                LogEddnUploadFailure("Error uploading Journal event to EDDN", ex);
            }
        }

        /// <summary>
        /// Copies the property list first because removing properties while enumerating the
        /// object's live collection would break the loop. The same rules apply at every depth:
        /// nested objects and objects inside arrays are cleaned recursively. Listed names and any
        /// name ending in _Localised, compared ignoring case, are removed.
        /// </summary>
        private void RemoveDisallowedProperties(JObject item)
        {
            JProperty[] properties = item.Properties().ToArray();
            foreach (var property in properties)
            {
                switch (property.Name)
                {
                    // Disallowed property names
                    case "HappiestSystem":
                    case "HomeSystem":
                    case "ActiveFine":
                    case "MyReputation":
                    case "SquadronFaction":

                    case "CockpitBreach":
                    case "BoostUsed":
                    case "FuelLevel":
                    case "Longitude":
                    case "FuelUsed":
                    case "JumpDist":
                    case "Latitude":
                    case "Wanted":

                        property.Remove();
                        break;

                    default:
                        if (property.Name.EndsWith("_Localised", StringComparison.OrdinalIgnoreCase))
                        {
                            property.Remove();
                        }
                        else
                        {
                            if (property.Value is JArray array)
                            {
                                foreach (var child in array)
                                {
                                    if (child is JObject childObject)
                                    {
                                        RemoveDisallowedProperties(childObject);
                                    }
                                }
                            }
                            else if (property.Value is JObject childObject)
                            {
                                RemoveDisallowedProperties(childObject);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// The timestamp is converted to UTC and formatted to whole seconds with a trailing Z, e.g.
        /// 2:05:09 pm UTC becomes T14:05:09Z.
        /// </summary>
        internal async Task UploadBlackmarketEvent(MarketSellEventArgs e, CancellationToken token)
        {
            try
            {
                bool isTestMessage = screenManager.StatusManager.IsGameInBeta;
                // A null closest station also yields an empty name here and is skipped with the
                // same log line.
                var stationName = ExternalUploadStationPolicy.NormalizeStationName(screenManager.StatusManager.ClosestStation?.Name);
                if (string.IsNullOrEmpty(stationName))
                {
                    Trace.TraceInformation("Skipping EDDN blackmarket upload because station name is a temporary operation placeholder.");
                    return;
                }

                // Checked after the station name, so an undocked player with a stale station name
                // is still rejected.
                if (!screenManager.StatusManager.IsDocked)
                {
                    Trace.TraceWarning("UploadBlackMarketEvent cannot continue because status manager reports we're not docked.");
                    return;
                }

                var msg = new Dictionary<string, object>
                {
                    ["$schemaRef"] = "https://eddn.edcd.io/schemas/blackmarket/1",
                    ["header"] = CreateEddnHeader(screenManager.StatusManager.Commander.Name),
                    ["message"] = new
                    {
                        systemName = screenManager.StatusManager.CurrentSystem.Name,
                        stationName,
                        timestamp = e.Timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                        itemName = e.Type,
                        itemPrice = e.SellPrice,
                        legalItem = !e.IllegalGoods,
                    }
                };

                await UploadMessageToEDDN(msg, isTestMessage, token);
            }
            catch (WebException we)
            {
                LogEddnUploadFailure("Error uploading BlackMarket event to EDDN", we);
            }
            catch (Exception ex)
            {
                LogEddnUploadFailure("Error uploading BlackMarket event to EDDN", ex);
            }
        }

        internal async Task UploadMarketInfo(MarketEventArgs info, bool isTestMessage, CancellationToken token)
        {
            try
            {
                // The market id policy and station name resolution both run before any message is
                // built, so skipped markets never reach the network.
                if (!ExternalUploadStationPolicy.ShouldUploadForMarketId(info?.MarketID))
                {
                    Trace.TraceInformation($"Skipping EDDN market upload because market ID {info?.MarketID} is below 128000000.");
                    return;
                }

                var stationName = ExternalUploadStationPolicy.ResolveStationName(info?.StationName, info?.StationName_Localised);
                if (string.IsNullOrEmpty(stationName))
                {
                    Trace.TraceInformation("Skipping EDDN market upload because station name is a temporary operation placeholder.");
                    return;
                }

                var msg = new Dictionary<string, object>
                {
                    ["$schemaRef"] = "https://eddn.edcd.io/schemas/commodity/3",
                    ["header"] = CreateEddnHeader(screenManager.StatusManager.Commander.Name),
                    ["message"] = new
                    {
                        systemName = info.StarSystem,
                        stationName,
                        marketId = info.MarketID,
                        timestamp = info.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                        commodities = info.Items.Where(c => c.Producer || c.Consumer).Select(c => new
                        {
                            name = c.Name.Substring(1, c.Name.Length - 7),
                            meanPrice = c.MeanPrice,
                            buyPrice = c.BuyPrice,
                            stock = c.Stock,
                            stockBracket = c.StockBracket,
                            sellPrice = c.SellPrice,
                            demand = c.Demand,
                            demandBracket = c.DemandBracket,
                        }
                        )
                    }
                };

                // Test mode applies when either the caller asked for it or the game is a beta
                // build.
                isTestMessage = isTestMessage || screenManager.StatusManager.IsGameInBeta;
                await UploadMessageToEDDN(msg, isTestMessage, token);
            }
            catch (WebException we)
            {
                LogEddnUploadFailure("Error uploading MarketEvent to EDDN", we);
            }
            catch (Exception ex)
            {
                LogEddnUploadFailure("Error uploading MarketEvent to EDDN", ex);
            }
        }
    }
}
