using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Start or stop the bass shaker. A missing IsEnabled counts as false, as in the Set*Enabled handlers.
    /// </summary>
    public class SetBassShakerEnabledCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SetBassShakerEnabled";
        public override string ExamplePayload => "{\"IsEnabled\": true}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            bool isEnabled = PropAsBool(parameters, "IsEnabled", false);
            remoteControl.SetBassShakerEnabled(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
