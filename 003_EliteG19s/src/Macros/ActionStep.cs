using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Macros
{
    /// <summary>
    /// One step of a macro. StepType is written with the step, so ActionStepJsonConverter can pick
    /// the subtype when reading.
    /// </summary>
    public abstract class ActionStep
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public abstract StepType StepType { get; }
    }
}
