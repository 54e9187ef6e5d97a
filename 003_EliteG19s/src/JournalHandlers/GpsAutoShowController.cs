using System.Linq;
using EliteG19s.GPS;
using EliteG19s.Screens;
using EliteJournalReader.Events;

namespace EliteG19s.JournalHandlers
{
    /// <summary>
    /// Decides when the GPS is shown automatically (entering an SRV or a glide) and where: the GPS
    /// page of a large status screen, or the GPS screen of a display. It remembers the screen it
    /// replaced so leaving the surface switches back, unless the user changed screens meanwhile.
    /// </summary>
    internal sealed class GpsAutoShowController
    {
        private const string GpsScreenName = "GPS";
        private readonly object sync = new();
        private Display restoreDisplay;
        private string restoreScreenName;

        internal static bool IsGpsPageAvailable(bool hasLatLong, Position currentPosition, bool isInSrv, bool isOnFootOnPlanet) =>
            (hasLatLong || isInSrv || isOnFootOnPlanet) && !currentPosition.IsUnknown;

        internal static bool ShouldTriggerAutoShow(bool showGpsInSrv, bool enteredGpsContext, StatusFileEvent e, Status.Location location) =>
            showGpsInSrv && enteredGpsContext && e != null && e.Flags.HasFlag(StatusFlags.HasLatLong);

        internal static bool ShouldRestoreAutoShowForStatus(bool hadLatLong, StatusFileEvent e) =>
            hadLatLong && e != null && !e.Flags.HasFlag(StatusFlags.HasLatLong);

        internal bool TryBeginAutoShow(Display[] displays, out Display display, out GpsAutoShowRoute route)
        {
            display = displays?.FirstOrDefault(d => d.ActiveScreen is LargeStatusScreen);
            route = GpsAutoShowRoute.EmbeddedLargeStatus;
            if (display == null)
            {
                display = displays?.FirstOrDefault(d => d.Screens.ContainsKey(GpsScreenName));
                route = GpsAutoShowRoute.StandaloneGps;
            }

            if (display == null || display.ActiveScreen?.Name == GpsScreenName)
            {
                route = GpsAutoShowRoute.None;
                return false;
            }

            lock (sync)
            {
                restoreDisplay = route == GpsAutoShowRoute.StandaloneGps ? display : null;
                restoreScreenName = restoreDisplay == null ? null : display.ActiveScreen?.Name;
            }
            return true;
        }

        internal bool TryResolveRestore(Display[] displays, out Display display, out string screenKey)
        {
            lock (sync)
            {
                display = restoreDisplay;
                screenKey = restoreScreenName;
                Reset();
            }
            return display != null && screenKey != null && displays != null && displays.Contains(display)
                   && display.ActiveScreen?.Name == GpsScreenName;
        }

        internal void Reset()
        {
            lock (sync)
            {
                restoreDisplay = null;
                restoreScreenName = null;
            }
        }
    }
}
