namespace EliteG19s.Macros
{
    /// <summary>
    /// Triggers a game action (a binding name such as "UI_Select") through its keyboard binding.
    /// </summary>
    public class GameActionStep : ActionStep
    {
        public override StepType StepType => StepType.GameAction;
        public string ActionName { get; set; }
    }
}
