using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Mark the current planet position as a GPS waypoint.
    /// </summary>
    public class MarkPositionCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "MarkPosition";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.MarkPosition();
            return Task.FromResult<object>(true);
        }
    }
}
