using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Skip forward in the current track by a number of seconds (default 30).
    /// </summary>
    public class MusicSkipForwardCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "MusicSkipForward";
        public override string ExamplePayload => "{\"seconds\": 30}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            int seconds = PropAsInt(parameters, "seconds", 30);
            remoteControl.MusicSkipForward(seconds);
            return Task.FromResult<object>(true);
        }
    }
}
