// Stand-in for the EDSM and Spansh web services and the market site's commodity search: answers the endpoints the
// code calls from a store folder.
//   spansh/<id64>.json   the dump {"system":...} served at /api/dump/<id64> (unknown id64: 404, as Spansh does)
//   edsm/systems/*.json  one EDSM system each {id,id64,name,coords,information,bodies,stations,factions,controllingFaction};
//                        a station may carry "ships" for /api-system-v1/stations/shipyard (unknown system: {})
//                        and "commodities" [{id (the search's commodity id),name,buyPrice,sellPrice,stock,demand}]
//                        for /elite/commodities/ (pi1=1 buy: stock > 0, pi1=2 sell: demand > 0; pa1[] the commodity
//                        id, ps1 the reference system), answered as the site's result table, nearest first
//   edsm/discard.json    optional list for /api-journal-v1/discard
// Uploads (api-logs-v1/set-log, api-journal-v1) are accepted with msgnum 100 and appended to edsm/uploads.log.
// Point ELITEG19S_SPANSH_URL, ELITEG19S_EDSM_URL and ELITEG19S_INARA_SITE_URL at its address.
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EdsmSpanshStandIn;

public sealed class EdsmSpanshServer : IDisposable
{
    private const string NotFound = "{}";
    private readonly HttpListener listener = new HttpListener();
    private readonly string root;
    private int requestCount;

    /// <param name="baseAddress">e.g. http://localhost:8720/</param>
    public EdsmSpanshServer(string baseAddress, string storeDirectory)
    {
        BaseAddress = baseAddress.EndsWith("/") ? baseAddress : baseAddress + "/";
        StoreDirectory = storeDirectory;
        root = new Uri(BaseAddress).AbsolutePath;
        listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }
    public string StoreDirectory { get; }
    public int RequestCount => Volatile.Read(ref requestCount);

    public void Start()
    {
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            Interlocked.Increment(ref requestCount);
            (int status, string body) answer;
            try { answer = Answer(context.Request); }
            catch (Exception e) { answer = (500, JsonConvert.SerializeObject(new { error = e.Message })); }
            var bytes = Encoding.UTF8.GetBytes(answer.body);
            try
            {
                context.Response.StatusCode = answer.status;
                context.Response.ContentType = answer.body.StartsWith("<") ? "text/html" : "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }

    private (int, string) Answer(HttpListenerRequest request)
    {
        var path = request.Url.AbsolutePath.Substring(Math.Min(root.Length, request.Url.AbsolutePath.Length)).TrimEnd('/');
        var q = request.QueryString;
        var edsm = Path.Combine(StoreDirectory, "edsm");
        if (request.HttpMethod == "POST")
        {
            if (path is not ("api-logs-v1/set-log" or "api-journal-v1")) return (404, NotFound);
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            var line = path + " " + reader.ReadToEnd().Replace("\r", "").Replace('\n', ' ') + Environment.NewLine;
            lock (listener) { Directory.CreateDirectory(edsm); File.AppendAllText(Path.Combine(edsm, "uploads.log"), line); }
            return (200, "{\"msgnum\":100,\"msg\":\"OK\"}");
        }
        if (path.StartsWith("api/dump/", StringComparison.Ordinal))
        {
            var file = Path.Combine(StoreDirectory, "spansh", path.Substring(9) + ".json");
            return long.TryParse(path.Substring(9), out _) && File.Exists(file) ? (200, File.ReadAllText(file)) : (404, "{\"error\":\"Not found\"}");
        }
        if (path == "api-journal-v1/discard")
            return (200, File.Exists(Path.Combine(edsm, "discard.json")) ? File.ReadAllText(Path.Combine(edsm, "discard.json")) : "[]");

        var dir = Path.Combine(edsm, "systems");
        var systems = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList() : [];
        var system = systems.FirstOrDefault(s => q["systemName"] is { } name ? string.Equals((string)s["name"], name, StringComparison.OrdinalIgnoreCase)
            : q["systemId64"] is { } id64 ? (string)s["id64"] == id64 : q["systemId"] is { } id && (string)s["id"] == id);
        switch (path)
        {
            case "api-v1/system":
                return Json(system == null ? null : Summary(system, q));
            case "api-system-v1/bodies":
                return Json(system == null ? null : With(Header(system), ("bodies", system["bodies"] ?? new JArray())));
            case "api-system-v1/stations":
                var stations = new JArray((system?["stations"] ?? new JArray()).Select(s => { var c = (JObject)s.DeepClone(); c.Remove("ships"); return c; }));
                return Json(system == null ? null : With(Header(system), ("stations", stations)));
            case "api-system-v1/factions":
                return Json(system == null ? null : With(Header(system), ("controllingFaction", system["controllingFaction"]), ("factions", system["factions"] ?? new JArray())));
            case "api-system-v1/stations/shipyard":
                var (owner, station) = systems.SelectMany(s => (s["stations"] ?? new JArray()).Select(t => (s, t))).FirstOrDefault(p => q["marketId"] is { } m && (string)p.t["marketId"] == m);
                return Json(owner == null ? null : With(Header(owner), ("marketId", station["marketId"]), ("sId", station["id"]), ("sName", station["name"]), ("ships", station["ships"] ?? new JArray())));
            case "elite/commodities":
                return (200, CommoditySearch(systems, q));
            case "api-v1/sphere-systems":
                double D(string key) => double.Parse(q[key], CultureInfo.InvariantCulture);
                double x = D("x"), y = D("y"), z = D("z"), radius = D("radius");
                var near = systems.Where(s => s["coords"] is JObject)
                    .Select(s => (s, d: Math.Sqrt(Math.Pow((double)s["coords"]["x"] - x, 2) + Math.Pow((double)s["coords"]["y"] - y, 2) + Math.Pow((double)s["coords"]["z"] - z, 2))))
                    .Where(p => p.d <= radius).OrderBy(p => p.d)
                    .Select(p => { var o = Summary(p.s, q); o.AddFirst(new JProperty("distance", Math.Round(p.d, 2))); return o; });
                return (200, new JArray(near).ToString(Formatting.None));
        }
        return (404, NotFound);
    }

    /// <summary>The stations that buy or sell the commodity as the site's result table: station and system in the first
    /// cell, the distance (ly) in the fourth's and the price in the sixth's data-order.</summary>
    private static string CommoditySearch(List<JObject> systems, NameValueCollection q)
    {
        bool isBuying = q["pi1"] == "1";
        var origin = systems.FirstOrDefault(s => string.Equals((string)s["name"], q["ps1"], StringComparison.OrdinalIgnoreCase))?["coords"];
        string Text(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;");
        var rows = from s in systems
                   where origin != null && s["coords"] is JObject
                   from station in s["stations"] ?? new JArray()
                   from c in station["commodities"] ?? new JArray()
                   where (string)c["id"] == q["pa1[]"] && (isBuying ? (int?)c["stock"] > 0 : (int?)c["demand"] > 0)
                   let d = Math.Sqrt(Math.Pow((double)s["coords"]["x"] - (double)origin["x"], 2) + Math.Pow((double)s["coords"]["y"] - (double)origin["y"], 2) + Math.Pow((double)s["coords"]["z"] - (double)origin["z"], 2))
                   orderby d
                   select $"<tr><td><a><span>{Text((string)station["name"])}|</span><span>{Text((string)s["name"])}</span></a></td><td></td><td></td>"
                       + $"<td data-order=\"{d.ToString("0.##", CultureInfo.InvariantCulture)}\"></td><td></td><td data-order=\"{(int)c[isBuying ? "buyPrice" : "sellPrice"]}\"></td></tr>";
        return "<html><body><table><tbody>" + string.Concat(rows) + "</tbody></table></body></html>";
    }

    private static (int, string) Json(JObject answer) => (200, answer?.ToString(Formatting.None) ?? NotFound);

    private static JObject Header(JObject system) => new() { ["id"] = system["id"], ["id64"] = system["id64"], ["name"] = system["name"] };

    private static JObject With(JObject target, params (string key, JToken value)[] values)
    {
        foreach (var (key, value) in values) target[key] = value;
        return target;
    }

    /// <summary>The system as EDSM's system lists give it: ids, coordinates and information only when asked for.</summary>
    private static JObject Summary(JObject system, NameValueCollection q)
    {
        var answer = new JObject { ["name"] = system["name"] };
        if (q["showId"] == "1") { answer["id"] = system["id"]; answer["id64"] = system["id64"]; }
        if (q["showCoordinates"] == "1" && system["coords"] != null) answer["coords"] = system["coords"];
        if (q["showInformation"] == "1") answer["information"] = system["information"] ?? new JArray();
        return answer;
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
    }

    public static void Main(string[] args)
    {
        using var server = new EdsmSpanshServer(args.Length > 0 ? args[0] : "http://localhost:8720/", args.Length > 1 ? args[1] : "store");
        server.Start();
        Console.WriteLine("EDSM/Spansh stand-in at " + server.BaseAddress + " serving " + Path.GetFullPath(server.StoreDirectory));
        Thread.Sleep(Timeout.Infinite);
    }
}
