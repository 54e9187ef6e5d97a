namespace EliteG19s.Macros
{
    /// <summary>
    /// Runs Step only when Condition equals ExpectedValue. ClearAfterSuccess then resets the
    /// variable or data point that was tested.
    /// </summary>
    public class ConditionalActionStep : ActionStep
    {
        public override StepType StepType => StepType.Conditional;
        public MacroValueSource Condition { get; set; }
        public MacroScalarValue ExpectedValue { get; set; }
        public ActionStep Step { get; set; }
        public bool ClearAfterSuccess { get; set; }
    }
}
