/*
 * Describes what a menu renderer reads before drawing: Direct2D brushes for unselected, hovered
 * and selected states, the font and text size, padding and margin, checkbox geometry and a
 * monochrome flag. DrawCheckbox is handed its foreground brush by the caller rather than picking
 * one from these properties.
 */
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Menus
{
    public interface IMenuCommandDisplay
    {
        Brush BrushUnselectedTextColor { get; }
        Brush BrushHoveredBackground { get; }
        Brush BrushSelectedBackground { get; }
        Brush BrushSelectedForeground { get; }
        Brush BrushHoveredForeground { get; }
        EliteFont Font { get; }
        FontSize TextSize { get; }
        float Padding { get; }
        float Margin { get; }
        Size2F CheckboxSize {get;}
        RectangleF CheckboxRect { get; }
        float CheckboxWidthMultiplier { get; }
        float CheckboxWidthAddition { get; }
        void DrawCheckbox(Vector2 vector, bool isChecked, bool asButton, bool isSelected, Brush brushForeground);
        bool IsMonochrome { get; }
    }
}
