using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Skip to the next track.
    /// </summary>
    public class GoToNextTrackCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "GoToNextTrack";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.GoToNextTrack();
            return Task.FromResult<object>(true);
        }
    }
}
