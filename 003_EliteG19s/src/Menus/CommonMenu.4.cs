namespace EliteG19s.Menus
{
    public partial class CommonMenu
    {
    }
}
