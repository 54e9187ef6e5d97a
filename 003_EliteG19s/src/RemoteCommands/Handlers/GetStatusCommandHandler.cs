/*
 * Answers "GetStatus" with the LocationDTO from RemoteControl.GetStatus, returned as the command
 * result rather than a true flag.
 */
using System.Threading.Tasks;
using EliteG19s.Service;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Returns the current Elite location/status as a LocationDTO.
    /// </summary>
    public class GetStatusCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "GetStatus";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, Newtonsoft.Json.Linq.JObject parameters)
        {
            // The payload is ignored; whatever GetStatus returns, null included, becomes the
            // result.
            LocationDTO status = remoteControl.GetStatus();
            return Task.FromResult<object>(status);
        }
    }
}
