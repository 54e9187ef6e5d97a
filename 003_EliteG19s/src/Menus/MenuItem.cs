using System;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Represents a node in a <see cref="Menu"/>
    /// </summary>
    public class MenuItem : MenuNode
    {
        /// <summary>
        /// The callback to execute when this menu item is activated
        /// </summary>
        public Action Action { get; set; }

        /// <inheritdoc/>
        public override MenuCommand ToMenuCommand(Display display)
        {
            // A new command is made on every build.
            return new MenuItemCommand(this, display);
        }

        private class MenuItemCommand : MenuCommand
        {
            private readonly MenuItem _item;

            public MenuItemCommand(MenuItem item, Display display)
                : base(display, item.Name, item.Icon)
            {
                _item = item;
            }

            public override void Activate()
            {
                // Action is read at activation time, so reassigning it after the build still takes
                // effect. A null Action is a no-op.
                _item.Action?.Invoke();
            }
        }
    }
}
