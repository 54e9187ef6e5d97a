/*
 * Keeps the list of live displays: app windows, Calbelia LCD displays and the SteamVR and OpenXR
 * overlays. It creates, finds, rebuilds and removes them, and all access to the shared Displays
 * list goes through DisplaysLocker. A closing window is queued in DisplaysToRemove and handled at
 * the start of ProcessUpdateCycleAsync. That method may ask whether to exit, stop the
 * ScreenManager or remove the display, and then updates each display from a copy taken under the
 * lock. RemoveDisplay stops a display before disposing it. The Recreate methods save the screen
 * state, remove the display with isRecreating set, build a new one and switch it back to the saved
 * screen on a background task. VR overlays are started by trying runtimes in an order chosen from
 * the saved preference and whether SteamVR is running, with a timed retry loop on top.
 */
using EliteG19s.Menus;
using EliteG19s.Options;
using EliteG19s.Utilities;
using EliteG19s.OpenXR;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EliteG19s
{
    /// <summary>
    /// AddDisplay builds each display's implementation and screens before adding it to Displays, so
    /// other threads only see displays that have screens.
    /// </summary>
    internal class DisplayManager
    {
        /// <summary>
        /// Shared list of live displays, guarded by DisplaysLocker. Code that needs a stable view
        /// copies it under the lock, as SnapshotDisplays does.
        /// </summary>
        internal List<Display> Displays { get; } = new();
        /// <summary>
        /// Lock for Displays and displaysBeingRemoved. C# lock is re-entrant on one thread, so a
        /// method that already holds it, such as EnableSteamVROverlay, can call AddDisplay, which
        /// takes it again.
        /// </summary>
        internal object DisplaysLocker { get; } = new();
        /// <summary>
        /// Displays waiting to be removed. It is filled from any thread, for example by
        /// OnWindowClosing, and emptied at the start of ProcessUpdateCycleAsync.
        /// </summary>
        internal ConcurrentQueue<Display> DisplaysToRemove { get; } = new();

        /// <summary>
        /// Gives access to options, the Calbelia and VR managers, screen switching and application
        /// stop. The constructor rejects null, so later code uses it without null checks.
        /// </summary>
        private readonly ScreenManager screenManager;

        // Single-flight guard: tracks displays whose teardown is in progress,
        // so that concurrent RemoveDisplay() calls run Stop()/Dispose() only
        // once. Only the caller that actually removed the display from the
        // collection performs the "no displays remaining" check.
        private readonly HashSet<Display> displaysBeingRemoved = new();

        internal DisplayManager(ScreenManager screenManager)
        {
            this.screenManager = screenManager
                ?? throw new ArgumentNullException(nameof(screenManager));
        }

        internal void ApplyVRTransform(OverlayTransform transform)
        {
            // Sends the same transform to each VR display. A display that throws is skipped and
            // the rest still get it.
            ForEachDisplay<VRDisplay>(d => d.SetTransform(transform));
        }

        /// <summary>
        /// Runs the action on each display of type T, in list order.
        /// </summary>
        internal void ForEachDisplay<T>(Action<T> action) where T : Display
        {
            // A null action does nothing and does not take the lock.
            if(action == null)
            {
                return;
            }

            // The action runs while DisplaysLocker is held, so it must not wait on another thread
            // that also needs this lock.
            lock(DisplaysLocker)
            {
                foreach(var display in Displays)
                {
                    if(display is T typed)
                    {
                        // An exception from one display is swallowed so the remaining displays
                        // still receive the action.
                        try
                        {
                            action(typed);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Untyped version of the loop above, with the same locking and exception rules.
        /// </summary>
        internal void ForEachDisplay(Action<Display> action)
        {
            if(action == null)
            {
                return;
            }

            lock(DisplaysLocker)
            {
                foreach(var display in Displays)
                {
                    try
                    {
                        action(display);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// True as soon as any VR display is in the list, whether or not it is currently
        /// presenting.
        /// </summary>
        internal bool IsVROverlayEnabled()
        {
            lock(DisplaysLocker)
            {
                return Displays.Any(d => d is VRDisplay);
            }
        }

        /// <summary>
        /// Stricter than IsVROverlayEnabled: a VR display must also report IsActivelyPresenting.
        /// </summary>
        internal bool IsVRActivelyPresenting()
        {
            lock(DisplaysLocker)
            {
                return Displays.OfType<VRDisplay>().Any(display => display.IsActivelyPresenting);
            }
        }

        /// <summary>
        /// Pure rule, so it can be checked without a display list. Example: (true, true, false)
        /// gives true, so a monitor display pauses. (true, false, false) gives false, so monitors
        /// keep rendering while the headset is idle. A VR display itself never pauses.
        /// </summary>
        internal static bool ShouldSoftSuspendDisplayRendering(bool vrOnlyModeEnabled, bool vrPresentationActive, bool isVrDisplay)
        {
            // Regular monitor output is suppressed while VR-only mode is on
            // and a VR display reports actual presentation activity.
            return vrOnlyModeEnabled && vrPresentationActive && !isVrDisplay;
        }

        /// <summary>
        /// Null and transient displays do not count toward keeping the app running.
        /// HasNonTransientDisplays, RemoveDisplay and the exit logic in ProcessUpdateCycleAsync
        /// depend on this.
        /// </summary>
        internal static bool ShouldPersistDisplay(Display display)
        {
            return display != null && !display.IsTransient;
        }

        /// <summary>
        /// Returns the lowest ID not used by any display in the set. Example: IDs {0, 1, 3} give 2.
        /// A null or empty set gives 0, and null entries are skipped.
        /// </summary>
        internal static int GetNextCalbeliaDisplayId(IEnumerable<CalbeliaDisplay> displays)
        {
            HashSet<int> reservedIds = new(displays?
                .Where(display => display != null)
                .Select(display => display.Id) ?? Enumerable.Empty<int>());

            // The loop stops below int.MaxValue so that candidate++ cannot overflow. The last
            // value is checked on its own below.
            for(int candidate = 0; candidate < int.MaxValue; candidate++)
            {
                if(!reservedIds.Contains(candidate))
                {
                    return candidate;
                }
            }

            if(!reservedIds.Contains(int.MaxValue))
            {
                return int.MaxValue;
            }

            // Reached only when every non-negative int is already taken.
            throw new InvalidOperationException("No Calbelia display IDs remain available.");
        }

        internal bool HasNonTransientDisplays()
        {
            lock(DisplaysLocker)
            {
                return Displays.Any(ShouldPersistDisplay);
            }
        }

        /// <summary>
        /// Collects the inputs for the static rule while holding the lock. If any part of the
        /// options chain is missing, VR-only mode counts as off.
        /// </summary>
        internal bool ShouldSoftSuspendDisplayRendering(Display display)
        {
            if(display == null)
            {
                return false;
            }

            lock(DisplaysLocker)
            {
                // The VR-only switch lives under the SteamVRDisplay options block, but the
                // presentation check below covers every VR display type.
                var vrOnlyModeEnabled = screenManager?.Options?.DisplayOptions?.SteamVRDisplay?.VrOnlyMode ?? false;
                var vrPresentationActive = Displays.OfType<VRDisplay>().Any(vrDisplay => vrDisplay.IsActivelyPresenting);
                return ShouldSoftSuspendDisplayRendering(vrOnlyModeEnabled, vrPresentationActive, display is VRDisplay);
            }
        }

        /// <summary>
        /// Take VR displays out of monitor mode.
        /// </summary>
        internal void ExitVRMonitorMode()
        {
            ForEachDisplay<SteamVRDisplay>(d => d.TryExitMonitorMode());
            ForEachDisplay<OpenXRLayerDisplay>(d => d.TryExitMonitorMode());
        }

        /// <summary>
        /// Toggle VR monitor mode on all active VR displays.
        /// </summary>
        internal void ToggleVRMonitorMode()
        {
            ForEachDisplay<SteamVRDisplay>(d => d.ToggleMonitorMode());
            ForEachDisplay<OpenXRLayerDisplay>(d => d.ToggleMonitorMode());
        }

        /// <summary>
        /// Acts only on the first SteamVR display in list order. Returns false when there is none,
        /// so the caller can tell that nothing was toggled.
        /// </summary>
        internal bool TryToggleSteamVRControllerInput()
        {
            lock(DisplaysLocker)
            {
                SteamVRDisplay steamVrDisplay = Displays.OfType<SteamVRDisplay>().FirstOrDefault();
                if(steamVrDisplay == null)
                {
                    return false;
                }

                steamVrDisplay.ToggleControllerInput();
                return true;
            }
        }

        internal bool HasDisplays()
        {
            lock(DisplaysLocker)
            {
                return Displays.Count > 0;
            }
        }

        /// <summary>
        /// Takes the display out of the list without stopping or disposing it, unlike
        /// RemoveDisplay. Returns false for null or for a display that is not in the list.
        /// </summary>
        internal bool RemoveDisplayFromCollection(Display display)
        {
            if(display == null)
            {
                return false;
            }

            lock(DisplaysLocker)
            {
                return Displays.Remove(display);
            }
        }

        /// <summary>
        /// Enqueues without taking DisplaysLocker. The same display may be queued twice;
        /// ProcessUpdateCycleAsync skips entries that are already gone from the list.
        /// </summary>
        internal void QueueDisplayForRemoval(Display display)
        {
            if(display == null)
            {
                return;
            }

            DisplaysToRemove.Enqueue(display);
        }

        /// <summary>
        /// Returns a separate array, so callers can iterate it without holding the lock.
        /// </summary>
        internal Display[] SnapshotDisplays()
        {
            lock(DisplaysLocker)
            {
                return Displays.ToArray();
            }
        }

        /// <summary>
        /// The transform receives the live list while the lock is held. It must fully produce its
        /// result inside the call, for example with ToList or Count, because a lazy query would be
        /// enumerated after the lock is released.
        /// </summary>
        internal T SnapshotDisplays<T>(Func<IEnumerable<Display>, T> transform)
        {
            lock(DisplaysLocker)
            {
                return transform(Displays);
            }
        }

        /// <summary>
        /// The index counts only displays that match the type, in list order. For example,
        /// ("calbelia", 1) is the second Calbelia display. A null or blank type matches everything,
        /// and an unknown type always returns null.
        /// </summary>
        internal Display FindDisplay(string displayType, int displayIndex)
        {
            lock(DisplaysLocker)
            {
                // Type names are matched after trimming and lowercasing, so " SteamVR " matches
                // "steamvr".
                displayType = displayType?.Trim()?.ToLowerInvariant();
                int index = 0;
                foreach(var display in Displays)
                {
                    bool matches = displayType switch
                    {
                        null or "" => true,
                        "regular" => display is RegularDisplay,
                        "calbelia" => display is CalbeliaDisplay,
                        "steamvr" => display is SteamVRDisplay,
                        "openxr" => display is OpenXRLayerDisplay,
                        "vr" => display is SteamVRDisplay || display is OpenXRLayerDisplay,
                        _ => false
                    };

                    if(matches)
                    {
                        // The post-increment compares first and counts afterwards, so the first
                        // match is index 0. Example: ("vr", 1) over [Regular, SteamVR, OpenXR]
                        // skips the window and returns the OpenXR display. A negative index never
                        // matches and gives null.
                        if(index++ == displayIndex)
                        {
                            return display;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The list is copied under the lock, so later changes to Displays do not affect the
        /// caller's list.
        /// </summary>
        internal IEnumerable<T> FindDisplaysOfType<T>() where T : Display
        {
            lock(DisplaysLocker)
            {
                return Displays.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Opens displays at startup. Calbelia IDs are given out in order, color first, then mono:
        /// with both present, color is 0 and mono is 1, and a lone mono display gets 0. Each ID
        /// picks the saved options at the same index, or null when there are fewer saved entries.
        /// </summary>
        internal void InitializeFromOptions()
        {
            // Create a calbelia display, if applicable
            var calbeliaDisplayId = 0;
            // The color display is set up first, so when both devices are present it takes ID 0
            // and mono takes 1.
            if(screenManager.CalbeliaManager.IsColorAvailable)
            {
                System.Diagnostics.Trace.TraceInformation("Initializing Calbelia color display");
                // The saved entry at the same index as the ID is used, or null when the saved list
                // is shorter.
                var options = screenManager.Options.DisplayOptions.CalbeliaDisplays.Count > calbeliaDisplayId ? screenManager.Options.DisplayOptions.CalbeliaDisplays[calbeliaDisplayId] : null;
                AddDisplay(new CalbeliaColorDisplay(screenManager, calbeliaDisplayId, options));
                calbeliaDisplayId++;
            }

            if(screenManager.CalbeliaManager.IsMonoAvailable)
            {
                System.Diagnostics.Trace.TraceInformation("Initializing Calbelia mono display");
                var options = screenManager.Options.DisplayOptions.CalbeliaDisplays.Count > calbeliaDisplayId ? screenManager.Options.DisplayOptions.CalbeliaDisplays[calbeliaDisplayId] : null;
                AddDisplay(new CalbeliaMonoDisplay(screenManager, calbeliaDisplayId, options));
                calbeliaDisplayId++;
            }

            // Create one or more windows, if applicable
            var isShowWindow = screenManager.Options.DisplayOptions.UseWindow != "never" && (screenManager.Options.DisplayOptions.UseWindow == "always" || Displays.Count == 0 || (screenManager.Options.DisplayOptions.SaveWindowsOnExit && screenManager.Options.DisplayOptions.Windows != null && screenManager.Options.DisplayOptions.Windows.Count > 0 && screenManager.Options.DisplayOptions.Windows.Where(o => o.ActiveScreen != "__Defaults__").Any()));
            // UseWindow "never" blocks windows. Otherwise a window opens for "always", when no
            // Calbelia display was added above, or when windows were saved on exit beyond the
            // "__Defaults__" entry. Example: UseWindow is neither value, a color device is present
            // and nothing was saved, so no window opens.
            if(isShowWindow)
            {
                // The "__Defaults__" entry holds the settings for a plain new window. If it is
                // missing, a fresh RegularDisplayOptions is used.
                var windowOptions = screenManager.Options.DisplayOptions.Windows?.FirstOrDefault(o => o.ActiveScreen == "__Defaults__") ?? new RegularDisplayOptions();
                var optionsList = screenManager.Options.DisplayOptions.Windows?.Where(o => o.ActiveScreen != "__Defaults__");
                var isOpenedWindow = false;
                if(screenManager.Options.DisplayOptions.SaveWindowsOnExit && optionsList != null && optionsList.Any())
                {
                    foreach(var o in optionsList)
                    {
                        // false here leaves the choice of screen to AddDisplay, which uses each
                        // saved window's ActiveScreen.
                        var window = OpenNewWindow(o, false);
                        // Stays true once any window opens. OpenNewWindow returns null for a
                        // zero-size window.
                        isOpenedWindow |= window != null;
                    }
                }

                // Fallback when no saved window opened, for example when each saved entry had zero
                // width or height.
                if(!isOpenedWindow)
                {
                    OpenNewWindow(windowOptions, false);
                }
            }
        }

        internal void AddDisplay(Display display)
        {
            if(display == null) return;

            // Create the display concrete implementation.
            display.CreateDisplay();

            // Create the screens for the display. This has to be done even for Calbelia and background.
            display.CreateScreens();

            // The display is fully built before the lock is taken. Only the list insert and the
            // first screen switch happen under it.
            lock(this.DisplaysLocker)
            {
                Displays.Add(display);

                // Don't switch the screen if it's already running, which is the case when a window is recreated
                if(display.CurrentScreen == null)
                {
                    // If they haven't specified an initial screen for the display, then use the default.
                    var screenName = display.DisplayOptions?.ActiveScreen ?? screenManager.Options.DisplayOptions.InitialScreen;
                    // Screen choice falls back step by step: the display's own ActiveScreen, then
                    // the global InitialScreen, then "Status". A name this display's screens do
                    // not contain is skipped.
                    if(string.IsNullOrEmpty(screenName) || !display.Screens.ContainsKey(screenName))
                    {
                        screenName = screenManager.Options.DisplayOptions.InitialScreen;
                    }

                    // The default screen name doesn't exist, so default to status
                    if(string.IsNullOrEmpty(screenName) || !display.Screens.ContainsKey(screenName))
                    {
                        screenName = "Status";
                    }

                    // opts stays null when the display has no saved options for the chosen screen.
                    IEnumerable<string> opts = null;
                    display.DisplayOptions?.Screens?.TryGetValue(screenName, out opts);
                    screenManager.SwitchScreen(display, screenName, opts);
                }
            }
        }

        /// <summary>
        /// Stops and disposes a display once, even when called from several threads. Stop and
        /// Dispose failures are logged and do not stop the list and guard cleanup. Only the caller
        /// whose Remove succeeded may stop the ScreenManager once no persistent displays remain,
        /// and not when the display is being recreated.
        /// </summary>
        internal async Task RemoveDisplay(Display display, bool isRecreating = false)
        {
            if(display == null) return;

            // Single-flight: only the first caller to reach this branch will
            // actually tear the display down. Subsequent concurrent callers
            // return immediately without re-running Stop()/Dispose() and
            // without redundantly invoking ScreenManager.Stop() below.
            lock(DisplaysLocker)
            {
                // Contains rejects displays that were never added or are already gone. Add rejects
                // a display another caller is currently tearing down.
                if(!Displays.Contains(display) || !displaysBeingRemoved.Add(display))
                {
                    return;
                }
            }

            // Set only inside the final lock, so it is true only for the call that actually
            // removed the display from the list.
            bool wasInCollection = false;
            try
            {
                // Stopping the display must happen before disposing it because the render thread has to switch contexts, which it can't do after disposal.
                if(display.IsAvailable) display.Stop();
            }
            catch(Exception e)
            {
                // Stop failures are logged and do not prevent Dispose or the cleanup below.
                System.Diagnostics.Trace.TraceWarning($"Error stopping display {display.GetType().Name}: {e.Message}");
                System.Diagnostics.Trace.TraceInformation(e.ToString());
            }
            finally
            {
                try
                {
                    // Runs from the finally block, so Dispose is attempted even when Stop threw.
                    display.Dispose();
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceWarning($"Error disposing display {display.GetType().Name}: {e.Message}");
                    System.Diagnostics.Trace.TraceInformation(e.ToString());
                }
                finally
                {
                    // Always attempt to clear the collection and the guard,
                    // even if teardown threw.
                    lock(DisplaysLocker)
                    {
                        // The guard entry and the list entry are cleared together. A later call
                        // then fails the Contains check and returns at once.
                        displaysBeingRemoved.Remove(display);
                        wasInCollection = Displays.Remove(display);
                    }
                }
            }

            // Only the caller that actually removed the display triggers the
            // "no displays left -> stop ScreenManager" check.
            if(wasInCollection && !isRecreating && !display.IsTransient && screenManager.IsRunning && !HasNonTransientDisplays())
            {
                // Example: closing the last Calbelia display with no app window open stops the
                // ScreenManager. Recreation passes isRecreating and does not.
                await screenManager.Stop();
            }
        }

        /// <summary>
        /// Picks the overload for the display's type. Other display types are ignored. Each
        /// overload starts a background task and returns at once.
        /// </summary>
        internal void RecreateDisplay(Display oldDisplay)
        {
            if(oldDisplay is RegularDisplay regularDisplay)
            {
                RecreateDisplay(regularDisplay);
            }
            else if(oldDisplay is CalbeliaDisplay calbeliaDisplay)
            {
                RecreateDisplay(calbeliaDisplay);
            }
            else if(oldDisplay is VRDisplay vrDisplay)
            {
                RecreateDisplay(vrDisplay);
            }
        }

        internal void RecreateDisplay(RegularDisplay oldDisplay)
        {
            if(oldDisplay == null) return;

            // The task is not awaited; errors inside it are only logged.
            var task = Task.Run(async () =>
            {
                try
                {
                    var options = oldDisplay.Options ?? new RegularDisplayOptions();
                    var screen = oldDisplay.CurrentScreen;
                    var activeScreen = oldDisplay.ActiveScreen;
                    // Stopping the current screen returns its options, which are passed to the new
                    // display's screen.
                    var activeOptions = screen?.Stop();
                    var isShowMenu = oldDisplay.IsShowMenu;

                    // Save the start state.
                    var size = (oldDisplay.Window.Width - oldDisplay.Window.ClientSize.Width) / 2;
                    // size is the width of one side border and divide is the extra height above
                    // the client area. Example: 816x839 window with an 800x800 client area gives
                    // size 8 and divide 39 - 16 = 23.
                    var divide = oldDisplay.Window.Height - oldDisplay.Window.ClientSize.Height - size * 2;
                    // The saved width and height are divided by this scaling, so they are stored
                    // in unscaled units.
                    var (xFactor, yFactor) = EliteG19sWindow.GetDpiScaling();
                    // The window state is saved so the new window can reopen maximized or
                    // minimized.
                    options.WindowState = oldDisplay.Window.WindowState.ToString();
                    // A window that is not in the Normal state uses RestoreBounds with the borders
                    // and title height taken off, giving the client size it returns to when
                    // restored.
                    var rect = oldDisplay.Window.WindowState == FormWindowState.Normal ?
                        new System.Drawing.Rectangle(oldDisplay.Window.Location, oldDisplay.Window.ClientSize)
                        : new System.Drawing.Rectangle(oldDisplay.Window.RestoreBounds.Location, new System.Drawing.Size(oldDisplay.Window.RestoreBounds.Width - size * 2, oldDisplay.Window.RestoreBounds.Height - size * 2 - divide));
                    // X is moved left by one border width; Y is kept as read.
                    options.X = rect.X - size;
                    options.Y = rect.Y;
                    // Example: a 1200-pixel client width at 1.5 scaling is saved as 800.
                    options.Width = (int)(rect.Width / (float)xFactor);
                    options.Height = (int)(rect.Height / (float)yFactor);

                    MenuScreenOptions menuOptions = null;
                    IMenuScreen menuScreen = null;
                    // The menu state is saved only when a menu was open and the outer screen
                    // returned options.
                    if(isShowMenu && activeOptions != null)
                    {
                        if(screen is IMenuScreen currentMenuScreen && currentMenuScreen.Options != null)
                        {
                            // Save the current menu screen options
                            menuScreen = currentMenuScreen;
                            menuOptions = menuScreen.Options;
                            menuOptions.CurrentScreen = activeScreen?.Name;
                            // The screen inside the menu is also stopped, and its name and options
                            // are stored inside the menu options.
                            menuOptions.CurrentScreenOptions = activeScreen?.Stop();
                        }
                    }

                    // Use RemoveDisplay so the single-flight protection applies.
                    await RemoveDisplay(oldDisplay, true);

                    // Create the new display
                    var present = OpenNewWindow(options, false);
                    // Restoring is skipped when the new window failed to open (null) or when no
                    // screen was running before.
                    if(present is LargeDisplay newDisplay && screen != null)
                    {
                        if(newDisplay.MenuScreen != null && menuScreen != null)
                        {
                            // The new menu gets its options from the saved menu options through
                            // TryDeserialize, then switches back to the inner screen it was
                            // showing.
                            newDisplay.MenuScreen.Options = menuOptions?.TryDeserialize<MenuScreenOptions>();
                            var menuScreenName = menuOptions?.CurrentScreen ?? options.ActiveScreen;
                            var menuScreenOptions = menuOptions?.CurrentScreenOptions;
                            screenManager.SwitchScreen(newDisplay, menuScreenName, menuScreenOptions, true);
                        }
                        else
                        {
                            // Without a saved menu, the outer screen is restored with the options
                            // returned when it was stopped.
                            screenManager.SwitchScreen(newDisplay, screen.Name, activeOptions);
                        }
                    }
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"Error recreating regular display: {e.Message}");
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            });
        }

        /// <summary>
        /// Rebuilds a Calbelia display with the same ID, color type and options, then restores its
        /// screen or menu state. It runs in the background and only logs errors.
        /// </summary>
        internal void RecreateDisplay(CalbeliaDisplay oldDisplay)
        {
            // Same flow as the window version, but the display is rebuilt directly instead of
            // through OpenNewWindow.
            var task = Task.Run(async () =>
            {
                try
                {
                    var isColor = oldDisplay.IsColor;
                    var id = oldDisplay.Id;
                    string initialScreen = null;
                    // The display ID is used as the index into the saved Calbelia options. The
                    // saved ActiveScreen is used only as a fallback name for the menu below.
                    if(screenManager.Options.DisplayOptions.CalbeliaDisplays != null && screenManager.Options.DisplayOptions.CalbeliaDisplays.Count > id)
                    {
                        initialScreen = screenManager.Options.DisplayOptions.CalbeliaDisplays[id].ActiveScreen;
                    }

                    // Default to the global initial screen
                    if(initialScreen == null)
                    {
                        initialScreen = screenManager.Options.DisplayOptions.InitialScreen;
                    }
                    var screen = oldDisplay.CurrentScreen;
                    // Must run before RemoveDisplay, which stops and disposes the old display and
                    // its screens.
                    var activeOptions = screen?.Stop();
                    MenuScreenOptions menuOptions = null;
                    IMenuScreen menuScreen = null;
                    if(oldDisplay.IsShowMenu && activeOptions != null)
                    {
                        if(screen is IMenuScreen currentMenuScreen && currentMenuScreen.Options != null)
                        {
                            // Save the current menu screen options
                            menuScreen = currentMenuScreen;
                            menuOptions = menuScreen.Options;
                            menuOptions.CurrentScreen = oldDisplay.ActiveScreen?.Name;
                            menuOptions.CurrentScreenOptions = oldDisplay.ActiveScreen?.Stop();
                        }
                    }

                    // Save the start state.
                    var options = oldDisplay.Options;

                    // Use RemoveDisplay so the single-flight protection applies.
                    await RemoveDisplay(oldDisplay, true);

                    // Create the new display
                    CalbeliaDisplay newDisplay;
                    // IsColor picks which class to rebuild, and the ID and options are reused.
                    if(!isColor)
                    {
                        newDisplay = new CalbeliaMonoDisplay(screenManager, id, options);
                    }
                    else
                    {
                        newDisplay = new CalbeliaColorDisplay(screenManager, id, options);
                    }

                    // The ID can be reused because RemoveDisplay has already taken the old display
                    // out of the list.
                    AddDisplay(newDisplay);
                    if(newDisplay != null && screen != null)
                    {
                        if(newDisplay.MenuScreen != null && menuScreen != null)
                        {
                            newDisplay.MenuScreen.Options = menuOptions?.TryDeserialize<MenuScreenOptions>();
                            // If the saved menu has no inner screen name, the saved or global
                            // initial screen is used.
                            var menuScreenName = menuOptions?.CurrentScreen ?? initialScreen;
                            var menuScreenOptions = menuOptions?.CurrentScreenOptions;
                            screenManager.SwitchScreen(newDisplay, menuScreenName, menuScreenOptions, true);
                        }
                        else
                        {
                            screenManager.SwitchScreen(newDisplay, screen.Name, activeOptions);
                        }
                    }

                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"Error recreating Calbelia display: {e.Message}");
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            });
        }

        internal void RecreateDisplay(VRDisplay oldDisplay)
        {
            var task = Task.Run(async () =>
            {
                try
                {
                    // A null display exits inside the task, so the method still returns at once.
                    if(oldDisplay == null) return;

                    var activeScreen = oldDisplay.CurrentScreen;
                    // Saves the running screen and its options before teardown.
                    var activeOptions = activeScreen?.Stop();

                    // Use RemoveDisplay so all paths go through the same
                    // single-flight teardown logic.
                    await RemoveDisplay(oldDisplay, true);

                    // isRecreating was passed above, so the ScreenManager keeps running. The
                    // overlay is then refreshed with its base transform kept and enabled again.
                    screenManager.VrOverlay.Refresh(VRTransformResetMode.PreserveBaseTransform);
                    screenManager.VrOverlay.Enable();

                    // Restore the previously active screen onto the new
                    // overlay display. Fall back silently to whatever screen
                    // AddDisplay assigned if no prior screen was running.
                    if(activeScreen != null)
                    {
                        VRDisplay newDisplay;
                        lock(DisplaysLocker)
                        {
                            // Whichever VR display is in the list after Enable is taken as the new
                            // one. If none exists, the saved screen is dropped.
                            newDisplay = Displays.OfType<VRDisplay>().FirstOrDefault();
                        }

                        if(newDisplay != null)
                        {
                            screenManager.SwitchScreen(newDisplay, activeScreen.Name, activeOptions);
                        }
                    }
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"Error recreating VR display: {e.Message}");
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
            });
        }

        /// <summary>
        /// Returns the new window, or null when it has zero width or height.
        /// </summary>
        internal Display OpenNewWindow(RegularDisplayOptions options, bool isSwitchToInitialScreen)
        {
            var display = new RegularDisplay(this.screenManager, options);
            // The size is checked before AddDisplay, so a zero-size window never enters the list
            // and is disposed at once.
            if(display.Width == 0 || display.Height == 0)
            {
                System.Diagnostics.Trace.TraceInformation("Tried to create a window but it had a width and a height of 0");
                display.Dispose();
                return null;
            }
            this.AddDisplay(display);
            if(isSwitchToInitialScreen)
            {
                // Switch to the best matching screen immediately so the GUI doesn't have to wait for an update loop to elapse before displaying it.
                var screenName = options.ActiveScreen ?? screenManager.Options.DisplayOptions.InitialScreen;
                // Options for the active screen are looked up by name only when ActiveScreen is
                // set; otherwise null is passed.
                var screenOptions = options.ActiveScreen != null ? options.Screens[options.ActiveScreen] : null;
                screenManager.SwitchScreen(display, options.ActiveScreen ?? screenManager.Options.DisplayOptions.InitialScreen, screenOptions, true);
            }
            // The external viewer is attached to each window opened here while this option is set.
            if(screenManager.Options.OnTopReplica.AttachFirstWindow)
            {
                StartOnTopReplica(display);
            }

            return display;
        }

        /// <summary>
        /// With no argument, the first app window in the list is used.
        /// </summary>
        internal void StartOnTopReplica(RegularDisplay display = null)
        {
            if(display == null)
            {
                display = Displays.OfType<RegularDisplay>().FirstOrDefault();
            }

            // A window handle is needed to pass to the external program, so windows without a live
            // handle are skipped.
            if(display == null || !display.Window.IsHandleCreated || display.Window.IsDisposed)
            {
                return;
            }

            // Nothing starts when the viewer options are missing or the executable path does not
            // exist.
            if(screenManager.Options.OnTopReplica != null && File.Exists(screenManager.Options.OnTopReplica.ExePath))
            {
                // Runs on the window's UI thread, where its handle and title are read.
                display.Window.Invoke(() =>
                {
                    if(display?.Window == null) return;

                    var hWnd = display.Window.Handle;
                    var title = display.Window.Text;
                    // Fills the placeholders in the configured arguments. Width and height are
                    // formatted with the invariant culture.
                    var args = screenManager.Options.OnTopReplica.Parameters
                        .Replace("$HWND$", hWnd.ToString())
                        .Replace("$WINDOW_TITLE$", title)
                        .Replace("$WIDTH$", display.Width.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .Replace("$HEIGHT$", display.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    var proc = System.Diagnostics.Process.Start(screenManager.Options.OnTopReplica.ExePath, args);

                    // Ties the viewer process to the window: closing the form ends it if it is
                    // still running.
                    display.Window.FormClosed += (s, e) =>
                    {
                        if(!proc.HasExited) proc.Kill();
                    };
                });
            }

        }

        internal void OnWindowClosing(RegularDisplay display)
        {
            if(display == null) return;

            // The display is only queued here; removal and any exit prompt happen in
            // ProcessUpdateCycleAsync.
            QueueDisplayForRemoval(display);
        }

        internal void EnableSteamVROverlay(OverlayTransform initialTransform)
        {
            // When the overlay is switched off in options, an enable request tears down any
            // SteamVR displays instead.
            if(!screenManager.Options.DisplayOptions.SteamVRDisplay.IsEnabled)
            {
                DisableSteamVROverlay();
                return;
            }

            // Checking, creating and adding all happen under the lock, so two concurrent calls
            // cannot both add an overlay.
            lock(DisplaysLocker)
            {
                // Any VR display, OpenXR included, blocks a second overlay.
                if(Displays.Any(d => d is VRDisplay))
                {
                    return;
                }

                // These two checks are only logged and do not decide whether the overlay is
                // created.
                bool runtimeInstalled = SteamVRDisplay.IsRuntimeInstalled();
                bool hmdPresent = SteamVRDisplay.IsHmdPresent();
                System.Diagnostics.Trace.TraceInformation($"Enabling SteamVR overlay (runtimeInstalled={runtimeInstalled}, hmdPresent={hmdPresent})");
                var display = new SteamVRDisplay(screenManager, screenManager.Options.DisplayOptions.SteamVRDisplay, initialTransform);

                // Only a display whose OpenVR setup succeeded is added; otherwise it is disposed
                // right away.
                if(display.InitializeOpenVR())
                {
                    AddDisplay(display);
                }
                else
                {
                    display.Dispose();
                    System.Diagnostics.Trace.TraceInformation("SteamVR not available, overlay not created");
                }
            }
        }

        internal void DisableSteamVROverlay()
        {
            lock(DisplaysLocker)
            {
                // The matches are copied first because the loop removes them from Displays.
                var steamVRDisplays = Displays.Where(d => d is SteamVRDisplay).ToList();
                foreach(var display in steamVRDisplays)
                {
                    try
                    {
                        display.Stop();
                        display.Dispose();
                        Displays.Remove(display);
                        System.Diagnostics.Trace.TraceInformation("Disabled SteamVR display");
                    }
                    catch(Exception e)
                    {
                        // A failure is logged, and the remaining SteamVR displays are still
                        // processed.
                        System.Diagnostics.Trace.TraceError($"Error disabling SteamVR display: {e.GetErrorMessage()}");
                    }
                }
            }
        }

        internal void EnableOpenXROverlay(OverlayTransform initialTransform)
        {
            // Uses the same options block and IsEnabled switch as the SteamVR overlay.
            if(!screenManager.Options.DisplayOptions.SteamVRDisplay.IsEnabled)
            {
                DisableOpenXROverlay();
                return;
            }

            lock(DisplaysLocker)
            {
                if(Displays.Any(d => d is VRDisplay))
                {
                    return;
                }

                var display = new OpenXRLayerDisplay(this.screenManager, this.screenManager.Options.DisplayOptions.SteamVRDisplay, initialTransform);
                try
                {
                    // Both a false result and an exception dispose the new display without adding
                    // it.
                    if(display.InitializeLayer())
                    {
                        this.AddDisplay(display);
                    }
                    else
                    {
                        display.Dispose();
                    }
                }
                catch(Exception)
                {
                    display.Dispose();
                }
            }
        }

        internal void DisableOpenXROverlay()
        {
            lock(this.DisplaysLocker)
            {
                // The matches are copied first because the loop removes them from Displays; errors
                // are ignored per display.
                var openXRDisplays = this.Displays.OfType<OpenXRLayerDisplay>().ToList();
                foreach(var display in openXRDisplays)
                {
                    try
                    {
                        display.Stop();
                        display.Dispose();
                        this.Displays.Remove(display);
                    }
                    catch(Exception)
                    {
                    }
                }
            }
        }

        internal void EnableVROverlay(OverlayTransform initialTransform)
        {
            if(!screenManager.Options.DisplayOptions.SteamVRDisplay.IsEnabled)
            {
                DisableVROverlay();
                return;
            }

            // Quick exit when a VR display already exists. Each Enable method checks again under
            // the lock.
            lock(DisplaysLocker)
            {
                if(Displays.Any(d => d is VRDisplay))
                {
                    return;
                }
            }

            var preference = screenManager.Options.DisplayOptions.SteamVRDisplay.PreferredRuntime;
            // An undefined enum value read from options is replaced with Auto and written back to
            // the options.
            if(!Enum.IsDefined(typeof(VRRuntimePreference), preference))
            {
                preference = VRRuntimePreference.Auto;
                screenManager.Options.DisplayOptions.SteamVRDisplay.PreferredRuntime = preference;
                System.Diagnostics.Trace.TraceWarning("Invalid VR runtime preference in options; defaulting to Auto.");
            }

            bool steamVrRunning = SteamVRDisplay.IsSteamVRRunning();
            if(preference != VRRuntimePreference.OpenXR)
            {
                System.Diagnostics.Trace.TraceInformation($"Attempting VR overlay initialization (preference: {preference}, steamVrRunning={steamVrRunning})");
            }

            // The runtimes are tried in order, and the loop stops at the first one that leaves a
            // VR display in the list.
            VRRuntimePreference[] initializationOrder = GetVROverlayInitializationOrder(preference, steamVrRunning);

            foreach(VRRuntimePreference runtime in initializationOrder)
            {
                if(runtime == VRRuntimePreference.OpenXR)
                {
                    EnableOpenXROverlay(initialTransform);
                }
                else
                {
                    // Any entry other than OpenXR, meaning OpenVR, goes through the SteamVR path.
                    EnableSteamVROverlay(initialTransform);
                }

                bool vrEnabled;
                lock(DisplaysLocker)
                {
                    vrEnabled = Displays.Any(d => d is VRDisplay);
                }

                if(vrEnabled)
                {
                    if(runtime != VRRuntimePreference.OpenXR)
                    {
                        System.Diagnostics.Trace.TraceInformation($"VR overlay active via SteamVR (preference: {preference})");
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Example: OpenVR tries OpenVR then OpenXR. OpenXR tries only OpenXR. Auto tries OpenVR
        /// then OpenXR when SteamVR is running, otherwise only OpenXR.
        /// </summary>
        internal static VRRuntimePreference[] GetVROverlayInitializationOrder(VRRuntimePreference preference, bool steamVrRunning)
        {
            return preference switch
            {
                VRRuntimePreference.OpenVR => new[]
                {
                    VRRuntimePreference.OpenVR,
                    VRRuntimePreference.OpenXR
                },

                VRRuntimePreference.OpenXR => new[]
                {
                    VRRuntimePreference.OpenXR
                },

                _ => steamVrRunning
                    ? new[] { VRRuntimePreference.OpenVR, VRRuntimePreference.OpenXR }
                    : new[] { VRRuntimePreference.OpenXR }
            };
        }

        internal void DisableVROverlay()
        {
            // Both runtimes are torn down, OpenXR first.
            DisableOpenXROverlay();
            DisableSteamVROverlay();
        }

        // Retries VR overlay initialization on a timer until a VR display comes up, the attempts run out or the token is cancelled.
        internal async Task StartVROverlayWithRetryAsync(CancellationToken token)
        {
            // attempt runs from 0 to 12, giving 13 tries. The first is immediate and each of the
            // other 12 waits 10 seconds, so about two minutes in all.
            const int MaxAttempts = 12;
            TimeSpan delay = TimeSpan.FromSeconds(10);
            int attempt = 0;

            while(attempt <= MaxAttempts && !token.IsCancellationRequested)
            {
                if(attempt > 0)
                {
                    System.Diagnostics.Trace.TraceInformation($"Retrying VR overlay initialization (attempt {attempt}/{MaxAttempts})...");
                    try
                    {
                        // Cancellation during the wait ends the method quietly.
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    }
                    catch(OperationCanceledException)
                    {
                        return;
                    }
                }

                // A VR display added by other code since the last try ends the loop without
                // another attempt.
                lock(DisplaysLocker)
                {
                    if(Displays.Any(d => d is VRDisplay))
                    {
                        return;
                    }
                }

                // No initial transform is passed to the new overlay.
                EnableVROverlay(null);

                lock(DisplaysLocker)
                {
                    if(Displays.Any(d => d is VRDisplay))
                    {
                        return;
                    }
                }

                attempt++;
            }

            // The warning is logged only when the attempts ran out, not when the wait was
            // cancelled.
            if(!token.IsCancellationRequested)
            {
                System.Diagnostics.Trace.TraceWarning("VR overlay initialization ended without activating a VR display.");
            }
        }

        /// <summary>
        /// Runs once per update tick. It first handles queued removals, then updates each remaining
        /// display.
        /// </summary>
        internal async Task ProcessUpdateCycleAsync(long ticks)
        {
            // Remove any displays from the collection
            if(DisplaysToRemove.Count > 0)
            {
                // Empties the queue. Each entry is handled separately, and its errors are logged
                // so the next entry is still tried.
                while(DisplaysToRemove.TryDequeue(out var display))
                {
                    try
                    {
                        bool showExitPrompt = false;
                        bool isClosingLastAppWindow = false;
                        Display[] snapshot;
                        lock(DisplaysLocker)
                        {
                            // Copied under the lock so the counts below come from one consistent
                            // view.
                            snapshot = Displays.ToArray();
                        }

                        // Skips displays already removed, such as duplicate queue entries.
                        if(!snapshot.Contains(display))
                        {
                            continue;
                        }

                        // A transient display is never counted as the last one; it is simply
                        // removed.
                        if(!display.IsTransient)
                        {
                            // "Last display" is determined from persistent displays still in the list, before this window is removed.
                            var persistentDisplayCount = snapshot.Count(ShouldPersistDisplay);
                            var persistentAppWindowCount = snapshot.Count(candidate => ShouldPersistDisplay(candidate) && candidate is RegularDisplay);
                            var hasPersistentNonApp = snapshot.Any(candidate => ShouldPersistDisplay(candidate) && candidate is CalbeliaDisplay);
                            bool hasPersistentVRDisplay = snapshot.Any(candidate => ShouldPersistDisplay(candidate) && candidate is VRDisplay);
                            // The last app window is treated specially only while a persistent
                            // Calbelia or VR display remains. When it is the only persistent
                            // display, the app stops without asking.
                            if(display is RegularDisplay && persistentAppWindowCount == 1 && (hasPersistentNonApp || hasPersistentVRDisplay))
                            {
                                // Example: closing the one app window while a persistent Calbelia
                                // display remains leads to the Yes/No/Cancel prompt.
                                isClosingLastAppWindow = true;
                            }
                            else if(persistentDisplayCount == 1)
                            {
                                // Example: the one app window is the only persistent display, so
                                // the ScreenManager stops without a prompt.
                                showExitPrompt = true;
                            }
                        }

                        // The prompt only appears for the last application window while a Calbelia LCD or VR display remains active.
                        if(isClosingLastAppWindow && display is RegularDisplay regularDisplay)
                        {
                            const string message = "You closed the last application window. Do you want to exit the application? The Calbelia LCD and VR displays will remain active if you choose not to exit.";
                            DialogResult choice;
                            try
                            {
                                var owner = regularDisplay.Window;
                                if(owner != null && owner.IsHandleCreated && !owner.IsDisposed)
                                {
                                    // The dialog is shown on the window's own thread, with the
                                    // window as its owner.
                                    choice = owner.Invoke(() =>
                                        MessageBox.Show(owner, message, "Exit EliteG19s", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question));
                                }
                                else
                                {
                                    // Without a usable window handle, the dialog is shown without
                                    // an owner.
                                    choice = MessageBox.Show(message, "Exit EliteG19s", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                                }
                            }
                            catch(Exception e)
                            {
                                System.Diagnostics.Trace.TraceError($"Error showing exit confirmation: {e.GetErrorMessage()}");
                                // If the dialog fails, the answer counts as No: the window closes
                                // and the app keeps running.
                                choice = DialogResult.No;
                            }

                            if(choice == DialogResult.Cancel)
                            {
                                // Cancel clears the window's closing flag and ends this whole
                                // cycle, so later queued displays wait for the next cycle and no
                                // updates run this time.
                                regularDisplay.IsClosing = false;
                                return;
                            }

                            if(choice == DialogResult.Yes)
                            {
                                // Yes leads to the same stop as closing the only persistent
                                // display.
                                showExitPrompt = true;
                            }
                            else
                            {
                                bool isStillPresent;
                                lock(DisplaysLocker)
                                {
                                    isStillPresent = Displays.Contains(display);
                                }

                                if(isStillPresent)
                                {
                                    // No removes just this window. The Calbelia and VR displays
                                    // stay, and the loop goes on with the next queued display.
                                    await RemoveDisplay(display);
                                }
                                continue;
                            }
                        }

                        if(showExitPrompt)
                        {
                            // Stopping the ScreenManager ends the cycle; remaining queue entries
                            // and this cycle's updates are skipped.
                            await screenManager.Stop();
                            return;
                        }

                        bool isPresent;
                        lock(DisplaysLocker)
                        {
                            // Checked again, because another path may have removed the display
                            // while the dialog was open.
                            isPresent = Displays.Contains(display);
                        }

                        if(isPresent)
                        {
                            await RemoveDisplay(display);
                        }
                    }
                    catch(Exception e)
                    {
                        System.Diagnostics.Trace.TraceError($"Error removing display: {e.Message}");
                        System.Diagnostics.Trace.TraceInformation(e.StackTrace);
                    }
                }
            }

            // Update all displays in the collection
            Display[] displaysToUpdate;
            // Update runs on a copy, outside the lock, so displays added or removed during updates
            // do not disturb the loop.
            lock(DisplaysLocker)
            {
                displaysToUpdate = Displays.ToArray();
            }

            for (var i = 0; i < displaysToUpdate.Length; i++)
            {
                var display = displaysToUpdate[i];
                try
                {
                    // An exception from one display is logged, and the remaining displays are
                    // still updated.
                    display.Update(ticks);
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"Exception updating display: {e.GetErrorMessage()}");
                }
            }
        }
    }
}
