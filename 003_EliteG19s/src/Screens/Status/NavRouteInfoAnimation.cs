/*
 * Draws a status page for the current nav route. A single scene with no time limit stacks yellow
 * headings down the display, and under each heading it draws the footer ticker's route, route
 * summary and last fuel stop. Each render reads Display.FooterTicker again and passes one app-tick
 * timestamp to all three ticker calls. Lower sections are skipped when the display has no room
 * left for them.
 */
using System;
using EliteG19s;
using EliteG19s.Animations;
using SharpDX;
using SharpDX.DirectWrite;
using SharpDX.Direct2D1;
using EliteG19s.Utilities;

namespace EliteG19s.Screens.Status
{
    public class NavRouteInfoAnimation : LoopingAnimation
    {
        // Scene that shows the nav route ticker, the route summary and the last fuel stop.
        private class NavRouteTicker : AnimationScene
        {
            private DisplayText navRouteLayout;
            private DisplayText summaryLayout;
            private DisplayText lastFuelStopLayout;

            public NavRouteTicker(Display display)
                : base(display)
            {
                // The maximum duration keeps the scene from ever ending on time, so the looping
                // animation stays on it.
                this.Duration = long.MaxValue;
                navRouteLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, "Nav Route:");
                summaryLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, "Route Summary:");
                lastFuelStopLayout = display.CreateText(EliteFont.Sintony, FontSize.ExtraSmall, "Last Available Fuel Stop:");
            }

            protected override Vector2 RenderScene(Vector2 vector, long ticksInScene)
            {
                var footerTicker = this.Display.FooterTicker;
                if (footerTicker != null && footerTicker.HasNavRoute)
                {
                    // Nothing is drawn and the position is returned unchanged when there is no
                    // ticker or it has no route.
                    vector.Y += 4;
                    navRouteLayout.Draw(vector, this.Display.GetBrush(EliteBrush.Yellow));
                    vector.Y += navRouteLayout.Metrics.Height;

                    // The ticker calls get app ticks rather than ticksInScene, so their output
                    // follows the shared app clock and not how long this scene has been shown.
                    var now = EliteG19s.Utilities.TimeProvider.NowToAppTicks();

                    // Render the main route ticker
                    var pos = new Vector2(0, vector.Y);
                    // The ticker line starts at x 0, not at the scene's x, so it uses the full
                    // display width.
                    footerTicker.RenderNavRoute(pos, now, true);
                    // This advances by the label's height plus 8 as the space for the ticker line.
                    vector.Y += navRouteLayout.Metrics.Height + 8;

                    // Secondary summary layout (only if enough vertical space)
                    if (this.Display.Height > vector.Y + navRouteLayout.Metrics.Height * 2 + 4)
                    {
                        summaryLayout.Draw(vector, this.Display.GetBrush(EliteBrush.Yellow));
                        vector.Y += summaryLayout.Metrics.Height;

                        // Render summary lines
                        footerTicker.RenderNavRouteSummary(vector, now);

                        // This advances by one label height plus 8, however many lines the summary
                        // drew.
                        vector.Y += summaryLayout.Metrics.Height + 8;
                    }

                    if (this.Display.Height > vector.Y + navRouteLayout.Metrics.Height * 2 + 4)
                    {
                        lastFuelStopLayout.Draw(vector, this.Display.GetBrush(EliteBrush.Yellow));
                        vector.Y += lastFuelStopLayout.Metrics.Height;

                        // RenderLastFuelStop returns the height it used, so this section's advance
                        // follows its real content.
                        vector.Y += footerTicker.RenderLastFuelStop(vector, now) + 8;
                    }
                }
                
                return vector;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    navRouteLayout?.Dispose();
                    summaryLayout?.Dispose();
                    lastFuelStopLayout?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public NavRouteInfoAnimation(Display display) : base(display)
        {
            // The animation holds only this one scene and is marked reusable.
            this.IsReusable = true;

            var q = new NavRouteTicker(display);
            this.Scenes.Add(q);
        }

    }

}
