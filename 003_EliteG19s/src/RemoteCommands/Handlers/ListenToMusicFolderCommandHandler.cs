using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Play the music files of a folder.
    /// </summary>
    public class ListenToMusicFolderCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToMusicFolder";
        public override string ExamplePayload => "{\"folder\": \"C:\\\\Music\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string folder = PropAsString(parameters, "folder", "");
            remoteControl.ListenToMusicFolder(folder);
            return Task.FromResult<object>(true);
        }
    }
}
