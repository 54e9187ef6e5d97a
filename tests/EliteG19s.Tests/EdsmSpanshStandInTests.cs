using System.Net.Http;
using EDDBInfo;
using EdsmSpanshStandIn;
using Xunit;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;

namespace EliteG19s.Tests;

// Part 002 against the EDSM/Spansh stand-in (stubs/EdsmSpanshStandIn) answering from its store folder.
public class EdsmSpanshStandInTests
{
    [Fact]
    public async Task ASystemKnownOnlyByNameGetsItsId64FromEdsmAndItsBodiesFromSpansh()
    {
        var store = Path.Combine(Path.GetTempPath(), "edsm-spansh-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(store, "edsm", "systems"));
        Directory.CreateDirectory(Path.Combine(store, "spansh"));
        File.WriteAllText(Path.Combine(store, "edsm", "systems", "Gamma.json"), """{"id":9003,"id64":400,"name":"Gamma","coords":{"x":5,"y":0,"z":-5}}""");
        File.WriteAllText(Path.Combine(store, "spansh", "400.json"), """
            {"system":{"id64":400,"name":"Gamma","coords":{"x":5,"y":0,"z":-5},"bodies":[
              {"id64":400,"bodyId":0,"name":"Gamma","type":"Star","subType":"K (Yellow-Orange) Star","mainStar":true},
              {"id64":36028797018964368,"bodyId":1,"name":"Gamma 1","type":"Planet","subType":"Icy body","parents":[{"Star":0}]}]}}
            """);
        using var server = new EdsmSpanshServer(StarSystemInfoTests.ClosedLoopbackAddress(), store);
        server.Start();
        // The services' own base addresses are static settings other tests point elsewhere: send every request here instead.
        var client = new HttpClient(new ToStandIn(new Uri(server.BaseAddress)));

        var gamma = await new StarSystemInfoProvider(new SpanshInfoProvider("tests", client), new EDSMInfoProvider("tests", client), new NoCache())
            .RetrieveStarSystem(null, "gamma", CancellationToken.None);

        Assert.Equal((StarSystemDataSource.Spansh, 400L), (gamma.DataSource, gamma.Id64));
        Assert.Equal(new[] { "Gamma", "Gamma 1" }, gamma.Bodies.Select(b => b.Name));
        Directory.Delete(store, true);
    }

    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            request.RequestUri = new Uri(standIn, request.RequestUri.PathAndQuery.TrimStart('/'));
            return base.SendAsync(request, token);
        }
    }

    private sealed class NoCache : ICacheProvider
    {
        public Task<StarSystem> GetCachedStarSystemAsync(long id64, TimeSpan ttl) => Task.FromResult<StarSystem>(null);
        public Task SetCachedStarSystemAsync(long id64, StarSystem system) => Task.CompletedTask;
        public Task<List<StarSystem>> GetCachedNearbySystemsAsync(string cacheKey, TimeSpan ttl) => Task.FromResult<List<StarSystem>>(null);
        public Task SetCachedNearbySystemsAsync(string cacheKey, IEnumerable<StarSystem> systems) => Task.CompletedTask;
        public IEnumerable<PopulatedSystemRecord> GetPopulatedSystemsNearby(decimal x, decimal y, decimal z, double maxDistanceLy) => [];
    }
}
