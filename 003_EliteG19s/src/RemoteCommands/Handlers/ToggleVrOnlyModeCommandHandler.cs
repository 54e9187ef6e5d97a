/*
 * Handles the "ToggleVrOnlyMode" remote command by toggling that mode on the remote control and
 * always answering true synchronously.
 */
using EliteG19s.Service;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EliteG19s.RemoteCommands.Handlers
{
    internal sealed class ToggleVrOnlyModeCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ToggleVrOnlyMode";

        public override Task<object?> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ToggleVrOnlyMode();
            return Task.FromResult<object?>(true);
        }
    }
}
