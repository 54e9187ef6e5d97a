using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Toggle the SteamVR overlay between monitor mode and its normal placement. The command name is the RemoteControl operation ToggleSteamVRMonitorMode.
    /// </summary>
    public class ToggleMonitorModeCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ToggleSteamVRMonitorMode";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ToggleSteamVRMonitorMode();
            return Task.FromResult<object>(true);
        }
    }
}
