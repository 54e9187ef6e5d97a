using SharpDX;
using SharpDX.Direct2D1;
using System;

namespace EliteG19s.Screens.GPS
{
    /// <summary>
    /// Button that shows an editable value of a target (a digit, a sign...); subclasses hold the
    /// value and call UpdateText whenever it changes. Drawn like <see cref="CommandButton"/>.
    /// </summary>
    internal abstract class TargetButton<T> : IDisposable
    {
        private const float margin = CommandButton.margin;
        private readonly Display display;
        private DisplayText text;

        protected TargetButton(Display display)
        {
            this.display = display;
        }

        public abstract T Value { get; set; }

        public float Width => (text?.Metrics.Width ?? 0) + margin * 2;

        public float Height => (text?.Metrics.Height ?? 0) + margin * 2;

        public abstract void AddToValue(int delta);

        protected abstract string GetStringValue();

        protected void UpdateText()
        {
            text?.Dispose();
            text = display.CreateText(EliteFont.Telegrama, display.IsColor ? FontSize.Medium : FontSize.Mono, GetStringValue(), float.MaxValue, float.MaxValue);
        }

        public Vector2 Render(Vector2 vector, float height, bool isSelected)
        {
            var brush = display.GetBrush(display.IsColor ? (isSelected ? EliteBrush.Blue : EliteBrush.White) : EliteBrush.Orange);
            float y = vector.Y + (height - Height) / 2f;
            var rect = new RoundedRectangle { Rect = new RectangleF(vector.X, y, Width, Height), RadiusX = margin, RadiusY = margin };
            display.RenderTarget.DrawRoundedRectangle(rect, brush, isSelected ? 2 : 1);
            text?.Draw(new Vector2(vector.X + margin, y + margin), brush);
            vector.X += Width + margin;
            return vector;
        }

        public void Dispose()
        {
            text?.Dispose();
            text = null;
        }
    }
}
