using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Slow down the orrery. Without a matching display every orrery screen is changed.
    /// </summary>
    public class OrrerySlowerCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "OrrerySlower";
        public override string ExamplePayload => "{\"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string displayType = parameters?["displayType"]?.Value<string>();
            int displayIndex = PropAsInt(parameters, "displayIndex", 0);
            remoteControl.OrrerySlower(displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
