/*
 * Finds the next visible button for keyboard focus navigation, stepping from the focused button in
 * the direction of delta and wrapping around the list. A visibility callback supplied by the
 * caller decides which indexes may take focus, and CanActivate checks that the current focus is
 * valid before a button is activated.
 */
using System;

namespace EliteG19s.Screens.Buttons
{
    internal static class ButtonKeyboardFocus
    {
        internal const int NoFocus = -1;

        internal static int FindNextVisibleIndex(int focusedIndex, int buttonCount, int delta, Func<int, bool> isVisible)
        {
            if (buttonCount <= 0 || delta == 0)
            {
                return NoFocus;
            }

            // Only the sign of delta is used, so every call moves by one visible button at most.
            int step = Math.Sign(delta);
            for (int i = 1; i <= buttonCount; i++)
            {
                // With no focus, forward search starts at 0 and backward at the last index.
                // Otherwise i runs up to buttonCount, so the focused button itself is checked
                // last; e.g. focus 2 of 4 moving forward tries 3, 0, 1, 2.
                int candidate = focusedIndex < 0
                    ? (step > 0 ? i - 1 : buttonCount - i)
                    : WrapIndex(focusedIndex + (step * i), buttonCount);
                if (isVisible(candidate))
                {
                    return candidate;
                }
            }

            return NoFocus;
        }

        internal static bool CanActivate(int focusedIndex, int buttonCount, Func<int, bool> isVisible)
        {
            return focusedIndex >= 0
                && focusedIndex < buttonCount
                && isVisible(focusedIndex);
        }

        private static int WrapIndex(int index, int count)
        {
            int result = index % count;
            // Fixes C#'s negative remainder; e.g. -1 with count 4 becomes 3.
            return result >= 0 ? result : result + count;
        }
    }
}
