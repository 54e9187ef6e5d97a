using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Show an audio visualization plugin by name on the chosen display.
    /// </summary>
    public class ShowAudioVisualizationCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ShowAudioVisualization";
        public override string ExamplePayload => "{\"name\": \"Cassette\", \"displayType\": \"Regular\", \"displayIndex\": 0}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string name = PropAsString(parameters, "name", "");
            string displayType = parameters?["displayType"]?.Value<string>();
            int displayIndex = PropAsInt(parameters, "displayIndex", 0);
            remoteControl.ShowAudioVisualization(name, displayType, displayIndex);
            return Task.FromResult<object>(true);
        }
    }
}
