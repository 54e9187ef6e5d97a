using System;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Animations;

public class ScrollingTickerScene
{
    private readonly DisplayText _text;
    private readonly ScrollMode _mode;
    private readonly Display _display;
    private readonly double _computedDurationSeconds;
    private readonly float _distanceToScroll;
    private readonly float _startX = 20;
    private long _startTicks;

    public ScrollingTickerScene(Display display, DisplayText text, ScrollMode mode, long startTicks, double speedMultiplier = 1.0)
    {
        _display = display ?? throw new ArgumentNullException(nameof(display));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _mode = mode;
        _startTicks = startTicks;

        // Compute duration based on text width and display width with speed multiplier
        float textWidth = _text.Metrics.Width;
        // Guards against dividing by zero when the display reports no width.
        float displayWidth = _display.Width > 0 ? _display.Width : 1;

        // Base duration: 7.5 seconds for text width equal to display width, divided by speed multiplier
        double baseDuration = (textWidth / displayWidth) * 7.5;
        // The multiplier is clamped to at least 0.01, so zero or negative speeds give a long
        // finite period instead of an infinite or negative one. Example: text twice the display
        // width at 1.0 gives 15 s.
        _computedDurationSeconds = baseDuration / Math.Max(speedMultiplier, 0.01);

        // Compute distance for ping pong mode (scroll to reveal full text with some margin)
        _distanceToScroll = -(textWidth - displayWidth + 20);
    }

    public void ResetStart(long ticks)
    {
        _startTicks = ticks;
    }

    // Render expects origin & the current scene ticks.
    public void Render(Vector2 origin, long ticks)
    {
        SharpDX.Direct2D1.Brush brush = _display.GetBrush(EliteBrush.Orange);
        float x = origin.X;

        if (_mode == ScrollMode.PingPong)
        {
            // Compute progress in SECONDS using tick rate (10,000,000 ticks/sec)
            double elapsedSeconds = (ticks - _startTicks) / 10_000_000.0;
            // apply a minimum visible period so the small animations can be seen if duration is tiny
            var effectivePeriodSeconds = Math.Max(_computedDurationSeconds, 5);
            // Out and back take one period each way split; for instance, a 5 s period spends 2.5 s
            // moving left and 2.5 s moving back.
            double t = (elapsedSeconds % effectivePeriodSeconds) / effectivePeriodSeconds;
            if (t <= 0.5)
            {
                double halfT = t * 2.0;
                x = (float)(MathUtil.Lerp(_startX, _distanceToScroll, (float)halfT));
            }
            else
            {
                double halfT = (t - 0.5) * 2.0;
                x = (float)(MathUtil.Lerp(_distanceToScroll, _startX, (float)halfT));
            }
        }
        else // LeftScrolling
        {
            double elapsedSeconds = (ticks - _startTicks) / 10_000_000.0;
            var effectivePeriodSeconds = Math.Max(_computedDurationSeconds, 1);
            double t = (elapsedSeconds / effectivePeriodSeconds) % 1.0;
            var floatStart = origin.X;
            // Travels the text width plus the display width, so the text fully leaves the screen
            // before it wraps around.
            var floatEnd = _text.Metrics.Width + _display.Width;
            x = floatStart - (float)(t * floatEnd);
        }

        Vector2 pos = new(x, origin.Y);
        _text.Draw(pos, _display.GetBrush(EliteBrush.Orange), DrawTextOptions.None);
    }

    // Expose computed seconds for diagnostic purposes (tooltip)
    public double EstimatedPingPongPeriodSeconds() => Math.Max(_computedDurationSeconds, 5);
}
