using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Go back to the previous track.
    /// </summary>
    public class GoToPreviousTrackCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "GoToPreviousTrack";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.GoToPreviousTrack();
            return Task.FromResult<object>(true);
        }
    }
}
