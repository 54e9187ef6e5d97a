using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using EliteG19s.Options;
using meHttpServer;

namespace EliteG19s
{
    /// <summary>
    /// A webserver class to serve the internal Web App pages in the browser
    /// </summary>
    public class WebserverManager : IDisposable
    {
        /// <summary>
        /// Indicates whether the internal webserver is running.
        /// </summary>
        public bool IsRunning { get => isRunning; }

        /// <summary>
        /// Protected setter used by subclasses to control the running state.
        /// </summary>
        protected bool IsRunningState
        {
            get => isRunning;
            set => isRunning = value;
        }

        /// <summary>
        /// The local base URL for the embedded Web App (default port: 9119).
        /// </summary>
        public string LocalUrl => $"http://127.0.0.1:{options?.Port ?? 9119}/";

        private readonly EliteG19sOptions globalOptions;
        private readonly WebserverOptions options;
        private WebAppManager webAppManager;
        private readonly object webAppManagerLock = new();
        private readonly System.Lazy<WebAppManager> deferredWebAppManager;
        private HttpServer server;
        private bool isRunning;
        internal const string DefaultCdnBaseUrl = "https://esm.sh/v135";
        internal const string CdnBaseUrlToken = "{{CDN_BASE_URL}}";

        /// <summary>
        /// Constructor accepting global options and an optional WebAppManager for dependency injection.
        /// </summary>
        public WebserverManager(EliteG19sOptions options, WebAppManager webAppManager)
        {
            globalOptions = options;
            this.options = options?.Webserver;
            this.webAppManager = webAppManager;
        }

        /// <summary>
        /// Constructor that defers WebAppManager creation until the webserver is started.
        /// This allows constructing the WebserverManager before the DispatcherQueue is available.
        /// </summary>
        public WebserverManager(EliteG19sOptions options, System.Func<WebAppManager> webAppManagerFactory)
        {
            globalOptions = options;
            this.options = options?.Webserver;
            if (webAppManagerFactory != null)
            {
                // ExecutionAndPublication runs the factory at most once, even under concurrent
                // first access.
                this.deferredWebAppManager = new System.Lazy<WebAppManager>(
                    webAppManagerFactory,
                    System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }

        /// <summary>
        /// Starts the webserver and initializes the Web App lifecycle.
        /// Does nothing if the webserver is disabled in options.
        /// </summary>
        public virtual void Start()
        {
            if (options == null || !options.IsEnabled)
            {
                // Web App disabled (default) — do not start
                return;
            }

            // A second Start while running is ignored, so the existing HttpServer is not replaced
            // or leaked.
            if (isRunning)
            {
                return;
            }

            try
            {
                // The web app lifecycle starts before the server accepts requests, so CSS and PNG
                // transforms already have a manager.
                InitializeWebAppLifecycle();
                server = new HttpServer();
                server.Request = HandleRequest;
                server.Start(IPAddress.Any, options.Port);
                isRunning = true;
                System.Diagnostics.Trace.TraceInformation($"Webserver started on port {options.Port}");
                // This call sits inside the try, so an exception from it would tear down the
                // server that was just started.
                ValidateWebAppAtStartup();
            }
            catch (Exception ex)
            {
                // Undoes a partial start. Start never throws; callers detect failure through
                // IsRunning.
                server?.Dispose();
                server = null;
                isRunning = false;
                StopWebAppLifecycle();
                System.Diagnostics.Trace.TraceError("Failed to start webserver: " + ex.Message);
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the webserver and the Web App lifecycle.
        /// </summary>
        public virtual void Stop()
        {
            // Runs even when not running, so lifecycle resources from a failed or partial start
            // are still released.
            StopWebAppLifecycle();

            if (!isRunning)
            {
                return;
            }

            if (server != null)
            {
                server.Dispose();
                server = null;
            }

            isRunning = false;
        }

        /// <summary>
        /// Applies runtime changes to <see cref="WebserverOptions.Port"/>, restarting the internal webserver when needed.
        /// </summary>
        /// <returns>True when the current port is successfully applied; otherwise false.</returns>
        public bool ApplyPortChange()
        {
            // A disabled server has nothing to apply, which counts as success.
            if (options == null || !options.IsEnabled)
            {
                return true;
            }

            // Start reads options.Port when called, so stopping and restarting is what picks up
            // the new port.
            bool wasRunning = isRunning;

            try
            {
                if (wasRunning)
                {
                    System.Diagnostics.Trace.TraceInformation($"Restarting webserver to apply updated port {options.Port}");
                    Stop();
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation($"Starting webserver on updated port {options.Port}");
                }

                // Start swallows its own exceptions, so failure shows up as isRunning still false.
                Start();

                if (!isRunning)
                {
                    System.Diagnostics.Trace.TraceError($"Webserver did not start on updated port {options.Port}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Failed to apply webserver port change to port {options.Port}: {ex.Message}");
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Disposes the webserver and stops the Web App lifecycle.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases managed and unmanaged resources used by the webserver.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // No disposed flag is kept. A repeat call only repeats StopWebAppLifecycle,
                // because server is already null.
                StopWebAppLifecycle();

                if (isRunning)
                {
                    isRunning = false;
                }

                server?.Dispose();
                server = null;
            }
        }

        /// <summary>
        /// Starts lifecycle resources for the WebView2-backed web app, if applicable.
        /// </summary>
        protected virtual void InitializeWebAppLifecycle()
        {
            GetOrCreateWebAppManager()?.Initialize();
        }

        /// <summary>
        /// Stops lifecycle resources for the WebView2-backed web app, if applicable.
        /// </summary>
        protected virtual void StopWebAppLifecycle()
        {
            // Uses the field directly, so a deferred manager that was never created is not created
            // just to be stopped.
            webAppManager?.Stop();
        }

        /// <summary>
        /// Returns the root directory from which the webserver serves Web App assets.
        /// </summary>
        internal virtual string GetWebAppRootDirectory()
        {
            return Path.Combine(AppContext.BaseDirectory, WebAppFolderName);
        }

        internal const string WebAppFolderName = "WebApp";

        /// <summary>
        /// Logs a startup warning when the Web App assets directory is absent or does not contain
        /// an index.html entry point. This is non-fatal and does not block webserver startup.
        /// </summary>
        internal void ValidateWebAppAtStartup()
        {
            string webAppRoot = GetWebAppRootDirectory();

            if (!Directory.Exists(webAppRoot))
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"WebApp assets directory not found: '{webAppRoot}'. " +
                    "All Web App requests will return 404 until assets are built and deployed.");
                return;
            }

            string indexPath = Path.Combine(webAppRoot, "index.html");
            if (!File.Exists(indexPath))
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"WebApp index.html not found at '{indexPath}'. " +
                    "GET / will return 404 until assets are built and deployed.");
            }
        }

        /// <summary>
        /// Transforms color values in CSS streams.
        /// </summary>
        protected virtual byte[] TransformCssAsset(Stream stream)
        {
            return GetOrCreateWebAppManager()?.TransformCssColors(stream) ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Transforms RGB pixel values in PNG streams.
        /// </summary>
        protected virtual byte[] TransformPngAsset(Stream stream)
        {
            return GetOrCreateWebAppManager()?.TransformPngBitmap(stream) ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the current shared <see cref="WebAppManager"/> instance,
        /// creating a lazy one on first access if deferred construction is enabled.
        /// </summary>
        private WebAppManager GetOrCreateWebAppManager()
        {
            // A fast path without the lock. Once set, the field is never cleared in this class.
            if (this.webAppManager != null)
            {
                return this.webAppManager;
            }

            if (this.deferredWebAppManager == null)
            {
                return null;
            }

            // Value is read outside the lock; the Lazy already guarantees a single instance. ??=
            // keeps any manager assigned earlier.
            var deferred = this.deferredWebAppManager.Value;
            lock (this.webAppManagerLock)
            {
                this.webAppManager ??= deferred;
                return this.webAppManager;
            }
        }

        // -------------------------------------------------------------------------
        // HTTP request handling
        // -------------------------------------------------------------------------

        /// <summary>
        /// Handles an incoming HTTP request.
        /// Serves the runtime configuration descriptor and static Web App assets for GET requests;
        /// returns 404 otherwise.
        /// </summary>
        internal HttpResponse HandleRequest(HttpRequest req)
        {
            try
            {
                // A null request is treated as GET-less and ends in 404 at the method check.
                string url = req?.Url ?? "/";
                // Strip query string for path comparison
                int qIdx = url.IndexOf('?');
                if (qIdx >= 0) url = url.Substring(0, qIdx);

                bool isGet = string.Equals(req?.Method, "GET", StringComparison.OrdinalIgnoreCase);

                // Every other method, including HEAD, gets 404.
                if (!isGet)
                {
                    return NotFound();
                }

                // Only one leading slash is removed. "//x" stays rooted and is rejected in
                // ResolveAssetPath.
                string relPath = url.StartsWith("/", StringComparison.Ordinal) ? url.Substring(1) : url;
                if (string.IsNullOrEmpty(relPath))
                {
                    relPath = "index.html";
                }

                // Serve the runtime configuration descriptor: GET /config.json
                // Returns a server-side resolved JSON descriptor with cdnBaseUrl, lanApiBaseUrl, and apiKey.
                if (string.Equals(relPath, "config.json", StringComparison.OrdinalIgnoreCase))
                {
                    return BuildConfigJsonResponse();
                }

                string webAppRoot = GetWebAppRootDirectory();
                string fullPath = ResolveAssetPath(webAppRoot, relPath);

                // A path resolving to the root itself passes ResolveAssetPath but fails
                // File.Exists, so it yields 404.
                if (fullPath == null || !File.Exists(fullPath))
                {
                    return NotFound();
                }

                return BuildAssetResponse(fullPath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Webserver error: " + ex.Message);
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                return new HttpResponse
                {
                    ResultCode = "500 Internal Server Error"
                };
            }
        }

        private static HttpResponse NotFound()
        {
            return new HttpResponse { ResultCode = "404 Not Found" };
        }

        // ---------------------------------------------------------------------
        // Static asset serving
        // ---------------------------------------------------------------------

        /// <summary>
        /// Safely resolves a request-relative asset path against the given web app root.
        /// </summary>
        /// <remarks>
        /// Returns <c>null</c> if the resolved path would escape the root directory (e.g. via
        /// <c>..</c> segments), is rooted, or is otherwise malformed. In this application's
        /// desktop context canonical filesystem paths are authoritative; the check is purely
        /// a defense against malformed requests being able to read arbitrary files outside
        /// the intended root.
        /// </remarks>
        private static string ResolveAssetPath(string webAppRoot, string relPath)
        {
            if (string.IsNullOrEmpty(webAppRoot) || string.IsNullOrEmpty(relPath))
            {
                return null;
            }

            // Rejects paths such as "C:/x" or "/x" that Path.Combine would otherwise use in place
            // of the root.
            if (Path.IsPathRooted(relPath))
            {
                return null;
            }

            // URL paths use forward slashes; convert to the host platform's separator before
            // combining so Path.Combine handles the remainder uniformly.
            string normalised = relPath.Replace('/', Path.DirectorySeparatorChar);

            string fullPath;
            string rootPrefix;
            try
            {
                rootPrefix = Path.GetFullPath(webAppRoot);
                // GetFullPath collapses ".." segments, so "../secret.txt" resolves outside the
                // root and fails the prefix check below.
                fullPath = Path.GetFullPath(Path.Combine(rootPrefix, normalised));
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is NotSupportedException
                || ex is PathTooLongException)
            {
                return null;
            }

            // Ensure the root ends with a separator so StartsWith cannot match a sibling
            // directory that happens to share the same prefix (e.g. "/srv/www" vs "/srv/www-evil").
            string rootWithSep = rootPrefix.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? rootPrefix
                : rootPrefix + Path.DirectorySeparatorChar;

            // The comparison is case-insensitive, matching case-insensitive filesystem paths.
            if (!fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fullPath, rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

        private HttpResponse BuildAssetResponse(string fullPath)
        {
            // The extension is lower-cased so ".PNG" and ".png" are handled alike.
            string extension = Path.GetExtension(fullPath).ToLowerInvariant();
            byte[] body;
            string contentType;

            switch (extension)
            {
                case ".css":
                    // The transform reads the whole stream inside the using, so the file handle is
                    // closed before the response is built.
                    using (var stream = File.OpenRead(fullPath))
                    {
                        // Without a WebAppManager, the transform yields an empty body that is
                        // still sent with the CSS or PNG content type.
                        body = TransformCssAsset(stream);
                    }
                    contentType = "text/css";
                    break;
                case ".png":
                    using (var stream = File.OpenRead(fullPath))
                    {
                        body = TransformPngAsset(stream);
                    }
                    contentType = "image/png";
                    break;
                case ".html":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "text/html";
                    // Apply CDN base URL substitution only to index.html
                    if (string.Equals(Path.GetFileName(fullPath), "index.html", StringComparison.OrdinalIgnoreCase))
                    {
                        body = ApplyCdnBaseUrlSubstitution(body);
                    }
                    break;
                case ".js":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "text/javascript";
                    break;
                case ".jpg":
                case ".jpeg":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "image/jpeg";
                    break;
                case ".svg":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "image/svg+xml";
                    break;
                case ".woff":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "application/font-woff";
                    break;
                case ".ttf":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "application/font-ttf";
                    break;
                case ".json":
                    body = File.ReadAllBytes(fullPath);
                    contentType = "application/json";
                    break;
                // Unlisted extensions get 404 even when the file exists.
                default:
                    return NotFound();
            }

            return new HttpResponse
            {
                ContentType = contentType,
                Bytes = body
            };
        }

        // ---------------------------------------------------------------------
        // CDN base URL substitution
        // ---------------------------------------------------------------------

        /// <summary>
        /// Applies CDN base URL substitution to an HTML response body.
        /// Reads <c>WebAppOptions.CdnBaseUrlOverride</c>, applies fallback logic, and
        /// replaces every occurrence of the <c>{{CDN_BASE_URL}}</c> token.
        /// Returns the bytes unchanged if the body is null/empty or the token is absent.
        /// </summary>
        internal byte[] ApplyCdnBaseUrlSubstitution(byte[] htmlBytes)
        {
            if (htmlBytes == null || htmlBytes.Length == 0)
            {
                return htmlBytes;
            }

            string? cdnOverride = globalOptions?.WebApp?.CdnBaseUrlOverride;
            // The override is used only when it is non-empty and passes IsValidOverrideUrl;
            // otherwise the esm.sh default applies.
            string cdnUrl = (!string.IsNullOrEmpty(cdnOverride) && WebAppOptions.IsValidOverrideUrl(cdnOverride))
                ? cdnOverride
                : DefaultCdnBaseUrl;

            string html = Encoding.UTF8.GetString(htmlBytes);

            // Without the token, the original array is returned without being re-encoded.
            if (html.IndexOf(CdnBaseUrlToken, StringComparison.Ordinal) < 0)
            {
                return htmlBytes;
            }

            // Every occurrence is replaced, using ordinal matching.
            string substituted = html.Replace(CdnBaseUrlToken, cdnUrl, StringComparison.Ordinal);
            return Encoding.UTF8.GetBytes(substituted);
        }

        // ---------------------------------------------------------------------
        // Runtime configuration descriptor
        // ---------------------------------------------------------------------

        /// <summary>
        /// Builds an HTTP response for the runtime configuration descriptor.
        /// Resolves CDN base URL, LAN API base URL, and API key server-side, then
        /// serializes them to a JSON object with camelCase keys and no extra fields.
        /// </summary>
        private HttpResponse BuildConfigJsonResponse()
        {
            string json = BuildConfigJsonBody();
            return new HttpResponse
            {
                ContentType = "application/json",
                Bytes = Encoding.UTF8.GetBytes(json)
            };
        }

        /// <summary>
        /// Builds the JSON body for the runtime configuration descriptor.
        /// Resolves all three field values server-side and serializes to a
        /// camelCase JSON string containing exactly <c>cdnBaseUrl</c>, <c>lanApiBaseUrl</c>,
        /// and <c>apiKey</c>.
        /// </summary>
        internal string BuildConfigJsonBody()
        {
            WebAppOptions? webAppOptions = globalOptions?.WebApp;
            ApiOptions? apiOptions = globalOptions?.Api;

            // Resolve CDN base URL: override takes priority; fall back to default
            string cdnBaseUrl = (!string.IsNullOrEmpty(webAppOptions?.CdnBaseUrlOverride))
                ? webAppOptions!.CdnBaseUrlOverride!
                : DefaultCdnBaseUrl;

            // Resolve LAN API base URL: explicit override, or derived from ApiOptions.Port
            string lanApiBaseUrl;
            if (!string.IsNullOrEmpty(webAppOptions?.LanApiBaseUrlOverride))
            {
                lanApiBaseUrl = webAppOptions!.LanApiBaseUrlOverride!;
            }
            else
            {
                // Falls back to port 9120 when no ApiOptions are configured.
                int apiPort = apiOptions?.Port ?? 9120;
                lanApiBaseUrl = $"http://127.0.0.1:{apiPort}";
            }

            // Resolve API key
            string apiKey = apiOptions?.ApiKey ?? string.Empty;

            // The dictionary keys are written verbatim, so the camelCase names do not depend on a
            // naming policy.
            var descriptor = new Dictionary<string, string>
            {
                ["cdnBaseUrl"] = cdnBaseUrl,
                ["lanApiBaseUrl"] = lanApiBaseUrl,
                ["apiKey"] = apiKey
            };

            return JsonSerializer.Serialize(descriptor);
        }
    }
}
