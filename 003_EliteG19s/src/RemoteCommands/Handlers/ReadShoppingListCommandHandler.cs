using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Read the shopping list aloud.
    /// </summary>
    public class ReadShoppingListCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ReadShoppingList";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ReadShoppingList();
            return Task.FromResult<object>(true);
        }
    }
}
