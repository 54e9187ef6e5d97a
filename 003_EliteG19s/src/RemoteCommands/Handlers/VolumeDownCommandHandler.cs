/*
 * Handles the "VolumeDown" remote command: lowers volume through the remote control, ignores
 * parameters and always replies true synchronously.
 */
using EliteG19s.Service;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EliteG19s.RemoteCommands.Handlers
{
    public class VolumeDownCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "VolumeDown";

        public override Task<object?> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.VolumeDown();
            return Task.FromResult<object?>(true);
        }
    }
}
