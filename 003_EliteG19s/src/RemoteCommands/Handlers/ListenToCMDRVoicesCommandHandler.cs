using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Turn CMDR voices on or off. A missing IsEnabled counts as false, as in the Set*Enabled handlers.
    /// </summary>
    public class ListenToCMDRVoicesCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToCMDRVoices";
        public override string ExamplePayload => "{\"IsEnabled\": true}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            bool isEnabled = PropAsBool(parameters, "IsEnabled", false);
            remoteControl.ListenToCMDRVoices(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
