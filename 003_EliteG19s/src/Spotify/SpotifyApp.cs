/*
 * Drives a hidden WebView2 window through a sign-in flow, and finds, starts and stops the Spotify
 * desktop app. Navigate queues one URL in NextUrl, and ProcessPendingNavigation sends it once the
 * WebView2 core exists, either right after asynchronous initialization or on a two-second timer
 * tick. Navigation events update CurrentUrl, keep the window hidden for blank and loopback pages
 * and show it for remote ones, and raise CallbackTriggered when a starting URI begins with
 * CallbackUrl. Web messages and successful navigations are passed on to the IWebViewBridge given
 * to the constructor. SpotifyHelper probes folders, registry keys and a WMI process query in turn
 * for an install location, then launches it hidden.
 */
using System;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using EliteG19s.Spotify;
using EliteG19s.Utilities;

namespace EliteG19s.Spotify
{
	/// <summary>
	/// Starts with zero opacity and no taskbar entry, and comes on screen only through
	/// SetVisibility, when a navigation starts and completes on a remote page.
	/// </summary>
	public class SpotifyForm : System.Windows.Forms.Form
	{

		/// <summary>
		/// Built in the constructor rather than in InitializeComponent, so its CreationProperties
		/// can carry the bridge's user data folder before the core is created.
		/// </summary>
		private Microsoft.Web.WebView2.WinForms.WebView2 webBrowser;
		/// <summary>
		/// Set the first time ProcessPendingNavigation finds a ready core, so the ProcessFailed
		/// handler is attached only once per form.
		/// </summary>
		private bool isInitialized = false;
		/// <summary>
		/// Set when core creation throws; from then on Navigate drops every request and the form
		/// closes itself.
		/// </summary>
		private bool isWebViewInitializationFailed = false;
		/// <summary>
		/// Holds the last value given to SetVisibility, so BecameVisible fires only on a change
		/// from hidden to shown.
		/// </summary>
		private bool isBrowserVisible = false;
		private IWebViewBridge bridge;

		/// <summary>
		/// Compared as a case-insensitive prefix of each starting navigation; on a match the full
		/// URI, query included, goes to CallbackTriggered handlers.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string CallbackUrl { get; set; } = "http://localhost";

		public SpotifyForm(IWebViewBridge bridge)
		{
			this.bridge = bridge;

			InitializeComponent();
            // CreationProperties only take effect if set before the core is created, which happens
            // in InitializeAsync below.
            webBrowser = new WebView2();
            webBrowser.CreationProperties = new CoreWebView2CreationProperties()
            {
                UserDataFolder = bridge.UserDataFolder
            };
            webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			webBrowser.Location = new System.Drawing.Point(0, 0);
			webBrowser.Name = "webBrowser";
			webBrowser.Size = new System.Drawing.Size(742, 883);
			webBrowser.Source = new System.Uri("about:blank", System.UriKind.Absolute);
			webBrowser.TabIndex = 0;
			webBrowser.ZoomFactor = 1D;
			Controls.Add(webBrowser);

			// Not awaited: the constructor returns while the core is still being created, and a
			// URL queued through Navigate in the meantime waits in NextUrl until initialization or
			// the timer sends it.
			InitializeAsync();

			webBrowser.NavigationStarting += WebBrowser_NavigationStarting;	
			webBrowser.NavigationCompleted += WebBrowser_NavigationCompleted;

			// Set visibility after base class has been initialized.
			// If the visibility has been false, the window handle won't
			// get created and all web events won't get notified!
			Visible = false; // Hide form window.
		}

        private async void InitializeAsync()
		{
			try
			{
				// CoreWebView2 stays null until this completes, which is what
				// ProcessPendingNavigation and SetAccessToken check for.
				await webBrowser.EnsureCoreWebView2Async();
				webBrowser.WebMessageReceived += WebBrowser_WebMessageReceived;
				webBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;

				// Sends a URL that Navigate queued while the core was still being created.
				ProcessPendingNavigation();
			}
			catch (Exception ex)
			{
				// Makes later Navigate calls return early instead of queuing URLs that could never
				// be sent.
				isWebViewInitializationFailed = true;

				Trace.TraceError("Spotify Player WebView2 initialization failed: " + ex.Message);
				Trace.TraceInformation(ex.ToString());

				if (!IsDisposed)
				{
					// Make sure form is closed in UI thread.
					BeginInvoke(new Action(() =>
                    {
                        // Checked again because the form may have been disposed between queuing
                        // this call and running it.
                        if (!IsDisposed)
                        {
                            Close();
                        }
                    }));
				}
			}
		}
		
		private void WebBrowser_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			// The control is passed along with the message so the bridge can reply through it.
			bridge.OnMessageReceived(webBrowser, e);
		}

		/// <summary>
		/// The script is awaited first, so the visibility change and bridge notification happen
		/// after the context menu is suppressed; failed navigations do nothing at all.
		/// </summary>
		private async void WebBrowser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			if (e.IsSuccess)
			{
				// Suppress context menu
				await webBrowser.CoreWebView2?.ExecuteScriptAsync("window.addEventListener('contextmenu', window => {window.preventDefault();});");

				if (CurrentUrl != null && CurrentUrl != "about:blank" && !CurrentUrl.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) && !CurrentUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
				{
					SetVisibility(true);
				}

				// Don't handle about:blank URLs.
				if (CurrentUrl != null && CurrentUrl != "about:blank")
				{
					// Loopback pages still reach the bridge and DocumentCompleted; only null and
					// about:blank are skipped.
					bridge.OnNavigationCompleted(webBrowser, CurrentUrl, e);

					// Notify subscribers of document completion
					DocumentCompleted?.Invoke(webBrowser, new DocumentCompletedEventArgs(CurrentUrl));
				}
			}
		}

		/// <summary>
		/// Set from the URI each time a navigation starts, so during NavigationCompleted it holds
		/// the URI of the navigation that started last.
		/// </summary>
		public string CurrentUrl { get; private set; }
        /// <summary>
        /// Holds at most one queued URL; a second Navigate before the first is sent replaces it.
        /// </summary>
        public string NextUrl { get; private set; }

        private void WebBrowser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			CurrentUrl = e.Uri;

			// Clears a queued URL the browser is already heading to, so the timer does not load it
			// a second time.
			if (CurrentUrl != null && CurrentUrl.Equals(NextUrl, StringComparison.OrdinalIgnoreCase))
				NextUrl = null;

			// Hides the window as soon as a blank or loopback navigation starts, before that page
			// renders.
			if (CurrentUrl == null || CurrentUrl == "about:blank" || CurrentUrl.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) || CurrentUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
			{
				SetVisibility(false);
			}

			// If we get redirected to our redirect URL, parse the response URL.
			if (CurrentUrl.StartsWith(CallbackUrl, StringComparison.OrdinalIgnoreCase))
			{
				CallbackTriggered?.Invoke(this, new CallbackTriggeredEventArgs(e.Uri));
			}
		}

		/// <summary>
		/// Showing the form does not activate it; SetVisibility gives it focus only when a page is
		/// meant to be seen.
		/// </summary>
		protected override bool ShowWithoutActivation
		{
			get { return true; }
		}

		private void SetVisibility(bool isVisible)
		{
			// Computed before isBrowserVisible is overwritten; two visible pages in a row raise
			// BecameVisible once.
			var shouldRaiseEvent = isVisible && !isBrowserVisible;

			isBrowserVisible = isVisible;

			// Hiding never sets Visible back to false; once shown, the window is hidden only by
			// zero opacity and removal from the taskbar.
			if (!Visible)
			{
				// Make form visible.
				Visible = true;
			}

			ShowInTaskbar = isVisible;
			Opacity = isVisible ? 1 : 0;

			if (isVisible)
			{
				// Replaces the FixedDialog style set in InitializeComponent, so the shown window
				// can be resized.
				FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;

				// Switching TopMost on and then off lifts the window above others without leaving
				// it pinned on top.
				TopMost = true;
				BringToFront();
				Focus();
				TopMost = false;
			}

			if (shouldRaiseEvent)
			{
				BecameVisible?.Invoke(this, EventArgs.Empty);
			}
		}

		internal event EventHandler BecameVisible;

		public event EventHandler<CallbackTriggeredEventArgs> CallbackTriggered;
		public event EventHandler<DocumentCompletedEventArgs> DocumentCompleted;

		/// <summary>
		/// Invoke runs the body on the control's UI thread and blocks until done, so callers on any
		/// thread touch NextUrl and the core there.
		/// </summary>
		public void Navigate(string url)
		{
			webBrowser.Invoke(new Action(() =>
            {
                if (webBrowser == null)
                {
                    return;
                }
                if (isWebViewInitializationFailed)
                {
                    Trace.TraceWarning(Text + ": WebView2 initialization previously failed; ignoring navigation until the form is recreated.");
                    return;
                }
                // Queued first, so if the core is not ready yet the URL is kept for
                // InitializeAsync or the timer.
                NextUrl = url;
                ProcessPendingNavigation();
            }));
		}


		/// <summary>
		/// Fires every 2000 ms from the enabled timer in InitializeComponent and retries a URL
		/// queued before the core was ready.
		/// </summary>
		private void Timer1_Tick(object sender, System.EventArgs e)
		{
			if (NextUrl != null)
			{
				ProcessPendingNavigation();
			}
		}

		/// <summary>
		/// Returns false and leaves NextUrl as is when the core is missing or nothing is queued;
		/// otherwise consumes NextUrl and starts the navigation.
		/// </summary>
		private bool ProcessPendingNavigation()
		{
			if (webBrowser?.CoreWebView2 == null || string.IsNullOrEmpty(NextUrl))
			{
				return false;
			}

			// Check if we need to re-setup process failed handler after re-initialization.
			if (!isInitialized)
			{
				// A crashed browser process closes the form instead of leaving a dead view behind.
				webBrowser.CoreWebView2.ProcessFailed += (s, e) =>
				{
					Trace.TraceWarning(Text + " WebView2 process crashed - restarting");
					Close();
				};

				isInitialized = true;
			}

			string navUrl = NextUrl;
			// Cleared before navigating so a timer tick cannot send the same URL again.
			NextUrl = null;
            webBrowser.CoreWebView2.Navigate(navUrl);
			return true;
		}

		/// <summary>
		/// Does nothing until the core exists; the token reaches the page as a plain string web
		/// message.
		/// </summary>
		internal void SetAccessToken(string accessToken)
		{
			if (webBrowser.CoreWebView2 != null)
			{
				// Post the access token to the client
				webBrowser.CoreWebView2?.PostWebMessageAsString(accessToken);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

				// Errors while disposing the control are swallowed so base disposal still runs.
				try
				{
					webBrowser?.Dispose();
				}
				catch
				{
					// Ignore - we are exiting anyway...
				}
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			timer1 = new System.Windows.Forms.Timer(components);
			SuspendLayout();
			// 
			// timer1
			// 
			timer1.Enabled = true;
			timer1.Interval = 2000;
			timer1.Tick += new EventHandler(Timer1_Tick);
			// 
			// SpotifyForm
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			BackColor = System.Drawing.Color.FromArgb(10, 8, 9);
			ClientSize = new System.Drawing.Size(742, 883);
			Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			Name = "SpotifyForm";
			Opacity = 0;
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "Elite G19s - Spotify Authentication";
			ResumeLayout(false);
		}
        #endregion

        #region Event types
        /// <summary>
        /// Carries the URL of a successful navigation other than about:blank.
        /// </summary>
        public class DocumentCompletedEventArgs : EventArgs
        {
            public DocumentCompletedEventArgs(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }

        /// <summary>
        /// Carries the full starting URI whose prefix matched CallbackUrl.
        /// </summary>
        public class CallbackTriggeredEventArgs : EventArgs
        {
            public CallbackTriggeredEventArgs(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }

        #endregion  
    }

	/// <summary>
	/// Stateless process and path helpers; the location from FindSpotifyPath is what RunSpotify
	/// launches and IsSpotifyAvailable reports on.
	/// </summary>
	public static class SpotifyHelper
	{
		public static bool IsSpotifyRunning()
		{
			// Matches processes by name without extension, so a single running instance is enough.
			var count = Process.GetProcessesByName("spotify").Length;
			return (count >= 1);
		}

		public static void KillSpotify()
		{
			try
			{
				// The try wraps the whole loop, so the first exception ends it and any remaining
				// processes are left running.
				var procs = Process.GetProcessesByName("spotify");
				foreach (var proc in procs)
				{
					if (!proc.HasExited)
					{
						proc.Kill();
					}
				}

			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Killing active spotify instances failed: " + ex.Message);
				Trace.TraceInformation(ex.ToString());
			}
		}

		/// <summary>
		/// Returns true at once if an instance already runs, false when no location or executable
		/// is found, otherwise whether the started app went idle or its window was hidden in time.
		/// </summary>
		public static async Task<bool> RunSpotify()
		{
			if (IsSpotifyRunning())
			{
				// Already running
				return true;
			}
			var startInfo = new ProcessStartInfo
			{
				WindowStyle = ProcessWindowStyle.Hidden
			};

			var spotifyPath = FindSpotifyPath();
			if (string.IsNullOrEmpty(spotifyPath))
			{
				return false;
			}

			bool isCanWaitForIdle = true;
			// A value ending in "://" is a registered URL scheme; it has to go through the shell
			// and gives no process to wait on, so the window search below is used instead.
			if (spotifyPath.EndsWith("://", StringComparison.Ordinal))
			{
				startInfo.FileName = spotifyPath;
				startInfo.UseShellExecute = true;
				isCanWaitForIdle = false;
			}
			else
			{
				startInfo.FileName = Path.Combine(spotifyPath, "spotify.exe");

				// File does not exist
				if (!File.Exists(startInfo.FileName))
				{
					return false;
				}
			}

			// Runs on a thread-pool thread so the waiting below does not block the caller.
			var result = await Task.Run(async () =>
			{
				try
				{
					Process spotifyProc = Process.Start(startInfo);

					if (isCanWaitForIdle)
					{
						// Waits up to 10 seconds for the new process to accept input and returns
						// false on timeout.
						return spotifyProc.WaitForInputIdle(10000);
					}

					// Polls up to 100 times at 250 ms, about 25 seconds, for a window whose text
					// contains "Spotify", and succeeds once the first one found is hidden.
					var waiting = 0;
					var success = false;
					while (!success && waiting < 100)
					{
						var windows = NativeMethods.FindWindowsWithText("Spotify");
						if (windows.Any())
						{
							var hwnd = windows.First();
							if (NativeMethods.ShowWindow(hwnd, NativeCommandShow.SW_HIDE))
							{
								success = true;
								break;
							}
						}
						await Task.Delay(250);
						waiting++;
					}

					return success;
				}
				catch (Exception ex)
				{
					Trace.TraceError($"Error occurred starting Spotify app: {ex.Message}");
					Trace.TraceInformation(ex.StackTrace);
					return false;
				}
			});

			return result;
		}

		public static bool IsSpotifyAvailable()
		{
			var spotifyPath = FindSpotifyPath();
			return !string.IsNullOrEmpty(spotifyPath);
		}

		/// <summary>
		/// Returns the first hit from, in order: the per-user folder and its data subfolder, the
		/// package registry, local package folders, uninstall entries under the current user and
		/// the machine, the WindowsApps folder, and the folder of a running web helper process;
		/// null means none matched.
		/// </summary>
		private static string FindSpotifyPath()
		{
			string path;

			var mspSpotifyPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "spotify");

			// Check the per-user installation folder
			if (File.Exists(Path.Combine(mspSpotifyPath, "spotify.exe")))
			{
				return mspSpotifyPath;
			}

			mspSpotifyPath = Path.Combine(mspSpotifyPath, "data");

			// This folder is returned only if it holds the "spotify.exe" that RunSpotify looks for
			// in whatever folder is returned.
			if (File.Exists(Path.Combine(mspSpotifyPath, "spotify.exe")))
			{
				return mspSpotifyPath;
			}

			try
			{
				// Get spotify from HKEY_CLASSES_ROOT (spotify:)
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
				{
					var packageKey = key.OpenSubKey(
						@"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");

					// Takes the package name that sorts greatest as an ordinal string among those
					// with the package prefix; null when none exist.
					var latestRegkey = packageKey.GetSubKeyNames()
							.Where(n => n.StartsWith("SpotifyAB.SpotifyMusic_", StringComparison.Ordinal))
							.OrderByDescending(f => f)
							.FirstOrDefault();
					if (!string.IsNullOrEmpty(latestRegkey))
					{
						const string spotifyClassKeyPath = @"Spotify\Capabilities\URLAssociations";

						// First try to get the registered protocol.
						var absoluteSubKeyPath = Path.Combine(latestRegkey, spotifyClassKeyPath);
						var spotifyClassKey = packageKey.OpenSubKey(absoluteSubKeyPath);
						if (spotifyClassKey != null)
						{
							// Get the spotify protocol (spotify://)
							var spotifyProtocol = spotifyClassKey.GetValueNames();
							if (spotifyProtocol != null && spotifyProtocol.Length > 0)
							{
								return spotifyProtocol[0] + "://";
							}
						}

						// Get the spotify path
						packageKey = packageKey.OpenSubKey(latestRegkey);

						path = packageKey.GetValue("PackageRootFolder") as string;

						if (!string.IsNullOrEmpty(path) &&
							File.Exists(Path.Combine(path, "Spotify.exe")))
						{
							return path;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceInformation(ex.ToString());
			}

			// Check known folders
			try
			{
				var localPackages = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Packages");
				if (Directory.Exists(localPackages))
				{
					var spotifyPackageDirs = Directory.EnumerateDirectories(localPackages, "SpotifyAB.SpotifyMusic_*");
					foreach (var dir in spotifyPackageDirs)
					{
						try
						{
							// check the package root
							var exeAtRoot = Path.Combine(dir, "Spotify.exe");
							if (File.Exists(exeAtRoot))
							{
								return Path.GetDirectoryName(exeAtRoot);
							}

							// also check known subfolders
							var candidateSubdirs = new[] { "LocalCache", "LocalState", "AppxMetadata", "" };
							foreach (var sub in candidateSubdirs)
							{
								// The empty entry stands for the package directory itself.
								var baseDir = string.IsNullOrEmpty(sub) ? dir : Path.Combine(dir, sub);
								if (!Directory.Exists(baseDir)) continue;

								var found = Directory.EnumerateFiles(baseDir, "Spotify.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
								if (!string.IsNullOrEmpty(found))
								{
									return Path.GetDirectoryName(found);
								}
							}
						}
						catch (Exception exInner)
						{
							Trace.TraceInformation(exInner.ToString());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceInformation(ex.ToString());
			}

			// Check uninstall entries for direct Spotify installs
			try
			{
				string[] uninstallPaths = new[]
				{
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
					@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
				};

				// Each path is searched first under the current user's hive, then under the 64-bit
				// machine view.
				foreach (var uninstallPath in uninstallPaths)
				{

					using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
					using (var uninstallKey = key.OpenSubKey(uninstallPath))
					{
						if (uninstallKey != null)
						{
							foreach (var subKeyName in uninstallKey.GetSubKeyNames())
							{
								try
								{
									using (var subKey = uninstallKey.OpenSubKey(subKeyName))
									{
										var displayName = subKey.GetValue("DisplayName") as string;
										if (string.IsNullOrEmpty(displayName)) continue;

										if (displayName.Contains("spotify", StringComparison.OrdinalIgnoreCase))
										{
											var installLocation = subKey.GetValue("InstallLocation") as string;
											if (!string.IsNullOrEmpty(installLocation) &&
												File.Exists(Path.Combine(installLocation, "spotify.exe")))
											{
												return installLocation;
											}

											var uninstallString = subKey.GetValue("UninstallString") as string;
											if (!string.IsNullOrEmpty(uninstallString))
											{
												// Surrounding quotes are trimmed so a quoted
												// uninstaller path parses as a file; its folder
												// counts only if spotify.exe sits beside it.
												var uninstallFile = new FileInfo(uninstallString.Trim('\"'));
												if (uninstallFile.Exists && uninstallFile.Directory != null && File.Exists(Path.Combine(uninstallFile.Directory.FullName, "spotify.exe")))
												{
													return uninstallFile.Directory.FullName;
												}
											}
										}
									}
								}
								catch (Exception exInner)
								{
									Trace.TraceInformation(exInner.ToString());
								}
							}
						}
					}

					using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
					using (var uninstallKey = key.OpenSubKey(uninstallPath))
					{
						if (uninstallKey == null) continue;
						foreach (var subKeyName in uninstallKey.GetSubKeyNames())
						{
							try
							{
								using (var subKey = uninstallKey.OpenSubKey(subKeyName))
								{
									var displayName = subKey.GetValue("DisplayName") as string;
									if (string.IsNullOrEmpty(displayName)) continue;

									if (displayName.Contains("spotify", StringComparison.OrdinalIgnoreCase))
									{
										var installLocation = subKey.GetValue("InstallLocation") as string;
										if (!string.IsNullOrEmpty(installLocation) &&
											File.Exists(Path.Combine(installLocation, "spotify.exe")))
										{
											return installLocation;
										}

										var uninstallString = subKey.GetValue("UninstallString") as string;
										if (!string.IsNullOrEmpty(uninstallString))
										{
											var uninstallFile = new FileInfo(uninstallString.Trim('\"'));
											if (uninstallFile.Exists && uninstallFile.Directory != null && File.Exists(Path.Combine(uninstallFile.Directory.FullName, "spotify.exe")))
											{
												return uninstallFile.Directory.FullName;
											}
										}
									}
								}
							}
							catch (Exception exInner)
							{
								Trace.TraceInformation(exInner.ToString());
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceInformation(ex.ToString());
			}

			// OK, WindowsApp location is not obtained via HKEY_CLASSES_ROOT, so use a less
			// elegant way
			var programW6432 = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
			if (string.IsNullOrEmpty(programW6432))
			{
				programW6432 = "C:\\Program Files"; // Could be localized, but we can't find environment variables, so just guess
			}

			var windowsAppsDir = Path.Combine(programW6432, "WindowsApps");
			try
			{
				if (Directory.Exists(windowsAppsDir))
				{
					try
					{
						// A denied listing of WindowsApps is swallowed silently, while other
						// errors are logged by the outer catch.
						path = Directory.GetDirectories(windowsAppsDir, "SpotifyAB.SpotifyMusic_*")
							.OrderByDescending(f => f)
							.FirstOrDefault();

						if (path != null && File.Exists(Path.Combine(path, "Spotify.exe")))
							return path;
					}
					catch (UnauthorizedAccessException)
					{
						// WindowsApps folder is inaccessible, continue searching
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceInformation(ex.ToString());
			}

			// Check using WMI..
			string wmiQuery = "SELECT ExecutablePath FROM Win32_Process WHERE Name LIKE 'SpotifyWebHelper.exe'";
			// A running helper process yields its own folder, which is accepted only if
			// Spotify.exe lies in that same folder.
			using (var searcher = new ManagementObjectSearcher(wmiQuery))
			using (var results = searcher.Get())
			{
				foreach (ManagementObject mo in results)
				{
					path = (string)mo["ExecutablePath"]; // e.g.
														 // "C:\Program Files\WindowsApps\SpotifyAB.SpotifyMusic_1.95.546.0_x86__zpdnekdrzrea0\Components\SpotifyWebHelper.exe"
					if (!string.IsNullOrEmpty(path))
					{
						var fileInfo = new FileInfo(path);
						if (fileInfo == null || fileInfo.Directory == null)
						{
							// No executable
							continue;
						}
						path = new FileInfo(path).Directory.FullName;
						
						if (File.Exists(Path.Combine(path, "Spotify.exe")))
							return path;
					}
				}
			}

			// Null tells IsSpotifyAvailable and RunSpotify that no location was found.
			return null;
		}
	}
}
