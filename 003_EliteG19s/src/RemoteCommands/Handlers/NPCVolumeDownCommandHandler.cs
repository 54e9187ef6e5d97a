using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Lower NPC voice volume.
    /// </summary>
    public class NPCVolumeDownCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "NPCVolumeDown";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.NPCVolumeDown();
            return Task.FromResult<object>(true);
        }
    }
}
