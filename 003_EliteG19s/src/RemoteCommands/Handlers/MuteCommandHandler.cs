using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Toggle the audio mute.
    /// </summary>
    public class MuteCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "Mute";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.Mute();
            return Task.FromResult<object>(true);
        }
    }
}
