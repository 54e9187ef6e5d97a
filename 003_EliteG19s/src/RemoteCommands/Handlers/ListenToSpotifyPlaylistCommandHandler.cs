using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Play a configured Spotify playlist by name.
    /// </summary>
    public class ListenToSpotifyPlaylistCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToSpotifyPlaylist";
        public override string ExamplePayload => "{\"name\": \"Elite Dangerous\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string name = PropAsString(parameters, "name", "");
            remoteControl.ListenToSpotifyPlaylist(name);
            return Task.FromResult<object>(true);
        }
    }
}
