/*
 * Sends the player's visited star systems and game journal events to the EDSM web API.
 * UploadSystemToEDSM posts a form to api-logs-v1/set-log for each new system after the first one
 * it sees. The two UploadJournalToEDSMAsync overloads build a JSON payload with commander, API key
 * and version fields and pass it to PostJournalPayloadAsync, which posts to api-journal-v1 and, on
 * one specific missing-commander reply, resends the same fields as multipart form data. Uploads
 * are skipped when external uploads are suppressed, when CheckApiKey fails or when the commander
 * name is blank. Journal uploads drop event types on EDSM's discard list, which is cached for a
 * refresh interval under a lock.
 */
using System.Diagnostics;
using EDDBInfo.Models.Spansh;
using Station = EDDBInfo.Models.Spansh.Station;
using EliteG19s.Memories;
using EliteG19s.Status;
using EliteG19s.Utilities;
using EliteJournalReader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s
{
    public class EDSMUploader
    {
        public static string URL => EDDBInfo.EDSMInfoProvider.BaseAddress + "/"; // the address the EDSM setting points at
        /// <summary>
        /// How long a downloaded discard list counts as fresh; the constructor defaults it to six
        /// hours.
        /// </summary>
        private readonly TimeSpan discardedEventsRefreshInterval;
        /// <summary>
        /// Guards discardedEvents and discardedEventsLastRefreshUtc, so the freshness check and the
        /// cache update always see both fields together.
        /// </summary>
        private readonly object discardedEventsLock = new();
        private readonly IScreenManager screenManager;
        private readonly HttpClient httpClient;
        /// <summary>
        /// The first system passed to UploadSystemToEDSM; together with isFirstSystem it keeps that
        /// system from being uploaded.
        /// </summary>
        private EDDBInfo.Models.Spansh.StarSystem firstSystem;
        /// <summary>
        /// The most recent system handled; a call with an equal system returns early without
        /// posting.
        /// </summary>
        private EDDBInfo.Models.Spansh.StarSystem lastSystem;
        private HashSet<string> discardedEvents;
        /// <summary>
        /// MinValue makes the cache stale until a fetch or a fallback stores a time.
        /// </summary>
        private DateTime discardedEventsLastRefreshUtc = DateTime.MinValue;
        private bool isFirstSystem = true;
        /// <summary>
        /// Set once the blank-commander message has been logged, so repeated skips log it only
        /// once; cleared when a name is found.
        /// </summary>
        private bool loggedBlankCommanderName;

        public EDSMUploader(IScreenManager screenManager, HttpClient httpClient = null, TimeSpan? discardedEventsRefreshInterval = null)
        {
            this.screenManager = screenManager;
            // The injected client serves the discard-list download and the journal posts; without
            // one, the shared HttpHelper.Client is used.
            this.httpClient = httpClient ?? HttpHelper.Client;
            this.discardedEventsRefreshInterval = discardedEventsRefreshInterval ?? TimeSpan.FromHours(6);
        }

        /// <summary>
        /// Upload to EDSM.net
        /// </summary>
        internal async Task UploadSystemToEDSM(EDDBInfo.Models.Spansh.StarSystem system, Location location, bool isTestMessage, CancellationToken token)
        {
            if (system == null || screenManager.StatusManager.ShouldSuppressExternalUploads)
            {
                return;
            }

            SystemPosition sp = location.StarPosition;

            // A repeat of the last system, or a cancelled token, returns here before any state
            // changes.
            if (system.Equals(lastSystem) || token.IsCancellationRequested)
            {
                return;
            }

            // lastSystem is recorded before the permission and commander checks, so a system
            // skipped for those reasons is not retried on a later call with the same system.
            lastSystem = system;
            firstSystem ??= system;

            // Trace: the first call with system A sets firstSystem to A, and isFirstSystem stays
            // true, so A is not uploaded; a later call with B sets isFirstSystem to false, and it
            // never turns true again, so B and every later new system go on.
            if (isFirstSystem && firstSystem != null)
            {
                isFirstSystem = firstSystem.Equals(system);
            }

            // CheckApiKey runs first and may ask for and store a key, or switch uploads off.
            if (CheckApiKey() && !isFirstSystem)
            {
                // A coordinate mismatch is only logged; the journal position sp, not
                // system.Coords, is what gets sent.
                if (!system.Coords.Equals(sp.X, sp.Y, sp.Z))
                {
                    Trace.TraceInformation($"The journal reports a different location ({sp}) " +
                                           $"for the location of star system {location.SystemName} than EDDB does: ({system.Coords}).");
                }

                // Test messages stop here, so nothing is posted to set-log for them.
                if (!isTestMessage && !token.IsCancellationRequested && TryGetCommanderNameForUpload(out var commanderName))
                {
                    try
                    {
                        // dateVisited is the current UTC time formatted with the invariant
                        // culture, so local culture settings do not change it.
                        var parameters = new List<KeyValuePair<string, string>>
                        {
                            new("systemName", system.Name),
                            new("commanderName", commanderName),
                            new("apiKey", screenManager.MemoryManager.Memory.EDSMApiKey),
                            new("fromSoftware", EliteG19sOptions.AppName),
                            new("fromSoftwareVersion", screenManager.Options.Version),
                            new("fromGameVersion", screenManager.StatusManager.FromGameVersion),
                            new("fromGameBuild", screenManager.StatusManager.FromGameBuild),
                            new("dateVisited", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                        };

                        // Coordinates are added only when sp.IsZero() is false, each written with
                        // the invariant culture so decimals use a dot.
                        if (!sp.IsZero())
                        {
                            parameters.Add(new KeyValuePair<string, string>("x", sp.X.ToString(CultureInfo.InvariantCulture)));
                            parameters.Add(new KeyValuePair<string, string>("y", sp.Y.ToString(CultureInfo.InvariantCulture)));
                            parameters.Add(new KeyValuePair<string, string>("z", sp.Z.ToString(CultureInfo.InvariantCulture)));
                        }

                        using (var content = new FormUrlEncodedContent(parameters))
                        using (var response = await HttpHelper.Client.PostAsync(URL + "api-logs-v1/set-log", content).ConfigureAwait(false))
                        {
                            // A non-success status throws here and lands in the catch below, so
                            // the method logs and returns instead of failing the caller.
                            response.EnsureSuccessStatusCode();

                            var value = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var payload = JObject.Parse(value);
                            var msgNumber = payload["msgnum"];
                            // Only msgnum 100 counts as success here; a missing msgnum is logged
                            // as an error together with the raw body.
                            if (msgNumber == null || msgNumber.Value<int>() != 100)
                            {
                                Trace.TraceError("Error uploading system to EDSM: " + value);
                            }
                            else
                            {
                                Trace.TraceInformation($"Uploaded {system.Name} ({system.Coords}) to EDSM successfully.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Error uploading system to EDSM: " + e.GetErrorMessage());
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether EDSM upload may go ahead. A null memory or a disabled flag gives false.
        /// With an empty stored key it asks screenManager for one: a key is saved into memory,
        /// while a refusal or an empty answer switches IsEDSMUploadAllowed off, so later calls
        /// return false without asking again.
        /// </summary>
        private bool CheckApiKey()
        {
            var memory = screenManager.MemoryManager.Memory;

            if (memory is not { IsEDSMUploadAllowed: true })
            {
                return false;
            }

            if (string.IsNullOrEmpty(memory.EDSMApiKey))
            {
                if (!screenManager.GetEdsmApiKey(out var edsmApiKey) || string.IsNullOrEmpty(edsmApiKey))
                {
                    memory.IsEDSMUploadAllowed = false;
                }
                else
                {
                    memory.EDSMApiKey = edsmApiKey;
                }
            }

            return memory.IsEDSMUploadAllowed;
        }

        /// <summary>
        /// Returns the journal event names EDSM discards, blocking on a download when the cache is
        /// missing or stale. A failed download returns a new empty set stored without a refresh
        /// time, so the next call downloads again. A body that fails to parse leaves
        /// fetchedDiscardedEvents null, and the cache update decides what is returned.
        /// </summary>
        public HashSet<string> GetDiscardedEvents()
        {
            if (TryGetCachedDiscardedEvents(DateTime.UtcNow, out var cachedDiscardedEvents))
            {
                return cachedDiscardedEvents;
            }

            // Declared outside the try blocks so both catch handlers can log whatever text was
            // received.
            string result = "";
            HashSet<string> fetchedDiscardedEvents = null;
            try
            {
                var uri = new Uri(URL + "api-journal-v1/discard");
                
                try
                {
                    // Blocks the calling thread until the download completes or fails.
                    result = httpClient.GetStringAsync(uri).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error downloading list of discarded Edsm events: " + ex.GetErrorMessage());
                    Trace.TraceInformation("Discarded events json received from edsm.net:" + Environment.NewLine + result);
                    // The empty set is stored but the refresh time is not, so the cache stays
                    // stale and the next call retries.
                    discardedEvents = new HashSet<string>();
                    return discardedEvents;
                }

                var le = JsonConvert.DeserializeObject<List<string>>(result);
                // A JSON null body yields an empty set rather than a null one.
                fetchedDiscardedEvents = new HashSet<string>(le ?? new List<string>());
            }
            catch (Exception e)
            {
                Trace.TraceError("Error downloading list of discarded Edsm events: " + e.GetErrorMessage());
                Trace.TraceInformation("Discarded events json received from edsm.net:" + Environment.NewLine + result);
            }

            return ApplyDiscardedEventsCacheUpdate(DateTime.UtcNow, fetchedDiscardedEvents);
        }

        /// <summary>
        /// Fresh means a set exists and less than the interval has passed: with six hours and a
        /// refresh at 10:00, a call at 15:59 gets the cache, while one at 16:00 is stale because
        /// the comparison is strict.
        /// </summary>
        private bool TryGetCachedDiscardedEvents(DateTime nowUtc, out HashSet<string> cachedDiscardedEvents)
        {
            lock (discardedEventsLock)
            {
                var hasCachedEvents = discardedEvents != null;
                var cacheIsFresh = hasCachedEvents && nowUtc - discardedEventsLastRefreshUtc < discardedEventsRefreshInterval;
                if (!cacheIsFresh)
                {
                    cachedDiscardedEvents = null;
                    return false;
                }

                cachedDiscardedEvents = discardedEvents;
                return true;
            }
        }

        /// <summary>
        /// Stores a fetched set with its time. With nothing fetched, it returns any older set
        /// without renewing its time, so the next call tries again; with no set at all, it caches
        /// an empty one as fresh for a full interval.
        /// </summary>
        private HashSet<string> ApplyDiscardedEventsCacheUpdate(DateTime nowUtc, HashSet<string> fetchedDiscardedEvents)
        {
            lock (discardedEventsLock)
            {
                if (fetchedDiscardedEvents != null)
                {
                    discardedEvents = fetchedDiscardedEvents;
                    discardedEventsLastRefreshUtc = nowUtc;
                    return discardedEvents;
                }

                if (discardedEvents != null)
                {
                    return discardedEvents;
                }

                discardedEvents = new HashSet<string>();
                discardedEventsLastRefreshUtc = nowUtc;
                return discardedEvents;
            }
        }

        /// <summary>
        /// Upload to EDSM.net
        /// </summary>
        internal async Task<bool> UploadJournalToEDSMAsync(IEnumerable<JToken> batch, bool isGameInBeta, CancellationToken token, bool isTestMessage = false)
        {
            // Returns true when the batch is sent or deliberately skipped (beta game, suppression,
            // uploads off, no key, cancellation, blank commander), and false for a null or empty
            // batch or a failed upload.
            if (isGameInBeta)
            {
                Trace.TraceInformation("Skipping EDSM journal upload because api-journal-v1 only supports Live journals.");
                return true;
            }

            if (screenManager.StatusManager.ShouldSuppressExternalUploads)
            {
                return true;
            }

            if (batch == null || !batch.Any())
            {
                return false;
            }

            bool result;
            if (screenManager.MemoryManager.Memory is { IsJournalUploadAllowed: true } && CheckApiKey() && !token.IsCancellationRequested)
            {
                if (!TryGetCommanderNameForUpload(out var commanderName))
                {
                    return true;
                }

                try
                {
                    var discardedEvents = GetDiscardedEvents();
                    // Events with no event name or with a discarded one are dropped, and each kept
                    // event is serialized compactly; if all are dropped, an empty message array is
                    // still posted.
                    var events = batch
                        .Where(evt =>
                        {
                            var eventName = evt.Value<string>("event");
                            return eventName != null && !discardedEvents.Contains(eventName);
                        })
                        .Select(evt => evt.ToString(Formatting.None))
                        .ToArray();
                    var payload = new JObject
                    {
                        ["commanderName"] = commanderName,
                        ["apiKey"] = screenManager.MemoryManager.Memory.EDSMApiKey,
                        ["fromSoftware"] = EliteG19sOptions.AppName,
                        ["fromSoftwareVersion"] = screenManager.Options.Version,
                        ["fromGameVersion"] = screenManager.StatusManager.FromGameVersion,
                        ["fromGameBuild"] = screenManager.StatusManager.FromGameBuild,
                        ["message"] = new JArray(events)
                    };
                    // Exceptions from the discard list, the payload or the post, including a reply
                    // that is not JSON, end in the catch below and give false.
                    return await PostJournalPayloadAsync(payload, isTestMessage, "EDSM Journal Batch Message", token).ConfigureAwait(false);
                }
                catch (Exception e)
                {

                    Trace.TraceError("Unknown error uploading journal entry to EDSM: " + e.GetErrorMessage());
                    Trace.TraceInformation(e.ToString());

                    return false;
                }
            }

            result = true;
            return result;
        }

        /// <summary>
        /// Single-event variant with the same skip and return rules. The discard check uses the
        /// eventType argument, not the event's own field, and the event is enriched from
        /// transientState; message is sent as a JSON string, not an array.
        /// </summary>
        internal async Task<bool> UploadJournalToEDSMAsync(JToken evt, string eventType, EdsmTransientState transientState, bool isGameInBeta, CancellationToken token, bool isTestMessage = false)
        {
            if (isGameInBeta)
            {
                Trace.TraceInformation("Skipping EDSM journal upload because api-journal-v1 only supports Live journals.");
                return true;
            }

            if (screenManager.StatusManager.ShouldSuppressExternalUploads)
            {
                return true;
            }

            if (evt == null)
            {
                return false;
            }

            bool result;
            if (screenManager.MemoryManager.Memory is { IsJournalUploadAllowed: true } && CheckApiKey() && !token.IsCancellationRequested)
            {
                // Checked before the commander name, so a discarded event returns true even when
                // the name is blank.
                if (GetDiscardedEvents().Contains(eventType))
                {
                    return true;
                }

                if (!TryGetCommanderNameForUpload(out var commanderName))
                {
                    return true;
                }

                try
                {
                    // Working on a deep clone leaves the caller's token without the underscore
                    // fields added below.
                    var enrichedEvent = evt.DeepClone();
                    // System fields are added only for a system with Id64 above zero; a null state
                    // or system adds none.
                    if (transientState?.System is { Id64: > 0 })
                    {
                        enrichedEvent["_systemAddress"] = transientState.System.Id64;
                        enrichedEvent["_systemName"] = transientState.System.Name;
                        enrichedEvent["_systemCoordinates"] = JArray.FromObject(transientState.System.Coords.ToArray());
                    }

                    // A null market id or an empty normalized station name leaves that field out.
                    var marketId = ExternalUploadStationPolicy.NormalizeMarketId(transientState?.Station?.Id);
                    if (marketId.HasValue)
                    {
                        enrichedEvent["_marketId"] = marketId.Value;
                    }

                    var stationName = ExternalUploadStationPolicy.NormalizeStationName(transientState?.Station?.Name);
                    if (!string.IsNullOrEmpty(stationName))
                    {
                        enrichedEvent["_stationName"] = stationName;
                    }

                    // The ship id is only added when a transient state is present.
                    if (transientState != null)
                    {
                        enrichedEvent["_shipId"] = transientState.ShipID;
                    }

                    var payload = new JObject
                    {
                        ["commanderName"] = commanderName,
                        ["apiKey"] = screenManager.MemoryManager.Memory.EDSMApiKey,
                        ["fromSoftware"] = EliteG19sOptions.AppName,
                        ["fromSoftwareVersion"] = screenManager.Options.Version,
                        ["fromGameVersion"] = screenManager.StatusManager.FromGameVersion,
                        ["fromGameBuild"] = screenManager.StatusManager.FromGameBuild,
                        ["message"] = enrichedEvent.ToString(Formatting.None)
                    };
                    return await PostJournalPayloadAsync(payload, isTestMessage, "EDSM Journal Message " + eventType, token).ConfigureAwait(false);
                }
                catch (Exception e)
                {

                    Trace.TraceError("Unknown error uploading journal entry to EDSM: " + e.GetErrorMessage());
                    Trace.TraceInformation(e.ToString());

                    return false;
                }
            }

            result = true;
            return result;
        }

        /// <summary>
        /// Posts compact JSON and returns true only for HTTP success with msgnum 100 to 104. An
        /// HTTP error is logged and returns false without a retry. A successful status with another
        /// msgnum is retried once as multipart when ShouldRetryAsMultipart allows, and only the
        /// retry's failure is then logged.
        /// </summary>
        private async Task<bool> PostJournalPayloadAsync(JObject payload, bool isTestMessage, string description, CancellationToken token)
        {
            var json = payload.ToString(Formatting.None);

            // The JSON content is disposed when the method ends; the multipart retry sends its own
            // content object.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var jsonResponse = await SendJournalPayloadAsync(content, isTestMessage, description, token).ConfigureAwait(false);
            if (!jsonResponse.IsHttpSuccess)
            {
                LogJournalUploadFailure(jsonResponse);
                return false;
            }
            if (jsonResponse.IsSuccess)
            {
                return true;
            }

            if (ShouldRetryAsMultipart(payload, jsonResponse))
            {
                using var multipart = CreateMultipartJournalPayload(payload);
                var multipartResponse = await SendJournalPayloadAsync(multipart, isTestMessage, description + " (multipart)", token).ConfigureAwait(false);
                if (multipartResponse.IsHttpSuccess && multipartResponse.IsSuccess)
                {
                    return true;
                }

                LogJournalUploadFailure(multipartResponse);
                return false;
            }

            LogJournalUploadFailure(jsonResponse);
            return false;
        }

        /// <summary>
        /// Sends one content object to api-journal-v1 and sorts the reply: a non-2xx status gives
        /// IsHttpSuccess false and msgnum 0; an empty body gives HTTP success but failure;
        /// otherwise msgnum decides, with 100 to 104 as success. A body that is not JSON makes
        /// JObject.Parse throw to the caller.
        /// </summary>
        private async Task<JournalUploadResponse> SendJournalPayloadAsync(HttpContent content, bool isTestMessage, string description, CancellationToken token)
        {
            string endpoint = URL + "api-journal-v1";
            using var response = await httpClient.PostAsync(new Uri(endpoint), content, token).ConfigureAwait(false);
            var value = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new JournalUploadResponse(false, 0, value, response.StatusCode, response.ReasonPhrase, false);
            }

            // For test messages, the raw reply is traced on any successful status, whatever msgnum
            // it carries.
            if (isTestMessage)
            {
                Trace.TraceInformation(description + " uploaded to EDSM api-journal-v1:\n" + value);
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return new JournalUploadResponse(false, 0, value, response.StatusCode, response.ReasonPhrase, true);
            }

            var payload = JObject.Parse(value);
            // A missing or null msgnum becomes 0, which is outside 100 to 104 and counts as
            // failure.
            var messageNumber = payload.Value<int?>("msgnum") ?? 0;
            if (messageNumber is >= 100 and <= 104)
            {
                return new JournalUploadResponse(true, messageNumber, value, response.StatusCode, response.ReasonPhrase, true);
            }

            return new JournalUploadResponse(false, messageNumber, value, response.StatusCode, response.ReasonPhrase, true);
        }

        /// <summary>
        /// Retries only for msgnum 201 whose body mentions a missing commander name while the
        /// payload does carry a non-blank name; a null body makes the comparison false.
        /// </summary>
        private static bool ShouldRetryAsMultipart(JObject payload, JournalUploadResponse response)
        {
            if (response.IsSuccess || response.MessageNumber != 201)
            {
                return false;
            }

            var commanderName = payload.Value<string>("commanderName");
            if (string.IsNullOrWhiteSpace(commanderName))
            {
                return false;
            }

            return response.ResponseBody?.IndexOf("Missing commander name", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Copies the JSON payload's fields into multipart form parts, with missing values sent as
        /// empty strings.
        /// </summary>
        private static MultipartFormDataContent CreateMultipartJournalPayload(JObject payload)
        {
            var content = new MultipartFormDataContent();
            content.Add(new StringContent(payload.Value<string>("commanderName") ?? string.Empty), "commanderName");
            content.Add(new StringContent(payload.Value<string>("apiKey") ?? string.Empty), "apiKey");
            content.Add(new StringContent(payload.Value<string>("fromSoftware") ?? string.Empty), "fromSoftware");
            content.Add(new StringContent(payload.Value<string>("fromSoftwareVersion") ?? string.Empty), "fromSoftwareVersion");
            content.Add(new StringContent(payload.Value<string>("fromGameVersion") ?? string.Empty), "fromGameVersion");
            content.Add(new StringContent(payload.Value<string>("fromGameBuild") ?? string.Empty), "fromGameBuild");

            var messageToken = payload["message"];
            // A string message from the single-event payload is sent unchanged; the batch array is
            // serialized compactly; a missing message gives an empty part.
            var messageText = messageToken?.Type == JTokenType.String
                ? messageToken.Value<string>()
                : messageToken?.ToString(Formatting.None) ?? string.Empty;
            content.Add(new StringContent(messageText, Encoding.UTF8, "application/json"), "message");
            return content;
        }

        private static void LogJournalUploadFailure(JournalUploadResponse response)
        {
            // The HTTP status and reason are added only for transport failures; EDSM-level
            // failures are logged with the body alone.
            var details = response.IsHttpSuccess
                ? string.Empty
                : $" HTTP {(int)response.StatusCode} {response.ReasonPhrase ?? "<no reason>"}.";
            if (string.IsNullOrWhiteSpace(response.ResponseBody))
            {
                Trace.TraceError("Error uploading journal entry to EDSM:" + details + " empty response body");
                return;
            }

            Trace.TraceError("Error uploading journal entry to EDSM:" + details + " Response: " + response.ResponseBody);
        }

        /// <summary>
        /// Yields the trimmed commander name from StatusManager; a null commander or a blank name
        /// returns false and logs once until a non-blank name is seen again.
        /// </summary>
        private bool TryGetCommanderNameForUpload(out string commanderName)
        {
            commanderName = screenManager.StatusManager.Commander?.Name?.Trim();
            if (!string.IsNullOrEmpty(commanderName))
            {
                loggedBlankCommanderName = false;
                return true;
            }

            if (!loggedBlankCommanderName)
            {
                Trace.TraceInformation("Skipping EDSM upload because commander name is blank.");
                loggedBlankCommanderName = true;
            }

            return false;
        }

        /// <summary>
        /// Result of one api-journal-v1 post: IsHttpSuccess follows the status code, IsSuccess
        /// needs HTTP success and msgnum 100 to 104, and MessageNumber is 0 when no msgnum was
        /// read.
        /// </summary>
        private readonly struct JournalUploadResponse
        {
            public JournalUploadResponse(bool isSuccess, int messageNumber, string responseBody, HttpStatusCode statusCode, string reasonPhrase, bool isHttpSuccess)
            {
                IsSuccess = isSuccess;
                MessageNumber = messageNumber;
                ResponseBody = responseBody;
                StatusCode = statusCode;
                ReasonPhrase = reasonPhrase;
                IsHttpSuccess = isHttpSuccess;
            }

            public bool IsSuccess { get; }

            public int MessageNumber { get; }

            public string ResponseBody { get; }

            public HttpStatusCode StatusCode { get; }

            public string ReasonPhrase { get; }

            public bool IsHttpSuccess { get; }
        }
    }
}
