/*
 * Shows news feeds as RSS tickers stacked 60 units apart, one row per ticker. The ticker list
 * comes from options: an optional Galnet ticker first, then one ticker per configured feed with
 * its own random delay and a separator icon chosen by host, with Galnet as the fallback when
 * nothing is configured. Left and right buttons cycle the active ticker, OK activates its current
 * item, and a mouse click is held for the next draw. While the screen is active, a timer refreshes
 * all feeds every 5 minutes. Activation refreshes at once when the last refresh is stale, and
 * deactivation stops the timer and pauses the tickers.
 */
using EliteG19s.Fonts;
using EliteG19s.Options;
using EliteG19s.Screens.Ticker;
using RssReader;
using SharpDX;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using JsonException = Newtonsoft.Json.JsonException;
using Timer = System.Timers.Timer;

namespace EliteG19s.Screens
{
    public class TickerScreen : RegularScreen
    {
        public static readonly Uri GALNET_URL = new Uri("https://community.elitedangerous.com/galnet");
        public static readonly Uri GALNET_RSS_URL = new Uri("https://community.elitedangerous.com/en/galnet-rss");
        public static readonly Uri REDDIT_URL = new Uri("http://www.reddit.com/r/EliteDangerous/new/.rss");
        public static readonly Uri GALNET_RSS_ES_URL = new Uri("http://eliteesp.es/feed/");
        public const string NAME = "News";
        /// <summary>
        /// The fraction of the display width passed to each ticker.
        /// </summary>
        private const float TICKER_MIN_WIDTH = 0.33f;         // Minimum width of a ticker (1/3rd of the screen width)
        private const int UPDATE_INTERVAL_MS = 300000;        // 5 minutes in milliseconds
        private const int LAST_UPDATE_THRESHOLD_MINUTES = 5;  // Update if it's been more than 5 minutes

        // Animation timing constants
        private const float MIN_TIME_BETWEEN_ANIMATIONS_SEC = 6f;   // Minimum seconds between animations
        private const float MAX_ADDITIONAL_TIME_SEC = 8f;         // Max additional random seconds added

        // Font settings for tickers
        private const FontSize PRIMARY_FONT_SIZE = FontSize.Large;
        private const FontSize SECONDARY_FONT_SIZE = FontSize.Small;
        
        private ITicker activeTicker;
        /// <summary>
        /// Index of activeTicker in tickers; Localize uses it to tell whether the Galnet row is
        /// active.
        /// </summary>
        private int activeTickerIndex = 0;
        private readonly List<ITicker> tickers = new List<ITicker>();
        /// <summary>
        /// Guards the tickers list between drawing, Localize, the feed snapshot and disposal.
        /// </summary>
        private readonly object tickersLock = new();
        private readonly float verticalDistance;
        /// <summary>
        /// Defaults to DateTime.MinValue, so the first activation always refreshes the feeds.
        /// </summary>
        private DateTime lastUpdate;
        private readonly Timer updateTimer;
        /// <summary>
        /// A click is held until the next DrawScreen passes it to every ticker and clears it.
        /// </summary>
        private bool isClicked;
        private Vector2 clickLocation;
        /// <summary>
        /// Language of the Galnet feed in use; Localize does nothing when the requested language
        /// matches.
        /// </summary>
        private string currentGalnetLanguage = "en";

        public TickerScreen(Display display)
            : base(NAME, display)
        {
            var tickerWidth = display.Width * TICKER_MIN_WIDTH;
            
            // Setup tickers from configuration
            if (display.ScreenManager.Options.NewsTicker.IsShowGalnetTicker)
            {
                // When enabled, Galnet is added first, which Localize relies on when it replaces
                // index 0.
                tickers.Add(new RssTicker(GalnetFeedProviderCache.Get(GALNET_RSS_URL), tickerWidth, item => new GalnetTickerAnimation(display, item, MAX_ADDITIONAL_TIME_SEC, PRIMARY_FONT_SIZE, SECONDARY_FONT_SIZE), ScreenManager));
            }

            var rnd = new Random();
            var screenTickers = display.ScreenManager.Options.NewsTicker.ScreenTickers;

            if (screenTickers.Any())
            {
                foreach (var screenTicker in screenTickers)
                {
                    // Each feed gets its own delay, drawn once here, between 6 and 14 seconds. For
                    // example, 0.5 from NextDouble gives 0.5 × 8 + 6 = 10.
                    var rndTime = (float)(rnd.NextDouble() * MAX_ADDITIONAL_TIME_SEC + MIN_TIME_BETWEEN_ANIMATIONS_SEC);
                    var separator = FontAwesome.rss_square;
                    // Feeds whose host ends in reddit.com, in any case, use a different separator
                    // icon.
                    if(screenTicker.Url.Host.EndsWith("reddit.com", StringComparison.OrdinalIgnoreCase))
                    {
                        separator = FontAwesome.reddit_alien;
                    }
                    tickers.Add(new RssTicker(screenTicker.Url, tickerWidth, item => new RssTickerAnimation(display, item, rndTime, PRIMARY_FONT_SIZE, SECONDARY_FONT_SIZE, separator), ScreenManager));
                }
            }
            
            // Fallback to Galnet if nothing else is configured
            if (!tickers.Any())
            {
                tickers.Add(new RssTicker(GalnetFeedProviderCache.Get(GALNET_RSS_URL), tickerWidth, item => new GalnetTickerAnimation(display, item, MAX_ADDITIONAL_TIME_SEC, PRIMARY_FONT_SIZE, SECONDARY_FONT_SIZE), ScreenManager));
            }
            
            // The first ticker starts active; the fallback above keeps the list from being empty
            // here.
            activeTicker = tickers.First();
            activeTicker.IsActive = true;
            activeTickerIndex = 0;
            verticalDistance = 60f;
            updateTimer = new Timer(UPDATE_INTERVAL_MS);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, and UpdateFeeds takes
            // its copy of the list under tickersLock.
            updateTimer.Elapsed += async (s,e) => await UpdateFeeds();
            OnActivated += TickerScreen_OnActivated;
            OnDeactivated += TickerScreen_OnDeactivated;
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        /// <summary>
        /// Update the Galnet RSS feed URL based on the system language.
        /// </summary>
        public void Localize(CultureInfo language)
        {
            if (!Display.ScreenManager.Options.NewsTicker.IsShowGalnetTicker || language == null)
            {
                return;
            }

            var languageCode = language.TwoLetterISOLanguageName;
            if (currentGalnetLanguage == languageCode)
            {
                return;
            }

            // Spanish selects the Spanish feed, and every other language uses the default feed.
            var url = languageCode == "es" ? GALNET_RSS_ES_URL : GALNET_RSS_URL;

            var tickerWidth = Display.Width * TICKER_MIN_WIDTH;

            // Replace the first ticker which should be the Galnet one
            lock (tickersLock)
            {
                // The old Galnet ticker is removed, and a new one for the chosen feed takes its
                // place at index 0.
                tickers.RemoveAt(0);
                var ticker = new RssTicker(GalnetFeedProviderCache.Get(url), tickerWidth, item => new GalnetTickerAnimation(Display, item, MAX_ADDITIONAL_TIME_SEC, PRIMARY_FONT_SIZE, SECONDARY_FONT_SIZE), ScreenManager);
                tickers.Insert(0, ticker);

                // If the active ticker is the Galnet one, update it
                if (activeTickerIndex == 0)
                {
                    ticker.IsActive = true;
                    activeTicker = ticker;
                }
            }
            currentGalnetLanguage = languageCode;
        }

        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            switch (e.Button)
            {
                case Calbelia.CalbeliaButtons.Right:
                    NextTicker(1);
                    return true;
                case Calbelia.CalbeliaButtons.Left:
                    NextTicker(-1);
                    return true;
                case Calbelia.CalbeliaButtons.Ok:
                    ActivateItem();
                    return true;
            }
            return false;
        }

        private void NextTicker(int delta)
        {
            var prevTicker = activeTicker;
            // Cycle forward (delta=1) or backward (delta=-1) through the tickers
            activeTickerIndex = (activeTickerIndex + delta) % tickers.Count;
            
            // Handle negative index properly
            if (activeTickerIndex < 0)
            {
                activeTickerIndex = tickers.Count + activeTickerIndex;
            }
            
            activeTicker = tickers[activeTickerIndex];
            prevTicker.IsActive = false;
            activeTicker.IsActive = true;
        }

        private void ActivateItem()
        {
            // Does nothing when there is no active ticker or it has no current animation.
            activeTicker?.ActiveAnimation?.Activate(ScreenManager);
        }

        public override bool HandleMouseClick(int x, int y)
        {
            clickLocation = new Vector2(x, y);
            isClicked = true;
            // Always true, so every click is reported as handled.
            return isClicked;
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            lock (tickersLock)
            {
                foreach (var ticker in tickers)
                {
                    ticker.Draw(startPosition, ticks, isClicked, clickLocation);
                    // startPosition is a struct passed by value, so moving it down 60 per ticker
                    // only affects this frame's layout.
                    startPosition.Y += verticalDistance;
                }
                // Cleared after one frame so that a click reaches the tickers only once.
                isClicked = false;
            }
        }

        private void TickerScreen_OnDeactivated(object sender, EventArgs e)
        {
            updateTimer.Stop();
            foreach (var ticker in tickers)
            {
                ticker.Pause();
            }
        }

        private async void TickerScreen_OnActivated(object sender, EventArgs e)
        {
            foreach (var ticker in tickers)
            {
                // Every ticker is marked active, not just the selected one.
                ticker.IsActive = true;
            }
            // Refreshes at once only when the last refresh is over 5 minutes old; after that, the
            // timer refreshes every 5 minutes.
            if (lastUpdate.AddMinutes(LAST_UPDATE_THRESHOLD_MINUTES) < DateTime.Now)
            {
                await UpdateFeeds();
            }
            updateTimer.Start();
        }

        private async Task UpdateFeeds()
        {
            // Stamped before the refresh starts, so a failing or slow refresh still counts as an
            // update for the 5-minute check.
            lastUpdate = DateTime.Now;
            List<ITicker> snapshot;
            lock (tickersLock)
            {
                // Copying under the lock lets each feed be awaited without holding tickersLock, so
                // drawing is not blocked during the awaits.
                snapshot = tickers.ToList();
            }
            // Feeds refresh one after another; a failure is logged, and the remaining feeds still
            // update.
            foreach (var ticker in snapshot)
            {
                try
                {
                    await ticker.UpdateFeedAsync();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error updating feed: " + ex.Message);
                    Trace.TraceInformation(ex.ToString());
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before the tickers it refreshes are disposed.
                updateTimer?.Stop();
                updateTimer?.Dispose();
                lock (tickersLock)
                {
                    foreach (var ticker in tickers)
                    {
                        ticker.Dispose();
                    }
                    tickers.Clear();
                    activeTicker?.Dispose();
                    activeTicker = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
