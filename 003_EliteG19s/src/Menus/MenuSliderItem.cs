using System;
using SharpDX.Multimedia;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Represents a slider item in a menu
    /// </summary>
    public class MenuSliderItem : MenuItem
    {
        /// <summary>
        /// Holds <see cref="Value"/>
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// Holds <see cref="Min"/>
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Holds <see cref="Max"/>
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Holds <see cref="Step"/>
        /// </summary>
        public double Step { get; set; } = 1;

        /// <summary>
        /// Holds <see cref="Format"/>
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// The callback to execute when the value changes
        /// </summary>
        public Action<double> SetValueAction { get; set; }

        /// <summary>
        /// The callback to execute to get the current value
        /// </summary>
        public Func<double> GetValueAction { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="MenuSliderItem" />
        /// </summary>
        public MenuSliderItem()
        {
            // Activating pushes the stored Value to SetValueAction.
            Action = () => SetValueAction?.Invoke(Value);
        }

        /// <inheritdoc/>
        public override MenuCommand ToMenuCommand(Display display)
        {
            // GetValueAction wins over the stored Value and is read once per build.
            var defaultValue = GetValueAction?.Invoke() ?? Value;
            return new MenuSliderItemCommand(display, this, defaultValue, Min, Max, Step, Format);
        }

        private class MenuSliderItemCommand : MenuSliderCommand
        {
            private readonly double _defaultValue;
            private readonly MenuSliderItem _item;
            private double currentValue; // cache for comparing so we can prevent too many screen text rendering operations when the value hasn't actually changed

            public override double Value
            {
                get
                {
                    // Polled on every read, and compared exactly against the cache.
                    var currentValue = _item.GetValueAction?.Invoke() ?? _item.Value;

                    if(currentValue != this.currentValue)
                    {
                        // only update if the value has actually changed
                        this.currentValue = currentValue;
                        UpdateTitle();
                    }

                    return currentValue;
                }
                set
                {
                    // The cache is left stale here, so the next read detects the change and
                    // refreshes the title.
                    _item.Value = value;
                    _item.SetValueAction?.Invoke(value);
                }
            }

            public MenuSliderItemCommand(Display display, MenuSliderItem item, double defaultValue, double min, double max, double step, string format)
                : base(display, item.Name, min, max, step, format)
            {
                _item = item;
                _defaultValue = defaultValue;
            }

            public override void Initialize()
            {
                base.Initialize();
                // Writing the value back fires SetValueAction on every build with the value just
                // read. UpdateTitle then creates the label texts that the draw code needs.
                Value = _defaultValue;
                UpdateTitle();
            }
        }
    }
}
