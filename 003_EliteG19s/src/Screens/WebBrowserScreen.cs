/*
 * Shows a WinForms WebBrowser on the display by running it on its own STA thread with a message
 * loop. A timer captures the page into a GDI bitmap about 30 times a second, converts that bitmap
 * to Direct2D, and DrawScreen blits it below the header. A local HTTP server answers requests
 * through the active web app. The first activation waits until both the server and the browser's
 * view object exist. Switching apps works by flags: SwitchWebApp records the target, the timer
 * navigates to about:blank, and the Navigated handler swaps the apps on the browser thread.
 */
using EliteG19s.Screens.WebApps;
using EliteG19s.Utilities;
using MeThreeD;
using meHttpServer;
using SharpDX.Direct2D1;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EliteG19s.Screens
{
    public class WebBrowserScreen : RegularScreen<WebBrowserScreenOptions>
    {
        /// <summary>
        /// Empty subclass that gives Application.Run a context whose ExitThread ends the browser
        /// thread's message loop.
        /// </summary>
        private class WebBrowserApplicationContext : ApplicationContext { }

        public const string NAME = "WebBrowser";

        #region Private Fields

        /// <summary>
        /// Used both for the first navigation, which exposes the view object, and for the blank
        /// load that triggers an app swap.
        /// </summary>
        private static readonly Uri BLANK_URI = new Uri("about:blank");

        /// <summary>
        /// One slot guards _d2dBitmap: CaptureScreen holds it while converting, while a render
        /// frame takes it in DrawScreen and gives it back in EndDraw.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Carries whether DrawScreen got the semaphore over to EndDraw, which releases it only in
        /// that case.
        /// </summary>
        private bool _drawAcquired;
        private readonly Dictionary<string, IWebApp> _webApps = new Dictionary<string, IWebApp>();

        private Thread _browserThread;
        private WebBrowserApplicationContext _webBrowserAppContext;
        private WebBrowser _browser;
        private readonly System.Drawing.Bitmap _bitmap;
        private SharpDX.Direct2D1.Bitmap _d2dBitmap;
        private readonly int _width;
        private readonly int _height;
        private NativeMethods.RECT _nativeRect;
        private SharpDX.Mathematics.Interop.RawRectangleF _drawRect;
        private NativeMethods.IViewObject _viewObject;
        private HttpServer _httpServer;
        private readonly DisplayText _waitingText;
        private readonly SharpDX.Vector2 _waitingTextPos;
        /// <summary>
        /// Both flags are read and written by different threads. _webAppSwitching is raised by
        /// SwitchWebApp and consumed by the timer. _webAppSwitched then stays true from the blank
        /// navigation until Navigated finishes the swap, and OnTick is skipped in the meantime.
        /// </summary>
        private volatile bool _webAppSwitching;
        private volatile bool _webAppSwitched;
        /// <summary>
        /// The pending app and options; only the Navigated handler reads them, when the swap runs.
        /// </summary>
        private IWebApp _newWebApp;
        private object _newWebAppOptions;
        private System.Windows.Forms.Timer _timer;

        #endregion

        #region Properties

        public IWebApp WebApp { get; private set; }

        #endregion

        #region Constructor

        public WebBrowserScreen(Display display) : base(NAME, display)
        {
            _width = display.Width;
            // The browser area leaves out the header. For example, a 320x240 display with a
            // 40-pixel header gives a 320x200 browser, and _drawRect then covers y=40 to y=240.
            _height = (int)(display.Height - HeaderHeight);
            _nativeRect = new NativeMethods.RECT { Right = _width, Bottom = _height };
            _drawRect = new SharpDX.Mathematics.Interop.RawRectangleF(0f, HeaderHeight, _width, _height + HeaderHeight);
            _bitmap = new System.Drawing.Bitmap(_width, _height);

            _waitingText = display.CreateText(EliteFont.Orbitron, FontSize.Large, "Loading...");
            // Computed once from the text metrics and the browser-area size, so the text is
            // centred on width and height without measuring it each frame.
            _waitingTextPos = new SharpDX.Vector2((_width - _waitingText.Metrics.Width) / 2, (_height - _waitingText.Metrics.Height) / 2);

            OnActivated += Screen_OnActivated;
            OnDeactivated += Screen_OnDeactivated;
        }

        #endregion

        #region Options Handling

        protected override WebBrowserScreenOptions CreateDefaultOptions()
        {
            return new WebBrowserScreenOptions();
        }

        #endregion

        #region HandleInput Methods

        public override bool OnButton(CalbeliaButtonEventArgs args)
        {
            // With no active app, every button is reported as unhandled.
            return WebApp?.OnButton(args) ?? false;
        }

        public override bool HandleMouseClick(int x, int y)
        {
            // A click becomes button Three and goes through the active app's button logic rather
            // than straight to the page.
            return OnButton(new CalbeliaButtonEventArgs
            {
                Button = Calbelia.CalbeliaButtons.Three
            });
        }

        public override bool HandleMouseMove(Point location, MouseButtons buttons)
        {
            if (WebApp?.IsSimulateMouse ?? false)
            {
                // Mouse input reaches the page only when the active app asks for simulation; the
                // point is packed into lParam and posted to the browser window.
                SimulateMessage(NativeMethods.WM.MOUSEFIRST, IntPtr.Zero, NativeMethods.MAKELPARAM(location.X, location.Y));
                return true;
            }
            return false;
        }

        public override bool HandleMouseDown(MouseButtons button, Point location)
        {
            if (WebApp?.IsSimulateMouse ?? false)
            {
                NativeMethods.WM msg;
                switch (button)
                {
                    case MouseButtons.Left:
                        msg = NativeMethods.WM.LBUTTONDOWN;
                        break;
                    case MouseButtons.Right:
                        // The right button is reported unhandled and never posted; any button
                        // other than Right or Middle is treated as Left.
                        return false;
                    case MouseButtons.Middle:
                        msg = NativeMethods.WM.MBUTTONDOWN;
                        break;
                    default:
                        msg = NativeMethods.WM.LBUTTONDOWN;
                        break;
                }
                SimulateMessage(msg, IntPtr.Zero, NativeMethods.MAKELPARAM(location.X, location.Y));
                return true;
            }
            return false;
        }

        public override bool HandleMouseUp(MouseButtons button, Point location)
        {
            if (WebApp?.IsSimulateMouse ?? false)
            {
                NativeMethods.WM msg;
                switch (button)
                {
                    case MouseButtons.Left:
                        msg = NativeMethods.WM.LBUTTONUP;
                        break;
                    case MouseButtons.Right:
                        // Mirrors HandleMouseDown, so every posted down has a matching up of the
                        // same button.
                        return false;
                    case MouseButtons.Middle:
                        msg = NativeMethods.WM.MBUTTONUP;
                        break;
                    default:
                        msg = NativeMethods.WM.LBUTTONUP;
                        break;
                }
                SimulateMessage(msg, IntPtr.Zero, NativeMethods.MAKELPARAM(location.X, location.Y));
                return true;
            }
            return false;
        }

        public override bool HandleMouseWheel(int delta, Point location, Keys modifiers)
        {
            if (WebApp?.IsSimulateMouse ?? false)
            {
                // Scales the delta to Windows units of 120 per notch and packs it into the high
                // word of wParam; for example, a delta of -1 is sent as -120.
                delta *= 120;
                SimulateMessage(NativeMethods.WM.MOUSEWHEEL, NativeMethods.MAKELPARAM(0, delta), NativeMethods.MAKELPARAM(location.X, location.Y));
                return true;
            }
            return false;
        }

        public override bool HandleKeyUp(KeyEventArgs args)
        {
            return false;
        }

        #endregion

        #region Draw Methods

        protected override void DrawFooter(long ticks)
        {
            // not needed
        }

        #endregion

        #region Screen Activation/Deactivation Handling

        private void Screen_OnActivated(object sender, EventArgs args)
        {
            try
            {
                // Wait(0) is true once both signals have arrived, so startup runs only on the
                // first activation. A cancelled screen skips startup altogether.
                if (!countdown.Wait(0) && !cts.IsCancellationRequested)
                {
                    // Each start call signals the countdown once, the browser possibly later from
                    // its own thread; the wait below honours cancellation from StopScreen.
                    StartHttpServer(countdown);
                    StartBrowser(countdown);

                    // wait for server and/or browser if not already running
                    countdown.Wait(cts.Token);

                    if (!cts.IsCancellationRequested)
                    {
                        Trace.TraceInformation("Browser ready and waiting on port: " + _httpServer.Port);
                    }
                }

                // A switch is requested when no app is active, when the saved name differs, or
                // when the app says the saved options are not its current ones; otherwise the app
                // is simply told it is visible again.
                if (WebApp == null)
                {
                    SwitchWebApp(Options);
                }
                else if (WebApp.Name != Options.WebAppName || !WebApp.IsCurrentOptions(Options.WebAppOptions))
                {
                    SwitchWebApp(Options);
                }
                else
                {
                    WebApp.OnScreenActivated();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error activating web app {WebApp?.Name}: {ex.Message}");
                Trace.TraceInformation(ex.StackTrace);
            }
        }

        private void Screen_OnDeactivated(object sender, EventArgs args)
        {
            try
            {
                if (WebApp != null)
                {
                    WebApp.OnScreenDeactivated();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error deactivating web app {WebApp?.Name}: {ex.Message}");
                Trace.TraceInformation(ex.StackTrace);
            }
        }

        #endregion

        #region Startup

        private void StartHttpServer(CountdownEvent countdown)
        {
            _httpServer = new HttpServer();
            // Each request is answered by whichever app is active when it arrives; with none, the
            // handler yields null.
            _httpServer.Request += request => WebApp?.GetHtml(request);
            _httpServer.Start();
            countdown.Signal();
        }

        private void StartBrowser(CountdownEvent countdown)
        {
            if (_browserThread == null)
            {
                // The control, its timer and its message loop are all created on this thread
                // because WinForms controls must be used from the thread that owns them.
                // Application.Run keeps this thread pumping until ExitThread is called.
                _browserThread = new Thread(() =>
                {
                    _browser = new WebBrowser
                    {
                        ScriptErrorsSuppressed = true,
                        Width = _width,
                        Height = _height
                    };
                    _browser.Navigated += WebBrowser_Navigated;
                    // Fires on the first load of about:blank, takes the view object used for
                    // capturing, signals the countdown and unsubscribes, so it runs only once.
                    _browser.Navigated += ActiveXObtained;
                    _browser.Navigate(BLANK_URI);

                    // 33 ms gives about 30 ticks per second. Being a WinForms timer, its ticks run
                    // on this thread, so Timer_Tick may touch _browser directly.
                    _timer = new System.Windows.Forms.Timer
                    {
                        Interval = 33
                    };
                    _timer.Tick += Timer_Tick;
                    _timer.Start();

                    _webBrowserAppContext = new WebBrowserApplicationContext();
                    Application.Run(_webBrowserAppContext);

                    // local func
                    void ActiveXObtained(object s, WebBrowserNavigatedEventArgs e)
                    {
                        _viewObject = _browser.ActiveXInstance as NativeMethods.IViewObject;
                        countdown.Signal();
                        _browser.Navigated -= ActiveXObtained;
                    }
                })
                {
                    Name = "EliteG19s WebBrowser",
                };
                // The WebBrowser ActiveX control needs a single-threaded apartment, and the
                // apartment must be set before Start.
                _browserThread.SetApartmentState(ApartmentState.STA);
                _browserThread.Start();
            }
            else 
            { 
                // The thread already exists and the view object was obtained earlier, so the
                // browser's share of the countdown is given at once.
                countdown.Signal();
            }
        }
 
        #endregion

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // StopScreen clears _isRunning. Exiting the context here ends Application.Run,
                // which lets the browser thread finish and StopScreen's Join return.
                if (!_isRunning)
                {
                    _webBrowserAppContext.ExitThread();
                }

                // A requested switch first loads about:blank. _webAppSwitched is set before
                // Navigate so the Navigated handler sees it, and the actual swap happens there
                // once the blank page has loaded.
                if (_webAppSwitching)
                {
                    _webAppSwitched = true;
                    _browser.Navigate(BLANK_URI);
                    _webAppSwitching = false;
                }
                else if(WebApp != null && !_webAppSwitched)
                {
                    WebApp.OnTick(_browser);
                }

                // Capturing runs only while the screen is shown; a hidden screen keeps ticking its
                // app but does no drawing work.
                if(IsActive)
                {
                    CaptureScreen();
                }
            }
            catch(Exception ex)
            {
                Trace.TraceError("Exception in WebBrowserScreen.Timer_Tick: " + ex.Message);
            }
        }

        private void CaptureScreen()
        {
            using (var graphics = Graphics.FromImage(_bitmap))
            {
                // The black clear means an app that is not ready yet, or no app at all, yields a
                // black frame.
                graphics.Clear(Color.Black);
                if(WebApp != null && WebApp.IsReady)
                {
                    IntPtr hdc = IntPtr.Zero;
                    try
                    {
                        hdc = graphics.GetHdc();
                        // Renders the control's content into the bitmap's HDC over _nativeRect.
                        // The HDC must be released before the Graphics can be used or disposed,
                        // hence the finally.
                        _viewObject.Draw(1, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, hdc, ref _nativeRect, IntPtr.Zero, IntPtr.Zero, 0);
                    }
                    finally
                    {
                        if (hdc != IntPtr.Zero)
                        {
                            graphics.ReleaseHdc(hdc);
                        }
                    }
                }
            }

            bool acquired;
            // Polls in 10 ms steps so that a deactivation while waiting ends the loop instead of
            // blocking the browser thread.
            while (!(acquired = _semaphore.Wait(10)) && IsActive) { }

            if (acquired && IsActive)
            {
                // The previous Direct2D bitmap is passed in and the result replaces the field
                // while the semaphore is held, so DrawScreen never reads it mid-update.
                _d2dBitmap = DXManager.ConvertBitmap(_bitmap, Display.RenderTarget, _d2dBitmap);
            }

            // The semaphore is released whenever it was taken, even if the screen went inactive
            // meanwhile.
            if (acquired)
            {
                _semaphore.Release();
            }
        }

        private void WebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Ordinary page navigations pass through untouched; only the blank load that follows a
            // switch request runs the swap.
            if (_webAppSwitched)
            {
                if (WebApp != null)
                {
                    WebApp.Deactivate(_browser);
                }
                // Resets the control to the screen size so every app starts from the same
                // dimensions.
                _browser.Width = _width;
                _browser.Height = _height;
                WebApp = _newWebApp;
                // A null pending app leaves the screen with no app on the blank page, which then
                // shows the loading text.
                WebApp?.Activate(_browser, _width, _height, _newWebAppOptions);
                WebApp?.NavigateToStart(_browser, _httpServer.Port);
                _webAppSwitched = false;
            }
        }

        protected override void DrawScreen(SharpDX.Vector2 vector, long ticks)
        {
            // Same polling as CaptureScreen. The outcome is kept in _drawAcquired because EndDraw,
            // not this method, releases the semaphore.
            while (!(_drawAcquired = _semaphore.Wait(10)) && IsActive) { }
            if (_drawAcquired && IsActive)
            {
                try
                {
                    if (WebApp != null && WebApp.IsReady)
                    {
                        if(_d2dBitmap != null)
                        {
                            // The capture goes below the header through _drawRect. The app's own
                            // overlay is drawn next and the header last, so it stays on top.
                            Display.RenderTarget.DrawBitmap(_d2dBitmap, _drawRect, 1, BitmapInterpolationMode.Linear);
                        }
                        WebApp.Draw(ticks);
                    }
                    else
                    {
                        _waitingText.Draw(_waitingTextPos, Display.GetBrush(EliteBrush.Orange));
                    }
                    DrawHeader(ticks);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in WebBrowserScreen.DrawScreen: " + ex.GetErrorMessage());
                }
            }
        }

        public override void EndDraw()
        {
            try
            {
                base.EndDraw();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in WebBrowserScreen.EndDraw: " + ex.GetErrorMessage());
            }
            finally
            {
                // Released whenever DrawScreen acquired it, even when EndDraw throws, or the next
                // capture would wait forever.
                if (_drawAcquired)
                {
                    _drawAcquired = false;
                    _semaphore.Release();
                }
            }
        }

        public void SwitchWebApp(WebBrowserScreenOptions options)
        {
            // Null options or an unregistered name clear the pending app, so the swap leaves the
            // screen without an app.
            if (options != null && _webApps.TryGetValue(options.WebAppName, out _newWebApp))
            {
                _newWebAppOptions = options.WebAppOptions;
            }
            else
            {
                _newWebApp = null;
                _newWebAppOptions = null;
            }
            // Raised only after the pending fields are written, because the timer thread acts as
            // soon as it sees the flag.
            _webAppSwitching = true;
        }

        public void AddWebApp(IWebApp webApp)
        {
            // Registering a second app with the same Name replaces the first in the lookup.
            _webApps[webApp.Name] = webApp;
            webApp.Screen = this;
        }

        private IntPtr GetBrowserHandle()
        {
            // Walks down the windows the WebBrowser control creates to the innermost page window,
            // or to an embedded Flash window if one exists, so posted input reaches the content.
            var hwndBrowser = NativeMethods.FindWindowEx(_browser.Handle, IntPtr.Zero, "Shell Embedding", null);
            hwndBrowser = NativeMethods.FindWindowEx(hwndBrowser, IntPtr.Zero, "Shell DocObject View", null);
            hwndBrowser = NativeMethods.FindWindowEx(hwndBrowser, IntPtr.Zero, "Internet Explorer_Server", null);
            var hwndFlash = NativeMethods.FindWindowEx(hwndBrowser, IntPtr.Zero, "MacromediaFlashPlayerActiveX", null);
            if (hwndFlash != IntPtr.Zero)
            {
                hwndBrowser = hwndFlash;
            }
            return hwndBrowser;
        }

        private void SimulateMessage(NativeMethods.WM message, IntPtr wParam, IntPtr lParam)
        {
            // Post is suspect to spacial ordering issues, but since we are encapsulating the browser Window, this shouldnt be an issue.
            if (!disposedValue)
            {
                // Invoke runs the lookup and the post on the browser thread and blocks until both
                // finish, because GetBrowserHandle reads _browser.Handle.
                _browser.Invoke(simulateMessageAction, this, message, wParam, lParam);
            }
        }
        private delegate void SimulateMessageAction(WebBrowserScreen screen, NativeMethods.WM message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Kept in a field so every simulated event reuses one delegate; the screen is passed in
        /// because the lambda cannot capture this in a field initializer.
        /// </summary>
        private readonly SimulateMessageAction simulateMessageAction = new SimulateMessageAction((WebBrowserScreen screen, NativeMethods.WM message, IntPtr wParam, IntPtr lParam) =>
        {
            IntPtr browserHandle = screen.GetBrowserHandle();
            NativeMethods.PostMessageSafe(new HandleRef(screen._browser, browserHandle), (uint)message, wParam, lParam);
        });

        // I don't have any better idea of how to do this
        private bool _isRunning = true;
        /// <summary>
        /// Needs two signals: one from StartHttpServer and one from the browser's first navigation,
        /// or an immediate one when the browser thread already exists.
        /// </summary>
        private readonly CountdownEvent countdown = new CountdownEvent(2);
        /// <summary>
        /// Cancelled by StopScreen so that an activation waiting on the countdown gives up and
        /// later activations skip startup.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public override void StopScreen()
        {
            cts.Cancel();
            if (_webApps != null)
            {
                foreach(var webApp in _webApps.ToArray())
                {
                    // Each app is stopped and removed while iterating over a snapshot, since the
                    // dictionary cannot be changed during its own enumeration.
                    webApp.Value.StopApp();
                    _webApps.Remove(webApp.Key);
                }
            }
            // Cleared before Join because the browser thread exits only when a timer tick sees
            // this flag, so Join waits at least until the next tick.
            _isRunning = false;
            _browserThread?.Join();

            _timer?.Stop();
        }

        protected override IEnumerable<string> SerializeOptions()
        {
            if (WebApp != null)
            {
                // Saved as the app name plus, when the app returns any, its serialized options;
                // with no active app, nothing is saved.
                var webAppOptions = WebApp.SerializeOptions(_browser);
                if (webAppOptions == null)
                {
                    return new[] { WebApp.Name };
                }
                else
                {
                    return new[] { WebApp.Name, webAppOptions };
                }
            }
            return null;
        }

        protected override WebBrowserScreenOptions DeserializeOptions(IEnumerable<string> serializedOptions)
        {
            if (serializedOptions != null && serializedOptions.Any())
            {
                var options = serializedOptions.ToArray();
                var appName = options[0];
                var screenOptions = new WebBrowserScreenOptions
                {
                    WebAppName = appName
                };
                // The second entry is deserialized only when the named app is registered;
                // otherwise the options name the app and leave WebAppOptions null.
                if (options.Length > 1 && _webApps.TryGetValue(appName, out var webApp))
                {
                    screenOptions.WebAppOptions = webApp.DeserializeOptions(options[1]);
                }
                return screenOptions;
            }
            return null;
        }

        #region Disposable Support

        private bool disposedValue;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposedValue)
            {
                if (disposing)
                {
                    _httpServer?.Dispose();

                    // The active app is dropped before every registered app is disposed and the
                    // lookup is cleared.
                    WebApp = null;
                    foreach (var webApp in _webApps.Values)
                    {
                        webApp.Dispose();
                    }
                    _webApps.Clear();
                    
                    _semaphore?.Dispose();
                    _bitmap?.Dispose();
                    _d2dBitmap?.Dispose();
                    _waitingText?.Dispose();
                    
                    _timer?.Dispose();

                    cts.Dispose();
                    countdown.Dispose();
                }

                disposedValue = true;
            }
        }
        #endregion
    }
}
