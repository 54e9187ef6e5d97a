/*
 * Handles "ChangeVolume" by forwarding a payload delta to RemoteControl.ChangeVolume, reading it
 * the same way as the per-voice volume handlers.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Adjust master voice volume by delta.
    /// </summary>
    public class ChangeVolumeCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ChangeVolume";
        public override string ExamplePayload => "{\"delta\": 10}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            // 0 is the default, so {"delta": 10} gives ChangeVolume(10) and {} gives
            // ChangeVolume(0).
            int delta = PropAsInt(parameters, "delta", 0);
            remoteControl.ChangeVolume(delta);
            return Task.FromResult<object>(true);
        }
    }
}
