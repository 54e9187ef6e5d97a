/*
 * Persists and restores which menu is open, and provides base classes for menu entries drawn with
 * Direct2D and DirectWrite. CommonMenuContracts writes the active menu's name and selected index
 * into MenuScreenOptions, later looks them up again, and snapshots the active menu for refreshes.
 * MenuCommand keeps its label as a DisplayText layout and measures it through a cache keyed on
 * width, mode and display settings. It computes a bounding box, then draws a background and the
 * label, scrolling labels that do not fit. A layout replaced by SetTitle is disposed only after
 * the next Draw or on disposal. MenuToggleCommand reserves room on the left for a checkbox and
 * sets its checked state before calling Toggle.
 */
namespace EliteG19s.Menus
{
    using EliteG19s.Fonts;
    using EliteG19s.Utilities;
    using Calbelia;
    using SharpDX.DirectWrite;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Forms;

    internal static class CommonMenuContracts
    {
        /// <summary>
        /// Looks up the saved menu by name and switches to it at the saved index. If any input is
        /// null, the name is empty or Find returns null, it does nothing and the screen keeps its
        /// current menu.
        /// </summary>
        public static void RestoreMenu(CommonMenu commonMenu, IMenuScreen screen, MenuScreenOptions options)
        {
            if (commonMenu == null || screen == null || string.IsNullOrEmpty(options?.CurrentMenuName))
                return;

            Menu menu = commonMenu.Find(options.CurrentMenuName);

            if (menu == null)
                return;

            screen.SwitchMenu(menu, options.CurrentMenuSelectedIndex);
        }

        /// <summary>
        /// Records the menu to reopen later. Menus marked IsLeaveOnClose are not stored:
        /// openParentMenu is called to step upward until the active menu no longer carries that
        /// flag.
        /// </summary>
        public static void CaptureMenuState(IMenuScreen screen, MenuScreenOptions options, Action openParentMenu)
        {
            if (screen == null || options == null)
                return;

            while (screen.ActiveMenu?.IsLeaveOnClose == true)
            {
                Menu activeMenu = screen.ActiveMenu;

                openParentMenu?.Invoke();

                // Stops the loop when the callback is null or did not change the active menu,
                // which would otherwise repeat forever.
                if (ReferenceEquals(activeMenu, screen.ActiveMenu))
                    break;
            }

            // A null active menu stores a null name, which RestoreMenu then treats as nothing to
            // restore.
            options.CurrentMenuName = screen.ActiveMenu?.Name;
            options.CurrentMenuSelectedIndex = screen.SelectedItemIndex;
        }

        /// <summary>
        /// Null means no refresh is needed, because the menu is hidden or there is no screen.
        /// Otherwise it captures the active menu and index as they are at this moment.
        /// </summary>
        public static MenuRefreshRequest CreateRefreshRequest(bool isMenuVisible, IMenuScreen screen)
        {
            if (!isMenuVisible || screen == null)
                return null;

            return new MenuRefreshRequest(screen.ActiveMenu, screen.SelectedItemIndex);
        }

        /// <summary>
        /// Rebuild when the requested menu differs from the active one by Equals, or when it is a
        /// DynamicMenu, which is rebuilt even while active. For example, requesting the already
        /// active static menu gives false, and a null request gives false.
        /// </summary>
        public static bool ShouldRebuildMenu(Menu requestedMenu, Menu activeMenu)
        {
            if (requestedMenu == null)
                return false;

            return !requestedMenu.Equals(activeMenu) || requestedMenu is DynamicMenu;
        }

        /// <summary>
        /// Immutable pair of menu and selected index filled by CreateRefreshRequest.
        /// </summary>
        internal sealed class MenuRefreshRequest
        {
            public MenuRefreshRequest(Menu menu, int selectedItemIndex)
            {
                Menu = menu;
                SelectedItemIndex = selectedItemIndex;
            }

            public Menu Menu { get; }

            public int SelectedItemIndex { get; }
        }
    }

    /// <summary>
    /// Written by CaptureMenuState and read by RestoreMenu; the stored index is passed to
    /// SwitchMenu as is.
    /// </summary>
    public class MenuScreenOptions
    {
        public string CurrentScreen { get; set; }

        public IEnumerable<string> CurrentScreenOptions { get; set; }

        public string CurrentMenuName { get; set; }

        public int CurrentMenuSelectedIndex { get; set; }
    }

    /// <summary>
    /// Base for a single menu entry: subclasses supply Activate and may override measuring, drawing
    /// and input handling, which by default ignore input and report it as unhandled.
    /// </summary>
    public abstract class MenuCommand : IDisposable
    {
        public abstract void Activate();

        /// <summary>
        /// display must be non-null because its MenuCommandDisplay is read here. Text is not built
        /// yet, so Initialize or SetTitle has to run before the command is measured or drawn.
        /// </summary>
        protected MenuCommand(Display display, string label, FontAwesome? icon = null)
        {
            Display = display;
            Label = label;
            Icon = icon;
            IsSelected = false;
            menuCommandDisplay = display.MenuCommandDisplay;
        }

        public virtual void Initialize()
        {
            SetTitle(Label, Icon);
        }

        /// <summary>
        /// The previous layout may still be in use by a frame, so it is queued in oldTextLayouts
        /// instead of being disposed. PostDraw releases it after the next Draw. On the first call
        /// Text is null, and PostDraw skips that entry.
        /// </summary>
        public void SetTitle(string label, FontAwesome? icon = null)
        {
            Label = label;
            Icon = icon;

            oldTextLayouts.Push(Text);
            Text = CreateText(label, icon);

            // Without this, Measure could keep returning the old label's cached size.
            InvalidateLayout();
        }

        /// <summary>
        /// Clears the cached measurement under measureLock so a concurrent Measure sees either the
        /// old cache or the reset, not a mix. It also drops the label margin, so
        /// CalculateLabelMargin reads CheckboxSize and Margin again.
        /// </summary>
        public void InvalidateLayout()
        {
            lock (measureLock)
            {
                lastMeasuredSize = SharpDX.Size2F.Empty;
                lastMeasuredMaxWidth = 0f;
                lastMeasuredAsButton = false;
                lastMeasuredDisplayWidth = 0;
                lastMeasuredMcdHash = 0;
                measureVersion = Interlocked.Increment(ref measureVersion);
            }
            labelMarginSize = SharpDX.Size2F.Empty;
        }

        /// <summary>
        /// An icon glyph is appended after a space as the last character, and only that
        /// one-character range is switched to FontAwesome at size 12. For example, "Map" becomes
        /// five characters with the range starting at 4.
        /// </summary>
        protected DisplayText CreateText(string text, FontAwesome? icon = null)
        {
            if (icon != null)
            {
                text += " " + icon.Value.AsString();
            }

            // Monochrome text gets a fixed height of 14. Otherwise the height is the button height
            // minus the top and bottom margins. The unlimited width keeps the text on one line,
            // and DrawLabel scrolls it when it overflows.
            var baseHeight = menuCommandDisplay.IsMonochrome ? 14f : ButtonHeight - 2 * menuCommandDisplay.Margin;

            DisplayText result = Display?.CreateText(menuCommandDisplay.Font, menuCommandDisplay.TextSize, text, float.MaxValue, baseHeight, TextAlignment.Leading);

            // With no Display there is no layout to style, so null is returned and Text stays
            // null.
            if (result == null)
                return result;

            if (icon != null)
            {
                var fontAwesomeTextRange = new SharpDX.DirectWrite.TextRange(text.Length - 1, 1);
                result.Layout.SetFontFamilyName("FontAwesome", fontAwesomeTextRange);
                result.Layout.SetFontSize(12, fontAwesomeTextRange);
            }

            result.CalcMetrics();

            return result;
        }
        /// <summary>
        /// A cache hit requires the same asButton, display width and display-settings hash, and a
        /// rounded width within 0.001. For example, 119.6 and 120.4 both round to 120 and share one
        /// entry, so MeasureCommand is skipped.
        /// </summary>
        private SharpDX.Size2F Measure(float maxWidth, bool asButton)
        {
            SharpDX.Size2F labelMargin = CalculateLabelMargin();
            // In list mode the maxWidth argument is ignored and the full display width is used.
            float totalWidth = asButton ? maxWidth - labelMargin.Width : Display.Width;

            float roundedMaxWidth = (float)Math.Round(totalWidth);

            int dispHash = menuCommandDisplay != null ? menuCommandDisplay.GetHashCode() : 0;
            int dispWidth = Display != null ? Display.Width : 0;

            lock (measureLock)
            {
                if (lastMeasuredSize != SharpDX.Size2F.Empty &&
                    lastMeasuredAsButton == asButton &&
                    lastMeasuredDisplayWidth == dispWidth &&
                    lastMeasuredMcdHash == dispHash &&
                    Math.Abs(lastMeasuredMaxWidth - roundedMaxWidth) < 0.001f)
                {
                    return lastMeasuredSize;
                }
            }

            // The label margin is taken off twice, once for each side.
            SharpDX.Size2F result = MeasureCommand(roundedMaxWidth - (2f * labelMargin.Width), asButton);

            // Without text the fallback height is 25. The fallback is not cached, so the next call
            // measures again.
            if (result == SharpDX.Size2F.Empty)
            {
                return new SharpDX.Size2F(roundedMaxWidth, 25f);
            }

            // Padding is added once in each direction before the size is stored in the cache.
            result.Height += menuCommandDisplay.Padding;
            result.Width += menuCommandDisplay.Padding;

            lock (measureLock)
            {
                lastMeasuredSize = result;
                lastMeasuredMaxWidth = roundedMaxWidth;
                lastMeasuredAsButton = asButton;
                lastMeasuredDisplayWidth = dispWidth;
                lastMeasuredMcdHash = dispHash;
            }

            return lastMeasuredSize;
        }

        public virtual bool OnButton(CalbeliaButtons button)
        {
            return false;
        }

        /// <summary>
        /// Returns the raw text metrics, recalculated on every call; subclasses add their own
        /// elements on top. Locking on Text serializes metric calculation on the shared layout.
        /// </summary>
        protected virtual SharpDX.Size2F MeasureCommand(float maxWidth, bool asButton)
        {
            lock (Text)
            {
                if (Text == null)
                {
                    return SharpDX.Size2F.Empty;
                }

                Text.CalcMetrics();
                TextMetrics textMetrics = Text.Metrics;
                return new SharpDX.Size2F(textMetrics.Width, textMetrics.Height);
            }
        }

        /// <summary>
        /// Order matters. BoundingBox must be set first because DrawCommand and DrawLabel read it,
        /// and PostDraw runs last so that replaced layouts are disposed only after this frame drew
        /// with the current one.
        /// </summary>
        public void Draw(SharpDX.Vector2 vector, long ticks, float maxOptionWidth, bool asButton, bool isHovered)
        {
            if (disposedValue)
                return;

            BoundingBox = CalculateBoundingBox(vector, maxOptionWidth, asButton);

            DrawCommand(ticks, asButton, isHovered);

            PostDraw();
        }

        /// <summary>
        /// Drains the queue of layouts replaced by SetTitle.
        /// </summary>
        protected virtual void PostDraw()
        {
            while (oldTextLayouts.Count > 0)
            {
                var oldLayout = oldTextLayouts.Pop();
                
                if (oldLayout != null)
                {
                    oldLayout.Dispose();
                }
            }
        }

        /// <summary>
        /// A button is maxOptionWidth minus one margin wide and ButtonHeight tall. A list entry
        /// spans the display and is as tall as the measured text plus the top and bottom margins.
        /// For example, a measured height of 12 with a margin of 2 gives 16, raised to at least 14
        /// on monochrome.
        /// </summary>
        protected virtual SharpDX.RectangleF CalculateBoundingBox(SharpDX.Vector2 vector, float maxOptionWidth, bool asButton)
        {
            SharpDX.Size2F labelMargin = CalculateLabelMargin();
            float width = asButton ? maxOptionWidth - labelMargin.Width : Display.Width;
            SharpDX.Size2F measured = Measure(width - (2f * labelMargin.Width), asButton);
            float height = asButton ? ButtonHeight : measured.Height + 2f * labelMargin.Height;

            if (menuCommandDisplay.IsMonochrome)
            {
                height = Math.Max(14f, height);
            }

            return new SharpDX.RectangleF(vector.X, vector.Y, width, height);
        }

        /// <summary>
        /// Horizontal margin is the checkbox width plus 4, and vertical margin is Margin. It is
        /// cached until InvalidateLayout. A result equal to Size2F.Empty cannot be told apart from
        /// "not yet computed", so it is recalculated on each call.
        /// </summary>
        protected virtual SharpDX.Size2F CalculateLabelMargin()
        {
            if (labelMarginSize == SharpDX.Size2F.Empty)
            {
                labelMarginSize = new SharpDX.Size2F(menuCommandDisplay.CheckboxSize.Width + 4, menuCommandDisplay.Margin);
            }

            return labelMarginSize;
        }

        /// <summary>
        /// Buttons are rounded rectangles with radius 5. A selected button is filled with the
        /// hovered background and outlined. An unselected button is outlined and filled only while
        /// hovered. A list entry gets a full rectangle only when selected. The chosen brush goes to
        /// DrawLabel so the text contrasts with the fill.
        /// </summary>
        protected virtual void DrawCommand(long ticks, bool asButton, bool isHovered)
        {
            SharpDX.Direct2D1.Brush brush;
            if (asButton)
            {
                SharpDX.Direct2D1.RoundedRectangle roundedRectangle = new SharpDX.Direct2D1.RoundedRectangle
                {
                    Rect = this.BoundingBox,
                    RadiusX = 5,
                    RadiusY = 5
                };
                if (IsSelected)
                {
                    Display.RenderTarget.FillRoundedRectangle(roundedRectangle, asButton ? menuCommandDisplay.BrushHoveredBackground : menuCommandDisplay.BrushSelectedBackground);
                    brush = asButton ? menuCommandDisplay.BrushHoveredForeground : menuCommandDisplay.BrushSelectedForeground;
                    if (asButton)
                    {
                        Display.RenderTarget.DrawRoundedRectangle(roundedRectangle, menuCommandDisplay.BrushSelectedBackground);
                    }
                }
                else
                {
                    if (isHovered)
                    {
                        Display.RenderTarget.FillRoundedRectangle(roundedRectangle, menuCommandDisplay.BrushHoveredBackground);
                        brush = menuCommandDisplay.BrushHoveredForeground;
                    }
                    else
                    {
                        brush = menuCommandDisplay.BrushUnselectedTextColor;
                    }
                    Display.RenderTarget.DrawRoundedRectangle(roundedRectangle, menuCommandDisplay.BrushSelectedBackground);
                }
            }
            else if (IsSelected)
            {
                Display.RenderTarget.FillRectangle(this.BoundingBox, menuCommandDisplay.BrushSelectedBackground);
                brush = menuCommandDisplay.BrushSelectedForeground;
            }
            else
            {
                brush = menuCommandDisplay.BrushUnselectedTextColor;
            }

            DrawLabel(brush, ticks, asButton);
        }

        /// <summary>
        /// The label starts one margin width in, or two for a button with a left element such as a
        /// checkbox. When the text is wider than the clip area, PingPongHorizontal adds a
        /// time-based offset. Its state is kept in this command's fields, so each label scrolls
        /// independently.
        /// </summary>
        protected virtual void DrawLabel(SharpDX.Direct2D1.Brush brush, long ticks, bool asButton)
        {
            SharpDX.Size2F labelMargin = CalculateLabelMargin();
            float num = 1 * labelMargin.Width;
            if (asButton && this.HasLeftElement)
            {
                num += 1 * labelMargin.Width;
            }

            SharpDX.RectangleF textClipRectangle = new SharpDX.RectangleF(this.BoundingBox.X + num, this.BoundingBox.Y, this.BoundingBox.Width - num, this.BoundingBox.Height);
            if (Text.Metrics.Width > textClipRectangle.Width)
            {
                num += ScrollHelper.PingPongHorizontal(Text.Metrics.Width, textClipRectangle.Width, ticks, ref scrollAnimStartTicks, ref animDirection, menuCommandDisplay.IsMonochrome);
            }

            // Centers the text inside the margins. For example, box height 20, text height 12 and
            // margin 2 place it at Y + (20 - 12 - 4) / 2 + 2 = Y + 4.
            float textY = this.BoundingBox.Y + (this.BoundingBox.Height - Text.Metrics.Height - 2f * labelMargin.Height) / 2f + labelMargin.Height;
            // Only buttons clip the label; list entries draw without a clip.
            if (asButton)
            {
                this.Display.RenderTarget.PushAxisAlignedClip(textClipRectangle, SharpDX.Direct2D1.AntialiasMode.PerPrimitive);
                DrawLabelText(num, textY, brush);
                this.Display.RenderTarget.PopAxisAlignedClip();
                return;
            }
            DrawLabelText(num, textY, brush);
        }

        protected virtual void DrawLabelText(float x, float y, SharpDX.Direct2D1.Brush brush)
        {
            Text?.Draw(new SharpDX.Vector2(BoundingBox.X + x, y), brush);
        }

        public virtual bool HandleMouseClick(float x, float y)
        {
            return false;
        }

        public virtual void HandleMouseMove(float x, float y, MouseButtons buttons)
        {
        }

        public virtual void HandleMouseDown(int x, int y)
        {
        }

        public virtual bool HandleMouseWheel(int delta, int x, int y, Keys modifiers)
        {
            return false;
        }

        public virtual void HandleMouseUp(int x, int y)
        {
        }

        internal Display Display { get; private set; }

        public string Label { get; private set; }

        public FontAwesome? Icon { get; private set; }

        protected virtual bool HasLeftElement { get => false; }

        protected DisplayText Text { get; private set; }

        public SharpDX.RectangleF BoundingBox { get; private set; }

        /// <summary>
        /// Fixed at 14 on monochrome; on colour displays it is derived from the display height by
        /// MonoMenuLayoutPolicy.
        /// </summary>
        public float ButtonHeight
        {
            get
            {
                if (!menuCommandDisplay.IsMonochrome)
                    return MonoMenuLayoutPolicy.ColorButtonHeight(Display.Height);

                return 14f;
            }
        }

        public virtual bool IsSelected { get; set; }

        /// <summary>
        /// Guarded by disposedValue, so repeated calls do nothing. Queued and current layouts are
        /// disposed, and Draw returns early from then on.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                PostDraw();
                if (Text != null)
                {
                    Text.Dispose();
                }
                Text = null;
                Display = null;
                disposedValue = true;
            }
        }

        ~MenuCommand()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Scroll direction and start time are passed by ref to ScrollHelper, which updates them
        /// between frames.
        /// </summary>
        private bool animDirection = true;

        private SharpDX.Size2F labelMarginSize = SharpDX.Size2F.Empty;

        private readonly IMenuCommandDisplay menuCommandDisplay;

        /// <summary>
        /// Layouts replaced by SetTitle, owned here until PostDraw or Dispose disposes them.
        /// </summary>
        private readonly Stack<DisplayText> oldTextLayouts = new Stack<DisplayText>();

        private long scrollAnimStartTicks = 0;

        private bool disposedValue = false;

        private SharpDX.Size2F measureSize = SharpDX.Size2F.Empty;
        private readonly object measureLock = new object();
        /// <summary>
        /// Cached result of Measure and the inputs it was computed for; read and written only under
        /// measureLock.
        /// </summary>
        private SharpDX.Size2F lastMeasuredSize = SharpDX.Size2F.Empty;
        private float lastMeasuredMaxWidth;
        private bool lastMeasuredAsButton;
        private int lastMeasuredDisplayWidth;
        private int lastMeasuredMcdHash;

        private int measureVersion;
    }

    /// <summary>
    /// Marks a left element so button labels shift right to make room for the checkbox.
    /// </summary>
    public abstract class MenuToggleCommand : MenuCommand
    {
        protected abstract void Toggle();

        protected override bool HasLeftElement { get => true; }

        public virtual bool IsChecked { get; set; }

        protected MenuToggleCommand(Display display, string label, FontAwesome? icon = null) : base(display, label, icon)
        {
        }

        /// <summary>
        /// The checkbox is drawn after the label, one margin in for buttons or at 1 for list
        /// entries, and at the same vertical position as the text.
        /// </summary>
        protected override void DrawLabel(SharpDX.Direct2D1.Brush brush, long ticks, bool asButton)
        {
            base.DrawLabel(brush, ticks, asButton);
            SharpDX.Size2F labelMargin = CalculateLabelMargin();
            float checkboxX = BoundingBox.X + (asButton ? labelMargin.Width : 1);
            float checkboxY = BoundingBox.Y + (BoundingBox.Height - Text.Metrics.Height - 2f * labelMargin.Height) / 2f + labelMargin.Height;
            Display.MenuCommandDisplay.DrawCheckbox(new SharpDX.Vector2(checkboxX, checkboxY), IsChecked, asButton, IsSelected, brush);
        }

        /// <summary>
        /// Widens the text size by the checkbox width times the multiplier plus the addition, and
        /// uses the larger of the two heights. For example, a 10x10 checkbox with multiplier 1 and
        /// addition 4 next to 50x12 text gives 64x12.
        /// </summary>
        protected override SharpDX.Size2F MeasureCommand(float maxWidth, bool asButton)
        {
            SharpDX.Size2F result = base.MeasureCommand(maxWidth, asButton);

            IMenuCommandDisplay menuCommandDisplay = Display.MenuCommandDisplay;
            float x = menuCommandDisplay.CheckboxSize.Width * menuCommandDisplay.CheckboxWidthMultiplier + menuCommandDisplay.CheckboxWidthAddition + result.Width;
            float y = Math.Max(menuCommandDisplay.CheckboxSize.Height, result.Height);
            return new SharpDX.Size2F(x, y);
        }

        /// <summary>
        /// Flips IsChecked before Toggle so that Toggle sees the new state.
        /// </summary>
        public override void Activate()
        {
            IsChecked = !IsChecked;
            Toggle();
        }

        /// <summary>
        /// Sets the given state and calls Toggle even when the state does not change.
        /// </summary>
        public void Activate(bool isChecked)
        {
            IsChecked = isChecked;
            Toggle();
        }
    }
}
