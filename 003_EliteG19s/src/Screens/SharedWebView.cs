/*
 * Keeps a single WebView2 control for every screen that shows web content, hosted in an off-screen
 * borderless form that runs a message loop on its own STA thread. Callers raise a reference count
 * through Activate or RegisterClient, which also starts initialisation, and lower it with
 * UnregisterClient. When the count reaches zero, a four-second delay starts, after which the
 * control and form are torn down unless a client has registered again. The client count, the init
 * task and the idle-dispose flags change only under _initLock. Work that touches the control is
 * marshalled onto its thread through Invoke.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace EliteG19s.Screens
{
    /// <summary>
    /// A global singleton that hosts a shared WebView2 instance on a background STA thread.
    /// </summary>
    public static class SharedWebView
    {
        /// <summary>
        /// How long the control stays alive after the last client unregisters.
        /// </summary>
        private static readonly TimeSpan IdleDisposeDelay = TimeSpan.FromSeconds(4);
        private static readonly object _initLock = new object();
        private static int _clientCount = 0;
        private static WebView2 _webView;
        private static Form _hiddenHost;
        /// <summary>
        /// Completes once the core browser exists and faults if setup fails; null means no start
        /// was requested or a dispose has since cleared it.
        /// </summary>
        private static Task _initTask;
        /// <summary>
        /// Latest requested URL that has not yet been navigated; it is applied as soon as
        /// CoreWebView2 exists.
        /// </summary>
        private static string _pendingUrl;
        private static readonly Size DefaultHostSize = new Size(1024, 768);
        private static Size _requestedSize = DefaultHostSize;
        /// <summary>
        /// Belongs to the current idle period; the delayed continuation compares against it by
        /// reference to learn whether it is still the current period.
        /// </summary>
        private static CancellationTokenSource _idleDisposeCancellation;
        /// <summary>
        /// Set while the idle delay is running.
        /// </summary>
        private static bool _idleDisposePending;
        /// <summary>
        /// Set while idle teardown is running.
        /// </summary>
        private static bool _idleDisposeInProgress;
        /// <summary>
        /// Records that initialisation was requested during teardown, so CompleteIdleDispose starts
        /// it afterwards.
        /// </summary>
        private static bool _reinitializeAfterIdleDispose;

        private static bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int nFlags)
        {
            return NativeMethods.PrintWindow(hWnd, hdcBlt, nFlags);
        }

        public static WebView2 Instance => _webView;

        public static Size Size
        {
            get
            {
                WebView2 webView = _webView;
                if (webView == null || webView.IsDisposed)
                {
                    return Size.Empty;
                }

                // Reads the size on the control's own thread; if Invoke fails, the method reports
                // the default 1024x768.
                if (webView.InvokeRequired)
                {
                    try
                    {
                        return (Size)webView.Invoke(() => webView.Size);
                    }
                    catch
                    {
                        return new Size(1024, 768);
                    }
                }

                return webView.Size;
            }
        }

        public static void EnsureInitialized()
        {
            lock (_initLock)
            {
                // During teardown, the request is only recorded; CompleteIdleDispose starts
                // initialisation once teardown ends, rather than racing with it.
                if (_idleDisposeInProgress)
                {
                    _reinitializeAfterIdleDispose = true;
                    return;
                }

                if (_initTask != null)
                {
                    // An existing task is only reused while it is still usable; a cancelled or
                    // faulted task, or a completed task whose control is missing or disposed,
                    // triggers a fresh start.
                    bool isStuckOrFailed = _initTask.IsCanceled || _initTask.IsFaulted || (_initTask.IsCompleted && (_webView == null || _webView.IsDisposed));
                    if (!isStuckOrFailed)
                    {
                        return;
                    }

                    // Clearing the task lets a fresh initialisation replace the unusable one.
                    _initTask = null;
                }

                // Started inside the lock, so concurrent callers share one initialisation.
                _initTask = InitializeInternalAsync();
            }
        }

        public static void RegisterClient()
        {
            lock (_initLock)
            {
                // A client that registers within the four-second delay cancels it and keeps the
                // existing control alive.
                CancelIdleDispose_NoLock();
                _clientCount++;
                if (_idleDisposeInProgress)
                {
                    _reinitializeAfterIdleDispose = true;
                }
            }
            EnsureInitialized();
        }

        /// <summary>
        /// The size is stored before registering, so initialisation or ApplyRequestedSize uses it;
        /// the URL stays pending if the browser is not ready yet.
        /// </summary>
        public static void Activate(WebViewOptions options, Size requestedSize)
        {
            SetRequestedSize(requestedSize);
            RegisterClient();
            Navigate(options.Url);
        }

        public static void UnregisterClient()
        {
            CancellationTokenSource idleDisposeCancellation = null;
            lock (_initLock)
            {
                // Returns unless this was the last client; for example, going from 2 to 1 returns
                // here and nothing is scheduled.
                _clientCount--;
                if (_clientCount != 0)
                {
                    return;
                }

                CancelIdleDispose_NoLock();
                // A new source for each idle period lets a later registration or dispose cancel
                // this particular delay.
                _idleDisposeCancellation = new CancellationTokenSource();
                idleDisposeCancellation = _idleDisposeCancellation;
                _idleDisposePending = true;
            }


            // ExecuteSynchronously runs the teardown on the thread that completes the delay, on
            // the default scheduler.
            Task.Delay(IdleDisposeDelay, idleDisposeCancellation.Token).ContinueWith(t =>
            {
                if (t.IsCanceled)
                {
                    return;
                }

                // Checks again under the lock, because clients may have returned between the delay
                // ending and this line.
                if (!TryBeginIdleDispose(idleDisposeCancellation))
                {
                    return;
                }

                DateTime disposeStarted = DateTime.UtcNow;
                Trace.TraceInformation($"Shared WebView idle disposal starting after {IdleDisposeDelay.TotalSeconds:F0}s with no active clients.");
                try
                {
                    // The client count is kept, so clients that registered during teardown still
                    // lead to reinitialisation in CompleteIdleDispose.
                    DisposeCore(resetClientCount: false);
                    bool reinitializeRequested = CompleteIdleDispose(idleDisposeCancellation);
                    Trace.TraceInformation($"Shared WebView idle disposal completed in {(DateTime.UtcNow - disposeStarted).TotalMilliseconds:F0} ms" +
                        (reinitializeRequested ? "; reinitialization was requested during disposal." : "."));
                }
                catch (Exception ex)
                {
                    // Flags are cleared even on failure, so later registrations are not left
                    // waiting on a teardown that never finishes.
                    CompleteIdleDispose(idleDisposeCancellation);
                    Trace.TraceError($"Shared WebView idle disposal failed: elapsedMs={(DateTime.UtcNow - disposeStarted).TotalMilliseconds:F0}, error={ex.Message}");
                    Trace.TraceInformation(ex.ToString());
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private static Task InitializeInternalAsync()
        {
            // Completed by the form's Load handler, or faulted by either catch block.
            var tcs = new TaskCompletionSource<object>();

            Thread thread = new Thread(() =>
            {
                // Wrap all initialization in a try-catch. If anything throws outside an 
                // async continuation, the background thread crashes silently.
                try
                {
                    Size requestedSize = GetRequestedSize();
                    // The form is placed far off-screen, so it runs as a normal form without being
                    // visible.
                    _hiddenHost = new Form
                    {
                        ShowInTaskbar = false,
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.Manual,
                        Location = new Point(-30000, -30000),
                        Size = new Size(1024, 768)
                    };

                    _webView = new WebView2();

                    _webView.Dock = DockStyle.Fill;
                    _hiddenHost.Controls.Add(_webView);
                    // The requested size overrides the 1024x768 set above, for both the client
                    // area and the control.
                    _hiddenHost.ClientSize = requestedSize;
                    _webView.Size = requestedSize;

                    // Load fires once Application.Run shows the form, so browser creation runs on
                    // this STA thread with its message loop running.
                    _hiddenHost.Load += async (s, e) =>
                    {
                        try
                        {
                            // Browser data is kept under LocalApplicationData\EliteG19s\WebView2,
                            // and the folder is created if it is missing.
                            string userDataFolder = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "EliteG19s", "WebView2");
                            Directory.CreateDirectory(userDataFolder);

                            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                            await _webView.EnsureCoreWebView2Async(env);

                            if (_webView.CoreWebView2 != null)
                            {
                                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                                // Applies any URL that was requested before the core browser
                                // existed.
                                ProcessPendingNavigation();
                            }

                            tcs.SetResult(null);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                            Trace.TraceError($"WebView2 initialization failed: {ex}");
                            // Closing the form ends Application.Run, which lets the thread finish.
                            if (!_hiddenHost.IsDisposed)
                            {
                                _hiddenHost.Close();
                            }
                        }
                    };

                    // Blocks this thread in the message loop until the form closes; all later
                    // Invoke calls run here.
                    Application.Run(_hiddenHost);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                    Trace.TraceError($"WebView2 thread error: {ex}");
                }
            });

            // The thread uses a single-threaded apartment, as WinForms controls require, and is a
            // background thread, so it does not keep the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "SharedWebViewThread";
            thread.IsBackground = true;
            thread.Start();

            return tcs.Task;
        }

        public static void Navigate(string url)
        {
            // The URL is stored first, so if the control is missing or not ready, initialisation
            // still navigates to it later.
            _pendingUrl = url;

            WebView2 webView = Instance;
            if (webView == null || webView.IsDisposed) return;

            if (webView.InvokeRequired)
            {
                // If Invoke fails, the URL stays pending for the Load handler.
                try { webView.Invoke(new Action(ProcessPendingNavigation)); }
                catch { /* Ignore invoke errors during early initialization */ }
            }
            else
            {
                ProcessPendingNavigation();
            }
        }

        private static void ProcessPendingNavigation()
        {
            WebView2 webView = Instance;
            if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null && !string.IsNullOrEmpty(_pendingUrl))
            {
                // Skips navigating to the page that is already shown; the pending URL is cleared
                // either way.
                if (webView.Source?.ToString() != _pendingUrl)
                {
                    webView.CoreWebView2.Navigate(_pendingUrl);
                }
                _pendingUrl = null;
            }
        }

        public static void DispatchMouseEvent(string json)
        {
            WebView2 webView = Instance;
            if (webView == null || webView.IsDisposed) return;
            if (webView.InvokeRequired)
            {
                // Invoke waits until the call has run again on the control's thread.
                webView.Invoke(new Action(() => DispatchMouseEvent(json)));
                return;
            }
            if (webView.CoreWebView2 != null)
            {
                try
                {
                    // The JSON string is passed as the DevTools method's parameters; the returned
                    // task is not awaited here.
                    webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                        "Input.dispatchMouseEvent", json);
                }
                catch { }
            }
        }

        public static void DispatchKeyEvent(string json)
        {
            WebView2 webView = Instance;
            if (webView == null || webView.IsDisposed) return;
            if (webView.InvokeRequired)
            {
                webView.Invoke(new Action(() => DispatchKeyEvent(json)));
                return;
            }
            if (webView.CoreWebView2 != null)
            {
                try
                {
                    webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                        "Input.dispatchKeyEvent", json);
                }
                catch { }
            }
        }

        public static Task<Bitmap> CapturePreviewBitmapAsync()
        {
            WebView2 webView = Instance;
            if (webView == null || webView.IsDisposed)
            {
                return Task.FromResult<Bitmap>(null);
            }

            if (webView.InvokeRequired)
            {
                // Task.Run keeps the caller from blocking while the capture waits on the control's
                // thread; any failure yields null.
                return Task.Run(() =>
                {
                    try
                    {
                        return (Bitmap)webView.Invoke(() => CaptureSyncBitmap(webView));
                    }
                    catch
                    {
                        return null;
                    }
                });
            }

            return Task.FromResult(CaptureSyncBitmap(webView));
        }

        private static Bitmap CaptureSyncBitmap(WebView2 webView)
        {
            // A zero or negative size cannot back a Bitmap, so null is returned.
            if (webView.Width <= 0 || webView.Height <= 0) return null;

            // The caller owns the returned bitmap and must dispose it.
            Bitmap bitmap = new Bitmap(webView.Width, webView.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                IntPtr hdc = g.GetHdc();
                try
                {
                    // PW_RENDERFULLCONTENT = 2 allows capturing DirectComposition / Hardware rendered visuals.
                    PrintWindow(webView.Handle, hdc, 2);
                }
                finally
                {
                    g.ReleaseHdc(hdc);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// True once the core browser exists; any exception while checking reads as not ready.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                try
                {
                    WebView2 webView = _webView;
                    if (webView == null || webView.IsDisposed) return false;
                    if (webView.InvokeRequired)
                    {
                        return (bool)webView.Invoke(() => webView.CoreWebView2 != null);
                    }
                    return webView.CoreWebView2 != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True from the moment initialisation is requested, even before the browser is ready.
        /// </summary>
        internal static bool IsInitialized
        {
            get
            {
                lock (_initLock)
                {
                    return IsInitialized_NoLock();
                }
            }
        }

        internal static bool HasActiveClients
        {
            get
            {
                lock (_initLock)
                {
                    return IsInitialized_NoLock() && _clientCount > 0;
                }
            }
        }

        public static void Dispose()
        {
            DisposeCore(resetClientCount: true);
        }

        /// <summary>
        /// Clears shared state under the lock, then tears down the control on its own thread when
        /// that thread is still reachable.
        /// </summary>
        private static void DisposeCore(bool resetClientCount)
        {
            lock (_initLock)
            {
                CancelIdleDispose_NoLock();
                if (resetClientCount)
                {
                    _clientCount = 0;
                }
                _initTask = null;
            }

            if (TryInvokeOnSharedThread(() => DisposeCoreOnSharedThread()))
            {
                return;
            }

            // Runs directly when no Invoke was needed or possible, either because this is already
            // the control's thread or because the controls are gone.
            DisposeCoreOnSharedThread();
        }

        private static bool TryInvokeOnSharedThread(Action action)
        {
            // The host form is tried first, then the control, since either one can marshal onto
            // the shared thread.
            if (TryInvokeOnControl(_hiddenHost, action))
            {
                return true;
            }

            if (TryInvokeOnControl(_webView, action))
            {
                return true;
            }

            return false;
        }

        private static bool TryInvokeOnControl(Control control, Action action)
        {
            if (control == null || control.IsDisposed)
            {
                return false;
            }

            try
            {
                // Returns false when already on the owning thread, so the caller runs the action
                // directly.
                if (!control.InvokeRequired)
                {
                    return false;
                }

                control.Invoke(action);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void DisposeCoreOnSharedThread()
        {
            WebView2 webView = _webView;
            if (webView != null && !webView.IsDisposed)
            {
                try
                {
                    webView.Dispose();
                }
                catch
                {
                }
            }
            // Cleared even if Dispose threw, so later checks see no instance.
            _webView = null;

            Form hiddenHost = _hiddenHost;
            if (hiddenHost != null && !hiddenHost.IsDisposed)
            {
                try
                {
                    // Closing the form ends its message loop; Dispose follows only if closing did
                    // not already dispose it.
                    hiddenHost.Close();
                }
                catch
                {
                }

                if (!hiddenHost.IsDisposed)
                {
                    try
                    {
                        hiddenHost.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            _hiddenHost = null;
        }

        /// <summary>
        /// Disposes at once, without the idle delay, and only when no clients are registered.
        /// </summary>
        public static void DisposeIfIdle()
        {
            if (GetClientCount() == 0)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Returns the count of registered clients.
        /// </summary>
        private static int GetClientCount()
        {
            lock (_initLock)
            {
                return _clientCount;
            }
        }

        internal static string GetLifecycleState()
        {
            lock (_initLock)
            {
                return DescribeLifecycleState_NoLock();
            }
        }

        private static void SetRequestedSize(Size requestedSize)
        {
            lock (_initLock)
            {
                _requestedSize = NormalizeRequestedSize(requestedSize);
            }

            // Applied outside the lock, because the Invoke below reaches code that takes the lock
            // again on the control's thread.
            ApplyRequestedSize();
        }

        private static Size GetRequestedSize()
        {
            lock (_initLock)
            {
                return _requestedSize;
            }
        }

        private static Size NormalizeRequestedSize(Size requestedSize)
        {
            // Any size with a zero or negative side becomes 1024x768; for example, (0, 200)
            // becomes the default.
            if (requestedSize.Width > 0 && requestedSize.Height > 0)
            {
                return requestedSize;
            }

            return DefaultHostSize;
        }

        private static void ApplyRequestedSize()
        {
            WebView2 webView = Instance;
            if (webView == null || webView.IsDisposed) return;

            if (webView.InvokeRequired)
            {
                try
                {
                    webView.Invoke(new Action(ApplyRequestedSize));
                }
                catch
                {
                }
                return;
            }

            ApplyRequestedSizeCore();
        }

        private static void ApplyRequestedSizeCore()
        {
            WebView2 webView = _webView;
            Form hiddenHost = _hiddenHost;
            if (webView == null || webView.IsDisposed || hiddenHost == null || hiddenHost.IsDisposed) return;

            Size requestedSize = GetRequestedSize();

            // The host form's client area and the control are both resized, so they stay the same
            // size.
            hiddenHost.ClientSize = requestedSize;
            webView.Size = requestedSize;
        }

        /// <summary>
        /// The caller must hold _initLock; a source that was already disposed is tolerated and then
        /// cleared.
        /// </summary>
        private static void CancelIdleDispose_NoLock()
        {
            if (_idleDisposeCancellation == null)
            {
                return;
            }

            try
            {
                _idleDisposeCancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _idleDisposeCancellation.Dispose();
            _idleDisposeCancellation = null;
            _idleDisposePending = false;
        }

        private static bool TryBeginIdleDispose(CancellationTokenSource idleDisposeCancellation)
        {
            lock (_initLock)
            {
                // Stops if clients came back, if a newer idle period replaced this one, or if a
                // teardown is already running.
                if (_clientCount != 0 || !ReferenceEquals(_idleDisposeCancellation, idleDisposeCancellation) || _idleDisposeInProgress)
                {
                    return false;
                }

                _idleDisposePending = false;
                _idleDisposeInProgress = true;
                return true;
            }
        }

        private static bool CompleteIdleDispose(CancellationTokenSource idleDisposeCancellation)
        {
            bool shouldReinitialize;
            lock (_initLock)
            {
                if (ReferenceEquals(_idleDisposeCancellation, idleDisposeCancellation))
                {
                    _idleDisposeCancellation.Dispose();
                    _idleDisposeCancellation = null;
                }
                _idleDisposePending = false;
                _idleDisposeInProgress = false;
                // Reinitialises when clients registered during teardown or when EnsureInitialized
                // was called while it ran.
                shouldReinitialize = _clientCount > 0 || _reinitializeAfterIdleDispose;
                _reinitializeAfterIdleDispose = false;
            }

            if (shouldReinitialize)
            {
                EnsureInitialized();
            }

            return shouldReinitialize;
        }

        private static bool IsInitialized_NoLock()
        {
            // Counts as initialised while a task exists or a live control remains.
            return _initTask != null || (_webView != null && !_webView.IsDisposed);
        }

        private static string DescribeLifecycleState_NoLock()
        {
            bool isInitialized = IsInitialized_NoLock();
            // Checks run in order: active clients win, then teardown in progress, then a pending
            // delay; for example, an initialised control with zero clients and a running delay
            // reports "idle-dispose pending".
            if (isInitialized && _clientCount > 0)
            {
                return "active";
            }
            if (_idleDisposeInProgress)
            {
                return "idle-disposing";
            }
            if (_idleDisposePending)
            {
                return "idle-dispose pending";
            }
            return isInitialized ? "initialized-idle" : "not-initialized";
        }
    }
}
