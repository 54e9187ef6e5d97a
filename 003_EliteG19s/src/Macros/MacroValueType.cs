namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines the types of values that can be used in macros.
    /// </summary>
    public enum MacroValueType
    {
        /// <summary>
        /// Null is 0, so default(MacroValueType) is Null.
        /// </summary>
        Null = 0,
        Boolean = 1,
        Number = 2,
        String = 3
    }
}
