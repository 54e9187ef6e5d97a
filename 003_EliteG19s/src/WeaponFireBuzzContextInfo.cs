namespace EliteG19s
{
    /// <summary>
    /// The vehicle whose weapon bass routes are in use: Key names the stored routes, DisplayName is
    /// shown in menus.
    /// </summary>
    public sealed record WeaponFireBuzzContextInfo(string Key, string DisplayName);
}
