/*
 * Base for monochrome screens that layers a list of display animations over the screen's own
 * drawing. Animations can be added, removed or replaced under one shared lock. Each frame renders
 * a snapshot: full-screen animations replace the normal drawing and button glyphs, the others draw
 * on top, and animations that have stopped running are dropped. Button presses go to the
 * animations first. Clearing and end-of-run removal do not dispose reusable animations; screen
 * disposal does.
 */
using Device = SharpDX.Direct2D1.RenderTarget;
using System.Linq;
using EliteG19s.Animations;
using System.Collections.Generic;
using SharpDX;
using System;

namespace EliteG19s.MonoScreens
{
    public abstract class MonoScreen<TOptions> : Screen<TOptions> where TOptions : class
    {
        /// <summary>
        /// Guards every read and write of _animations. DrawScreen and ClearAnimations copy the list
        /// out so they can stop or render animations without holding the lock.
        /// </summary>
        private readonly object _animationsLock = new object();
        private readonly List<DisplayAnimation> _animations = new List<DisplayAnimation>();

        protected MonoScreen(string name, Display display) : base(name, display)
        {
            BackgroundColor = EliteColors.White;
        }

        public void AddAnimation(DisplayAnimation animation)
        {
            lock (_animationsLock)
            {
                _animations.Add(animation);
            }
        }

        public void RemoveAnimation(DisplayAnimation animation)
        {
            if (animation == null)
                return;

            bool removed;
            lock (_animationsLock)
            {
                removed = _animations.Remove(animation);
            }

            // Only a call that actually removed the animation stops and disposes it, so passing
            // the same animation twice does nothing the second time.
            if (removed)
            {
                animation.StopRunning();
                animation.Dispose();
            }
        }

        public void ClearAnimations()
        {
            ClearAnimations(false);
        }

        private void ClearAnimations(bool disposeReusable)
        {
            DisplayAnimation[] animationsToClear;
            lock (_animationsLock)
            {
                if (_animations.Count == 0)
                    return;

                // The list is copied and emptied under the lock, and the animations are stopped
                // afterwards, outside it.
                animationsToClear = _animations.ToArray();
                _animations.Clear();
            }

            foreach (var animation in animationsToClear)
            {
                animation.StopRunning();
                // Reusable animations are stopped but kept undisposed unless the whole screen is
                // being disposed.
                if (disposeReusable || !animation.IsReusable)
                    animation.Dispose();
            }
        }

        public void SetAnimation(DisplayAnimation animation)
        {
            if (animation == null)
                return;

            lock (_animationsLock)
            {
                // A bounded retrigger must not stop or reset an identical running timeline.
                if (_animations.Contains(animation))
                    return;

                // Monitor locks are reentrant, so ClearAnimations and AddAnimation take the same
                // lock again on this thread. Other threads see the clear, add and start as one
                // step.
                ClearAnimations();
                AddAnimation(animation);
                animation.Start();
            }
        }

        public override void DrawScreen(long ticks)
        {
            var startPosition = Vector2.Zero;

            DisplayAnimation[] animations;
            lock (_animationsLock)
            {
                // Renders from a copy, so animations added or removed during the frame affect only
                // the next frame.
                animations = _animations.ToArray();
            }

            bool hasFullScreenAnimation = false;
            foreach (var animation in animations)
            {
                // Full-screen animations pass their returned position on to the next one. If any
                // exist, the screen's own drawing and the button glyphs are skipped.
                if (animation.IsFullScreen)
                {
                    startPosition = animation.Render(startPosition, ticks);
                    hasFullScreenAnimation = true;
                }
            }

            if (!hasFullScreenAnimation)
            {
                DrawScreen(Vector2.Zero, ticks);

                // Button glyphs are drawn only when the display is a CalbeliaMonoDisplay, and only
                // on frames without a full-screen animation.
                if (Display is CalbeliaMonoDisplay monoDisplay)
                    monoDisplay.DrawButtonGlyphs();
            }

            foreach (var animation in animations)
            {
                // Overlay animations continue from the position the full-screen pass ended at, or
                // from zero if there was none.
                if (!animation.IsFullScreen)
                    startPosition = animation.Render(startPosition, ticks);

                if (!animation.IsRunning)
                {
                    bool removed;
                    lock (_animationsLock)
                    {
                        // Remove returns false if another thread already removed or cleared this
                        // animation. That case skips disposal here, so the animation is not
                        // disposed twice.
                        removed = _animations.Remove(animation);
                    }

                    if (removed && !animation.IsReusable)
                        animation.Dispose();
                }
            }
        }

        protected virtual void DrawScreen(Vector2 startPosition, long ticks)
        {
        }

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            lock (_animationsLock)
            {
                // Iterates under the lock so the list cannot change mid-loop. The first animation
                // that handles the button consumes it; if none does, the screen reports the press
                // as unhandled.
                foreach (var animation in _animations)
                {
                    if (animation.OnButton(args.Button))
                        return true;
                }
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // Passing true makes clearing dispose reusable animations as well.
            if (disposing)
                ClearAnimations(true);

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Non-generic variant for screens that use plain object as their options type.
    /// </summary>
    public abstract class MonoScreen : MonoScreen<object>
    {
        protected MonoScreen(string name, Display display) : base(name, display)
        {
        }
    }
}
