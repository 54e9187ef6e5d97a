/*
 * Supplies the companion-service library with app settings, stored authorization data and a
 * sign-in window. Authenticate shows a WinForms browser form on its own STA thread, and the
 * calling thread and that thread coordinate through two ManualResetEvent fields: formAvailable is
 * set when the form loads and formClosed is set when it closes, and each wait gives up after 10
 * seconds. Once the form is loaded, the caller navigates it to the login URL and awaits the
 * session task, which is completed either by the redirect callback or with null when the form
 * closes. EndAuth closes the form on its own thread. Dispose schedules the sign-in profile folder
 * for deletion, as does each form closing.
 */
using CompanionService;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s
{
    public class CompanionServiceConfigurator(ScreenManager screenManager) : ICompanionServiceConfigurator, IDisposable
    {
        /// <summary>
        /// Recomputed on each access from the configured data folder. The bridge, the reset before
        /// a new form and every scheduled delete all use this one folder.
        /// </summary>
        private string CompanionAuthUserDataFolder
            => WebView2ProfileManager.GetProfilePath(screenManager.Options.DataFolder, "CompanionAuth");

        /// <summary>
        /// Holds the session begun by Authenticate; IsInAuth and CurrentTask come from it, so a
        /// second caller joins the running sign-in instead of opening another form.
        /// </summary>
        private readonly CompanionAuthSessionState authSessionState = new();
        /// <summary>
        /// Starts unset because no form has loaded yet.
        /// </summary>
        private readonly ManualResetEvent formAvailable = new(false);
        /// <summary>
        /// Starts set because no form exists yet, so "closed" is already true before the first
        /// sign-in.
        /// </summary>
        private readonly ManualResetEvent formClosed = new(true);
        /// <summary>
        /// Assigned on the form's UI thread, cleared there in FormClosed, and read from the calling
        /// thread; null means no window is open.
        /// </summary>
        private Spotify.SpotifyForm form;
        private bool disposedValue;

        /// <summary>
        /// Accounts that are not on PC are always allowed; PC accounts depend on the stored
        /// market-data flag.
        /// </summary>
        public bool IsProfileDownloadAllowed
            => screenManager.MemoryManager.Memory.IsMarketDataDownloadAllowed ||
                !screenManager.StatusManager.Commander.IsPC;

        public string AppVersion => screenManager.Options.Version;

        public string RedirectUri => "http://localhost/callback";

        public bool IsInAuth => authSessionState.IsInAuth;

        public ICompanionMemoryManager CompanionMemoryManager
            => screenManager.MemoryManager;

        public AuthorizationInfo GetCurrentAuthorizationInfo()
        {
            var memory = screenManager.MemoryManager.Memory;

            if (screenManager.MemoryManager.IsBetaAccount)
            {
                return null;
            }

            // When a stored CompanionAPI object exists, that same object gets Name and Platform
            // overwritten before it is returned; otherwise a fresh one is filled.
            var result = memory.CompanionAPI ?? new AuthorizationInfo();
            result.Name = memory.Name;
            result.Platform = memory.Platform;

            return result;
        }

        public void UpdateAuthorizationInfo(string commanderName, string platform, AuthorizationInfo auth)
        {
            screenManager.MemoryManager.UpdateAuthorizationInfo(commanderName, platform, auth);
        }

        public void Save()
        {
            screenManager.MemoryManager.Save();
            screenManager.Options.Save();
        }

        public string GetPathToTestFiles()
        {
            // Tries the OneDrive Elite\Logs folder first, then the Saved Games test folder. If
            // neither exists, it returns the calling assembly's directory.
            string root = NativeMethods.GetKnownFolderPath(
                NativeMethods.FolderOneDrive);
            string path = Path.Combine(root, "Elite", "Logs");
            if (!Directory.Exists(path))
            {
                root = NativeMethods.GetKnownFolderPath(
                    NativeMethods.FolderSavedGames);
                path = Path.Combine(root, "Frontier Developments", "Elite Dangerous TEST");
            }

            if (!Directory.Exists(path))
            {
                string location = System.Reflection.Assembly.GetCallingAssembly().Location;
                return Path.GetDirectoryName(location);
            }
            return path;
        }

        /// <summary>
        /// Open the CAPI authentication page in a browser window, and wait for the redirect.
        /// Return the callback URI.
        /// </summary>
        /// <param name="url">The authentication URL</param>
        /// <returns></returns>
        public async Task<Uri?> Authenticate(string url)
        {
            // A null or empty URL returns null without starting a session.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            if (IsInAuth)
            {
                return await authSessionState.CurrentTask;
            }

            // Begun before any waiting, so callers arriving during setup see IsInAuth and join
            // this session.
            CompanionAuthSession sessionAuth = authSessionState.BeginSession();
            int waitTimeMs = 10000;

            // A form left over from an earlier sign-in is closed first; if it has not closed
            // within 10 seconds, this session finishes with null.
            if (form != null)
            {
                EndAuth();
                if (!formClosed.WaitOne(waitTimeMs))
                {
                    Trace.TraceError($"Companion API authorization form still not " +
                        $"closed after {waitTimeMs / 1000:N0} seconds");
                    authSessionState.TryComplete(sessionAuth, null);
                    return null;
                }
            }

            if (form == null)
            {
                // Both events are cleared before the thread starts, so the waits below block until
                // this new form loads or closes.
                formAvailable.Reset();
                formClosed.Reset();

                WebView2ProfileManager.ResetDisposableProfile(CompanionAuthUserDataFolder);

                Thread thread = new(() =>
                {
                    // Captured so the handlers complete this session even if another one begins
                    // later.
                    CompanionAuthSession authSession = sessionAuth;

                    form = new Spotify.SpotifyForm(new CAPIWebViewBridge(this))
                    {
                        Text = "Log in to Frontier Developments"
                    };
                    form.CallbackUrl = RedirectUri;
                    // The session is completed with the redirect URL before Close, so the null
                    // completion in FormClosed comes second.
                    form.CallbackTriggered += (s, e) =>
                        {
                            authSessionState.TryCompleteFromCallback(
                                authSession,
                                new Uri(e.Url));
                            form.Close();
                        };
                    form.FormClosed += (s, e) =>
                        {
                            // Clears form before setting formClosed, so a caller woken by
                            // formClosed already sees no form.
                            formAvailable.Reset();
                            form = null;
                            formClosed.Set();
                            authSessionState.TryComplete(authSession, null);
                            WebView2ProfileManager.ScheduleDeleteProfileDirectory(
                                CompanionAuthUserDataFolder);
                        };

                    // bring form into focus when loaded
                    form.Load += (s, e) =>
                    {
                        // Releases the formAvailable wait in Authenticate.
                        formAvailable.Set();
                        form.Focus();
                        form.BringToFront();
                    };

                    System.Windows.Forms.Application.EnableVisualStyles();
                    // Runs the message loop on this thread until the form closes, after which the
                    // thread ends.
                    System.Windows.Forms.Application.Run(form);
                });
                // WinForms forms and the WebView2 control need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Name = "Companion API Auth Form";
                thread.Start();
            }

            // Times out after 10 seconds. The session then finishes with null, and EndAuth closes
            // any form that appeared late.
            if (!formAvailable.WaitOne(waitTimeMs))
            {
                Trace.TraceError($"Companion API authorization form still not " +
                    $"available after {waitTimeMs / 1000:N0} seconds");
                authSessionState.TryComplete(sessionAuth, null);
                EndAuth();
                return null;
            }

            // The null check covers a form that was closed between loading and this call.
            form?.Navigate(url);
            authSessionState.ArmForCallback(sessionAuth);

            // Yields the redirect URI, or null if the form closed without a callback.
            return await sessionAuth.Task;
        }

        /// <summary>
        /// Close the CAPI authentication page
        /// </summary>
        public void EndAuth()
        {
            if (form != null)
            {
                // Invoke runs Close on the form's UI thread. The inner check covers FormClosed
                // clearing form before the delegate runs. With no form, only the folder deletion
                // is scheduled.
                form.Invoke(() => form?.Close());
            }
            else
            {
                WebView2ProfileManager.ScheduleDeleteProfileDirectory(
                    CompanionAuthUserDataFolder);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Runs once. It disposes the form and both events and schedules the profile
                    // folder for deletion.
                    form?.Dispose();
                    formAvailable?.Dispose();
                    formClosed?.Dispose();
                    WebView2ProfileManager.ScheduleDeleteProfileDirectory(
                        CompanionAuthUserDataFolder);
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void ResetAuth()
        {
            authSessionState.Reset();
        }

        /// <summary>
        /// Hands the form the shared profile folder. Both WebView2 handlers are empty, so the
        /// callback URL set on the form is what ends a sign-in.
        /// </summary>
        private class CAPIWebViewBridge(CompanionServiceConfigurator config)
            : Spotify.IWebViewBridge
        {
            public string UserDataFolder => config.CompanionAuthUserDataFolder;

            public void OnMessageReceived(
                Microsoft.Web.WebView2.WinForms.WebView2 web,
                Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
            {
            }

            public void OnNavigationCompleted(
                Microsoft.Web.WebView2.WinForms.WebView2 web,
                string url,
                Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
            {
            }
        }

    }
}
