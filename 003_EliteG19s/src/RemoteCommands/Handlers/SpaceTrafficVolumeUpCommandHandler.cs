using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Raise space traffic volume.
    /// </summary>
    public class SpaceTrafficVolumeUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SpaceTrafficVolumeUp";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.SpaceTrafficVolumeUp();
            return Task.FromResult<object>(true);
        }
    }
}
