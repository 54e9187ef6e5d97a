/*
 * Handles the "ToggleSteamVRControllerInput" remote command by calling the remote control's toggle
 * and returning its result, boxed, in an already completed task.
 */
using EliteG19s.Service;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EliteG19s.RemoteCommands.Handlers
{
    internal sealed class ToggleSteamVRControllerInputCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ToggleSteamVRControllerInput";

        public override Task<object?> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            return Task.FromResult((object?)remoteControl.TryToggleSteamVRControllerInput());
        }
    }
}
