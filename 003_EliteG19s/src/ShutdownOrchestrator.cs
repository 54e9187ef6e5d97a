/*
 * Shuts down a ScreenManager's subsystems in a fixed order when the app exits, then releases its
 * disposable members. StopAll halts status monitoring and the key-monitor task, saves waypoints
 * and the display layout, removes every display, and stops the remaining services one by one. It
 * then saves options, flushes tracing and cancels the app-exit token. SaveDisplayState runs before
 * the displays are removed, so the layout it writes into the options is what Options.Save
 * persists. Dispose releases managers and detaches GPS event handlers only when called with
 * disposing set to true.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EliteG19s.Options;

namespace EliteG19s;

internal class ShutdownOrchestrator
{
    internal async Task StopAll(ScreenManager sm)
    {
        // Blocks until status monitoring has fully stopped before the key monitor is touched.
        sm.StatusManager.StopMonitoring().Wait();
        // Cancellation is signalled first and the task is awaited afterwards, so the monitor loop
        // can see the token and end on its own.
        sm.KeyMonitorCancellation?.Cancel();
        if (sm.KeyMonitorTask != null && !sm.KeyMonitorTask.IsCompleted)
        {
            // Any exception from the ending task, cancellation included, is swallowed so the rest
            // of shutdown still runs.
            try
            {
                await sm.KeyMonitorTask;
            }
            catch
            {
            }
        }
        // The token source is disposed only after the task has finished with it, and both fields
        // are then cleared so no later code sees a stale monitor.
        sm.KeyMonitorCancellation?.Dispose();
        sm.KeyMonitorCancellation = null;
        sm.KeyMonitorTask = null;
        sm.PreferenceReader.StopMonitoringBindingPresetChange();
        sm.GPSManager?.SaveWaypoints();
        sm.BassShakerManager?.Stop();
        sm.FastFourierCollector?.Stop();
        sm.SpotifyManager?.BeginAppShutdown();
        // The WindowsMediaAudioProvider is excluded from StopPlayback, and a failure from any
        // other provider is ignored.
        if (sm.AudioProvider is not WindowsMediaAudioProvider)
        {
            try
            {
                sm.AudioProvider?.StopPlayback();
            }
            catch
            {
            }
        }
        // Must run before the displays are removed, because it reads sm.Displays and collects each
        // screen's state through screen.Stop.
        SaveDisplayState(sm);
        // Copies the displays into an array so the loop does not enumerate a collection that
        // RemoveDisplay may change.
        Display[] displaysToRemove = sm.Displays.ToArray();
        // The first failing removal ends the loop silently, but shutdown continues with the
        // services below.
        try
        {
            foreach (var display in displaysToRemove)
            {
                await sm.RemoveDisplay(display);
            }
        }
        catch
        {
        }
        sm.UnregisterOpenXRApiLayer();
        sm.StatusManager?.Stop();
        sm.SetAudioProvider(null);
        sm.WebserverManager?.Stop();
        sm.WebAppManager?.Stop();
        sm.AlarmManager?.Stop();
        if (sm.JournalWatcherManager != null)
        {
            await sm.JournalWatcherManager.Stop();
            sm.JournalWatcherManager.Dispose();
        }
        sm.MemoryManager?.Stop();
        sm.SpotifyManager?.Stop();
        if (sm.MusicPlayer != null)
        {
            sm.MusicPlayer.SaveCachedInfo();
            await sm.MusicPlayer.Stop();
        }
        sm.KillRemoteControl?.Set();
        sm.SpaceTrafficManager?.Stop();
        if (sm.MqttManager != null)
        {
            await sm.MqttManager.Stop();
        }
        sm.ApiManager?.Stop();
        if (sm.WebhookManager != null)
        {
            await sm.WebhookManager.StopAsync();
        }
        sm.AmbilightProvider.Stop();
        sm.CalbeliaManager.Shutdown();
        sm.PhilipsHueManager.Stop();
        sm.DiscordManager.Stop();
        sm.DiscordManager.Dispose();
        sm.MacroHandler?.UnregisterHotKeys();
        // Options are saved only after every stop above, so the display state written by
        // SaveDisplayState is included.
        sm.Options.Save();
        Trace.Flush();
        // Cancelled last, so anything waiting on this token resumes only after all teardown work
        // is done.
        sm.ExitAppCancellationTokenSource.Cancel();
        return;
    }

    internal void Dispose(ScreenManager sm, bool disposing)
    {
        // With disposing false nothing is released.
        if (!disposing) return;
        sm.IsRunning = false;
        if (sm.RadioManager != null)
        {
            sm.RadioManager.Dispose();
        }
        if (sm.CalbeliaManager is not null)
        {
            sm.CalbeliaManager.Dispose();
        }
        if (sm.WebAppManager != null)
        {
            sm.WebAppManager.Dispose();
        }
        if (sm.WebserverManager != null)
        {
            sm.WebserverManager.Dispose();
        }
        if (sm.ApiManager != null)
        {
            sm.ApiManager.Dispose();
        }
        if (sm.DXManager != null)
        {
            sm.DXManager.Dispose();
        }
        if (sm.SpaceTrafficManager != null)
        {
            sm.SpaceTrafficManager.Dispose();
        }
        if (sm.JournalWatcherManager != null)
        {
            sm.JournalWatcherManager.Dispose();
        }
        if (sm.GPSManager != null)
        {
            // Detaching these handlers stops GPSManager from calling back into the ScreenManager
            // after disposal.
            sm.GPSManager.UpdateReceived -= sm.OnGPSUpdate;
            sm.GPSManager.RaceGotoStart -= sm.OnRaceGotoStart;
        }
    }

    private static void SaveDisplayState(ScreenManager sm)
    {
        // Holds the display lock so the display list cannot change while it is being read.
        lock (sm.DisplayManager.DisplaysLocker)
        {
            // Save display settings
            if (sm.Options.DisplayOptions.SaveWindowsOnExit)
            {
                // Cleared first, so the list stays null when no regular display qualifies for
                // persistence.
                sm.Options.DisplayOptions.Windows = null;
                var regularDisplays = sm.Displays.OfType<RegularDisplay>().Where(display => DisplayManager.ShouldPersistDisplay(display));
                if (regularDisplays.Any())
                {
                    sm.Options.DisplayOptions.Windows = [];
                    foreach (var display in regularDisplays)
                    {
                        var displayOptions = display.Options;
                        // The border is half the difference between outer and client width, and
                        // the title bar is the rest of the height difference. For example, a
                        // window 816 by 639 with a client area of 800 by 600 gives a border of 8
                        // and a title bar of 23.
                        var borderThickness = (display.Window.Width - display.Window.ClientSize.Width) / 2;
                        var titlebarThickness = display.Window.Height - display.Window.ClientSize.Height - borderThickness * 2;
                        var (effectiveDpiX, effectiveDpiY) = EliteG19sWindow.GetDpiScaling();
                        displayOptions.WindowState = display.Window.WindowState.ToString();
                        // A maximized or minimized window stores its RestoreBounds, shrunk to
                        // client size, so it reopens at its normal size.
                        var bounds = display.Window.WindowState == FormWindowState.Normal
                            ? new Rectangle(display.Window.Location, display.Window.ClientSize)
                            : new Rectangle(display.Window.RestoreBounds.Location, new Size(
                                display.Window.RestoreBounds.Width - borderThickness * 2,
                                display.Window.RestoreBounds.Height - borderThickness * 2 - titlebarThickness));
                        // X is moved left by the border width, while Y is stored unchanged.
                        displayOptions.X = bounds.X - borderThickness;
                        displayOptions.Y = bounds.Y;
                        // Size is divided by the DPI scale and truncated, so a width of 1200 at a
                        // scale of 1.5 is stored as 800.
                        displayOptions.Width = (int)(bounds.Width / effectiveDpiX);
                        displayOptions.Height = (int)(bounds.Height / effectiveDpiY);
                        displayOptions.ActiveScreen = display.ActiveScreen?.Name;
                        displayOptions.Screens = [];
                        foreach (var screen in display.Screens.Values)
                        {
                            // The Menu screen is never saved, and a screen is kept only when Stop
                            // returns a non-empty result.
                            if (screen.Name == "Menu") continue;
                            var r = screen.Stop();
                            if (r != null && r.Any())
                            {
                                displayOptions.Screens[screen.Name] = r;
                            }
                        }
                        sm.Options.DisplayOptions.Windows.Add(displayOptions);
                    }
                }
                var calbeliaDisplays = sm.Displays.OfType<CalbeliaDisplay>().Where(display => DisplayManager.ShouldPersistDisplay(display));
                if (calbeliaDisplays.Any())
                {
                    sm.Options.DisplayOptions.CalbeliaDisplays = [];
                    // Ids are numbered from 0 in enumeration order. When there are no Calbelia
                    // displays, the earlier CalbeliaDisplays value is left untouched.
                    var id = 0;
                    foreach (var display in calbeliaDisplays)
                    {
                        var displayOptions = new CalbeliaDisplayOptions { Id = id++ };
                        displayOptions.ActiveScreen = display.ActiveScreen?.Name;
                        displayOptions.Screens = [];
                        foreach (var screen in display.Screens.Values)
                        {
                            if (screen.Name == "Menu") continue;
                            var r = screen.Stop();
                            if (r != null && r.Any())
                            {
                                displayOptions.Screens[screen.Name] = r;
                            }
                        }
                        sm.Options.DisplayOptions.CalbeliaDisplays.Add(displayOptions);
                    }
                }
                // Only the first SteamVR display is saved. Existing options are reused so that
                // fields not set here keep their values.
                var steamVrDisplay = sm.Displays.OfType<SteamVRDisplay>().FirstOrDefault();
                if (steamVrDisplay != null)
                {
                    var steamVrOptions = sm.Options.DisplayOptions.SteamVRDisplay ?? new SteamVRDisplayOptions();
                    steamVrOptions.ActiveScreen = steamVrDisplay.ActiveScreen?.Name;
                    steamVrOptions.Screens = [];
                    foreach (var screen in steamVrDisplay.Screens.Values)
                    {
                        if (screen.Name == "Menu") continue;
                        var r = screen.Stop();
                        if (r != null && r.Any())
                        {
                            steamVrOptions.Screens[screen.Name] = r;
                        }
                    }
                    sm.Options.DisplayOptions.SteamVRDisplay = steamVrOptions;
                }
                else
                {
                    // With no SteamVR display present, its saved options are dropped.
                    sm.Options.DisplayOptions.SteamVRDisplay = null;
                }
            }
            else
            {
                // When SaveWindowsOnExit is off, all display options are discarded rather than
                // saved.
                sm.Options.DisplayOptions = null;
            }
        }
    }
}
