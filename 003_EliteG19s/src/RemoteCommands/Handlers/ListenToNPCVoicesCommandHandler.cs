using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Turn NPC voices on or off. A missing IsEnabled counts as false, as in the Set*Enabled handlers.
    /// </summary>
    public class ListenToNPCVoicesCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ListenToNPCVoices";
        public override string ExamplePayload => "{\"IsEnabled\": true}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            bool isEnabled = PropAsBool(parameters, "IsEnabled", false);
            remoteControl.ListenToNPCVoices(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
