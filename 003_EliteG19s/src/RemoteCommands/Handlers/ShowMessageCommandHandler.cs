using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Show a message on the displays.
    /// </summary>
    public class ShowMessageCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ShowMessage";
        public override string ExamplePayload => "{\"message\": \"Hello Commander\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string message = PropAsString(parameters, "message", "");
            remoteControl.ShowMessage(message);
            return Task.FromResult<object>(true);
        }
    }
}
