using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Write an error line to the log.
    /// </summary>
    public class LogErrorCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "LogError";
        public override string ExamplePayload => "{\"message\": \"Text\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string message = PropAsString(parameters, "message", "");
            remoteControl.LogError(message);
            return Task.FromResult<object>(true);
        }
    }
}
