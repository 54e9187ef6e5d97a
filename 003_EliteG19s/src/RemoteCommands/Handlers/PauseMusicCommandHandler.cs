using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Pause or unpause the music (RemoteControl toggles).
    /// </summary>
    public class PauseMusicCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "PauseMusic";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.PauseMusic();
            return Task.FromResult<object>(true);
        }
    }
}
