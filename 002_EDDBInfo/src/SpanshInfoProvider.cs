using EDDBInfo.Models.Spansh;
using EliteG19s.Utilities;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EDDBInfo
{
    /// <summary>
    /// Reads a system in the Spansh dump format ({"system": ...}) by id64.
    /// </summary>
    public class SpanshInfoProvider : ISpanshInfoProvider
    {
        public const string DEFAULT_BASE_ADDRESS = "https://spansh.co.uk";
        public const string DUMP_URL = "{0}/api/dump/{1}";

        /// <summary>
        /// Where the service lives; ELITEG19S_SPANSH_URL points it at another host (a local
        /// stand-in), otherwise the real address.
        /// </summary>
        public static string BaseAddress { get; set; } = Environment.GetEnvironmentVariable("ELITEG19S_SPANSH_URL") is { Length: > 0 } url ? url.TrimEnd('/') : DEFAULT_BASE_ADDRESS;

        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        });

        private readonly string userAgent;
        private readonly HttpClient httpClient;

        public SpanshInfoProvider(string userAgent, HttpClient? httpClient = null)
        {
            this.userAgent = userAgent;
            this.httpClient = httpClient ?? HttpHelper.Client;
        }

        /// <summary>
        /// Null when the service does not know the id64; other failures throw.
        /// </summary>
        public async Task<StarSystem> RetrieveStarSystemById64(long id64, CancellationToken token)
        {
            if (id64 <= 0 || token.IsCancellationRequested)
                return null;

            var url = string.Format(CultureInfo.InvariantCulture, DUMP_URL, BaseAddress, id64);
            Trace.TraceInformation($"Executing Spansh query: {url}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(userAgent))
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);

            using var response = await httpClient.SendAsync(request, token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var reader = new JsonTextReader(new StreamReader(stream));
            var system = serializer.Deserialize<Dump>(reader)?.System;
            system?.UpdateLinks();
            return system;
        }
    }
}
