/*
 * Turns a "FindCommodity" payload into a RemoteControl.FindCommodity call with the commodity name
 * and an isBuying flag.
 */
using System.Collections.Generic;   // List<>
using System.Threading.Tasks;       // Task
using EliteG19s.Service;           // RemoteControl and DTOs
using Newtonsoft.Json.Linq;        // JObject, JToken

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Missing commodity or isBuying values fall back to an empty string and false, and the handler
    /// reports true without checking the name.
    /// </summary>
    public class FindCommodityCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "FindCommodity";
        public override string ExamplePayload => "{\"commodity\": \"Gold\", \"isBuying\": true}";

        public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string commodity = PropAsString(parameters, "commodity", "");
            bool isBuying = PropAsBool(parameters, "isBuying", false);
            remoteControl.FindCommodity(commodity, isBuying);
            return Task.FromResult<object>(true);
        }
    }
}
