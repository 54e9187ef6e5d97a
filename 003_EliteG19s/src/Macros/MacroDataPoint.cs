namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines data points that can be used as macro value sources.
    /// </summary>
    public enum MacroDataPoint
    {
        /// <summary>
        /// This is the only member, and 0 is also the default value.
        /// </summary>
        ContactSelectionUnknown = 0
    }
}
