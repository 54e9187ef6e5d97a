using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Stream music from an absolute URL.
    /// </summary>
    public class StreamMusicUrlCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "StreamMusicUrl";
        public override string ExamplePayload => "{\"url\": \"https://example.com/stream.mp3\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string url = PropAsString(parameters, "url", "");
            remoteControl.StreamMusicUrl(url);
            return Task.FromResult<object>(true);
        }
    }
}
