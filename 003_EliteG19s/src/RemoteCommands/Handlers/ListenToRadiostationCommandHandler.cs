using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Play a configured radio station by name.
    /// </summary>
    public class ListenToRadiostationCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToRadiostation";
        public override string ExamplePayload => "{\"name\": \"Radio Sidewinder\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string name = PropAsString(parameters, "name", "");
            remoteControl.ListenToRadiostation(name);
            return Task.FromResult<object>(true);
        }
    }
}
