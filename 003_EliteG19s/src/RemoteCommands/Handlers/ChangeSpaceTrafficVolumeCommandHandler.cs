/*
 * Handles "ChangeSpaceTrafficVolume" by reading delta from the JSON payload and forwarding it to
 * RemoteControl.ChangeSpaceTrafficVolume.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Adjust Space Traffic voice volume by delta.
    /// </summary>
    public class ChangeSpaceTrafficVolumeCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ChangeSpaceTrafficVolume";
        public override string ExamplePayload => "{\"delta\": 10}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            int delta = PropAsInt(parameters, "delta", 0);
            remoteControl.ChangeSpaceTrafficVolume(delta);
            // The change runs synchronously inside the call, so the returned task is already
            // complete; true is wrapped as object to match the base signature.
            return Task.FromResult<object>(true);
        }
    }
}
