using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace EliteG19s
{
    /// <summary>
    /// Windows API calls (user32, kernel32, winmm, shell32, gdi32). On another OS each has a fallback: there are no
    /// foreign windows to find or show, timer resolution needs no request, known folders map to folders in the home
    /// directory, waitable timers are kept in managed code and the HLS colour conversions are computed directly.
    /// </summary>
    public static class NativeMethods
    {
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static readonly Guid FolderSavedGames = new("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");
        public static readonly Guid FolderOneDrive = new("A52BBA46-E9E1-435f-B3D9-28DAA648C0F6");

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public enum WM : uint { MOUSEFIRST = 0x0200, LBUTTONDOWN = 0x0201, LBUTTONUP = 0x0202, MBUTTONDOWN = 0x0207, MBUTTONUP = 0x0208, MOUSEWHEEL = 0x020A }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [ComImport, Guid("0000010d-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IViewObject
        {
            [PreserveSig]
            int Draw(int dwDrawAspect, int lindex, IntPtr pvAspect, IntPtr ptd, IntPtr hdcTargetDev, IntPtr hdcDraw, ref RECT lprcBounds, IntPtr lprcWBounds, IntPtr pfnContinue, int dwContinue);
        }

        public static IntPtr MAKELPARAM(int low, int high) => (IntPtr)((high << 16) | (low & 0xFFFF));

        // Windows that pass the filter, in top-level z order.
        public static IEnumerable<IntPtr> FindWindows(Func<IntPtr, IntPtr, bool> filter)
        {
            var found = new List<IntPtr>();
            if (IsWindows)
                EnumWindows((hWnd, lParam) => { if (filter(hWnd, lParam)) found.Add(hWnd); return true; }, IntPtr.Zero);
            return found;
        }

        public static IEnumerable<IntPtr> FindWindowsWithText(string titleText) => FindWindows((hWnd, _) =>
        {
            var title = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, title, title.Capacity);
            return title.ToString().Contains(titleText);
        });

        public static bool IsWindowVisible(IntPtr hWnd) => IsWindows && User32IsWindowVisible(hWnd);
        public static bool IsIconic(IntPtr hWnd) => IsWindows && User32IsIconic(hWnd);
        public static bool IsWindow(IntPtr hWnd) => IsWindows && User32IsWindow(hWnd);
        public static bool ShowWindowAsync(IntPtr hWnd, int command) => IsWindows && User32ShowWindowAsync(hWnd, command);
        public static bool ShowWindow(IntPtr hWnd, NativeCommandShow command) => IsWindows && User32ShowWindow(hWnd, (int)command);
        public static IntPtr GetForegroundWindow() => IsWindows ? User32GetForegroundWindow() : IntPtr.Zero;
        public static short GetAsyncKeyState(int virtualKey) => IsWindows ? User32GetAsyncKeyState(virtualKey) : (short)0;
        public static short GetKeyState(int virtualKey) => IsWindows ? User32GetKeyState(virtualKey) : (short)0;
        public static uint timeBeginPeriod(uint milliseconds) => IsWindows ? WinmmTimeBeginPeriod(milliseconds) : 0;
        public static uint timeEndPeriod(uint milliseconds) => IsWindows ? WinmmTimeEndPeriod(milliseconds) : 0;

        public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
        {
            processId = 0;
            return IsWindows ? User32GetWindowThreadProcessId(hWnd, out processId) : 0;
        }

        /// <summary>Raises the window and makes it the foreground window.</summary>
        public static bool TryBringWindowToFront(IntPtr hWnd) => IsWindows && User32BringWindowToTop(hWnd) && User32SetForegroundWindow(hWnd);

        public static string GetKnownFolderPath(Guid folder)
        {
            if (!IsWindows)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder == FolderOneDrive ? "OneDrive" : "Saved Games");
            Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(folder, 0, IntPtr.Zero, out var path));
            try { return Marshal.PtrToStringUni(path); }
            finally { Marshal.FreeCoTaskMem(path); }
        }

        public static IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle) =>
            IsWindows ? User32FindWindowEx(parent, childAfter, className, windowTitle) : IntPtr.Zero;

        public static bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int flags) => IsWindows && User32PrintWindow(hWnd, hdcBlt, flags);

        public static bool PostMessageSafe(HandleRef hWnd, uint message, IntPtr wParam, IntPtr lParam) => IsWindows && User32PostMessage(hWnd, message, wParam, lParam);

        // Waitable timers: kernel32 on Windows; elsewhere a managed timer behind a made-up handle.
        private sealed class ManagedTimer { public long DueTimestamp = long.MaxValue; }
        private static readonly ConcurrentDictionary<IntPtr, ManagedTimer> managedTimers = new();
        private static long lastManagedHandle;

        public static IntPtr CreateWaitableTimerEx(IntPtr attributes, string name, uint flags, uint access)
        {
            if (IsWindows)
                return Kernel32CreateWaitableTimerEx(attributes, name, flags, access);
            var handle = (IntPtr)Interlocked.Increment(ref lastManagedHandle);
            managedTimers[handle] = new ManagedTimer();
            return handle;
        }

        /// <summary>A negative due time is relative, in 100 ns units; a positive one is an absolute UTC file time.</summary>
        public static bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr argument, bool resume)
        {
            if (IsWindows)
                return Kernel32SetWaitableTimer(timer, ref dueTime, period, completionRoutine, argument, resume);
            if (!managedTimers.TryGetValue(timer, out var state))
                return false;
            long delay = dueTime < 0 ? -dueTime : dueTime - DateTime.UtcNow.ToFileTimeUtc();
            Volatile.Write(ref state.DueTimestamp, System.Diagnostics.Stopwatch.GetTimestamp() + Math.Max(0, delay) * System.Diagnostics.Stopwatch.Frequency / TimeSpan.TicksPerSecond);
            return true;
        }

        public static bool CancelWaitableTimer(IntPtr timer)
        {
            if (IsWindows)
                return Kernel32CancelWaitableTimer(timer);
            if (!managedTimers.TryGetValue(timer, out var state))
                return false;
            Volatile.Write(ref state.DueTimestamp, long.MaxValue);
            return true;
        }

        /// <summary>Returns 0 once the object is signalled, 0x102 when the wait times out, 0xFFFFFFFF on failure.</summary>
        public static uint WaitForSingleObject(IntPtr handle, uint milliseconds)
        {
            if (IsWindows)
                return Kernel32WaitForSingleObject(handle, milliseconds);
            if (!managedTimers.TryGetValue(handle, out var state))
                return 0xFFFFFFFF;
            var waitUntil = milliseconds == 0xFFFFFFFF ? long.MaxValue : System.Diagnostics.Stopwatch.GetTimestamp() + milliseconds * System.Diagnostics.Stopwatch.Frequency / 1000;
            while (true)
            {
                long now = System.Diagnostics.Stopwatch.GetTimestamp(), due = Volatile.Read(ref state.DueTimestamp);
                if (now >= due)
                    return 0;
                if (now >= waitUntil)
                    return 0x102;
                var remainingMs = (Math.Min(due, waitUntil) - now) * 1000 / System.Diagnostics.Stopwatch.Frequency;
                if (remainingMs > 1) Thread.Sleep((int)Math.Min(remainingMs - 1, 50)); else Thread.SpinWait(100);
            }
        }

        public static bool CloseHandle(IntPtr handle) => IsWindows ? Kernel32CloseHandle(handle) : managedTimers.TryRemove(handle, out _);

        // HLS on the 0-240 scale of shlwapi's ColorHLSToRGB / ColorRGBToHLS; the result is a COLORREF (0x00BBGGRR).
        public static int ColorHLSToRGB(int hue, int luminance, int saturation)
        {
            var color = (System.Drawing.Color)new HSLColor(System.Drawing.Color.Black) { Hue = hue, Saturation = saturation, Luminosity = luminance };
            return color.R | color.G << 8 | color.B << 16;
        }

        public static void ColorToHLS(System.Drawing.Color color, ref int hue, ref int luminance, ref int saturation)
        {
            var hsl = (HSLColor)color;
            hue = (int)Math.Round(hsl.Hue);
            luminance = (int)Math.Round(hsl.Luminosity);
            saturation = (int)Math.Round(hsl.Saturation);
        }

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] private static extern bool User32IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "IsIconic")] private static extern bool User32IsIconic(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool User32IsWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")] private static extern bool User32ShowWindowAsync(IntPtr hWnd, int command);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")] private static extern bool User32ShowWindow(IntPtr hWnd, int command);
        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")] private static extern bool User32BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool User32SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint User32GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] private static extern IntPtr User32GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] private static extern short User32GetAsyncKeyState(int virtualKey);
        [DllImport("user32.dll", EntryPoint = "GetKeyState")] private static extern short User32GetKeyState(int virtualKey);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)] private static extern IntPtr User32FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);
        [DllImport("user32.dll", EntryPoint = "PrintWindow")] private static extern bool User32PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int flags);
        [DllImport("user32.dll", EntryPoint = "PostMessage")] private static extern bool User32PostMessage(HandleRef hWnd, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")] private static extern uint WinmmTimeBeginPeriod(uint milliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")] private static extern uint WinmmTimeEndPeriod(uint milliseconds);
        [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", CharSet = CharSet.Unicode)] private static extern IntPtr Kernel32CreateWaitableTimerEx(IntPtr attributes, string name, uint flags, uint access);
        [DllImport("kernel32.dll", EntryPoint = "SetWaitableTimer")] private static extern bool Kernel32SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr argument, bool resume);
        [DllImport("kernel32.dll", EntryPoint = "CancelWaitableTimer")] private static extern bool Kernel32CancelWaitableTimer(IntPtr timer);
        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")] private static extern uint Kernel32WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")] private static extern bool Kernel32CloseHandle(IntPtr handle);
    }

    public enum ShowWindowCommands { SW_RESTORE = 9 }

    public enum NativeCommandShow { SW_HIDE = 0 }
}
