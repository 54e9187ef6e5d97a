/*
 * A screen on a Display that holds a settable list of MenuCommands, exposes a read-only
 * SelectedItemIndex and changes it through Select(int).
 */
using EliteG19s.Menus;
using EliteG19s.MonoScreens;
using System.Collections.Generic;

namespace EliteG19s.Menus
{
    public interface ISelectorScreen
    {
        public Display Display { get; }
        public IEnumerable<MenuCommand> MenuCommands { get; set; }
        public int SelectedItemIndex { get; }

        void Select(int index);
    }
}
