using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Lower ship AI voice volume.
    /// </summary>
    public class ShipAIVolumeDownCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ShipAIVolumeDown";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ShipAIVolumeDown();
            return Task.FromResult<object>(true);
        }
    }
}
