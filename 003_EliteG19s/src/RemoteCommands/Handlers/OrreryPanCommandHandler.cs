using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Pan the orrery camera up, down, left or right by an amount.
    /// </summary>
    public class OrreryPanCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "OrreryPan";
        public override string ExamplePayload => "{\"direction\": \"left\", \"amount\": 1, \"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string direction = PropAsString(parameters, "direction", "");
            int amount = PropAsInt(parameters, "amount", 1);
            string displayType = parameters?["displayType"]?.Value<string>();
            int displayIndex = PropAsInt(parameters, "displayIndex", 0);
            remoteControl.OrreryPan(direction, amount, displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
