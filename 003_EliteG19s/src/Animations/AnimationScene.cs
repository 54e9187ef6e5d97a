/*
 * Base for timed scenes. Render stamps the start tick on its first call after Start or
 * ResetDuration, then passes the elapsed ticks to the subclass's RenderScene. It marks the scene
 * finished once elapsed reaches Duration. Start and ResetDuration both clear the start stamp, but
 * only Start also clears IsFinished.
 */
using System;
using SharpDX;

namespace EliteG19s.Animations;

public abstract class AnimationScene : IDisposable
{
    private long _start;
    private bool _hasStarted;
    private bool disposedValue;

    /// <summary>
    /// With long.MaxValue the scene never finishes by time and must be ended through Stop or by
    /// setting IsFinished.
    /// </summary>
    public long Duration { get; set; } = long.MaxValue;
    public bool IsFinished { get; set; }
    public virtual bool RequiresContinuousRedraw => true;
    public virtual TimeSpan? RedrawInterval => null;

    protected Display Display { get; }
    protected SharpDXManager DXManager { get; }
    protected float ScreenWidth { get; }
    protected float ScreenHeight { get; }
    protected long StartTicks => _start;

    public AnimationScene(Display display)
    {
        IsFinished = false;
        Display = display;
        // A null display is tolerated here, with the screen size falling back to 0.
        DXManager = display?.ScreenManager?.DXManager!;
        ScreenWidth = display?.Width ?? 0;
        ScreenHeight = display?.Height ?? 0;
    }

    public virtual void Start()
    {
        _start = 0;
        _hasStarted = false;
        IsFinished = false;
    }

    public virtual void Stop()
    {
        // The guard means repeated Stop calls run OnFinished only once.
        if (!IsFinished)
        {
            IsFinished = true;
            OnFinished();
        }
    }

    public virtual void Reset()
    {
        Start();
    }

    public virtual void OnStart()
    {
    }

    public virtual void OnFinished()
    {
    }

    public void ResetDuration()
    {
        _start = 0;
        _hasStarted = false;
    }

    public Vector2 Render(Vector2 vector, long ticks)
    {
        if (!_hasStarted)
        {
            _start = ticks;
            _hasStarted = true;
            OnStart();
        }

        long elapsed = ticks - _start;
        vector = RenderScene(vector, elapsed);

        // This is checked after RenderScene, so the frame at the deadline is still drawn.
        if (elapsed >= Duration)
        {
            IsFinished = true;
            OnFinished();
        }

        return vector;
    }

    protected void SetDurationInTicks(long ticks)
    {
        this.Duration = ticks;
    }

    protected void SetDurationInSeconds(double seconds)
    {
        // Negative values become 86400 seconds.
        if (seconds < 0)
        {
            seconds = 86400;
        }
        // Converts to TimeSpan ticks: 10 seconds becomes 100,000,000.
        this.Duration = (long)(seconds * 10000000);
    }

    public virtual bool HandleMouseMove(System.Drawing.Point location)
    {
        return false;
    }

    protected abstract Vector2 RenderScene(Vector2 vector, long ticksInScene);

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
