using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Shared display contract used by <see cref="MenuCommand"/> and its subtypes.
    /// </summary>
    public interface IMenuCommandDisplay
    {
        // Brushes (theme-driven)
        Brush BrushUnselectedTextColor { get; }
        /// <summary>
        /// Each brush is read on every access, so a colour or mono implementation can supply its
        /// own set.
        /// </summary>
        Brush BrushHoveredBackground { get; }
        Brush BrushSelectedBackground { get; }
        Brush BrushSelectedForeground { get; }
        Brush BrushHoveredForeground { get; }

        // Typography + layout
        EliteFont Font { get; }
        FontSize TextSize { get; }
        float Padding { get; }
        float Margin { get; }

        // Checkbox
        Size2F CheckboxSize { get; }
        RectangleF CheckboxRect { get; }
        /// <summary>
        /// Checkbox fill width is CheckboxSize.Width times this plus CheckboxWidthAddition. The
        /// colour display gives 16 * 1.25 + 0 = 20, the mono display 8 * 1 + 2 = 10.
        /// </summary>
        float CheckboxWidthMultiplier { get; }
        float CheckboxWidthAddition { get; }

        /// <summary>
        /// <c>true</c> when this display renders monochrome (mono/image path); <c>false</c>
        /// for the full-colour path. Drives which brush set MenuCommand draws with.
        /// </summary>
        bool IsMonochrome { get; }

        /// <summary>
        /// Renders the checkbox glyph; implementations pick geometry per fidelity.
        /// </summary>
        void DrawCheckbox(Vector2 vector, bool isChecked, bool asButton, bool isSelected, Brush brushForeground);
    }
}
