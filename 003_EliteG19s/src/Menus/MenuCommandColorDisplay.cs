/*
 * Supplies the full-colour look that menu commands draw with through IMenuCommandDisplay: brushes,
 * font, spacing and checkbox geometry. Each brush property asks the owning Display for its brush
 * on every read and holds none itself. DrawCheckbox draws onto the Display's render target at a
 * caller-given top-left point, using the fixed checkbox size and the width factors below.
 */
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Full-colour menu render contract.
    /// </summary>
    public class MenuCommandColorDisplay : IMenuCommandDisplay
    {
        /// <summary>
        /// Owning display that provides brushes and the render target; set once at construction.
        /// </summary>
        private readonly Display display;

        internal MenuCommandColorDisplay(Display display)
        {
            this.display = display;
        }

        // Text is Orange (not bright orange) so... it's distinguishable when it's highlighted
        public Brush BrushUnselectedTextColor => display.GetBrush(EliteBrush.Orange);
        public Brush BrushHoveredBackground => display.GetBrush(EliteBrush.BackgroundHighlight);

        public Brush BrushSelectedBackground => display.GetBrush(EliteBrush.Yellow);
        public Brush BrushSelectedForeground => display.GetBrush(EliteBrush.Background);

        public Brush BrushHoveredForeground => display.GetBrush(EliteBrush.Yellow);

        public EliteFont Font => EliteFont.EuroCaps;
        public FontSize TextSize => FontSize.Medium;
        public float Padding => 4;
        public float Margin => 2;

        // Checkbox geometry
        private static Size2F checkboxSize = new Size2F(16, 16);
        /// <summary>
        /// Shared by every instance because it is static; CheckboxRect hands it out unchanged.
        /// </summary>
        private static RectangleF checkboxRect = new RectangleF(4, 6, 8, 8);

        public Size2F CheckboxSize => checkboxSize;
        public RectangleF CheckboxRect => checkboxRect;

        /// <summary>
        /// With the 16-pixel box and no addition, DrawCheckbox's background strip is 16 * 1.25 + 0
        /// = 20 pixels wide.
        /// </summary>
        public float CheckboxWidthMultiplier => 1.25f;
        public float CheckboxWidthAddition => 0f;

        public bool IsMonochrome => false;

        /// <summary>
        /// Points of the two-stroke checkmark: left end, bottom corner and top-right end.
        /// </summary>
        internal static (Vector2 TopLeft, Vector2 Corner, Vector2 TopRight) GetCheckmarkPoints(Vector2 vector)
        {
            // Offsets are from the checkbox origin: (4,11), (7,14) and (13,5) all fall inside the
            // outline, which spans x+0..16 and y+2..18.
            Vector2 a = new Vector2(vector.X + 4f,  vector.Y + 11f); // left
            Vector2 b = new Vector2(vector.X + 7f,  vector.Y + 14f); // corner
            Vector2 c = new Vector2(vector.X + 13f, vector.Y +  5f); // top-right
            return (a, b, c);
        }

        internal static readonly float CheckmarkStrokeWidth = 2f;

        public void DrawCheckbox(Vector2 vector, bool isChecked, bool asButton, bool isSelected, Brush brushForeground)
        {
            // Moved down 2 pixels so the outline sits inside the background strip, which is 2
            // pixels taller than the box.
            RectangleF rect = new RectangleF(vector.X, vector.Y + 2, CheckboxSize.Width, CheckboxSize.Height);
            float fillWidth = CheckboxSize.Width * CheckboxWidthMultiplier + CheckboxWidthAddition;

            // The yellow fill marks a selected checkbox only when it is not drawn as a button;
            // every other case gets the background colour.
            EliteBrush fillBrush = (isSelected && !asButton) ? EliteBrush.Yellow : EliteBrush.Background;
            // Painted before the outline and checkmark so that it covers earlier pixels without
            // hiding the glyph.
            display.RenderTarget.FillRectangle(
                new RectangleF(vector.X, vector.Y, fillWidth, CheckboxSize.Height + 2),
                display.GetBrush(fillBrush));

            display.RenderTarget.DrawRectangle(rect, brushForeground);

            if (isChecked)
            {
                var pts = GetCheckmarkPoints(vector);
                display.RenderTarget.DrawLine(pts.TopLeft, pts.Corner, brushForeground, CheckmarkStrokeWidth);
                display.RenderTarget.DrawLine(pts.Corner, pts.TopRight, brushForeground, CheckmarkStrokeWidth);
            }
        }
    }
}
