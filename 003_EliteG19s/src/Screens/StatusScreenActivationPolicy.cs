/*
 * Picks the status screen variant for a requested screen name and display. Blank names, and names
 * other than "Status" or "LargeStatus", pass through unchanged. Either status name becomes
 * "LargeStatus" only on a large display of at least 640 by 480, and "Status" otherwise.
 */
using System;

namespace EliteG19s.Screens
{
    internal static class StatusScreenActivationPolicy
    {
        public const int MinimumWidth = 640;
        public const int MinimumHeight = 480;

        public static string ResolveScreenName(string requestedScreenName, int width, int height, bool isLargeDisplay)
        {
            if (string.IsNullOrWhiteSpace(requestedScreenName))
            {
                return requestedScreenName;
            }

            var isStatusScreenRequest = string.Equals(requestedScreenName, StatusScreen.NAME, StringComparison.Ordinal) ||
                                        string.Equals(requestedScreenName, "LargeStatus", StringComparison.Ordinal);

            if (!isStatusScreenRequest)
            {
                return requestedScreenName;
            }

            if (!isLargeDisplay)
            {
                return StatusScreen.NAME;
            }

            // Both limits must be met, so a large 640×479 display still gets "Status".
            if (width < MinimumWidth || height < MinimumHeight)
            {
                return StatusScreen.NAME;
            }

            return "LargeStatus";
        }
    }
}
