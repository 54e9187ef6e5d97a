/*
 * Handles the "VolumeUp" remote command: raises volume through the remote control, ignores
 * parameters and always replies true synchronously.
 */
using EliteG19s.Service;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EliteG19s.RemoteCommands.Handlers
{
    public class VolumeUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "VolumeUp";

        public override Task<object?> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.VolumeUp();
            return Task.FromResult<object?>(true);
        }
    }
}
