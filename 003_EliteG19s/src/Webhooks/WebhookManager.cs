/*
 * Runs a small HTTP server on a localhost port that answers a health check and dispatches JSON
 * remote commands to handlers keyed by command name. StartAsync validates the options, binds the
 * listener and starts a background accept loop. The loop hands each request to ProcessRequestAsync
 * on the thread pool. That method rejects non-loopback origins, answers OPTIONS and GET, and for
 * POST parses the body and runs the matching handler against the shared RemoteControl. The
 * listener, its cancellation source, the loop task and the enabled flag are swapped together under
 * one lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EliteG19s.Options;
using EliteG19s.RemoteCommands;
using EliteG19s.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Webhooks
{
    /// <summary>
    /// Embedded HTTP listener that exposes remote-control commands and health endpoints.
    /// </summary>
    public class WebhookManager : IDisposable
    {
        private const string RemoteEndpoint = "remote-control";
        private const string HealthEndpoint = "health";

        private readonly RemoteControl _remoteControl;
        private readonly WebhookOptions options;
        /// <summary>
        /// Built once from the catalog and only read afterwards. Name matching uses whatever
        /// comparer that dictionary was built with.
        /// </summary>
        private readonly Dictionary<string, RemoteCommandHandler> _commandHandlers;

        private HttpListener _listener;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _listenerTask;
        private readonly object _syncRoot = new object();

        private bool _isDisposed;
        private bool _isEnabled;

        public WebhookManager(RemoteControl remoteControl, WebhookOptions webhooks)
        {
            _remoteControl = remoteControl ?? throw new ArgumentNullException(nameof(remoteControl));
            // May be null; StartAsync then treats the manager as disabled instead of throwing.
            options = webhooks;
            _commandHandlers = RemoteCommandCatalog.CreateHandlers();
        }

        public bool IsEnabled => _isEnabled;

        /// <summary>
        /// Every failure path here logs and returns without throwing, leaving IsEnabled false. Only
        /// a disposed manager throws.
        /// </summary>
        public async Task StartAsync()
        {
            ThrowIfDisposed();

            if (options == null || !options.IsEnabled)
            {
                System.Diagnostics.Trace.TraceInformation("Webhook Manager is disabled in options.");
                return;
            }

            if (options.Port <= 0 || options.Port > 65535)
            {
                System.Diagnostics.Trace.TraceError($"Webhook Manager port {options.Port} is invalid. Expected range 1-65535.");
                return;
            }

            lock (_syncRoot)
            {
                // A manager that is already listening is left as it is, so a repeated start does
                // not open a second listener.
                if (_listener != null && _listener.IsListening)
                {
                    System.Diagnostics.Trace.TraceInformation("Webhook Manager already running.");
                    return;
                }
            }

            var listener = new HttpListener();
            // The prefix names only the localhost host, so requests must address that host name
            // and the configured port.
            var prefix = $"http://localhost:{options.Port}/";
            try
            {
                listener.Prefixes.Add(prefix);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Webhook Manager failed to register prefix {prefix}: {ex.Message}");
                // The listener that was never started is closed before returning.
                listener.Close();
                return;
            }

            var cts = new CancellationTokenSource();

            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                System.Diagnostics.Trace.TraceError($"Webhook Manager could not start listener on {prefix}: {ex.Message}");
                listener.Close();
                return;
            }

            // All four fields are published inside one lock, so StopAsync always takes a matching
            // set.
            lock (_syncRoot)
            {
                _listener = listener;
                _cancellationTokenSource = cts;
                // The loop receives the local listener and token rather than the fields. A later
                // stop or restart that replaces the fields therefore does not change what this
                // loop watches.
                _listenerTask = Task.Run(() => ListenLoopAsync(listener, cts.Token));
                _isEnabled = true;
            }

            System.Diagnostics.Trace.TraceInformation($"Webhook Manager listening on {prefix}");
        }

        public async Task StopAsync()
        {
            HttpListener listener;
            CancellationTokenSource cts;
            Task task;

            // Fields are taken and nulled under the lock, so a second concurrent StopAsync finds
            // nothing to stop. The slower shutdown steps below then run outside the lock.
            lock (_syncRoot)
            {
                if (_listener == null && _listenerTask == null)
                {
                    _isEnabled = false;
                    return;
                }

                _isEnabled = false;
                cts = _cancellationTokenSource;
                _cancellationTokenSource = null;
                task = _listenerTask;
                _listenerTask = null;
                listener = _listener;
                _listener = null;
            }

            try
            {
                // Cancelling first makes the loop exit at its next token check. Closing the
                // listener then ends any GetContextAsync still waiting, and the loop treats the
                // resulting exception as shutdown.
                cts?.Cancel();
            }
            catch (ObjectDisposedException ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }

            if (listener != null)
            {
                try
                {
                    listener.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Listener already disposed.
                }
                catch (HttpListenerException)
                {
                    // The listener may already be shutting down.
                }
            }

            if (task != null)
            {
                try
                {
                    // Waiting for the loop means no accept call is still running against this
                    // listener when StopAsync returns.
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Expected on shutdown.
                }
                catch (ObjectDisposedException)
                {
                    // Listener task may already be disposed.
                }
            }

            // The source is disposed only after the loop has finished.
            cts?.Dispose();
        }

        /// <summary>
        /// StartAsync reads the options object again, so a changed port or enabled flag on that
        /// object takes effect here.
        /// </summary>
        public async Task RestartAsync()
        {
            await StopAsync().ConfigureAwait(false);
            await StartAsync().ConfigureAwait(false);
        }

        private async Task ListenLoopAsync(HttpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context = null;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException odex)
                {
                    System.Diagnostics.Trace.TraceInformation(odex.ToString());
                    break;
                }
                catch (HttpListenerException listenerEx)
                {
                    // Cancellation or any of these three error codes ends the loop. Any other
                    // listener error is logged and accepting resumes.
                    if (token.IsCancellationRequested || listenerEx.ErrorCode == 995 || listenerEx.ErrorCode == 500 || listenerEx.ErrorCode == 64)
                    {
                        // Operation aborted / listener closed / main listener closed.
                        break;
                    }

                    System.Diagnostics.Trace.TraceError($"Webhook Manager listener error: {listenerEx.ErrorCode} - {listenerEx.Message}");
                    continue;
                }
                catch (InvalidOperationException)
                {
                    // Listener stopped.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    // Without cancellation, the loop simply tries the accept again.
                    continue;
                }

                if (context != null)
                {
                    // Each request runs on its own task, so a slow command does not delay
                    // accepting the next one. ProcessRequestAsync catches its own exceptions, so
                    // nothing escapes this discarded task.
                    _ = Task.Run(() => ProcessRequestAsync(context));
                }
            }
        }

        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            // Set once a branch has written and closed the response, so the catch and finally
            // blocks do not try to answer a second time.
            var responseSent = false;

            try
            {
                var method = context.Request.HttpMethod?.ToUpperInvariant();
                // Trimming slashes makes "/health" and "/health/" both compare as "health", and
                // turns the root "/" into an empty string.
                var pathSegments = context.Request.Url?.AbsolutePath?.Trim('/') ?? string.Empty;

                // Checked before any method routing, so even preflight requests from a
                // non-loopback Origin get 403.
                if (!IsLocalOrigin(context.Request))
                {
                    await WriteErrorAsync(context, HttpStatusCode.Forbidden, "Origin not allowed").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                // A preflight request gets CORS headers and a 204 with no body.
                if (string.Equals(method, "OPTIONS", StringComparison.Ordinal))
                {
                    AddCorsHeaders(context.Response);
                    context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                    responseSent = true;
                    context.Response.Close();
                    return;
                }

                if (string.Equals(method, "GET", StringComparison.Ordinal))
                {
                    // GET on the root or on health, in any case, returns {"status":"ok"}. Every
                    // other GET path gets 404.
                    if (string.IsNullOrEmpty(pathSegments) || string.Equals(pathSegments, HealthEndpoint, StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteResponseAsync(context, HttpStatusCode.OK, new { status = "ok" }).ConfigureAwait(false);
                        responseSent = true;
                        return;
                    }

                    await WriteErrorAsync(context, HttpStatusCode.NotFound, "Not Found").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                if (!string.Equals(method, "POST", StringComparison.Ordinal))
                {
                    await WriteErrorAsync(context, HttpStatusCode.MethodNotAllowed, "Only POST requests are supported").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                // POST is accepted at the root or at remote-control, compared case-insensitively.
                if (!string.IsNullOrEmpty(pathSegments) && !string.Equals(pathSegments, RemoteEndpoint, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteErrorAsync(context, HttpStatusCode.NotFound, "Unknown endpoint").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                if (!context.Request.HasEntityBody)
                {
                    await WriteErrorAsync(context, HttpStatusCode.BadRequest, "Request body required").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                string body;
                // Uses the declared request encoding, falling back to UTF-8. Byte-order-mark
                // detection is on, so a BOM in the body overrides both.
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8, true))
                {
                    body = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                // A body of only whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(body))
                {
                    await WriteErrorAsync(context, HttpStatusCode.BadRequest, "Request body required").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                JObject payload;
                try
                {
                    // Malformed JSON, or JSON whose top level is not an object, is logged and
                    // answered with 400.
                    payload = JObject.Parse(body);
                }
                catch (JsonException jsonEx)
                {
                    System.Diagnostics.Trace.TraceInformation(jsonEx.ToString());
                    await WriteErrorAsync(context, HttpStatusCode.BadRequest, "Invalid JSON payload").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                var command = payload.Value<string>("command");
                if (string.IsNullOrWhiteSpace(command))
                {
                    await WriteErrorAsync(context, HttpStatusCode.BadRequest, "Missing command").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                if (!_commandHandlers.TryGetValue(command, out var handler))
                {
                    await WriteErrorAsync(context, HttpStatusCode.NotFound, $"Unknown command '{command}'").ConfigureAwait(false);
                    responseSent = true;
                    return;
                }

                // Arguments start from the "parameters" object, or a fresh empty one if it is
                // absent or not an object. Every other top-level property is then copied in,
                // overwriting any same-named parameter. Example:
                // {"command":"x","parameters":{"a":1,"b":1},"b":2} yields {"a":1,"b":2}. The skip
                // test below ignores case, but this lookup does not.
                var args = payload["parameters"] as JObject ?? new JObject();
                foreach (var prop in payload.Properties())
                {
                    if (string.Equals(prop.Name, "command", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(prop.Name, "parameters", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    args[prop.Name] = prop.Value;
                }

                try
                {
                    // The handler's result is returned inside {success, command, result}. A
                    // handler exception yields a generic 500, and its message appears only in the
                    // trace.
                    var result = await handler.HandleCommandAsync(_remoteControl, args).ConfigureAwait(false);
                    await WriteResponseAsync(context, HttpStatusCode.OK, new { success = true, command, result }).ConfigureAwait(false);
                    responseSent = true;
                }
                catch (Exception cmdEx)
                {
                    System.Diagnostics.Trace.TraceError($"Webhook command '{command}' failed: {cmdEx.Message}");
                    await WriteErrorAsync(context, HttpStatusCode.InternalServerError, "Command execution failed").ConfigureAwait(false);
                    responseSent = true;
                }
            }
            catch (Exception ex)
            {
                // Reached for errors outside the handler call. A 500 is attempted only if nothing
                // was sent yet, and that write can itself fail if the response was already partly
                // written.
                System.Diagnostics.Trace.TraceError($"Webhook request processing error: {ex.Message}");
                if (!responseSent)
                {
                    try
                    {
                        await WriteErrorAsync(context, HttpStatusCode.InternalServerError, "Internal server error").ConfigureAwait(false);
                        responseSent = true;
                    }
                    catch (Exception responseEx)
                    {
                        System.Diagnostics.Trace.TraceError($"Webhook response error: {responseEx.Message}");
                    }
                }
            }
            finally
            {
                // Closing an unanswered response ends the client's request instead of leaving it
                // open.
                if (!responseSent)
                {
                    try
                    {
                        context.Response.Close();
                    }
                    catch
                    {
                        // Ignore close errors (response already sent).
                    }
                }
            }
        }

        private static void AddCorsHeaders(HttpListenerResponse response)
        {
            // Any origin is allowed in these headers; the origin restriction comes from
            // IsLocalOrigin, which runs before routing.
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        }

        private static bool IsLocalOrigin(HttpListenerRequest request)
        {
            var origin = request.Headers["Origin"];
            // A request with no Origin header, such as one from a non-browser client, is allowed.
            if (string.IsNullOrEmpty(origin))
            {
                return true;
            }

            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        private static async Task WriteResponseAsync(HttpListenerContext context, HttpStatusCode statusCode, object payload)
        {
            AddCorsHeaders(context.Response);
            // Status, content type and headers are set before any body bytes are written, because
            // they cannot change once output starts. Close then completes the response.
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;

            // A null payload serializes as {}.
            var json = JsonConvert.SerializeObject(payload ?? new object());
            var bytes = Encoding.UTF8.GetBytes(json);

            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            context.Response.Close();
        }

        private static Task WriteErrorAsync(HttpListenerContext context, HttpStatusCode statusCode, string message)
        {
            var payload = new { success = false, error = message };
            return WriteResponseAsync(context, statusCode, payload);
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(WebhookManager));
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set before stopping, so any StartAsync call from this point on throws.
            _isDisposed = true;

            try
            {
                // Blocks the caller until StopAsync finishes. Its errors are logged, not rethrown.
                StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Error disposing WebhookManager: {ex.Message}");
            }

            GC.SuppressFinalize(this);
        }
    }
}
