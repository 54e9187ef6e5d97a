/*
 * Maps an AddToShoppingList command onto RemoteControl.AddToShoppingList and replies true. A
 * missing commodity becomes an empty string, a missing or non-integer amount becomes 1, and this
 * handler applies no range check.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers;

public class AddToShoppingListCommandHandler : RemoteCommandHandler
{
    public override string CommandName => "AddToShoppingList";

    public override string ExamplePayload => "{\"commodity\": \"Gold\", \"amount\": 10}";

    public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
    {
        var commodity = PropAsString(parameters, "commodity", "");
        var amount = PropAsInt(parameters, "amount", 1);
        remoteControl.AddToShoppingList(commodity, amount);
        return Task.FromResult((object)true);
    }
}
