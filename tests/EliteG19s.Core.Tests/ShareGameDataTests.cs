using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using EDSMInfoProvider = global::EDDBInfo.EDSMInfoProvider;

namespace EliteG19s.Core.Tests;

// "Share game data": with the commander's consent and a key, journal events go to Inara and EDSM (here loopback servers
// of the test's own). The consent is taken back afterwards: the other tests rely on uploads being declined.
[Collection(ProgramCollection.Name)]
public class ShareGameDataTests(ProgramFixture program)
{
    private EliteG19s.Memories.Memory Memory => program.Sm.MemoryManager.Memory;

    /// <summary>A loopback server that records the JSON posted to the path and answers it; other requests get 404.</summary>
    private static LoopbackHttpServer Recorder(string path, string answer, BlockingCollection<JObject> posted) => new(c =>
    {
        if (c.Request.HttpMethod != "POST" || c.Request.Url.AbsolutePath != path) { c.Response.StatusCode = 404; return; }
        posted.Add(JObject.Parse(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()));
        byte[] body = Encoding.UTF8.GetBytes(answer);
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(body, 0, body.Length);
    });

    private void Dock(string station)
    {
        program.AppendJournal(new JObject { ["event"] = "Docked", ["StationName"] = station, ["StationType"] = "Outpost", ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L, ["MarketID"] = 128000001L + station.Length,
            ["StationGovernment"] = "$government_Democracy;", ["StationEconomy"] = "$economy_Industrial;" });
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.Location?.Station?.Name == station), program.Sm.StatusManager.Location?.Station?.Name);
    }

    [Fact]
    public void DockingGoesToInaraOnlyOnceTheCommanderAllowsIt()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.IsLive));
        var posted = new BlockingCollection<JObject>();
        using var inara = Recorder("/inapi/v1/", "{\"header\":{\"eventStatus\":200}}", posted);
        string savedUrl = InaraUploader.ApiUrl;
        InaraUploader.ApiUrl = inara.BaseUrl + "inapi/v1/";
        Memory.InaraApiKey = "inara-key";
        try
        {
            Dock("Declined Dock");
            Assert.False(posted.TryTake(out _, 1500), "sent to Inara although the commander declined");
            Memory.IsInaraUploadAllowed = true;
            Dock("Allowed Dock");

            Assert.True(posted.TryTake(out var request, 10000));
            Assert.Equal("inara-key", (string)request["header"]["APIkey"]);
            Assert.Equal("Jameson", (string)request["header"]["commanderName"]);
            Assert.Contains(request["events"], e => (string)e["eventName"] == "addCommanderTravelDock" && (string)e["eventData"]["stationName"] == "Allowed Dock");
        }
        finally
        {
            Memory.IsInaraUploadAllowed = false;
            Memory.InaraApiKey = null;
            InaraUploader.ApiUrl = savedUrl;
        }
    }

    [Fact]
    public void LiveJournalLineIsPostedToTheEdsmJournalApi()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.IsLive));
        var posted = new BlockingCollection<JObject>();
        using var edsm = Recorder("/api-journal-v1", "{\"msgnum\":100}", posted);
        string savedAddress = EDSMInfoProvider.BaseAddress;
        EDSMInfoProvider.BaseAddress = edsm.BaseUrl.TrimEnd('/');
        Memory.EDSMApiKey = "edsm-key"; // preset, so no dialog asks for it
        Memory.IsEDSMUploadAllowed = Memory.IsJournalUploadAllowed = true;
        try
        {
            program.AppendJournal(new JObject { ["event"] = "ReservoirReplenished", ["FuelMain"] = 1.5, ["FuelReservoir"] = 0.5 });

            Assert.True(posted.TryTake(out var request, 10000));
            Assert.Equal("Jameson", (string)request["commanderName"]);
            Assert.Equal("edsm-key", (string)request["apiKey"]);
            Assert.Equal("ReservoirReplenished", (string)JObject.Parse((string)request["message"])["event"]);
        }
        finally
        {
            Memory.IsEDSMUploadAllowed = Memory.IsJournalUploadAllowed = false;
            Memory.EDSMApiKey = null;
            EDSMInfoProvider.BaseAddress = savedAddress;
        }
    }
}
