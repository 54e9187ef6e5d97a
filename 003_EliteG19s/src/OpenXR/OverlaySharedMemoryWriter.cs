using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace EliteG19s.OpenXR
{
    /// <summary>
    /// Publishes overlay metadata into a named shared-memory block and reads input back from it.
    /// Every mutex wait is bounded, so each call either finishes quickly or reports a timeout
    /// outcome instead of blocking.
    /// </summary>
    public sealed class OverlaySharedMemoryWriter : IDisposable
    {
        /// <summary>
        /// One control block per name set per process, so every writer in this process shares the
        /// same mapping and mutex handles.
        /// </summary>
        private static readonly ConcurrentDictionary<OverlaySharedMemoryNames, HostControlBlock> controlBlocks = new();

        private readonly HostControlBlock controlBlock;
        private readonly uint hostGeneration;
        private readonly bool hasControlBlockOwnership;
        private readonly ulong lastKnownConsumerAdapterLuid;
        private bool disposed;

        private static int nextHostGeneration;

        public uint HostGeneration => hostGeneration;

        public bool HasControlBlockOwnership => hasControlBlockOwnership;

        public ulong LastKnownConsumerAdapterLuid => lastKnownConsumerAdapterLuid;

        public OverlaySharedMemoryWriter()
            : this(OverlaySharedMemoryNames.Default)
        {
        }

        public OverlaySharedMemoryWriter(OverlaySharedMemoryNames names)
        {
            controlBlock = controlBlocks.GetOrAdd(names, static key => new HostControlBlock(key));
            // Each writer gets a distinct generation even for the same names. The unchecked cast
            // lets the counter wrap past int.MaxValue into the high uint range instead of
            // throwing.
            hostGeneration = unchecked((uint)Interlocked.Increment(ref nextHostGeneration));
            // Ownership is decided once, at construction. A writer that loses here stays
            // non-owning for its whole life and never writes.
            hasControlBlockOwnership = TryInitializeControlBlock(out lastKnownConsumerAdapterLuid);
        }
        
        public unsafe OverlaySharedMemoryWriteResult WriteMetadata(in OverlayMetadata data)
        {
            // The helper runs on the source host's hot texture-capture path. Keep it
            // non-blocking so a runaway consumer/reader cannot turn a best-effort
            // publication into an unbounded source-render stall.
            if (disposed)
            {
                return new OverlaySharedMemoryWriteResult(OverlaySharedMemoryWriteOutcome.Disposed, attemptCount: 1);
            }

            if (!hasControlBlockOwnership)
            {
                // Do not let a source-render host clobber a control block owned by a
                // different host/generation, and do not let a short-lived host-mode
                // probe overwrite the current source metadata snapshot.
                return new OverlaySharedMemoryWriteResult(
                    OverlaySharedMemoryWriteOutcome.OwnershipUnavailable,
                    attemptCount: 1);
            }

            if (!TryAcquireHostMutex(out var abandonedMutex))
            {
                return new OverlaySharedMemoryWriteResult(
                    OverlaySharedMemoryWriteOutcome.MutexTimeout,
                    attemptCount: 1);
            }
            try
            {
                var current = ReadFullMetadataUnsafe();
                if (current.HostProcessId != unchecked((uint)Environment.ProcessId) ||
                    current.HostGeneration != hostGeneration)
                {
                    return new OverlaySharedMemoryWriteResult(
                        OverlaySharedMemoryWriteOutcome.OwnershipUnavailable,
                        attemptCount: 1);
                }

                var snapshot = OverlayProtocol.ProjectHostMetadataForWrite(in data, false);
                // Header values are stamped after projection, so whatever the caller passed in
                // these fields is overwritten.
                snapshot.Magic = 1162627412u;
                snapshot.Version = 17u;
                snapshot.HostProcessId = unchecked((uint)Environment.ProcessId);
                snapshot.HostGeneration = hostGeneration;
                // The heartbeat is refreshed on every successful write. Other hosts use it to
                // judge this block stale through IsHostHeartbeatStale.
                snapshot.HostHeartbeatTickCount = GetHeartbeatTickCount();

                byte* ptr = null;
                controlBlock.Accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                try
                {
                    OverlayMetadata* output = (OverlayMetadata*)ptr;
                    // Retain the consumer-owned validation tail while publishing
                    // the complete producer-owned metadata and GPU input fields.
                    Buffer.MemoryCopy(
                        &snapshot,
                        output,
                        280,
                        280);
                }
                finally
                {
                    controlBlock.Accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                return new OverlaySharedMemoryWriteResult(
                    abandonedMutex
                        ? OverlaySharedMemoryWriteOutcome.RecoveredAbandonedMutex
                        : OverlaySharedMemoryWriteOutcome.Succeeded,
                    attemptCount: 1);
            }
            finally
            {
                controlBlock.HostMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Retries a contended host publication until the writer's shorter bounded
        /// mutex wait can succeed or the caller's retry window expires. A single
        /// host-mutex timeout never blocks the caller indefinitely: the method waits
        /// at most until <paramref name="retryWindow"/> has elapsed and reports the
        /// returned result in that that case so the caller can make a final decision.
        /// </summary>
        public OverlaySharedMemoryWriteResult WriteMetadataWithRetry(
            in OverlayMetadata data,
            TimeSpan retryWindow,
            TimeSpan retryDelay)
        {
            if (retryWindow < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryWindow));
            }

            if (retryDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryDelay));
            }

            var result = WriteMetadata(in data);
            if (result.Succeeded ||
                retryWindow == TimeSpan.Zero ||
                result.Outcome != OverlaySharedMemoryWriteOutcome.MutexTimeout)
            {
                return result;
            }

            // The first failed attempt is counted, so the reported total includes it.
            int totalAttempts = result.AttemptCount;
            var timing = Stopwatch.StartNew();
            // The window is measured from after the first attempt. Worst-case time is therefore
            // the first attempt, plus the window, plus one final attempt.
            while (timing.Elapsed < retryWindow)
            {
                if (retryDelay > TimeSpan.Zero)
                {
                    TimeSpan remaining = retryWindow - timing.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }

                    // The sleep is clamped to the remaining window. With a 10 ms window and a 4 ms
                    // delay, the sleeps are 4, 4, then at most 2 ms.
                    Thread.Sleep(remaining < retryDelay ? remaining : retryDelay);
                    if (timing.Elapsed >= retryWindow)
                    {
                        break;
                    }
                }

                // With a zero delay this loop spins on WriteMetadata, limited only by the 2 ms
                // mutex wait.
                result = WriteMetadata(in data);
                totalAttempts += result.AttemptCount;
                // Only a mutex timeout is retried. Disposed and OwnershipUnavailable cannot change
                // by waiting, so they return at once.
                if (result.Succeeded ||
                    result.Outcome != OverlaySharedMemoryWriteOutcome.MutexTimeout)
                {
                    return result.WithAttemptCount(totalAttempts);
                }
            }

            return result.WithAttemptCount(totalAttempts);
        }

        public unsafe bool ReadInput(out InputData input)
        {
            // The OpenXR layer reads input from its render hook. Keep this bounded so a
            // slow/hung host cannot freeze the game's render thread.
            if (disposed ||
                !hasControlBlockOwnership ||
                !TryAcquireReverseMutex())
            {
                input = default;
                return false;
            }
            try
            {
                byte* ptr = null;
                controlBlock.Accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                try
                {
                    // The input record sits right after the 280-byte metadata region that
                    // WriteMetadata publishes.
                    input = *(InputData*)(ptr + 280);
                    return true;
                }
                finally
                {
                    controlBlock.Accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                }
            }
            finally
            {
                controlBlock.ReverseMutex.ReleaseMutex();
            }
        }
        
        private bool TryAcquireHostMutex(out bool recoveredAbandonedMutex)
        {
            return TryAcquireMutex(
                controlBlock.HostMutex,
                "[OpenXRLayer] Overlay host shared-memory mutex was abandoned; recovering.",
                out recoveredAbandonedMutex);
        }

        private bool TryAcquireReverseMutex()
        {
            return TryAcquireMutex(
                controlBlock.ReverseMutex,
                "[OpenXRLayer] Overlay reverse shared-memory mutex was abandoned; recovering.",
                out _);
        }

        private static bool TryAcquireMutex(
            Mutex mutex,
            string abandonedMessage,
            out bool recoveredAbandonedMutex)
        {
            recoveredAbandonedMutex = false;
            try
            {
                // A 2 ms cap keeps the render and capture paths from stalling on a hung peer.
                return mutex.WaitOne(2);
            }
            catch (AbandonedMutexException)
            {
                // Ownership transfers to this caller. A process that crashes while
                // holding either mutex must not permanently block the pair.
                recoveredAbandonedMutex = true;
                return true;
            }
        }
        
        private bool TryInitializeControlBlock(out ulong existingConsumerAdapterLuid)
        {
            existingConsumerAdapterLuid = 0;

            // The host mutex serializes the entire stale-host check and replacement
            // write, so two processes cannot simultaneously adopt an abandoned
            // control block or race each other's full-block initialization.
            if (!TryAcquireHostMutex(out var abandonedMutex))
            {
                // If the mutex times out here, the writer becomes permanently non-owning.
                return false;
            }
            try
            {
                var existing = ReadFullMetadataUnsafe();

                // Preserve the consumer's active adapter LUID (if any) so a restarted
                // source host can report the mismatch clearly. No live producer
                // texture is considered readable until it writes a new generation.
                if (existing.IsValid() &&
                    existing.ConsumerConnected != 0)
                {
                    existingConsumerAdapterLuid = existing.ConsumerAdapterLuid;
                }

                uint currentProcessId = unchecked((uint)Environment.ProcessId);
                uint currentTick = GetHeartbeatTickCount();
                // Any writer in this same process may adopt the block, so a second writer in one
                // process takes it over and stamps its own generation.
                bool ownsBlock = existing.HostProcessId == currentProcessId;
                // A zero process id counts as an unclaimed block, such as a freshly created
                // all-zero mapping.
                bool zeroLivenessOwner = existing.HostProcessId == 0;
                bool malformedHeader = !existing.IsValid();
                // An existing owner is displaced only when its process is gone or its heartbeat is
                // stale. A malformed header is always replaced.
                bool abandonedHost =
                    !malformedHeader &&
                    !ownsBlock &&
                    !zeroLivenessOwner &&
                    (!IsProcessAlive(existing.HostProcessId) ||
                     existing.IsHostHeartbeatStale(currentTick));
                if (!ownsBlock && !zeroLivenessOwner && !malformedHeader && !abandonedHost)
                {
                    return false;
                }

                // All host fields not listed here are zeroed. A full write zeroes the consumer
                // fields too, whose LUID was saved above before this write.
                var replacement = new OverlayMetadata
                {
                    Magic = 1162627412u,
                    Version = 17u,
                    HostProcessId = currentProcessId,
                    HostGeneration = hostGeneration,
                    ResourceGeneration = 0,
                    HostConnected = 0,
                    HostHeartbeatTickCount = currentTick
                };
                // A new, malformed or abandoned block gets the full 568 bytes, which resets the
                // input and consumer regions too. A valid block that another writer of this
                // process hands over may have its consumer connected, so only the 280 host bytes
                // are written there, as WriteMetadata does.
                WriteFullMetadata(in replacement, ownsBlock && !malformedHeader ? 280 : 568);

                return true;
            }
            finally
            {
                controlBlock.HostMutex.ReleaseMutex();
            }
        }

        private static uint GetHeartbeatTickCount()
        {
            // TickCount wraps about every 49.7 days, so heartbeat comparisons must tolerate
            // wraparound.
            return unchecked((uint)Environment.TickCount);
        }

        private static string DescribeProtocolHeader(in OverlayMetadata metadata)
        {
            return $"expected magic=0x{1162627412u:X8}, version={17u}; " +
                   $"found magic=0x{metadata.Magic:X8}, version={metadata.Version}";
        }

        /// <summary>
        /// Process id 0 is treated as never alive.
        /// </summary>
        private static bool IsProcessAlive(uint processId)
        {
            if (processId == 0)
            {
                return false;
            }
            // Do not use Process.GetProcessById: it opens the target process and requests
            // SYNCHRONIZE access. Enumerating IDs is not that permissive, so a different
            // user's live process remains visible and its mapping is not treated as an
            // abandoned host control block.
            foreach (var process in Process.GetProcesses())
            {
                // Every enumerated Process is disposed, not only the one that matches.
                using (process)
                {
                    if (process.Id == (int)processId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        private unsafe OverlayMetadata ReadFullMetadataUnsafe()
        {
            byte* ptr = null;
            controlBlock.Accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            try
            {
                return *(OverlayMetadata*)ptr;
            }
            finally
            {
                controlBlock.Accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            }
        }
        
        private unsafe void WriteFullMetadata(in OverlayMetadata data, int length)
        {
            byte* ptr = null;
            controlBlock.Accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            try
            {
                // Pinning the in-parameter gives a stable address for the copy.
                fixed (OverlayMetadata* source = &data)
                {
                    Buffer.MemoryCopy(
                        source,
                        ptr,
                        length,
                        length);
                }
            }
            finally
            {
                controlBlock.Accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            }
        }

        /// <summary>
        /// Only a flag is set here. The shared control block and its mutexes live for the whole
        /// process and are not released.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        private sealed class HostControlBlock
        {
            public HostControlBlock(OverlaySharedMemoryNames names)
            {
                // The size is fixed at 568 bytes. The writer creates the block if it is missing,
                // and its contents then start zeroed.
                Mmf = MemoryMappedFile.CreateOrOpen(
                    names.MmfName,
                    568,
                    MemoryMappedFileAccess.ReadWrite);
                Accessor = Mmf.CreateViewAccessor(
                    0,
                    568,
                    MemoryMappedFileAccess.ReadWrite);
                // The process-lifetime control block is intentionally shared and is
                // never disposed by a process-lifetime host. Explicitly zero-own these
                // named mutexes rather than locking them during initialization, so two
                // processes cannot take turns owning a recursively locked mutex.
                HostMutex = new Mutex(false, names.HostMutexName);
                ReverseMutex = new Mutex(false, names.ReverseMutexName);
            }

            public MemoryMappedFile Mmf { get; }

            public MemoryMappedViewAccessor Accessor { get; }

            public Mutex HostMutex { get; }

            public Mutex ReverseMutex { get; }
        }
    }
}
