using System.Diagnostics;
using EliteG19s.CameraFeed;
using EliteG19s.Options;
using EliteG19s.Screens;

namespace EliteG19s
{
    /// <summary>
    /// Shows the camera screen on the displays that have one when the camera reports activity (motion or sound,
    /// whichever detection is on) for longer than the debounce time, and switches them back to their earlier
    /// screens once the activity has been over for the hold time. A display the user switches meanwhile is
    /// left where the user put it.
    /// </summary>
    internal sealed class CameraAutoShowController : IDisposable
    {
        private readonly CameraStreamManager cameraStreamManager;
        private readonly Func<IReadOnlyCollection<Display>> getDisplays;
        private readonly Action<Display, string, ScreenSwitchInitiator> switchScreen;
        private readonly Func<CameraActivityOptions?> getOptions;
        private readonly Dictionary<Display, string> screensToRestore = new();
        private readonly object sync = new();
        private readonly System.Threading.Timer timer;
        private DateTime? activeSinceUtc;
        private DateTime lastActiveUtc;

        public CameraAutoShowController(CameraStreamManager cameraStreamManager, Func<IReadOnlyCollection<Display>> getDisplays,
            Action<Display, string, ScreenSwitchInitiator> switchScreen, Func<CameraActivityOptions?> getOptions)
        {
            this.cameraStreamManager = cameraStreamManager;
            this.getDisplays = getDisplays;
            this.switchScreen = switchScreen;
            this.getOptions = getOptions;
            cameraStreamManager.ActivityChanged += OnActivityChanged;
            timer = new System.Threading.Timer(_ => Evaluate(), null, 1000, 1000);
        }

        /// <summary>A switch the controller did not ask for ends its claim on that display (on all of them when no display is named).</summary>
        public void NotifyScreenSwitchRequested(ScreenSwitchRequest request)
        {
            if (request.Initiator == ScreenSwitchInitiator.CameraAutoShow)
                return;
            lock (sync)
            {
                if (request.Display == null)
                    screensToRestore.Clear();
                else
                    screensToRestore.Remove(request.Display);
            }
        }

        private void OnActivityChanged(object? sender, CameraActivityChangedEventArgs e)
        {
            var options = getOptions();
            bool relevant = e.IsActive && options != null
                && ((e.HasMotion && options.Motion?.IsEnabled == true) || (e.HasSound && options.Sound?.IsEnabled == true));
            lock (sync)
            {
                if (relevant)
                    activeSinceUtc ??= e.TimestampUtc;
                else if (activeSinceUtc != null)
                {
                    activeSinceUtc = null;
                    lastActiveUtc = e.TimestampUtc;
                }
            }
        }

        private void Evaluate()
        {
            try
            {
                var options = getOptions();
                var now = DateTime.UtcNow;
                var switches = new List<(Display, string)>();
                lock (sync)
                {
                    if (options?.IsAutoShowEnabled == true && activeSinceUtc is DateTime since
                        && now - since >= TimeSpan.FromSeconds(Math.Max(0, options.AutoShowDebounceSeconds)))
                    {
                        foreach (var display in getDisplays())
                        {
                            var current = display.CurrentScreen?.Name;
                            if (current == null || current == CameraScreen.NAME || screensToRestore.ContainsKey(display)
                                || !display.Screens.ContainsKey(CameraScreen.NAME))
                                continue;
                            screensToRestore[display] = current;
                            switches.Add((display, CameraScreen.NAME));
                        }
                    }
                    else if (activeSinceUtc == null && screensToRestore.Count > 0
                        && (options?.IsAutoShowEnabled != true || now - lastActiveUtc >= TimeSpan.FromSeconds(Math.Max(0, options.AutoShowHoldSeconds))))
                    {
                        switches.AddRange(screensToRestore.Select(p => (p.Key, p.Value)));
                        screensToRestore.Clear();
                    }
                }
                foreach (var (display, screen) in switches)
                    switchScreen(display, screen, ScreenSwitchInitiator.CameraAutoShow);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Camera auto show: " + ex.Message);
            }
        }

        public void Dispose()
        {
            cameraStreamManager.ActivityChanged -= OnActivityChanged;
            timer.Dispose();
        }
    }
}
