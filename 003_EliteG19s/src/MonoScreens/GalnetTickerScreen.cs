/*
 * Shows a Galnet news ticker on the mono display. It is fed from a cached RSS feed provider and
 * refreshed every five minutes while the screen is active. On activation the ticker is made
 * active, the feed is fetched first if the last refresh is more than five minutes old, and then
 * the periodic timer starts. Deactivation stops the timer and pauses the ticker. Localize swaps in
 * a new ticker for the language's feed, button 8 activates the item on show, and drawing paints
 * the ticker and then white side borders.
 */
using EliteG19s.Screens.Ticker;
using RssReader;
using SharpDX;
using SharpDX.Direct2D1;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Timers;
using Timer = System.Timers.Timer;

namespace EliteG19s.MonoScreens
{
    public class GalnetTickerScreen : MonoScreen
    {
        /// <summary>
        /// Not readonly because Localize replaces the ticker.
        /// </summary>
        ITicker galnetTicker;
        /// <summary>
        /// Starts as DateTime.MinValue, so the first activation always fetches the feed.
        /// </summary>
        DateTime lastUpdate;
        readonly Timer updateTimer;

        public GalnetTickerScreen(Display display) : base("News", display)
        {
            float width = display.Width * 0.33f;//large news items on the right

            galnetTicker = new RssTicker(GalnetFeedProviderCache.Get(Screens.TickerScreen.GALNET_RSS_URL), width, CreateAnimationCallback, ScreenManager);
            galnetTicker.IsActive = true;

            updateTimer = new Timer(300000); //5 Minutes
            // System.Timers.Timer raises Elapsed on a thread-pool thread. UpdateFeeds catches its
            // own exceptions, so this async lambda does not throw.
            updateTimer.Elapsed += async (s, e) => await UpdateFeeds();

            OnActivated += GalnetTickerScreen_OnActivated;
            OnDeactivated += GalnetTickerScreen_OnDeactivated;
        }
        protected override object CreateDefaultOptions()
        {
            return null;
        }
        public void Localize(CultureInfo language)
        {
            // A null culture falls back to "en". Only Spanish has its own feed; every other
            // language uses the default URL.
            var lang = language?.TwoLetterISOLanguageName ?? "en";
            var url = lang switch
            {
                "es" => Screens.TickerScreen.GALNET_RSS_ES_URL,
                _ => Screens.TickerScreen.GALNET_RSS_URL
            };

            float width = Display.Width * 0.33f;//large news items on the right
            galnetTicker.IsActive = false;
            galnetTicker = new RssTicker(GalnetFeedProviderCache.Get(url), width, CreateAnimationCallback, ScreenManager);
            galnetTicker.IsActive = true;
        }
        private ScrollItemTickerAnimation CreateAnimationCallback(RssItem item)
        {
            return new GalnetTickerAnimation(Display, item, 8, FontSize.Small, FontSize.ExtraSmall, true)
            {
                IconBrush = Display.GetBrush(EliteBrush.Black),
                TitleBrush = Display.GetBrush(EliteBrush.Black),
                DateBrush = Display.GetBrush(EliteBrush.Black)
            };
        }
        /// <summary>
        /// Only button 8 is handled. Every other button returns false, so this screen does not
        /// claim it.
        /// </summary>
        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            switch (e.Button)
            {
                case Calbelia.CalbeliaButtons.BUTTON8:
                    ActivateItem();
                    return true;
            }
            return false;
        }
        private void ActivateItem()
        {
            // The null-conditional call makes this a no-op when no item animation is showing.
            galnetTicker.ActiveAnimation?.Activate(ScreenManager);
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            galnetTicker.Draw(startPosition, ticks, false, Vector2.Zero);

            // The borders are painted after the ticker, so they cover any text that scrolls into
            // the side margins.
            var frame = MonoRssLayoutPolicy.GetFrameGeometry(Display.Width, Display.Height);
            var white = Display.GetBrush(EliteBrush.White);
            Display.RenderTarget.FillRectangle(frame.LeftBorder, white);
            Display.RenderTarget.FillRectangle(frame.RightBorder, white);
        }
        private void GalnetTickerScreen_OnDeactivated(object sender, EventArgs e)
        {
            updateTimer.Stop();
            galnetTicker.Pause();
        }
        private async void GalnetTickerScreen_OnActivated(object sender, EventArgs e)
        {
            galnetTicker.IsActive = true;
            // Compares against local time. A failed fetch still counts as a refresh because
            // UpdateFeeds stamps lastUpdate before fetching.
            if(lastUpdate.AddMinutes(5) < DateTime.Now)
            {
                await UpdateFeeds();
            }
            updateTimer.Start();
        }
        private async System.Threading.Tasks.Task UpdateFeeds()
        {
            // Stamping before the await means an activation and a timer tick close together see a
            // recent update. A failed fetch is retried only on the next tick or at a later
            // activation.
            lastUpdate = DateTime.Now;
            try
            {
                await galnetTicker.UpdateFeedAsync();
            }
            catch (Exception ex)
            {
                // The error is traced and swallowed, so neither the timer lambda nor the async
                // void activation handler sees an exception.
                Trace.TraceError("Error updating feed: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed before the ticker, so no further scheduled refreshes
                // start; the ticker field is cleared afterwards.
                updateTimer.Dispose();
                galnetTicker?.Dispose();
                galnetTicker = null;
            }

            base.Dispose(disposing);
        }
    }
}
