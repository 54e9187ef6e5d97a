using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Turn listening to space traffic control on or off. A missing IsEnabled counts as false, as in the Set*Enabled handlers.
    /// </summary>
    public class ListenToSpaceTrafficControlCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToSpaceTrafficControl";
        public override string ExamplePayload => "{\"IsEnabled\": true}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            bool isEnabled = PropAsBool(parameters, "IsEnabled", false);
            remoteControl.ListenToSpaceTrafficControl(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
