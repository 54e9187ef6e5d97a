extern alias plugin;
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
}
