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
}
