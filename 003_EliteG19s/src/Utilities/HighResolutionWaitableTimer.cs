/*
 * Owns one Win32 high-resolution waitable timer handle and uses it for precise one-shot sleeps.
 * The constructor creates the handle, SetDueTime arms it for a single expiry, Wait blocks the
 * calling thread until it signals, Cancel disarms it, and Dispose closes the handle. The timer is
 * created without the manual-reset flag and is not periodic, so each expiry releases one wait. A
 * caller must arm it again before every Wait, because waiting on an unarmed or cancelled timer
 * blocks with no timeout. Every member except Dispose throws ObjectDisposedException after
 * disposal.
 */
using System;
using System.ComponentModel;

namespace EliteG19s.Utilities
{
    public sealed class HighResolutionWaitableTimer : IDisposable
    {
        private bool _disposed;
        private IntPtr _hTimer = IntPtr.Zero;

        public HighResolutionWaitableTimer()
        {
            const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
            const uint TIMER_ALL_ACCESS = 0x1F0003;

            _hTimer = NativeMethods.CreateWaitableTimerEx(IntPtr.Zero, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
            if (_hTimer == IntPtr.Zero)
            {
                throw new Win32Exception("Failed to create high-resolution waitable timer");
            }
        }

        /// <summary>
        /// Arms the timer with a relative due time in 100ns ticks (negative value = relative).
        /// </summary>
        public void SetDueTime(long dueTime100ns)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HighResolutionWaitableTimer));
            }

            long ticks = dueTime100ns;
            // A period of 0 makes the timer fire once. A negative due time counts from now, so
            // -10,000 means 1 ms, while a positive value is an absolute UTC file time.
            var ok = NativeMethods.SetWaitableTimer(_hTimer, ref ticks, 0 /*no periodic*/ , IntPtr.Zero, IntPtr.Zero, false);
            if (!ok)
            {
                throw new Win32Exception($"SetWaitableTimer failed with due time {ticks}");
            }
        }

        public void Wait()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HighResolutionWaitableTimer));
            }

            // 0xFFFFFFFF is the INFINITE timeout, so this call returns only when the timer fires
            // or the wait itself fails.
            var wr = NativeMethods.WaitForSingleObject(_hTimer, 0xFFFFFFFF);

            const uint WAIT_OBJECT_0 = 0x00000000;
            const uint WAIT_FAILED = 0xFFFFFFFF;

            // return 0 (WAIT_OBJECT_0) when signaled, 0xFFFFFFFF when failed
            if (wr != WAIT_OBJECT_0 && wr != WAIT_FAILED)
                throw new Win32Exception($"WaitForSingleObject returned {wr}");
        }


        public void Cancel()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HighResolutionWaitableTimer));
            }

            var cancelled = NativeMethods.CancelWaitableTimer(_hTimer);
            if (!cancelled)
            {
                throw new Win32Exception("CancelWaitableTimer failed");
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            if (_hTimer != IntPtr.Zero)
            {
                // Errors from closing are swallowed and the handle is zeroed, so Dispose always
                // finishes and marks the object disposed.
                try { NativeMethods.CloseHandle(_hTimer); } catch {  }
                _hTimer = IntPtr.Zero;
            }

            _disposed = true;
        }
    }
}
