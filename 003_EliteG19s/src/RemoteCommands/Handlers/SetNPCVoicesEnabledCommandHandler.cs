using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using EliteG19s.Service;

namespace EliteG19s.RemoteCommands.Handlers
{
    // The RemoteControl Service can receive a command to toggle listening to NPC voices on and off.
    public class SetNPCVoicesEnabledCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SetNPCVoicesEnabled";
        
        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            // A missing or null IsEnabled counts as false and turns NPC voices off. The command
            // always replies true.
            var isEnabled = parameters["IsEnabled"]?.Value<bool>() ?? false;
            remoteControl.ListenToNPCVoices(isEnabled);
            return Task.FromResult<object>(true);
        }
    }
}
