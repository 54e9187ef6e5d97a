/*
 * Handles "ChangeNPCVolume", forwarding a relative delta from the payload to
 * RemoteControl.ChangeNPCVolume.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Adjust NPC voice volume by delta.
    /// </summary>
    public class ChangeNPCVolumeCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ChangeNPCVolume";
        public override string ExamplePayload => "{\"delta\": 10}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            // With {"delta": 10} the call becomes ChangeNPCVolume(10); this handler applies no
            // range check of its own.
            int delta = PropAsInt(parameters, "delta", 0);
            remoteControl.ChangeNPCVolume(delta);
            return Task.FromResult<object>(true);
        }
    }
}
