using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Speak a text through the ship AI voice; isUseCache keeps the generated audio.
    /// </summary>
    public class SpeakCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "Speak";
        public override string ExamplePayload => "{\"message\": \"Hello Commander\", \"isUseCache\": false}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string message = PropAsString(parameters, "message", "");
            bool isUseCache = PropAsBool(parameters, "isUseCache", false);
            remoteControl.Speak(message, isUseCache);
            return Task.FromResult<object>(true);
        }
    }
}
