using System;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.Screens;

namespace EliteG19s.Menus
{
    /// <summary>
    /// A navigable menu of items
    /// </summary>
    public class Menu : MenuNode
    {
        /// <summary>
        /// The collection of items in this menu
        /// </summary>
        public List<MenuNode> Items { get; set; } = new List<MenuNode>();

        /// <summary>
        /// Whether this menu leaves on close - which means it won't be re-rendered if the user navigates away. Defaults to <see langword="false"/>
        /// </summary>
        /// <remarks>
        /// This is useful for menus with dynamic items. It allows the items to be re-evaluated when the menu re-opens.
        /// </remarks>
        public bool IsLeaveOnClose { get; set; } = false;

        /// <summary>
        /// Raised when this menu is opened
        /// </summary>
        public Action OnOpen { get; set; } = null;

        /// <summary>
        /// Raised when this menu is closed
        /// </summary>
        public Action OnClose { get; set; } = null;

        /// <inheritdoc/>
        internal override void UpdateParent(Menu parent)
        {
            // Sets the parent, then re-points every child at this menu, recursing into submenus.
            // The tree must hold no cycles, or this never returns.
            Parent = parent;

            // update any child items to reference their parent
            foreach(var item in Items)
            {
                item.UpdateParent(this);
            }
        }

        /// <summary>
        /// Uncheck all items in the current menu other then the one specified by <paramref name="label"/>
        /// </summary>
        /// <remarks>
        /// This allows a simulated radio-buttom behaviour for toggle menu items which are essentially checkbox items.
        /// </remarks>
        /// <param name="label">The checkbox item to leave checked</param>
        public void UncheckOtherItems(string label)
        {
            // Only direct toggle items are affected, matched by Name. Every item named label is
            // left alone, the named one is not checked here, and no ToggleAction runs because
            // IsChecked is set directly.
            foreach(var item in Items.OfType<MenuToggleItem>().Where(i => i.Name != label))
            {
                item.IsChecked = false;
            }
        }

        /// <summary>
        /// Builds the <see cref="MenuCommand"/> instances used to render this <see cref="Menu"/> and navigate between sub-menus/items
        /// </summary>
        /// <remarks>
        /// The provided <paramref name="updateCallback"/> argument is an <see cref="Action{T,U}"/> because some menu items dynamically generate their items when needed (IE: <see cref="DynamicMenu"/>).
        ///
        /// When such items change, the <c>updateCallback</c> argument is invoked, providing the ability for the <see cref="Display"/> to re-render itself with newly changed menu commands.
        /// </remarks>
        /// <param name="display">The associated display</param>
        /// <param name="updateCallback">The update callback invoked when menu commands change (defaults to <see langword="null"/>)</param>
        /// <returns>An array of <see cref="MenuCommand"/> generated from the underlying <see cref="Items"/>.</returns>
        public virtual MenuCommand[] ToMenuCommands(Display display, Action<Menu, MenuCommand[]> updateCallback = null)
        {
            // Visibility is checked on each build. Hidden items produce no command, so command
            // positions need not match positions in Items.
            return Items.Where(item => item.DynamicIsVisible == null || item.DynamicIsVisible())
                        .Select(item => CreateMenuCommand(item, display)).ToArray();
        }

        /// <summary>
        /// Creates and initializes a <see cref="MenuCommand"/> instance from a <see cref="MenuNode"/>
        /// </summary>
        /// <param name="node"></param>
        /// <param name="display"></param>
        /// <returns></returns>
        protected static MenuCommand CreateMenuCommand(MenuNode node, Display display)
        {
            // Every command built from a node is initialized here before it reaches the display.
            var command = node.ToMenuCommand(display);
            command.Initialize();
            return command;
        }

        /// <inheritdoc/>
        public override MenuCommand ToMenuCommand(Display display)
        {
            // A submenu shows up as a command that switches the display to it.
            return new MenuSwitchCommand(this, display);
        }

        /// <summary>
        /// Find an item in the menu
        /// </summary>
        /// <param name="node">The node to search for</param>
        /// <returns>The index in the menu</returns>
        public virtual int FindItem(MenuNode node)
        {
            // Uses reference equality, since == is not overloaded, so the Equals overrides play no
            // part. Returns -1 when the node is absent.
            return Items.FindIndex(n => n == node);
        }

        /// <summary>
        /// Find a menu amongst this menu and its children
        /// </summary>
        /// <param name="menuName">The menu name to look for</param>
        /// <returns>The menu with that name, null if not found</returns>
        public Menu FindMenu(string menuName)
        {
            // A null or empty name returns null.
            if (string.IsNullOrEmpty(menuName))
                return null;

            // The search is depth-first and case-sensitive: this menu first, then child menus in
            // order, and the first match wins. A DynamicMenu's loaded entries are kept outside
            // Items, so they are not searched.
            if (menuName.Equals(Name, StringComparison.Ordinal))
                return this;

            foreach (var item in Items.OfType<Menu>())
            {
                var candidate = item.FindMenu(menuName);
                if (candidate != null)
                    return candidate;
            }

            return null;
        }


        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as Menu);

        /// <summary>
        /// Determines equality by comparing <see cref="Parent"/> and <see cref="Items"/>
        /// </summary>
        /// <param name="that">The <see cref="Menu"/> to compare to</param>
        /// <returns><see langword="true"/> if the <see cref="Menu"/> are considered equal; <see langword="false"/> otherwise.</returns>
        public bool Equals(Menu that)
        {
            if(that != null)
            {
                // Items is compared by list reference, so two menus with equal contents in
                // separate lists are not equal.
                return ((Parent == null && that.Parent == null) || (Parent == that.Parent))
                    && Items.Equals(that.Items);
            }
            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(Name, Parent, Items);

        /// <summary>
        /// Optional nav-frame button replacements for this menu. Subclasses can override this
        /// to change the buttons shown while the menu is open; <see langword="null"/> means none.
        /// </summary>
        public virtual System.Collections.Generic.List<ExtraNavButtonDef> GetExtraNavButtons() => null;

        /// <summary>
        /// A <see cref="MenuCommand"/> which navigates to a related <see cref="Menu"/>
        /// </summary>
        /// <seealso cref="Menu"/>
        private class MenuSwitchCommand : MenuCommand
        {
            private Menu Menu { get; set; }

            /// <summary>
            /// Instantiates a new <see cref="MenuSwitchCommand"/>
            /// </summary>
            /// <param name="menu">The associated <see cref="Menu"/></param>
            /// <param name="display">The associated display</param>
            public MenuSwitchCommand(Menu menu, Display display)
                : base(display, menu.Name)
            {
                // The title is taken from menu.Name when built, so a later rename shows only after
                // a rebuild.
                Menu = menu;
            }

            /// <inheritdoc/>
            public override void Activate()
            {
                Display.SwitchMenuScreen(Menu, 0);
            }
        }
    }
}
