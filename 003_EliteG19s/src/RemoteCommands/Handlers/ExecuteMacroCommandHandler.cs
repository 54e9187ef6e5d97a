/*
 * Runs a named macro through RemoteControl.ExecuteMacroAsync, accepting alternate keys for both
 * the macro name and the variables object.
 */
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers
{
    /// <summary>
    /// Executes a macro by name.
    ///
    /// Expected JSON:
    /// {
    ///   "name": "macro name",                  // (or "macro")
    ///   "variables": { "key": "value", ... }   // optional (or "parameters")
    /// }
    /// </summary>
    public sealed class ExecuteMacroCommandHandler : RemoteCommandHandler
    {
        public override string CommandName => "ExecuteMacro";

        public override string ExamplePayload =>
            "{\"name\":\"My Macro\",\"variables\":{\"target\":\"Sol\"}}";

        public override async Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
        {
            string name = PropAsString(parameters, "name", null);
            // A blank "name" falls back to "macro", so {"macro":"Dock"} runs "Dock".
            if (string.IsNullOrWhiteSpace(name))
                name = PropAsString(parameters, "macro", null);

            // With no usable name, false is returned and RemoteControl is never called.
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // The as-cast gives null when "variables" is missing or is not a JSON object, such as
            // an array, so "parameters" is tried next; variables may still end up null.
            JObject variables = parameters?["variables"] as JObject;
            if (variables == null)
                variables = parameters?["parameters"] as JObject;

            return await remoteControl.ExecuteMacroAsync(name, variables).ConfigureAwait(false);
        }
    }
}
