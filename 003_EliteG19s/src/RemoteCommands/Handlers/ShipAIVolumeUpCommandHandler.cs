using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Raise ship AI voice volume.
    /// </summary>
    public class ShipAIVolumeUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ShipAIVolumeUp";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ShipAIVolumeUp();
            return Task.FromResult<object>(true);
        }
    }
}
