/*
 * Draws a rounded, outlined icon button sized to its FontAwesome label, with the label centred
 * inside. Render places the button vertically centred within a row of the given height and returns
 * the position just past it, so several buttons can be laid out left to right by chaining calls.
 */
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using System;

namespace EliteG19s.Screens.GPS
{
    internal class CommandButton : IDisposable
    {
        private readonly DisplayText text;
        private readonly Display display;
        private bool disposedValue;

        public const float margin = 2.0f;

        public CommandButton(Display display, String label)
        {
            this.display = display;
            // Colour displays get a medium glyph and other displays an extra-small one; the
            // unlimited layout size lets the metrics report the glyph's natural size.
            text = display.CreateText(EliteFont.FontAwesome, display.IsColor ? FontSize.Medium : FontSize.ExtraSmall, label, float.MaxValue, float.MaxValue);
            // Two-pixel margin on each side; e.g. a 12×10 glyph gives a 16×14 button.
            Height = text.Metrics.Height + (margin * 2);
            Width = text.Metrics.Width + (margin * 2);
        }

        public float Height { get; set; }
        public float Width { get; set; }

        public Vector2 Render(Vector2 vector, float height, bool isSelected)
        {
            float x = vector.X;
            // Centres the button vertically in the row, so a 14-high button in a 20-high row
            // starts 3 pixels down.
            float y = vector.Y + (height - Height) / 2.0f;
            // Only colour displays show selection by colour; elsewhere selection shows only as the
            // thicker outline.
            var brushOption = display.IsColor ? (isSelected ? EliteBrush.Blue : EliteBrush.White) : EliteBrush.Orange;
            var brush = display.GetBrush(brushOption);
            var target = display.RenderTarget;

            var rect = new RoundedRectangle() { Rect = new RectangleF(x, y, Width, text.Metrics.Height + (margin * 2)), RadiusX = margin, RadiusY = margin};
            target.DrawRoundedRectangle(rect, brush, isSelected ? 2 : 1);
            text.Draw(new Vector2(x + (Width - text.Metrics.Width) / 2, y + margin), brush);

            // Advances by the width plus one margin to leave a gap before the next button.
            vector.X += Width + margin;
            return vector;

        }
        public void Dispose()
        {
            if (disposedValue)
                return;

            text?.Dispose();
            disposedValue = true;
            GC.SuppressFinalize(this);
        }
    }
}
