/*
 * Shows the shared menu model on a mono display and closes itself after a period of inactivity.
 * Activation restores the saved menu position through CommonMenuContracts and resets the timeout.
 * Deactivation captures the menu state and saves the screen manager options, logging a warning if
 * the save fails. SwitchMenu rebuilds the command list only when the shared contract says the
 * target menu needs it, running the old menu's close action before the rebuild and the new menu's
 * open action after it.
 */
using EliteG19s.Menus;

namespace EliteG19s.MonoScreens
{
    /// <summary>
    /// Mono menu screen using the shared menu command and navigation model.
    /// </summary>
    public class MonoMenuScreen : SelectorScreen<MenuScreenOptions>, IMenuScreen
    {
        public const string NAME = "Menu";
        /// <summary>
        /// Tick at which the menu closes itself; 0 means no deadline is set, and the next draw sets
        /// one.
        /// </summary>
        private long _endTicks;
        private readonly CommonMenu _common;

        public bool UseButtons => false;

        public MonoMenuScreen(Display display) : base(NAME, display)
        {
            _common = new CommonMenu(this);
            Options = new MenuScreenOptions();
            OnActivated += (s, e) =>
            {
                _endTicks = 0;
                CommonMenuContracts.RestoreMenu(_common, this, Options);
            };
            OnDeactivated += (s, e) =>
            {
                CommonMenuContracts.CaptureMenuState(
                    this,
                    Options,
                    () => display.SwitchMenuScreenUp());
                if (!ScreenManager.Options.Save())
                {
                    System.Diagnostics.Trace.TraceWarning("Could not save options when closing the menu.");
                }
            };
        }

        public Menu ActiveMenu => _common.ActiveMenu;
        public Menu MainMenu => _common.MainMenu;

        protected override MenuScreenOptions CreateDefaultOptions()
        {
            return new MenuScreenOptions();
        }

        protected override void DrawScreen(SharpDX.Vector2 vector, long ticks)
        {
            // The first draw after activation or expiry sets a deadline 5 s after the current
            // tick.
            if (_endTicks == 0)
                _endTicks = ticks + 50_000_000; // 5 seconds
            // Resetting to 0 before exiting lets the next activation start a fresh deadline.
            if (ticks > _endTicks)
            {
                _endTicks = 0;
                ExitMenu();
                return;
            }
            base.DrawScreen(vector, ticks);
        }

        /// <summary>
        /// Closing the menu resets it to the main menu (Display.IsShowMenu), which runs the open
        /// menu's close action.
        /// </summary>
        private void ExitMenu()
        {
            Display.IsShowMenu = false;
        }

        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            // Each button press pushes the deadline 60 s (600,000,000 ticks) further out before
            // the button is handled.
            _endTicks += 600_000_000;
            switch (e.Button)
            {
                case Calbelia.CalbeliaButtons.Menu:
                    ExitMenu();
                    return true;
                case Calbelia.CalbeliaButtons.Back:
                    // Back climbs one level and selects the parent's first item; at the top level
                    // it closes the menu.
                    if (_common.ActiveMenu.Parent != null)
                    {
                        SwitchMenu(_common.ActiveMenu.Parent, 0);
                    }
                    else
                    {
                        ExitMenu();
                    }
                    return true;
            }
            return base.OnButton(e);
        }

        protected override System.Collections.Generic.IEnumerable<MenuCommand> CreateOptions()
        {
            return _common.CreateOptions();
        }

        public void SwitchMenu(Menu menu, int index)
        {
            if (menu == null) return;

            // Without a rebuild the current command list stays, and only the selection and the
            // open action below apply.
            if (CommonMenuContracts.ShouldRebuildMenu(menu, _common.ActiveMenu))
            {
                _common.ActiveMenu?.OnClose?.Invoke();
                _common.ActiveMenu = menu;
                // Held until the first commands are shown, so loaded items delivered meanwhile come after them.
                lock (_common)
                {
                    var options = menu.ToMenuCommands(Display, _common.UpdateOptions);
                    UpdateOptions(options);
                }
            }

            // Selection, the saved menu name and OnOpen run even when the menu was not rebuilt.
            Select(index);
            Options.CurrentMenuName = menu.Name;
            menu.OnOpen?.Invoke();
            Display.RequestRedraw();
        }

        /// <summary>
        /// Always returns false; Back in OnButton does the parent navigation.
        /// </summary>
        public bool OpenParentMenu()
        {
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public void RefreshActiveMenu()
        {
            _common.RefreshActiveMenu();
        }
    }
}
