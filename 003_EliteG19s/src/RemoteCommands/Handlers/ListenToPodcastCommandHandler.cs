using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Play the newest episode of a configured podcast by name.
    /// </summary>
    public class ListenToPodcastCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToPodcast";
        public override string ExamplePayload => "{\"name\": \"My Podcast\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string name = PropAsString(parameters, "name", "");
            remoteControl.ListenToPodcast(name);
            return Task.FromResult<object>(true);
        }
    }
}
