using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Waits DurationMs, or one of the standard delays of MacroOptions when Delay names one.
    /// </summary>
    public class DelayActionStep : ActionStep
    {
        public override StepType StepType => StepType.Delay;
        public int DurationMs { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public StandardDelay Delay { get; set; } = StandardDelay.UseDurationProvided;
    }
}
