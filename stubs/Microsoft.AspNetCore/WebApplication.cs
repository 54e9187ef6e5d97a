// Stand-in for ASP.NET Core minimal hosting (WebApplication, CreateSlimBuilder, Kestrel's Listen), which net48 lacks:
// a small host over System.Net.HttpListener with middleware (Use), routes with {name} segments (MapGet/MapPost)
// and start/stop.
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Hosting
{
    public sealed class KestrelServerOptions
    {
        internal List<string> Prefixes { get; } = new();

        public void Listen(IPAddress address, int port)
        {
            var host = address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) ? "+"
                : address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
            Prefixes.Add($"http://{host}:{port}/");
            // HttpListener matches the Host header against the prefix: a loopback address also answers to "localhost".
            if (IPAddress.IsLoopback(address)) Prefixes.Add($"http://localhost:{port}/");
        }
    }

    public sealed class ConfigureWebHostBuilder
    {
        internal KestrelServerOptions Kestrel { get; } = new();

        public ConfigureWebHostBuilder ConfigureKestrel(Action<KestrelServerOptions> configure)
        {
            configure(Kestrel);
            return this;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationBuilder
    {
        internal WebApplicationBuilder() { }

        public ConfigureWebHostBuilder WebHost { get; } = new();
        public LoggingBuilder Logging { get; } = new();

        public WebApplication Build()
        {
            var prefixes = WebHost.Kestrel.Prefixes.Count > 0 ? WebHost.Kestrel.Prefixes : ["http://localhost:5000/"];
            return new WebApplication(prefixes, Logging.HasProviders);
        }
    }

    public sealed class WebApplication
    {
        private readonly HttpListener _listener = new();
        private readonly bool _log;
        private readonly List<Func<RequestDelegate, RequestDelegate>> _middleware = new();
        private readonly List<(string Method, string[] Segments, Func<HttpContext, Dictionary<string, string>, Task> Handler)> _routes = new();
        private CancellationTokenSource _stopping = new();
        private RequestDelegate? _pipeline;
        private Task? _acceptLoop;

        internal WebApplication(IEnumerable<string> prefixes, bool log)
        {
            foreach (var prefix in prefixes) _listener.Prefixes.Add(prefix);
            _log = log;
        }

        public static WebApplicationBuilder CreateSlimBuilder() => new();

        public WebApplication Use(Func<HttpContext, Func<Task>, Task> middleware)
        {
            _middleware.Add(next => context => middleware(context, () => next(context)));
            return this;
        }

        public WebApplication Use(Func<HttpContext, RequestDelegate, Task> middleware)
        {
            _middleware.Add(next => context => middleware(context, next));
            return this;
        }

        public void MapGet(string pattern, RequestDelegate handler) => Map("GET", pattern, (context, _) => handler(context));

        /// <summary>The handler's parameters are bound by type (HttpContext, CancellationToken) or by route value name.</summary>
        public void MapPost(string pattern, Delegate handler) => Map("POST", pattern, (context, values) => InvokeHandler(handler, context, values));

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequestDelegate pipeline = DispatchAsync;
            for (int i = _middleware.Count - 1; i >= 0; i--) pipeline = _middleware[i](pipeline);
            _pipeline = pipeline;
            if (_stopping.IsCancellationRequested) _stopping = new CancellationTokenSource();

            _listener.Start();
            _acceptLoop = Task.Run(AcceptLoopAsync);
            if (_log) Trace.TraceInformation("Now listening on: " + string.Join(", ", _listener.Prefixes));
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            _stopping.Cancel();
            if (_listener.IsListening) _listener.Stop();
            if (_acceptLoop != null) await _acceptLoop.ConfigureAwait(false);
        }

        public ValueTask DisposeAsync() => new(DisposeCoreAsync());

        private async Task DisposeCoreAsync()
        {
            await StopAsync().ConfigureAwait(false);
            _listener.Close();
        }

        private void Map(string method, string pattern, Func<HttpContext, Dictionary<string, string>, Task> handler)
            => _routes.Add((method, pattern.Trim('/').Split('/'), handler));

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening || _stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => HandleAsync(listenerContext));
            }
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            using var context = new HttpContext(listenerContext, _stopping.Token);
            try
            {
                await _pipeline!(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!context.Response.HasStarted) context.Response.StatusCode = 500;
                if (_log) Trace.TraceError($"Unhandled exception for {context.Request.Method} {context.Request.Path}: {ex}");
            }
            finally
            {
                context.Response.Complete();
            }
        }

        private Task DispatchAsync(HttpContext context)
        {
            var segments = context.Request.Path.Trim('/').Split('/');
            var pathMatched = false;
            foreach (var route in _routes)
            {
                var values = Match(route.Segments, segments);
                if (values == null) continue;
                pathMatched = true;
                if (string.Equals(route.Method, context.Request.Method, StringComparison.OrdinalIgnoreCase))
                    return route.Handler(context, values);
            }

            context.Response.StatusCode = pathMatched ? 405 : 404;
            return Task.CompletedTask;
        }

        private static Dictionary<string, string>? Match(string[] pattern, string[] path)
        {
            if (pattern.Length != path.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i].StartsWith("{") && pattern[i].EndsWith("}"))
                {
                    if (path[i].Length == 0) return null;
                    values[pattern[i].Substring(1, pattern[i].Length - 2)] = Uri.UnescapeDataString(path[i]);
                }
                else if (!string.Equals(pattern[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return values;
        }

        private static Task InvokeHandler(Delegate handler, HttpContext context, Dictionary<string, string> values)
        {
            var arguments = handler.Method.GetParameters().Select(p =>
                p.ParameterType == typeof(HttpContext) ? context
                : p.ParameterType == typeof(CancellationToken) ? context.RequestAborted
                : values.TryGetValue(p.Name!, out var value) ? Convert.ChangeType(value, p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)
                : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            try
            {
                return handler.DynamicInvoke(arguments) as Task ?? Task.CompletedTask;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                return Task.FromException(ex.InnerException);
            }
        }
    }
}
