using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using EDDBInfo;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using EliteJournalReader;
using EliteJournalReader.Events;
using meHttpServer;
using Xunit;
using Body = EDDBInfo.Models.Spansh.Body;
using Faction = EDDBInfo.Models.Spansh.Faction;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;

namespace EliteG19s.Tests;

// Part 002: system lookups answered by loopback servers shaped like the Spansh dump and EDSM APIs.
public class StarSystemInfoTests
{
    private const long SolId = 10477373803, AlphaId = 200;

    private const string SpanshSol = """
        {"system":{"id64":10477373803,"name":"Sol","coords":{"x":0,"y":0,"z":0},"population":22780919531,"allegiance":"Federation",
          "stations":[{"id":128016641,"name":"Galileo","type":"Ocellus Starport","services":["Market"]}],
          "bodies":[
            {"id64":10477373803,"bodyId":0,"name":"Sol","type":"Star","subType":"G (White-Yellow) Star","mainStar":true,"solarMasses":1},
            {"id64":36028807496337819,"bodyId":3,"name":"Earth","type":"Planet","subType":"Earth-like world","earthMasses":1,
             "semiMajorAxis":1,"orbitalPeriod":365.25,"parents":[{"Star":0}],"rings":[{"name":"Earth A Ring","type":"Rocky","innerRadius":64000000,"outerRadius":65000000}],
             "stations":[{"id":128016640,"name":"Abraham Lincoln","type":"Orbis Starport"}]}]}}
        """;

    private static readonly Dictionary<string, string> Edsm = new()
    {
        ["/api-v1/system"] = """{"id":9001,"id64":200,"name":"Alpha","coords":{"x":1,"y":2,"z":3},"information":{"allegiance":"Alliance","population":5000,"security":"Low"}}""",
        ["/api-system-v1/bodies"] = """{"id":9001,"name":"Alpha","bodies":[{"id":70001,"bodyId":0,"name":"Alpha","type":"Star","isMainStar":true},{"id":70002,"bodyId":1,"name":"Alpha 1","type":"Planet","parents":[{"Star":0}]}]}""",
        ["/api-system-v1/stations"] = """
            {"id":9001,"name":"Alpha","stations":[
              {"id":1,"marketId":0,"name":"Orbital Hub","type":"Coriolis Starport","haveMarket":true,"otherServices":["Commodity market","rearm","exploration"]},
              {"id":2,"marketId":0,"name":"Surface Camp","type":"Planetary Outpost","body":{"id":70002,"name":"Alpha 1","latitude":12.5,"longitude":-3}}]}
            """,
        ["/api-system-v1/factions"] = """{"id":9001,"name":"Alpha","factions":[]}""",
    };

    [Fact]
    public async Task ReadsASpanshSystemWithLinkedBodiesAndStationsAndCachesIt()
    {
        using var server = Serve(r => r.Url == "/api/dump/" + SolId ? SpanshSol : null);
        var cache = new MemoryCache();

        var sol = await new StarSystemInfoProvider("tests", cache).RetrieveStarSystem(SolId, "Sol", CancellationToken.None);

        Assert.Equal(StarSystemDataSource.Spansh, sol.DataSource);
        var earth = sol.Bodies.Single(b => b.Name == "Earth");
        Assert.Equal(ParentType.Star, earth.Parents.Single().Type);
        Assert.Equal(64000, earth.Rings.Single().InnerRadius);
        Assert.Same(earth, earth.Stations.Single().Body);
        Assert.Equal(new[] { "Galileo", "Abraham Lincoln" }, sol.StationTopologySnapshot.Select(s => s.Name));
        Assert.All(sol.StationTopologySnapshot, s => Assert.Same(sol, s.System));
        Assert.Same(sol, cache.Systems[SolId]);
    }

    [Fact]
    public async Task EdsmAnswersWhenSpanshDoesNotKnowTheSystem()
    {
        using var server = Serve(r => Edsm.TryGetValue(r.Url, out var json) ? json : null);
        var cache = new MemoryCache();

        var alpha = await new StarSystemInfoProvider("tests", cache).RetrieveStarSystem(AlphaId, "Alpha", CancellationToken.None);

        Assert.Equal(StarSystemDataSource.EDSM, alpha.DataSource);
        Assert.Equal(5000, alpha.Population);
        var hub = alpha.Stations.Single();
        Assert.Equal("Orbital Hub", hub.Name);
        Assert.Equal(new[] { "Market", "Restock", "Universal Cartographics" }, hub.Services);
        var camp = alpha.Bodies.Single(b => b.Name == "Alpha 1").Stations.Single();
        Assert.Equal(("Surface Camp", 12.5), (camp.Name, camp.Latitude));
        Assert.Same(alpha, cache.Systems[AlphaId]);
    }

    [Fact]
    public async Task UnreachableServicesFallBackToTheNavRouteOrAGeneratedSystemWithoutThrowing()
    {
        SpanshInfoProvider.BaseAddress = EDSMInfoProvider.BaseAddress = ClosedLoopbackAddress();
        var cache = new MemoryCache();
        var route = new NavRouteSystemCache();
        route.StoreSystems([new RouteElement { StarSystem = "Col 285 Sector AB-C d1-2", SystemAddress = 123, StarPos = new SystemPosition { X = 10.5m, Y = -2, Z = 30 }, StarClass = "K" }]);
        var provider = new StarSystemInfoProvider("tests", cache, route);

        var routed = await provider.RetrieveStarSystem(null, "col 285 sector ab-c d1-2", CancellationToken.None);
        var unknown = await provider.RetrieveStarSystem(456, "Nowhere", CancellationToken.None, new StarPosition(1, 2, 3), "M");
        var nearby = await provider.RetrieveNearbyStarSystems(routed, 15, CancellationToken.None);

        Assert.Equal((StarSystemDataSource.NavRouteFallback, 123L, 10.5m), (routed.DataSource, routed.Id64, routed.Coords.X));
        Assert.Equal("K", routed.Bodies.Single(b => b.MainStar == true).SpectralClass);
        Assert.Equal((StarSystemDataSource.GeneratedFallback, "Nowhere", "M"), (unknown.DataSource, unknown.Name, unknown.Bodies.Single().SpectralClass));
        Assert.Empty(nearby);
        Assert.Empty(cache.Systems);
    }

    private const string EdsmSphere = """[{"distance":1,"id":9002,"id64":300,"name":"Beta","coords":{"x":1,"y":0,"z":0},"information":{}}]""";

    [Fact]
    public async Task CancelledNearbyLookupsDoNotDisableTheLaterOnes()
    {
        // A refused sphere query (as in the test above) disables nearby lookups for the process: start enabled.
        typeof(EDSMInfoProvider).GetField("disableNearbySystemQueries", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        CancellationTokenSource cancel = null;
        var edsm = new EDSMInfoProvider("tests", new HttpClient(new Answer(_ => { cancel?.Cancel(); return cancel == null ? EdsmSphere : null; })));
        var here = new StarPosition(0, 0, 0);

        cancel = new CancellationTokenSource();
        await edsm.RetrieveNearbyStarSystems(new EDDBInfo.Models.Edsm.StarSystem { Id64 = 1, Coords = here }, 15, cancel.Token);
        cancel = new CancellationTokenSource();
        await edsm.RetrieveNearbyStarSystemIds(1, here, 15, cancel.Token);
        cancel = null;

        Assert.Equal("Beta", (await edsm.RetrieveNearbyStarSystemIds(1, here, 15, CancellationToken.None)).Single().Name);
    }

    [Fact]
    public async Task ATimedOutBodyLookupMakesTheRandomPickTryAnotherSphere()
    {
        var bodyLookups = 0;
        var edsm = new EDSMInfoProvider("tests", new HttpClient(new Answer(r => !r.RequestUri.AbsolutePath.EndsWith("/bodies") ? EdsmSphere
            : ++bodyLookups == 1 ? null : """{"id":9002,"name":"Beta","bodies":[{"id":1,"name":"Beta","type":"Star"}]}""")));

        Assert.Equal("Beta", await edsm.SelectRandomStarSystemAsync(CancellationToken.None));
    }

    [Fact]
    public async Task JournalScansJoinTheBodiesOfTheSystemTheServiceGave()
    {
        using var server = Serve(r => r.Url == "/api/dump/" + SolId ? SpanshSol : null);
        var sol = await new StarSystemInfoProvider("tests", new MemoryCache()).RetrieveStarSystem(SolId, "Sol", CancellationToken.None);
        var earth = sol.Bodies.Single(b => b.Name == "Earth");

        var scanned = BodyResolver.RetrieveBody(new ScanEvent.ScanEventArgs
        {
            StarSystem = "Sol", SystemAddress = SolId, BodyName = "Earth", BodyID = 3, PlanetClass = "Earth-like world",
            SurfaceGravity = 9.80665, Radius = 6_371_000, OrbitalPeriod = 31_557_600, SemiMajorAxis = 1.495978707E+11,
            Parents = [new ParentItem { Type = "Star", BodyID = 0 }],
        }, sol);
        var giant = BodyResolver.RetrieveBody(new ScanEvent.ScanEventArgs
        {
            StarSystem = "Sol", BodyName = "Sol 5", BodyID = 7, PlanetClass = "Sudarsky class I gas giant", MassEM = 317.8,
            Parents = [new ParentItem { Type = "Null", BodyID = 6 }, new ParentItem { Type = "Star", BodyID = 0 }],
        }, sol);
        var cluster = BodyResolver.RetrieveBody(new ScanEvent.ScanEventArgs { BodyName = "Sol A Belt Cluster 1", BodyID = 9 }, sol);

        Assert.Same(earth, scanned);
        Assert.Equal((1.0, 6371.0, 365.25, 1.0, 1.0), (earth.Gravity, earth.Radius, earth.OrbitalPeriod, earth.SemiMajorAxis, earth.EarthMasses));
        Assert.Equal("Abraham Lincoln", earth.Stations.Single().Name);
        Assert.Equal("Class I Gas Giant", giant.SubType);
        var barycentre = sol.Bodies.Single(b => b.BodyId == 6);
        Assert.Equal(("Null", 317.8), (barycentre.Type, barycentre.EarthMasses));
        Assert.Null(cluster);
        Assert.Equal(4, sol.Bodies.Count);
    }

    [Fact]
    public void StationServicesAreNormalisedToOneCanonicalName()
    {
        Assert.Equal(new[] { "Market", "Restock", "Universal Cartographics", "Foo" },
            StationServiceNormalizer.Normalize(["commodities", " Market ", "rearm", "exploration", "", null, "Foo", "foo"]));
        Assert.Equal(new[] { "Shipyard" }, StationServiceNormalizer.NormalizeCapiServices(new Dictionary<string, string>
        {
            ["shipyard"] = "OK", ["outfitting"] = "unavailable", ["commodities"] = "private",
        }));

        var onBody = new Station { Name = "Port", Services = ["refuel", "Refuel", "Commodity market"] };
        StationServiceNormalizer.NormalizeSystemStations(new StarSystem { Bodies = [new Body { Stations = [onBody] }, null] });
        Assert.Equal(new[] { "Refuel", "Market" }, onBody.Services);
        Assert.True(onBody.HasService("commodities"));
    }

    [Fact]
    public void DataQualityWeighsBodiesThenStationsThenFactionsAndOnlyServiceDataIsAuthoritative()
    {
        var example = new StarSystem
        {
            Name = "Sol", Coords = StarPosition.ZERO, Population = 0, Government = "Democracy", PrimaryEconomy = "Refinery", Security = "High", Allegiance = "Federation",
            Bodies = [new Body(), new Body(), new Body(), null],
            Stations = [new Station(), new Station()],
            Factions = Enumerable.Range(0, 5).Select(_ => new Faction()).ToList(),
        };
        var oneMoreBody = new StarSystem { Bodies = [new Body(), new Body(), new Body(), new Body()] };
        var manyStations = new StarSystem { Bodies = [new Body(), new Body(), new Body()], Stations = Enumerable.Range(0, 999).Select(_ => new Station()).ToList() };

        Assert.Equal(3_002_057, StarSystemDataQuality.Calculate(example));
        Assert.True(StarSystemDataQuality.Calculate(oneMoreBody) > StarSystemDataQuality.Calculate(manyStations));
        Assert.Equal(0, StarSystemDataQuality.Calculate(null));
        var sources = Enum.GetValues(typeof(StarSystemDataSource)).Cast<StarSystemDataSource>();
        Assert.Equal("Spansh EDSM", string.Join(" ", sources.Where(s => s.IsAuthoritative())));
        Assert.Equal(sources.Select(s => s.IsAuthoritative()), sources.Select(s => s.CanPersist()));
    }

    /// <summary>Answers GET requests with the JSON the function gives (404 for null) and points both services at it.</summary>
    private static HttpServer Serve(Func<HttpRequest, string> answer)
    {
        var server = new HttpServer
        {
            Request = request => answer(request) is { } json ? new HttpResponse { ContentType = "application/json", Text = json } : null,
        };
        SpanshInfoProvider.BaseAddress = EDSMInfoProvider.BaseAddress = "http://127.0.0.1:" + server.Start(IPAddress.Loopback);
        return server;
    }

    internal static string ClosedLoopbackAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>Answers with the JSON the function gives; for null the request ends as the client ends a cancelled or timed-out one.</summary>
    private sealed class Answer(Func<HttpRequestMessage, string> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            answer(request) is { } json
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) })
                : Task.FromCanceled<HttpResponseMessage>(new CancellationToken(true));
    }

    private sealed class MemoryCache : ICacheProvider
    {
        public readonly Dictionary<long, StarSystem> Systems = new();
        public Task<StarSystem> GetCachedStarSystemAsync(long id64, TimeSpan ttl) => Task.FromResult(Systems.TryGetValue(id64, out var s) ? s : null);
        public Task SetCachedStarSystemAsync(long id64, StarSystem system) { Systems[id64] = system; return Task.CompletedTask; }
        public Task<List<StarSystem>> GetCachedNearbySystemsAsync(string cacheKey, TimeSpan ttl) => Task.FromResult<List<StarSystem>>(null);
        public Task SetCachedNearbySystemsAsync(string cacheKey, IEnumerable<StarSystem> systems) => Task.CompletedTask;
        public IEnumerable<PopulatedSystemRecord> GetPopulatedSystemsNearby(decimal x, decimal y, decimal z, double maxDistanceLy) => [];
    }
}
