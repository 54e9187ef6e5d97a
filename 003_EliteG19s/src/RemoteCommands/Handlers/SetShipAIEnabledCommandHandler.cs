/*
 * Maps the SetShipAIEnabled remote command onto RemoteControl.SetShipAIEnabled using the optional
 * IsEnabled flag, and reports the result as true.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using EliteG19s.Service;

namespace EliteG19s.RemoteCommands.Handlers
{
    // The RemoteControl Service will translate incoming commands into command handlers
    public class SetShipAIEnabledCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SetShipAIEnabled";
        
        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            // A missing IsEnabled key falls through to false, which turns the ship AI off.
            var isEnabled = parameters["IsEnabled"]?.Value<bool>() ?? false;
            remoteControl.SetShipAIEnabled(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
