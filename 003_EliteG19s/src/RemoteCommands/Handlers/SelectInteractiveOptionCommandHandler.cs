using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Answer the open interactive messages with an option.
    /// </summary>
    public class SelectInteractiveOptionCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "SelectInteractiveOption";
        public override string ExamplePayload => "{\"option\": \"yes\"}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string option = PropAsString(parameters, "option", "");
            remoteControl.SelectInteractiveOption(option);
            return Task.FromResult<object>(true);
        }
    }
}
