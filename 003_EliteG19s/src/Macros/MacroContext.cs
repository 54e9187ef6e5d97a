namespace EliteG19s.Macros
{
    /// <summary>
    /// Defines the dispatch contexts used to select contextual operations and commands.
    /// </summary>
    [System.Flags]
    public enum MacroContext
    {
        /// <summary>
        /// Bit flags that combine, e.g. InGame | Docked is 34. None (0) sets no bit.
        /// </summary>
        None = 0,
        MainMenu = 1,
        InGame = 2,
        InOwnShip = 4,
        InSRV = 8,
        OnFoot = 16,
        Docked = 32
    }
}
