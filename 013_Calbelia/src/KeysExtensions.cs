using System.Windows.Forms;

namespace Calbelia;

public static class KeysExtensions
{
    /// <summary>
    /// The desktop window's stand-in for the LCD soft buttons: arrows, Enter (OK), Escape (Cancel), Backspace (Back),
    /// the context-menu key (Menu) and Space (Select). Any other key gives None.
    /// </summary>
    public static CalbeliaButtons ToCalbeliaButton(this Keys key) => key switch
    {
        Keys.Up => CalbeliaButtons.Up,
        Keys.Down => CalbeliaButtons.Down,
        Keys.Left => CalbeliaButtons.Left,
        Keys.Right => CalbeliaButtons.Right,
        Keys.Enter => CalbeliaButtons.OK,
        Keys.Escape => CalbeliaButtons.Cancel,
        Keys.Back => CalbeliaButtons.Back,
        Keys.Apps => CalbeliaButtons.Menu,
        Keys.Space => CalbeliaButtons.Select,
        _ => CalbeliaButtons.None,
    };
}
