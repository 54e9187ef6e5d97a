/*
 * Menu item whose label comes from a delegate on every read. Its command re-reads the delegate
 * each time the label is drawn and retitles only when the text changed, while activation runs the
 * item's Action.
 */
using System;
using SharpDX.Direct2D1;

namespace EliteG19s.Menus
{
    public class DynamicNameMenuItem : MenuItem
    {
        public Func<string> DynamicName { get; set; } = null;

        /// <summary>
        /// Reads always come from DynamicName and are null when it is unset; a written value goes
        /// to the base property only.
        /// </summary>
        public override string Name 
        { 
            get
            {
                return DynamicName?.Invoke();
            }
            set
            {
                base.Name = value;
            }
        }

        public override MenuCommand ToMenuCommand(Display display)
        {
            return new DynamicMenuItemCommand(this, display);
        }

        private class DynamicMenuItemCommand : MenuCommand
        {
            private string currentName;
            private readonly DynamicNameMenuItem _item;

            public DynamicMenuItemCommand(DynamicNameMenuItem item, Display display) 
                : base(display, item.Name, item.Icon)
            {
                _item = item;
                currentName = item.Name;
            }

            protected override void DrawLabel(Brush brush, long ticks, bool asButton)
            {
                string newName = _item.DynamicName?.Invoke();
                // String equality limits SetTitle to draws where the text actually changed.
                if (newName != currentName)
                {
                    SetTitle(newName, null);
                    currentName = newName;
                }
                base.DrawLabel(brush, ticks, asButton);
            }

            public override void Activate()
            {
                this._item.Action?.Invoke();
            }
        }
    }
}
