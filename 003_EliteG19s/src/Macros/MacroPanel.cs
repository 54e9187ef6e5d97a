namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines panels that can be opened and closed by macros.
    /// </summary>
    public enum MacroPanel
    {
        /// <summary>
        /// The explicit values fix each panel's number independently of declaration order.
        /// </summary>
        ExternalPanel = 0,
        InternalPanel = 1,
        RolePanel = 2,
        CommsPanel = 3
    }
}
