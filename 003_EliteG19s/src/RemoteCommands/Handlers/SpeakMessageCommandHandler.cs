using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Speak a message key; extra values come in the positional "args" array.
    /// </summary>
    public class SpeakMessageCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SpeakMessage";
        public override string ExamplePayload => "{\"key\": \"Hello Commander\", \"args\": []}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string key = PropAsString(parameters, "key", "");
            object[] args = GetRemainingArgs(parameters, 0);
            remoteControl.SpeakMessage(key, args);
            return Task.FromResult<object>(true);
        }
    }
}
