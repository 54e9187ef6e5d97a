/*
 * Abstract base for screens that share a header (clock, date, volume readout and status icons), a
 * footer, a list of running animations and optional keyboard-selectable buttons. Draw brackets
 * each frame with BeginDraw/EndDraw and calls DrawScreen(ticks, vector), which renders full-screen
 * animations or the subclass content, then the other animations, then the header and footer. The
 * animation list is shared across callers and guarded by _animationsLock. Mouse and Calbelia
 * button events go first to animations, then to the running display message, then to the buttons,
 * and last to the base class. DrawHeader rebuilds the cached volume position, header metrics and
 * tooltip targets on every frame, and header clicks and mouse moves reuse them.
 */
using EliteG19s.Animations;
using EliteG19s.Fonts;
using EliteG19s.Properties;
using EliteG19s.Screens.Buttons;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace EliteG19s.Screens
{
    /// <summary>
    /// Implements IVrRedrawActivityProvider by asking for continuous redraws while any animation is
    /// queued or while the subclass asks for them.
    /// </summary>
    public abstract class RegularScreen<TOptions> : Screen<TOptions>, IVrRedrawActivityProvider where TOptions : class
    {
        /// <summary>
        /// Name passed to FindMenu when the volume readout is clicked; if no menu with this name is
        /// found, the menu is still opened but not switched.
        /// </summary>
        private const string VolumeSettingsMenuName = "Volume Settings…";
        /// <summary>
        /// Set to 5,000,000 in the constructor; it is the blink period for the danger icons and the
        /// length of one transmission-icon frame.
        /// </summary>
        private readonly long ticksPerHalfSecond;
        /// <summary>
        /// Three frame lengths, so the transmission icon cycles through three frames.
        /// </summary>
        private readonly long totalTransmissionAnimLength;
        /// <summary>
        /// Rebuilt by CreateDateLayout whenever the day or year changes; MeasureHeader reads its
        /// height, so it must exist before HeaderHeight is first read.
        /// </summary>
        private DisplayText? dateLayout;

        private DisplayText? footerLayout;

        private bool footerAnimDirection = true;
        private readonly DisplayText scLayout;
        private readonly DisplayText hamburgerLayout;
        private readonly DisplayText openMenuLayout;
        private readonly DisplayText closeMenuLayout;
        private readonly DisplayText udpConnectedLayout;
        private readonly DisplayText telemetryConnectedLayout;
        private readonly DisplayText headerVolumeDecreaseLayout;
        private readonly DisplayText headerVolumeIncreaseLayout;

        /// <summary>
        /// Index map: 0–9 and 10–19 are the same digit glyphs (clock uses the first run, volume the
        /// second), 20 is ':', 21–23 are the volume off/down/up icons and 24 is '-'.
        /// </summary>
        private readonly DisplayText[] numberLayouts;
        /// <summary>
        /// Date of the current dateLayout; DrawHeader compares against it to decide when to
        /// rebuild.
        /// </summary>
        private DateTime lastDate;
        private string? currentSongTitle;
        private long footerScrollAnimStartTicks;
        private float footerAnimDuration;
        /// <summary>
        /// Width of the volume readout: icon width, a 2-px gap, then three digit widths.
        /// </summary>
        private readonly float volumeWidth;
        /// <summary>
        /// Tooltip targets built by the last DrawHeader; each is null when its element was not
        /// drawn, so hover tests skip hidden items.
        /// </summary>
        private TooltipTarget? udpTooltipTarget;
        private TooltipTarget? telemetryTooltipTarget;
        private TooltipTarget? volumeTooltipTarget;
        private TooltipTarget? volumeDecreaseTooltipTarget;
        private TooltipTarget? volumeIncreaseTooltipTarget;
        /// <summary>
        /// Zero means not measured yet; HeaderHeight fills it on first read.
        /// </summary>
        private float headerHeight;
        private bool disposedValue;
        /// <summary>
        /// Index into Buttons of the keyboard-highlighted button, or -1 for none.
        /// </summary>
        private int highlightedButton = -1;
        /// <summary>
        /// X of the volume readout as last drawn, -1 until the first DrawHeader; header clicks
        /// hit-test against this so they match what is on screen.
        /// </summary>
        private float _cachedVolX = -1f;

        /// <summary>
        /// Guarded by _animationsLock. Draw and cleanup take snapshots and dispose outside the
        /// lock, but the mouse and button handlers call into animations while holding it.
        /// </summary>
        private readonly List<DisplayAnimation> _animations = new();
        private readonly object _animationsLock = new();

        /// <summary>
        /// Non-short-circuit '&amp;' on two bools gives the same result as '&amp;&amp;'; the icon
        /// appears only when telemetry is enabled and there is still room left of the volume
        /// cluster.
        /// </summary>
        internal static bool ShouldShowTelemetryIcon(bool isTelemetryEnabled, bool hasHeaderSpace)
        {
            return isTelemetryEnabled & hasHeaderSpace;
        }

        /// <summary>
        /// When true, DrawScreen skips both DrawHeader and DrawFooter.
        /// </summary>
        protected bool SuppressHeaderAndFooter { get; set; } = false;

        /// <summary>
        /// Null until the first AddButton call; every handler checks for null before using it.
        /// </summary>
        protected List<InteractiveButton>? Buttons { get; private set; }

        /// <summary>
        /// Set at the end of each DrawHeader; null until the header has been drawn once.
        /// </summary>
        public HeaderMetrics? LatestHeaderMetrics { get; private set; }

        /// <summary>
        /// Measured lazily from MeasureHeader and cached; if the measurement is 0 it is repeated on
        /// each read.
        /// </summary>
        public float HeaderHeight
        {
            get
            {
                if (headerHeight == 0)
                {
                    headerHeight = MeasureHeader().Height;
                }

                return headerHeight;
            }
        }

        /// <summary>
        /// Handles clicks inside the header band only while the menu is closed. The click is
        /// hit-tested against the volume readout and its -/+ buttons; decrease and increase change
        /// the media volume, a hit on the readout opens the volume menu, and anything else returns
        /// false. Exceptions are traced and the click is reported as not handled.
        /// </summary>
        public override bool HandleHeaderClick(int x, int y)
        {
            try
            {
                if (y < HeaderHeight && y >= 0 && !Display.IsShowMenu)
                {
                    var date = GetEliteDate();
                    // Before the first header draw there is no cached position, so it is computed
                    // from the current time and date widths in the same way DrawHeader would.
                    var volX = _cachedVolX >= 0f ? _cachedVolX : CalculateVolumeXForDate(date);
                    var metrics = CreateHeaderMetrics(volX);
                    switch (HeaderVolumeInteractions.HitTest(metrics.Volume, metrics.VolumeDecrease, metrics.VolumeIncrease, HeaderHeight, x, y))
                    {
                        case HeaderVolumeAction.DecreaseMediaVolume:
                            ScreenManager.VolumeDown();
                            return true;
                        case HeaderVolumeAction.IncreaseMediaVolume:
                            ScreenManager.VolumeUp();
                            return true;
                        case HeaderVolumeAction.OpenMenu:
                            ShowVolumeSettingsMenu();
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }

            return false;
        }

        protected RegularScreen(string name, Display display)
            : base(name, display)
        {
            // 25 slots; see the index map on the field.
            numberLayouts = new DisplayText[25];
            var numericFont = MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Numeric, EliteFont.Telegrama);
            // Two identical runs of digits 0–9, stored at 0–9 and 10–19; pos = j + i * 10, so
            // digit 7 of the second run lands at 17.
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    int pos = j + i * 10;
                    var fontsize = FontSize.Small;
                    numberLayouts[pos] = Display.CreateText(
                        numericFont,
                        fontsize,
                        j.ToString(CultureInfo.InvariantCulture),
                        float.MaxValue,
                        float.MaxValue);
                }
            }
            // Colon separator used between hours, minutes and seconds.
            numberLayouts[20] = Display.CreateText(numericFont, FontSize.Small, ":", float.MaxValue, float.MaxValue);
            numberLayouts[21] = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.volume_off.AsString(), float.MaxValue, float.MaxValue);
            numberLayouts[22] = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.volume_down.AsString(), float.MaxValue, float.MaxValue);
            numberLayouts[23] = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.volume_up.AsString(), float.MaxValue, float.MaxValue);
            numberLayouts[24] = Display.CreateText(numericFont, FontSize.Small, "-", float.MaxValue, float.MaxValue);
            // Uses the volume_up icon width for the icon slot. Example: icon 14 px and digit 8 px
            // give 14 + 2 + 3 × 8 = 40 px.
            volumeWidth = numberLayouts[23].Metrics.Width + 2 + 3 * numberLayouts[10].Metrics.Width;

            // Must run before anything reads HeaderHeight, since MeasureHeader dereferences
            // dateLayout.
            CreateDateLayout(GetEliteDate());

            scLayout = Display.CreateText(
                MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps),
                FontSize.ExtraSmall,
                "SC",
                float.MaxValue,
                float.MaxValue);
            hamburgerLayout = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.navicon.AsString(), float.MaxValue, float.MaxValue);
            openMenuLayout = Display.CreateText(
                MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps),
                FontSize.Small,
                Resources.OpenMenu,
                float.MaxValue,
                float.MaxValue);
            closeMenuLayout = Display.CreateText(
                MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.EuroCaps),
                FontSize.Small,
                Resources.CloseMenu,
                float.MaxValue,
                float.MaxValue);
            udpConnectedLayout = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.share_alt.AsString(), float.MaxValue, float.MaxValue);
            telemetryConnectedLayout = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.dashboard.AsString(), float.MaxValue, float.MaxValue);
            headerVolumeDecreaseLayout = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.minus.AsString(), float.MaxValue, float.MaxValue);
            headerVolumeIncreaseLayout = Display.CreateText(EliteFont.FontAwesome, FontSize.Small, FontAwesome.plus.AsString(), float.MaxValue, float.MaxValue);

            // 5,000,000 ticks per blink period; totalTransmissionAnimLength becomes 15,000,000.
            ticksPerHalfSecond = (long)5.0e6;
            totalTransmissionAnimLength = ticksPerHalfSecond * 3;
            // Starts the pointer just outside the display so nothing counts as hovered until the
            // first mouse move; ResetMouseLocationOutside uses the same point.
            CurrentMouseLocation = new Point(Display.Width + 1, Display.Height + 1);
        }

        protected Point CurrentMouseLocation { get; private set; }

        /// <summary>
        /// Read under the lock because other threads may add or remove animations.
        /// </summary>
        public int AnimationCount
        {
            get
            {
                lock (_animationsLock)
                {
                    return _animations.Count;
                }
            }
        }

        protected virtual bool RequiresContinuousRedrawForScreen => false;

        protected virtual TimeSpan? RedrawIntervalForScreen => null;

        /// <summary>
        /// True while any animation is queued, even a stopped one that has not yet been removed.
        /// </summary>
        bool IVrRedrawActivityProvider.RequiresContinuousRedraw => AnimationCount > 0 || RequiresContinuousRedrawForScreen;

        TimeSpan? IVrRedrawActivityProvider.RedrawInterval => RedrawIntervalForScreen;

        /// <summary>
        /// Appends without starting the animation and without checking for duplicates; ignored when
        /// animations are suppressed. SetAnimation is the variant that starts it and avoids
        /// duplicates.
        /// </summary>
        public void AddAnimation(DisplayAnimation animation)
        {
            if (IsAnimationsSuppressed)
            {
                return;
            }

            lock (_animationsLock)
            {
                _animations.Add(animation);
            }
        }

        /// <summary>
        /// Stops every animation but keeps reusable ones undisposed so they can be added again;
        /// only Dispose passes disposeReusable: true.
        /// </summary>
        public void ClearAnimations()
        {
            ClearAnimations(disposeReusable: false);
        }

        /// <summary>
        /// Takes a snapshot and empties the list under the lock, then stops and disposes outside
        /// it; with an empty list it returns without touching anything.
        /// </summary>
        private void ClearAnimations(bool disposeReusable)
        {
            DisplayAnimation[] animations;
            lock (_animationsLock)
            {
                if (_animations.Count == 0)
                {
                    return;
                }

                animations = _animations.ToArray();
                _animations.Clear();
            }

            foreach (var anim in animations)
            {
                anim.StopRunning();
                if (disposeReusable || !anim.IsReusable)
                {
                    anim.Dispose();
                }
            }
        }


        /// <summary>
        /// Disposes the animation even if it is reusable, but only when it was actually in the
        /// list, so a second call for the same instance does nothing.
        /// </summary>
        public void RemoveAnimation(DisplayAnimation anim)
        {
            bool removed;
            lock (_animationsLock)
            {
                removed = _animations.Remove(anim);
            }

            if (removed)
            {
                anim.StopRunning();
                anim.Dispose();
            }
        }

        /// <summary>
        /// Removes every animation that has stopped; non-reusable ones are disposed after the lock
        /// is released.
        /// </summary>
        public void CheckAnimations()
        {
            DisplayAnimation[] toremove;
            lock (_animationsLock)
            {
                toremove = _animations.Where(a => !a.IsRunning).ToArray();
                foreach (var anim in toremove)
                {
                    _animations.Remove(anim);
                }
            }

            foreach (var anim in toremove)
            {
                if (!anim.IsReusable)
                {
                    anim.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns a list copy, so callers can enumerate it while the live list changes.
        /// </summary>
        public IEnumerable<TAnimation> FindAnimation<TAnimation>() where TAnimation : DisplayAnimation
        {
            lock (_animationsLock)
            {
                // The matches are copied under the lock, so the caller enumerates a snapshot
                // rather than the live list.
                return _animations.OfType<TAnimation>().ToList();
            }
        }

        /// <summary>
        /// Replaces all queued animations with this one and starts it. Null or suppressed input is
        /// ignored, and an animation already in the list is left running without a restart. C#
        /// locks are re-entrant for the same thread, so ClearAnimations and AddAnimation can take
        /// the lock again inside this block.
        /// </summary>
        public void SetAnimation(DisplayAnimation animation)
        {
            if (animation == null || IsAnimationsSuppressed)
            {
                return;
            }

            lock (_animationsLock)
            {
                if (_animations.Contains(animation))
                {
                    return;
                }

                // Because the new animation is not in the list yet, clearing cannot stop or
                // dispose it; here the stop and dispose calls run while the lock is still held.
                ClearAnimations();
                AddAnimation(animation);
                animation.Start();
            }
        }

        /// <summary>mouse click handler.</summary>
        /// <param name="x">position x.</param>
        /// <param name="y">position of y.</param>
        public override bool HandleMouseClick(int x, int y)
        {
            // Priority order is animations, then the running display message, then buttons, then
            // the base class; the first handler that returns true ends the search. Animation and
            // message handlers run while the animation lock is held.
            lock (_animationsLock)
            {
                foreach (var a in _animations)
                {
                    if (a.HandleMouseClick(x, y))
                    {
                        return true;
                    }
                }

                if (Display.Message != null && Display.Message.IsRunning)
                {
                    if (Display.Message.HandleMouseClick(x, y))
                    {
                        return true;
                    }
                }
            }
            if (Buttons != null)
            {
                for (int i = 0; i < Buttons.Count; i++)
                {
                    if (Buttons[i].IsHit(x, y))
                    {
                        // A mouse click drops the keyboard highlight before the button's own
                        // handler runs.
                        SetHighlightIndex(-1);
                        Buttons[i].HandleClick();
                        return true;
                    }
                }
            }

            return base.HandleMouseClick(x, y);
        }

        /// <summary>
        /// Non-left buttons return false at once without reaching the base handler.
        /// </summary>
        public override bool HandleMouseDown(System.Windows.Forms.MouseButtons button, System.Drawing.Point location)
        {
            if (button != System.Windows.Forms.MouseButtons.Left) return false;

            lock (_animationsLock)
            {
                foreach (var a in _animations)
                {
                    if (a.HandleMouseDown(location.X, location.Y))
                    {
                        return true;
                    }
                }

                if (Display.Message != null && Display.Message.IsRunning)
                {
                    if (Display.Message.HandleMouseDown(location.X, location.Y))
                    {
                        return true;
                    }
                }
            }

            return base.HandleMouseDown(button, location);
        }

        public override bool HandleMouseUp(System.Windows.Forms.MouseButtons button, System.Drawing.Point location)
        {
            if (button != System.Windows.Forms.MouseButtons.Left) return false;

            lock (_animationsLock)
            {
                foreach (var a in _animations)
                {
                    if (a.HandleMouseUp(location.X, location.Y))
                    {
                        return true;
                    }
                }

                if (Display.Message != null && Display.Message.IsRunning)
                {
                    if (Display.Message.HandleMouseUp(location.X, location.Y))
                    {
                        return true;
                    }
                }
            }

            return base.HandleMouseUp(button, location);
        }

        /// <summary>
        /// Unlike the down and up handlers, wheel events are not filtered by button.
        /// </summary>
        public override bool HandleMouseWheel(int delta, System.Drawing.Point location, System.Windows.Forms.Keys modifiers)
        {
            lock (_animationsLock)
            {
                foreach (var a in _animations)
                {
                    if (a.HandleMouseWheel(delta, location, modifiers))
                    {
                        return true;
                    }
                }

                if (Display.Message != null && Display.Message.IsRunning)
                {
                    if (Display.Message.HandleMouseWheel(delta, location, modifiers))
                    {
                        return true;
                    }
                }
            }

            return base.HandleMouseWheel(delta, location, modifiers);
        }

        /// <summary>
        /// Stores the pointer for DrawHeader's hover logic, updates the header tooltip from the
        /// targets of the last frame, and notifies every button (none can stop the others). Only an
        /// animation can consume the move; otherwise it returns false without calling the base
        /// class.
        /// </summary>
        public override bool HandleMouseMove(System.Drawing.Point location, System.Windows.Forms.MouseButtons buttons)
        {
            CurrentMouseLocation = new Point(location.X, location.Y);
            UpdateHeaderTooltip(location);
            if (Buttons != null)
            {
                foreach (var button in Buttons)
                {
                    button.OnMouseOver(location.X, location.Y, buttons);
                }
            }
            lock (_animationsLock)
            {
                foreach (var anim in _animations)
                {
                    if (anim.HandleMouseMove(location))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Animations get the key first. Up and Down move the highlight and Ok clicks the
        /// highlighted button, but only when at least one button is visible; other keys are not
        /// consumed.
        /// </summary>
        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            lock (_animationsLock)
            {
                foreach (var anim in _animations)
                {
                    if (anim.OnButton(args.Button))
                    {
                        return true;
                    }
                }
            }
            if (Buttons != null && Buttons.Any(b => b.IsVisible))
            {
                switch (args.Button)
                {
                    case Calbelia.CalbeliaButtons.Up:
                        ChangeHighlight(-1);
                        return true;
                    case Calbelia.CalbeliaButtons.Down:
                        ChangeHighlight(1);
                        return true;
                    case Calbelia.CalbeliaButtons.Ok:
                        ActivateButton();
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips the frame after disposal or when there is no live render target. EndDraw sits in
        /// finally so every BeginDraw is paired even when drawing throws, and exceptions are traced
        /// instead of propagated.
        /// </summary>
        public override void Draw(long ticks)
        {
            if (disposedValue || Display.RenderTarget == null || Display.RenderTarget.IsDisposed)
            {
                return;
            }

            BeginDraw();
            try
            {
                // Screen content starts 5 px below the header band.
                var vector = new Vector2(0, HeaderHeight + 5);
                DrawScreen(ticks, vector);
                if (Buttons != null)
                {
                    foreach (var button in Buttons)
                    {
                        button.Draw();
                    }
                }

                // Rendered after the buttons so tooltips overlay them.
                Display.TooltipPresenter.Render();
            }
            catch (Exception ex)
            {
                Trace.TraceError(@"Error in RegularScreen.Draw: " + ex.Message);
                Trace.TraceInformation(ex.ToString());
            }
            finally
            {
                EndDraw();
            }
        }

        /// <summary>
        /// Renders one frame from a snapshot of the animation list. Each non-full-screen
        /// animation's Render returns the position for the next one, so they stack from the content
        /// start downward. An animation found stopped is removed after its last render. Removal is
        /// rechecked under the lock, so only the caller that actually removed it disposes it. The
        /// header and footer are drawn last, over content and animations, unless
        /// SuppressHeaderAndFooter is set.
        /// </summary>
        public void DrawScreen(long ticks, Vector2 vector)
        {
            DisplayAnimation[] animations;
            lock (_animationsLock)
            {
                animations = _animations.ToArray();
            }

            // Fullscreen takeover: if any animation is FullScreen, draw ONLY it and skip the normal screen + header + footer.
            bool hasFullScreenOverlay = false;
            foreach (var a in animations)
            {
                if (a.IsFullScreen)
                {
                    a.Render(vector, ticks);
                    hasFullScreenOverlay = true;
                }
            }

            if (!hasFullScreenOverlay)
            {
                // Subclass content is drawn only when no full-screen animation was rendered.
                DrawScreen(vector, ticks);
            }

            foreach (var anim in animations)
            {
                if (!anim.IsFullScreen)
                {
                    vector = anim.Render(vector, ticks);
                }

                if (!anim.IsRunning)
                {
                    bool removed;
                    lock (_animationsLock)
                    {
                        removed = _animations.Remove(anim);
                    }

                    if (removed && !anim.IsReusable)
                    {
                        anim.Dispose();
                    }
                }
            }

            if (!SuppressHeaderAndFooter && Display.RenderTarget != null &&
                !Display.RenderTarget.IsDisposed)
            {
                DrawHeader(ticks);
                DrawFooter(ticks);
            }
        }

        /// <summary>
        /// Sealed and empty so subclasses implement the Vector2 overload instead; Draw never calls
        /// this one.
        /// </summary>
        public sealed override void DrawScreen(long ticks)
        {
        }

        /// <summary>
        /// Game time is UTC; otherwise local time is used.
        /// </summary>
        private DateTime GetEliteDate()
        {
            return ScreenManager.Options.IsUseGameTime ? DateTime.UtcNow : DateTime.Now;
        }

        /// <summary>
        /// Disposes the old layout before building the new one. In game-time mode the year is
        /// shifted by 1286, so a UTC date in 2024 shows as 3310; otherwise the real year is shown.
        /// On mono displays numeric runs get the numeric font.
        /// </summary>
        private void CreateDateLayout(DateTime date)
        {
            dateLayout?.Dispose();

            string dateStr;
            if (ScreenManager.Options.IsUseGameTime)
            {
                dateStr = date.ToString("d MMM ", CultureInfo.InvariantCulture) + (date.Year + 1286).ToString();
            }
            else
            {
                dateStr = date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            }

            dateLayout = Display.CreateText(
                MonoFontPolicy.Select(Display.IsMono, MonoFontRole.Compact, EliteFont.Telegrama),
                FontSize.Small,
                dateStr,
                float.MaxValue,
                float.MaxValue);
            if (Display.IsMono)
            {
                MonoFontPolicy.ApplyNumericRuns(dateLayout, dateStr);
            }
            lastDate = date;
        }

        /// <summary>
        /// Default header height is the date text height plus 6 px; subclasses may override it, and
        /// HeaderHeight caches the result.
        /// </summary>
        protected virtual Size2F MeasureHeader()
        {
            return new Size2F(Display.Width, dateLayout!.Metrics.Height + 6);
        }

        /// <summary>
        /// Draws the header and refreshes the header state for this frame. The clock or menu label
        /// is on the left, the date on the right and the volume readout centred; status icons are
        /// placed leftward and rightward from the volume cluster while space remains. Tooltip
        /// targets, LatestHeaderMetrics and _cachedVolX are rebuilt here, and the hover tooltip is
        /// refreshed at the end.
        /// </summary>
        protected virtual void DrawHeader(long ticks)
        {
            if (Display.RenderTarget == null || Display.RenderTarget.IsDisposed || BackgroundBrush == null || BackgroundBrush.IsDisposed)
            {
                return;
            }

            // Working copies: each is either reused or replaced below, and at the end the fields
            // keep only those for elements drawn this frame.
            var currentTooltipTarget = udpTooltipTarget;
            var currentTelemetryTooltipTarget = telemetryTooltipTarget;
            var currentVolumeTooltipTarget = volumeTooltipTarget;
            var currentVolumeDecreaseTooltipTarget = volumeDecreaseTooltipTarget;
            var currentVolumeIncreaseTooltipTarget = volumeIncreaseTooltipTarget;
            bool showTooltip = false;
            bool showTelemetryTooltip = false;
            bool showVolumeTooltip = false;
            bool showVolumeDecreaseTooltip = false;
            bool showVolumeIncreaseTooltip = false;
            var orangeBrush = Display.GetBrush(EliteBrush.Orange);
            var now = GetEliteDate();
            // Rebuilds the date text only when the day or year differs from the last build.
            if (now.Day != lastDate.Day || now.Year != lastDate.Year)
            {
                CreateDateLayout(now);
            }

            Display.RenderTarget.FillRectangle(new RectangleF(0, 0, Display.Width, HeaderHeight), BackgroundBrush);
            // The taller of the date and digit glyphs sets the text row; the orange baseline is
            // drawn 4 px below it.
            var textHeight = Math.Max(dateLayout!.Metrics.Height, numberLayouts[0].Metrics.Height);
            var headerBaseLine = textHeight + 4;
            Display.RenderTarget.DrawLine(new Vector2(0, 1), new Vector2(Display.Width, 1), orangeBrush, 1);
            Display.RenderTarget.DrawLine(new Vector2(0, headerBaseLine), new Vector2(Display.Width, headerBaseLine), orangeBrush, 1.5f);

            // Hamburger mode applies only to large displays while the pointer is inside the header
            // band (y strictly above 0); it replaces the clock with the menu label.
            var isShowHamburgerMenu = (Display is LargeDisplay
                && CurrentMouseLocation.Y < HeaderHeight && CurrentMouseLocation.Y > 0);

            var menuLayout = Display.IsShowMenu ? closeMenuLayout : openMenuLayout;

            if (isShowHamburgerMenu)
            {
                hamburgerLayout.Draw(new Vector2(2, 6), Display.GetBrush(EliteBrush.Yellow));
                menuLayout.Draw(new Vector2(hamburgerLayout.Metrics.Width + 7, 4), Display.GetBrush(EliteBrush.Yellow));
            }

            // In hamburger mode the left edge is after the icon and the open-menu label (always
            // the open-menu width); otherwise the clock is drawn from x = 20 and the position
            // after its last digit is returned.
            var startLeftPos = isShowHamburgerMenu ? new Vector2(hamburgerLayout.Metrics.Width + openMenuLayout.Metrics.Width + 10, 4) : DrawTime(new Vector2(20, 4), orangeBrush, now);
            // Date is right-aligned with a 20-px margin.
            var startRightPos = new Vector2(Display.Width - dateLayout.Metrics.Width - 20, 4);
            var headerLabelY = startRightPos.Y + (textHeight - scLayout.Metrics.Height) / 2f;
            dateLayout.Draw(startRightPos, orangeBrush);

            // Displays 320 px wide or less centre the readout between the left content and the
            // date; wider ones centre it on the display. Example: startLeft 90, date at 230,
            // volumeWidth 40 gives (230 − 90 − 40) / 2 + 90 = 140.
            var volX = Display.Width <= 320 ? (startRightPos.X - startLeftPos.X - volumeWidth) / 2f + startLeftPos.X : (Display.Width - volumeWidth) / 2f;
            _cachedVolX = volX;
            var headerMetrics = CreateHeaderMetrics(volX);
            // Hover highlighting is only possible in hamburger mode.
            var mouseOverVolume = isShowHamburgerMenu && HeaderVolumeInteractions.Contains(headerMetrics.Volume, CurrentMouseLocation.X, CurrentMouseLocation.Y);
            var mouseOverDecrease = isShowHamburgerMenu && HeaderVolumeInteractions.Contains(headerMetrics.VolumeDecrease, CurrentMouseLocation.X, CurrentMouseLocation.Y);
            var mouseOverIncrease = isShowHamburgerMenu && HeaderVolumeInteractions.Contains(headerMetrics.VolumeIncrease, CurrentMouseLocation.X, CurrentMouseLocation.Y);
            // Large displays always get a volume tooltip; the -/+ tooltips are added only when the
            // adjust buttons are enabled for this width.
            if (Display is LargeDisplay)
            {
                currentVolumeTooltipTarget = ReuseTooltipTarget(currentVolumeTooltipTarget, Resources.VolumeTooltip, headerMetrics.Volume, TooltipPlacement.Below);
                showVolumeTooltip = true;
                if (HeaderVolumeInteractions.ShouldShowAdjustButtons(isLargeDisplay: true, Display.Width))
                {
                    currentVolumeDecreaseTooltipTarget = ReuseTooltipTarget(currentVolumeDecreaseTooltipTarget, Resources.DecreaseVolumeTooltip, headerMetrics.VolumeDecrease, TooltipPlacement.Below);
                    currentVolumeIncreaseTooltipTarget = ReuseTooltipTarget(currentVolumeIncreaseTooltipTarget, Resources.IncreaseVolumeTooltip, headerMetrics.VolumeIncrease, TooltipPlacement.Below);
                    showVolumeDecreaseTooltip = true;
                    showVolumeIncreaseTooltip = true;
                }
            }

            // Shows the hand cursor over the menu label or any volume control; otherwise it
            // restores the default cursor.
            if (Display is RegularDisplay regularDisplay)
            {
                bool showCursor = isShowHamburgerMenu && (CurrentMouseLocation.X >= 0 && CurrentMouseLocation.X <= hamburgerLayout.Metrics.Width + 7 + menuLayout.Metrics.Width)
                    || mouseOverVolume || mouseOverDecrease || mouseOverIncrease;

                regularDisplay.SetMouseCursor(showCursor ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default);
            }

            var yellowBrush = Display.GetBrush(EliteBrush.Yellow);
            var volBrush = mouseOverVolume ? yellowBrush : orangeBrush;
            DrawVolume(volBrush, volX);
            // The -/+ glyphs are drawn only in hamburger mode, even though their rectangles and
            // tooltips exist whenever the width allows them.
            if (HeaderVolumeInteractions.ShouldShowAdjustButtons(Display is LargeDisplay, Display.Width) && isShowHamburgerMenu)
            {
                DrawHeaderVolumeAdjustButton(headerMetrics.VolumeDecrease, headerVolumeDecreaseLayout, mouseOverDecrease ? yellowBrush : orangeBrush);
                DrawHeaderVolumeAdjustButton(headerMetrics.VolumeIncrease, headerVolumeIncreaseLayout, mouseOverIncrease ? yellowBrush : orangeBrush);
            }

            var statusManager = ScreenManager.StatusManager;
            float iconHeight = startRightPos.Y + (headerBaseLine - 20) / 2;
            // Despite the name, this flag decides only whether the left-edge hamburger glyph is
            // drawn; it is false whenever the ship is in danger or in supercruise outside
            // hamburger mode.
            bool footerCanFit = isShowHamburgerMenu || (!statusManager.IsInDanger && !statusManager.IsInSuperCruise);
            if (!isShowHamburgerMenu)
            {
                if (statusManager.IsInDanger)
                {
                    // Blinks the danger icons: they show for the first 75% of each period.
                    // Example: ticks % 5,000,000 = 3,000,000 gives 0.6 and is shown; 4,000,000
                    // gives 0.8 and is hidden.
                    if ((double)(ticks % ticksPerHalfSecond) / ticksPerHalfSecond < 0.75)
                    {
                        DrawHeaderIcon(IconType.Danger, IconColor.Orange, 2, startRightPos.Y, textHeight);
                        DrawHeaderIcon(IconType.Danger, IconColor.Orange, Display.Width - 18, startRightPos.Y, textHeight);
                        footerCanFit = false;
                    }
                }
                else if (statusManager.IsInSuperCruise)
                {
                    // footerCanFit is always false in this branch, so "SC" is drawn at both edges.
                    if (!footerCanFit)
                    {
                        scLayout.Draw(new Vector2(2, headerLabelY), Display.GetBrush(EliteBrush.Blue));
                    }
                    scLayout.Draw(new Vector2(Display.Width - scLayout.Metrics.Width - 2, headerLabelY), Display.GetBrush(EliteBrush.Blue));
                }

                if (footerCanFit)
                {
                    hamburgerLayout.Draw(new Vector2(2, 6), orangeBrush);
                }
            }

            // Left-side icons are placed from the volume cluster leftward in 16-px steps, each
            // only while its slot still starts right of the left content.
            float iconPosx = headerMetrics.VolumeCluster.Left - 18;
            bool allIconsShow = iconPosx >= 48 + startLeftPos.X + 2;

            if (statusManager.IsLowFuel && iconPosx > startLeftPos.X)
            {
                DrawHeaderIcon(IconType.GasStation, IconColor.Orange, iconPosx, iconHeight);
                iconPosx -= 16;
            }

            if (statusManager.IsLightsOn && iconPosx > startLeftPos.X)
            {
                // The lights icon is centred on the header baseline instead of using iconHeight.
                var iconPosy = (headerBaseLine - 16) / 2;
                DrawHeaderIcon(IconType.Lights, IconColor.Blue, iconPosx, iconPosy);
                iconPosx -= 16;
            }

            if (statusManager.IsSrvHandbrake && iconPosx > startLeftPos.X)
            {
                DrawHeaderIcon(IconType.ParkingBrake, IconColor.Yellow, iconPosx, iconHeight);
                iconPosx -= 16;
            }

            if (statusManager.IsFsdCharging && iconPosx > startLeftPos.X)
            {
                DrawHeaderIcon(IconType.Charging, IconColor.Yellow, iconPosx, iconHeight);
                iconPosx -= 16;
            }

            // The UDP icon is centred in its 16-px slot. It is blue only when the journal watcher
            // is in UDP mode and connected, otherwise red. Its tooltip hit area spans the full
            // header height.
            if (ScreenManager.Options?.UdpJournal?.IsEnabled == true && iconPosx > startLeftPos.X)
            {
                var iconLeft = iconPosx + (16 - udpConnectedLayout.Metrics.Width) / 2f;
                var iconTop = startRightPos.Y + (numberLayouts[0].Metrics.Height - udpConnectedLayout.Metrics.Height) / 2f;
                var journalWatcherManager = ScreenManager.JournalWatcherManager;
                bool udpConnected = journalWatcherManager?.IsUdpMode == true && journalWatcherManager.IsUdpConnected;
                udpConnectedLayout.Draw(new Vector2(iconLeft, iconTop), Display.GetBrush(udpConnected ? EliteBrush.Blue : EliteBrush.Red));
                if (Display is LargeDisplay)
                {
                    currentTooltipTarget = ReuseTooltipTarget(currentTooltipTarget, Resources.UdpTooltip, new RectangleF(iconPosx, 0, 16, HeaderHeight), TooltipPlacement.Below);
                    showTooltip = true;
                }
                iconPosx -= 16;
            }

            var telemetryRunning = ScreenManager.StatusManager.IsMotionTelemetryRunning;
            // Same layout as the UDP icon; blue while motion telemetry is running, red otherwise.
            if (ShouldShowTelemetryIcon(ScreenManager.Options?.MotionTelemetry?.IsEnabled == true, iconPosx > startLeftPos.X))
            {
                var iconLeft = iconPosx + (16 - telemetryConnectedLayout.Metrics.Width) / 2f;
                var iconTop = startRightPos.Y + (numberLayouts[0].Metrics.Height - telemetryConnectedLayout.Metrics.Height) / 2f;
                telemetryConnectedLayout.Draw(new Vector2(iconLeft, iconTop), Display.GetBrush(telemetryRunning ? EliteBrush.Blue : EliteBrush.Red));
                if (Display is LargeDisplay)
                {
                    currentTelemetryTooltipTarget = ReuseTooltipTarget(currentTelemetryTooltipTarget, Resources.TelemetryTooltip, new RectangleF(iconPosx, 0, 16, HeaderHeight), TooltipPlacement.Below);
                    showTelemetryTooltip = true;
                }
                iconPosx -= 16;
            }

            // Right-side icons start 2 px right of the volume cluster and move rightward toward
            // the date.
            iconPosx = headerMetrics.VolumeCluster.Right + 2;

            var commsIconX = startRightPos.X - 2;

            var fuelCapacity = ScreenManager.StatusManager.CurrentFuelCapacity;
            var currentFuel = ScreenManager.StatusManager.CurrentFuelLevel;
            // Checks for room for two slots (with a fuel gauge) or three (without) before the
            // date. Example: cluster right at 180 gives iconPosx 182; with fuel known it needs
            // commsIconX > 214.
            allIconsShow = commsIconX > iconPosx + (fuelCapacity > 0 ? 2 : 3) * 16;

            // Fuel gauge: an 8×13 rounded outline centred on the baseline band with a fill up to 9
            // px tall, red below 25%. Example: half a tank gives a fill 4.5 px tall rising from 2
            // px above the outline bottom.
            if (ScreenManager.StatusManager.HasKnownCurrentFuelLevel && fuelCapacity > 0)
            {
                var fuelTop = 1 + (headerBaseLine - 1 - 13) / 2.0f;
                var rect = new RectangleF(iconPosx, fuelTop, 8, 13);
                var rrect = new RoundedRectangle()
                {
                    Rect = rect,
                    RadiusX = 2,
                    RadiusY = 2,
                };

                Display.RenderTarget.DrawRoundedRectangle(rrect, Display.GetBrush(EliteBrush.Orange));

                var percent = MathUtil.Clamp((float)(currentFuel / fuelCapacity), 0, 1);
                var fuelBrush = percent < 0.25f ? EliteBrush.Red : EliteBrush.Orange;
                var fuelHeight = percent * 9;
                rect = new RectangleF(iconPosx + 2, fuelTop + 13 - 2 - fuelHeight, 4, fuelHeight);
                Display.RenderTarget.FillRectangle(rect, Display.GetBrush(fuelBrush));

                // Gauge occupies 10 px, narrower than a 16-px icon slot.
                iconPosx += 10;
            }

            if (ScreenManager.CurrentSpaceTalker != null)
            {
                // Picks frame 0, 1 or 2 from the position in the 15,000,000-tick cycle; ticks
                // 12,000,000 gives 12,000,000 / 5,000,000 = 2, the icon two after Transmission1.
                var iconType = (int)(ticks % totalTransmissionAnimLength / ticksPerHalfSecond);
                DrawHeaderIcon(IconType.Transmission1 + iconType, IconColor.Blue, iconPosx, startRightPos.Y - 1);
                iconPosx += 16;
            }
            else if (allIconsShow)
            {
                // Without a transmission, the slot is still reserved when there is room, so the
                // firegroup letter keeps its position.
                iconPosx += 16;
            }

            if (statusManager.IsHardpointsDeployed && iconPosx < commsIconX)
            {
                // Firegroups 0–9 map to the letter icons starting at LetterA; other values draw
                // nothing.
                if (statusManager.CurrentFiregroup >= 0 && statusManager.CurrentFiregroup < 10)
                {
                    DrawHeaderIcon(IconType.LetterA + statusManager.CurrentFiregroup, IconColor.Orange, iconPosx, iconHeight);
                }
            }

            // Publishes this frame's geometry and keeps only the tooltip targets for elements
            // actually drawn.
            LatestHeaderMetrics = headerMetrics;
            udpTooltipTarget = showTooltip ? currentTooltipTarget : null;
            telemetryTooltipTarget = showTelemetryTooltip ? currentTelemetryTooltipTarget : null;
            volumeTooltipTarget = showVolumeTooltip ? currentVolumeTooltipTarget : null;
            volumeDecreaseTooltipTarget = showVolumeDecreaseTooltip ? currentVolumeDecreaseTooltipTarget : null;
            volumeIncreaseTooltipTarget = showVolumeIncreaseTooltip ? currentVolumeIncreaseTooltipTarget : null;
            // Refreshes the tooltip against the new targets, so hovering works even when the mouse
            // has not moved.
            UpdateHeaderTooltip(new System.Drawing.Point(CurrentMouseLocation.X, CurrentMouseLocation.Y));
        }

        /// <summary>
        /// Picks one tooltip for the pointer, testing the -/+ buttons first, then the volume
        /// readout, then UDP and telemetry, so overlapping areas resolve in that order. Outside the
        /// header or on small displays it clears this screen's tooltip.
        /// </summary>
        private void UpdateHeaderTooltip(System.Drawing.Point location)
        {
            TooltipTarget? target = null;
            if (Display is LargeDisplay && location.Y >= 0 && location.Y < HeaderHeight)
            {
                if (volumeDecreaseTooltipTarget != null && HeaderVolumeInteractions.Contains(volumeDecreaseTooltipTarget.HitBounds, location.X, location.Y))
                {
                    target = volumeDecreaseTooltipTarget;
                }
                else if (volumeIncreaseTooltipTarget != null && HeaderVolumeInteractions.Contains(volumeIncreaseTooltipTarget.HitBounds, location.X, location.Y))
                {
                    target = volumeIncreaseTooltipTarget;
                }
                else if (volumeTooltipTarget != null && HeaderVolumeInteractions.Contains(volumeTooltipTarget.HitBounds, location.X, location.Y))
                {
                    target = volumeTooltipTarget;
                }
                else if (udpTooltipTarget != null && udpTooltipTarget.HitBounds.Contains(location.X, location.Y))
                {
                    target = udpTooltipTarget;
                }
                else if (telemetryTooltipTarget != null && telemetryTooltipTarget.HitBounds.Contains(location.X, location.Y))
                {
                    target = telemetryTooltipTarget;
                }
            }

            if (target != null)
            {
                Display.TooltipPresenter.SetTarget(target);
            }
            else
            {
                Display.TooltipPresenter.Clear(this);
            }
        }

        /// <summary>
        /// Returns the existing target when text, bounds and placement are unchanged, so the
        /// presenter sees the same instance across frames; otherwise it creates a new one.
        /// </summary>
        private TooltipTarget? ReuseTooltipTarget(TooltipTarget? existing, string text, RectangleF bounds, TooltipPlacement preferredPlacement)
        {
            if (existing != null && existing.Matches(this, text, bounds, bounds, preferredPlacement))
            {
                return existing;
            }

            return new TooltipTarget(this, text, bounds, preferredPlacement);
        }

        // icon 16x16
        private void DrawHeaderIcon(IconType iconType, IconColor iconColor, float left, float top, float? centeredWithinHeight = null)
        {
            // The icon size is the ExtraSmall bitmap; when the bitmap is missing nothing is drawn.
            var iconBitmap = Display.Icons[iconType].GetBitmap(IconSize.ExtraSmall, iconColor);
            if (iconBitmap.Bitmap == null)
            {
                return;
            }

            // When a height is given, the icon is centred vertically inside it, starting from top.
            if (centeredWithinHeight.HasValue)
            {
                top += (centeredWithinHeight.Value - iconBitmap.Size.Height) / 2f;
            }

            var dst = new RectangleF(left, top, iconBitmap.Size.Width, iconBitmap.Size.Height);
            Display.DrawBitmap(iconBitmap.Bitmap, dst, 1, BitmapInterpolationMode.Linear);
        }

        /// <summary>
        /// Draws HH:MM:SS from the digit layouts, with 20 standing for the colon. Example: 09:05:07
        /// becomes 0, 9, 20, 0, 5, 20, 0, 7. Returns the position just after the last glyph.
        /// </summary>
        private Vector2 DrawTime(Vector2 vector, SharpDX.Direct2D1.Brush brush, DateTime date)
        {
            var hmsDigits = new int[]
            {
                date.Hour / 10,
                date.Hour % 10,
                20,
                date.Minute / 10,
                date.Minute % 10,
                20,
                date.Second / 10,
                date.Second % 10
            };

            vector = DrawNumber(hmsDigits[0], vector, brush);
            vector = DrawNumber(hmsDigits[1], vector, brush);
            vector = DrawNumber(hmsDigits[2], vector, brush);
            vector = DrawNumber(hmsDigits[3], vector, brush);
            vector = DrawNumber(hmsDigits[4], vector, brush);
            vector = DrawNumber(hmsDigits[5], vector, brush);
            vector = DrawNumber(hmsDigits[6], vector, brush);
            vector = DrawNumber(hmsDigits[7], vector, brush);
            return vector;
        }

        /// <summary>
        /// Repeats DrawHeader's volume placement without drawing, so clicks before the first frame
        /// hit the same spot; it must stay in step with DrawTime and DrawHeader. The width starts
        /// at 20 because the clock is drawn from x = 20.
        /// </summary>
        private float CalculateVolumeXForDate(DateTime date)
        {
            var hmsDigits = new int[]
            {
                date.Hour / 10, date.Hour % 10, 20,
                date.Minute / 10, date.Minute % 10, 20,
                date.Second / 10, date.Second % 10
            };
            float timeWidth = 20f;
            timeWidth += numberLayouts[hmsDigits[0]].Metrics.Width;
            timeWidth += numberLayouts[hmsDigits[1]].Metrics.Width;
            timeWidth += numberLayouts[20].Metrics.Width;
            timeWidth += numberLayouts[hmsDigits[3]].Metrics.Width;
            timeWidth += numberLayouts[hmsDigits[4]].Metrics.Width;
            timeWidth += numberLayouts[20].Metrics.Width;
            timeWidth += numberLayouts[hmsDigits[6]].Metrics.Width;
            timeWidth += numberLayouts[hmsDigits[7]].Metrics.Width;
            float startRightX = Display.Width - dateLayout!.Metrics.Width - 20f;
            return Display.Width <= 320 ? (startRightX - timeWidth - volumeWidth) / 2f + timeWidth : (Display.Width - volumeWidth) / 2f;
        }

        /// <summary>
        /// The number is an index into numberLayouts (glyph, colon, icon or dash), not a value to
        /// format; the returned vector is advanced by that glyph's width.
        /// </summary>
        private Vector2 DrawNumber(int number, Vector2 vector, SharpDX.Direct2D1.Brush brush)
        {
            numberLayouts[number].Draw(vector, brush);
            vector.X += numberLayouts[number].Metrics.Width;
            return vector;
        }

        /// <summary>
        /// Shows the configured volume as an icon plus three digits from the second digit run.
        /// Example: 0.47 rounds to 47, giving digits 0, 4, 7 and the volume_down icon (below 51); 0
        /// or muted selects volume_off. Muted shows three dashes instead of digits.
        /// </summary>
        private void DrawVolume(SharpDX.Direct2D1.Brush brush, float x)
        {
            var volume = (int)Math.Round(ScreenManager.Options.InitialVolume * 100);
            var hundreds = volume / 100;
            var tens = (volume - hundreds * 100) / 10;
            var ones = volume - hundreds * 100 - tens * 10;
            float volumeY = 3;
            // The icon is centred vertically against the digit height; digits sit at y = 3.
            var vector = new Vector2(x, volumeY + (numberLayouts[10].Metrics.Height - numberLayouts[23].Metrics.Height) / 2);

            var muted = ScreenManager.AudioProvider.IsMuted;
            var volumeIcon = 21 + (muted || volume == 0 ? 0 : volume < 51 ? 1 : 2);
            DrawNumber(volumeIcon, vector, brush);

            if (!muted)
            {
                vector = DrawNumber(hundreds + 10, new Vector2(x + numberLayouts[23].Metrics.Width + 2, volumeY), brush);
                vector = DrawNumber(tens + 10, vector, brush);
                DrawNumber(ones + 10, vector, brush);
            }
            else
            {
                vector = DrawNumber(24, new Vector2(x + numberLayouts[23].Metrics.Width + 2, volumeY), brush);
                vector = DrawNumber(24, vector, brush);
                DrawNumber(24, vector, brush);
            }
        }

        private void DrawHeaderVolumeAdjustButton(RectangleF rect, DisplayText layout, SharpDX.Direct2D1.Brush brush)
        {
            // Skips empty rectangles, such as RectangleF.Empty when the adjust buttons are
            // disabled.
            if (rect.Width <= 0 || rect.Height <= 0 || layout == null)
            {
                return;
            }

            var x = rect.Left + (rect.Width - layout.Metrics.Width) / 2f;
            var y = rect.Top + (rect.Height - layout.Metrics.Height) / 2f;
            layout.Draw(new Vector2(x, y), brush);
        }

        /// <summary>
        /// Builds every header rectangle from one volume X, so drawing, hit-testing and tooltips
        /// share the same geometry. The volume box is volumeWidth wide at y = 5, -/+ rectangles
        /// exist only when adjust buttons are enabled, the cluster spans all three, and the left
        /// and right edge strips are 12 px wide from the header bottom to the display bottom.
        /// </summary>
        private HeaderMetrics CreateHeaderMetrics(float volumeX)
        {
            var headerHeight = HeaderHeight;
            var volumeY = 5f;
            var volumeHeight = numberLayouts[23].Metrics.Height;
            var headerRect = new RectangleF(0f, 0f, Display.Width, headerHeight);
            var hamburgerRect = new RectangleF(2f, 6f, hamburgerLayout.Metrics.Width, hamburgerLayout.Metrics.Height);
            var volumeRect = new RectangleF(volumeX, volumeY, volumeWidth, volumeHeight);
            bool showAdjustButtons = HeaderVolumeInteractions.ShouldShowAdjustButtons(Display is LargeDisplay, Display.Width);
            var decreaseRect = showAdjustButtons ? HeaderVolumeInteractions.CreateAdjustButtonRect(volumeRect, headerHeight, headerVolumeDecreaseLayout.Metrics.Width, isIncrease: false) : RectangleF.Empty;
            var increaseRect = showAdjustButtons ? HeaderVolumeInteractions.CreateAdjustButtonRect(volumeRect, headerHeight, headerVolumeIncreaseLayout.Metrics.Width, isIncrease: true) : RectangleF.Empty;
            var volumeClusterRect = HeaderVolumeInteractions.CreateClusterRect(volumeRect, decreaseRect, increaseRect);
            var headerChromeHeight = Math.Max(0f, Display.Height - headerHeight);
            var leftEdgeRect = new RectangleF(0f, headerHeight, 12f, headerChromeHeight);
            var rightEdgeRect = new RectangleF(Math.Max(0f, Display.Width - 12f), headerHeight, 12f, headerChromeHeight);
            return new HeaderMetrics
            {
                Header = headerRect,
                Hamburger = hamburgerRect,
                Volume = volumeRect,
                VolumeCluster = volumeClusterRect,
                VolumeDecrease = decreaseRect,
                VolumeIncrease = increaseRect,
                LeftEdge = leftEdgeRect,
                RightEdge = rightEdgeRect,
            };
        }

        private void ShowVolumeSettingsMenu()
        {
            // The menu opens even when the volume submenu is not found.
            Display.IsShowMenu = true;
            var volumeMenu = Display.MenuScreen?.MainMenu?.FindMenu(VolumeSettingsMenuName);
            if (volumeMenu != null)
            {
                Display.MenuScreen!.SwitchMenu(volumeMenu, 0);
            }
        }

        /// <summary>
        /// Hook for subclass content, drawn below the header from startPosition.
        /// </summary>
        protected virtual void DrawScreen(Vector2 startPosition, long ticks)
        {
            // do nothing
        }

        /// <summary>
        /// When a speech animation exists, it is rendered at the origin and takes the footer's
        /// place.
        /// </summary>
        protected virtual bool DrawTrafficSpeech(long ticks)
        {
            if (Display.SpeechAnimation != null)
            {
                Display.SpeechAnimation.Render(Vector2.Zero, ticks);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the current title to the footer ticker every frame and lets it render; without a
        /// ticker, no footer is drawn.
        /// </summary>
        protected virtual void DrawFooter(long ticks)
        {
            if (DrawTrafficSpeech(ticks)) return;

            var songTitle = ScreenManager.AudioProvider?.CurrentTitle;

            if (Display.FooterTicker != null)
            {
                Display.FooterTicker.SetSongTitle(songTitle, ticks);
                Display.FooterTicker.RenderFooter(this, ticks);
            }
        }

        protected virtual void SetDefaultButtonHighlight()
        {
            // Highlights the first button, or clears the highlight when there are no buttons.
            SetHighlightIndex(Buttons == null ? -1 : 0);
        }

        public void ActivateButton()
        {
            // Clicks only when the highlighted index is valid for the current buttons, as judged
            // by ButtonKeyboardFocus with each button's visibility.
            if (Buttons == null || !ButtonKeyboardFocus.CanActivate(highlightedButton, Buttons.Count, index => Buttons[index].IsVisible))
            {
                return;
            }

            Buttons[highlightedButton].HandleClick();
        }

        public void ChangeHighlight(int delta)
        {
            if (Buttons == null || delta == 0)
            {
                return;
            }

            // ButtonKeyboardFocus chooses the next visible index in the given direction from the
            // current highlight.
            int newPos = ButtonKeyboardFocus.FindNextVisibleIndex(highlightedButton, Buttons.Count, delta, index => Buttons[index].IsVisible);
            SetHighlightIndex(newPos);
        }

        /// <summary>
        /// Moves the highlight flag to pos; -1 clears it. Other out-of-range values wrap: with 3
        /// buttons, 3 becomes 0 and -2 becomes 2. With no buttons the index is reset to -1.
        /// </summary>
        public void SetHighlightIndex(int pos)
        {
            if (Buttons == null || Buttons.Count == 0)
            {
                highlightedButton = -1;
                return;
            }

            if (highlightedButton >= 0 && highlightedButton < Buttons.Count)
            {
                Buttons[highlightedButton].IsHighlighted = false;
            }

            if (pos == -1)
            {
                highlightedButton = -1;
                return;
            }

            if (pos >= Buttons.Count)
            {
                pos = 0;
            }

            if (pos < 0)
            {
                pos = Buttons.Count - 1;
            }

            this.highlightedButton = pos;
            Buttons[this.highlightedButton].IsHighlighted = true;
        }

        public virtual void ResetMouseLocationOutside()
        {
            // Same off-screen point as the constructor, so hover effects and the tooltip end.
            CurrentMouseLocation = new Point(this.Display.Width + 1, this.Display.Height + 1);
            Display.TooltipPresenter.Clear(this);
        }

        /// <summary>
        /// The first call creates the list and subscribes OnActivated to restore the default
        /// highlight; because Buttons is non-null afterwards, that subscription happens once. Each
        /// button takes rect as its bounding box.
        /// </summary>
        protected void AddButton(InteractiveButton button, RectangleF rect)
        {
            if (Buttons == null)
            {
                OnActivated += (s, e) =>
                {
                    SetDefaultButtonHighlight();
                };

                Buttons = new List<InteractiveButton>();
            }

            button.BoundingBox = rect;
            Buttons.Add(button);
        }

        protected override void Dispose(bool disposing)
        {
            // First pass clears this screen's tooltip and disposes every animation, reusable ones
            // included.
            if (!disposedValue && disposing)
            {
                Display.TooltipPresenter.Clear(this);
                ClearAnimations(disposeReusable: true);
            }

            base.Dispose(disposing);
            // disposedValue makes later calls skip all cleanup here; Draw also checks it and stops
            // drawing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    dateLayout?.Dispose();
                    footerLayout?.Dispose();
                    scLayout?.Dispose();
                    hamburgerLayout?.Dispose();
                    openMenuLayout?.Dispose();
                    closeMenuLayout?.Dispose();
                    udpConnectedLayout?.Dispose();
                    telemetryConnectedLayout?.Dispose();
                    headerVolumeDecreaseLayout?.Dispose();
                    headerVolumeIncreaseLayout?.Dispose();
                    foreach (var numberLayout in numberLayouts)
                    {
                        numberLayout.Dispose();
                    }
                }

                disposedValue = true;
            }
        }
    }
}
