extern alias plugin;
using EdsmSpanshStandIn;
using Newtonsoft.Json.Linq;
using Xunit;
using Proxy = plugin::EliteG19s.VoiceAttack.RemoteControlProxy;

namespace EliteG19s.Core.Tests;

// The voice-command plug-in (part 005) steers the running program over its named pipe.
[Collection(ProgramCollection.Name)]
public class RemoteControlPipeTests(ProgramFixture program)
{
    [Fact]
    public void PluginChangesTheVolumeAndReadsTheStatus()
    {
        var proxy = new Proxy();
        float before = program.Sm.Options.InitialVolume;

        proxy.ChangeVolume(5);

        Assert.Equal(Math.Min(1, before + 0.05f), program.Sm.Options.InitialVolume, 3);
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.Commander.Name == "Jameson"));
        var status = proxy.GetStatus();
        Assert.NotNull(status);
        Assert.Equal("Jameson", status.CommanderName);
    }

    [Fact]
    public void ShoppingListRepliesToTheVoiceHostAreSpokenInWords()
    {
        Assert.True(ProgramFixture.Eventually(() => program.Sm.MemoryManager.Memory?.Name == "Jameson"));
        var spoken = new List<string>();
        EventHandler<SpaceTrafficControl.SpeechEventArgs> onSpeech = (_, e) => { lock (spoken) spoken.Add(e.Text); };
        program.Sm.SpaceTrafficManager.OnSpeechStart += onSpeech;
        string Spoken() { lock (spoken) return string.Join(" | ", spoken); }
        try
        {
            var proxy = new Proxy();
            proxy.AddToShoppingList("gold", 20);
            proxy.SpeakMessage("ShipAI_NotANumber", "twenty");

            Assert.True(ProgramFixture.Eventually(() => spoken.Count >= 2, 30000), Spoken());
            Assert.Equal("Added 20 tons of gold to the shopping list. | That is not a number.", Spoken());
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechStart -= onSpeech;
            program.Sm.MemoryManager.Memory.ShoppingList.Clear();
            program.Sm.MemoryManager.Save();
        }
    }

    [Fact]
    public void PluginsCommoditySearchSpeaksTheNearestStationSellingIt()
    {
        program.AppendJournal(new JObject { ["event"] = "Location", ["Docked"] = false, ["StarSystem"] = "Sol", ["SystemAddress"] = 10477373803L, ["StarPos"] = new JArray(0.0, 0.0, 0.0) });
        Assert.True(ProgramFixture.Eventually(() => program.Sm.StatusManager.CurrentSystem?.Name == "Sol"));
        // The market site (the web-service stand-in) knows Sol and Achenar, whose stations sell tritium and titanium.
        using var store = new TempFolder();
        string systems = Directory.CreateDirectory(Path.Combine(store.Path, "edsm", "systems")).FullName;
        File.WriteAllText(Path.Combine(systems, "Sol.json"), """{"id":27,"id64":10477373803,"name":"Sol","coords":{"x":0,"y":0,"z":0}}""");
        File.WriteAllText(Path.Combine(systems, "Achenar.json"), """
            {"id":3,"id64":164098653,"name":"Achenar","coords":{"x":67.5,"y":-119.47,"z":24.84},"stations":[
              {"id":1,"marketId":3228342528,"name":"Dawes Hub","commodities":[{"id":10269,"name":"Tritium","buyPrice":41000,"sellPrice":40000,"stock":900,"demand":0}]},
              {"id":2,"marketId":3228342529,"name":"Macmillan Port","commodities":[{"id":48,"name":"Titanium","buyPrice":1100,"sellPrice":1000,"stock":500,"demand":0}]}]}
            """);
        using var site = new EdsmSpanshServer($"http://localhost:{ProgramFixture.FreeTcpPort()}/", store.Path);
        site.Start();
        string savedAddress = CommodityManager.SiteAddress;
        CommodityManager.SiteAddress = site.BaseAddress.TrimEnd('/');
        var spoken = new List<string>();
        EventHandler<SpaceTrafficControl.SpeechEventArgs> onSpeech = (_, e) => { lock (spoken) spoken.Add(e.Text); };
        program.Sm.SpaceTrafficManager.OnSpeechStart += onSpeech;
        try
        {
            var search = Task.Run(() => new Proxy().FindCommodity("tritium", true));

            string Said() { lock (spoken) return string.Join(" ", spoken); }
            Assert.True(ProgramFixture.Eventually(() => Said().Contains("The best station to buy tritium is Dawes Hub in Achenar") && Said().Contains("The price is 41"), 30000), Said());
            search.Wait(30000);
        }
        finally
        {
            program.Sm.SpaceTrafficManager.OnSpeechStart -= onSpeech;
            CommodityManager.SiteAddress = savedAddress;
        }
    }
}
