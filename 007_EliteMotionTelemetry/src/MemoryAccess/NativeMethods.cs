/*
 * Declares the kernel32 calls that open a process, read its memory and close the handle.
 * ReadProcessMemory is wrapped so that callers work with int sizes while the native entry point
 * takes pointer-sized SIZE_T values.
 */
using System.Runtime.InteropServices;

namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// P/Invoke declarations for cross-process memory reading.
/// </summary>
internal static class NativeMethods
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr hObject);

    internal static bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, [Out] byte[] lpBuffer,
        int nSize, out int lpNumberOfBytesRead)
    {
        // Widening nSize to IntPtr fits SIZE_T on 32- and 64-bit. The count read back is at most
        // nSize, so narrowing it to int keeps its value.
        bool ok = ReadProcessMemoryNative(hProcess, lpBaseAddress, lpBuffer, (IntPtr)nSize, out IntPtr bytesRead);
        lpNumberOfBytesRead = (int)bytesRead;
        return ok;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a failed read failed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", SetLastError = true)]
    private static extern bool ReadProcessMemoryNative(IntPtr hProcess, IntPtr lpBaseAddress, [Out] byte[] lpBuffer,
        IntPtr nSize, out IntPtr lpNumberOfBytesRead);
}
