namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines the types of steps that can be executed within a macro.
    /// </summary>
    public enum StepType
    {
        /// <summary>
        /// The explicit numbers fix each step type. A new step type takes the next free value, 12.
        /// </summary>
        Command = 0,
        KeyPress = 1,
        Delay = 2,
        GameAction = 3,
        DefaultMacro = 4,
        WaitForJournalEvent = 5,
        RunApplication = 6,
        WaitForGuiFocus = 7,
        OpenPanelTab = 8,
        ClosePanel = 9,
        SetVariable = 10,
        Conditional = 11
    }
}
