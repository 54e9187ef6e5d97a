/*
 * Handles the "ToggleSteamVROverlay" remote command by toggling the overlay through the remote
 * control and always answering true synchronously.
 */
using EliteG19s.Service;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EliteG19s.RemoteCommands.Handlers
{
    internal class ToggleSteamVROverlayCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ToggleSteamVROverlay";

        public override Task<object?> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ToggleSteamVROverlay();
            return Task.FromResult<object?>(true);
        }
    }
}
