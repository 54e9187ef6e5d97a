/*
 * Opens an existing named shared-memory block and mutex, maps the first 568 bytes read-only, and
 * copies an InputData value out while holding that mutex. Construction throws if either name does
 * not exist yet, so the creating side must start first.
 */
using System.IO.MemoryMappedFiles;

namespace EliteG19s.OpenXR
{
    public sealed class OverlaySharedMemoryReader : IDisposable
    {
        private readonly MemoryMappedFile mmf;
        private readonly MemoryMappedViewAccessor accessor;
        private readonly Mutex reverseMutex;
        private bool disposed;

        public OverlaySharedMemoryReader()
            : this(OverlaySharedMemoryNames.Default)
        {
        }

        public OverlaySharedMemoryReader(OverlaySharedMemoryNames names)
        {
            mmf = MemoryMappedFile.OpenExisting(names.MmfName);
            accessor = mmf.CreateViewAccessor(
                0,
                568,
                MemoryMappedFileAccess.Read);
            reverseMutex = Mutex.OpenExisting(names.ReverseMutexName);
        }

        public unsafe bool ReadInput(out InputData input)
        {
            if (!TryAcquireMutex())
            {
                input = default;
                return false;
            }
            try
            {
                byte* ptr = null;
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                try
                {
                    // InputData starts after the 280-byte metadata region, the same offset the
                    // writer reads from.
                    input = *(InputData*)(ptr + 280);
                    return true;
                }
                finally
                {
                    accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                }
            }
            finally
            {
                reverseMutex.ReleaseMutex();
            }
        }

        private bool TryAcquireMutex()
        {
            try
            {
                // Waits at most 2 ms, so a held mutex makes ReadInput return false with a default
                // input instead of blocking.
                return reverseMutex.WaitOne(2);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still becomes owned by this thread, so the read goes ahead
                // and the finally block releases it.
                return true;
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            accessor.Dispose();
            mmf.Dispose();
            reverseMutex.Dispose();
        }
    }
}
