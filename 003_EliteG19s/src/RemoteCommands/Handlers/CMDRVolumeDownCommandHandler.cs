/*
 * Handles "CMDRVolumeDown" by calling RemoteControl.CMDRVolumeDown; the payload is never read, so
 * any parameters, or none, have the same effect.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Lower CMDR voice volume.
    /// </summary>
    public class CMDRVolumeDownCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "CMDRVolumeDown";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.CMDRVolumeDown();
            // Reports true whenever the call returns without throwing.
            return Task.FromResult<object>(true);
        }
    }
}
