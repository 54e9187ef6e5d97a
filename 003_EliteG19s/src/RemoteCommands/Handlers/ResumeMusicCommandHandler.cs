using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Resume paused music.
    /// </summary>
    public class ResumeMusicCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ResumeMusic";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ResumeMusic();
            return Task.FromResult<object>(true);
        }
    }
}
