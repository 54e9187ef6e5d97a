/*
 * Flags over uint, so modifiers combine: Control plus Shift is 6.
 */
using System;

namespace EliteG19s
{
    [Flags]
    public enum ModifierKeys : uint
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }
}
