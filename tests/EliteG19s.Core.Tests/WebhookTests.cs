using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EliteG19s.Core.Tests;

// Another program posts a command to the webhook listener, which the fixture enables on a loopback port.
[Collection(ProgramCollection.Name)]
public class WebhookTests(ProgramFixture program)
{
    [Fact]
    public async Task PostedCommandRunsInTheProgram()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.WebhookManager?.IsEnabled == true && program.Sm.SpaceTrafficManager != null));
        var traffic = program.Sm.SpaceTrafficManager;
        traffic.NPCVolume = 0.5f;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        var response = await client.PostAsync($"http://localhost:{program.WebhookPort}/remote-control",
            new StringContent("{\"command\":\"ChangeNPCVolume\",\"delta\":-20}", Encoding.UTF8, "application/json"));

        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        Assert.True((bool)JObject.Parse(body)["success"]);
        Assert.Equal(0.3f, traffic.NPCVolume, 3);
    }
}
