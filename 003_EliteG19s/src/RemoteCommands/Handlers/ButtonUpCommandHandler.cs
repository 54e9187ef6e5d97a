/*
 * Maps the "ButtonUp" remote command onto a simulated Up press, reading displayType and
 * displayIndex from the JSON payload.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Simulate pressing G19 Up on the display chosen by displayType and displayIndex.
    /// </summary>
    public class ButtonUpCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ButtonUp";
        public override string ExamplePayload => "{\"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string displayType = parameters.Value<string>("displayType");
            // Value<int?> yields null both when the key is absent and when it holds JSON null, and
            // ?? 0 turns either case into index 0.
            int displayIndex = parameters.Value<int?>("displayIndex") ?? 0;
            remoteControl.ButtonUp(displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
