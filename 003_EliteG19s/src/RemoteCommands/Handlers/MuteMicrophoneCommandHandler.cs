using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Toggle the microphone mute.
    /// </summary>
    public class MuteMicrophoneCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "MuteMicrophone";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.MuteMicrophone();
            return Task.FromResult<object>(true);
        }
    }
}
