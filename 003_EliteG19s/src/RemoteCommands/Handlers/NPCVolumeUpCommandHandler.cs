using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Raise NPC voice volume.
    /// </summary>
    public class NPCVolumeUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "NPCVolumeUp";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.NPCVolumeUp();
            return Task.FromResult<object>(true);
        }
    }
}
