/*
 * Replaces the panel's built-in AutoScroll with custom vertical scrolling, but only at runtime;
 * the designer still sees an ordinary AutoScroll panel. On handle creation or first layout, every
 * child is moved into a content host panel inside a clipping viewport, and an EliteScrollBar is
 * added beside it. Scrolling works by placing the content host's top at the negative offset.
 * UpdateRuntimeLayout sizes the viewport, content host and scrollbar from the lowest visible
 * child, and re-runs whenever an observed descendant changes size, location, visibility or
 * children. Wheel, key, scrollbar and focus-entry input all end in SetScrollOffset, while the
 * _movingControls and _layoutInProgress flags block re-entry during moves and layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls;

public class EliteScrollPanel : Panel
{
    /// <summary>
    /// One standard wheel notch; HandleMouseWheel turns accumulated Delta into whole notches by
    /// dividing by this.
    /// </summary>
    private const int WheelDelta = 120;
    /// <summary>
    /// Every control under the content host whose events are subscribed; the set makes attaching
    /// and detaching idempotent, so a control reached twice is hooked only once.
    /// </summary>
    private readonly HashSet<Control> _observedControls = new HashSet<Control>();
    private EliteScrollBar _scrollbar;
    /// <summary>
    /// Set once the viewport, content host and scrollbar exist; until then OnControlAdded leaves
    /// new children in place and UpdateRuntimeLayout does nothing. Cleared again on dispose.
    /// </summary>
    private bool _runtimeSurfaceInitialized;
    /// <summary>
    /// True while controls are moved between this panel and the content host, or torn down, so
    /// OnControlAdded, EnsureRuntimeSurface and UpdateRuntimeLayout ignore the events those moves
    /// raise.
    /// </summary>
    private bool _movingControls;
    /// <summary>
    /// Re-entry guard: setting bounds inside UpdateRuntimeLayout raises Layout and SizeChanged
    /// events whose handlers call it again.
    /// </summary>
    private bool _layoutInProgress;
    /// <summary>
    /// Pixels the content is scrolled down, kept within 0.._maximumScrollOffset.
    /// </summary>
    private int _scrollOffset;
    private int _maximumScrollOffset;
    private int _contentHeight;
    private int _viewportHeight;
    /// <summary>
    /// Wheel delta below one notch, carried to the next event so small deltas add up; two deltas of
    /// 60 give one notch.
    /// </summary>
    private int _wheelRemainder;

    public EliteScrollPanel()
    {
        // The AutoScroll setter forces false at runtime, so this turns built-in scrolling on only
        // in the designer.
        AutoScroll = !RuntimeMode;
        TabStop = false;
    }

    /// <summary>
    /// LicenseManager.UsageMode also reports design time inside the constructor, before the control
    /// is sited and DesignMode can be true.
    /// </summary>
    private bool RuntimeMode => !DesignMode && LicenseManager.UsageMode != LicenseUsageMode.Designtime;
    /// <summary>
    /// Found by type among direct children; null before EnsureRuntimeSurface runs and after
    /// dispose.
    /// </summary>
    private RuntimeViewport Viewport
    {
        get
        {
            foreach (Control control in Controls)
            {
                if (control is RuntimeViewport viewport)
                {
                    return viewport;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The viewport's first child is taken as the content host, matching the order in which
    /// EnsureRuntimeSurface fills it.
    /// </summary>
    private Panel ContentHost => Viewport == null || Viewport.Controls.Count == 0 ? null : (Panel)Viewport.Controls[0];

    /// <summary>
    /// Walks from this panel up through its parents to the first fully opaque BackColor (alpha
    /// 255), falling back to SystemColors.Control, so the viewport and content host get a solid
    /// color even when this panel or some ancestors are transparent.
    /// </summary>
    private Color ResolveOpaqueBackColor()
    {
        for (Control parent = this; parent != null; parent = parent.Parent)
        {
            if (parent.BackColor.A == 255)
            {
                return parent.BackColor;
            }
        }

        return SystemColors.Control;
    }

    /// <summary>
    /// Runs on every layout pass, so later changes to an ancestor's color reach both panels; values
    /// are only written when they differ.
    /// </summary>
    private void ApplyRuntimeBackColor(RuntimeViewport viewport, Panel contentHost)
    {
        Color backColor = ResolveOpaqueBackColor();
        if (viewport.BackColor != backColor)
        {
            viewport.BackColor = backColor;
        }
        if (contentHost.BackColor != backColor)
        {
            contentHost.BackColor = backColor;
        }
    }

    /// <summary>
    /// Hides the base property: at runtime it always reads false and ignores writes, while the
    /// designer keeps normal behavior.
    /// </summary>
    [Browsable(true)]
    [DefaultValue(true)]
    public new bool AutoScroll
    {
        get => !RuntimeMode && base.AutoScroll;
        set => base.AutoScroll = RuntimeMode ? false : value;
    }
    protected int CurrentScrollOffset => _scrollOffset;
    protected bool CustomScrollbarVisible => _scrollbar != null && _scrollbar.Visible;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (RuntimeMode)
        {
            if (AutoScroll)
            {
                AutoScroll = false;
            }
            EnsureRuntimeSurface();
            UpdateRuntimeLayout();
        }
    }

    /// <summary>
    /// Layout is recomputed only when the panel becomes visible; hiding leaves the scroll state as
    /// it was.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (RuntimeMode && Visible)
        {
            UpdateRuntimeLayout();
        }
    }

    /// <summary>
    /// Controls added directly to this panel after the surface exists are relocated into the
    /// content host; the viewport, the scrollbar and moves made by this class itself are skipped.
    /// </summary>
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (RuntimeMode && _runtimeSurfaceInitialized && !_movingControls && !IsRuntimeSurfaceControl(e.Control))
        {
            MoveControlToContentHost(e.Control);
        }
    }

    /// <summary>
    /// EnsureRuntimeSurface returns at once when the surface already exists, so only the first
    /// layout builds it.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (RuntimeMode)
        {
            EnsureRuntimeSurface();
            UpdateRuntimeLayout();
        }
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        if (RuntimeMode)
        {
            UpdateRuntimeLayout();
        }
    }

    /// <summary>
    /// At runtime the panel scrolls first, then still calls base so MouseWheel subscribers are
    /// raised.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (RuntimeMode)
        {
            HandleMouseWheel(e);
        }
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Keys scroll only without modifiers and when focus is not in a text box, list, list view or
    /// tree view, which use these keys themselves. Returning SetScrollOffset's result leaves the
    /// key unconsumed when nothing can scroll.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (RuntimeMode && _runtimeSurfaceInitialized && (keyData & Keys.Modifiers) == 0
            && Control.FromChildHandle(msg.HWnd) is not (TextBoxBase or ListControl or ListView or TreeView))
        {
            int lineDelta = GetScrollLineSize();
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                    return SetScrollOffset(_scrollOffset - lineDelta);
                case Keys.Down:
                    return SetScrollOffset(_scrollOffset + lineDelta);
                case Keys.PageUp:
                    // A page is the viewport height minus one line, but at least one line; a 300
                    // px viewport with a 15 px font steps 285 px.
                    return SetScrollOffset(_scrollOffset - Math.Max(lineDelta, _viewportHeight - lineDelta));
                case Keys.PageDown:
                    return SetScrollOffset(_scrollOffset + Math.Max(lineDelta, _viewportHeight - lineDelta));
                case Keys.Home:
                    return SetScrollOffset(0);
                case Keys.End:
                    return SetScrollOffset(_maximumScrollOffset);
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The cleared flag and a true _movingControls make events raised during teardown skip layout
    /// and relocation. Handlers are unhooked before the scrollbar, content host and viewport are
    /// disposed, and disposing the content host also disposes the controls still inside it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _runtimeSurfaceInitialized = false;
            _movingControls = true;

            if (ContentHost != null)
            {
                ContentHost.ControlAdded -= ContentHostControlAdded;
                ContentHost.ControlRemoved -= ContentHostControlRemoved;
                ContentHost.Layout -= ContentHostLayout;
                ContentHost.MouseWheel -= ContentControlMouseWheel;
            }

            RuntimeViewport viewport = Viewport;
            if (viewport != null)
            {
                viewport.MouseWheel -= ContentControlMouseWheel;
            }

            // Iterates over a copy because DetachContentControl removes entries from the set.
            foreach (Control control in new List<Control>(_observedControls))
            {
                DetachContentControl(control);
            }
            _observedControls.Clear();

            EliteScrollBar scrollbar = _scrollbar;
            _scrollbar = null;
            if (scrollbar != null)
            {
                scrollbar.ScrollRequested -= ScrollbarScrollRequested;
                scrollbar.PageScrollRequested -= ScrollbarPageScrollRequested;
                scrollbar.MouseWheelScrolled -= ScrollbarMouseWheelScrolled;
                Controls.Remove(scrollbar);
                scrollbar.Dispose();
            }

            Panel contentHost = viewport == null || viewport.Controls.Count == 0 ? null : (Panel)viewport.Controls[0];
            if (viewport != null)
            {
                if (contentHost != null)
                {
                    viewport.Controls.Remove(contentHost);
                    contentHost.Dispose();
                }
                Controls.Remove(viewport);
                viewport.Dispose();
            }

            _movingControls = false;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The scrollbar reports an absolute offset, which SetScrollOffset clamps.
    /// </summary>
    private void ScrollbarScrollRequested(object sender, EliteScrollBarScrollEventArgs e)
    {
        SetScrollOffset(e.Offset);
    }

    private void ScrollbarPageScrollRequested(object sender, EliteScrollBarPageScrollEventArgs e)
    {
        PageScroll(e.Direction);
    }

    private void ScrollbarMouseWheelScrolled(object sender, MouseEventArgs e)
    {
        HandleMouseWheel(e);
    }

    /// <summary>
    /// Existing children are snapshotted, then the viewport, content host and hidden scrollbar are
    /// built and wired. The handlers and _runtimeSurfaceInitialized are set before the children
    /// move, so each moved control raises ContentHostControlAdded and gets attached.
    /// _movingControls stays true throughout, so adding the viewport and scrollbar is not treated
    /// as content, and layout waits for the next OnLayout or OnHandleCreated call.
    /// </summary>
    private void EnsureRuntimeSurface()
    {
        if (!RuntimeMode || _runtimeSurfaceInitialized || _movingControls)
        {
            return;
        }

        _movingControls = true;
        try
        {
            // Snapshot, because the loop at the end removes from Controls while it walks the list.
            List<Control> controls = new List<Control>();
            foreach (Control control in Controls)
            {
                controls.Add(control);
            }

            Rectangle displayRectangle = GetDisplayRectangleWithoutAutoScroll();
            RuntimeViewport viewport = new RuntimeViewport
            {
                BackColor = ResolveOpaqueBackColor(),
                BorderStyle = BorderStyle.None,
                TabStop = false
            };
            Panel contentHost = new Panel
            {
                BackColor = viewport.BackColor,
                BorderStyle = BorderStyle.None,
                TabStop = false
            };
            // Provisional bounds; UpdateRuntimeLayout recomputes them.
            viewport.Bounds = displayRectangle;
            contentHost.Size = viewport.ClientSize;
            _scrollbar = new EliteScrollBar { TabStop = false, Visible = false };
            _scrollbar.ScrollRequested += ScrollbarScrollRequested;
            _scrollbar.PageScrollRequested += ScrollbarPageScrollRequested;
            _scrollbar.MouseWheelScrolled += ScrollbarMouseWheelScrolled;
            viewport.Controls.Add(contentHost);
            Controls.Add(viewport);
            Controls.Add(_scrollbar);
            contentHost.ControlAdded += ContentHostControlAdded;
            contentHost.ControlRemoved += ContentHostControlRemoved;
            contentHost.Layout += ContentHostLayout;
            contentHost.MouseWheel += ContentControlMouseWheel;
            viewport.MouseWheel += ContentControlMouseWheel;
            _runtimeSurfaceInitialized = true;

            foreach (Control control in controls)
            {
                Controls.Remove(control);
                contentHost.Controls.Add(control);
            }
        }
        finally
        {
            _movingControls = false;
        }
    }

    private bool IsRuntimeSurfaceControl(Control control)
    {
        return ReferenceEquals(control, Viewport) || ReferenceEquals(control, _scrollbar);
    }

    /// <summary>
    /// Layout re-runs afterwards because _movingControls suppressed it during the move.
    /// </summary>
    private void MoveControlToContentHost(Control control)
    {
        Panel contentHost = ContentHost;
        if (contentHost == null || IsRuntimeSurfaceControl(control))
        {
            return;
        }

        _movingControls = true;
        try
        {
            Controls.Remove(control);
            contentHost.Controls.Add(control);
        }
        finally
        {
            _movingControls = false;
        }

        UpdateRuntimeLayout();
    }

    private void ContentHostControlAdded(object sender, ControlEventArgs e)
    {
        AttachContentControl(e.Control);
        UpdateRuntimeLayout();
    }

    private void ContentHostControlRemoved(object sender, ControlEventArgs e)
    {
        DetachContentControl(e.Control);
        UpdateRuntimeLayout();
    }

    private void ContentHostLayout(object sender, LayoutEventArgs e)
    {
        UpdateRuntimeLayout();
    }

    /// <summary>
    /// Subscribes recursively: a size, location or visibility change anywhere in the subtree
    /// re-runs layout, Enter scrolls the control into view, the wheel is routed here, and added or
    /// removed children are attached or detached. Returns early for a control already in the set,
    /// along with its subtree.
    /// </summary>
    private void AttachContentControl(Control control)
    {
        if (!_observedControls.Add(control))
        {
            return;
        }

        control.SizeChanged += ContentControlChanged;
        control.LocationChanged += ContentControlChanged;
        control.VisibleChanged += ContentControlChanged;
        control.Enter += ContentControlEntered;
        control.MouseWheel += ContentControlMouseWheel;
        control.ControlAdded += ObservedControlAdded;
        control.ControlRemoved += ObservedControlRemoved;

        foreach (Control child in control.Controls)
        {
            AttachContentControl(child);
        }
    }

    /// <summary>
    /// Mirror of AttachContentControl, removing the same handlers from the control and its subtree.
    /// </summary>
    private void DetachContentControl(Control control)
    {
        if (!_observedControls.Remove(control))
        {
            return;
        }

        control.SizeChanged -= ContentControlChanged;
        control.LocationChanged -= ContentControlChanged;
        control.VisibleChanged -= ContentControlChanged;
        control.Enter -= ContentControlEntered;
        control.MouseWheel -= ContentControlMouseWheel;
        control.ControlAdded -= ObservedControlAdded;
        control.ControlRemoved -= ObservedControlRemoved;

        foreach (Control child in control.Controls)
        {
            DetachContentControl(child);
        }
    }

    private void ObservedControlAdded(object sender, ControlEventArgs e)
    {
        AttachContentControl(e.Control);
        UpdateRuntimeLayout();
    }

    private void ObservedControlRemoved(object sender, ControlEventArgs e)
    {
        DetachContentControl(e.Control);
        UpdateRuntimeLayout();
    }

    private void ContentControlChanged(object sender, EventArgs e)
    {
        UpdateRuntimeLayout();
    }

    /// <summary>
    /// Enter fires when focus moves into an observed control, for example by Tab, so focused
    /// controls scroll into view.
    /// </summary>
    private void ContentControlEntered(object sender, EventArgs e)
    {
        if (sender is Control control)
        {
            EnsureControlVisible(control);
        }
    }

    private void ContentControlMouseWheel(object sender, MouseEventArgs e)
    {
        // Mono raises plain MouseEventArgs and always passes the wheel on to every parent, where
        // OnMouseWheel scrolls once; only a handled-state wheel is taken here.
        if (e is not HandledMouseEventArgs handledArgs || handledArgs.Handled)
        {
            return;
        }
        handledArgs.Handled = true;
        HandleMouseWheel(e);
    }

    /// <summary>
    /// A positive Delta scrolls up. With a 15 px font and 3 wheel lines, Delta 120 lowers the
    /// offset by 45, and Delta -240 raises it by 90. C# remainder keeps the dividend's sign, so a
    /// leftover of -60 is cancelled by a later +60. Deltas arriving when nothing can scroll are
    /// dropped, not accumulated.
    /// </summary>
    private void HandleMouseWheel(MouseEventArgs e)
    {
        if (_maximumScrollOffset <= 0 || e.Delta == 0)
        {
            return;
        }

        _wheelRemainder += e.Delta;
        int notches = _wheelRemainder / WheelDelta;
        _wheelRemainder %= WheelDelta;
        if (notches != 0)
        {
            SetScrollOffset(_scrollOffset - notches * GetScrollLineSize() * GetMouseWheelScrollLines());
        }
    }

    /// <summary>
    /// A non-positive system setting falls back to one page worth of lines: viewport height over
    /// line size, at least 1, so 300/15 gives 20 lines.
    /// </summary>
    private int GetMouseWheelScrollLines()
    {
        int lines = SystemInformation.MouseWheelScrollLines;
        if (lines <= 0)
        {
            return Math.Max(1, _viewportHeight / GetScrollLineSize());
        }

        return lines;
    }

    /// <summary>
    /// Font height, at least 1, so the division in GetMouseWheelScrollLines never divides by zero.
    /// </summary>
    private int GetScrollLineSize()
    {
        return Math.Max(1, Font.Height);
    }

    /// <summary>
    /// The control's client area is mapped via screen coordinates into the content host, whose
    /// coordinates do not move with scrolling, so Top compares directly with the offset. Scrolling
    /// is minimal: above the view aligns the top, below aligns the bottom, and a control taller
    /// than the view keeps its top. With offset 100 and viewport 200, a control spanning 250..330
    /// gives offset 130.
    /// </summary>
    private void EnsureControlVisible(Control control)
    {
        Panel contentHost = ContentHost;
        RuntimeViewport viewport = Viewport;
        if (contentHost == null || viewport == null || _maximumScrollOffset <= 0 || !control.Visible)
        {
            return;
        }

        Rectangle controlRectangle = contentHost.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        int newOffset = _scrollOffset;
        if (controlRectangle.Top < newOffset)
        {
            newOffset = controlRectangle.Top;
        }
        else if (controlRectangle.Bottom > newOffset + _viewportHeight)
        {
            newOffset = controlRectangle.Bottom - _viewportHeight;
        }

        SetScrollOffset(newOffset);
    }

    /// <summary>
    /// Up to three passes, because showing the scrollbar narrows the viewport, which can re-layout
    /// children and change the content height. The loop stops once the width and scrollbar need
    /// agree; after three passes the last values stand. The maximum offset, clamping and content
    /// placement follow.
    /// </summary>
    private void UpdateRuntimeLayout()
    {
        Panel contentHost = ContentHost;
        RuntimeViewport viewport = Viewport;
        if (!RuntimeMode || !_runtimeSurfaceInitialized || _movingControls || _layoutInProgress || viewport == null || contentHost == null)
        {
            return;
        }

        _layoutInProgress = true;
        try
        {
            ApplyRuntimeBackColor(viewport, contentHost);
            Rectangle displayRectangle = GetDisplayRectangleWithoutAutoScroll();
            _viewportHeight = Math.Max(0, displayRectangle.Height);
            int scrollbarWidth = SystemInformation.VerticalScrollBarWidth;
            int viewWidth = Math.Max(0, displayRectangle.Width);
            bool scrollbarVisible = false;

            for (int pass = 0; pass < 3; pass++)
            {
                viewport.Bounds = new Rectangle(displayRectangle.X, displayRectangle.Y, viewWidth, _viewportHeight);
                // During the passes the height never drops below its current value; only the
                // sizing after the loop can shrink it to the measured content.
                contentHost.Size = new Size(viewWidth, Math.Max(_viewportHeight, contentHost.Height));
                contentHost.PerformLayout();
                _contentHeight = CalculateContentHeight();

                bool needsScrollbar = _contentHeight > _viewportHeight;
                int nextWidth = Math.Max(0, displayRectangle.Width - (needsScrollbar ? scrollbarWidth : 0));
                if (nextWidth == viewWidth && needsScrollbar == scrollbarVisible)
                {
                    scrollbarVisible = needsScrollbar;
                    break;
                }
                scrollbarVisible = needsScrollbar;
                viewWidth = nextWidth;
            }

            viewport.Bounds = new Rectangle(displayRectangle.X, displayRectangle.Y, viewWidth, _viewportHeight);
            _maximumScrollOffset = Math.Max(0, _contentHeight - _viewportHeight);
            // Clamped because content may have shrunk: content 800 and viewport 300 give maximum
            // 500, so an offset of 600 becomes 500.
            _scrollOffset = Clamp(_scrollOffset, 0, _maximumScrollOffset);
            contentHost.Size = new Size(viewWidth, Math.Max(_viewportHeight, _contentHeight));
            contentHost.Location = new Point(0, -_scrollOffset);
            contentHost.PerformLayout();

            // The scrollbar sits at the right edge of the padded area, in the width the viewport
            // gave up.
            _scrollbar.Bounds = new Rectangle(displayRectangle.Right - scrollbarWidth, displayRectangle.Y, scrollbarWidth, _viewportHeight);
            // Hidden when the viewport has zero width or height, even if the content overflows.
            _scrollbar.Visible = scrollbarVisible && viewWidth > 0 && _viewportHeight > 0;
            _scrollbar.SetScrollState(_contentHeight, _viewportHeight, _scrollOffset);
        }
        finally
        {
            _layoutInProgress = false;
        }
    }

    /// <summary>
    /// Padded client area built from ClientRectangle and Padding; width and height stop at zero
    /// when the padding exceeds the size.
    /// </summary>
    private Rectangle GetDisplayRectangleWithoutAutoScroll()
    {
        Rectangle rectangle = ClientRectangle;
        rectangle.X += Padding.Left;
        rectangle.Y += Padding.Top;
        rectangle.Width = Math.Max(0, rectangle.Width - Padding.Horizontal);
        rectangle.Height = Math.Max(0, rectangle.Height - Padding.Vertical);
        return rectangle;
    }

    /// <summary>
    /// Lowest Bottom of the content host's visible direct children, at least the viewport height;
    /// nested controls count only through their parent's bounds.
    /// </summary>
    private int CalculateContentHeight()
    {
        int bottom = 0;
        Panel contentHost = ContentHost;
        if (contentHost == null)
        {
            return _viewportHeight;
        }

        foreach (Control control in contentHost.Controls)
        {
            if (control.Visible)
            {
                bottom = Math.Max(bottom, control.Bottom);
            }
        }

        return Math.Max(_viewportHeight, bottom);
    }

    /// <summary>
    /// Clamps the value, moves the content host and updates the scrollbar, without re-running
    /// layout. Returns true when the offset changed, or when it is unchanged but scrolling is
    /// possible (Home while already at the top); false only when the content fits.
    /// </summary>
    private bool SetScrollOffset(int value)
    {
        int clampedValue = Clamp(value, 0, _maximumScrollOffset);
        if (_scrollOffset == clampedValue)
        {
            return _maximumScrollOffset > 0;
        }

        _scrollOffset = clampedValue;
        Panel contentHost = ContentHost;
        if (contentHost != null)
        {
            contentHost.Location = new Point(0, -_scrollOffset);
        }

        if (_scrollbar != null)
        {
            _scrollbar.SetScrollState(_contentHeight, _viewportHeight, _scrollOffset);
        }

        return true;
    }

    /// <summary>
    /// direction multiplies the page size, so its sign picks up or down.
    /// </summary>
    private void PageScroll(int direction)
    {
        int pageSize = Math.Max(GetScrollLineSize(), _viewportHeight - GetScrollLineSize());
        SetScrollOffset(_scrollOffset + direction * pageSize);
    }

    /// <summary>
    /// Applies maximum first, then minimum, so minimum wins if the two cross; here maximum is never
    /// below 0.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// Marker type that lets the Viewport property find the viewport among this panel's children.
    /// </summary>
    private sealed class RuntimeViewport : Panel
    {
    }
}
