/*
 * Scrolls a single DirectWrite text layout in orange. Assigning TextLayout sets the item width,
 * and with it the scroll time, so it must be done before the first Draw.
 */
using SharpDX;
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Animation class for tickers that scroll a text field horizontally.
/// </summary>
public class TextScrollTickerAnimation: ScrollTickerAnimation
{
    private SharpDX.DirectWrite.TextLayout textLayout;
    private SharpDX.Direct2D1.Brush brush;

    public SharpDX.DirectWrite.TextLayout TextLayout { 
        get => textLayout;
        set {
            textLayout = value;
            Width = textLayout.Metrics.Width;
        }
    }

    public TextScrollTickerAnimation(Display display, float duration = 10f) : base(display, duration)
    {
        brush = display.GetBrush(EliteBrush.Orange);
    }

    #region IDisposable
    ~TextScrollTickerAnimation()
    {
        TextLayout.Dispose();
    }
    #endregion

    protected override void DrawItem(Vector2 vector, long ticks)
    {
        // Draws at the position computed by the base class, with no extra offset.
        Display.RenderTarget.DrawTextLayout(vector, TextLayout, brush);
    }
}
