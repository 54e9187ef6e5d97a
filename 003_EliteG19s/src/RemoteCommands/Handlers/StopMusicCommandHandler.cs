using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Stop music playback.
    /// </summary>
    public class StopMusicCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "StopMusic";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.StopMusic();
            return Task.FromResult<object>(true);
        }
    }
}
