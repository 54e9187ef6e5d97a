using System;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Represents a checkbox item in a menu
    /// </summary>
    public class MenuToggleItem : MenuItem
    {
        /// <summary>
        /// The checked state of this item
        /// </summary>
        public bool IsChecked { get; set; } = false;

        /// <summary>
        /// Evaluated when the item is created
        /// </summary>
        public Func<bool> DynamicIsChecked { get; set; }

        /// <summary>
        /// Callback executed after item is toggled
        /// </summary>
        public Action<bool> ToggleAction { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="MenuToggleItem"/>
        /// </summary>
        public MenuToggleItem()
        {
            // The default action reports the current state without flipping it.
            Action = () =>
            {
                ToggleAction?.Invoke(IsChecked);
            };

            // By default the checkbox mirrors IsChecked. Replacing this delegate makes the
            // checkbox follow another source.
            DynamicIsChecked = () => IsChecked;
        }

        /// <inheritdoc/>
        public override MenuCommand ToMenuCommand(Display display)
        {
            return new MenuToggleItemCommand(display, this);
        }

        private class MenuToggleItemCommand : MenuToggleCommand
        {
            private readonly MenuToggleItem _item;

            public override bool IsChecked
            {
                // Read on every access, so the drawn state always comes from DynamicIsChecked.
                get { return _item.DynamicIsChecked(); }
                set {
                    if(_item != null)
                    {
                        // The item is updated first, and then ToggleAction receives the new state.
                        _item.IsChecked = value;
                        _item.ToggleAction?.Invoke(value);
                    }
                }
            }

            public MenuToggleItemCommand(Display display, MenuToggleItem item) : base(display, item.Name, item.Icon)
            {
                _item = item;
            }

            protected override void Toggle()
            {
            }
        }
    }
}
