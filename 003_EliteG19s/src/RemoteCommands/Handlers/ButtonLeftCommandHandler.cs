/*
 * Sends a ButtonLeft press for the display chosen by displayType and displayIndex to
 * RemoteControl, then replies true. A missing displayType passes null and a missing displayIndex
 * passes 0; the direct indexer requires non-null parameters.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers;

public class ButtonLeftCommandHandler : RemoteCommandHandler
{
    public override string CommandName => "ButtonLeft";

    public override string ExamplePayload => "{\"displayType\": \"Regular\", \"displayIndex\": 0}";

    public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
    {
        var displayType = parameters["displayType"]?.Value<string>();
        var displayIndex = parameters["displayIndex"]?.Value<int?>() ?? 0;

        remoteControl.ButtonLeft(displayType, displayIndex);
        return Task.FromResult((object)true);
    }
}
