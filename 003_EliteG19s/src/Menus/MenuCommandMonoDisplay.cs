/*
 * Supplies the black-and-white look that menu commands draw with when the display is monochrome.
 * It has no padding or margin and uses a slim 8 by 10 checkbox. Brushes come from the owning
 * Display on every read. DrawCheckbox fills and outlines one rectangle at an offset of 2 pixels,
 * then adds a thinner two-stroke checkmark when checked.
 */
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Menus
{
    /// <summary>
    /// Mono render contract — square corners, no padding/margin, thin checkbox.
    /// </summary>
    public class MenuCommandMonoDisplay : IMenuCommandDisplay
    {
        /// <summary>
        /// Owning display that provides brushes and the render target; set once at construction.
        /// </summary>
        private readonly Display display;

        internal MenuCommandMonoDisplay(Display display)
        {
            this.display = display;
        }

        // Mono path is always black / white.
        public Brush BrushUnselectedTextColor => display.GetBrush(EliteBrush.Black);
        public Brush BrushHoveredBackground   => display.GetBrush(EliteBrush.Black);

        public Brush BrushSelectedBackground  => display.GetBrush(EliteBrush.Black);
        public Brush BrushSelectedForeground  => display.GetBrush(EliteBrush.White);

        // Highlighted row's glyph is white.
        public Brush BrushHoveredForeground   => display.GetBrush(EliteBrush.White);

        /// <summary>
        /// The font is looked up through MonoFontPolicy on every read, not stored here.
        /// </summary>
        public EliteFont Font => MonoFontPolicy.GetFont(MonoFontRole.Compact);

        // Mono font size with no padding or margin.
        public FontSize TextSize => FontSize.Mono;
        public float Padding => 0;
        public float Margin  => 0;

        // Checkbox geometry — slim square.
        private static Size2F checkboxSize = new Size2F(8, 10);
        private static RectangleF checkboxRect = new RectangleF(3, 3, 5, 7);

        public Size2F CheckboxSize => checkboxSize;
        public RectangleF CheckboxRect => checkboxRect;

        public float CheckboxWidthMultiplier => 1f;
        /// <summary>
        /// Width factors give 8 * 1 + 2 = 10; DrawCheckbox here does not read them and sizes its
        /// rectangle from CheckboxSize alone.
        /// </summary>
        public float CheckboxWidthAddition => 2f;

        public bool IsMonochrome => true;

        // Mono geometry: two-stroke checkmark.
        internal static (Vector2 First, Vector2 Second, Vector2 Third) GetCheckmarkPoints(Vector2 vector)
        {
            // Offsets (3,7), (5,9) and (9,4) keep both strokes inside the box drawn at x+2..10,
            // y+2..12.
            Vector2 firstCheckPoint  = new Vector2(vector.X + 3, vector.Y + 7);
            Vector2 secondCheckPoint = new Vector2(vector.X + 5, vector.Y + 9);
            Vector2 thirdCheckPoint  = new Vector2(vector.X + 9, vector.Y + 4);
            return (firstCheckPoint, secondCheckPoint, thirdCheckPoint);
        }

        internal static readonly float CheckmarkStrokeWidth = 1.5f;

        public void DrawCheckbox(Vector2 vector, bool isChecked, bool asButton, bool isSelected, Brush brushForeground)
        {
            // The box spans x+2..10 and y+2..12, and the same rectangle is used for both the fill
            // and the outline.
            RectangleF rect = new RectangleF(vector.X + 2, vector.Y + 2, CheckboxSize.Width, CheckboxSize.Height);

            // Selection decides the fill: black when selected, white otherwise.
            display.RenderTarget.FillRectangle(rect,
                display.GetBrush(isSelected ? EliteBrush.Black : EliteBrush.White));

            display.RenderTarget.DrawRectangle(rect, brushForeground);

            if (isChecked)
            {
                var pts = GetCheckmarkPoints(vector);
                // The strokes use the caller's foreground brush, so the mark stands out against
                // either the black selected fill or the white fill.
                display.RenderTarget.DrawLine(pts.First,  pts.Second, brushForeground, CheckmarkStrokeWidth);
                display.RenderTarget.DrawLine(pts.Second, pts.Third,  brushForeground, CheckmarkStrokeWidth);
            }
        }
    }
}
