/*
 * Hosts an optional LAN HTTP API on Kestrel that exposes game status and remote commands. Start
 * builds a slim web app, installs CORS and API-key middleware ahead of the routes, and subscribes
 * to StatusManager events; Stop unsubscribes, drops stream clients and stops the host. Status
 * events build a snapshot that is compared with the last one sent, guarded by _snapshotLock, and
 * pushed as a full snapshot or a delta to the server-sent-event clients in _sseClients, guarded by
 * _sseClientsLock. Command requests are matched by route name against a handler dictionary built
 * once in the constructor, their bodies reshaped by PayloadNormalizer, and run against
 * RemoteControl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EliteG19s.Options;
using EliteG19s.Service;
using EliteG19s.RemoteCommands;

namespace EliteG19s.Api;

/// <summary>
/// Owns the web host, the list of open event streams and the status baseline; Start, Stop,
/// ApplyPortChange and Dispose are the lifecycle entry points.
/// </summary>
public class ApiManager : IDisposable
{
    private readonly EliteG19sOptions _options;
    private readonly StatusManager _statusManager;
    private readonly RemoteControl _remoteControl;
    /// <summary>
    /// Keyed by command name; the POST route looks up its {name} segment here and GET /api/commands
    /// lists every value.
    /// </summary>
    private readonly Dictionary<string, RemoteCommandHandler> _commandHandlers;
    private WebApplication? _app;
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    private readonly List<SseClient> _sseClients = new();
    private readonly object _sseClientsLock = new();
    private readonly object _snapshotLock = new();
    /// <summary>
    /// Baseline for delta payloads: null until the first status push, after which each push diffs
    /// against it.
    /// </summary>
    private StatusSnapshot? _lastSnapshot;
    private bool _isRunning;
    private bool _disposed;

    public bool IsRunning => _isRunning;
    /// <summary>
    /// Lets derived classes read and overwrite the running flag that Start, Stop and the event
    /// handlers test.
    /// </summary>
    protected bool IsRunningState { get => _isRunning; set => _isRunning = value; }
    /// <summary>
    /// Set only after the host has started listening, and cleared by Stop or a failed Start.
    /// </summary>
    public string? BaseUrl { get; private set; }

    public ApiManager(EliteG19sOptions options, StatusManager statusManager, RemoteControl remoteControl)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _statusManager = statusManager ?? throw new ArgumentNullException(nameof(statusManager));
        _remoteControl = remoteControl ?? throw new ArgumentNullException(nameof(remoteControl));
        _commandHandlers = RemoteCommandCatalog.CreateHandlers();
    }

    /// <summary>
    /// Does nothing when the API is disabled or already running, so repeated calls are harmless.
    /// </summary>
    public virtual void Start()
    {
        var apiOptions = _options.Api;
        if (apiOptions?.IsEnabled != true)
        {
            return;
        }

        if (_isRunning)
        {
            return;
        }

        // Stop leaves the previous host undisposed, so a restart releases it here before building
        // a new one.
        if (_app != null)
        {
            _app.DisposeAsync().AsTask().Wait(2000);
            _app = null;
        }
        _cts?.Dispose();
        _cts = null;
        _serverTask = null;

        // A blank key is replaced by 16 random bytes written as hex with the dashes removed,
        // giving 32 characters, and stored back into the options so AuthenticateApiKey compares
        // against it.
        if (string.IsNullOrWhiteSpace(apiOptions.ApiKey))
        {
            var keyBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(keyBytes);
            apiOptions.ApiKey = BitConverter.ToString(keyBytes).Replace("-", "");
        }

        try
        {
            var builder = WebApplication.CreateSlimBuilder();
            // A blank bind address listens on every IPv4 interface; an unparsable address makes
            // IPAddress.Parse throw, which the catch below handles like any other start failure.
            var bindAddress = string.IsNullOrWhiteSpace(apiOptions.BindAddress)
                ? "0.0.0.0"
                : apiOptions.BindAddress;

            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                serverOptions.Listen(IPAddress.Parse(bindAddress), apiOptions.Port);
            });

            // Remove the default logging providers
            builder.Logging.ClearProviders();

            _app = builder.Build();
            MapRoutes(_app);

            _cts = new CancellationTokenSource();
            // StartAsync completes once the server is listening, so waiting on it surfaces bind
            // errors such as a port in use before the running flag and BaseUrl are set.
            _serverTask = _app.StartAsync(_cts.Token);
            _serverTask.Wait();
            _isRunning = true;
            BaseUrl = $"http://{bindAddress}:{apiOptions.Port}";

            // Subscribing only after a successful start means status events reach clients only
            // while the host is up; Stop removes these same handlers.
            _statusManager.OnPositionUpdated += StatusManager_OnPositionUpdated;
            _statusManager.Live += StatusManager_OnLive;

            Trace.TraceInformation("LAN API started on " + BaseUrl);
        }
        catch (Exception ex)
        {
            // Errors raised through Wait arrive wrapped in AggregateException, so the base
            // exception is unwrapped to log the real cause.
            var faultedException = ex is AggregateException aggregate ? aggregate.GetBaseException() : ex;
            // Resets every piece of host state to not running so a later Start or ApplyPortChange
            // can try again from scratch.
            if (_app != null)
            {
                try { _app.StopAsync().Wait(1000); } catch { }
                _app.DisposeAsync().AsTask().Wait(1000);
                _app = null;
            }

            _cts?.Dispose();
            _cts = null;
            _serverTask = null;
            _isRunning = false;
            BaseUrl = null;
            Trace.TraceError($"Failed to start LAN API on port {apiOptions.Port}: {faultedException.Message}");
            Trace.TraceInformation(faultedException.ToString());
        }
    }

    /// <summary>
    /// Leaves _app undisposed; Start or Dispose releases it afterwards.
    /// </summary>
    public virtual void Stop()
    {
        if (!_isRunning)
        {
            return;
        }

        _statusManager.OnPositionUpdated -= StatusManager_OnPositionUpdated;
        _statusManager.Live -= StatusManager_OnLive;

        // Open streams are disposed and forgotten before the host stops, so no further events are
        // written to them.
        lock (_sseClientsLock)
        {
            foreach (var client in _sseClients)
            {
                client.Dispose();
            }
            _sseClients.Clear();
        }

        if (_app != null)
        {
            try
            {
                // The wait gives up after two seconds whether or not shutdown finished; failures
                // reported through the wait are ignored so the flags below are still cleared.
                _app.StopAsync().Wait(2000);
            }
            catch (AggregateException)
            {
                // Ignore
            }
        }

        _isRunning = false;
        BaseUrl = null;
    }

    /// <summary>
    /// Returns true when the API is disabled because there is nothing to restart; otherwise it
    /// reads the port already stored in the options.
    /// </summary>
    public bool ApplyPortChange()
    {
        var apiOptions = _options.Api;
        if (apiOptions?.IsEnabled != true)
        {
            return true;
        }

        var wasRunning = _isRunning;

        try
        {
            if (wasRunning)
            {
                Trace.TraceInformation($"Restarting LAN API to apply updated port {apiOptions.Port}");
                Stop();
            }
            else
            {
                Trace.TraceInformation($"Starting LAN API on updated port {apiOptions.Port}");
            }

            Start();

            // Start catches its own failures, so the running flag is the only sign that the new
            // port could not be bound.
            if (!_isRunning)
            {
                Trace.TraceError($"LAN API did not start on updated port {apiOptions.Port}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Failed to apply LAN API port change to port {apiOptions.Port}: {ex.Message}");
            Trace.TraceInformation(ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// Builds the snapshot outside the lock and holds _snapshotLock only while diffing and swapping
    /// the baseline, so each delta matches the snapshot that becomes the next baseline.
    /// </summary>
    internal void OnStatusChanged()
    {
        if (!_isRunning)
        {
            return;
        }

        var snapshot = StatusSerializer.BuildSnapshot(_statusManager);
        string payload;

        lock (_snapshotLock)
        {
            if (_lastSnapshot != null)
            {
                payload = StatusSerializer.SerializeDelta(_lastSnapshot, snapshot);
            }
            else
            {
                payload = StatusSerializer.SerializeSnapshot(snapshot);
            }
            _lastSnapshot = snapshot;
        }

        // A payload that is an empty JSON object is not sent to clients.
        if (payload == "{}")
        {
            return;
        }

        PushToSseClients("status", payload);
    }

    private void StatusManager_OnPositionUpdated(object? sender, PositionUpdatedEventArgs e)
    {
        OnStatusChanged();
    }

    /// <summary>
    /// When the game goes live a full snapshot is pushed under the "snapshot" event and becomes the
    /// new baseline, so later deltas are measured from it.
    /// </summary>
    private void StatusManager_OnLive(object? sender, EventArgs e)
    {
        if (!_isRunning)
        {
            return;
        }

        var snapshot = StatusSerializer.BuildSnapshot(_statusManager);
        var payload = StatusSerializer.SerializeSnapshot(snapshot);

        lock (_snapshotLock)
        {
            _lastSnapshot = snapshot;
        }

        PushToSseClients("snapshot", payload);
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not shift entries still to be visited; with three
    /// clients and the one at index 1 failing, the entry moved down from index 2 has already been
    /// handled.
    /// </summary>
    private void PushToSseClients(string eventType, string data)
    {
        lock (_sseClientsLock)
        {
            for (int i = _sseClients.Count - 1; i >= 0; i--)
            {
                if (!_sseClients[i].TrySendEvent(eventType, data))
                {
                    _sseClients[i].Dispose();
                    _sseClients.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Order matters: the CORS middleware answers OPTIONS preflight requests with 204 before
    /// authentication runs, because browser preflights carry no X-API-Key header and would
    /// otherwise get 401.
    /// </summary>
    private void MapRoutes(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            context.Response.Headers.AccessControlAllowOrigin = "*";
            context.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
            context.Response.Headers.AccessControlAllowHeaders = "Content-Type, X-API-Key";

            if (string.Equals(context.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 204;
                return;
            }

            await next();
        });

        // Every request that reaches the routes below has passed the key check.
        app.Use(AuthenticateApiKey);

        app.MapGet("/api/status", HandleGetStatus);
        app.MapGet("/api/status/stream", HandleStatusStream);
        app.MapGet("/api/commands", HandleGetCommands);
        app.MapPost("/api/command/{name}", (HttpContext context, string name) => 
            HandlePostCommand(context, name));
    }

    /// <summary>
    /// Reads the key from the X-API-Key header first and falls back to the apikey query parameter
    /// only when the header is empty.
    /// </summary>
    private Task AuthenticateApiKey(HttpContext context, RequestDelegate next)
    {
        var configuredKey = _options.Api?.ApiKey;

        var providedKey = context.Request.Headers["X-API-Key"].ToString();
        if (string.IsNullOrEmpty(providedKey))
        {
            providedKey = context.Request.Query["apikey"].ToString();
        }

        // Requires an exact ordinal match; when no key is configured, every request is rejected
        // with 401.
        if (!string.IsNullOrWhiteSpace(configuredKey) && string.Equals(providedKey, configuredKey, StringComparison.Ordinal))
        {
            return next(context);
        }

        context.Response.StatusCode = 401;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync("{\"error\":\"Unauthorized: invalid or missing API key\"}");
    }

    /// <summary>
    /// Always answers 200: a full snapshot while the game is live, otherwise the serializer's
    /// offline JSON.
    /// </summary>
    private Task HandleGetStatus(HttpContext context)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json";

        if (_statusManager.IsLive)
        {
            var snapshot = StatusSerializer.BuildSnapshot(_statusManager);
            var json = StatusSerializer.SerializeSnapshot(snapshot);
            return context.Response.WriteAsync(json);
        }
        else
        {
            var offlineJson = StatusSerializer.SerializeOfflineState();
            return context.Response.WriteAsync(offlineJson);
        }
    }

    /// <summary>
    /// Each request holds one long-lived response that stays registered in _sseClients until the
    /// client disconnects or a write fails.
    /// </summary>
    private async Task HandleStatusStream(HttpContext context)
    {
        lock (_sseClientsLock)
        {
            if (_sseClients.Count >= 10)
            {
                context.Response.StatusCode = 503;
                context.Response.ContentType = "application/json";
                context.Response.WriteAsync("{\"error\":\"Maximum SSE connections reached\"}").Wait();
                return;
            }
        }

        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers.Connection = "keep-alive";

        // Flushing sends the status line and headers immediately, so the client sees the stream
        // open before the first event.
        await context.Response.Body.FlushAsync();

        var writer = new StreamWriter(context.Response.Body) { AutoFlush = false };
        // The client carries the request's abort token, which ends the keep-alive loop below when
        // the connection closes.
        var client = new SseClient(writer, context.RequestAborted);

        lock (_sseClientsLock)
        {
            _sseClients.Add(client);
        }

        try
        {
            string initialPayload;
            if (_statusManager.IsLive)
            {
                var snapshot = StatusSerializer.BuildSnapshot(_statusManager);
                initialPayload = StatusSerializer.SerializeSnapshot(snapshot);
            }
            else
            {
                initialPayload = StatusSerializer.SerializeOfflineState();
            }

            // New clients first receive a full snapshot or the offline state, so later deltas have
            // something to apply to.
            if (!client.TrySendEvent("snapshot", initialPayload))
            {
                return;
            }

            // A keep-alive is sent every 15 seconds; a disconnect cancels the delay with
            // OperationCanceledException, which is caught below.
            while (!client.ClientDisconnected.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), client.ClientDisconnected);
                if (!client.TrySendKeepAlive())
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected normally
        }
        catch (Exception ex) when (ex is SocketException || ex is IOException)
        {
            // Connection dropped unexpectedly
        }
        finally
        {
            // Removal is a no-op when PushToSseClients or Stop has already dropped this client.
            lock (_sseClientsLock)
            {
                _sseClients.Remove(client);
            }
            client.Dispose();
        }
    }

    /// <summary>
    /// Lists one object per registered handler, holding its command name and example payload, as
    /// compact JSON.
    /// </summary>
    private Task HandleGetCommands(HttpContext context)
    {
        var array = new JArray();
        foreach (var handler in _commandHandlers.Values)
        {
            var item = new JObject
            {
                ["command"] = handler.CommandName,
                ["examplePayload"] = handler.ExamplePayload
            };
            array.Add(item);
        }

        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(array.ToString(Formatting.None));
    }

    /// <summary>
    /// Unknown names get 404; otherwise the body is normalized, the handler runs, and its result is
    /// wrapped as {"status":"ok","result":...} with a null result written as literal null.
    /// </summary>
    private async Task HandlePostCommand(HttpContext context, string name)
    {
        context.Response.ContentType = "application/json";

        if (!_commandHandlers.TryGetValue(name, out var handler))
        {
            context.Response.StatusCode = 404;
            await context.Response.WriteAsync($"{{\"error\":\"Unknown command: {name}\"}}");
            return;
        }

        try
        {
            using var reader = new StreamReader(context.Request.Body);
            var bodyString = await reader.ReadToEndAsync();
            var payload = PayloadNormalizer.Normalize(bodyString);

            var result = await handler.HandleCommandAsync(_remoteControl, payload);

            context.Response.StatusCode = 200;
            if (result == null)
            {
                await context.Response.WriteAsync("{\"status\":\"ok\",\"result\":null}");
            }
            else
            {
                var resultJson = JsonConvert.SerializeObject(result);
                await context.Response.WriteAsync($"{{\"status\":\"ok\",\"result\":{resultJson}}}");
            }
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync($"{{\"error\":\"Failed to execute command: {ex.Message}\"}}");
            Trace.TraceError($"Failed to execute command '{name}': {ex.Message}");
            Trace.TraceInformation(ex.ToString());
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stop runs first, then the host Stop left behind is disposed; the flag makes later calls
    /// return at once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            Stop();

            if (_app != null)
            {
                _app.DisposeAsync().AsTask().Wait(2000);
                _app = null;
            }

            _cts?.Dispose();
            _cts = null;
            _serverTask = null;
        }

        _disposed = true;
    }
}

/// <summary>
/// Turns any request body into a JObject so command handlers receive a single shape.
/// </summary>
internal static class PayloadNormalizer
{
    /// <summary>
    /// Blank input gives {}; an object is returned as is; "[1,2]" becomes {"args":[1,2]}; "5"
    /// becomes {"value":5}; text that is not JSON, such as hello, becomes {"value":"hello"}.
    /// </summary>
    public static JObject Normalize(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new JObject();
        }

        try
        {
            var token = JToken.Parse(body);
            if (token.Type == JTokenType.Object)
            {
                return (JObject)token;
            }
            if (token.Type == JTokenType.Array)
            {
                return new JObject { ["args"] = token };
            }
            return new JObject { ["value"] = token };
        }
        catch (JsonException)
        {
            return new JObject { ["value"] = body };
        }
    }
}
