/*
 * Drives the horizontal motion shared by all ticker items. Each Draw turns the elapsed ticks into
 * progress and an x position through TickerScrollGeometry, then passes that position to the
 * subclass's DrawItem.
 */
using SharpDX;
namespace EliteG19s.Screens.Ticker;

/// <summary>
/// Animated, horizontally-scrolling feed item. It moves linearly from the
/// right edge of the screen to <c>-Width</c> over its relative duration;
/// after a pause it resumes from the position it had when the pause began.
/// </summary>
public abstract class ScrollTickerAnimation : TickerAnimation
{
    private float currentX;
    private readonly float screenWidth;
    private bool hasStarted;
    private float width;

    protected abstract void DrawItem(Vector2 vector, long ticks);

    protected long StartTicks { get; set; }
    protected long LastTicks { get; set; }
    protected long PausedTicks { get; set; }
    protected float RelativeDuration { get; set; }
    protected float Width
    {
        get => width;
        set
        {
            width = Math.Max(0f, value);
            // Recomputed on every width change, so wider items scroll for longer. The constructors
            // set Duration and screenWidth before any subclass sets Width.
            RelativeDuration = TickerScrollGeometry.GetRelativeDuration(screenWidth, width, Duration);
        }
    }

    public float Right => currentX + Width;

    public ScrollTickerAnimation(Display display, float duration = 10f)
        : base(display, duration)
    {
        screenWidth = display.Width;
    }

    public override void Draw(Vector2 startPosition, long ticks)
    {
        // Moves the start forward by the time since the last drawn frame; e.g. last drawn at 1000
        // and resumed at 5000 moves StartTicks 4000 later.
        if (PausedTicks > 0L)
        {
            long pausedGap = ticks - PausedTicks;
            StartTicks += pausedGap;
            PausedTicks = 0L;
        }

        long elapsedTicks = ticks - StartTicks;
        // The first draw starts the clock at the current tick.
        if (!hasStarted)
        {
            StartTicks = ticks;
            elapsedTicks = 0L;
            hasStarted = true;
        }
        else if (elapsedTicks >= RelativeDuration)
        {
            // The finishing frame is still drawn, at the exit position.
            IsFinished = true;
        }

        float progress = TickerScrollGeometry.GetProgress(elapsedTicks, RelativeDuration);
        currentX = TickerScrollGeometry.GetPosition(screenWidth, Width, progress);
        DrawItem(new Vector2(currentX, startPosition.Y), ticks);

        IsFullyVisible = (currentX + Width) <= screenWidth;
        LastTicks = ticks;
    }

    public void Pause()
    {
        PausedTicks = LastTicks;
    }
}
