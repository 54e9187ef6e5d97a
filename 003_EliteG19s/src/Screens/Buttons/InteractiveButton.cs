/*
 * Draws a square icon button and handles its hit testing, clicks and tooltip. Setting BoundingBox
 * recomputes the centred icon position and rebuilds the tooltip target, so a bounding box must be
 * assigned before Draw places the label correctly. Colour choice goes through the virtual
 * GetButtonColors, which subclasses override to show states other than highlight.
 */
using EliteG19s.Fonts;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Windows.Forms;

namespace EliteG19s.Screens.Buttons
{
    public class InteractiveButton : IDisposable
    {
        public bool IsVisible { get; set; } = true;
        public bool IsHighlighted { get; set; }
        public FontAwesome Option { get; }
        public RectangleF BoundingBox
        {
            get => rect;
            set => UpdateBoundingBox(value);
        }
        public Vector2 Position
        {
            get => BoundingBox.TopLeft;
            // Moves the button while keeping its size, going through the BoundingBox setter so the
            // label and tooltip follow.
            set => BoundingBox = new RectangleF(value.X, value.Y, BoundingBox.Width, BoundingBox.Height);
        }

        private readonly Display display;
        private readonly DisplayText label;
        private readonly string tooltipText;
        private TooltipTarget tooltipTarget;
        private Vector2 labelVector;
        private RectangleF rect;
        private readonly Action clickHandler;
        private readonly bool tooltipLeft;
        private bool disposedValue;

        public InteractiveButton(
            Display display,
            FontAwesome icon,
            string tooltip,
            FontSize fontSize,
            Action clickHandler,
            bool tooltipLeft = true)
        {
            this.clickHandler = clickHandler;
            this.tooltipLeft = tooltipLeft;
            tooltipText = tooltip;
            this.display = display;
            Option = icon;
            // The icon is a FontAwesome glyph measured once here; its metrics are what
            // UpdateBoundingBox uses to centre it.
            label = display.CreateText(
                font: EliteFont.FontAwesome,
                fontSize: fontSize,
                text: icon.AsString(),
                alignment: TextAlignment.Leading);
        }

        protected virtual void UpdateBoundingBox(RectangleF value)
        {
            rect = value;
            labelVector = new Vector2(
                value.X + ((value.Width - label.Metrics.Width) / 2f),
                value.Y + ((value.Height - label.Metrics.Height) / 2f));
            // A blank tooltip leaves no target, and OnMouseOver then only clears; otherwise a new
            // target is built for the new rectangle each time the box changes.
            tooltipTarget = string.IsNullOrWhiteSpace(tooltipText)
                ? null
                : new TooltipTarget(this, tooltipText, value, tooltipLeft ? TooltipPlacement.Left : TooltipPlacement.Right);
        }
        public virtual void Draw()
        {
            if (!IsVisible)
            {
                return;
            }

            var (backgroundBrush, labelBrush) = GetButtonColors();
            // Fill first, then an orange outline, then the label on top, so the border and icon
            // are not painted over.
            display.RenderTarget.FillRectangle(rect, display.GetBrush(backgroundBrush));
            display.RenderTarget.DrawRectangle(rect, display.GetBrush(EliteBrush.Orange));

            DrawLabel(labelVector, display.GetBrush(labelBrush));
        }

        protected virtual (EliteBrush Background, EliteBrush Label) GetButtonColors()
            => GetDefaultButtonColors(IsHighlighted);

        internal static (EliteBrush Background, EliteBrush Label) GetDefaultButtonColors(bool isHighlighted)
        {
            // Highlighted buttons invert to a blue background with a dark label; normal buttons
            // are dark with an orange icon.
            return isHighlighted
                ? (EliteBrush.Blue, EliteBrush.BackgroundHighlight)
                : (EliteBrush.BackgroundHighlight, EliteBrush.Orange);
        }

        protected virtual void DrawLabel(Vector2 labelVector, Brush labelBrush)
        {
            label.Draw(labelVector, labelBrush);
        }

        public bool IsHit(float x, float y)
        {
            if (!IsVisible)
            {
                return false;
            }

            return BoundingBox.Contains(x, y);
        }

        public virtual void HandleClick() => clickHandler?.Invoke();

        public virtual void OnMouseOver(float x, float y, MouseButtons buttons)
        {
            // Hovering a visible button with a tooltip shows it; any other position clears the
            // tooltip for this button only.
            if (tooltipTarget != null && IsHit(x, y))
            {
                display.TooltipPresenter.SetTarget(tooltipTarget);
            }
            else
            {
                display.TooltipPresenter.Clear(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    label?.Dispose();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
