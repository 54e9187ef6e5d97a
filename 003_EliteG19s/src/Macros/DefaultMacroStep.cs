namespace EliteG19s.Macros
{
    /// <summary>
    /// Runs one of the built-in macros of DefaultMacroManager by name.
    /// </summary>
    public class DefaultMacroStep : ActionStep
    {
        public override StepType StepType => StepType.DefaultMacro;
        public string MacroName { get; set; }
    }
}
