/*
 * Finds the game window handle in two passes. The first matches the exact window title. The second
 * matches any visible or minimized window whose owning process ID belongs to a process named
 * EliteDangerous64. The result is zero when neither pass finds a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace EliteG19s
{
    public static class WindowHelper
    {
        public static nint FindEliteWindow()
        {
            // try title
            var hWnds = NativeMethods.FindWindowsWithText("Elite - Dangerous (CLIENT)").ToList();
            if (hWnds.Any())
            {
                return hWnds.First();
            }

            // fallback: process-based
            var procs = System.Diagnostics.Process.GetProcessesByName("EliteDangerous64");
            var pids = new HashSet<uint>(procs.Select(p => (uint)p.Id));

            var fallback = NativeMethods.FindWindows((hWnd, _) =>
            {
                // A window is rejected only when it is neither visible nor minimized.
                if (!NativeMethods.IsWindowVisible(hWnd) && !NativeMethods.IsIconic(hWnd))
                {
                    return false;
                }

                NativeMethods.GetWindowThreadProcessId(hWnd, out uint windowPid);
                return pids.Contains(windowPid);
            }).ToList();

            // Gives the default handle, zero, when no window matched.
            return fallback.FirstOrDefault();
        }
    }
}
