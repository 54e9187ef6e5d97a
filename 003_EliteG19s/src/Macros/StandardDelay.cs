namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines standard delay durations for macro steps.
    /// </summary>
    public enum StandardDelay
    {
        /// <summary>
        /// UseDurationProvided is 0, the default value of this type.
        /// </summary>
        UseDurationProvided = 0,
        Short = 1,
        Medium = 2,
        Long = 3,
        VeryLong = 4,
        ExtraLong = 5
    }
}
