using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EliteG19s.Utilities;

using CalbeliaButtons = Calbelia.CalbeliaButtons;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Represents a "value" item in menu, which is an item with multiple text values to choose from.
    /// </summary>
    public class MenuValueItem : MenuItem
    {
        /// <summary>
        /// One command is built and then reused by every later build, including builds for another
        /// display, unless dynamic allowed values are set, in which case each build makes a new one.
        /// </summary>
        private MenuValueItemCommand cmd = null;
        private string[] allowedValues = null;

        /// <summary>
        /// The callback to execute when the value changes
        /// </summary>
        public Action<string> SetValueAction { get; set; }

        /// <summary>
        /// The callback to execute to get the current value
        /// </summary>
        public Func<string> GetValueAction { get; set; }

        /// <summary>
        /// The current value
        /// </summary>
        public string Value => GetValueAction?.Invoke() ?? cmd?.Value;

        /// <summary>
        /// A boolean indicating whether to display as a dropdown. Defaults to <see langword="false"/>.
        /// </summary>
        public bool IsDropdown { get; set; }

        /// <summary>
        /// The callback to invoke when the item is selected. Remember to set the value returns via the <see cref="IMenuItemValueSetter"/> passed in.
        /// </summary>
        public Func<IMenuItemValueSetter, Task> OnDropdown { get; set; }

        /// <summary>
        /// Callback given the opportunity to update the <see cref="AllowedValues"/> dynamically just before the menu command is created.
        /// </summary>
        public Func<IEnumerable<string>> DynamicAllowedValues { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="MenuValueItem"/>
        /// </summary>
        public MenuValueItem()
            : base()
        {
            // do nothing intentionally
        }

        /// <summary>
        /// The list of allowed values for display in either a <see cref="MenuValueCommand"/> or dropdown menu, depending on <see cref="IsDropdown"/>
        /// </summary>
        public IEnumerable<string> AllowedValues
        {
            get => allowedValues;
            set
            {
                // A null list throws. A non-empty list moves an existing command to its first
                // entry, but the command keeps the array it was built with.
                allowedValues = value.ToArray();
                if(cmd != null && allowedValues.Length > 0)
                {
                    cmd.Value = allowedValues[0];
                }
            }
        }

        /// <inheritdoc/>
        public override MenuCommand ToMenuCommand(Display display)
        {
            string previousValue = null;
            if(DynamicAllowedValues != null)
            {
                // Refreshed on every build, with a null result giving an empty list. Each build
                // hands the refreshed list to a new command, keeping the current value.
                this.allowedValues = DynamicAllowedValues.Invoke()?.ToArray() ?? new string[0];
                previousValue = cmd?.Value;
                cmd = null;
            }

            // Read on every build, even when the cached command is returned.
            var defaultValue = GetValueAction?.Invoke() ?? previousValue;
            if(cmd == null)
            {
                cmd = new MenuValueItemCommand(display, this, allowedValues);
                if(defaultValue != null)
                {
                    // The starting value is stored without calling SetValueAction.
                    cmd.InitializeValue(defaultValue);
                }
            }
            return cmd;
        }

        private class MenuValueItemCommand : MenuValueCommand, IMenuItemValueSetter
        {
            private readonly MenuValueItem _item;
            private bool initialValueSet;

            /// <inheritdoc/>
            public override void Initialize()
            {
                // refresh the label once an initial value has been stored
                base.Initialize();
                // The label is refreshed only when a starting value was stored and SetValueAction
                // is set.
                if(initialValueSet && _item?.SetValueAction != null) UpdateLabel();
            }

            /// <summary>
            /// Raw store of the selected value — bypasses the external SetValueAction so hydration
            /// doesn't make it look like the player changed anything. Goes through base.Value so
            /// the allowed-values lookup still runs.
            /// </summary>
            public void InitializeValue(string value)
            {
                base.Value = value;
                initialValueSet = true;
            }

            /// <inheritdoc/>
            public override string Value
            {
                get => _item?.GetValueAction?.Invoke() ?? base.Value;
                set
                {
                    // The callback receives the value as given, before the allowed-values lookup,
                    // which may store the first entry instead. The label refresh runs before
                    // base.Value changes.
                    if(_item?.SetValueAction != null)
                    {
                        _item?.SetValueAction?.Invoke(value);
                        UpdateLabel();
                    }
                    base.Value = value;
                }
            }

            /// <summary>
            /// Activate either a drop-down menu or a simple value toggle, based on the state of <see cref="IsDropdown"/>
            /// </summary>
            public override void Activate()
            {
                // A dropdown needs both IsDropdown and OnDropdown. IsDropdown alone cycles values
                // as usual. The dropdown task is not awaited.
                if(_item.IsDropdown && _item.OnDropdown != null)
                {
                    _item.OnDropdown(this).FireAndForget();
                    return;
                }

                base.Activate();
            }

            /// <summary>
            /// Handle on button event - H and J do nothing if <see cref="IsDropdown"/> is <see langword="true"/>
            /// </summary>
            public override bool OnButton(CalbeliaButtons button)
            {
                // In dropdown mode H and J are swallowed, and returning true stops other handlers
                // from seeing them.
                if(_item.IsDropdown && (button == CalbeliaButtons.Button_H || button == CalbeliaButtons.Button_J))
                    return true; // do nothing

                return base.OnButton(button);
            }

            /// <summary>
            /// Instantiates a new <see cref="MenuValueItemCommand" />
            /// </summary>
            /// <param name="display"></param>
            /// <param name="item"></param>
            /// <param name="allowedValues"></param>
            public MenuValueItemCommand(Display display, MenuValueItem item, string[] allowedValues) : base(display, item.Name, allowedValues)
            {
                _item = item;
            }
        }
    }
}
