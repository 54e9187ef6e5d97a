/*
 * Runs a list of AnimationScene objects one after another on a display. Start restarts every scene
 * and takes an array snapshot of Scenes. Render then draws the current scene each frame and moves
 * to the next when it reports IsFinished. After the last scene it calls StopRunning, which marks
 * the current scene finished and raises Finished. Input handlers are virtual hooks; by default a
 * full-screen animation stops on any button, and a click counts as Select.
 */
using SharpDX;
using Calbelia;
using EliteG19s.Utilities;
using System.Diagnostics;

namespace EliteG19s.Animations;

public class DisplayAnimation : IDisposable
{
    private int currentSceneIndex;
    private bool disposedValue;
    public event EventHandler? Finished;

    public bool IsRunning { get; set; }
    public bool IsFullScreen { get; set; }
    public bool IsModal { get; set; }
    public bool IsReusable { get; set; }
    public Display Display { get; }
    public bool IsOnFirstDisplay { get; set; }

    /// <summary>
    /// Scenes can be edited between runs. Render works on the currentScenes snapshot, which only
    /// Start refreshes.
    /// </summary>
    public List<AnimationScene> Scenes { get; } = new();
    private AnimationScene[] currentScenes = Array.Empty<AnimationScene>();

    public DisplayAnimation(Display display)
    {
        this.Display = display;
    }

    protected bool IsDisposed => disposedValue;

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposedValue) return;
        if (disposing)
        {
            // Scenes are owned: disposing the animation disposes each scene and empties the list.
            IsRunning = false;
            foreach (AnimationScene sc in Scenes)
            {
                sc.Dispose();
            }
            Scenes.Clear();
            currentScenes = Array.Empty<AnimationScene>();
        }
        disposedValue = true;
    }

    public virtual void Start()
    {
        foreach (var scene in Scenes)
        {
            scene.Start();
        }

        // The snapshot is rebuilt only when the count differs or any slot holds a different scene
        // object; an unchanged list keeps the existing array.
        bool isCacheOutdated = currentScenes.Length != Scenes.Count;
        if (!isCacheOutdated)
        {
            for (int i = 0; i < currentScenes.Length; i++)
            {
                if (!ReferenceEquals(currentScenes[i], Scenes[i]))
                {
                    isCacheOutdated = true;
                    break;
                }
            }
        }

        if (isCacheOutdated)
        {
            currentScenes = Scenes.ToArray();
        }

        currentSceneIndex = 0;
        IsRunning = true;
    }

    public void Reset()
    {
        Start();
    }

    public void Stop()
    {
        StopRunning();
    }

    public virtual Vector2 Render(Vector2 vector, long ticks)
    {
        // This covers an empty scene list or a run already past its last scene: rendering stops
        // and the vector is returned unchanged.
        if (currentSceneIndex == currentScenes.Length)
        {
            StopRunning();
        }

        if (IsRunning)
        {
            AnimationScene scene = currentScenes[currentSceneIndex];
            vector = scene.Render(vector, ticks);
            // Advancing happens after the frame is drawn, so the next scene first renders on the
            // following call.
            if (scene.IsFinished)
            {
                currentSceneIndex++;
                if (currentSceneIndex == currentScenes.Length)
                {
                    StopRunning();
                }
            }
        }
        return vector;
    }

    public virtual void EndDraw()
    {
    }

    public virtual bool OnButton(CalbeliaButtons button)
    {
        // Any button ends a full-screen animation; other animations ignore buttons here.
        if (IsFullScreen)
        {
            StopRunning();
        }
        return false;   // by default don't eat any LOGI key presses
    }

    public virtual bool HandleMouseDown(int x, int y)
    {
        return false;
    }

    public virtual bool HandleMouseUp(int x, int y)
    {
        return false;
    }
    public virtual bool HandleMouseClick(int x, int y)
    {
        // A click is treated as a press of Select, so it does whatever OnButton does, including
        // stopping a full-screen animation.
        return OnButton(CalbeliaButtons.Select);
    }

    public virtual bool HandleMouseWheel(int delta, System.Drawing.Point location, System.Windows.Forms.Keys modifiers)
    {
        return false;
    }

    public virtual bool HandleMouseMove(System.Drawing.Point location)
    {
        if (currentSceneIndex == currentScenes.Length)
        {
            return false;
        }

        AnimationScene scene = currentScenes[currentSceneIndex];
        // Only an unfinished current scene receives mouse moves.
        if (!scene.IsFinished && scene.HandleMouseMove(location))
        {
            return true;
        }
        return false;
    }

    internal void SetContentOrigin(Vector2 origin)
    {
        if (currentSceneIndex < 0 || currentSceneIndex >= currentScenes.Length)
            return;
        if (currentScenes[currentSceneIndex] is IContentOriginAware awareScene)
            awareScene.SetContentOrigin(origin);
    }

    public void StopRunning()
    {
        // The IsRunning guard makes repeated calls harmless: Finished is raised at most once per
        // run.
        if (IsRunning)
        {
            IsRunning = false;
            // After the last scene the index equals the length, so no scene is finished a second
            // time in that case.
            if (currentSceneIndex < currentScenes.Length)
            {
                var curScene = currentScenes[currentSceneIndex];
                curScene.IsFinished = true;
                curScene.OnFinished();
            }
            // Exceptions from Finished handlers are traced and swallowed, so stopping always
            // completes.
            try
            {
                Finished?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception stopping animation " + GetType().Name + ": " + ex.GetErrorMessage());
            }
        }
    }

    private static readonly double ticksPerSecond = TimeSpan.TicksPerSecond;
    public static long SecondsToTicks(double seconds)
    {
        // Uses 10,000,000 ticks per second: 1.5 seconds becomes 15,000,000 ticks, and the cast
        // drops any fraction.
        return (long)(seconds * ticksPerSecond);
    }

    public static double TicksToSeconds(long ticks)
    {
        return ticks / ticksPerSecond;
    }
}
