/*
 * Forwards a named button press for the addressed display to RemoteControl.Button and replies
 * true. The button name defaults to an empty string, displayType to null and displayIndex to 0.
 * Unlike the PropAs helpers, the direct indexing needs a non-null parameters object.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers;

public class ButtonCommandHandler : RemoteCommandHandler
{
    public override string CommandName => "Button";

    public override string ExamplePayload => "{\"button\": \"ButtonName\", \"displayType\": \"Regular\", \"displayIndex\": 0}";

    public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
    {
        var button = PropAsString(parameters, "button", "");
        var displayType = parameters["displayType"]?.Value<string>();
        var displayIndex = parameters["displayIndex"]?.Value<int?>() ?? 0;

        remoteControl.Button(button, displayType, displayIndex);
        return Task.FromResult((object)true);
    }
}
