using System;
using System.Runtime.InteropServices;

namespace EliteG19s.Windows
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetKeyState")]
        private static extern short User32GetKeyState(int virtualKey);

        /// <summary>
        /// The key state from user32; 0 (not pressed) where there is no user32.
        /// </summary>
        public static short GetKeyState(int virtualKey) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? User32GetKeyState(virtualKey) : (short)0;
    }
}
