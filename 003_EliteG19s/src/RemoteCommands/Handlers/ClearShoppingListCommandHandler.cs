using System.Threading.Tasks;
using EliteG19s.Service;           // RemoteControl, LocationDTO, etc.
using Newtonsoft.Json.Linq;        // JObject, JToken

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Clear the whole shopping list.
    /// </summary>
    public class ClearShoppingListCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ClearShoppingList";

        /// <summary>
        /// Takes no parameters and ignores the payload; always answers true after the list is
        /// cleared.
        /// </summary>
        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            remoteControl.ClearShoppingList();
            return Task.FromResult<object>(true);
        }
    }
}
