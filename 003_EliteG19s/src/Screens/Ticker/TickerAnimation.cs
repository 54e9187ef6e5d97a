/*
 * Holds the base state for ticker items: the display, its DirectX manager, a duration in seconds,
 * and the finished and fully-visible flags that subclasses set while drawing and the ticker reads.
 */
using SharpDX;
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Base animation class for tickers with horizontal text scrolling.
/// </summary>
public abstract class TickerAnimation
{
    protected Display Display { get; set; }
    protected SharpDXManager DxManager { get; set; }
    protected float Duration { get; set; }
    public bool IsFinished { get; protected set; }
    public bool IsFullyVisible { get; protected set; }

    public TickerAnimation(Display display, float duration)
    {
        Display = display;
        DxManager = display.ScreenManager.DXManager;
        Duration = duration;
        IsFinished = false;
        IsFullyVisible = false;
    }

    public abstract void Draw(Vector2 startPosition, long ticks);
}
