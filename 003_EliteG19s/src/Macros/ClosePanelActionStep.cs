using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Closes a cockpit panel when it has the focus.
    /// </summary>
    public class ClosePanelActionStep : ActionStep
    {
        public override StepType StepType => StepType.ClosePanel;
        [JsonConverter(typeof(StringEnumConverter))]
        public MacroPanel Panel { get; set; }
    }
}
