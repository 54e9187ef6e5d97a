/*
 * Answers "GetWhatsPlaying" with the AudioMetadataDTO from RemoteControl.GetWhatsPlaying,
 * returning data instead of the true flag other handlers return.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Get current now-playing track info.
    /// </summary>
    public class GetWhatsPlayingCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "GetWhatsPlaying";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            // No parameters are read; the DTO is passed back as object unchanged.
            AudioMetadataDTO dto = remoteControl.GetWhatsPlaying();
            return Task.FromResult<object>(dto);
        }
    }
}
