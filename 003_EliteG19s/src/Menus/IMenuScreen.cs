/*
 * Extends IScreen with MenuScreenOptions to add menu navigation: the active and main menus, the
 * selected index and page size, and calls to switch, refresh or return to a parent menu.
 */
using EliteG19s.MonoScreens;
using SharpDX;
using System.Collections.Generic;

namespace EliteG19s.Menus
{
    public interface IMenuScreen : IScreen<MenuScreenOptions>
    {
        bool IsActive { get; }
        Menu ActiveMenu { get; }
        Menu MainMenu { get; }
        int SelectedItemIndex { get; }
        bool UseButtons { get; }
        int PageSize { get; }

        void SwitchMenu(Menu menu, int index);
        void SelectLast();
        bool OpenParentMenu();
        void UpdateOptions(IEnumerable<MenuCommand> newOptions);
        void RefreshActiveMenu();
    }
}
