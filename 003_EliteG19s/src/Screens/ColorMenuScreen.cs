/*
 * Presents the active menu as pages of commands, with a CommonMenu holding the menu tree and which
 * menu is open. Activation resets the auto-close timer and restores the previous menu through
 * CommonMenuContracts. Deactivation captures menu state and saves the screen manager's options,
 * logging a warning if saving fails. The first draw after activation sets a five-second deadline.
 * Once it passes, the menu closes unless an item is hovered, in which case the deadline moves
 * another five seconds. Each button press or click adds sixty seconds. Navigation runs through
 * SwitchMenu, and Back climbs to the parent menu before closing.
 */
using EliteG19s.Menus;
using Calbelia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SharpDX;
using EliteG19s.CameraFeed;

namespace EliteG19s.Screens
{
    public class ColorMenuScreen : MultiPageSelector<MenuScreenOptions>, IMenuScreen
    {
        public const string NAME = "Menu";

        /// <summary>
        /// Zero means no deadline yet. The next draw sets one.
        /// </summary>
        private long endTicks = 0;

        private readonly CommonMenu common;

        public ColorMenuScreen(Display display) : base(NAME, display)
        {
            common = new CommonMenu(this);
            this.Options = new MenuScreenOptions();
            this.UseBackButton = true;

            this.OnActivated += (s, e) =>
            {
                endTicks = 0;

                CommonMenuContracts.RestoreMenu(common, this, this.Options);
            };

            this.OnDeactivated += (s, e) =>
            {
                CommonMenuContracts.CaptureMenuState(this, this.Options, () =>
                {
                    display.SwitchMenuScreenUp();
                });
                // Options are saved on every deactivation, not only when something changed.
                if (!this.ScreenManager.Options.Save())
                {
                    Trace.TraceWarning("Could not save options when closing the menu.");
                }
            };
        }

        public Menu ActiveMenu => common.ActiveMenu;
        public Menu MainMenu => common.MainMenu;

        protected override MenuScreenOptions CreateDefaultOptions()
        {
            return new MenuScreenOptions();
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            base.DrawScreen(vector, ticks);

            if (endTicks == 0)
            {
                // The deadline is counted from the first draw after activation, not from
                // activation itself.
                endTicks = ticks + TimeSpan.TicksPerSecond * 5;
            }
            else if (ticks > endTicks)
            {
                if (HoveredItemIndex >= 0)
                {
                    // Push out the end time to avoid closing the menu while the user is interacting with it.
                    endTicks = ticks + TimeSpan.TicksPerSecond * 5;
                    return;
                }

                ExitMenu();
            }
        }

        protected override IEnumerable<MenuCommand> CreateOptions()
        {
            return common.CreateOptions();
        }

        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            // Every button press adds 60 seconds to the deadline before the button is handled,
            // even if the button then closes the menu.
            endTicks += TimeSpan.TicksPerSecond * 60;
            switch (e.Button)
            {
                case CalbeliaButtons.BUTTON4: // Cancel
                    ExitMenu();
                    return true;

                case CalbeliaButtons.BUTTON5: // Back
                    OnBack();
                    return true;
            }

            return base.OnButton(e);
        }

        protected override void OnBack()
        {
            // Go up the menu chain before closing the menu entirely.
            if (!this.OpenParentMenu())
            {
                ExitMenu();
            }
        }

        /// <summary>
        /// A null menu is ignored. Commands, nav buttons and title are rebuilt only when
        /// ShouldRebuildMenu says so, after running the old menu's OnClose. Selecting the index,
        /// recording the menu name, running OnOpen and requesting a redraw happen on every call, so
        /// OnOpen runs again even for the menu already open.
        /// </summary>
        public void SwitchMenu(Menu menu, int index)
        {
            if (menu == null)
            {
                return;
            }

            if (CommonMenuContracts.ShouldRebuildMenu(menu, common.ActiveMenu))
            {
                common.ActiveMenu?.OnClose?.Invoke();
                common.ActiveMenu = menu;

                // Held until the first commands are shown, so loaded items delivered meanwhile come after them.
                lock (common)
                {
                    var commands = menu.ToMenuCommands(Display, common.UpdateOptions);
                    UpdateOptions(commands);
                }
                UpdateButtons(menu);

                // The title comes from DynamicName when that is set, otherwise from Name.
                var menuTitle = menu.DynamicName?.Invoke() ?? menu.Name;
                if (!string.IsNullOrEmpty(menuTitle) && menuTitle.EndsWith("…"))
                {
                    // Remove the "…" suffix for display purposes.
                    menuTitle = menuTitle.Substring(0, menuTitle.Length - 1);
                }
                Title = menuTitle;
            };

            Select(index);
            // Kept in Options together with the selected index that ChangeSelection records.
            Options.CurrentMenuName = menu.Name;
            menu.OnOpen?.Invoke();

            Display.RequestRedraw();
        }

        void UpdateButtons(Menu menu)
        {
            List<ExtraNavButtonDef> extraButtons = menu.GetExtraNavButtons();
            SetExtraNavButtons(extraButtons);
        }

        /// <summary>
        /// Closing the menu resets it to the main menu (Display.IsShowMenu), which runs the open
        /// menu's close action.
        /// </summary>
        private void ExitMenu()
        {
            this.Display.IsShowMenu = false;
        }

        /// <summary>
        /// Mirrors each selection change into Options.CurrentMenuSelectedIndex.
        /// </summary>
        public override void ChangeSelection(int delta)
        {
            base.ChangeSelection(delta);
            if (this.Options != null)
            {
                this.Options.CurrentMenuSelectedIndex = this.SelectedItemIndex;
            }
        }

        public override bool HandleMouseClick(int x, int y)
        {
            endTicks += TimeSpan.TicksPerSecond * 60;
            // A click inside the header area closes the menu instead of selecting an item.
            if (y < this.HeaderHeight)
            {
                ExitMenu();
                return true;
            }

            return base.HandleMouseClick(x, y);
        }

        /// <summary>
        /// Returns false at the root, where OnBack then closes the menu. Otherwise it opens the
        /// parent with the current menu's own entry selected, falling back to index 0 if the parent
        /// does not list it. It expects an active menu to be set.
        /// </summary>
        public bool OpenParentMenu()
        {
            if (common.ActiveMenu.Parent == null)
            {
                return false;
            }

            var index = common.ActiveMenu.Parent.FindItem(common.ActiveMenu);
            if (index < 0)
            {
                index = 0;
            }
            SwitchMenu(common.ActiveMenu.Parent, index);
            return true;
        }

        /// <summary>
        /// Delegates to CommonMenu.
        /// </summary>
        public void RefreshActiveMenu()
        {
            common.RefreshActiveMenu();
        }
    }
}
