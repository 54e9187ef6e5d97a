using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Switch a display to a screen by name; without displayType every display switches.
    /// </summary>
    public class SwitchScreenCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SwitchScreen";
        public override string ExamplePayload => "{\"screen\": \"Status\", \"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string screen = PropAsString(parameters, "screen", "");
            string displayType = parameters?["displayType"]?.Value<string>();
            int displayIndex = PropAsInt(parameters, "displayIndex", 0);
            remoteControl.SwitchScreen(screen, displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
