using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Write an information line to the log.
    /// </summary>
    public class LogCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "Log";
        public override string ExamplePayload => "{\"message\": \"Text\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string message = PropAsString(parameters, "message", "");
            remoteControl.Log(message);
            return Task.FromResult<object>(true);
        }
    }
}
