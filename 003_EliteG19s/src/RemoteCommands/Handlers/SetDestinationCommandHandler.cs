using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Set the galaxy map destination by typing the system name.
    /// </summary>
    public class SetDestinationCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SetDestination";
        public override string ExamplePayload => "{\"systemName\": \"Sol\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string systemName = PropAsString(parameters, "systemName", "");
            remoteControl.SetDestination(systemName);
            return Task.FromResult<object>(true);
        }
    }
}
