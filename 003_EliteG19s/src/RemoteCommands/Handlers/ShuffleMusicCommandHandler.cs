using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Shuffle the music queue.
    /// </summary>
    public class ShuffleMusicCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ShuffleMusic";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ShuffleMusic();
            return Task.FromResult<object>(true);
        }
    }
}
