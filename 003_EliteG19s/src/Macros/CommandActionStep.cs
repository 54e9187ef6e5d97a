using Newtonsoft.Json.Linq;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Runs a remote command of the catalog by name, with its JSON parameters.
    /// </summary>
    public class CommandActionStep : ActionStep
    {
        public override StepType StepType => StepType.Command;
        public string Function { get; set; }
        public JObject Parameters { get; set; }
    }
}
