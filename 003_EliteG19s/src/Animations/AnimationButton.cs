/*
 * Draws a rounded, labelled button and tests pointer hits against it. The constructor measures the
 * label once and sets the position last. Setting the position runs UpdatePosition, which derives
 * the bounding box, the rounded rectangle and the centred label origin. Changing Position,
 * MaxWidth or Height reruns that step from the current top-left. Draw picks its brushes from the
 * highlighted and toggled state, and Activate passes the button to its callback.
 */
using System;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Animations;

class AnimationButton : IDisposable
{
    private readonly Display display;
    private float maxWidth;
    private readonly float minWidth;
    private float width;
    private float height;
    private RoundedRectangle buttonRectangle;
    private readonly DisplayText label;
    private Vector2 labelVector;
    private bool isToggled;

    public bool IsHighlighted { get; set; }
    public string Option { get; private set; }
    public Action<AnimationButton>? ActivationAction { get; set; }
    public Func<bool>? IsToggledFunc { get; set; }

    public AnimationButton(Display display, string text, float maxWidth)
        : this(display, text, EliteFont.EuroCaps, FontSize.Medium, maxWidth, Vector2.Zero)
    {
    }

    public AnimationButton(Display display, string text, EliteFont font, FontSize size, float maxWidth)
        : this(display, text, font, size, maxWidth, Vector2.Zero)
    {
    }

    public AnimationButton(Display display, string text, float maxWidth, Vector2 position)
        : this(display, text, EliteFont.EuroCaps, FontSize.Medium, maxWidth, position)
    {
    }

    public AnimationButton(Display display, string text, EliteFont font, FontSize size, float maxWidth, Vector2 position)
    {
        this.display = display;
        Option = text;
        // This leaves 2 pixels of padding on each side: a maxWidth of 100 wraps the label at 96,
        // while a maxWidth of 4 or less leaves the label unconstrained.
        float maxLabelWidth = maxWidth > 4 ? maxWidth - 4 : Single.MaxValue;
        label = display.CreateText(font, size, text, maxLabelWidth, Single.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
        this.maxWidth = maxWidth;
        // minWidth and height are the label size plus 4 and must be set before Position, since
        // UpdatePosition reads both.
        this.minWidth = label.Metrics.Width + 4;
        this.height = label.Metrics.Height + 4;
        Position = position;
    }

    public Vector2 Position
    {
        get => BoundingBox.TopLeft;
        set => UpdatePosition(value);
    }

    public float MaxWidth
    {
        get => maxWidth;
        set
        {
            this.maxWidth = value;
            UpdatePosition(BoundingBox.TopLeft);
        }
    }

    public float Height
    {
        get => height;
        set
        {
            // The height can grow but never shrinks below the label height plus 4.
            this.height = Math.Max(label.Metrics.Height + 4, value);
            UpdatePosition(BoundingBox.TopLeft);
        }
    }

    public RectangleF BoundingBox { get; private set; }

    public bool IsToggled
    {
        // When IsToggledFunc is set its result wins, and any value stored through the setter is
        // ignored.
        get => IsToggledFunc?.Invoke() ?? isToggled;
        set => isToggled = value;
    }

    public void Draw()
    {
        EliteBrush textBrush, backgroundBrush;
        // Highlighted buttons fill orange (yellow when toggled) and toggled ones fill yellow.
        // Plain ones use the highlight background with orange text, and the border is always
        // orange.
        if (IsHighlighted)
        {
            backgroundBrush = IsToggled ? EliteBrush.Yellow : EliteBrush.Orange;
            textBrush = EliteBrush.BackgroundHighlight;
        }
        else if (IsToggled)
        {
            backgroundBrush = EliteBrush.Yellow;
            textBrush = EliteBrush.BackgroundHighlight;
        }
        else
        {
            backgroundBrush = EliteBrush.BackgroundHighlight;
            textBrush = EliteBrush.Orange;
        }
        display.RenderTarget.FillRoundedRectangle(buttonRectangle, display.GetBrush(backgroundBrush));
        display.RenderTarget.DrawRoundedRectangle(buttonRectangle, display.GetBrush(EliteBrush.Orange));
        label.Draw(labelVector, display.GetBrush(textBrush));
    }

    public bool IsHit(float x, float y)
    {
        return BoundingBox.Contains(x, y);
    }

    public void Activate()
    {
        ActivationAction?.Invoke(this);
    }

    private void UpdatePosition(Vector2 position)
    {
        float left = position.X;
        float top = position.Y;
        // The width is the larger of the label-based minimum and maxWidth. A 50-pixel label gives
        // minWidth 54, so maxWidth 100 yields a 100-wide button and maxWidth 0 yields 54.
        width = Math.Max(minWidth, maxWidth);
        BoundingBox = new RectangleF(left, top, width, height);
        buttonRectangle = new RoundedRectangle { Rect = BoundingBox, RadiusX = 2f, RadiusY = 2f };

        // This centres the label, e.g. (100 - 50) / 2 = 25 pixels in. Math.Max pins the label to
        // the left or top edge when it is larger than the box.
        float labelLeft = left + Math.Max(0, (width - label.Metrics.Width) / 2);
        float labelTop = top + Math.Max(0, (height - label.Metrics.Height) / 2);
        labelVector = new Vector2(labelLeft, labelTop);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the label is released here; the brushes are fetched from the display on each Draw.
        label.Dispose();
    }
}
