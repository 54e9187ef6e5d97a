using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Lower space traffic volume.
    /// </summary>
    public class SpaceTrafficVolumeDownCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SpaceTrafficVolumeDown";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.SpaceTrafficVolumeDown();
            return Task.FromResult<object>(true);
        }
    }
}
