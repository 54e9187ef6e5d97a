/*
 * Shows the compact media player as a page scene by handing layout bounds, clicks, drawing and
 * disposal straight to one CompactMediaPlayer built in the constructor. CaptureScrollState returns
 * the player's scroll state in the form that the constructor's scrollState parameter accepts.
 */
using System;
using EliteG19s.Animations;
using SharpDX;

namespace EliteG19s.Screens.Status
{
    internal sealed class MediaPageScene : AnimationScene, ILayoutBoundsAware
    {
        private readonly CompactMediaPlayer player;

        internal MediaPageScene(Display display, MediaSnapshot media, CompactMediaPlayerScrollState scrollState = null) : base(display)
        {
            // Effectively unlimited, so the scene never ends by elapsed time.
            Duration = long.MaxValue;
            player = new CompactMediaPlayer(
                display,
                display?.ScreenManager?.AudioProvider,
                media,
                scrollState: scrollState);
        }

        internal CompactMediaPlayer Player => player;

        internal CompactMediaPlayerScrollState CaptureScrollState()
        {
            return player?.CaptureScrollState();
        }

        /// <summary>
        /// Redraw behaviour comes from the player, so the scene redraws only as often as the player
        /// asks.
        /// </summary>
        public override bool RequiresContinuousRedraw => player?.RequiresContinuousRedraw ?? false;

        public override TimeSpan? RedrawInterval => player?.RedrawInterval;

        internal void SetPanelBounds(RectangleF bounds)
        {
            player.SetPanelBounds(bounds);
        }

        /// <summary>
        /// Coordinates go to the player unchanged, and the result says whether it handled the
        /// click.
        /// </summary>
        internal bool TryHandleClick(float x, float y)
        {
            return player.TryHandleClick(x, y);
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetPanelBounds(bounds);
        }

        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            // The player draws at the given origin, and the scene returns that origin without
            // change.
            player.Draw(origin, ticksInScene);
            return origin;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                player.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
