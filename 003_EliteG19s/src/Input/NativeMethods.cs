using System;
using System.Runtime.InteropServices;

namespace EliteG19s.Input
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short User32GetAsyncKeyState(int virtualKey);

        /// <summary>
        /// The asynchronous key state from user32; 0 (not pressed) where there is no user32.
        /// </summary>
        public static short GetAsyncKeyState(int virtualKey) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? User32GetAsyncKeyState(virtualKey) : (short)0;
    }
}
