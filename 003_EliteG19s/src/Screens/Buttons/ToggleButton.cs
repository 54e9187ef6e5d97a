using EliteG19s.Fonts;
using System;

namespace EliteG19s.Screens.Buttons
{
    /// <summary>
    /// Icon button whose colours reflect a live on/off state queried through a callback each time
    /// it is drawn.
    /// </summary>
    public class ToggleButton : InteractiveButton
    {
        private readonly Func<bool> isEnabledFunc;

        public ToggleButton(
            Display display,
            FontAwesome icon,
            string tooltip,
            FontSize fontSize,
            Action clickHandler,
            Func<bool> isEnabledFunc,
            bool tooltipLeft = true)
            : base(display, icon, tooltip, fontSize, clickHandler, tooltipLeft)
        {
            this.isEnabledFunc = isEnabledFunc;
        }

        protected override (EliteBrush Background, EliteBrush Label) GetButtonColors()
            => ResolveButtonColors(isEnabledFunc?.Invoke() ?? false, IsHighlighted);

        internal static (EliteBrush Background, EliteBrush Label) ResolveButtonColors(bool isEnabled, bool isHighlighted)
        {
            // The enabled state takes precedence over highlighting: an enabled button is always
            // orange with a dark icon.
            return isEnabled
                ? (EliteBrush.Orange, EliteBrush.BackgroundHighlight)
                : GetDefaultButtonColors(isHighlighted);
        }

        public override void HandleClick() => base.HandleClick();
    }
}
