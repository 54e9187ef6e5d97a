using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Play an M3U playlist file.
    /// </summary>
    public class ListenToPlaylistCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToPlaylist";
        public override string ExamplePayload => "{\"m3uPath\": \"C:\\\\Music\\\\list.m3u\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string m3uPath = PropAsString(parameters, "m3uPath", "");
            remoteControl.ListenToPlaylist(m3uPath);
            return Task.FromResult<object>(true);
        }
    }
}
