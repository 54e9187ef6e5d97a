/*
 * Decides which screen to switch to for a race. Explicit activation prefers the dedicated race
 * screen, then GPS, and otherwise returns null.
 */
using System;

namespace EliteG19s.Screens
{
    internal static class RaceScreenActivationPolicy
    {
        public static string GetExplicitActivationScreenName(bool hasDedicatedRaceScreen, bool hasGpsScreen)
        {
            if (hasDedicatedRaceScreen)
            {
                return RaceScreen.NAME;
            }

            return hasGpsScreen ? "GPS" : null;
        }

        /// <summary>
        /// Auto-switching needs a dedicated race screen and happens only from the GPS screen or the
        /// race screen itself, matched case-sensitively.
        /// </summary>
        public static bool ShouldAutoActivateDedicatedRaceScreen(string currentScreenName, bool hasDedicatedRaceScreen)
        {
            if (!hasDedicatedRaceScreen || string.IsNullOrWhiteSpace(currentScreenName))
            {
                return false;
            }

            return string.Equals(currentScreenName, "GPS", StringComparison.Ordinal)
                || string.Equals(currentScreenName, RaceScreen.NAME, StringComparison.Ordinal);
        }
    }
}
