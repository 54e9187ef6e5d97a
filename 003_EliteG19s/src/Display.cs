/*
 * Abstract base for one Direct2D-backed output device that owns its render target, its named
 * screens, the pop-up message and speech animations, the menu overlay and caches of brushes and
 * bitmaps. A derived class supplies the render target; callers then run CreateDisplay before
 * CreateScreens and drive rendering through repeated Update calls. Each Update passes a chain of
 * gates (availability, UpdateLogic, soft suspension, something to show, frame cadence, resize) and
 * then, under renderLock, draws either the running message or the current screen. Input from
 * buttons and mouse goes to the message first, then to the screen or menu. Stop and Dispose tear
 * this state down under the same lock.
 */
using EliteG19s.Animations;
using EliteG19s.Menus;
using EliteG19s.Options;
using EliteG19s.Screens;
using EliteG19s.Utilities;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EliteG19s
{
    public abstract class Display : IDisposable
    {
        /// <summary>
        /// Screens keyed by their Name, filled through AddScreen; screen switching, layout
        /// invalidation, resize handling and teardown all walk this dictionary.
        /// </summary>
        public Dictionary<string, IScreen> Screens { get; } = new Dictionary<string, IScreen>();

        /// <summary>
        /// One PermanentBrush per EliteBrush value, built by CreateDefaultBrushes against the
        /// current RenderTarget and handed out by GetBrush.
        /// </summary>
        private readonly Dictionary<EliteBrush, PermanentBrush> brushes = new Dictionary<EliteBrush, PermanentBrush>();
        /// <summary>
        /// Guards only the IsShowMenu setter, so menu open and close transitions from different
        /// threads do not interleave.
        /// </summary>
        private readonly object _isShowMenuLocker = new(); //#674 fix

        private DisplayAnimation message;
        private DisplayAnimation speechAnimation;
        private bool _isShowMenu;
        /// <summary>
        /// Serialises drawing with every change to the message, speech and queued animations and
        /// with teardown; derived displays take it as well.
        /// </summary>
        protected readonly object renderLock = new object();
        /// <summary>
        /// Lets only one caller of Stop flip IsAvailable and go on to the teardown.
        /// </summary>
        private readonly object stopLock = new object();
        /// <summary>
        /// A non-modal animation that arrived while the menu was open; at most one is held, and it
        /// becomes Message when the menu closes.
        /// </summary>
        private DisplayAnimation queuedAnimation;
        /// <summary>
        /// Four separate bitmap caches: by Uri or by file name, each split by whether colours were
        /// transformed, so the same source can be cached both ways.
        /// </summary>
        private BoundedBitmapCache<Uri> uriBitmapCache = new BoundedBitmapCache<Uri>();
        private BoundedBitmapCache<Uri> uriTransformedBitmapCache = new BoundedBitmapCache<Uri>();
        private BoundedBitmapCache<string> fileBitmapCache = new BoundedBitmapCache<string>();
        private BoundedBitmapCache<string> fileTransformedBitmapCache = new BoundedBitmapCache<string>();
        /// <summary>
        /// Guards all four bitmap caches; LoadBitmap and ClearBitmapCaches take it for the whole
        /// lookup-or-load step.
        /// </summary>
        private readonly object bitmapCacheLock = new object();
        /// <summary>
        /// Counts calls to ShouldRenderByCadence, not drawn frames.
        /// </summary>
        private long frameCounter = 0;
        private bool disposedValue;
        /// <summary>
        /// Random per-instance value that GetHashCode and Equals use in place of reference
        /// identity.
        /// </summary>
        private readonly int hash = Guid.NewGuid().GetHashCode();
        /// <summary>
        /// Volatile because Update reads it without a lock to skip drawing while a resize runs.
        /// </summary>
        protected volatile bool isResizing;
        /// <summary>
        /// Nesting count of open RenderTargetRecreationScope objects; greater than zero means a
        /// recreation is under way.
        /// </summary>
        private int renderTargetRecreationDepth;
        /// <summary>
        /// Last soft-suspend state passed on, so OnSoftSuspendStateChanged fires only on
        /// transitions.
        /// </summary>
        private bool wasSoftSuspended;
        /// <summary>
        /// Per cache, so the four caches together can hold up to 256 bitmaps.
        /// </summary>
        private const int BitmapCacheEntryLimit = 64;

        //  By having this as a static field, we can avoid creating a new Color
        //  object every frame rendering.
        private static Color defaultBackgroundColor = EliteColors.Background.ToSharpDXColor();

        /// <summary>
        /// Returning null is handled by CreateDisplay, which then marks the display unavailable.
        /// </summary>
        protected abstract RenderTarget CreateRenderTarget();

        protected Display(ScreenManager screenManager, Size2 size, bool isColor, DisplayOptions options)
        {
            ScreenManager = screenManager;
            Width = size.Width;
            Height = size.Height;
            IsColor = isColor;
            DisplayOptions = options;
            TooltipPresenter = new TooltipPresenter(this);
        }

        /// <summary>
        /// Leaves Width, Height and IsColor at their defaults; their protected setters let a
        /// derived class fill them in later.
        /// </summary>
        protected Display(ScreenManager screenManager, DisplayOptions options)
        {
            ScreenManager = screenManager;
            DisplayOptions = options;
            TooltipPresenter = new TooltipPresenter(this);
        }

        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public ScreenManager ScreenManager { get; protected set; }
        public bool IsColor { get; protected set; }

        /// <summary>
        /// The pop-up animation drawn in place of the current screen; while it is set it also
        /// receives all button input.
        /// </summary>
        public DisplayAnimation Message
        {
            get => message;
            protected set
            {
                // Replacing the message unhooks the old Finished handler before disposing the old
                // animation, so a late Finished event cannot reach this display. Assigning the
                // same instance returns early and so does not dispose it. Setting null is how a
                // finished or hidden message is released.
                lock (renderLock)
                {
                    if (message == value)
                        return;

                    var previousMessage = message;
                    if (previousMessage != null)
                        previousMessage.Finished -= DisplayAnimation_Finished;

                    message = value;
                    if (message != null)
                        message.Finished += DisplayAnimation_Finished;

                    TooltipPresenter.Clear();
                    DisposeAnimation(previousMessage);
                    RequestRedraw();
                }
            }
        }

        /// <summary>
        /// Same swap rules as Message, but tooltips are kept and the animation is not drawn by
        /// Update here.
        /// </summary>
        public DisplayAnimation SpeechAnimation
        {
            get => speechAnimation;
            set
            {
                lock (renderLock)
                {
                    if (speechAnimation == value)
                        return;

                    var previousSpeechAnimation = speechAnimation;
                    if (previousSpeechAnimation != null)
                        previousSpeechAnimation.Finished -= DisplayAnimation_Finished;

                    speechAnimation = value;
                    if (speechAnimation != null)
                        speechAnimation.Finished += DisplayAnimation_Finished;

                    DisposeAnimation(previousSpeechAnimation);
                    RequestRedraw();
                }
            }
        }

        public bool IsMono => !IsColor;
        internal virtual bool IsTransient => false;
        public IScreen ActiveScreen { get; protected set; }
        public IMenuScreen MenuScreen { get; private set; }


        /// <summary>
        /// Shows or hides the menu overlay; CurrentScreen returns MenuScreen while this is true.
        /// </summary>
        public bool IsShowMenu
        {
            get { return _isShowMenu; }
            set
            {
                var changed = false;
                // With no MenuScreen the flag is forced to false whatever value is asked for.
                lock (_isShowMenuLocker) //#674 fix
                {
                    var oldValue = _isShowMenu;
                    if (MenuScreen == null)
                    {
                        _isShowMenu = false;
                    }
                    else
                    {
                        // Opening moves activation from the active screen to the menu; asking for
                        // true while the menu is already active only stores the flag.
                        if (value && !MenuScreen.IsActive)
                        {
                            TooltipPresenter.Clear();
                            ActiveScreen?.Deactivate();
                            MenuScreen.Activate();
                        }
                        else if (!value && MenuScreen.IsActive)
                        {
                            TooltipPresenter.Clear();
                            MenuScreen.Deactivate();
                            ActiveScreen?.Activate();
                            // A message queued by ShowMessage while the menu was open is shown and
                            // started once the screen underneath is active again.
                            if (queuedAnimation != null)
                            {
                                var animation = queuedAnimation;
                                queuedAnimation = null;
                                Message = animation;
                                animation.Start();
                            }
                            //Reset menu to main menu on close
                            try
                            {
                                // On every close the menu is reset to its main menu at index 0; a
                                // failure here is only logged so the close still completes.
                                MenuScreen?.SwitchMenu(MenuScreen?.MainMenu, 0);
                            }
                            catch (Exception eMenu)
                            {
                                System.Diagnostics.Trace.TraceError("Error resetting menu to main menu on close: " + eMenu.Message);
                            }
                        }

                        // Stored even when no transition happened, which keeps the flag in line
                        // with the requested value.
                        _isShowMenu = value;
                    }

                    // The redraw request is made outside the lock and only when the stored value
                    // actually changed.
                    changed = oldValue != _isShowMenu; //#674 fix
                }

                if (changed)
                    RequestRedraw();
            }
        }

        public IScreen CurrentScreen => IsShowMenu ? MenuScreen : ActiveScreen;


        public SharpDXManager DXManager => ScreenManager.DXManager;
        public Icons Icons { get; protected set; }
        public FooterTickerManager FooterTicker { get; private set; }
        internal TooltipPresenter TooltipPresenter { get; }
        public RenderTarget RenderTarget { get; protected set; }
        public IMenuCommandDisplay MenuCommandDisplay { get; private set; }
        public bool IsAvailable { get; protected set; }
        internal DisplayOptions DisplayOptions { get; private set; }
        public bool IsResizing => isResizing;

        /// <summary>
        /// Stops the animation before disposing it; null is ignored, so callers can pass an empty
        /// slot unchecked.
        /// </summary>
        private static void DisposeAnimation(DisplayAnimation animation)
        {
            if (animation == null)
                return;

            animation.StopRunning();
            animation.Dispose();
        }

        /// <summary>
        /// Handler attached to Message and SpeechAnimation so the end of an animation causes
        /// another frame to be drawn.
        /// </summary>
        private void DisplayAnimation_Finished(object sender, EventArgs e)
        {
            RequestRedraw();
        }

        /// <summary>
        /// Runs the action under renderLock so it cannot overlap a frame being drawn; a null action
        /// does nothing.
        /// </summary>
        public void ExecuteSynchronized(Action action)
        {
            if (action == null)
                return;

            lock (renderLock)
                action();
        }

        /// <summary>
        /// Empty here; derived displays decide how a redraw is scheduled.
        /// </summary>
        protected internal virtual void RequestRedraw()
        {
        }

        /// <summary>
        /// The returned scope must be disposed to end the recreation. Scopes nest: two open scopes
        /// give depth 2, and the state counts as in progress until both are disposed.
        /// </summary>
        protected IDisposable BeginRenderTargetRecreation()
        {
            Interlocked.Increment(ref renderTargetRecreationDepth);
            return new RenderTargetRecreationScope(this);
        }

        private bool IsRenderTargetRecreationInProgress => Volatile.Read(ref renderTargetRecreationDepth) > 0;

        private sealed class RenderTargetRecreationScope : IDisposable
        {
            private Display display;

            public RenderTargetRecreationScope(Display display)
            {
                this.display = display;
            }

            public void Dispose()
            {
                // Exchange clears the display reference, so disposing the same scope twice
                // decrements the depth only once.
                var active = Interlocked.Exchange(ref display, null);
                if (active != null)
                    Interlocked.Decrement(ref active.renderTargetRecreationDepth);
            }
        }

        /// <summary>
        /// Creates the render target, then the default brushes, then Icons and the footer ticker,
        /// in that order because the brushes and icons need the target. A null target logs, marks
        /// the display unavailable and skips the rest. A failure in the footer ticker is swallowed,
        /// leaving FooterTicker unset, while any other failure is logged and rethrown.
        /// </summary>
        public virtual void CreateDisplay()
        {
            System.Diagnostics.Trace.TraceInformation($"Creating display ({GetType().Name}) of {Width}x{Height} and {(IsColor ? "color" : "monochrome")}.");

            try
            {
                RenderTarget = CreateRenderTarget();
                if (RenderTarget == null)
                {
                    System.Diagnostics.Trace.TraceWarning("CreateRenderTarget returned null for display " + GetType().Name + "; marking unavailable.");
                    IsAvailable = false;
                    return;
                }
                CreateDefaultBrushes();
                Icons = new Icons(this);
                try
                {
                    FooterTicker = new FooterTickerManager(this);
                }
                catch { }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"Error while creating display: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the menu command display and all screens, choosing the colour or mono set from
        /// IsColor, inside a BeginDraw and EndDraw pair on the render target. EndDraw sits in
        /// finally so the pair is closed even if initialisation throws; exceptions are logged and
        /// not rethrown. If the display became unavailable meanwhile, the screens just built are
        /// stopped and removed.
        /// </summary>
        public virtual void CreateScreens()
        {
            lock (renderLock)
            {
                try
                {
                    if (RenderTarget == null)
                        return;

                    RenderTarget.BeginDraw();
                    if (IsColor)
                    {
                        MenuCommandDisplay = new MenuCommandColorDisplay(this);
                        MenuScreen = ScreenManager.InitializeColorScreens(this);
                    }
                    else
                    {
                        MenuCommandDisplay = new MenuCommandMonoDisplay(this);
                        MenuScreen = ScreenManager.InitializeMonoScreens(this);
                    }

                    InvalidateLayout(); // ← Important: After screens are initialized, ensure all menu commands have current dimensions

                    if (!IsAvailable)
                        StopScreens();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Error while initializing screens: " + e.Message);
                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                }
                finally
                {
                    RenderTarget?.EndDraw();
                }
            }
        }

        /// <summary>
        /// A showing message takes every button press, even one it does not handle; otherwise the
        /// menu or active screen gets it. Returns false for null arguments or when nothing is on
        /// screen.
        /// </summary>
        public bool OnButton(CalbeliaButtonEventArgs args)
        {
            if (args == null)
            {
                return false;
            }

            var message = Message;
            if (message != null)
            {
                return message.OnButton(args.Button);
            }

            var currentScreen = CurrentScreen;
            return currentScreen != null
                && currentScreen.OnButton(args);
        }

        /// <summary>
        /// Removes the current message unless it is modal and isHideModals is false. Returns true
        /// only when a message was actually removed; Message = null disposes it.
        /// </summary>
        public bool HideMessage(bool isHideModals = false)
        {
            lock (renderLock)
            {
                var message = Message;
                if (message != null)
                {
                    if (message.IsModal && !isHideModals)
                        return false;

                    try
                    {
                        message.StopRunning();
                        Message = null;
                        return true;
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.TraceError("Exception when cancelling message: " + e.Message);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Hides the message only when it is of the given type, with the modal rule of
        /// HideMessage() applied.
        /// </summary>
        public bool HideMessage<TMessageType>() where TMessageType : DisplayAnimation
        {
            var message = Message;
            return message != null && message is TMessageType && HideMessage();
        }

        /// <summary>
        /// Discards every pending and visible animation: the queued one, the message even if modal,
        /// the speech animation, and the animations of a RegularScreen or MonoScreen that is
        /// active.
        /// </summary>
        protected void CancelActiveAnimations()
        {
            lock (renderLock)
            {
                var animation = queuedAnimation;
                queuedAnimation = null;
                DisposeAnimation(animation);

                HideMessage(true);
                SpeechAnimation = null;
                switch (ActiveScreen)
                {
                    case RegularScreen regularScreen:
                        regularScreen.ClearAnimations();
                        break;
                    case MonoScreens.MonoScreen monoScreen:
                        monoScreen.ClearAnimations();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the current message only when it is of the given type, otherwise null.
        /// </summary>
        public TMessageType FindMessage<TMessageType>() where TMessageType : DisplayAnimation
        {
            var message = Message;
            return message != null && message is TMessageType result ? result : default;
        }

        /// <summary>
        /// A null name gives null instead of an exception from the dictionary lookup.
        /// </summary>
        protected IScreen GetScreen(string name)
        {
            return name != null
                && Screens.TryGetValue(name, out var screen)
                ? screen
                : null;
        }

        /// <summary>
        /// Returns the first match in dictionary order, or null when none of the screens is of that
        /// type.
        /// </summary>
        internal TScreen FindScreen<TScreen>()
            where TScreen : class, IScreen
        {
            foreach (var screen in Screens.Values)
                if (screen is TScreen typedScreen)
                    return typedScreen;

            return default;
        }

        internal void SwitchMenuScreenUp()
        {
            // Moves the menu to the parent of the menu now shown, selecting its first entry.
            var parentMenu = MenuScreen.ActiveMenu;
            if (parentMenu != null)
            {
                SwitchMenuScreen(parentMenu.Parent, 0);
            }
        }

        internal void SwitchMenuScreen(Menu menu, int index = 0)
        {
            MenuScreen.SwitchMenu(menu, index);
        }

        /// <summary>
        /// Resolves a request to a screen, with fallbacks, and activates it. An empty request is
        /// replaced by one for the configured initial screen, keeping its IsInitialScreen and
        /// Initiator values. An unknown name then falls back to the configured initial screen and,
        /// for initial-screen requests, to Status as well. Names pass through ResolveScreenName, so
        /// the screen picked can depend on the display size.
        /// </summary>
        internal void PerformSwitchScreen(ScreenSwitchRequest request)
        {
            // The configured initial screen, or "Status" when none is set.
            var configuredInitialScreen = ScreenManager.Options.DisplayOptions.InitialScreen ?? "Status";

            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                var request_IsInitialScreen = request != null && request.IsInitialScreen;
                var request_Initiator = request?.Initiator ?? ScreenSwitchInitiator.Default;
                request = CreateScreenSwitchRequest(configuredInitialScreen)
                    ?? CreateScreenSwitchRequest(ResolveScreenName(configuredInitialScreen));
                request.IsInitialScreen = request_IsInitialScreen;
                request.Initiator = request_Initiator;
            }

            var screen = GetScreen(ResolveScreenName(request.Name));

            if (screen == null && request.IsInitialScreen)
            {
                screen = GetScreen(ResolveScreenName(configuredInitialScreen));
                if (screen == null)
                {
                    screen = GetScreen(ResolveScreenName("Status"));
                }

                // Writes the configured name back into the options and saves them, so an unset
                // option is stored as "Status".
                if (screen != null)
                {
                    ScreenManager.Options.DisplayOptions.InitialScreen = configuredInitialScreen;
                    ScreenManager.Options.Save();
                }
            }

            if (screen == null)
            {
                System.Diagnostics.Trace.TraceWarning("Trying to switch to unknown screen " + request.Name + ".");

                screen = GetScreen(ResolveScreenName(configuredInitialScreen));
                if (screen == null)
                    return;
            }

            // Re-requesting the active screen with equal parameters only updates the menu flag and
            // does not reactivate the screen.
            if (screen == ActiveScreen
                && ActiveScreen.IsEqualToRequest(request))
            {
                System.Diagnostics.Trace.TraceInformation("Screen " + request.Name + " is already active.");

                IsShowMenu = request.IsInitialScreen;
                return;
            }


            // A request naming the menu screen opens the menu with those options. On a
            // LargeDisplay the screen behind it becomes the saved ActiveScreen from its options,
            // or the initial screen when that cannot be found.
            if (MenuScreen.Name.Equals(request.Name)
                && request is ScreenSwitchRequest<MenuScreenOptions> menuRequest)
            {
                System.Diagnostics.Trace.TraceInformation("Perform switch to menu with secondary " + ((this as RegularDisplay)?.Options?.ActiveScreen ?? "(none)") + ".");

                MenuScreen.Activate(menuRequest);
                IsShowMenu = true;
                if (this is LargeDisplay)
                {
                    screen = GetScreen(ResolveScreenName((this as LargeDisplay).Options.ActiveScreen)) ?? GetScreen(ResolveScreenName(configuredInitialScreen));
                }
            }
            else
            {
                // Any other request shows the menu only when it is an initial-screen request.
                IsShowMenu = request.IsInitialScreen;
            }

            // Deactivates the old screen before activating the new one and only then makes the new
            // one ActiveScreen.
            if (screen != null)
            {
                TooltipPresenter.Clear();
                ActiveScreen?.Deactivate();
                screen.Activate(request);
                ActiveScreen = screen;
                RequestRedraw();
            }
        }

        /// <summary>
        /// Lets StatusScreenActivationPolicy map a name to a size-specific screen using this
        /// display's Width, Height and whether it is a LargeDisplay.
        /// </summary>
        private string ResolveScreenName(string requestedScreenName)
        {
            return StatusScreenActivationPolicy.ResolveScreenName(
                requestedScreenName,
                Width,
                Height,
                this is LargeDisplay);
        }

        /// <summary>
        /// After a size change, swaps the active Status or LargeStatus screen for the variant that
        /// ResolveScreenName picks for the new size. Any other active screen is left as is.
        /// </summary>
        internal void EnsureStatusScreenForCurrentSize()
        {
            if (ActiveScreen == null
                || (ActiveScreen.Name != "Status" && ActiveScreen.Name != "LargeStatus"))
            {
                return;
            }

            var statusScreen = GetScreen(ResolveScreenName("Status"));
            if (statusScreen == null || statusScreen == ActiveScreen)
            {
                return;
            }

            // With the menu open only the reference is swapped; the new screen is activated later,
            // when closing the menu calls ActiveScreen.Activate.
            var requiresBringUp = !IsShowMenu;
            if (requiresBringUp)
            {
                ActiveScreen.Deactivate();
            }

            TooltipPresenter.Clear();
            ActiveScreen = statusScreen;

            if (requiresBringUp)
            {
                ActiveScreen.Activate();
            }

            RequestRedraw();
        }

        protected virtual Color BackgroundColor => defaultBackgroundColor;
        /// <summary>
        /// Exposes the background colour so rendering outside this class can clear with the same
        /// colour.
        /// </summary>
        internal Color BackgroundColorForOffscreenRendering => BackgroundColor;

        /// <summary>
        /// Returning false skips the whole frame, before soft suspension or cadence are checked.
        /// </summary>
        protected virtual bool UpdateLogic(long ticks)
        {
            // Default implementation allows rendering
            return true;
        }

        /// <summary>
        /// False when no ScreenManager or DisplayManager is present.
        /// </summary>
        protected virtual bool ShouldSoftSuspendExpensiveRendering()
        {
            return ScreenManager?.DisplayManager?.ShouldSoftSuspendDisplayRendering(this) ?? false;
        }

        protected virtual void OnSoftSuspendStateChanged(bool isSoftSuspended)
        {
            // Derived displays are expected to rebuild their expensive visual resources.
        }

        /// <summary>
        /// Calls OnSoftSuspendStateChanged only on a change; repeated frames in the same state do
        /// nothing.
        /// </summary>
        private void UpdateSoftSuspendState(bool isSoftSuspended)
        {
            if (wasSoftSuspended == isSoftSuspended)
            {
                return;
            }

            wasSoftSuspended = isSoftSuspended;
            OnSoftSuspendStateChanged(isSoftSuspended);
        }

        /// <summary>
        /// Draws one frame out of every DisplayEveryFrame calls, treating values below 1 or a
        /// missing option as 1. With 3, calls with counter 0, 3 and 6 draw and the ones between
        /// skip. The counter advances only on calls that reach this check.
        /// </summary>
        protected virtual bool ShouldRenderByCadence(long ticks)
        {
            var interval = Math.Max(1, DisplayOptions?.DisplayEveryFrame ?? 1);
            return (frameCounter++ % interval) == 0;
        }
        /// <summary>
        /// Gates run in this order: availability, UpdateLogic, soft suspension, something to show,
        /// cadence, resize; only then is renderLock taken.
        /// </summary>
        public void Update(long ticks)
        {
            if (!IsAvailable)
                return;

            if (!UpdateLogic(ticks))
                return;

            // The suspension state is updated before returning, so derived displays hear about a
            // suspend even though the frame is skipped.
            var isSoftSuspended = ShouldSoftSuspendExpensiveRendering();
            UpdateSoftSuspendState(isSoftSuspended);
            if (isSoftSuspended)
                return;

            if (CurrentScreen == null && Message == null)
                return;

            if (!ShouldRenderByCadence(ticks))
                return;

            // Skip rendering during resize to avoid DXGI device removed errors
            if (isResizing)
                return;

            lock (renderLock)
            {
                try
                {
                    // Checked again under the lock because the render target may have been
                    // disposed after the early checks.
                    if (!CanDraw())
                        return;

                    if (Message is DisplayAnimation disposableMessage)
                    {
                        // A message that stopped running is released here by Message = null, which
                        // also disposes it; this frame then draws nothing but EndDrawing.
                        if (!disposableMessage.IsRunning)
                        {
                            Message = null;
                        }
                        else
                        {
                            // Clear pushes a clip rectangle, so the finally block pops it before
                            // EndDraw; the message's own EndDraw follows the render target's.
                            RenderTarget.BeginDraw();
                            Clear();
                            try
                            {
                                try
                                {
                                    // Render errors are logged and swallowed so the clip pop and
                                    // EndDraw still run.
                                    disposableMessage.Render(Vector2.Zero, ticks);
                                }
                                catch (Exception e)
                                {
                                    System.Diagnostics.Trace.TraceError("Error in Display.Update: " + e.Message);
                                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                                }
                            }
                            finally
                            {
                                RenderTarget.PopAxisAlignedClip();
                                RenderTarget.EndDraw();
                                disposableMessage.EndDraw();
                            }
                        }
                    }
                    else
                    {
                        // Screens manage their own BeginDraw and EndDraw here; this class only
                        // brackets the message path.
                        CurrentScreen?.Draw(ticks);
                    }

                    EndDrawing(ticks);
                    StartupMeasurement.Current?.NotifyFirstUsableFrame(this);
                }
                catch (SharpDXException sde)
                {
                    // Device errors are wrapped in DisplayException carrying this display, for
                    // handling further up.
                    throw new DisplayException(this, sde.GetErrorMessage(), sde);
                }
            }
        }

        /// <summary>
        /// Fills the target with BackgroundColor and pushes a clip of Width by Height; every caller
        /// must pop it with PopAxisAlignedClip before EndDraw.
        /// </summary>
        internal virtual void Clear()
        {
            RenderTarget.Clear(BackgroundColor);
            RenderTarget.PushAxisAlignedClip(new RawRectangleF(0, 0, Width, Height), AntialiasMode.PerPrimitive);
        }

        /// <summary>
        /// False while the render target is missing or disposed, which makes Update skip the frame.
        /// </summary>
        protected virtual bool CanDraw()
        {
            return RenderTarget != null && !RenderTarget.IsDisposed;
        }

        protected virtual void EndDrawing(long ticks)
        {
        }

        /// <summary>
        /// Takes ownership of the animation: it is disposed whenever it is rejected. The checks run
        /// in order: a modal current screen rejects it; a running modal message rejects it, while a
        /// running non-modal one is stopped; a screen that suppresses animations rejects it. While
        /// the menu is open a non-modal animation is queued, replacing and disposing an earlier
        /// queued one. Otherwise it becomes Message and starts.
        /// </summary>
        public virtual void ShowMessage(DisplayAnimation animation)
        {
            if (animation == null)
                return;

            lock (renderLock)
            {
                if (CurrentScreen?.IsModal == true)
                {
                    DisposeAnimation(animation);
                    return;
                }

                if (Message is DisplayAnimation oldAnimation && oldAnimation.IsRunning)
                {
                    if (oldAnimation.IsModal)
                    {
                        DisposeAnimation(animation);
                        return;
                    }

                    oldAnimation.StopRunning();
                }

                if (CurrentScreen?.IsAnimationsSuppressed == true)
                {
                    DisposeAnimation(animation);
                    return;
                }

                if (IsShowMenu && !animation.IsModal)
                {
                    if (queuedAnimation != animation)
                    {
                        DisposeAnimation(queuedAnimation);
                        queuedAnimation = animation;
                    }
                    return;
                }

                Message = animation;
                animation.Start();
            }
        }

        /// <summary>
        /// A click first dismisses a non-modal message and does nothing else. Otherwise the current
        /// screen gets the first chance, but only when no message is shown.
        /// </summary>
        protected void HandleMouseUp(System.Windows.Forms.MouseButtons button, System.Drawing.Point location)
        {
            if (HideMessage())
                return;

            var message = Message;
            var currentScreen = CurrentScreen;
            if (currentScreen != null
                && message == null
                && currentScreen.HandleMouseUp(button, location))
                return;

            switch (button)
            {
                case System.Windows.Forms.MouseButtons.Left:
                    // A message still present here is a modal one, or one whose StopRunning threw,
                    // and it takes the left click.
                    if (message != null)
                    {
                        message.HandleMouseClick(location.X, location.Y);
                        break;
                    }
                    if (currentScreen != null)
                    {
                        // Clicks in the top 25 pixels count as header clicks: the title bar hook
                        // runs, then the screen's header handler, and if that does not handle it
                        // the menu is toggled.
                        if (location.Y < 25)
                        {
                            HandleTitleBarClick(location);
                            var handled = CurrentScreen?.HandleHeaderClick(location.X, location.Y) == true;
                            if (!handled)
                                IsShowMenu = !IsShowMenu;
                        }
                        else
                        {
                            currentScreen.HandleMouseClick(location.X, location.Y);
                        }
                    }
                    break;
                case System.Windows.Forms.MouseButtons.Right:
                    // With the menu closed this opens it without calling OpenParentMenu. With it
                    // open, the result of OpenParentMenu becomes the new state, so true keeps the
                    // menu open one level up and false closes it.
                    IsShowMenu = !IsShowMenu || MenuScreen.OpenParentMenu();
                    break;
            }
        }

        /// <summary>
        /// Empty here; a derived display can react to header clicks before the header handler runs.
        /// </summary>
        protected virtual void HandleTitleBarClick(System.Drawing.Point location)
        {
        }

        /// <summary>
        /// Only the first call does any work: IsAvailable is cleared under stopLock, which also
        /// stops later Update calls at their first check. Teardown then runs under renderLock, and
        /// any failure is logged rather than thrown.
        /// </summary>
        public virtual void Stop()
        {
            lock (stopLock)
            {
                if (IsAvailable)
                    System.Diagnostics.Trace.TraceInformation("Stopping display " + GetType().Name);
                else
                    return;

                IsAvailable = false;
            }
            lock (renderLock)
            {
                try
                {
                    TooltipPresenter.Clear();
                    HideMessage(true);
                    var animation = queuedAnimation;
                    queuedAnimation = null;
                    DisposeAnimation(animation);
                    SpeechAnimation = null;
                    StopScreens();
                    Icons.Dispose();
                    brushes.Clear();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Error stopping display " + GetType().Name + ": " + e.Message);
                    System.Diagnostics.Trace.TraceInformation(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Stops and disposes every screen and empties the dictionary, so screens must be created
        /// again before the display can draw them.
        /// </summary>
        protected virtual void StopScreens()
        {
            foreach (var screen in Screens.Values)
            {
                screen.Stop();
                screen?.Dispose();
            }
            Screens.Clear();
            System.GC.Collect();
        }

        /// <summary>
        /// Creates the default brushes used by all display types.
        /// </summary>
        protected void CreateDefaultBrushes()
        {
            // Identity matrix: the White and Black brushes keep their colours, while every other
            // brush goes through the manager's ColorMatrix.
            var colorMatrix = new System.Drawing.Imaging.ColorMatrix(
                new float[][]
                {
                    new float[] { 1, 0, 0, 0, 0 },
                    new float[] { 0, 1, 0, 0, 0 },
                    new float[] { 0, 0, 1, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 },
                });

            var manager = DXManager;
            var brushDefinitions = new Dictionary<EliteBrush, (Vector4 color, System.Drawing.Imaging.ColorMatrix colorMatrix)>
            {
                [EliteBrush.Background] = (EliteColors.Background, manager.ColorMatrix),
                [EliteBrush.BackgroundHighlight] = (EliteColors.BackgroundHighlight, manager.ColorMatrix),
                [EliteBrush.Blue] = (EliteColors.Blue, manager.ColorMatrix),
                [EliteBrush.DarkRed] = (EliteColors.DarkRed, manager.ColorMatrix),
                [EliteBrush.DarkOrange] = (EliteColors.DarkOrange, manager.ColorMatrix),
                [EliteBrush.LightBlue] = (EliteColors.LightBlue, manager.ColorMatrix),
                [EliteBrush.Orange] = (EliteColors.Orange, manager.ColorMatrix),
                [EliteBrush.Red] = (EliteColors.Red, manager.ColorMatrix),
                [EliteBrush.Yellow] = (EliteColors.Yellow, manager.ColorMatrix),
                [EliteBrush.Green] = (EliteColors.Green, manager.ColorMatrix),
                [EliteBrush.White] = (EliteColors.White, colorMatrix),
                [EliteBrush.Black] = (EliteColors.Black, colorMatrix)
            };

            // Every EliteBrush value needs an entry in brushDefinitions; a missing one makes the
            // indexer throw KeyNotFoundException.
            foreach (var eliteBrush in Enum.GetValues<EliteBrush>())
            {
                var brushDef = brushDefinitions[eliteBrush];
                var sharpDxColor = DXManager.GetTransformedColor(brushDef.color, brushDef.colorMatrix).ToSharpDXColor();
                brushes[eliteBrush] = new PermanentBrush(this, sharpDxColor);
            }
        }

        /// <summary>
        /// A missing brush gives a new white brush that is not cached, so the caller owns and
        /// disposes it.
        /// </summary>
        public Brush GetBrush(EliteBrush eliteBrush)
        {
            if (brushes.TryGetValue(eliteBrush, out var brush))
                return brush;

            System.Diagnostics.Trace.TraceWarning($"Could not find brush {eliteBrush}.");
            return CreateSolidColorBrush(Color.White);
        }

        /// <summary>
        /// Applies the manager's colour transform before creating the brush; the brush belongs to
        /// the caller.
        /// </summary>
        public virtual SolidColorBrush CreateBrush(Vector4 color)
        {
            return CreateSolidColorBrush(DXManager.GetTransformedColor(color).ToSharpDXColor());
        }

        public virtual SolidColorBrush CreateBrush(Vector4 color, float opacity)
        {
            return CreateSolidColorBrush(DXManager.GetTransformedColor(color).ToSharpDXColor(), opacity);
        }

        /// <summary>
        /// Creates a brush from a hex color string (e.g., "#FF5733" or "FF5733")
        /// </summary>
        public virtual SolidColorBrush CreateBrush(string hexColor)
        {
            // ParseHexColor yields components from 0 to 1, which are passed as a Vector4 to the
            // same colour transform as the other overloads.
            var rawColor = ParseHexColor(hexColor);
            var vector = new Vector4(rawColor.R, rawColor.G, rawColor.B, rawColor.A);
            return CreateSolidColorBrush(DXManager.GetTransformedColor(vector).ToSharpDXColor());
        }

        /// <summary>
        /// Creates a brush from a hex color string with opacity (e.g., "#FF5733", 0.5f)
        /// </summary>
        public virtual SolidColorBrush CreateBrush(string hexColor, float opacity)
        {
            var rawColor = ParseHexColor(hexColor);
            var vector = new Vector4(rawColor.R, rawColor.G, rawColor.B, rawColor.A);
            return CreateSolidColorBrush(DXManager.GetTransformedColor(vector).ToSharpDXColor(), opacity);
        }

        /// <summary>
        /// Creates the brush on the current RenderTarget, so it becomes unusable if that target is
        /// recreated.
        /// </summary>
        public SolidColorBrush CreateSolidColorBrush(Color color) => new SolidColorBrush(RenderTarget, color);

        protected SolidColorBrush CreateSolidColorBrush(Color color, float opacity) => new SolidColorBrush(RenderTarget, color, new BrushProperties() { Opacity = opacity });

        /// <summary>
        /// Parses a hex color string (e.g., "#FF5733" or "FF5733") into a RawColor4 with alpha=1
        /// </summary>
        public static RawColor4 ParseHexColor(string hexColor)
        {
            // Accepts exactly six hex digits with an optional leading "#", after trimming
            // whitespace. For "#FF8000" the bytes are 255, 128 and 0, giving about (1, 0.502, 0,
            // 1). Other lengths throw ArgumentException, and non-hex digits make Convert.ToByte
            // throw FormatException.
            if (string.IsNullOrWhiteSpace(hexColor))
                throw new ArgumentException("Color string cannot be null or empty", nameof(hexColor));

            hexColor = hexColor.Trim();
            if (hexColor.StartsWith("#"))
                hexColor = hexColor.Substring(1);

            if (hexColor.Length != 6)
                throw new ArgumentException($"Invalid hex color format: expected 6 characters, got {hexColor.Length}", nameof(hexColor));

            byte r = Convert.ToByte(hexColor.Substring(0, 2), 16);
            byte g = Convert.ToByte(hexColor.Substring(2, 2), 16);
            byte b = Convert.ToByte(hexColor.Substring(4, 2), 16);

            return new RawColor4(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>
        /// Every CreateText and CreateTextNoWrap overload builds a DisplayText bound to this
        /// display; the NoWrap variants only add WordWrapping.NoWrap.
        /// </summary>
        public DisplayText CreateText(EliteFont font, FontSize fontSize, string text, bool isCalcMetrics) => new DisplayText(this, font, fontSize, text, isCalcMetrics);

        public DisplayText CreateText(EliteFont font, FontSize fontSize, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, TextAlignment alignment = TextAlignment.Leading) => new DisplayText(this, font, fontSize, text, maxWidth, maxHeight, true, alignment);
        public DisplayText CreateTextNoWrap(EliteFont font, FontSize fontSize, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, TextAlignment alignment = TextAlignment.Leading) => new DisplayText(this, font, fontSize, text, maxWidth, maxHeight, true, alignment, WordWrapping.NoWrap);
        public DisplayText CreateTextNoWrap(EliteFont font, float fontSize, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, TextAlignment alignment = TextAlignment.Leading) => new DisplayText(this, font, fontSize, text, maxWidth, maxHeight, true, alignment, WordWrapping.NoWrap);
        public DisplayText CreateText(EliteFont font, float fontSize, string text, float maxWidth = float.MaxValue, float maxHeight = float.MaxValue, TextAlignment alignment = TextAlignment.Leading) => new DisplayText(this, font, fontSize, text, maxWidth, maxHeight, true, alignment);

        /// <summary>
        /// Clearing disposes every cached bitmap, so later loads reload them from the source.
        /// </summary>
        protected void ClearBitmapCaches()
        {
            lock (bitmapCacheLock)
            {
                fileBitmapCache?.Clear();
                fileTransformedBitmapCache?.Clear();
                uriBitmapCache?.Clear();
                uriTransformedBitmapCache?.Clear();
            }
        }

        /// <summary>
        /// Returns the cached bitmap or loads one and caches it; the cache keeps ownership and may
        /// dispose the bitmap on eviction. On any exception the whole cache for this colour mode is
        /// cleared, disposing its bitmaps, and the load is tried once more. A second failure
        /// propagates to the caller.
        /// </summary>
        public Bitmap LoadBitmap(Uri uri, bool isTransformColors)
        {
            lock (bitmapCacheLock)
            {
                var cache = isTransformColors ? uriTransformedBitmapCache : uriBitmapCache;
                try
                {
                    if (!cache.TryGetValue(uri, out var result))
                    {
                        result = DXManager.LoadBitmap(uri, isTransformColors, RenderTarget);
                        cache.Set(uri, result, BitmapCacheEntryLimit);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Display.Loadbitmap(uri) exception " + e.Message + " - clearing cache to retry");
                    System.Diagnostics.Trace.TraceInformation(e.StackTrace);
                    // if the render target is recreated the bitmap becomes invalid, clear the cache and recreate the bitmap
                    cache.Clear();
                    var fallback = DXManager.LoadBitmap(uri, isTransformColors, RenderTarget);
                    cache.Set(uri, fallback, BitmapCacheEntryLimit);
                    return fallback;
                }
            }
        }


        /// <summary>
        /// Same lookup, load and single retry as the Uri overload, keyed by file name.
        /// </summary>
        public Bitmap LoadBitmap(string filename, bool isTransformColors = false)
        {
            lock (bitmapCacheLock)
            {
                var cache = isTransformColors ? fileTransformedBitmapCache : fileBitmapCache;
                try
                {
                    if (!cache.TryGetValue(filename, out var result))
                    {
                        result = DXManager.LoadBitmap(filename, isTransformColors, RenderTarget);
                        cache.Set(filename, result, BitmapCacheEntryLimit);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Display.Loadbitmap(file) exception " + e.Message + " - clearing cache to retry");
                    System.Diagnostics.Trace.TraceInformation(e.StackTrace);
                    // if the render target is recreated the bitmap becomes invalid, clear the cache and recreate the bitmap
                    cache.Clear();
                    var fallback = DXManager.LoadBitmap(filename, isTransformColors, RenderTarget);
                    cache.Set(filename, fallback, BitmapCacheEntryLimit);
                    return fallback;
                }
            }
        }

        /// <summary>
        /// Hash and equality rest on the random value set at construction, so separate instances
        /// normally differ.
        /// </summary>
        public override int GetHashCode() => hash;

        public override bool Equals(object obj) => Equals(obj as Display);
        public bool Equals(Display that) => that != null && that.hash.Equals(hash);

        /// <summary>
        /// disposedValue is set first, so repeated calls do nothing and PermanentBrush does not log
        /// the brush disposals below. Stop is called while renderLock is held; C# locks are
        /// re-entrant, so it can take renderLock again. The caches are cleared, disposing their
        /// bitmaps, then set to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;

                if (disposing)
                {
                    lock (renderLock)
                    {
                        if (queuedAnimation != null)
                        {
                            queuedAnimation.StopRunning();
                            queuedAnimation.Dispose();
                            queuedAnimation = null;
                        }

                        Stop();
                        TooltipPresenter.Dispose();

                        RenderTarget?.Dispose();

                        // Dispose bitmap caches
                        fileBitmapCache?.Clear();
                        fileBitmapCache = null;
                        fileTransformedBitmapCache?.Clear();
                        fileTransformedBitmapCache = null;
                        uriBitmapCache?.Clear();
                        uriBitmapCache = null;
                        uriTransformedBitmapCache?.Clear();
                        uriTransformedBitmapCache = null;

                        foreach (var brush in brushes.Values)
                        {
                            if (!brush.IsDisposed)
                                brush.Dispose();
                        }
                        brushes.Clear();

                        try { Icons?.Dispose(); } catch { }

                        try { FooterTicker?.Dispose(); } catch { }

                        // Iterates over a copy so disposing a screen cannot break the enumeration
                        // of Screens.
                        var screens = this.Screens.Values.ToArray();
                        foreach (var screen in screens)
                        {
                            screen?.Dispose();
                        }
                        this.Screens.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Stores the screen under its Name, replacing any entry with that name, then lets the
        /// derived display apply saved options to it.
        /// </summary>
        public T AddScreen<T>(T screen) where T : IScreen
        {
            Screens[screen.Name] = screen;
            SetSavedOptions(screen);
            return screen;
        }

        protected abstract void SetSavedOptions(IScreen screen);

        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null for an unknown name; a null name makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        internal ScreenSwitchRequest CreateScreenSwitchRequest(string screenName)
        {
            if (!Screens.TryGetValue(screenName, out var screen))
                return null;

            return screen.CreateScreenSwitchRequest();
        }

        /// <summary>
        /// Empty here; displays with haptic output can override it.
        /// </summary>
        internal virtual void GiveHapticFeedback()
        {
        }

        /// <summary>
        /// Resets all screens after a display resize operation completes.
        /// </summary>
        protected void ResetScreens()
        {
            // AudioVisualizationScreen instances reset their plugins only while no recreation
            // scope is open; every other screen gets HandleResize. The footer ticker has its own
            // try so its failure is logged apart from the screens.
            try
            {
                foreach (var screen in Screens.Values)
                {
                    if (screen is AudioVisualizationScreen avScreen)
                    {
                        if (!IsRenderTargetRecreationInProgress)
                            avScreen.ResetPlugins();
                    }
                    else
                    {
                        screen.HandleResize();
                    }
                }

                try
                {
                    FooterTicker?.HandleRenderTargetRecreated();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Error recreating footer ticker render-target resources: " + e.Message);
                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Error resetting screens after resize: " + e.Message);
                System.Diagnostics.Trace.TraceInformation(e.ToString());
            }
        }

        /// <summary>
        /// Walks a copy of the screens and wraps each call, so one screen that fails to rebuild its
        /// render-target resources does not stop the rest.
        /// </summary>
        protected void NotifyScreensRenderTargetRecreated()
        {
            var screens = Screens.Values.ToArray();
            foreach (var screen in screens)
            {
                try
                {
                    screen.HandleRenderTargetRecreated();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Error recreating render-target resources for screen '" + screen?.Name + "': " + e.Message);
                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                }
            }
        }

        /// <summary>
        /// Forces all screens to recalculate their layout based on current dimensions.
        /// This includes clearing cached scroll calculations AND recalculating menu dimensions.
        /// Call this during initialization and resize operations to ensure all displayed
        /// screens and menus reflect current Width/Height values.
        /// </summary>
        public void InvalidateLayout()
        {
            // A failure in a menu screen's commands is caught for that screen alone; any other
            // failure ends the loop for the remaining screens and is only logged.
            try
            {
                foreach (var kv in Screens)
                {
                    var s = kv.Value;

                    // For menu screens, recalculate and update all menu command dimensions
                    if (s is IMenuScreen menuScreen && menuScreen.MainMenu != null)
                    {
                        try
                        {
                            var commands = menuScreen.MainMenu.ToMenuCommands(this) ?? Array.Empty<MenuCommand>();
                            foreach (var cmd in commands)
                            {
                                cmd?.InvalidateLayout();
                            }
                        }
                        catch (Exception mex)
                        {
                            System.Diagnostics.Trace.TraceInformation(mex.ToString());
                        }
                    }

                    // For selector screens (which are menu-like), also invalidate their commands
                    if (s is ISelectorScreen selectorScreen)
                    {
                        var selectorCommands = selectorScreen.MenuCommands;
                        if (selectorCommands != null)
                        {
                            foreach (var cmd in selectorCommands)
                            {
                                cmd?.InvalidateLayout();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }

        /// <summary>
        /// Disposes and removes every default brush. PermanentBrush logs such disposals unless
        /// isResizing is set or a recreation scope is open. GetBrush then returns uncached white
        /// brushes until CreateDefaultBrushes runs again.
        /// </summary>
        protected void ClearBrushes()
        {
            foreach (var brush in brushes.Values)
            {
                try
                {
                    brush?.Dispose();
                }
                catch { }
            }
            brushes.Clear();
        }

        /// <summary>
        /// These DrawBitmap overloads silently skip a null or disposed bitmap, for example one the
        /// bitmap cache has already evicted.
        /// </summary>
        internal void DrawBitmap(Bitmap bitmap, RawRectangleF destRect, float opacity = 1f, SharpDX.Direct2D1.BitmapInterpolationMode interpolationMode = SharpDX.Direct2D1.BitmapInterpolationMode.Linear)
        {
            if (bitmap != null && !bitmap.IsDisposed)
                RenderTarget.DrawBitmap(bitmap, destRect, opacity, interpolationMode);
        }

        internal void DrawBitmap(Bitmap bitmap, RawRectangleF destRect, float opacity, SharpDX.Direct2D1.BitmapInterpolationMode interpolationMode, RawRectangleF srcRect)
        {
            if (bitmap != null && !bitmap.IsDisposed)
                RenderTarget.DrawBitmap(bitmap, destRect, opacity, interpolationMode, srcRect);
        }

        internal void DrawBitmap(Bitmap bitmap, float opacity, SharpDX.Direct2D1.BitmapInterpolationMode interpolationMode)
        {
            if (bitmap != null && !bitmap.IsDisposed)
                RenderTarget.DrawBitmap(bitmap, opacity, interpolationMode);
        }

        /// <summary>
        /// Brush for the default colour set; disposing it still works, but outside Dispose,
        /// resizing or render target recreation it logs a message and the stack trace.
        /// </summary>
        internal class PermanentBrush : SolidColorBrush
        {
            private readonly Display display;

            public PermanentBrush(Display display, RawColor4 color)
                : base(display.RenderTarget, color)
            {
                this.display = display;
            }

            protected override void Dispose(bool disposing)
            {
                if (display != null && display.ShouldTracePermanentBrushDisposal())
                {
                    System.Diagnostics.Trace.TraceInformation("Attempt to dispose a permanent brush!");
                    System.Diagnostics.Trace.TraceInformation(Environment.StackTrace);
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// True only while the display is not disposed, not resizing and no recreation scope is
        /// open.
        /// </summary>
        internal bool ShouldTracePermanentBrushDisposal()
        {
            return !disposedValue
                && !isResizing
                && !IsRenderTargetRecreationInProgress;
        }

        /// <summary>
        /// Least-recently-used bitmap store: items holds the bitmaps, usageOrder lists keys from
        /// oldest to newest use, and nodes maps each key to its list node so it can be moved
        /// quickly. The cache owns its bitmaps and disposes them on removal, replacement, eviction
        /// or Clear.
        /// </summary>
        private sealed class BoundedBitmapCache<TKey>
        {
            private readonly Dictionary<TKey, Bitmap> items = new Dictionary<TKey, Bitmap>();
            private readonly Dictionary<TKey, LinkedListNode<TKey>> nodes = new Dictionary<TKey, LinkedListNode<TKey>>();
            private readonly LinkedList<TKey> usageOrder = new LinkedList<TKey>();

            public bool TryGetValue(TKey key, out Bitmap bitmap)
            {
                // An entry that is null or already disposed counts as a miss and is removed, so
                // the caller loads a fresh bitmap.
                if (!items.TryGetValue(key, out bitmap) || bitmap == null || bitmap.IsDisposed)
                {
                    Remove(key);
                    bitmap = null;
                    return false;
                }

                Touch(key);
                return true;
            }

            public void Set(TKey key, Bitmap bitmap, int maxEntries)
            {
                // Setting null removes the key and disposes any bitmap stored under it.
                if (bitmap == null)
                {
                    Remove(key);
                    return;
                }

                // A different bitmap under the same key replaces the old one, which is disposed;
                // storing the same instance again only marks it as recently used.
                if (items.TryGetValue(key, out var existing) && existing != bitmap)
                {
                    existing.Dispose();
                }

                items[key] = bitmap;
                Touch(key);
                Trim(maxEntries);
            }

            public void Clear()
            {
                foreach (var bitmap in items.Values)
                {
                    if (bitmap != null && !bitmap.IsDisposed)
                    {
                        bitmap.Dispose();
                    }
                }

                items.Clear();
                nodes.Clear();
                usageOrder.Clear();
            }

            /// <summary>
            /// Moves the key's node to the end of usageOrder, creating it on first use, so the
            /// oldest key is always First.
            /// </summary>
            private void Touch(TKey key)
            {
                if (nodes.TryGetValue(key, out var node))
                {
                    usageOrder.Remove(node);
                }
                else
                {
                    node = new LinkedListNode<TKey>(key);
                    nodes[key] = node;
                }

                usageOrder.AddLast(node);
            }

            /// <summary>
            /// Evicts from the oldest end until the count fits, with a limit of at least 1. With a
            /// limit of 64, adding a 65th distinct key removes and disposes the least recently used
            /// bitmap.
            /// </summary>
            private void Trim(int maxEntries)
            {
                var limit = Math.Max(1, maxEntries);
                while (items.Count > limit && usageOrder.First != null)
                {
                    Remove(usageOrder.First.Value);
                }
            }

            /// <summary>
            /// Handles keys present in only one of the structures, and disposes the bitmap unless
            /// it is null or already disposed.
            /// </summary>
            private void Remove(TKey key)
            {
                if (items.TryGetValue(key, out var bitmap))
                {
                    if (bitmap != null && !bitmap.IsDisposed)
                    {
                        bitmap.Dispose();
                    }
                    items.Remove(key);
                }

                if (nodes.TryGetValue(key, out var node))
                {
                    usageOrder.Remove(node);
                    nodes.Remove(key);
                }
            }
        }
    }
}
