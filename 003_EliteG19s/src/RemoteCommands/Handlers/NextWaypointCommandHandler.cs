using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Select the next GPS waypoint.
    /// </summary>
    public class NextWaypointCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "NextWaypoint";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.NextWaypoint();
            return Task.FromResult<object>(true);
        }
    }
}
