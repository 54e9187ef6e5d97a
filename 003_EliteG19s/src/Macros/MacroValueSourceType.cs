namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines the sources from which macro values can be obtained.
    /// </summary>
    public enum MacroValueSourceType
    {
        /// <summary>
        /// Literal is 0, the default source type.
        /// </summary>
        Literal = 0,
        Variable = 1,
        DataPoint = 2
    }
}
