using System.Buffers.Binary;

namespace EliteMotionTelemetry.MemoryAccess;

/// <summary>
/// Low-level cross-process memory reader using kernel32 ReadProcessMemory.
/// Caches the process handle to avoid repeated OpenProcess/CloseHandle overhead.
/// </summary>
internal sealed class ProcessMemoryReader : IDisposable
{
    private IntPtr _handle = IntPtr.Zero;
    private bool _disposed;

    // Reusable scratch buffers for the high-frequency Read* fast paths. The reader is single-threaded
    // (called only from the read loop), so reusing these fixed-size buffers for the non-escaping Span
    // built by BinaryPrimitives.Read* is safe and avoids two heap allocations per field per tick.
    // Read() still allocates a fresh, exact-size array because its bytes are returned to the caller.
    private readonly byte[] _scratchInt64 = new byte[8];
    private readonly byte[] _scratchFloat = new byte[4];

    /// <summary>
    /// Read plus limited query rights only; no write access is requested.
    /// </summary>
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// A handle of -1 is rejected as well as zero.
    /// </summary>
    public bool IsOpen => _handle != IntPtr.Zero && _handle != new IntPtr(-1);

    public bool Open(int processId)
    {
        // Closes any handle held from an earlier Open, so reopening does not leak it.
        Close();
        _handle = NativeMethods.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ, false, processId);
        return IsOpen;
    }

    public void Close()
    {
        if (IsOpen)
        {
            NativeMethods.CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }
    }

    /// <summary>Read raw bytes. Returns null on failure.</summary>
    public byte[]? Read(nint address, int count)
    {
        if (!IsOpen) return null;
        var buffer = new byte[count];
        // A partial read is treated as a failure.
        return TryReadInto(address, buffer, count) ? buffer : null;
    }

    /// <summary>Read a 64-bit pointer or fixed value.</summary>
    public long? ReadInt64(nint address)
    {
        // The scratch buffer is overwritten by the next read, so the value is decoded before
        // returning.
        return TryReadInto(address, _scratchInt64, _scratchInt64.Length)
            ? BinaryPrimitives.ReadInt64LittleEndian(_scratchInt64)
            : null;
    }

    /// <summary>Read a float (32-bit).</summary>
    public float? ReadFloat(nint address)
    {
        if (!TryReadInto(address, _scratchFloat, _scratchFloat.Length))
        {
            return null;
        }

        var bits = BinaryPrimitives.ReadInt32LittleEndian(_scratchFloat);
        return BitConverter.Int32BitsToSingle(bits);
    }

    /// <summary>Read a pointer (64-bit) from an address.</summary>
    public nint? ReadPointer(nint address)
    {
        var value = ReadInt64(address);
        return value.HasValue ? (nint)value.Value : null;
    }

    // Reads exactly `count` bytes into the supplied buffer using the cached process
    // handle. Partial reads are treated as failures. Taking the buffer as a parameter lets
    // ReadInt64/ReadFloat reuse the reader-level scratch buffers (single-threaded read loop).
    private bool TryReadInto(nint address, byte[] buffer, int count)
    {
        if (!IsOpen)
        {
            return false;
        }

        return NativeMethods.ReadProcessMemory(_handle, address, buffer, count, out var read)
               && read == count;
    }

    /// <summary>
    /// Follow a pointer chain from a module base.
    /// moduleBase + offset[0] → pointer → + offset[1] → pointer → ... → final address
    /// </summary>
    public nint? ReadPointerChain(nint moduleBase, params long[] offsets)
    {
        // Every step dereferences, so the result is the last pointer read, not an address plus a
        // final offset. For [0x100, 0x18]: p = *(base+0x100), result = *(p+0x18). A failed read or
        // a zero pointer at any step yields null.
        if (!IsOpen || moduleBase == IntPtr.Zero || offsets == null || offsets.Length == 0)
            return null;

        var addr = ReadPointer(moduleBase + (nint)offsets[0]);
        if (!addr.HasValue || addr.Value == IntPtr.Zero) return null;

        for (int i = 1; i < offsets.Length; i++)
        {
            addr = ReadPointer(addr.Value + (nint)offsets[i]);
            if (!addr.HasValue || addr.Value == IntPtr.Zero) return null;
        }

        return addr;
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            Close();
            _disposed = true;
        }
        // The finalizer is suppressed only after the handle has been closed here.
        GC.SuppressFinalize(this);
    }

    // Finalizer ensures _handle is released even if the owner never disposes this instance.
    ~ProcessMemoryReader() => Close();
}
