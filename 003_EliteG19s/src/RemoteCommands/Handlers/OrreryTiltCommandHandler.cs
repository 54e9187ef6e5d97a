using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Tilt the orrery camera by degrees.
    /// </summary>
    public class OrreryTiltCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "OrreryTilt";
        public override string ExamplePayload => "{\"degrees\": 10, \"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            float degrees = (float)PropAsDouble(parameters, "degrees", 0);
            string displayType = parameters?["displayType"]?.Value<string>();
            int displayIndex = PropAsInt(parameters, "displayIndex", 0);
            remoteControl.OrreryTilt(degrees, displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
