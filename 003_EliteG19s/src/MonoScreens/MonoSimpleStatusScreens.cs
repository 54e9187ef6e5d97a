/*
 * Supplies the monochrome status screens and the small layout and timing policies they share. A
 * station-detail timer splits elapsed ticks into repeating fly-in, settled and fade-out phases,
 * picks which line is shown in each cycle, and turns the phase into an x position through the
 * status animation easing helpers. The telemetry screen measures four equal text rows once per
 * size and rebuilds its row texts only when the formatted status key changes. The RSS item screen
 * builds its text on activation, optionally speaks it, scrolls it while drawing and returns to the
 * ticker it came from. The ticker screen refreshes its feed on a five-minute timer, and the
 * selector base pages menu commands two at a time with wrap-around selection.
 */
using EliteG19s.Fonts;
using EliteG19s.Menus;
using EliteG19s.Screens.Ticker;
using EliteG19s.Utilities;
using Calbelia;
using RssReader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using HelperExtensionMethods = EliteG19s.Utilities.HelperExtensionMethods;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using EliteG19s.Screens;

#nullable disable

namespace EliteG19s.MonoScreens
{
    /// <summary>
    /// Splits a repeating timeline into per-line cycles of fly-in, settled display and fade-out,
    /// each cycle showing one line. The tick lengths are recomputed from the seconds constants
    /// through SecondsToTicks on every read, so GetDetailFrame and GetLineX agree as long as both
    /// use these properties.
    /// </summary>
    internal static class MonoStationRenderPolicy
    {
        internal const double FlyInSeconds = 0.5;
        internal const double SettledSeconds = 5.0;
        internal const double FadeOutSeconds = 0.5;
        internal static long FlyInDurationTicks => Animations.DisplayAnimation.SecondsToTicks(FlyInSeconds);
        internal static long SettledDurationTicks => Animations.DisplayAnimation.SecondsToTicks(SettledSeconds);
        internal static long FadeOutDurationTicks => Animations.DisplayAnimation.SecondsToTicks(FadeOutSeconds);
        internal static long CycleDurationTicks => FlyInDurationTicks + SettledDurationTicks + FadeOutDurationTicks;

        internal static MonoStationDetailFrame GetDetailFrame(int lineCount, long elapsedTicks)
        {
            // With no lines the index is -1, so there is no line to draw; the frame is held in the
            // settled phase.
            if (lineCount <= 0)
            {
                return new MonoStationDetailFrame(-1, MonoStationDetailPhase.Settled, 0);
            }

            // Negative elapsed time is treated as the very start of the first cycle, so the
            // remainder below is never negative.
            var nonNegativeTicks = Math.Max(0, elapsedTicks);
            var cycleDurationTicks = CycleDurationTicks;
            // Guards the division and modulo below; a zero-length cycle pins the first line as
            // settled.
            if (cycleDurationTicks <= 0)
            {
                return new MonoStationDetailFrame(0, MonoStationDetailPhase.Settled, 0);
            }

            var cyclesElapsed = nonNegativeTicks / cycleDurationTicks;
            var ticksInCurrentCycle = nonNegativeTicks % cycleDurationTicks;
            // The line index advances once per whole cycle and wraps to the first line after the
            // last.
            var lineIndex = (int)(cyclesElapsed % lineCount);

            if (ticksInCurrentCycle < FlyInDurationTicks)
            {
                return new MonoStationDetailFrame(lineIndex, MonoStationDetailPhase.FlyIn, ticksInCurrentCycle);
            }

            // Makes the remaining ticks relative to the start of the settled phase, and after the
            // next subtraction relative to the start of the fade-out.
            ticksInCurrentCycle -= FlyInDurationTicks;
            if (ticksInCurrentCycle < SettledDurationTicks)
            {
                return new MonoStationDetailFrame(lineIndex, MonoStationDetailPhase.Settled, ticksInCurrentCycle);
            }

            return new MonoStationDetailFrame(lineIndex, MonoStationDetailPhase.FadeOut, ticksInCurrentCycle - SettledDurationTicks);
        }

        /// <summary>
        /// Picks the horizontal position for a detail line in the given frame. originX removes the
        /// text margin that GetSettledX adds back, so a settled line sits exactly at desiredX. A
        /// negative, infinite or NaN line width is treated as zero so the fade-out distance stays
        /// finite.
        /// </summary>
        internal static float GetLineX(float canvasWidth, float desiredX, float lineWidth, MonoStationDetailFrame frame)
        {
            var originX = desiredX - MonoStatusAnimationPolicy.HorizontalTextMargin;
            var normalizedLineWidth = FiniteValueHelper.IsFinite(lineWidth) ? Math.Max(0, lineWidth) : 0;
            return frame.Phase switch
            {
                MonoStationDetailPhase.FlyIn => MonoStatusAnimationPolicy.GetFlyInX(
                    Math.Max(0, canvasWidth),
                    originX,
                    frame.TicksInPhase,
                    FlyInDurationTicks),
                MonoStationDetailPhase.FadeOut => MonoStatusAnimationPolicy.GetFadeOutX(
                    originX,
                    normalizedLineWidth,
                    frame.TicksInPhase,
                    FadeOutDurationTicks),
                _ => MonoStatusAnimationPolicy.GetSettledX(originX)
            };
        }
    }

    /// <summary>
    /// Easing positions for text entering from the right edge and leaving past the left edge, all
    /// offset by a one-unit text margin.
    /// </summary>
    internal static class MonoStatusAnimationPolicy
    {
        internal const float HorizontalTextMargin = 1.0f;

        internal static float GetSettledX(float originX)
        {
            return originX + HorizontalTextMargin;
        }

        /// <summary>
        /// Eases out from canvasWidth + margin with a change of originX - canvasWidth, so the curve
        /// ends at originX + margin, the same X that GetSettledX gives. For a 160-wide canvas and
        /// origin 4 it starts at 161 and settles at 5.
        /// </summary>
        internal static float GetFlyInX(float canvasWidth, float originX, long ticksInScene, long duration)
        {
            var progress = ClampTicks(ticksInScene, duration);
            return EasingFunctions.EaseOutQuad(progress, canvasWidth + HorizontalTextMargin, originX - canvasWidth, duration);
        }

        /// <summary>
        /// Eases in from the settled X with a change of -originX - 2 - textWidth, so it ends at
        /// margin - 2 - textWidth. With margin 1 and width 30 that is -31, one unit past the point
        /// where the text's right edge leaves the canvas.
        /// </summary>
        internal static float GetFadeOutX(float originX, float textWidth, long ticksInScene, long duration)
        {
            var progress = ClampTicks(ticksInScene, duration);
            return EasingFunctions.EaseInQuad(progress, originX + HorizontalTextMargin, -originX - 2 - textWidth, duration);
        }

        /// <summary>
        /// Keeps the ticks within 0..duration, so positions before the phase starts or after it
        /// ends stay at the curve's endpoints.
        /// </summary>
        private static long ClampTicks(long ticksInScene, long duration)
        {
            return Math.Clamp(ticksInScene, 0, duration);
        }
    }

    /// <summary>
    /// Lays out four equal text rows inside the canvas, inset horizontally and kept clear of a
    /// strip at the bottom.
    /// </summary>
    internal static class MonoTelemetryLayoutPolicy
    {
        internal const int RowCount = 4;
        internal const float HorizontalPadding = 2.0f;
        internal const float BottomControlMargin = 3.0f;
        internal const float TextSize = 8.0f;

        /// <summary>
        /// Negative sizes count as zero. A 160 by 43 canvas gives bounds at x 2 with width 156 and
        /// height 40, and a row height of 10. A canvas 1 wide clamps the left edge to 1 and the
        /// width to 0 instead of going negative.
        /// </summary>
        internal static MonoTelemetryLayout Measure(float canvasWidth, float canvasHeight)
        {
            var usableWidth = Math.Max(0, canvasWidth);
            var usableHeight = Math.Max(0, canvasHeight);
            var bounds = new RectangleF(
                Math.Min(usableWidth, HorizontalPadding),
                0,
                Math.Max(0, usableWidth - HorizontalPadding * 2.0f),
                Math.Min(usableHeight, Math.Max(0, usableHeight - BottomControlMargin)));

            return new MonoTelemetryLayout(bounds, bounds.Height / RowCount);
        }
    }

    /// <summary>
    /// Immutable result of Measure; it is recomputed whenever the display size changes rather than
    /// adjusted.
    /// </summary>
    internal readonly struct MonoTelemetryLayout
    {
        internal MonoTelemetryLayout(RectangleF textBounds, float rowHeight)
        {
            TextBounds = textBounds;
            RowHeight = rowHeight;
        }

        internal RectangleF TextBounds { get; }
        internal float RowHeight { get; }
        internal float TextWidth => TextBounds.Width;

        /// <summary>
        /// Row n starts n row heights below the top of the text bounds, so with a row height of 10
        /// row 2 spans y 20 to 30. Indexes outside the four rows throw.
        /// </summary>
        internal RectangleF GetRowBounds(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= MonoTelemetryLayoutPolicy.RowCount)
            {
                throw new ArgumentOutOfRangeException(nameof(rowIndex));
            }

            return new RectangleF(TextBounds.Left, TextBounds.Top + rowIndex * RowHeight, TextBounds.Width, RowHeight);
        }
    }

    /// <summary>
    /// Dedicated monochrome view of the motion telemetry values.
    /// </summary>
    public class MotionTelemetryScreen : MonoScreen
    {
        public const string NAME = "Telemetry";

        private DisplayText summaryText;
        private DisplayText ratesText;
        private DisplayText linearText;
        private DisplayText attitudeText;
        /// <summary>
        /// Measured from the display size in the constructor and on resize. ReplaceText reads its
        /// width and row height, so it must be set before any text is built.
        /// </summary>
        private MonoTelemetryLayout monoLayout;
        /// <summary>
        /// Compact key of the presentation the current texts were built from, used to skip
        /// rebuilding when nothing changed.
        /// </summary>
        private string lastPresentationKey;

        public MotionTelemetryScreen(Display display)
            : base(NAME, display)
        {
            monoLayout = MonoTelemetryLayoutPolicy.Measure(display.Width, display.Height);
            RebuildFromStatus(force: true);
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        /// <summary>
        /// A new size changes the fitted widths, so the texts are rebuilt even when the status key
        /// is unchanged.
        /// </summary>
        public override void HandleResize()
        {
            base.HandleResize();
            monoLayout = MonoTelemetryLayoutPolicy.Measure(Display.Width, Display.Height);
            RebuildFromStatus(force: true);
        }

        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            // The status is formatted on every frame, but the texts are rebuilt only when the
            // compact key differs from the last one.
            RebuildFromStatus(force: false);

            // Each text is drawn at the top-left of its own row; a null text leaves that row
            // blank.
            var brush = Display.GetBrush(EliteBrush.Black);
            if (summaryText != null)
            {
                var rowBounds = monoLayout.GetRowBounds(0);
                summaryText.Draw(new Vector2(rowBounds.Left, rowBounds.Top), brush);
            }
            if (ratesText != null)
            {
                var rowBounds = monoLayout.GetRowBounds(1);
                ratesText.Draw(new Vector2(rowBounds.Left, rowBounds.Top), brush);
            }
            if (linearText != null)
            {
                var rowBounds = monoLayout.GetRowBounds(2);
                linearText.Draw(new Vector2(rowBounds.Left, rowBounds.Top), brush);
            }
            if (attitudeText != null)
            {
                var rowBounds = monoLayout.GetRowBounds(3);
                attitudeText.Draw(new Vector2(rowBounds.Left, rowBounds.Top), brush);
            }
        }

        /// <summary>
        /// force bypasses the key comparison. The constructor and HandleResize need it because the
        /// layout changed while the status may not have.
        /// </summary>
        private void RebuildFromStatus(bool force)
        {
            var presentation = MotionTelemetryFormatter.Build(ScreenManager.StatusManager);
            if (!force && string.Equals(lastPresentationKey, presentation.CompactKey, StringComparison.Ordinal))
            {
                return;
            }

            ReplaceText(ref summaryText, presentation.CompactSummaryLine);
            ReplaceText(ref ratesText, presentation.CompactRatesLine);
            ReplaceText(ref linearText, presentation.CompactLinearLine);
            ReplaceText(ref attitudeText, presentation.CompactAttitudeLine);
            // The key is stored only after all four texts are replaced, so a rebuild interrupted
            // by an exception is retried on the next frame.
            lastPresentationKey = presentation.CompactKey;
        }

        /// <summary>
        /// Disposes the previous text before building its replacement. It then shortens the string
        /// to the row width in the compact font, lays it out without wrapping inside one row, and
        /// applies the numeric font runs to the fitted string rather than the original.
        /// </summary>
        private void ReplaceText(ref DisplayText field, string text)
        {
            field?.Dispose();
            var fittedText = DisplayTextFitting.FitToWidth(Display, MonoFontPolicy.GetFont(MonoFontRole.Compact), MonoTelemetryLayoutPolicy.TextSize, text, monoLayout.TextWidth);
            field = Display.CreateTextNoWrap(MonoFontPolicy.GetFont(MonoFontRole.Compact), MonoTelemetryLayoutPolicy.TextSize, fittedText, monoLayout.TextWidth, monoLayout.RowHeight);
            MonoFontPolicy.ApplyNumericRuns(field, fittedText);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                summaryText?.Dispose();
                ratesText?.Dispose();
                linearText?.Dispose();
                attitudeText?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Dedicated monochrome detail view for an inline RSS/factional headline.
    /// </summary>
    public class RssItemScreen : MonoScreen<RssItemScreenOptions>
    {
        private DisplayText _titleLayout;
        private DisplayText _textLayout;
        private float _titleHeight;
        private float _textHeight;
        private long scrollStart;
        private long scrollDurationTicks;
        private bool scrollStarted;
        private bool isSingleScreen;
        /// <summary>
        /// Name of the screen that opened this item. It is taken from the options on activation and
        /// resolved to a return target on Ok or after the automatic timeout.
        /// </summary>
        private string tickerScreenName;
        /// <summary>
        /// Dwell time after the scroll ends before returning automatically, expressed in TimeSpan
        /// ticks.
        /// </summary>
        private static readonly long FiveSeconds = 5 * TimeSpan.TicksPerSecond;
        private Vector2 endPosition = Vector2.Zero;
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private static readonly System.Globalization.CultureInfo english = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        /// <summary>
        /// Speech currently queued for this screen. It is set back to null when its task completes
        /// or when activation or deactivation cancels it, and while it is non-null the screen does
        /// not return automatically.
        /// </summary>
        private SpeechMessage currentlyReading;

        public RssItemScreen(Display display)
            : base("RssItem", display)
        {
            this.OnActivated += Screen_OnActivated;
            this.OnDeactivated += Screen_OnDeactivated;
        }

        protected override RssItemScreenOptions CreateDefaultOptions()
        {
            return new RssItemScreenOptions();
        }

        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            if (e.Button == CalbeliaButtons.Ok)
            {
                this.ScreenManager.SwitchScreen(this.Display, RssItemScreenOptions.ResolveReturnScreenName(tickerScreenName));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds both text layouts at the content width with unbounded height, so their measured
        /// heights drive the scroll. It also resets the scroll so the next draw measures it afresh,
        /// and starts reading the item aloud unless audio is muted. Missing options or a missing
        /// item show a placeholder instead of failing.
        /// </summary>
        private void Screen_OnActivated(object sender, EventArgs e)
        {
            var options = Options;
            var rssItem = options?.Item ?? new RssItem() { Title = "Oops", Text = "Error..." };
            tickerScreenName = options?.ScreenName;
            var contentBounds = MonoRssLayoutPolicy.GetContentBounds(Display.Width, Display.Height);

            _titleLayout = Display.CreateText(
                MonoFontPolicy.GetFont(MonoFontRole.Compact),
                FontSize.Mono,
                rssItem.Title,
                contentBounds.Width,
                float.MaxValue);
            _textLayout = Display.CreateText(
                MonoFontPolicy.GetFont(MonoFontRole.Compact),
                FontSize.Mono,
                rssItem.Text,
                contentBounds.Width,
                float.MaxValue);

            _titleHeight = _titleLayout.Metrics.Height;
            _textHeight = _textLayout.Metrics.Height;
            scrollStarted = false;
            scrollStart = 0;
            scrollDurationTicks = 0;

            // A reading still in progress from an earlier item is cancelled and the token source
            // replaced, since a cancelled source cannot be reused for the new reading.
            if (currentlyReading != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource = new CancellationTokenSource();
                currentlyReading = null;
            }

            if (!this.ScreenManager.AudioProvider.IsMuted)
            {
                var reading = currentlyReading = new LiteralSpeechMessage($"{rssItem.Title}\n\n{rssItem.Text}");
                // The reading ends when its speech task does (spoken, failed or dropped); a newer
                // item's reading is left alone.
                this.ScreenManager.SpaceTrafficManager.AddShipChatter(reading, cancellationTokenSource.Token)
                    .ContinueWith(_ => Interlocked.CompareExchange(ref currentlyReading, null, reading)).FireAndForget();
            }
            else
            {
                currentlyReading = null;
            }
        }

        /// <summary>
        /// Writes title, text, two-letter language and return screen name in that fixed order,
        /// which DeserializeOptions reads back by position. No options or no item yields null.
        /// </summary>
        protected override IEnumerable<string> SerializeOptions()
        {
            if (Options != null && Options.Item != null)
                return new[]
                {
                    Options.Item.Title,
                    Options.Item.Text,
                    Options.Item.Language.TwoLetterISOLanguageName ?? "en",
                    Options.ScreenName
                };
            else
                return null;
        }

        /// <summary>
        /// Accepts exactly four values, in the order SerializeOptions writes them; anything else
        /// gives null. The language entry is passed to GetCultureInfo, which throws for a culture
        /// name it does not recognize.
        /// </summary>
        protected override RssItemScreenOptions DeserializeOptions(IEnumerable<string> serializedOptions)
        {
            if (serializedOptions == null)
                return null;

            var opts = serializedOptions.ToArray();
            if (opts.Length != 4)
                return null;

            return new RssItemScreenOptions()
            {
                Item = new RssReader.RssItem()
                {
                    Title = opts[0],
                    Text = opts[1],
                    Language = System.Globalization.CultureInfo.GetCultureInfo(opts[2])
                },
                ScreenName = opts[3]
            };
        }

        /// <summary>
        /// Resets the scroll so a later activation measures it again, cancels any reading, and
        /// disposes both layouts, which Screen_OnActivated rebuilds.
        /// </summary>
        private void Screen_OnDeactivated(object sender, EventArgs e)
        {
            endPosition = Vector2.Zero;
            scrollStart = 0;
            scrollDurationTicks = 0;
            scrollStarted = false;

            if (currentlyReading != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource = new CancellationTokenSource();
                currentlyReading = null;
            }

            _textLayout?.Dispose();
            _titleLayout?.Dispose();
        }

        /// <summary>
        /// The first frame after activation fixes the scroll: its start tick, its end position, and
        /// a duration from the item height, the display height and a factor of 4. Later frames
        /// place the text between the top-left start and that end by the scroll progress. Once the
        /// reading has finished, the screen returns to its ticker five seconds after the scroll
        /// ends.
        /// </summary>
        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            if (!scrollStarted)
            {
                var startBounds = MonoRssLayoutPolicy.GetContentBounds(Display.Width, Display.Height);
                var scrollMetrics = MonoRssItemScrollPolicy.Measure(_titleHeight, _textHeight, Display.Height, startPosition.Y);
                isSingleScreen = scrollMetrics.IsSingleScreen;
                var left = startPosition.X + startBounds.Left;
                endPosition = new Vector2(left, scrollMetrics.GetEndY(startPosition.Y));
                scrollStart = ticks;
                scrollDurationTicks = MonoRssItemScrollPolicy.GetDurationTicks(scrollMetrics.ItemHeight, Display.Height, 4);
                scrollStarted = true;
            }
            // Progress comes from the ticks since the scroll began and the measured duration; a
            // single-screen item ignores it and stays at its start position.
            var position = MonoContentLayoutPolicy.GetScrollProgress(ticks - scrollStart, scrollDurationTicks);

            // While speech is still running, the screen stays open even after the scroll and dwell
            // time have passed.
            if (currentlyReading == null)
            {
                if (ticks >= scrollStart + scrollDurationTicks + FiveSeconds)
                {
                    this.ScreenManager.SwitchScreen(this.Display, RssItemScreenOptions.ResolveReturnScreenName(tickerScreenName));
                }
            }

            var contentBounds = MonoRssLayoutPolicy.GetContentBounds(Display.Width, Display.Height);

            var startleft = new Vector2(startPosition.X + contentBounds.Left, startPosition.Y);
            var coord = isSingleScreen ? startleft : Vector2.Lerp(startleft, endPosition, position);
            // Snaps the drawing position to whole pixels, so successive frames move the text in
            // whole steps.
            coord.X = Convert.ToInt32(coord.X);
            coord.Y = Convert.ToInt32(coord.Y);

            var brush = Display.GetBrush(EliteBrush.Black);
            _titleLayout.Draw(coord, brush);
            // The body starts 5 units below the title's measured height.
            coord.Y += _titleHeight + 5;
            _textLayout.Draw(coord, brush);

            // The borders are filled after the text, so they cover any text that scrolls under the
            // frame edges.
            var frameGeometry = MonoRssLayoutPolicy.GetFrameGeometry(Display.Width, Display.Height);
            Display.RenderTarget.FillRectangle((RawRectangleF)frameGeometry.LeftBorder, brush);
            Display.RenderTarget.FillRectangle((RawRectangleF)frameGeometry.RightBorder, brush);
        }

        /// <summary>
        /// Unhooks the activation handlers, cancels any pending speech before disposing its token
        /// source, and releases the layouts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.OnActivated -= Screen_OnActivated;
                this.OnDeactivated -= Screen_OnDeactivated;

                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                _textLayout?.Dispose();
                _titleLayout?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Full-screen RSS ticker for one feed, refreshed on activation when stale and every five
    /// minutes while shown. Ok hands the ticker's active animation to the screen manager.
    /// </summary>
    public class RssTickerScreen : MonoScreen
    {
        public const string NAME_PREFIX = "RssTickerScreen:";
        private readonly ITicker ticker;
        private DateTime lastUpdate;
        private readonly System.Timers.Timer updateTimer;

        public RssTickerScreen(Display display, string name, string feedUrl) : this(display, name, new Uri(feedUrl))
        {
        }

        public RssTickerScreen(Display display, string name, Uri feedUrl)
            : base(NAME_PREFIX + name, display)
        {
            {
                // Each ticker item gets a third of the display width.
                var itemWidth = display.Width * 0.33f;
                var separator = FontAwesome.rss_square;

                // Feeds hosted under that domain use its alien icon as the item separator instead
                // of the generic RSS square.
                if (feedUrl.Host.EndsWith("reddit.com", StringComparison.OrdinalIgnoreCase))
                {
                    separator = FontAwesome.reddit_alien;
                }

                ticker = new RssTicker(feedUrl, itemWidth, item => new RssTickerAnimation(display, item, 8, FontSize.Small, FontSize.ExtraSmall, separator, true)
                {
                    IconBrush = display.GetBrush(EliteBrush.Black),
                    TitleBrush = display.GetBrush(EliteBrush.Black),
                    DateBrush = display.GetBrush(EliteBrush.Black)
                }, this.ScreenManager)
                {
                    IsActive = true
                };
            }

            // Fires every 300,000 ms, that is five minutes, matching the staleness check in
            // RssTickerScreen_OnActivated.
            updateTimer = new System.Timers.Timer(5 * 60 * 1000);
            // Each elapsed event awaits UpdateFeeds, whose catch logs feed errors instead of
            // letting them leave the handler.
            updateTimer.Elapsed += async (s, e) => await UpdateFeeds();

            this.OnActivated += RssTickerScreen_OnActivated;
            this.OnDeactivated += RssTickerScreen_OnDeactivated;
        }

        protected override object CreateDefaultOptions()
        {
            return null;
        }

        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            switch (e.Button)
            {
                case CalbeliaButtons.Ok:
                    ActivateItem();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the ticker has no active animation.
        /// </summary>
        private void ActivateItem()
        {
            ticker.ActiveAnimation?.Activate(this.ScreenManager);
        }

        protected override void DrawScreen(Vector2 startPosition, long ticks)
        {
            ticker.Draw(startPosition, ticks, false, Vector2.Zero);
        }

        /// <summary>
        /// Stops refreshing and pauses the ticker while another screen is shown.
        /// </summary>
        private void RssTickerScreen_OnDeactivated(object sender, EventArgs e)
        {
            updateTimer.Stop();
            ticker.Pause();
        }

        /// <summary>
        /// lastUpdate starts at DateTime.MinValue, so the first activation always fetches; later
        /// ones fetch only when the last fetch began more than five minutes ago. The fetch is
        /// awaited before the timer starts, so the timer's first tick comes five minutes after the
        /// fetch.
        /// </summary>
        private async void RssTickerScreen_OnActivated(object sender, EventArgs e)
        {
            ticker.IsActive = true;
            if (lastUpdate.AddMinutes(5) < DateTime.Now)
            {
                await UpdateFeeds();
            }
            updateTimer.Start();
            return;
        }

        private async Task UpdateFeeds()
        {
            // The time is recorded before fetching, so a failed fetch still counts as an update
            // and is not retried until the next timer tick or stale activation.
            lastUpdate = DateTime.Now;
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

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                updateTimer.Dispose();
                ticker.Dispose();
            }

            base.Dispose(disposing);
        }

    }

    /// <summary>
    /// Menu base that shows its commands two per page, keeps one selected with wrap-around
    /// movement, and draws a page counter when there is more than one page.
    /// </summary>
    public abstract class SelectorScreen<TOptions> : MonoScreen<TOptions>, ISelectorScreen where TOptions : class
    {
        private MenuCommand[] options;
        private int page;
        private int totalPages;
        private readonly int pageSize;
        private readonly float verticalDistance;
        private readonly Object pageLock = new Object();

        private DisplayText pageNumberText;
        private bool disposedValue;

        protected SelectorScreen(string title, Display display) : base(title, display)
        {
            pageSize = 2;
            verticalDistance = 0;

            // Options are created lazily on the first activation. The handler removes itself, so
            // later activations keep the current list and selection.
            this.OnActivated += OnFirstActivation;
        }

        private void OnFirstActivation(object sender, EventArgs e)
        {
            this.OnActivated -= OnFirstActivation;
            UpdateOptions(CreateOptions());
        }

        protected abstract IEnumerable<MenuCommand> CreateOptions();

        public IEnumerable<MenuCommand> MenuCommands { get => options; set => UpdateOptions(value); }
        /// <summary>
        /// Null when there are no options or the index is out of range, for example -1 after an
        /// empty list.
        /// </summary>
        public MenuCommand SelectedItem { get => options != null && SelectedItemIndex >= 0 && SelectedItemIndex < options.Length ? options[SelectedItemIndex] : null; }
        public int SelectedItemIndex { get; private set; }
        public int PageSize => pageSize;

        /// <summary>
        /// Replaces the list, invalidates each item's layout, clamps the previous selection into
        /// range, and derives the page and page count. With index 5 and three new options the
        /// selection becomes 2 on page 1 of 2. An empty list leaves the index at -1 and one page.
        /// </summary>
        public void UpdateOptions(IEnumerable<MenuCommand> newOptions)
        {
            options = newOptions?.ToArray() ?? Array.Empty<MenuCommand>();
            if (options != null)
            {
                foreach (var item in options)
                {
                    item?.InvalidateLayout();
                }
            }
            SelectedItemIndex = Math.Min(options.Length - 1, SelectedItemIndex);
            if (options.Length != 0)
            {
                SelectedItemIndex = Math.Max(0, SelectedItemIndex);
                options[SelectedItemIndex].IsSelected = true;
                page = (SelectedItemIndex / pageSize);
            }
            // Five options give (4 / 2) + 1 = 3 pages; because integer division truncates toward
            // zero, an empty list gives 1.
            if (options.Length == pageSize)
                totalPages = 1;
            else
                totalPages = ((options.Length - 1) / pageSize) + 1;

            CreatePageNumber();

            Display.RequestRedraw();
        }

        /// <summary>
        /// The selected command sees each button first and can consume it. Otherwise Up and Down
        /// move the selection, Ok activates it, and Cancel goes to the overridable handler.
        /// </summary>
        public override bool OnButton(CalbeliaButtonEventArgs e)
        {
            if (SelectedItem != null && SelectedItem.OnButton(e.Button))
                return true;

            switch (e.Button)
            {
                case CalbeliaButtons.Down:
                    ChangeSelection(1);
                    return true;

                case CalbeliaButtons.Up:
                    ChangeSelection(-1);
                    return true;

                case CalbeliaButtons.Ok:
                    ActivateSelectedItem();
                    return true;

                case CalbeliaButtons.Cancel:
                    return HandleCancelButton();
            }

            return false;
        }

        /// <summary>
        /// By default Cancel is reported as unhandled; subclasses override this to consume it.
        /// </summary>
        protected virtual bool HandleCancelButton()
        {
            return false;
        }

        public void ActivateSelectedItem()
        {
            if (options.Length != 0)
            {
                options[SelectedItemIndex].Activate();
            }
        }

        /// <summary>
        /// Moves by delta with a single wrap: past the end goes to the first item and before the
        /// start goes to the last, not modulo the count. With five options, index 4 plus 1 gives 0
        /// on page 0, and index 0 minus 1 gives 4 on page 2.
        /// </summary>
        public void ChangeSelection(int delta)
        {
            if (options.Length == 0)
                return;

            var oldIndex = SelectedItemIndex;
            var oldPage = page;

            // Clears the old item's mark before the new one is set.
            if (SelectedItemIndex < options.Length)
                options[SelectedItemIndex].IsSelected = false;

            SelectedItemIndex += delta;

            if (SelectedItemIndex < 0)
            {
                SelectedItemIndex = options.Length - 1;
            }
            else if (SelectedItemIndex >= options.Length)
            {
                SelectedItemIndex = 0;
            }

            options[SelectedItemIndex].IsSelected = true;

            if (totalPages > 1)
            {
                // The page counter text is rebuilt only when the page actually changes.
                var newPage = Math.Min(totalPages, SelectedItemIndex / pageSize);
                if (newPage != page)
                {
                    page = newPage;
                    CreatePageNumber();
                }
            }
            else
            {
                page = 0;
            }

            // A move that lands on the same item and page, such as a delta of zero, skips the
            // redraw.
            if (oldIndex != SelectedItemIndex || oldPage != page)
                Display.RequestRedraw();
        }

        /// <summary>
        /// Converts the target index into a delta for ChangeSelection, so an out-of-range index
        /// wraps once instead of failing. Select(7) with five options from index 0 lands on 0.
        /// </summary>
        public void Select(int index)
        {
            var delta = index - SelectedItemIndex;
            ChangeSelection(delta);
        }

        /// <summary>
        /// Computes the delta to the last index; with no options, ChangeSelection returns at once.
        /// </summary>
        public void SelectLast()
        {
            var delta = options.Length - 1 - SelectedItemIndex;
            ChangeSelection(delta);
        }

        /// <summary>
        /// Holds pageLock while swapping the counter text, so DrawScreen, which takes the same
        /// lock, cannot draw a text that is being disposed. Zero-based page 1 of 3 shows as 2 / 3
        /// in the numeric font.
        /// </summary>
        private void CreatePageNumber()
        {
            lock (pageLock)
            {
                pageNumberText?.Dispose();

                var pageNumber = string.Format(CultureInfo.InvariantCulture, "{0} / {1}", page + 1, totalPages);

                pageNumberText = Display.CreateText(MonoFontPolicy.GetFont(MonoFontRole.Numeric), FontSize.Mono, pageNumber);
            }
        }

        /// <summary>
        /// Draws the current page's commands top to bottom. Each one is placed below the previous
        /// item's bounding-box height plus the spacing, rounded to a whole pixel; on page 1 with
        /// five options that means indexes 2 and 3.
        /// </summary>
        protected override void DrawScreen(Vector2 vector, long ticks)
        {
            if (options == null)
                return;

            var min = page * pageSize;
            // With a single page, every option is drawn, whatever the page size.
            var max = totalPages == 1 ? options.Length : Math.Min(options.Length, (page + 1) * pageSize);

            for (int i = min; i < max; i++)
            {
                var item = options[i];
                item.Draw(vector, ticks, Display.Width, false, false);
                vector.Y = (float)Math.Round(vector.Y + item.BoundingBox.Height + verticalDistance);
            }

            if (totalPages > 1)
            {
                lock (pageLock)
                {
                    // The counter sits 2 units in from the bottom-right corner, offset by its own
                    // measured size.
                    pageNumberText.Draw(new Vector2(Display.Width - pageNumberText.Metrics.Width - 2, Display.Height - pageNumberText.Metrics.Height - 2), Display.GetBrush(EliteBrush.Black));
                }
            }
        }

        /// <summary>
        /// Base disposal runs first; disposedValue then makes sure that repeated calls release the
        /// page counter only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposedValue)
            {
                if (disposing)
                {
                    pageNumberText?.Dispose();
                }
                disposedValue = true;
            }
        }
    }
}
