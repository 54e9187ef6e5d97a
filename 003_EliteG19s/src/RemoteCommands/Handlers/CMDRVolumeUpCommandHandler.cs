/*
 * Handles "CMDRVolumeUp" by calling RemoteControl.CMDRVolumeUp; no ExamplePayload is overridden
 * and the parameters are never read.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Raise CMDR voice volume.
    /// </summary>
    public class CMDRVolumeUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "CMDRVolumeUp";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.CMDRVolumeUp();
            // An exception from the call escapes HandleCommandAsync directly rather than as a
            // faulted task, because the method is not async.
            return Task.FromResult<object>(true);
        }
    }
}
