/*
 * Hosts a single GpsNavigationScene as a page scene, forwarding lifecycle calls, layout bounds,
 * content origin, render-target recreation, rendering and disposal to it and exposing its profile,
 * bounds and snapshot. Like the inner scene, its duration has no practical end.
 */
using SharpDX;
using EliteG19s.Animations;
using EliteG19s.GPS;

namespace EliteG19s.Screens.GPS
{
    internal sealed class GpsPageScene : AnimationScene, ILayoutBoundsAware, IContentOriginAware
    {
        private readonly GpsNavigationScene navigation;

        internal GpsPageScene(
            Display display,
            IGpsNavigationSource gpsSource,
            IGpsRacePresentationSource raceSource,
            GpsNavigationLayoutProfile profile,
            System.Action requestRedraw = null)
            : base(display)
        {
            // The page owns this scene and disposes it from its own Dispose.
            navigation = new GpsNavigationScene(display, gpsSource, raceSource, profile, requestRedraw);
            Duration = long.MaxValue;
        }

        internal GpsNavigationScene Navigation => navigation;
        internal GpsNavigationLayoutProfile Profile => navigation.Profile;
        internal RectangleF HostBounds => navigation.HostBounds;
        internal GpsNavigationPresentationSnapshot Presentation => navigation.Presentation;

        public override bool RequiresContinuousRedraw => navigation.RequiresContinuousRedraw;

        public override void Start()
        {
            base.Start();
            navigation.Start();
        }

        /// <summary>
        /// Forwards to the inner Start, not OnStart; the inner scene's guard keeps subscriptions
        /// single if both paths run.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            navigation.Start();
        }

        public override void Stop()
        {
            navigation.Stop();
            base.Stop();
        }

        internal void SetLayoutBounds(RectangleF bounds)
        {
            navigation.SetLayoutBounds(bounds);
        }

        void ILayoutBoundsAware.SetLayoutBounds(RectangleF bounds)
        {
            SetLayoutBounds(bounds);
        }

        internal void SetContentOrigin(Vector2 origin)
        {
            navigation.SetContentOrigin(origin);
        }

        void IContentOriginAware.SetContentOrigin(Vector2 origin)
        {
            SetContentOrigin(origin);
        }

        internal void OnRenderTargetRecreated()
        {
            navigation.OnRenderTargetRecreated();
        }

        /// <summary>
        /// Calls the inner scene's Render, which runs its RenderScene, and returns whatever vector
        /// that gives back.
        /// </summary>
        protected override Vector2 RenderScene(Vector2 origin, long ticksInScene)
        {
            return navigation.Render(origin, ticksInScene);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                navigation.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
