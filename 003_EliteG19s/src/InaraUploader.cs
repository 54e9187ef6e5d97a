using System.Diagnostics;
using System.Net.Http;
using System.Text;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EliteG19s;

/// <summary>
/// Collects commander events in the form of the Inara API and sends them in one batch. Events that
/// could not be sent stay queued and are kept in the commander's memory between runs.
/// </summary>
public class InaraUploader
{
    /// <summary>The API endpoint; the environment variable ELITEG19S_INARA_URL points it elsewhere (a local stand-in).</summary>
    public static string ApiUrl { get; set; } = Environment.GetEnvironmentVariable("ELITEG19S_INARA_URL") is { Length: > 0 } url ? url : "https://inara.cz/inapi/v1/";

    private const int MaxQueuedEvents = 1000;
    private readonly IScreenManager screenManager;
    private readonly HttpClient httpClient;
    private readonly List<JObject> events = [];
    private readonly SemaphoreSlim uploadLock = new(1, 1);

    public InaraUploader(IScreenManager screenManager, HttpClient httpClient)
    {
        this.screenManager = screenManager;
        this.httpClient = httpClient ?? HttpHelper.Client;
    }

    public int QueuedEventCount
    {
        get
        {
            lock (events)
                return events.Count;
        }
    }

    /// <summary>Queues one event; the oldest events are dropped beyond the queue limit.</summary>
    public void AddEvent(string eventName, DateTime timestamp, JToken eventData)
    {
        var evt = new JObject
        {
            ["eventName"] = eventName,
            ["eventTimestamp"] = timestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["eventData"] = eventData ?? new JObject()
        };
        lock (events)
        {
            events.Add(evt);
            if (events.Count > MaxQueuedEvents)
                events.RemoveRange(0, events.Count - MaxQueuedEvents);
        }
    }

    /// <summary>Takes back the events a previous run could not send.</summary>
    public void RestoreEvents()
    {
        var memory = screenManager.MemoryManager?.Memory;
        if (memory?.UnsentInaraEvents == null || memory.UnsentInaraEvents.Count == 0)
            return;
        lock (events)
        {
            foreach (var item in memory.UnsentInaraEvents)
            {
                if ((item as JObject ?? (item is string s ? JObject.Parse(s) : JObject.FromObject(item))) is JObject evt && !events.Any(e => JToken.DeepEquals(e, evt)))
                    events.Add(evt);
            }
        }
        memory.UnsentInaraEvents = null;
    }

    /// <summary>Keeps the unsent events in the commander's memory.</summary>
    public void SaveEvents()
    {
        var memory = screenManager.MemoryManager?.Memory;
        if (memory == null || memory == Memories.Memory.DUMMY)
            return;
        lock (events)
            memory.UnsentInaraEvents = events.Count == 0 ? null : events.Select(e => (object)e.ToString(Formatting.None)).ToList();
        screenManager.MemoryManager.Save();
    }

    /// <summary>
    /// Sends the queued events when uploads are allowed and an API key is set. Returns true when
    /// the queue is empty afterwards; on a failure the events stay queued.
    /// </summary>
    public async Task<bool> UploadEvents(CancellationToken token)
    {
        var memory = screenManager.MemoryManager?.Memory;
        if (memory == null || !memory.IsInaraUploadAllowed || string.IsNullOrEmpty(memory.InaraApiKey) || string.IsNullOrEmpty(memory.Name))
            return false;
        if (screenManager.StatusManager?.ShouldSuppressExternalUploads == true)
            return false;

        await uploadLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            List<JObject> batch;
            lock (events)
                batch = [.. events];
            if (batch.Count == 0)
                return true;

            var request = new JObject
            {
                ["header"] = new JObject
                {
                    ["appName"] = "EliteG19s",
                    ["appVersion"] = screenManager.Options?.Version ?? "",
                    ["isBeingDeveloped"] = false,
                    ["APIkey"] = memory.InaraApiKey,
                    ["commanderName"] = memory.Name,
                    ["commanderFrontierID"] = memory.FrontierId ?? ""
                },
                ["events"] = new JArray(batch)
            };
            using var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await httpClient.PostAsync(ApiUrl, content, token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Trace.TraceWarning($"Inara upload failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                return false;
            }

            var status = JObject.Parse(body)["header"]?.Value<int?>("eventStatus") ?? 0;
            // 200 ok, 204 partially ok (the rejected events are not sent again), 4xx: nothing accepted.
            if (status is 200 or 202 or 204)
            {
                lock (events)
                    events.RemoveAll(batch.Contains);
                return true;
            }
            Trace.TraceWarning($"Inara rejected the upload: {status} {JObject.Parse(body)["header"]?.Value<string>("eventStatusText")}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            Trace.TraceWarning("Inara upload failed: " + ex.GetErrorMessage());
            return false;
        }
        finally
        {
            uploadLock.Release();
        }
    }
}
