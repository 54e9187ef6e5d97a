/*
 * LoopingAnimation restarts itself before and after each render. LowFuelAnimation is a full-screen
 * single scene that draws a gas station icon at 80% of the display height, centred, for five
 * seconds. MonoAnimation is a base with an empty None variant. MultiAnimationScene plays its child
 * scenes one after another; each child gets ticks counted from when it became current, and the
 * sequence either restarts or finishes after the last one.
 */
using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct2D1;

namespace EliteG19s.Animations;

public class LoopingAnimation(Display display) : DisplayAnimation(display)
{
    public override Vector2 Render(Vector2 vector, long ticks)
    {
        // Starting before rendering lets the first frame play; starting again afterwards covers a
        // render that just finished the run.
        if (!IsRunning) Start();
        vector = base.Render(vector, ticks);
        if (!IsRunning) Start();
        return vector;
    }
}

public class LowFuelAnimation : MonoAnimation, IGlobalAnimation
{
    public LowFuelAnimation(Display display) : base(display)
    {
        var scene = new LowFuelAnimationScene(this);
        Scenes.Add(scene);
        IsFullScreen = true;
    }

    private class LowFuelAnimationScene : AnimationScene
    {
        public LowFuelAnimationScene(LowFuelAnimation animation) : base(animation.Display)
        {
            SetDurationInSeconds(5);
        }


        protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
        {
            var icon = Display.Icons[IconType.GasStation].GetBitmap(IconSize.Huge, IconColor.Orange);
            if (icon.Bitmap == null) return vector;

            // The scale makes the icon 80% of the display height, and the width uses the same
            // factor to keep the aspect ratio. Example: display height 240 and icon height 64 give
            // 3, so the icon is drawn 192 high.
            float scaleFactor = (Display.Height / icon.Size.Height) * 0.8f;
            float width = scaleFactor * icon.Size.Width;
            float height = scaleFactor * icon.Size.Height;

            float x = (Display.Width - width) / 2f;
            float y = (Display.Height - height) / 2f;

            var destRect = new RectangleF(x, y, width, height);

            Display.DrawBitmap(icon.Bitmap, destRect, 1.0f, BitmapInterpolationMode.Linear);

            return vector;
        }
    }
}

public abstract class MonoAnimation(Display display) : DisplayAnimation(display)
{
    public class None : MonoAnimation
    {
        public None(Display display, params object[] args) : base(display)
        {
        }
    }
}

public class MultiAnimationScene : AnimationScene
{
    /// <summary>
    /// Scenes are collected here; Start copies them into currentScenes, so scenes added later play
    /// only after the next Start.
    /// </summary>
    private List<AnimationScene> scenes = [];
    private AnimationScene[] currentScenes = [];
    private readonly bool isLooping;
    private int currentSceneIndex;
    private long lastStart;

    public MultiAnimationScene(Display display, bool isLooping = false) : base(display)
    {
        SetDurationInTicks(long.MaxValue);
        this.isLooping = isLooping;
    }

    public void AddScene(AnimationScene scene)
    {
        scenes.Add(scene);
    }

    /// <summary>
    /// RenderScene reads currentScenes[currentSceneIndex], so Start must run first; before it the
    /// array is empty.
    /// </summary>
    public override void Start()
    {
        base.Start();
        foreach (var scene in scenes) scene.Start();
        currentScenes = scenes.ToArray();
        currentSceneIndex = 0;
        lastStart = 0;
    }

    protected override Vector2 RenderScene(Vector2 vector, long ticks)
    {
        // lastStart is the tick at which the previous child finished, so each child sees its own
        // time from 0.
        long ticksInScene = ticks - lastStart;
        var currentScene = currentScenes[currentSceneIndex];
        vector = currentScene.Render(vector, ticksInScene);
        if (currentScene.IsFinished)
        {
            currentSceneIndex++;
            lastStart = ticks;
        }

        // After the last child, a looping scene restarts every child and resets the index;
        // otherwise it is marked finished once.
        if (currentSceneIndex == currentScenes.Length)
        {
            if (isLooping)
                Start();
            else
            {
                IsFinished = true;
                OnFinished();
            }
        }

        return vector;
    }

    /// <summary>
    /// Disposes the child scenes it holds, since they were handed over through AddScene.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (scenes != null)
            {
                foreach (var scene in scenes) scene.Dispose();
                scenes.Clear();
            }
        }

        base.Dispose(disposing);
    }
}
