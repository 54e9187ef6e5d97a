/*
 * Draws a row of icon buttons in the strip of the overlay texture below the game image and turns
 * SteamVR pointer events into toolbar actions. DrawContent lays out the buttons from the host's
 * texture size, fills each icon with a brush for its state, records each button's rectangle and
 * then draws an info band showing the current transform value or a hover tooltip. Pointer handlers
 * map normalized coordinates to texture pixels and hit-test them against those recorded
 * rectangles, so DrawContent must have run since the pointer last left the margin before any hit
 * can register. A press followed by a release on the same button runs ExecuteAction, which starts,
 * toggles or requests a mode through the host. Brushes, icon geometries and the text layout are
 * created lazily, dropped when the render target is replaced and disposed in Dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using EliteG19s.Options;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace EliteG19s
{
    /// <summary>
    /// Bottom toolbar renderer for SteamVRManager / the VR overlay.
    /// 
    /// Renders a small row of icon buttons inside the bottom margin region
    /// below the game frame (below the Y=Height-1 boundary). The toolbar is shown
    /// through the <see cref="ShowToolbar"/> flag and auto-hides after
    /// <see cref="VisibleTimeout"/> of pointer inactivity (never interrupts
    /// an active transform interaction).
    /// 
    /// All drawing calls go through the host-supplied <see cref="ISteamVRToolbarHost"/>
    /// so brushes are never recreated per frame and the D2D RenderTarget stays owned
    /// by the host.
    /// </summary>
    internal sealed class SteamVRToolbar : IDisposable
    {
        /// <summary>
        /// Source of the render target, factory, texture size, current mode and transform, and the
        /// callbacks that actions use.
        /// </summary>
        private readonly ISteamVRToolbarHost _host;

        /// <summary>
        /// Button rectangles in texture pixels from the last DrawContent, one per visible button;
        /// GetHitIndex tests pointers against them.
        /// </summary>
        private RectangleF[] _toolbarRects;
        /// <summary>
        /// Set by DrawContent and cleared when the pointer leaves the margin, so hit tests return
        /// -1 until the buttons are drawn again.
        /// </summary>
        private bool _toolbarRectsInitialized;

        // Action metadata
        private PathGeometry[] _toolbarGeometries;

        // Cached brushes
        private SolidColorBrush _inactiveBrush;
        /// <summary>
        /// Fill used for the hovered button, and in monitor mode only while its single button is
        /// hovered.
        /// </summary>
        private SolidColorBrush _hoverBrush;
        /// <summary>
        /// Fill for the button whose mode is active, and in monitor mode for the button when not
        /// hovered.
        /// </summary>
        private SolidColorBrush _activeBrush;
        /// <summary>
        /// Reused while the info text and its box size stay unchanged; rebuilt in DrawContent when
        /// either differs.
        /// </summary>
        private SharpDX.DirectWrite.TextLayout _infoTextLayout;
        private SolidColorBrush _infoTextBrush;
        private SolidColorBrush _infoBackgroundBrush;
        /// <summary>
        /// String last built from _cachedInfoTextState; returned again while the quantized state is
        /// equal.
        /// </summary>
        private string _cachedInfoText;
        /// <summary>
        /// Text that _infoTextLayout was built from, compared ordinally to decide whether the
        /// layout must be rebuilt.
        /// </summary>
        private string _cachedInfoTextLayoutText;
        /// <summary>
        /// Quantized info state behind _cachedInfoText; valid only while _hasCachedInfoTextState is
        /// true.
        /// </summary>
        private InfoTextState _cachedInfoTextState;
        private bool _hasCachedInfoTextState;
        /// <summary>
        /// -1 is the "no layout" value set whenever the layout is dropped, kept alongside the null
        /// layout check.
        /// </summary>
        private float _cachedInfoTextLayoutWidth = -1f;
        private float _cachedInfoTextLayoutHeight = -1f;

        // Toolbar button layout.
        // The toolbar lives in the bottom margin (Top = this.Height, Bottom <= TextureHeight).
        private const float InfoPadding = 6f;
        /// <summary>
        /// Vertical gap in pixels between the bottom of the buttons and the top of the info band.
        /// </summary>
        private const float InfoGap = 6f;
        /// <summary>
        /// Corner radius in pixels of the info band's rounded background.
        /// </summary>
        private const float InfoCorner = 6f;
        /// <summary>
        /// Pixel gap kept between the game boundary and the buttons, and between the buttons and
        /// the texture's bottom edge.
        /// </summary>
        private const int Margin = 8;
        /// <summary>
        /// Upper bound on the button side length; CalculateButtonSize only ever lowers it.
        /// </summary>
        private const int ButtonSize = 64;

        // Interaction state for SteamVR tap/drag handling.
        private int _mousePressedIndex = -1;
        /// <summary>
        /// Index of the button under the pointer, or -1; drives the hover fill, the tooltip text
        /// and the haptic pulse on change.
        /// </summary>
        private int _hoveredIndex = -1;

        // SteamVRToolbar auto-hides after VisibleTimeout of pointer inactivity;
        // active transform sessions remain visible even if the pointer is still.
        public bool ShowToolbar { get; set; }
        /// <summary>
        /// Example: with no mode active and no grab, a toolbar last touched at 12:00:00 is hidden
        /// by the first UpdateVisibility after 12:00:30.
        /// </summary>
        internal static TimeSpan VisibleTimeout => TimeSpan.FromSeconds(30);

        /// <summary>
        /// DateTime.MinValue means the pointer has never been seen, which makes UpdateVisibility
        /// leave ShowToolbar unchanged.
        /// </summary>
        private DateTime _lastMouseMove = DateTime.MinValue;
        /// <summary>
        /// Last pointer pixel, kept so HandlePointerMove can skip hit testing when a sample repeats
        /// the previous one.
        /// </summary>
        private int _lastPointerPixelX = -1;
        private int _lastPointerPixelY = -1;
        /// <summary>
        /// False until the first move, so the first sample is always treated as a change.
        /// </summary>
        private bool _hasLastPointerMove;
        // True when the last pointer sample was inside the toolbar margin.
        private bool _lastPointerInToolbarMargin;

        // Last pointer UV that landed in the toolbar's bottom margin. Used as the
        // initial captured sample when interactive transform mode begins so
        // the first drag delta is already consistent with the start pose.
        public SharpDX.Vector2 LastMouseUV { get; private set; }

        /// <summary>
        /// The host is stored without a null check; every later member dereferences it.
        /// </summary>
        public SteamVRToolbar(ISteamVRToolbarHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Bundles visibility, hover index, host mode, monitor flag and the same quantized info
        /// values that GetInfoText uses into one value.
        /// </summary>
        internal SteamVRToolbarRenderState CaptureRenderState()
        {
            // Built fresh from the current host transform rather than from the cached state, so it
            // reflects the latest values.
            var state = CreateInfoTextState();
            return new SteamVRToolbarRenderState(ShowToolbar, _hoveredIndex, _host.ActiveMode, _host.IsMonitorMode, (int)state.Kind, state.Value1, state.Value2, state.Value3);
        }

        // Called by SteamVRManager when the D2D RenderTarget is (re)created so we
        // drop brushes that were tied to a previous render target.
        public void NotifyRenderTargetRecreated()
        {
            // Each cached resource is disposed then nulled so DrawContent recreates it on the next
            // frame against the new target.
            _inactiveBrush?.Dispose();
            _inactiveBrush = null;
            _hoverBrush?.Dispose();
            _hoverBrush = null;
            _activeBrush?.Dispose();
            _activeBrush = null;
            _infoTextLayout?.Dispose();
            _infoTextLayout = null;
            _infoTextBrush?.Dispose();
            _infoTextBrush = null;
            _infoBackgroundBrush?.Dispose();
            _infoBackgroundBrush = null;
            // Geometries are only dropped here, not disposed; DrawContent rebuilds all eight from
            // the host factory on its next call.
            _toolbarGeometries = null;
        }

        /// <summary>
        /// Uses the current UTC time as the start of the inactivity window.
        /// </summary>
        public void NotifyModeStarted()
        {
            NotifyModeStarted(DateTime.UtcNow);
        }

        /// <summary>
        /// Shows the toolbar and restarts the inactivity window so the timeout counts from the mode
        /// start.
        /// </summary>
        internal void NotifyModeStarted(DateTime utcNow)
        {
            ShowToolbar = true;
            _lastMouseMove = utcNow;
        }

        /// <summary>
        /// Uses the current UTC time for the inactivity window.
        /// </summary>
        public void NotifyModeEnded()
        {
            NotifyModeEnded(DateTime.UtcNow);
        }

        internal void NotifyModeEnded(DateTime utcNow)
        {
            // Clear transient hover only. A button pressed just before Stop can
            // still receive its release action in the same SteamVR event
            // batch; clearing the pressed index here suppresses that action.
            _hoveredIndex = -1;
            // Restarting the inactivity window keeps the toolbar visible for up to another
            // VisibleTimeout after a mode ends.
            _lastMouseMove = utcNow;
        }

        /// <summary>
        /// Uses the current UTC time when checking the inactivity timeout.
        /// </summary>
        public void UpdateVisibility()
        {
            UpdateVisibility(DateTime.UtcNow);
        }

        /// <summary>
        /// Only ever hides the toolbar; showing it is left to pointer moves and mode starts.
        /// </summary>
        internal void UpdateVisibility(DateTime utcNow)
        {
            // A hidden toolbar stays hidden, and the timeout is not applied before any pointer
            // move or mode start has set a time.
            if (!ShowToolbar || _lastMouseMove == DateTime.MinValue)
                return;

            // Stays visible while any mode is active or the host is grabbing, regardless of how
            // long the pointer has been still.
            ShowToolbar = _host.ActiveMode != SteamVRInteractionMode.None
                || _host.IsGrabbing
                || (utcNow - _lastMouseMove) <= VisibleTimeout;
        }

        // -----------------------------------------------------------------
        // Hit detection
        // -----------------------------------------------------------------

        /// <summary>Returns true if a toolbar button was pressed (consumes the event).</summary>
        public bool HandleMouseDown(ref Valve.VR.VREvent_Mouse_t mouseData, System.Windows.Forms.MouseButtons button)
        {
            // The button argument is not used; any pointer button can press a toolbar button.
            MapToPixels(ref mouseData, out int px, out int py);
            // Returning true tells the caller the press landed on a button and should not be
            // handled elsewhere.
            return HandlePointerDown(px, py);
        }

        /// <summary>Returns true if a toolbar button was activated (consumes the event).</summary>
        public bool HandleMouseUp(ref Valve.VR.VREvent_Mouse_t mouseData, System.Windows.Forms.MouseButtons button, uint controllerIndex)
        {
            // The controller index is passed through so a started mode knows which controller
            // drives it.
            MapToPixels(ref mouseData, out int px, out int py);
            return HandlePointerUp(px, py, controllerIndex);
        }

        /// <summary>
        /// normY is compared with the host's lower texture bound to decide whether the pointer is
        /// in the toolbar margin.
        /// </summary>
        public void HandleMouseMove(ref Valve.VR.VREvent_Mouse_t mouseData, float normY)
        {
            MapToPixels(ref mouseData, out int px, out int py);
            // Below TextureBoundsVMin in normalized V means the pointer is under the game image,
            // where the toolbar lives.
            bool inMargin = normY < _host.TextureBoundsVMin;

            // The raw mouse x and y are stored as the UV sample that later seeds a transform
            // interaction.
            if (inMargin) HandlePointerMove(new SharpDX.Vector2(mouseData.x, mouseData.y), px, py, inMargin);
            else HandlePointerMove(new SharpDX.Vector2(mouseData.x, mouseData.y), px, py, inMargin);
        }

        /// <summary>
        /// Uses the current UTC time for the inactivity window.
        /// </summary>
        internal void HandlePointerMove(SharpDX.Vector2 uv, int px, int py, bool inToolbarMargin)
        {
            HandlePointerMove(uv, px, py, inToolbarMargin, DateTime.UtcNow);
        }

        /// <summary>
        /// Records the sample first so the next call compares against it, then either refreshes
        /// hover inside the margin or clears toolbar state outside it.
        /// </summary>
        internal void HandlePointerMove(SharpDX.Vector2 uv, int px, int py, bool inToolbarMargin, DateTime utcNow)
        {
            bool pointerChanged = !_hasLastPointerMove
                || _lastPointerPixelX != px
                || _lastPointerPixelY != py
                || _lastPointerInToolbarMargin != inToolbarMargin;
            // Read before the overwrite below so the outside branch knows whether the pointer just
            // left the margin.
            bool wasInToolbarMargin = _lastPointerInToolbarMargin;
            _hasLastPointerMove = true;
            _lastPointerPixelX = px;
            _lastPointerPixelY = py;
            _lastPointerInToolbarMargin = inToolbarMargin;

            if (inToolbarMargin)
            {
                // Any pointer in the margin shows the toolbar and restarts the inactivity timeout,
                // even if the pixel did not change.
                ShowToolbar = true;
                _lastMouseMove = utcNow;
                // Only margin samples update LastMouseUV, so a mode started from a button begins
                // from a point on the toolbar.
                LastMouseUV = uv;

                if (pointerChanged)
                    // Only re-evaluate hit detection when the pointer actually moved; an unchanged
                    // pixel sample cannot change which button is under the pointer.
                    UpdateHoverFromPixel(px, py);
                // Returning here keeps the outside-margin reset below from clearing the hover just
                // set.
                return;
            }

            // Outside the margin the toolbar only stays visible while a transform
            // interaction or grab is active.
            ShowToolbar = _host.ActiveMode != SteamVRInteractionMode.None || _host.IsGrabbing;
            // Clearing the flag makes GetHitIndex return -1 until the next DrawContent, so a stale
            // layout cannot be hit after the pointer returns.
            if (wasInToolbarMargin || _hoveredIndex != -1 || _toolbarRectsInitialized)
            {
                _toolbarRectsInitialized = false;
                _hoveredIndex = -1;
            }
        }

        /// <summary>
        /// Remembers which button was pressed so HandlePointerUp can require the release on the
        /// same button.
        /// </summary>
        internal bool HandlePointerDown(int px, int py)
        {
            int hit = GetHitIndex(px, py);
            // A press off every button clears any earlier press so a later release cannot trigger
            // it.
            if (hit == -1)
            {
                _mousePressedIndex = -1;
                return false;
            }

            _mousePressedIndex = hit;
            return true;
        }

        /// <summary>
        /// An action fires only when press and release hit the same button; dragging off a button
        /// before release cancels it.
        /// </summary>
        internal bool HandlePointerUp(int px, int py, uint controllerIndex)
        {
            int hit = GetHitIndex(px, py);
            if (hit != -1 && hit == _mousePressedIndex)
            {
                // The action runs before the press is cleared, so a mode it starts sees the press
                // still recorded.
                ExecuteAction(hit, controllerIndex);
                _mousePressedIndex = -1;
                return true;
            }

            // The pressed index is cleared on every release, matched or not.
            _mousePressedIndex = -1;
            return false;
        }

        // -----------------------------------------------------------------
        // Rendering
        // -----------------------------------------------------------------

        public void DrawContent()
        {
            try
            {
                // Drawing is skipped without error when the host has no usable render target.
                var renderTarget = _host.RenderTarget;
                if (renderTarget == null || renderTarget.IsDisposed) return;

                int texW = _host.TextureWidth;
                int texH = _host.TextureHeight;
                // A zero texture dimension would make all layout math meaningless, so nothing is
                // drawn.
                if (texW == 0 || texH == 0) return;

                // Buttons are positioned relative to the last row of the game image, at Height -
                // 1.
                float gameBoundaryY = _host.Height - 1; // last selectable row
                // Monitor mode shows only one button, drawn with the monitor icon; otherwise all
                // eight action buttons are shown.
                int toolbarIconCount = _host.IsMonitorMode ? 1 : 8;
                int btnSize = CalculateButtonSize(toolbarIconCount);
                float btnSpacing = 8f;

                // Example: eight 64-pixel buttons with 8-pixel gaps need 8*64 + 7*8 = 568 pixels.
                float totalBtnWidth = toolbarIconCount * btnSize + (toolbarIconCount - 1) * btnSpacing;
                if (totalBtnWidth > texW)
                {
                    // When the row is wider than the texture, the button size is recomputed to
                    // fit; a 400-pixel texture gives floor((400 - 56) / 8) = 43, a row of exactly
                    // 400.
                    btnSize = (int)Math.Floor((texW - (toolbarIconCount - 1) * btnSpacing) / toolbarIconCount);
                    // Eight pixels is the smallest button drawn, so very narrow textures can still
                    // produce a row wider than the texture.
                    if (btnSize < 8) btnSize = 8;
                    totalBtnWidth = toolbarIconCount * btnSize + (toolbarIconCount - 1) * btnSpacing;
                }

                // Centers the row; with a 1024-pixel texture and a 568-pixel row, startX is 228.
                // Rows wider than the texture start at 0.
                float startX = Math.Max(0f, (texW - totalBtnWidth) / 2f);
                float btnStartY = gameBoundaryY + Margin;
                // If the buttons would run past the bottom margin they are moved up so their
                // bottom sits Margin pixels above the texture edge.
                if (btnStartY + btnSize > texH - Margin)
                    btnStartY = texH - btnSize - Margin;

                // Reallocated only when the button count changes, such as entering or leaving
                // monitor mode.
                if (_toolbarRects == null || _toolbarRects.Length != toolbarIconCount)
                    _toolbarRects = new RectangleF[toolbarIconCount];

                if (_inactiveBrush == null)
                    _inactiveBrush = _host.CreateSolidColorBrush(new SharpDX.Color(0.6f, 0.6f, 0.6f, 0.95f));
                if (_hoverBrush == null)
                    _hoverBrush = _host.CreateBrush(EliteColors.Orange);
                if (_activeBrush == null)
                    _activeBrush = _host.CreateBrush(EliteColors.Blue);

                // Lazy-init action metadata.
                if (_toolbarGeometries == null || _toolbarGeometries.Length < 8)
                {
                    _toolbarGeometries = new PathGeometry[8];
                    var d2d = _host.D2DFactory;
                    _toolbarGeometries[0] = ToolbarIcons.ToolbarTiltVertical(d2d);
                    _toolbarGeometries[1] = ToolbarIcons.ToolbarRotate(d2d);
                    _toolbarGeometries[2] = ToolbarIcons.ToolbarTiltHorizontal(d2d);
                    _toolbarGeometries[3] = ToolbarIcons.ToolbarMove(d2d);
                    _toolbarGeometries[4] = ToolbarIcons.ToolbarOpacity(d2d);
                    _toolbarGeometries[5] = ToolbarIcons.ToolbarResize(d2d);
                    _toolbarGeometries[6] = ToolbarIcons.ToolbarReset(d2d);
                    _toolbarGeometries[7] = ToolbarIcons.ToolbarMonitor(d2d);
                }

                for (int i = 0; i < toolbarIconCount; i++)
                {
                    float x = startX + i * (btnSize + btnSpacing);
                    var rect = new RectangleF(x, btnStartY, btnSize, btnSize);

                    SolidColorBrush bg = _inactiveBrush;
                    // In monitor mode the single button is always highlighted, swapping to the
                    // hover fill when the pointer is over it.
                    if (_host.IsMonitorMode)
                    {
                        bg = _hoveredIndex == i ? _hoverBrush : _activeBrush;
                    }
                    else
                    {
                        // The button whose index plus one equals the numeric ActiveMode is shown
                        // as active; active takes priority over hover.
                        if (_host.ActiveMode != SteamVRInteractionMode.None && (int)_host.ActiveMode == i + 1)
                            bg = _activeBrush;
                        else if (_hoveredIndex == i)
                            bg = _hoverBrush;
                    }

                    PathGeometry geometry = null;
                    if (_host.IsMonitorMode)
                        geometry = _toolbarGeometries[7];
                    else
                        geometry = _toolbarGeometries != null && i < _toolbarGeometries.Length ? _toolbarGeometries[i] : null;

                    if (geometry != null)
                    {
                        var oldTransform = renderTarget.Transform;
                        // Icons are defined in a 64-unit box; for a 64-pixel button the padding is
                        // max(2, 7.68) = 7.68, giving a 48.64-pixel icon at scale 0.76, centered
                        // 7.68 pixels in.
                        float iconPadding = Math.Max(2f, btnSize * 0.12f);
                        float availableSize = rect.Width - (iconPadding * 2f);
                        float availableHeight = rect.Height - (iconPadding * 2f);
                        float iconScale = Math.Min(availableSize, availableHeight) / 64f;
                        float offsetX = rect.Left + (rect.Width - 64f * iconScale) / 2f;
                        float offsetY = rect.Top + (rect.Height - 64f * iconScale) / 2f;
                        var iconTransform = new RawMatrix3x2(iconScale, 0f, 0f, iconScale, offsetX, offsetY);

                        // The icon's scale-and-offset transform replaces the target's transform
                        // only for this fill.
                        renderTarget.Transform = iconTransform;
                        renderTarget.FillGeometry(geometry, bg);
                        // Restoring the previous transform keeps later buttons and the info band
                        // from being drawn scaled.
                        renderTarget.Transform = oldTransform;
                    }
                    else
                    {
                        // A plain rectangle stands in when no icon geometry is available for the
                        // index.
                        renderTarget.FillRectangle(rect, bg);
                    }

                    // Rectangles are stored exactly as drawn so hit testing matches what the user
                    // sees.
                    _toolbarRects[i] = rect;
                }

                // From here on pointer samples can hit buttons until the pointer next leaves the
                // margin.
                _toolbarRectsInitialized = true;

                // ------------------------------------------------------------------
                // Dynamic transform value overlay — drawn in the info band below the toolbar
                // ------------------------------------------------------------------
                var infoText = GetInfoText();
                // No band is drawn when there is no mode value or tooltip to show.
                if (!string.IsNullOrEmpty(infoText))
                {
                    try
                    {
                        if (_infoTextBrush == null)
                            _infoTextBrush = _host.CreateBrush(EliteColors.White);
                        if (_infoBackgroundBrush == null)
                            _infoBackgroundBrush = _host.CreateSolidColorBrush(new SharpDX.Color(0f, 0f, 0f, 0.6f));

                        float totalTransformSize = totalBtnWidth;
                        // The band is as wide as the button row but no wider than the texture
                        // minus 16 pixels; a 568-pixel row on a 1024-pixel texture gives 568.
                        float infoW = Math.Min(totalTransformSize, texW - (InfoPadding * 0f) - 16f);
                        float infoH = 30f;
                        // The band starts no further left than the first button; with the example
                        // above it starts at 228.
                        float infoX = Math.Max(startX, (texW - infoW) / 2f);
                        // Sits InfoGap pixels below the buttons; buttons at 607 of height 64 put
                        // the band at 677.
                        float infoY = btnStartY + btnSize + InfoGap;

                        var draw = new RoundedRectangle
                        {
                            Rect = new RawRectangleF(infoX, infoY, infoX + infoW, infoY + infoH),
                            RadiusX = InfoCorner,
                            RadiusY = InfoCorner
                        };
                        renderTarget.FillRoundedRectangle(draw, _infoBackgroundBrush);

                        // The text box is inset 6 pixels on each side, leaving 18 pixels of height
                        // in the 30-pixel band.
                        var textRect = new RectangleF(infoX + 6f, infoY + 6f, infoW - 12f, infoH - 12f);
                        float textWidth = textRect.Width;
                        float textHeight = textRect.Height;
                        // The layout is rebuilt when there is none, the text changed, or the box
                        // size changed.
                        if (_infoTextLayout == null
                            || !string.Equals(_cachedInfoTextLayoutText, infoText, StringComparison.Ordinal)
                            || Math.Abs(_cachedInfoTextLayoutWidth - textWidth) > float.Epsilon
                            || Math.Abs(_cachedInfoTextLayoutHeight - textHeight) > float.Epsilon)
                        {
                            _infoTextLayout?.Dispose();
                            _infoTextLayout = _host.CreateTextLayout(EliteFont.Verdana, FontSize.Small, infoText, textWidth, textHeight);
                            _cachedInfoTextLayoutText = infoText;
                            _cachedInfoTextLayoutWidth = textWidth;
                            _cachedInfoTextLayoutHeight = textHeight;
                        }

                        renderTarget.DrawTextLayout(new Vector2(textRect.Left, textRect.Top), _infoTextLayout, _infoTextBrush);
                    }
                    catch (Exception ex)
                    {
                        // A failure in the info band is logged and does not stop the buttons drawn
                        // above.
                        Trace.TraceWarning($"SteamVRToolbar info text rendering failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other drawing failure is logged and the frame's toolbar drawing ends;
                // exceptions do not leave this method.
                Trace.TraceWarning($"SteamVRToolbar.DrawContent failed: {ex.Message}");
            }
        }

        // -----------------------------------------------------------------
        // Disposal
        // -----------------------------------------------------------------

        public void Dispose()
        {
            // Geometries are disposed one by one inside their own catches so one failing dispose
            // does not skip the rest.
            try
            {
                if (_toolbarGeometries != null)
                {
                    foreach (var g in _toolbarGeometries) { try { g?.Dispose(); } catch { } }
                    _toolbarGeometries = null;
                }
            }
            catch { }

            try
            {
                // All brush and layout disposals share one try; the finally nulls every field even
                // if one dispose throws.
                _inactiveBrush?.Dispose();
                _hoverBrush?.Dispose();
                _activeBrush?.Dispose();
                _infoTextLayout?.Dispose();
                _infoTextBrush?.Dispose();
                _infoBackgroundBrush?.Dispose();
            }
            catch { }
            finally {
                _inactiveBrush = null;
                _hoverBrush = null;
                _activeBrush = null;
                _infoTextLayout = null;
                _infoTextBrush = null;
                _infoBackgroundBrush = null;
                // Text caches are reset so any later GetInfoText or DrawContent rebuilds them from
                // scratch.
                _cachedInfoText = null;
                _cachedInfoTextLayoutText = null;
                _hasCachedInfoTextState = false;
                _cachedInfoTextLayoutWidth = -1f;
                _cachedInfoTextLayoutHeight = -1f;
            }
        }

        // -----------------------------------------------------------------
        // Internals
        // -----------------------------------------------------------------

        internal string GetInfoText()
        {
            // Text is cached against the quantized state, so the string is rebuilt only when a
            // shown digit or the tooltip changes.
            var state = CreateInfoTextState();
            if (!state.HasText)
            {
                // With nothing to show every text cache and the layout are dropped, so a later
                // value always builds fresh text.
                _cachedInfoText = null;
                _cachedInfoTextLayoutText = null;
                _hasCachedInfoTextState = false;
                _infoTextLayout?.Dispose();
                _infoTextLayout = null;
                _cachedInfoTextLayoutWidth = -1f;
                _cachedInfoTextLayoutHeight = -1f;
                return null;
            }

            // Example: positions 1.231 and 1.234 both quantize to 123, so the cached "Pos" string
            // is returned unchanged.
            if (_hasCachedInfoTextState && _cachedInfoTextState.Equals(state))
                return _cachedInfoText;

            _cachedInfoTextState = state;
            _hasCachedInfoTextState = true;
            _cachedInfoText = BuildInfoText(state);
            return _cachedInfoText;
        }

        /// <summary>
        /// Value equality over the kind and up to three quantized integers; unused values stay 0.
        /// </summary>
        private readonly struct InfoTextState : IEquatable<InfoTextState>
        {
            /// <summary>
            /// Optional values default to 0 so kinds carrying fewer numbers still compare equal
            /// when unchanged.
            /// </summary>
            public InfoTextState(
                InfoTextKind kind,
                int value1 = 0,
                int value2 = 0,
                int value3 = 0)
            {
                Kind = kind;
                Value1 = value1;
                Value2 = value2;
                Value3 = value3;
            }

            public InfoTextKind Kind { get; }
            public int Value1 { get; }
            public int Value2 { get; }
            public int Value3 { get; }
            /// <summary>
            /// The default value has kind None, so default means "no info text".
            /// </summary>
            public bool HasText => Kind != InfoTextKind.None;

            public bool Equals(InfoTextState other)
            {
                return Kind == other.Kind
                    && Value1 == other.Value1
                    && Value2 == other.Value2
                    && Value3 == other.Value3;
            }

            public override bool Equals(object obj)
            {
                return obj is InfoTextState state && Equals(state);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine((int)Kind, Value1, Value2, Value3);
            }
        }

        /// <summary>
        /// Which message the info band shows; None is the default and means no text.
        /// </summary>
        private enum InfoTextKind
        {
            None,
            ExitMonitorMode,
            Position,
            Opacity,
            Width,
            Pitch,
            Roll,
            Yaw,
            Tooltip,
        }

        /// <summary>
        /// Chooses what the band shows: the exit tooltip in monitor mode, the active mode's current
        /// value, or the hovered button's tooltip when no mode is active.
        /// </summary>
        private InfoTextState CreateInfoTextState()
        {
            if (_host.IsMonitorMode)
            {
                // In monitor mode only hovering the single button produces text; otherwise the
                // state is empty.
                return _hoveredIndex == 0
                    ? new InfoTextState(InfoTextKind.ExitMonitorMode)
                    : default;
            }

            OverlayTransform t = _host.CurrentTransform;
            switch (_host.ActiveMode)
            {
                case SteamVRInteractionMode.Orbit:
                    // Position is kept in hundredths, so 1.234 is stored as 123 and shown as 1.23.
                    return new InfoTextState(
                        InfoTextKind.Position,
                        Quantize(t.Position.X, 100f),
                        Quantize(t.Position.Y, 100f),
                        Quantize(t.Position.Z, 100f));
                case SteamVRInteractionMode.Opacity:
                    // Opacity is clamped before scaling, so the stored value is the clamped
                    // opacity times 100.
                    return new InfoTextState(
                        InfoTextKind.Opacity,
                        Quantize(OverlayTransform.ClampOpacity(t.Opacity), 100f));
                case SteamVRInteractionMode.Size:
                    return new InfoTextState(InfoTextKind.Width, Quantize(t.WidthMeters, 100f));
                case SteamVRInteractionMode.TiltVertical:
                    // Rotations are converted from radians to degrees and kept in tenths: 0.5 rad
                    // is 28.648 degrees, stored as 286 and shown as 28.6.
                    return new InfoTextState(
                        InfoTextKind.Pitch,
                        Quantize(t.Rotation.Y * 180f / (float)Math.PI, 10f));
                case SteamVRInteractionMode.Rotate:
                    return new InfoTextState(
                        InfoTextKind.Roll,
                        Quantize(t.Rotation.Z * 180f / (float)Math.PI, 10f));
                case SteamVRInteractionMode.TiltHorizontal:
                    return new InfoTextState(
                        InfoTextKind.Yaw,
                        Quantize(t.Rotation.X * 180f / (float)Math.PI, 10f));
                default:
                    // Modes with no case, including None, fall back to the hovered button's
                    // tooltip index, or no text when nothing valid is hovered.
                    return _hoveredIndex >= 0 && _hoveredIndex < HoverTooltips.Length
                        ? new InfoTextState(InfoTextKind.Tooltip, _hoveredIndex)
                        : default;
            }
        }

        /// <summary>
        /// Turns quantized integers back into display units with invariant formatting, so decimal
        /// points do not vary by locale.
        /// </summary>
        private static string BuildInfoText(InfoTextState state)
        {
            switch (state.Kind)
            {
                case InfoTextKind.ExitMonitorMode:
                    return "Exit Monitor Mode";
                case InfoTextKind.Position:
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "Pos: {0:0.00}, {1:0.00}, {2:0.00}",
                        state.Value1 / 100f,
                        state.Value2 / 100f,
                        state.Value3 / 100f);
                case InfoTextKind.Opacity:
                    // Opacity is shown as a whole percentage from the value already scaled by 100.
                    return string.Format(CultureInfo.InvariantCulture, "Opacity: {0:0}%", state.Value1);
                case InfoTextKind.Width:
                    return string.Format(CultureInfo.InvariantCulture, "Width: {0:0.00} m", state.Value1 / 100f);
                case InfoTextKind.Pitch:
                    return string.Format(CultureInfo.InvariantCulture, "Pitch: {0:0.0}°", state.Value1 / 10f);
                case InfoTextKind.Roll:
                    return string.Format(CultureInfo.InvariantCulture, "Roll: {0:0.0}°", state.Value1 / 10f);
                case InfoTextKind.Yaw:
                    return string.Format(CultureInfo.InvariantCulture, "Yaw: {0:0.0}°", state.Value1 / 10f);
                case InfoTextKind.Tooltip:
                    // Out-of-range tooltip indices yield null, which GetInfoText passes on as no
                    // text.
                    return state.Value1 >= 0 && state.Value1 < HoverTooltips.Length
                        ? HoverTooltips[state.Value1]
                        : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Scales before rounding so small changes within one displayed step map to the same
        /// integer; 12.5 rounds to 13 and -12.5 to -13.
        /// </summary>
        private static int Quantize(float value, float scale)
        {
            return (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Ordered by button index, matching the icon order in DrawContent and the mode order in
        /// ExecuteAction.
        /// </summary>
        private static readonly string[] HoverTooltips =
            { "Pitch — left / right", "Roll — left / right", "Yaw — left / right", "Move — move", "Opacity — left / right", "Size — left / right", "Reset rotation", "Monitor Mode" };

        /// <summary>
        /// Converts normalized coordinates to texture pixels, flipping Y because the event's y runs
        /// upward from the bottom.
        /// </summary>
        private void MapToPixels(ref Valve.VR.VREvent_Mouse_t mouseData, out int pixelX, out int pixelY)
        {
            float normX = mouseData.x;
            float normY = mouseData.y;
            int texW = _host.TextureWidth;
            int texH = _host.TextureHeight;
            // Truncates toward zero; on a 1024 by 768 texture, x = 0.5 maps to 511 and y = 0.25
            // maps to 575.
            pixelX = (int)(normX * (texW - 1));
            pixelY = (int)((1f - normY) * (texH - 1));
        }

        /// <summary>
        /// Exposes hit testing on already mapped pixels without going through a SteamVR event.
        /// </summary>
        internal int GetHitIndexFromPixel(int px, int py) { return GetHitIndex(px, py); }

        /// <summary>
        /// Updates the hovered button and pulses the controller only when the hover moves onto a
        /// button, not when it leaves.
        /// </summary>
        internal void UpdateHoverFromPixel(int px, int py)
        {
            try
            {
                int newHover = GetHitIndex(px, py);
                if (newHover != _hoveredIndex)
                {
                    _hoveredIndex = newHover;
                    if (_hoveredIndex != -1)
                        TryHostHapticPulse();
                }
            }
            catch (Exception ex)
            {
                // Hover failures are logged and leave the previous hover in place.
                Trace.TraceInformation(ex.ToString());
            }
        }

        internal void TryHostHapticPulse()
        {
            // Pulses only when the host reports haptics are supported.
            if (_host.SupportsHapticPulse)
                _host.TryHapticPulse();
        }

        /// <summary>
        /// Runs a button's action directly by index, bypassing the press and release matching.
        /// </summary>
        internal void ExecuteActionFromPixel(int buttonIndex, uint controllerIndex) { ExecuteAction(buttonIndex, controllerIndex); }

        /// <summary>
        /// Returns the first button whose rectangle, grown by the slop, contains the pixel, or -1
        /// when the toolbar is hidden or not yet drawn.
        /// </summary>
        private int GetHitIndex(int px, int py)
        {
            if (!_toolbarRectsInitialized || _toolbarRects == null || !ShowToolbar) return -1;

            // With 8-pixel gaps, a 5-pixel slop on each side makes neighbouring zones overlap by 2
            // pixels; the lower index wins there.
            float hitSlop = 5f;
            for (int i = 0; i < _toolbarRects.Length; i++)
            {
                var r = _toolbarRects[i];
                if (px >= r.Left - hitSlop && px <= r.Right + hitSlop &&
                    py >= r.Top - hitSlop && py <= r.Bottom + hitSlop)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Same as UpdateHoverFromPixel, but maps the event itself and clears hover when the
        /// toolbar is hidden or not laid out.
        /// </summary>
        private void UpdateHover(ref Valve.VR.VREvent_Mouse_t mouseData)
        {
            try
            {
                if (!_toolbarRectsInitialized || _toolbarRects == null || !ShowToolbar)
                {
                    _hoveredIndex = -1;
                    return;
                }
                MapToPixels(ref mouseData, out int px, out int py);
                int newHover = GetHitIndex(px, py);
                if (newHover != _hoveredIndex)
                {
                    _hoveredIndex = newHover;
                    if (_hoveredIndex != -1)
                        TryHostHapticPulse();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Maps a button index to an action: in monitor mode the only button (index 0) exits
        /// monitor mode; otherwise indices 0 to 7 choose a mode.
        /// </summary>
        private void ExecuteAction(int index, uint controllerIndex)
        {
            SteamVRInteractionMode mode = SteamVRInteractionMode.None;
            if (_host.IsMonitorMode)
            {
                if (index == 0)
                {
                    _host.RequestExitMonitorMode();
                    return;
                }
            }
            else
            {
                switch (index)
                {
                    case 0: mode = SteamVRInteractionMode.TiltVertical; break;
                    case 1: mode = SteamVRInteractionMode.Rotate; break;
                    case 2: mode = SteamVRInteractionMode.TiltHorizontal; break;
                    case 3: mode = SteamVRInteractionMode.Orbit; break;
                    case 4: mode = SteamVRInteractionMode.Opacity; break;
                    case 5: mode = SteamVRInteractionMode.Size; break;
                    case 6: mode = SteamVRInteractionMode.Reset; break;
                    case 7: mode = SteamVRInteractionMode.Monitor; break;
                    default: break;
                }
            }

            // Reset applies at once through the host and does not start an interaction.
            if (mode == SteamVRInteractionMode.Reset)
            {
                _host.ResetTransform();
                return;
            }

            // Entering monitor mode is a request to the host rather than an interaction mode.
            if (mode == SteamVRInteractionMode.Monitor)
            {
                _host.RequestEnterMonitorMode();
                return;
            }

            // Pressing the button of the mode already active ends that interaction, so each mode
            // button toggles.
            if (_host.ActiveMode == mode)
            {
                _host.EndModeInteraction();
                return;
            }

            // The last margin UV seeds the interaction so its first drag delta is measured from
            // the point where the button was pressed.
            _host.BeginModeInteraction(mode, controllerIndex, LastMouseUV);
        }

        /// <summary>
        /// Fits the button into the space below the game image, capped at ButtonSize and at least 8
        /// pixels.
        /// </summary>
        private int CalculateButtonSize(int buttonCount)
        {
            float gameBoundaryY = _host.Height - 1;
            int texH = _host.TextureHeight;
            // Equals TextureHeight minus Height; a 700-pixel texture under a 600-pixel game image
            // leaves 100 pixels.
            float availableBottom = texH - (gameBoundaryY + 1f);
            if (availableBottom < 0f) availableBottom = 0f;

            int size = ButtonSize;
            // With 100 pixels available the size is min(64, 92) = 64; with no space below the
            // image it stays at ButtonSize.
            if (availableBottom > 0f)
            {
                size = Math.Min(size, (int)Math.Floor(availableBottom - 8f));
                if (size < 8) size = 8;
            }
            return size;
        }
    }
}
