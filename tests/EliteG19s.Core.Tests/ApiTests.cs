using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

[Collection(ProgramCollection.Name)]
public class ApiTests(ProgramFixture program)
{
    private HttpClient Client(string? key = ProgramFixture.ApiKey)
    {
        var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{program.ApiPort}/"), Timeout = TimeSpan.FromSeconds(10) };
        if (key != null) client.DefaultRequestHeaders.Add("X-API-Key", key);
        return client;
    }

    [Fact]
    public async Task StatusAndCommandAnswerOnLoopback()
    {
        using var client = Client();
        var status = await client.GetAsync("api/status");
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        Assert.Equal(JTokenType.Object, JToken.Parse(await status.Content.ReadAsStringAsync()).Type);

        float before = program.Sm.Options.InitialVolume;
        var command = await client.PostAsync("api/command/ChangeVolume", new StringContent("{\"delta\":-5}", Encoding.UTF8, "application/json"));
        Assert.True(command.IsSuccessStatusCode, await command.Content.ReadAsStringAsync());
        Assert.True(ProgramFixture.Eventually(() => Math.Abs(program.Sm.Options.InitialVolume - Math.Max(0, before - 0.05f)) < 0.001f));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("wrong-key")]
    public async Task RequestWithoutTheApiKeyIsRefused(string? key)
    {
        using var client = Client(key);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("api/command/VolumeUp", new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task EmptyConfiguredKeyRefusesRequestsWithoutAKey()
    {
        var api = program.Sm.Options.Api;
        string key = api.ApiKey;
        api.ApiKey = "";
        try
        {
            using var client = Client(null);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/status")).StatusCode);
        }
        finally
        {
            api.ApiKey = key;
        }
    }

    [Fact]
    public async Task KeyMayBeGivenInTheQuery()
    {
        using var client = Client(null);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/status?apikey=" + ProgramFixture.ApiKey)).StatusCode);
    }

    [Fact]
    public async Task WebAppPageIsServedWithTheCdnAddressAndAsksTheStatusRouteWithTheKeyHeader()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        string page = await client.GetStringAsync($"http://localhost:{program.WebAppPort}/");
        Assert.Contains(WebserverManager.DefaultCdnBaseUrl, page);
        Assert.DoesNotContain(WebserverManager.CdnBaseUrlToken, page);
        Assert.Contains("/config.json", page);
        Assert.Contains("/api/status", page);
        Assert.Contains("X-API-Key", page);
    }

    [Fact]
    public async Task UnknownCommandIsAnErrorNotASuccess()
    {
        using var client = Client();
        var response = await client.PostAsync("api/command/NoSuchCommand", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.False(response.IsSuccessStatusCode);
    }
}
