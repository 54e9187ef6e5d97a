/*
 * Draws the footer strip of the display: a song title, a navigation route made of separately
 * colored text segments, and route summary and last-fuel-stop lines that callers position
 * themselves. New data arrives through SetSongTitle and SetNavRoute, which is also called from the
 * status manager's route event; both dispose the old text layouts and build new ones. The render
 * methods then draw those layouts each frame from an app tick count. On a VR display text is
 * trimmed with an ellipsis and drawn still. Otherwise the song scrolls back and forth and the
 * route scrolls as repeated copies, with the song shown first and the route taking over later.
 */
using System;
using System.Collections.Generic;
using EliteG19s;
using EliteG19s.Animations;
using EliteG19s.Screens.Status;
using static EliteG19s.Screens.StatusScreen;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Owns every DisplayText layout and every brush it stores, so Dispose must run to release them
    /// and to detach from the status manager event.
    /// </summary>
    public class FooterTickerManager : IDisposable
    {
        /// <summary>
        /// The route moves left by NavScrollSpeed times elapsed seconds: after 3 s the offset is
        /// 150 px.
        /// </summary>
        private const float NavScrollSpeed = 50f; // pixels per second
        private const float NavGap = 50f;          // gap between repetitions
        private readonly Display _display;

        // Song ticker
        private DisplayText _songLayout;
        /// <summary>
        /// Only created on non-VR displays, and only for a non-empty title while the song ticker is
        /// enabled; it draws _songLayout and must be dropped whenever that layout is disposed.
        /// </summary>
        private EliteG19s.Animations.ScrollingTickerScene _songScene;
        private string _currentSongTitle;
        /// <summary>
        /// Start of the current title, used for the 5-second static window and as the scroll
        /// scene's start.
        /// </summary>
        private long _songStartTicks;
        /// <summary>
        /// Picks the static path: ellipsis-fitted layouts and no scrolling.
        /// </summary>
        private bool IsVrDisplay => _display is VRDisplay;

        // Nav route summary ticker
        private DisplayText _summaryLayout;
        private DisplayText _lastFuelStopLayout;
        /// <summary>
        /// Passed by ref to ScrollHelper.PingPongHorizontal, which keeps the ping-pong phase in
        /// these fields between frames.
        /// </summary>
        private long _summaryScrollStartTicks;
        private long _lastFuelScrollStartTicks;
        private bool _summaryScrollDirection = true; // true = right→left (from right edge to left edge till we show full title)
        private bool _lastFuelScrollDirection = true; // true = right→left (from right edge to left edge till we show full title)

        // Navigation Route ticker
        private readonly List<DisplayText> _navSegments = new List<DisplayText>();
        /// <summary>
        /// Parallel to _navSegments: index i in each list describes the same segment, and all of
        /// them are filled together in SetNavRoute. The render code falls back to a blue brush and
        /// zero padding or offset when a list is shorter.
        /// </summary>
        private readonly List<Brush> _navSegmentBrushes = new List<Brush>();
        private readonly List<bool> _navSegmentIsArrow = new List<bool>();
        private readonly List<float> _navSegmentPadLeft = new List<float>();
        private readonly List<float> _navSegmentPadRight = new List<float>();
        private readonly List<float> _navSegmentYOffset = new List<float>();
        /// <summary>
        /// Width of one full copy of the route as reported by the segment builder; NavGap is added
        /// to it to get the spacing between repeated copies.
        /// </summary>
        private float _navTextWidth;
        private long _navStartTicks;
        /// <summary>
        /// Kept so HandleRenderTargetRecreated can rebuild the layouts from the same data.
        /// </summary>
        private NavRouteAnalysis _lastNavRouteAnalysis;

        public FooterTickerManager(Display display)
        {
            _display = display ?? throw new ArgumentNullException(nameof(display));

            // Subscribe to nav route analysis updates from the status manager
            var sm = _display.ScreenManager?.StatusManager;
            // The handler is attached only if a status manager exists when this object is built.
            if (sm != null)
            {
                sm.OnNavRouteAnalysisUpdated += StatusManager_OnNavRouteAnalysisUpdated;
            }
        }

        /// <summary>
        /// The event carries no time, so the current app ticks become the route's scroll start and
        /// the route scrolls from offset zero again.
        /// </summary>
        private void StatusManager_OnNavRouteAnalysisUpdated(object sender, NavRouteAnalysis analysis)
        {
            // Record the app start timestamp for scrolling sync
            long ticks = EliteG19s.Utilities.TimeProvider.NowToAppTicks();
            SetNavRoute(analysis, ticks);
        }

        /// <summary>
        /// Replaces the song layout and scroll scene. It returns early when the title is unchanged,
        /// so callers may pass the same title every frame.
        /// </summary>
        public void SetSongTitle(string title, long ticks)
        {
        // Ignore no-op updates so static footers do not clear and recreate identical song layouts every frame.
        if (title == _currentSongTitle) return;

        // Clear previous layout/scene and reinitialize start ticks
        _songLayout?.Dispose();
        _songLayout = null;
        // The scene draws the disposed layout, so it is cleared too; nothing is drawn until a new
        // pair is built.
        _songScene = null;

            _currentSongTitle = title;
            // The title and start time are stored even when the ticker is disabled, so the
            // equality check above still skips repeated calls.
            _songStartTicks = ticks;

        // Comparing with false means a missing screen manager, options or music section leaves the
        // ticker enabled; only an explicit false disables it.
        if (_display.ScreenManager?.Options?.Music?.EnableSongTicker == false)
        {
            _display.RequestRedraw();
            return;
        }

            // Create layout and ping-pong scroll scene
            if (!string.IsNullOrEmpty(title))
            {
                // VR gets a layout already cut to the display width, so no scene is needed.
                if (IsVrDisplay)
                {
                    _songLayout = CreateStaticFooterLayout(title, FontSize.Medium);
                }
                else
                {
                    _songLayout = _display.CreateText(EliteFont.Sintony, FontSize.Medium, title,
                        float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
                    // Falls back to a normal speed of 1.0 when there is no audio provider.
                    double footerScrollSpeedMultiplier = _display.ScreenManager?.AudioProvider?.FooterScrollSpeedMultiplier ?? 1.0;
                    _songScene = new EliteG19s.Animations.ScrollingTickerScene(_display, _songLayout,
                        EliteG19s.Animations.ScrollMode.PingPong,
                        ticks, footerScrollSpeedMultiplier);
                }
            }
            // Ensure the overlay updates when the footer changes
            _display.RequestRedraw();
        }

        /// <summary>
        /// The cached analysis and start ticks are set right away, and the rest of the rebuild runs
        /// through _display.ExecuteSynchronized. Every old segment, brush and text layout is
        /// disposed before new ones are created.
        /// </summary>
        public void SetNavRoute(NavRouteAnalysis analysis, long ticks)
        {
            // analysis cached too
            _lastNavRouteAnalysis = analysis;
            _navStartTicks = ticks;
            _display.ExecuteSynchronized(() =>
            {
                // Clear previous segments
                foreach (var s in _navSegments)
                {
                    // Dispose errors are swallowed so one failing segment does not stop the rest
                    // of the cleanup.
                    try { s.Dispose(); } catch {} 
                }
                _navSegments.Clear();

                foreach (var b in _navSegmentBrushes)
                {
                    try { b.Dispose(); } catch {} 
                }
                _navSegmentBrushes.Clear();
                _navSegmentIsArrow.Clear();
                _navSegmentPadLeft.Clear();
                _navSegmentPadRight.Clear();
                _navSegmentYOffset.Clear();
                _navTextWidth = 0;

                // Dispose summary and fuel-stop layouts
                try { _summaryLayout?.Dispose(); } catch {} 
                _summaryLayout = null;
                try { _lastFuelStopLayout?.Dispose(); } catch {} 
                _lastFuelStopLayout = null;
                // The fuel-stop line restarts its ping-pong from the first direction for the new
                // text.
                _lastFuelScrollStartTicks = 0;
                _lastFuelScrollDirection = true;

                // If the builder gives null or no segments, every list stays empty and the summary
                // and fuel layouts stay null. HasNavRoute is then false and the route, summary and
                // fuel render methods draw nothing.
                var navSegments = NavRouteSegmentBuilder.Build(_display, analysis);
                if (navSegments != null && navSegments.Segments.Count > 0)
                {
                    // Expects each of the builder's parallel lists to hold at least Segments.Count
                    // entries.
                    for (int i = 0; i < navSegments.Segments.Count; i++)
                    {
                        _navSegments.Add(navSegments.Segments[i]);
                        _navSegmentBrushes.Add(navSegments.Brushes[i]);
                        _navSegmentIsArrow.Add(navSegments.IsArrow[i]);
                        _navSegmentPadLeft.Add(navSegments.PadLeft[i]);
                        _navSegmentPadRight.Add(navSegments.PadRight[i]);
                        _navSegmentYOffset.Add(navSegments.YOffset[i]);
                    }
                    _navTextWidth = navSegments.TotalWidth;

                    // Create summary and last fuel stop layouts
                    _summaryLayout = IsVrDisplay
                        ? CreateStaticFooterLayout(analysis.GetRouteSummaryText(), FontSize.Small)
                        : _display.CreateText(EliteFont.Sintony, FontSize.Small, analysis.GetRouteSummaryText(),
                            float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);

                    string fuelStopText = analysis.GetLastFuelStopText();
                    _lastFuelStopLayout = IsVrDisplay
                        ? CreateStaticFooterLayout(fuelStopText, FontSize.Small)
                        : _display.CreateText(EliteFont.Sintony, FontSize.Small, fuelStopText,
                            float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);
                }
                // Runs even for an empty route, so a cleared footer is shown.
                _display.RequestRedraw();
            });
        }

        public bool HasNavRoute => _navSegments != null && _navSegments.Count > 0;
        /// <summary>
        /// A song title counts as long only when its measured width is greater than the display
        /// width.
        /// </summary>
        internal bool HasAnimatedContent => ShouldAnimateContent(
            IsVrDisplay,
            HasNavRoute,
            _songLayout != null && _songLayout.Metrics.Width > _display.Width);

        /// <summary>
        /// VR never animates: (true, true, true) gives false. On other displays either a route or a
        /// long title is enough: (false, true, false) gives true.
        /// </summary>
        internal static bool ShouldAnimateContent(bool isVrDisplay, bool hasNavRoute, bool hasLongSongTitle)
        {
            return !isVrDisplay && (hasNavRoute || hasLongSongTitle);
        }

        /// <summary>
        /// Passes the old _navStartTicks rather than now, so the route scroll keeps its position
        /// after a device reset instead of jumping back to the start.
        /// </summary>
        public void HandleRenderTargetRecreated()
        {
            SetNavRoute(_lastNavRouteAnalysis, _navStartTicks);
        }

        /// <summary>
        /// Chooses each frame between the song and the route. A title that fits is centered for its
        /// first 5 seconds, or for as long as there is no route. A title that is too wide scrolls
        /// for a while before the route appears. With no song scene the method goes straight to the
        /// route.
        /// </summary>
        public void RenderFooter(IScreen screen, long ticks)
        {
            if (IsVrDisplay)
            {
                RenderStaticFooter(screen, ticks);
                return;
            }

            bool hasNav = _navSegments != null && _navSegments.Count > 0;

            if (_songScene != null && !string.IsNullOrEmpty(_currentSongTitle) && _songLayout != null)
            {
                // App ticks are 10,000,000 per second: 50,000,000 ticks gives 5.0 s.
                double elapsedSec = (ticks - _songStartTicks) / 10000000.0;
                float textWidth = _songLayout.Metrics.Width;
                if (textWidth <= _display.Width)
                {
                    // Static centered for the first seconds, or always when no nav
                    if (elapsedSec < 5 || !hasNav)
                    {
                        // Display 320 wide, title 200 wide: startX = 60, leaving 60 px on each
                        // side.
                        float startX = (_display.Width - textWidth) / 2f;
                        Vector2 pos = new Vector2(startX, _display.Height - _songLayout.Metrics.Height);
                        _songLayout.Draw(pos, _display.GetBrush(EliteBrush.Orange));
                        // Past 5 seconds with a route present, a fitting title is no longer drawn
                        // and the route replaces it.
                        return; // skip nav overlay to avoid overlap
                    }
                }
                else
                {
                    // Scroll the Song ticker, then fall through to render the Nav overlay
                    Vector2 start = new Vector2(0f, _display.Height - _songLayout.Metrics.Height);
                    //arrange scrolling properly at the start
                    elapsedSec = (ticks - _songStartTicks) / 10000000.0; // ticks per second convert Ticks --> seconds


                    // With a route, the song gets two estimated ping-pong periods (12 s when the
                    // estimate falls back to 6 s). Without a route it never hands over.
                    double songEffectiveShowSec = hasNav
                        ? (_songScene?.EstimatedPingPongPeriodSeconds() ?? 6.0) * 2.0
                        : double.MaxValue;
                    if (elapsedSec < songEffectiveShowSec)
                    {
                        // Pins the scene to the title's own start on every frame, so the scroll
                        // phase follows _songStartTicks.
                        _songScene.ResetStart(_songStartTicks);
                        _songScene.Render(start, ticks);
                        return; // don't draw nav overlay yet
                    }
                    // else fall through to draw nav over time
                }
            }

            // Only draw legacy overlay when not on Status screen to avoid duplicate rendering
            var statusScreen = screen as StatusScreen;
            // The route is drawn here only if the screen is not a StatusScreen or has no
            // NavRouteAnimation of its own.
            if (statusScreen == null || statusScreen.NavRouteAnimation == null)
            {
                // Puts the route's top so the first segment's height sits against the bottom edge.
                // With no segments the y value is the display height, but RenderNavRoute then
                // draws nothing.
                RenderNavRoute(new Vector2(0, _display.Height - (_navSegments.Count > 0 ? (_navSegments[0]?.Metrics.Height ?? 0) : 0)), ticks);
            }
        }

        /// <summary>
        /// VR version of RenderFooter: the same 5-second song window, then a still route with no
        /// scrolling.
        /// </summary>
        private void RenderStaticFooter(IScreen screen, long ticks)
        {
            bool hasNav = HasNavRoute;

            if (_songLayout != null && !string.IsNullOrEmpty(_currentSongTitle))
            {
                double elapsedSec = (ticks - _songStartTicks) / 10000000.0;
                if (elapsedSec < 5 || !hasNav)
                {
                    // Ellipsis fitting keeps the width within the display, so startX is not
                    // negative.
                    float startX = (_display.Width - _songLayout.Metrics.Width) / 2f;
                    _songLayout.Draw(new Vector2(startX, _display.Height - _songLayout.Metrics.Height),
                        _display.GetBrush(EliteBrush.Orange));
                    return;
                }
            }

            var statusScreen = screen as StatusScreen;
            if (statusScreen == null || statusScreen.NavRouteAnimation == null)
            {
                RenderStaticNavRoute(new Vector2(0, _display.Height - (_navSegments.Count > 0 ? (_navSegments[0]?.Metrics.Height ?? 0) : 0)));
            }
        }

        /// <summary>
        /// Draws a single copy of the route from origin.X going right, with no scrolling or
        /// repeats; segments past the right edge are cut off.
        /// </summary>
        private void RenderStaticNavRoute(Vector2 origin)
        {
            if (_navSegments == null || _navSegments.Count == 0) return;

            float x = origin.X;
            for (int i = 0; i < _navSegments.Count; i++)
            {
                var seg = _navSegments[i];
                float padLeft = i < (_navSegmentPadLeft?.Count ?? 0) ? _navSegmentPadLeft[i] : 0f;
                float padRight = i < (_navSegmentPadRight?.Count ?? 0) ? _navSegmentPadRight[i] : 0f;
                float yOffset = i < (_navSegmentYOffset?.Count ?? 0) ? _navSegmentYOffset[i] : 0f;
                float actualX = x + padLeft;
                float segWidth = seg?.Metrics.Width ?? 0f;

                float start = actualX;
                float end = start + segWidth + padRight;
                // Draws only segments whose span, including right padding, overlaps the display.
                if (end >= 0f && start <= _display.Width && seg != null && seg.Layout != null)
                {
                    Brush br = i < _navSegmentBrushes.Count ? _navSegmentBrushes[i] : _display.GetBrush(EliteBrush.Blue);
                    seg.Draw(new Vector2(actualX, origin.Y + yOffset), br);
                }

                x += padLeft + segWidth + padRight;
                // Stops once the pen is past the right edge, because no later segment can be
                // visible.
                if (x > _display.Width) break;
            }
        }

        /// <summary>
        /// Trims the text and measures it without wrapping; if it is wider than the display, the
        /// layout is rebuilt from an ellipsis-shortened copy. The width is at least 1 so a
        /// zero-width display still gives a positive limit.
        /// </summary>
        private DisplayText CreateStaticFooterLayout(string value, FontSize fontSize)
        {
            string text = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            float availableWidth = Math.Max(1f, _display.Width);
            var layout = _display.CreateTextNoWrap(EliteFont.Sintony, fontSize, text,
                float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading);

            if (layout.Metrics.Width <= availableWidth)
            {
                return layout;
            }

            // The too-wide probe layout is released before its replacement is built.
            layout.Dispose();
            return _display.CreateTextNoWrap(EliteFont.Sintony, fontSize, CreateFooterEllipsisText(text, fontSize, availableWidth),
                float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment .Leading);
        }

        /// <summary>
        /// Binary search on prefix length for the longest prefix plus an ellipsis that fits, which
        /// assumes width grows with length. Length 10: mid 5 fits (best 5), mid 8 too wide, mid 6
        /// fits (best 6), mid 7 too wide, so the result is 6. Each step builds and disposes one
        /// probe layout.
        /// </summary>
        private string CreateFooterEllipsisText(string value, FontSize fontSize, float availableWidth)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            int low = 0;
            int high = value.Length;
            int best = 0;

            while (low <= high)
            {
                int mid = low + (high - low) / 2;
                // A length of 0 probes the ellipsis alone; TrimEnd keeps a cut at a space from
                // leaving a gap before the ellipsis.
                string candidate = mid <= 0 ? "…" : value.Substring(0, mid).TrimEnd() + "…";
                using (var probe = _display.CreateTextNoWrap(EliteFont.Sintony, fontSize, candidate,
                    float.MaxValue, float.MaxValue, SharpDX.DirectWrite.TextAlignment.Leading))
                {
                    if (probe.Metrics.Width <= availableWidth)
                    {
                        best = mid;
                        low = mid + 1;
                    }
                    else
                    {
                        high = mid - 1;
                    }
                }
            }

            // If no prefix fits, only the ellipsis is returned, even if the ellipsis itself is
            // wider than the limit.
            return best > 0 ? value.Substring(0, best).TrimEnd() + "…" : "…";
        }

        /// <summary>
        /// Tiles copies of the route every _navTextWidth + NavGap pixels and shifts them left over
        /// time. By default the first copy starts at the display center; with alignStart it starts
        /// at x = 0.
        /// </summary>
        public void RenderNavRoute(Vector2 origin, long appTicks, bool alignStart = false)
        {
            if (IsVrDisplay)
            {
                RenderStaticNavRoute(origin);
                return;
            }

            if (_navSegments == null || _navSegments.Count == 0) return;

            // 30,000,000 ticks gives elapsed 3 s, so offset = 150 px.
            float elapsed = (appTicks - _navStartTicks) / 10000000f;
            float offset = NavScrollSpeed * elapsed;

            // When aligning to start, ignore centering offset so list starts at the left
            float centerOffset = alignStart ? 0f : _display.Width / 2f;

            // Start repeated layout so at least one copy is visible (start container at left offscreen)
            float startX = centerOffset - offset;

            // Route 400 px wide plus a 50 px gap gives copies every 450 px; a zero-width route
            // with no gap returns here instead of looping forever.
            float interval = _navTextWidth + NavGap; // spacing between render positions
            if (interval <= 0) return;

            // Align xStart so a render appears just left/at left edge offscreen
            float xStart = startX % interval;
            // C# % keeps the sign of the left operand. Width 320 after 3 s: startX = 160 - 150 =
            // 10, and 10 % 450 = 10 > 0, so xStart becomes -440. A startX of -500 gives -50, which
            // stays as it is. Either way the first copy starts at or left of x = 0.
            if (xStart > 0) xStart -= interval;

            // Draw repeated renders across the display
            for (float x = xStart; x < _display.Width; x += interval)
            {
                // Skips copies that end before the left edge.
                if (x + _navTextWidth > 0)
                {
                    float pen = x;
                    for (int i = 0; i < _navSegments.Count; i++)
                    {
                        var seg = _navSegments[i];
                        var br = i < _navSegmentBrushes.Count ? _navSegmentBrushes[i] : _display.GetBrush(EliteBrush.Blue);
                        float padLeft = i < _navSegmentPadLeft.Count ? _navSegmentPadLeft[i] : 0f;
                        float padRight = i < _navSegmentPadRight.Count ? _navSegmentPadRight[i] : 0f;
                        float yOffset = i < _navSegmentYOffset.Count ? _navSegmentYOffset[i] : 0f;

                        float actualX = pen + padLeft;
                        float segWidth = seg?.Metrics.Width ?? 0f;

                        // Determine segment visible extents
                        float leftEdge = actualX; // where text starts (after left padding)
                        float rightEdge = leftEdge + segWidth + padRight; // include right padding in extent

                        // Skip if fully offscreen to the left
                        if (rightEdge < 0)
                        {
                            // The pen still advances past a hidden segment so later segments keep
                            // their positions.
                            pen += padLeft + segWidth + padRight;
                            continue;
                        }

                        // Stop drawing if off to the right
                        if (leftEdge > _display.Width) break;

                        // origin.X is added only when drawing; the visibility checks above use pen
                        // positions without it.
                        if (seg != null && seg.Layout != null && br != null)
                        {
                            // Rely on canvas clipping to crop partially visible segments
                            seg.Draw(new Vector2(leftEdge + origin.X, origin.Y + yOffset), br);
                        }

                        // Advance pen by left padding + segment width + right padding
                        pen += padLeft + segWidth + padRight;
                    }
                }
            }
        }

        /// <summary>
        /// VR draws the summary at the given point. Elsewhere it scrolls back and forth only when
        /// it is wider than the display, and otherwise stays at vector.X.
        /// </summary>
        internal void RenderNavRouteSummary(Vector2 vector, long appTicks)
        {
            if (_summaryLayout != null)
            {
                if (IsVrDisplay)
                {
                    _summaryLayout.Draw(vector, _display.GetBrush(EliteBrush.Orange));
                    return;
                }

                // Calculate scrolling offset using ping-pong oscillation
                float textWidth = _summaryLayout.Metrics.Width;
                float displayWidth = _display.Width;
                float scrollX = vector.X;

                if (textWidth > displayWidth)
                {
                    scrollX = EliteG19s.Utilities.ScrollHelper.PingPongHorizontal(
                        textWidth, displayWidth, appTicks, ref _summaryScrollStartTicks, ref _summaryScrollDirection);
                }

                var pos = new Vector2(scrollX, vector.Y);
                _summaryLayout.Draw(pos, _display.GetBrush(EliteBrush.Orange));
            }
        }

        /// <summary>
        /// Returns the drawn line's height so callers can stack lines below it; returns 0 when
        /// there is no route layout.
        /// </summary>
        internal float RenderLastFuelStop(Vector2 vector, long appTicks)
        {
            if (_lastFuelStopLayout == null) return 0;
            if (IsVrDisplay)
            {
                _lastFuelStopLayout.Draw(vector, _display.GetBrush(EliteBrush.LightBlue));
                return _lastFuelStopLayout.Metrics.Height;
            }

            // Calculate scrolling offset using ping-pong oscillation
            float textWidth = _lastFuelStopLayout.Metrics.Width;
            float displayWidth = _display.Width;
            float scrollX = vector.X;

            if (textWidth > displayWidth)
            {
                scrollX = EliteG19s.Utilities.ScrollHelper.PingPongHorizontal(
                    textWidth, displayWidth, appTicks, ref _lastFuelScrollStartTicks, ref _lastFuelScrollDirection);
            }

            var pos = new Vector2(scrollX, vector.Y);
            _lastFuelStopLayout.Draw(pos, _display.GetBrush(EliteBrush.LightBlue));
            return _lastFuelStopLayout.Metrics.Height;
        }

        /// <summary>
        /// Releases layouts, segments and brushes, swallowing errors so one failing dispose does
        /// not block the rest, then detaches from the route event.
        /// </summary>
        public void Dispose()
        {
            try { _songLayout?.Dispose(); } catch {} 
            try { _summaryLayout?.Dispose(); } catch {} 
            try { _lastFuelStopLayout?.Dispose(); } catch {} 

            if (_navSegments != null)
            {
                foreach (var s in _navSegments)
                {
                    try { s.Dispose(); } catch {} 
                }
                _navSegments.Clear();
            }

            if (_navSegmentBrushes != null)
            {
                foreach (var b in _navSegmentBrushes)
                {
                    try { b.Dispose(); } catch {} 
                }
                _navSegmentBrushes.Clear();
            }

            try
            {
                var sm = _display.ScreenManager?.StatusManager;
                if (sm != null)
                    sm.OnNavRouteAnalysisUpdated -= StatusManager_OnNavRouteAnalysisUpdated;
            }
            catch {} 

            // Tells the GC that no finalizer needs to run for this object.
            GC.SuppressFinalize(this);
        }
    }
}
