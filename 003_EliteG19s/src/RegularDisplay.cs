/*
 * Shows the display in a WinForms window that runs its message loop on a dedicated thread and
 * draws into it through a Direct2D window render target. CreateRenderTarget starts that thread and
 * blocks until the window's Load handler has restored saved geometry and created the render
 * target, which then signals an AutoResetEvent. After that, window events are routed to the
 * current screen first, and whatever the screen leaves unhandled is turned into LCD soft-button
 * events or audio and volume commands. Position and size changes are written back into the
 * options. A user's close is cancelled and handed to the ScreenManager, while Stop marks the close
 * as intended so it goes through.
 */
using Calbelia;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SharpDX.Direct2D1;
using EliteG19s.Options;

namespace EliteG19s
{
	public class RegularDisplay : LargeDisplay
	{
		/// <summary>
		/// This counter is shared by all instances and post-incremented, so the first window gets
		/// the suffix " - 1" and the next gets " - 2".
		/// </summary>
		private static int windowCounter = 1;

		public new RegularDisplayOptions Options => (RegularDisplayOptions)DisplayOptions;

		private RenderTarget renderTarget;
		private DateTime lastHeaderClick = DateTime.MinValue;
		/// <summary>
		/// The render-target setup on the window thread sets this event, and CreateRenderTarget
		/// waits on it, so without that Set the caller would block forever.
		/// </summary>
		private readonly AutoResetEvent windowReadyEvent = new AutoResetEvent(false);
		internal EliteG19sWindow Window { get; private set; }
		private bool disposedValue;
		/// <summary>
		/// The modifiers come from the last key event, because the mouse wheel handler needs them
		/// and mouse event arguments do not carry them.
		/// </summary>
		private Keys modifiers;

		/// <summary>
		/// While this is false, a user close is cancelled and routed to ScreenManager; Stop sets it
		/// so that its own Close goes through.
		/// </summary>
		internal bool IsClosing { get; set; }

		/// <summary>
		/// This records whether the window was visible when soft suspend began, so that resuming
		/// only shows a window that had been visible.
		/// </summary>
		private bool restoreVisibilityAfterSoftSuspend = false;

		public RegularDisplay(ScreenManager screenManager, RegularDisplayOptions options) : base(screenManager, options ?? new RegularDisplayOptions())
		{
			// The size is computed here, before any window exists, because CreateWindow builds the
			// window from Width and Height.
			CalcSize();
			IsColor = true;
		}

		/// <summary>
		/// Saved per-screen options are applied only once, because each entry is removed after use
		/// and a later call for the same name finds nothing.
		/// </summary>
		protected override void SetSavedOptions(IScreen screen)
		{
			if (Options == null || Options.Screens == null || screen == null)
			{
				return;
			}

			if (Options.Screens.TryGetValue(screen.Name, out var options))
			{
				screen.SetOptions(options);
				Options.Screens.Remove(screen.Name);
			}
		}

		/// <summary>
		/// This blocks until Apply has run on the window thread; that path sets the event even when
		/// every driver type failed, in which case renderTarget may still be null.
		/// </summary>
		protected override RenderTarget CreateRenderTarget()
		{
			CreateWindow();
			windowReadyEvent.WaitOne();
			return renderTarget;
		}

		private void CreateWindow()
		{
			Window = new EliteG19sWindow(Width, Height);

			if (ScreenManager.Options.DisplayOptions.UseUniqueWindowTitle)
			{
				Window.Text += $" - {windowCounter++}";
			}

			if (Options.X.HasValue && Options.Y.HasValue)
			{
				// The saved X is stored as the client X minus one border width, so adding the
				// border back round-trips it; for example, location 108 with an 8 px border saves
				// 100 and restores 108.
				var borderWidth = (Window.Width - Window.ClientSize.Width) / 2;
				var savedPoint = new Point(Options.X.Value + borderWidth, Options.Y.Value);
				// Only use saved position if enough of it is on-screen.
				if (IsOnScreen(savedPoint, Window.Size))
				{
					Window.StartPosition = FormStartPosition.Manual;
					Window.Location = savedPoint;
				}
			}

			if (!Options.ShowTitleBar)
			{
				Window.FormBorderStyle = FormBorderStyle.None;
				Window.ShowIcon = true;
			}
			else if (Options.FullScreen)
			{
				Window.FormBorderStyle = FormBorderStyle.Sizable;
			}
			else
			{
				Window.FormBorderStyle = FormBorderStyle.Sizable;
			}

			Window.TopMost = Options.IsAlwaysOnTop;

			Window.Quit += (s, e) => ScreenManager.Quit();
			// These media commands are forwarded with ?. so that they do nothing when there is no
			// audio provider.
			Window.Previous += (s, e) => ScreenManager.AudioProvider?.Previous();
			Window.Pause += (s, e) => ScreenManager.AudioProvider?.TogglePause();
			Window.Next += (s, e) => ScreenManager.AudioProvider?.Next();
			Window.Shuffle += (s, e) => ScreenManager.AudioProvider?.Shuffle();
			Window.SkipBack += (s, e) => ScreenManager.AudioProvider?.SkipBack(30);
			Window.SkipForward += (s, e) => ScreenManager.AudioProvider?.SkipForward(30);

			Window.FormClosing += (s, e) =>
			{
				// Only the first user-initiated close is intercepted; closes for other reasons, or
				// after IsClosing is set, proceed normally.
				if (!IsClosing && e.CloseReason == CloseReason.UserClosing)
				{
					IsClosing = true;
					e.Cancel = true;
					ScreenManager.OnWindowClosing(this);
				}
			};

			// Load runs on the window thread, which is why the render target is created at its
			// end, after the geometry has settled.
			Window.Load += (s, e) =>
			{
				if (Options.FullScreen)
				{
					var borderWidth = (Window.Width - Window.ClientSize.Width) / 2;
					Window.Location = new Point(Window.Location.X - borderWidth, Window.Location.Y);
					// In full screen, the window is shifted left by one border width and the
					// client area is sized from the logical Width plus one, converted to device
					// units.
					Window.ClientSize = Window.LogicalToDeviceUnits(new Size(Width + 1, Height));
				}
				else
				{
					var borderWidth = (Window.Width - Window.ClientSize.Width) / 2;
					// For example, an outer height of 527, a client height of 480 and an 8 px
					// border give a 31 px title bar.
					var titleBarHeight = Window.Height - Window.ClientSize.Height - ((borderWidth) * 2);

					// FormWindowState is dependent on whether or not the window's display is scaling
					// so we need to normalise that back out to get an actual pixel size
					var dpiScaling = EliteG19sWindow.GetDpiScaling();
					var scaleX = dpiScaling.ScaleX;
					var scaleY = dpiScaling.ScaleY;

					// When the window is maximized, the client rectangle is derived from
					// RestoreBounds minus borders and title bar, so that the saved size is the
					// restored size rather than the maximized one.
					var captureArea = Window.WindowState == FormWindowState.Normal
						? new Rectangle(Window.Location, Window.ClientSize)
						: new Rectangle(Window.RestoreBounds.Location, new Size(
							Window.RestoreBounds.Width - (borderWidth * 2),
							Window.RestoreBounds.Height - (borderWidth * 2) - titleBarHeight));

					Options.X = captureArea.X - borderWidth;
					Options.Y = captureArea.Y;
					// Dividing by the DPI scale turns pixels into logical units; at a scale of
					// 1.5, a 960 px client width becomes 640.
					var width = (int)(captureArea.Width / scaleX);
					var height = (int)(captureArea.Height / scaleY);
					if (width != Width || height != Height)
					{
						Width = width;
						Height = height;

						Options.Width = width;
						Options.Height = height;
					}

					// Now the actual window display scaling is taken into account once the window is rendering things
					if (!string.IsNullOrEmpty(Options.WindowState) && Enum.TryParse(Options.WindowState, out FormWindowState formWindowState)
						&& formWindowState != FormWindowState.Minimized)
					{
						Window.WindowState = formWindowState;
					}
				}

				// With the null provider, the audio buttons are disabled instead of showing a play
				// state.
				if (ScreenManager.AudioProvider is ScreenManager.NullAudioProvider)
				{
					Window.SetAllAudioButtonsDisabled();
				}
				else
				{
					Window.IsAudioPlaying = ScreenManager.AudioProvider.IsPlaying;
				}

				CreateMyRenderTarget();

				Window.BringToFront();
			};

			Window.Resize += (s, e) =>
			{
				if (Window == null || Window.IsDisposed)
				{
					return;
				}

				// Resizing is skipped while minimized, so that the minimized client size is never
				// taken as the display size.
				if (Window.WindowState == FormWindowState.Minimized)
				{
					// Skip resize handling when window is minimized
					return;
				}

				var clientSize = Window.ClientSize;

				// FormWindowState is dependent on whether or not the window's display is scaling
				// so we need to normalise that back out to get an actual pixel size
				var dpiScaling = EliteG19sWindow.GetDpiScaling();
				var scaleX = dpiScaling.ScaleX;
				var scaleY = dpiScaling.ScaleY;

				var width = (int)(clientSize.Width / scaleX);
				var height = (int)(clientSize.Height / scaleY);

				// Only resize if dimensions have actually changed
				if (width != Width || height != Height)
				{
					OnWindowResized(width, height);
				}
			};

			Window.KeyDown += (s, e) =>
			{
				modifiers = e.Modifiers;
				// The screen gets the key first; if it returns anything other than true, or there
				// is no screen, the key becomes a simulated LCD soft-button press.
				if (CurrentScreen?.HandleKeyDown(e) != true)
				{
					ScreenManager.CalbeliaManager.SimulateEvent(this, CalbeliaEvents.LCDSoftButtonDown, e.KeyCode.ToCalbeliaButton());
				}
			};

			Window.KeyUp += (s, e) =>
			{
				modifiers = e.Modifiers;
				if (CurrentScreen?.HandleKeyUp(e) == true) return;
				ScreenManager.CalbeliaManager.SimulateEvent(this, CalbeliaEvents.LCDSoftButtonUp, e.KeyCode.ToCalbeliaButton());
			};

			Window.KeyPress += (s, e) =>
			{
				// The key press is marked handled only when the screen explicitly returns true.
				e.Handled = CurrentScreen?.HandleKeyPress(e) == true;
			};

			Window.MouseMove += (s, e) =>
			{
				// Mouse moves are forwarded only while the window has focus.
				if (Window.ContainsFocus)
				{
					var location = Window.ActualPoint(e.Location);
					CurrentScreen?.HandleMouseMove(location, e.Button);
				}
			};

			Window.MouseLeave += (s, e) =>
			{
				ResetMouseState();
			};

			Window.LostFocus += (s, e) =>
			{
				ResetMouseState();
			};

			Window.MouseDown += (s, e) =>
			{
				var currentScreen = CurrentScreen;
				if (currentScreen == null)
				{
					return;
				}

				var location = Window.ActualPoint(e.Location);

				currentScreen.HandleMouseDown(e.Button, location);
			};

			Window.MouseUp += (s, e) =>
			{
				var location = Window.ActualPoint(e.Location);
				// Unlike MouseDown, which goes straight to the screen, MouseUp goes through the
				// display's HandleMouseUp.
				HandleMouseUp(e.Button, location);
			};

			Window.MouseWheel += (s, e) =>
			{
				var volUp = e.Delta > 0;
				// One wheel notch is 120, so a Delta of 240 gives 2 steps; integer division makes
				// a Delta of 60 give 0 steps, which changes no volume.
				var scrollCount = e.Delta / 120;
				var location = Window.ActualPoint(e.Location);
				if (CurrentScreen?.HandleMouseWheel(scrollCount, location, modifiers) == true)
				{
					return;
				}

				// If the current screen doesn't need to handle the mouse wheel then
				// adjust the volume on any applicable providers
				var count = Math.Abs(scrollCount);
				for (var i = 0; i < count; ++i)
				{
					if (volUp)
					{
						ScreenManager.VolumeUp();
					}
					else
					{
						ScreenManager.VolumeDown();
					}
				}
			};

			Window.Deactivate += (o, e) =>
			{
				// Deactivation reasserts TopMost when always-on-top is enabled, then clears hover
				// state.
				if (Options.IsAlwaysOnTop)
				{
					Window.TopMost = true;
				}

				ResetMouseState();
			};

			// The form's message loop runs on this thread, so other threads reach the window
			// through Invoke or BeginInvoke.
			var thread = new Thread(() =>
			{
				Application.EnableVisualStyles();
				Application.Run(Window);
			}) { Name = $"EliteG19s Companion App Window" };
			thread.Start();
		}

		/// <summary>
		/// The window counts as on screen when the areas where it overlaps each screen's working
		/// area add up to at least the given share; for an 800x600 window at 0.2, that is 96,000
		/// px².
		/// </summary>
		private static bool IsOnScreen(Point windowLocation, Size windowSize, double minPercentVisible = 0.2)
		{
			double totalOverlapArea = 0;
			var windowRect = new Rectangle(windowLocation, windowSize);
			// Calculate total visible area across all screens
			foreach (var screen in Screen.AllScreens)
			{
				var intersection = Rectangle.Intersect(windowRect, screen.WorkingArea);
				if (intersection.Width != 0 && intersection.Height != 0)
				{
					totalOverlapArea += intersection.Width * intersection.Height;
				}

			}
			var totalWindowArea = windowRect.Width * windowRect.Height;
			return totalOverlapArea >= totalWindowArea * minPercentVisible;
		}

		private void CreateMyRenderTarget()
		{
			void Apply()
			{
				if (Window == null)
				{
					return;
				}

				// These types are tried in order, and the first one whose construction does not
				// throw is used.
				var drivers = new[]
				{
					RenderTargetType.Hardware,
					RenderTargetType.Software,
					RenderTargetType.Default
				};

				var createdDriverType = RenderTargetType.Default;
				var success = false;

				foreach (var driverType in drivers)
				{
					try
					{
						var renderProps = new RenderTargetProperties(driverType,
							new PixelFormat(
								SharpDX.DXGI.Format.B8G8R8A8_UNorm,
								AlphaMode.Premultiplied),
							0f, 0f, RenderTargetUsage.None, FeatureLevel.Level_10);
						var hwndProps = new HwndRenderTargetProperties
						{
							Hwnd = Window.Handle,
							PixelSize = new SharpDX.Size2(Window.ClientSize.Width, Window.ClientSize.Height),
							PresentOptions = PresentOptions.Immediately
						};

						renderTarget = new WindowRenderTarget(DXManager.D2DFactory, renderProps, hwndProps)
						{
							TextAntialiasMode = IsColor ? TextAntialiasMode.Default : TextAntialiasMode.Aliased
						};

						// Antialias mode is set only on the hardware target; text antialiasing
						// follows IsColor, which the constructor sets to true.
						if (driverType == RenderTargetType.Hardware)
						{
							renderTarget.AntialiasMode = IsColor ? AntialiasMode.PerPrimitive : AntialiasMode.Aliased;
						}

						createdDriverType = driverType;
						success = true;
						break;
					}
					catch (Exception ex)
					{
						Trace.TraceError($"Failed to create D2D RegularDisplay with driver type {driverType}: {ex.Message}");
					}
				}

				if (success)
				{
					Trace.TraceInformation($"D2D Device created on {createdDriverType}");
				}

				// The display is marked available and the waiter is released even if no driver
				// type succeeded.
				IsAvailable = true;

				windowReadyEvent.Set();
			}

			((Control)Window).Invoke(Apply);
		}

		/// <summary>
		/// Width, Height and the options are updated at once, while the render target resize is
		/// queued on the window thread.
		/// </summary>
		private void OnWindowResized(int newWidth, int newHeight)
		{
			// Only proceed if dimensions have actually changed and are valid
			if (newWidth == Width && newHeight == Height) return;

			// Update internal dimensions
			Width = newWidth;
			Height = newHeight;

			// Update window and icon sizes
			Window?.UpdateDisplayDimensions(newWidth, newHeight);

			if (Options != null)
			{
				Options.Width = newWidth;
				Options.Height = newHeight;
			}
			// Every exit path of the queued action, including the early return inside the lock,
			// clears isResizing again.
			isResizing = true;

			// Queue the heavy rendering update on the UI thread
			Window.BeginInvoke(new Action(() =>
			{
				if (Window == null || renderTarget == null || renderTarget.IsDisposed)
				{
					isResizing = false;
					return;
				}

				// The lock keeps the resize from overlapping any other code that holds renderLock.
				lock (renderLock)
				{
					try
					{
						// Recreate render target at the new size
						if (renderTarget == null || renderTarget.IsDisposed)
						{
							return;
						}

						var hwndProps = new HwndRenderTargetProperties
						{
							Hwnd = Window.Handle,
							PixelSize = new SharpDX.Size2(Window.ClientSize.Width, Window.ClientSize.Height),
							PresentOptions = PresentOptions.Immediately
						};

						((WindowRenderTarget)renderTarget).Resize(hwndProps.PixelSize);

						// Update screens for new layout
						ResetScreens();
						EnsureStatusScreenForCurrentSize();

						// Invalidate for redraw
						InvalidateLayout();
					}
					catch (Exception ex)
					{
						Trace.TraceError("Error resizing render target: " + ex.Message);
					}
					finally
					{
						isResizing = false;
					}
				}
			}));
		}

		public void HideWindow()
		{
			var wnd = Window;
			if (wnd != null && !wnd.IsDisposed && wnd.Visible)
			{
				// Invoke blocks until the window thread has hidden the window; nothing happens if
				// the window is already hidden.
				wnd.Invoke(new Action(() =>
				{
					if (wnd != null)
					{
						wnd.Visible = false;
					}
				}));
			}
		}

		public void ShowWindow()
		{
			var wnd = Window;
			if (wnd != null && !wnd.IsDisposed && !wnd.Visible)
			{
				wnd.Invoke(new Action(() =>
				{
					if (wnd != null)
					{
						wnd.Visible = true;
					}
				}));
			}
		}

		protected override void OnSoftSuspendStateChanged(bool isSoftSuspended)
		{
			var wnd = Window;
			if (wnd == null || wnd.IsDisposed)
			{
				return;
			}

			if (isSoftSuspended)
			{
				// Visibility is read on the window thread through Invoke.
				restoreVisibilityAfterSoftSuspend = wnd.Invoke<bool>(() => wnd.Visible);
				if (restoreVisibilityAfterSoftSuspend)
				{
					HideWindow();
				}
			}
			else
			{
				if (restoreVisibilityAfterSoftSuspend)
				{
					ShowWindow();
				}

				restoreVisibilityAfterSoftSuspend = false;
			}
		}

		/// <summary>
		/// Stop hides the window before the base stop, then closes the window on its own thread; if
		/// Close throws, the window is hidden and the reference dropped.
		/// </summary>
		public override void Stop()
		{
			HideWindow();
			base.Stop();

			if (Window != null && !Window.IsDisposed)
			{
				Window.Invoke(new Action(() =>
				{
					if (Window == null) return;

					// The program closes the window here, so FormClosing does not take this for a
					// user's close and queue the display for removal.
					IsClosing = true;
					try
					{
						Window.Close();
					}
					catch (Exception ex)
					{
						Trace.TraceWarning("Error closing window: " + ex.Message);
						Window.Hide();
						Window = null;
					}
				}));
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The base call disposes the resource cache first; the window, event and render target
			// are released only on the first disposing call.
			base.Dispose(disposing);

			if (!disposedValue)
			{
				if (disposing)
				{
					IsAvailable = false;

					Window.Close();
					Window.Dispose();
					Window = null;
					windowReadyEvent?.Dispose();

					renderTarget?.Dispose();
				}

				disposedValue = true;
			}
		}

		protected override void HandleTitleBarClick(Point location)
		{
			var now = DateTime.UtcNow;
			// Two clicks within 0.25 s count as a double-click, for example at t=0 and t=0.2; a
			// slower click only records its time.
			if ((now - lastHeaderClick).TotalSeconds < 0.25)
			{
				// Passing true when the window is borderless makes the call turn the title bar on,
				// and otherwise off.
				ToggleTitleBar(Window.FormBorderStyle == FormBorderStyle.None);
			}
			else
			{
				lastHeaderClick = now;
			}
		}

		internal void ToggleTitleBar(bool isEnabled)
		{
			if (isEnabled)
			{
				Window.Invoke(new Action(() =>
				{
					if (Window == null) return;
					Window.FormBorderStyle = FormBorderStyle.Sizable;
					Window.ShowIcon = false;
					Window.ShowIcon = true;
					Window.CreateSystemMenu();
				}));
			}
			else
			{
				Window.Invoke(new Action(() =>
				{
					if (Window == null) return;

					Window.FormBorderStyle = FormBorderStyle.None;

					// If the window was maximized, restore it manually
					if (Window.WindowState == FormWindowState.Maximized)
					{
						var screen = Screen.FromControl(Window);
						if (screen != null)
						{
							Window.WindowState = FormWindowState.Normal;
							Window.Location = screen.WorkingArea.Location;
							Window.Size = screen.Bounds.Size;
							Window.WindowState = FormWindowState.Maximized;
						}
					}
				}));
			}

			// The setting is stored after the synchronous Invoke has applied the border change.
			Options.ShowTitleBar = isEnabled;
		}

		internal void ToggleIsAlwaysOnTop(bool isEnabled)
		{
			Window.Invoke(new Action(() =>
			{
				if (Window != null)
				{
					Window.TopMost = isEnabled;
				}
			}));
		}

		/// <summary>
		/// Height is derived from width at 16:9 or 4:3, the scale is clamped to at least 1, and
		/// each side is rounded to a multiple of 8; for example, 800 wide at 16:9 gives 450, which
		/// rounds to 448.
		/// </summary>
		private static SharpDX.Size2 CalcScaled(int originalWidth, double scale, bool isWidescreen)
		{
			double width = originalWidth;
			double height = isWidescreen ? width / 16 * 9 : width / 4 * 3;

			var safeScale = Math.Max(1, scale);

			return new SharpDX.Size2(ScaleValue(width, safeScale), ScaleValue(height, safeScale));
		}

		private static int ScaleValue(double value, double multiplier)
		{
			var scaled = value * multiplier;
			// Halves round away from zero, so 452 becomes 56.5, then 57, then 456.
			return (int)Math.Round(scaled / 8, MidpointRounding.AwayFromZero) * 8;
		}

		/// <summary>
		/// On a chosen display in full screen, the size is the working area with a title bar or the
		/// full bounds without one, divided by DPI scale. Windowed mode uses the saved size,
		/// clamped to at least 320x240, with 640x480 as the default.
		/// </summary>
		private void CalcSize()
		{
			var screen = Screen.PrimaryScreen;
			var dpiScaling = EliteG19sWindow.GetDpiScaling();
			var scaleX = dpiScaling.ScaleX;
			var scaleY = dpiScaling.ScaleY;

			if (Options.ShowOnDisplay != null)
			{
				screen = Options.ShowOnDisplay.FindScreen();

				if (Options.FullScreen)
				{
					Options.X = screen.WorkingArea.X;
					Options.Y = screen.WorkingArea.Y;

					if (Options.ShowTitleBar)
					{
						Width = (int)(screen.WorkingArea.Width / scaleX);
						Height = (int)(screen.WorkingArea.Height / scaleY);
					}
					else
					{
						Width = (int)(screen.Bounds.Width / scaleX);
						Height = (int)(screen.Bounds.Height / scaleY);
					}
				}
			}

			if (!Options.FullScreen)
			{
				if (Options.Width.HasValue)
				{
					Width = Math.Max(320, Options.Width.Value);
				}
				else
				{
					Width = 640;
				}

				if (Options.Height.HasValue)
				{
					Height = Math.Max(240, Options.Height.Value);
				}
				else
				{
					Height = 480;
				}
			}
		}

		/// <summary>
		/// Sets the mouse cursor shape on the EliteG19s display
		/// </summary>
		/// <param name="cursor">The cursor shape to use on the EliteG19s display</param>
		internal void SetMouseCursor(Cursor cursor)
		{
			// No update is queued when the cursor is already the requested one.
			if (Window == null || Window.IsDisposed || Window.Cursor == cursor)
			{
				return;
			}

			Window.BeginInvoke(new Action(() =>
			{
				Window.Cursor = cursor;
			}));
		}

		/// <summary>
		/// Each RegularScreen is told the mouse is outside, and the tooltip is cleared; any
		/// exception is only traced.
		/// </summary>
		private void ResetMouseState()
		{
			try
			{
				foreach (var screen in Screens.Values)
				{
					if (screen is EliteG19s.Screens.RegularScreen regularScreen)
					{
						regularScreen.ResetMouseLocationOutside();
					}
				}
				TooltipPresenter.Clear();
			}
			catch (Exception ex)
			{
				Trace.TraceInformation(ex.ToString());
			}
		}
	}
}
